/*
 * Holds an electrochemical instrument's control-loop settings (feedback mode, bandwidth,
 * compliance limit and voltage, bias rejection, external input mode), shows them in a property
 * grid and pushes changes to the instrument. Each property setter stores its value and, when the
 * parent has an instrument and BLocal is false, sends just that value. UpdateInstrument sends all
 * six at once. The parent settings object is shared state: setters read its Instrument and BLocal,
 * and the feedback setter also changes its IR compensation and current-range auto fields. The
 * parent is not serialized, so SetParent must run after deserialization before any setter is used.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using BelraBex;
using DorviDor.Properties;

namespace DorviDor
{
    [Serializable]
      [TypeConverter(typeof(ControlLoopConverter))]
    public class ControlLoopSettings : CSettings
    {
        /// <summary>
        /// Not serialized, so it is null after deserialization until SetParent sets it; every
        /// property setter and UpdateInstrument dereference it.
        /// </summary>
        [NonSerialized] private ECInstrumentSettings _parent;
        /// <summary>
        /// Bandwidth list (Standard or Boosted) that GetStandardValuesExclusive copies from;
        /// GetObjectData does not write it, so it must be set again after deserialization.
        /// </summary>
        private ControlLoopBandwidthConverter _controlLoopBandwidthConverter;
        
        private bool _complianceLimit = true;
        /// <summary>
        /// Compliance bounds and value are in millivolts: 500 to 30000 mV, default 3000 mV (3.0 V).
        /// The bounds are not serialized, so a loaded object gets these initial values.
        /// </summary>
        private int _complianceSettingMin = 500;
        private int _complianceSettingMax = 30000;
        private int _complianceSetting = 3000;
        eFeedbackType _feedbacktype;
        private int _controlLoopBandwidth;
        /// <summary>
        /// Volt view of _complianceSetting: every constructor builds it as _complianceSetting /
        /// 1000, and the setter reassigns it after clamping.
        /// </summary>
        private VoltageObservable _complianceSettingObservable;

        private bool  _biasRejection;//bias removal (BR) (default is Disable)
        /// <summary>
        /// Index into ExternalLoopModeConverter's table, matching the ExternalInputValue integers.
        /// </summary>
        private int _externalInputMode;

        public class ControlLoopTypeEditor : System.Drawing.Design.UITypeEditor
        {
            public ControlLoopTypeEditor()
            {
            }
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // A value that is not a ControlLoopSettings reaches the form as null.
                using (ControlLoopEditor form = new ControlLoopEditor(value as ControlLoopSettings))
                {
                    // On OK the form's settings replace the property value; any other result
                    // returns the original, so cancel leaves the value unchanged.
                    if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        return form.ControlLoopSettings;
                    else
                        return value;
                }
            }
            public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                // Modal style makes the grid offer an ellipsis button that opens the dialog.
                return System.Drawing.Design.UITypeEditorEditStyle.Modal;

            }
        } //class ControlLoopTypeEditor

        public class ControlLoopConverter : ExpandableObjectConverter
        {
            /// <summary>
            /// Conversion to ControlLoopSettings is reported as possible; other targets fall back
            /// to ExpandableObjectConverter.
            /// </summary>
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                // first check parameters passed to us
                if (destinationType == typeof(ControlLoopSettings))
                    return true;

                return base.CanConvertTo(context, destinationType);
            }
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // The grid shows a fixed "(...)" placeholder instead of any field values; the
                // child properties still expand through ExpandableObjectConverter.
                if (destinationType == typeof(string) && value is ControlLoopSettings)
                {
                    // next convert it to string, so it can be displayed in property grid, like "(Collection)"
                    string resultingString = "(...)";

                    return resultingString;
                }

                return base.ConvertTo(context, culture, value, destinationType);
            }
        } //class ControlLoopConverter

        public class ControlLoopBandwidthConverter : StringRangeConverter
        {
            /// <summary>
            /// Standard labels run fastest to slowest; ControlBandwidth.verySlow = 5 refers to the
            /// last entry here.
            /// </summary>
            static string[] _standardTables = new string[] { 
                "1MHz", 
                "100kHz", 
                "10kHz", 
                "1kHz", 
                "100Hz", 
                "10Hz" };

            /// <summary>
            /// The boosted list drops the two fastest entries, so index 0 is "10kHz" here but
            /// "1MHz" in the standard list; the same integer names different bandwidths depending
            /// on the list.
            /// </summary>
            static string[] _boostedTables = new string[] { 
                "10kHz", 
                "1kHz", 
                "100Hz", 
                "10Hz" };


            public enum ControlLoopType { None, Standard, Boosted };

            /// <summary>
            /// Stays None after the parameterless constructor; getTables treats None like Standard.
            /// </summary>
            ControlLoopType _controlLoopType=ControlLoopType.None;

            public ControlLoopType controlLoopType
            {
                get { return _controlLoopType; }
                set { _controlLoopType = value; }
            }

            /// <summary>
            /// Any type other than Boosted, None included, gets the six standard entries.
            /// </summary>
            protected ControlLoopBandwidthConverter(ControlLoopType eType)
            {
                _controlLoopType = eType;

                if (eType == ControlLoopType.Boosted)
                {
                    for (int i = 0; i < _boostedTables.Length; i++)
                    {
                        AddValue(_boostedTables[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < _standardTables.Length; i++)
                    {
                        AddValue(_standardTables[i]);
                    }
                }

            }
            /// <summary>
            /// Always yields the six standard entries with type None.
            /// </summary>
            private ControlLoopBandwidthConverter()
            {
                for (int i = 0; i < _standardTables.Length; i++)
                {
                    AddValue(_standardTables[i]);
                }
            }

            public static ControlLoopBandwidthConverter MakeControlLoopBandwidthConverter(ControlLoopType eType)
            {
                ControlLoopBandwidthConverter converter = new ControlLoopBandwidthConverter(eType);
                
                // The constructor already filled _values, so without this Clear each entry would
                // appear twice (8 entries instead of 4 for Boosted).
                converter._values.Clear();
                
                if (eType == ControlLoopType.Boosted)
                {
                    for (int i = 0; i < _boostedTables.Length; i++)
                    {
                        converter.AddValue(_boostedTables[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < _standardTables.Length; i++)
                    {
                        converter.AddValue(_standardTables[i]);
                    }
                }

                return converter;

            }

            public string[] getTables()
            {
                // Returns the shared static array, not a copy, so writing into it changes the
                // labels for every converter.
                if (_controlLoopType == ControlLoopType.Boosted)
                    return _boostedTables;
                else
                    return _standardTables;
            }

            public System.Collections.Generic.List<string> getValues()
            {
                // Returns the live list; a caller's changes show up in GetStandardValues.
                return _values;
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                // Wraps the current _values, which GetStandardValuesExclusive may already have
                // replaced.
                return new TypeConverter.StandardValuesCollection(_values);
            }
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                // context.Instance is the object being edited. When it is a ControlLoopSettings,
                // its own converter's list is copied into this one, so the drop-down follows that
                // instance's Standard or Boosted choice. That instance's
                // controlLoopBandwidthConverter must be non-null, or reading tmp._values throws.
                ControlLoopSettings cclsettings = context.Instance as ControlLoopSettings;
                if (cclsettings != null)
                {
                    ControlLoopBandwidthConverter tmp = cclsettings.controlLoopBandwidthConverter;
                    _values.Clear();
                    for(int i = 0; i<tmp._values.Count; i++)
                    {
                        _values.Add(tmp._values[i]);
                    }

                }
               
                // True restricts entry to the listed values, whether or not a copy happened.
                return true;
            }

            
        } //class ControlLoopBandwidthConverter

        public class ExternalLoopModeConverter : StringRangeConverter
        {
            /// <summary>
            /// Order matches ExternalInputValue: 0 Disabled, 1 Add to scan, 2 Direct Control.
            /// </summary>
            static string[] _tables = new string[] { 
                "Disabled", 
                "Add to scan", 
                "Direct Control" };

            public static string[] getTables()
            {
                return _tables;
            }

            private ExternalLoopModeConverter()
            {
               AddValues(_tables);
            }

        } //class ExternalLoopModeConverter

        /// <summary>
        /// The EXTINPUT constants are these enum integers, 0, 1 and 2, which is what
        /// ExternalInputMode stores.
        /// </summary>
        public enum ExternalInputValue { Disabled, AddToScan, DirectControl };
        public const int EXTINPUT_FRONTPANEL = (int)ExternalInputValue.Disabled;
        public const int EXTINPUT_ADD = (int)ExternalInputValue.AddToScan;
        public const int EXTINPUT_DIFFERENTIAL = (int)ExternalInputValue.DirectControl;

        /// <summary>
        /// Index of the standard bandwidth table (1MHz to 10Hz); only the slowest one is named.
        /// </summary>
        public enum ControlBandwidth { verySlow = 5 };
      

        public class FeedbackTypeConverter : StringRangeConverter
        {

            /// <summary>
            /// ConvertTo picks a label by the eFeedbackType integer value, so entry 0 is shown for
            /// value 0, and so on.
            /// </summary>
            static string[] _tables = new string[] { 
                "Potentiostatic", 
                "Galvanostatic",
                "ZRA"};

            public static string[] getTables()
            {
                return _tables;
            }

            private FeedbackTypeConverter()
            {
                AddValues(_tables);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                if (value is eFeedbackType)
                {
                    try
                    {
                        // For example, value 1 gives "Galvanostatic". A negative value falls
                        // through to base conversion, and an index past the end throws and is
                        // rethrown as a plain Exception.
                        int iIndex = (int)value;
                        if (iIndex >= 0)
                            return _values[iIndex];
                    }
                    catch (Exception)
                    {
                        throw new Exception("Cant convert to value!");
                    }
                }

                return base.ConvertTo(context, culture, value, destinationType);
            }



        } //class FeedbackTypeConverter

        public ControlLoopSettings()
        {
            // The parameterless constructor leaves _parent null; the observable starts at 3000 /
            // 1000 = 3.0 V.
            _complianceSettingObservable = new VoltageObservable((double)_complianceSetting / 1E3, VoltageUnits.V);
        } //ControlLoopSettings()

        public ControlLoopSettings(ECInstrumentSettings parent)
        {
            _complianceSettingObservable = new VoltageObservable((double)_complianceSetting / 1E3, VoltageUnits.V);
            // Both constructors start compliance at the 3000 mV default; only this one links the
            // parent.
            _parent = parent;
        } //ControlLoopSettings()

        //locals
        public void SetParent(ECInstrumentSettings parent)
        {
            // Needed after deserialization, since _parent is not serialized.
            _parent = parent;
        } //SetParent()

        //locals
        public ECInstrumentSettings GetParent()
        {
            return _parent;
        } //GetParent()


       //** Serialize
        protected ControlLoopSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Reads the six values under the same keys GetObjectData writes; a missing key makes
            // GetValue throw.
            _feedbacktype = (eFeedbackType)info.GetValue("feedbacktype", typeof(eFeedbackType));
            _controlLoopBandwidth = (int)info.GetValue("controlLoopBandwidth", typeof(Int32));
            _complianceLimit = (bool)info.GetValue("complianceLimit", typeof(bool));
            _biasRejection = (bool)info.GetValue("biasRejection", typeof(bool));
            _externalInputMode = (int)info.GetValue("externalInputMode", typeof(Int32));
            _complianceSetting = (int)info.GetValue("complianceSetting", typeof(Int32));
            // Rebuilds the volt view from the stored millivolts, e.g. 2500 becomes 2.5 V.
            _complianceSettingObservable = new VoltageObservable((double)_complianceSetting / 1E3, VoltageUnits.V);
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The base entries are saved first, together with these six; the keys must match the
            // serialization constructor's.
            base.GetObjectData(info, context);
            info.AddValue("feedbacktype", _feedbacktype);
            info.AddValue("controlLoopBandwidth", _controlLoopBandwidth);
            info.AddValue("complianceLimit", _complianceLimit);
            info.AddValue("biasRejection", _biasRejection);
            info.AddValue("externalInputMode", _externalInputMode);
            info.AddValue("complianceSetting", _complianceSetting);
        } //GetObjectData()

        [Browsable(false)]
        public ControlLoopSettings.ControlLoopBandwidthConverter controlLoopBandwidthConverter
        {
            get { return _controlLoopBandwidthConverter; }
            set { _controlLoopBandwidthConverter = value; }
        }

            /// <summary>
            /// Sends all six settings in a fixed order without checking BLocal, then locks or
            /// unlocks the IR compensation and current-range auto fields for the feedback mode. Any
            /// exception, including one from a null _parent, skips the remaining steps and returns
            /// false. A null Instrument skips only the sends.
            /// </summary>
            public bool UpdateInstrument()
        {
            bool bRV = true;

            try
            {
                if (_parent.Instrument != null)
                {
                    _parent.Instrument.SetECMode(_feedbacktype);
                    _parent.Instrument.SetBandwidth(_controlLoopBandwidth);
                    _parent.Instrument.SetCEL(_complianceLimit);

                    _parent.Instrument.SetCELVoltage(_complianceSetting);

                    _parent.Instrument.SetBiasRejection(_biasRejection);
                    _parent.Instrument.SetExternalInputMode(_externalInputMode);
                }

                if (feedbacktype != eFeedbackType.ePotentiostatMode)
                {
                    // IR compensation is turned off before its field becomes read-only, so it
                    // cannot stay enabled while locked.
                    _parent.IRCompensationSettings.EnabledIR = false;
                }

                AttributeHelper.SetReadOnly(_parent.IRCompensationSettings, "EnabledIR", !(feedbacktype == eFeedbackType.ePotentiostatMode));

                //** Autorange in Potentiostat mode only.
                AttributeHelper.SetReadOnly( _parent, "currentRangeAuto", !(feedbacktype == eFeedbackType.ePotentiostatMode));
            }
            catch (Exception)
            {
                bRV = false;
            }

            return bRV;
        } //UpdateInstrument()


       [DisplayName("Feedback type")]
       [TypeConverter(typeof(FeedbackTypeConverter))]
       [System.ComponentModel.Description("Feedback type")]
       [Category("Parameters")]
       [RefreshProperties(RefreshProperties.All)]
        public eFeedbackType feedbacktype
        {

            get { return _feedbacktype; }

            set
            {
                // Outside potentiostatic mode, IR compensation and auto current range are switched
                // off first and then made read-only. In potentiostatic mode both are unlocked but
                // keep their current values.
                _feedbacktype = value;

                if (feedbacktype != eFeedbackType.ePotentiostatMode)
                {
                    _parent.IRCompensationSettings.EnabledIR = false;
                    _parent.currentRangeAuto = false;
                }
                
                AttributeHelper.SetReadOnly(_parent.IRCompensationSettings, "EnabledIR", !(feedbacktype == eFeedbackType.ePotentiostatMode));

                //** Autorange in Potentiostat mode only.
                AttributeHelper.SetReadOnly(_parent, "currentRangeAuto", !(feedbacktype == eFeedbackType.ePotentiostatMode));

                // The instrument is written only when it is connected and BLocal is false;
                // UpdateFeedbackMode on the parent runs either way.
                if (_parent.Instrument != null && _parent.BLocal == false)
                {
                    _parent.Instrument.SetECMode(_feedbacktype);
                }
                _parent.UpdateFeedbackMode(_feedbacktype);
            }
        } //feedbacktype

        [TypeConverter(typeof(ControlLoopBandwidthConverter))]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Control Loop Bandwidth")]
        [System.ComponentModel.Description("Select control loop bandwidth")]
        [Category("Parameters")]
        public int controlLoopBandwidth
        {
            get { return _controlLoopBandwidth; }

            set
            {
                // No range check; the integer goes to SetBandwidth as given.
                _controlLoopBandwidth = value;

                if (_parent.Instrument != null && _parent.BLocal == false)
                {
                    _parent.Instrument.SetBandwidth(_controlLoopBandwidth);
                }

            }
        } //controlLoopBandwidth

        [DisplayName("Compliance Limit")]
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Description("Enable/Disable Compliance Limit")]
        [Category("Parameters")]
        public bool ComplianceLimit
        {
            get { return _complianceLimit; }

            set
            {
                // Same pattern as the other setters: store, then send only when connected and not
                // local.
                _complianceLimit = value;

                if (_parent.Instrument != null && _parent.BLocal == false)
                {
                    _parent.Instrument.SetCEL(_complianceLimit);
                }
            }
        } //ComplianceLimit

        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Compliance Max Limit (in mV)")]
        [Browsable(false)]
        [System.ComponentModel.Description("Shows the Maximum Compliance Limit in mV")]
        [Category("Parameters")]
        [ReadOnly(true)]
        public int ComplianceSettingMax
        {
            // Hidden and read-only in the grid; this value is the upper clamp used by
            // ComplianceSettingObservable's setter.
            get { return _complianceSettingMax; }

            set
            {
                _complianceSettingMax = value;
            }
        } //ComplianceSettingMax

        [System.ComponentModel.Description("Set compliance Settings, minimum 0.5V, maximum 30V")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Compliance Settings")]
        [Category("Parameters")]
        public VoltageObservable ComplianceSettingObservable
        {
            get { return _complianceSettingObservable; }

            set
            {
                // A null value throws here. For example, 45 V is 45000 mV, above 30000, so 30000
                // is kept; 0.2 V is 200 mV, below 500, so 500 is kept; 1234.6 mV rounds by adding
                // 0.5 and truncating to 1235.
                if (value.getValue(VoltageUnits.mV) > _complianceSettingMax)
                    _complianceSetting = _complianceSettingMax;
                else if (value.getValue(VoltageUnits.mV) < _complianceSettingMin)
                    _complianceSetting = _complianceSettingMin;
                else
                    _complianceSetting = (int)(value.getValue(VoltageUnits.mV) + 0.5);

                // The existing observable is updated in place with the clamped value, so the grid
                // shows the value actually used, e.g. 30 V after 45 V is entered.
                _complianceSettingObservable.Assign((double)_complianceSetting / 1E3, (LabUnits)VoltageUnits.V);

                if (_parent.Instrument != null && _parent.BLocal == false)
                {
                    // The instrument receives the whole-millivolt integer, not the volt value.
                    _parent.Instrument.SetCELVoltage(_complianceSetting);
                }
            }

               
        } //ComplianceSetting
        
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Description("Enable/Disable Bias Rejection")]
        [Category("Parameters")]
        [DisplayName("Bias Rejection")]
        public bool BiasRejection
        {
            get { return _biasRejection; }

            set
            {
                // Stored even when no instrument is connected, so a later UpdateInstrument sends
                // it.
                _biasRejection = value;

                if (_parent.Instrument != null && _parent.BLocal == false)
                {
                    _parent.Instrument.SetBiasRejection(_biasRejection);
                }
            }
        } //BiasRejection

        [TypeConverter(typeof(ExternalLoopModeConverter))]
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Description("Enable/Disable External Input Mode")]
        [Category("Parameters")]
        [DisplayName("External input mode")]
        public int ExternalInputMode
        {
            get { return _externalInputMode; }

            set
            {
                // No range check; values other than 0 to 2 go to the instrument as given.
                _externalInputMode = value;

                if (_parent.Instrument != null && _parent.BLocal == false)
                {
                    _parent.Instrument.SetExternalInputMode(_externalInputMode);
                }
            }
        } //ExternalInputMode
    } //ControlLoopSettings
} //namespace
