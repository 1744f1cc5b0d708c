/*
 * Holds the IR compensation settings of an instrument: an enable flag, a compensation type, and
 * child CI and positive feedback settings, shown in a property grid and saved with .NET
 * serialization. Setting EnabledIR or IRType sends the new value to the parent's instrument at
 * once when the parent is not local. UpdateInstrument sends the whole block again, including both
 * children. The parent is not serialized, so a deserialized or parameterless instance needs
 * SetParent before UpdateInstrument can reach an instrument.
 */
using System;

using System.ComponentModel;
using System.Windows.Forms;

namespace DorviDor
{
    /// <summary>
    /// IRCompensation Data
    /// </summary>
    [Serializable()]
    [TypeConverter(typeof(IRCompensationConverter))]
    public class IRCompensationSettings : BelraBex.CSettings
    {
        /// <summary>
        /// Owning instrument settings; everything sent to hardware goes through its Instrument, and
        /// the property setters skip sending while it is null.
        /// </summary>
        private ECInstrumentSettings _parent;

        #region Generated code
        private bool _EnabledIR = false;
        /// <summary>
        /// Starts at 1, positive feedback; the field initializer does not run the IRType setter, so
        /// no browsable flags are set here.
        /// </summary>
        private int _irType = (int)eIRType.ePositiveFeedback;
        private CISettings _ciSettings;
        private PositiveFeedbackSettings _positiveFeedbackSettings;
        //--------------------------------------------------------------
        #endregion

        #region Constructor & Destructor
        public IRCompensationSettings(ECInstrumentSettings parent)
        {
            // Both children get the same parent, so they talk to the same instrument as this
            // object.
            _parent = parent;
            _ciSettings = new CISettings(parent);
            _positiveFeedbackSettings = new PositiveFeedbackSettings(parent);
        }
        /// <summary>
        /// Rebinds this object and both children; call it after deserialization or after the
        /// parameterless constructor, because neither sets _parent.
        /// </summary>
        public void SetParent(ECInstrumentSettings parent)
        {
            _parent = parent;
            _ciSettings.SetParent(parent);
            _positiveFeedbackSettings.SetParent(parent);
        }
        /// <summary>
        /// Used by the grid and designer; with no parent, the setters only store their values and
        /// UpdateInstrument fails.
        /// </summary>
        public IRCompensationSettings()
        {
            _ciSettings = new CISettings();
            _positiveFeedbackSettings = new PositiveFeedbackSettings();
        }
        #endregion

        #region IDESerializable
        /// <summary>
        /// Reads the four keys written by GetObjectData; the names must stay identical on both
        /// sides or loading throws.
        /// </summary>
        protected IRCompensationSettings(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            _ciSettings = (CISettings)info.GetValue("CISettings", typeof(CISettings));
            _positiveFeedbackSettings = (PositiveFeedbackSettings)info.GetValue("PositiveFeedbackSettings", typeof(PositiveFeedbackSettings));
            _EnabledIR = (bool)info.GetValue("EnabledIR", typeof(bool));
            _irType = (int)info.GetValue("IRType", typeof(int));
            
        }

        /// <summary>
        /// The parent is left out, since it is rebound through SetParent after loading.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("CISettings", _ciSettings);
            info.AddValue("PositiveFeedbackSettings", _positiveFeedbackSettings);
            info.AddValue("EnabledIR", _EnabledIR);
            info.AddValue("IRType", _irType);
            
        }		
        #endregion

        #region Update Instrument
        /// <summary>
        /// Update Instrument's integration settings
        /// </summary>
        /// <returns>True : successfully</returns>
        /// <returns>False : failed</returns>
        public bool UpdateInstrument()
        {
            // Any exception, including a null _parent, is caught below and reported only as false.
            bool st = true;
            try
            {
                if (_parent.Instrument != null)
                {
                    // The enable flag and the type go to the instrument only under current
                    // feedback, but both children are still updated below whatever the feedback
                    // type.
                    if ( _parent.ControlLoopSettings.feedbacktype == eFeedbackType.Current)
                    {
                        _parent.Instrument.SetIRCompensation(_EnabledIR);
                        _parent.Instrument.SetIRType(_irType);
                    }
                    _ciSettings.UpdateInstrument();
                    _positiveFeedbackSettings.UpdateInstrument();
                }
            }
            catch (Exception)
            {
                // The children are not rolled back, so a failure partway can leave the instrument
                // partly updated.
                st = false;
            }
            return st;
        }
        #endregion

        #region Generated code
        //-----------------------------------Generated code------------------------
        #region MemberValue
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        [DisplayName("\t\t\t\tEnabledIR")]
        [Browsable(true)]
        [ReadOnly(false)]
        [Description("Enable/Disable IR Compensation")]
        public bool EnabledIR
        {
            get { return _EnabledIR; }
            set
            {
                _EnabledIR = value;
                // The enable flag is sent only over a connected link and for settings that are not
                // local. Otherwise only the field changes, and UpdateInstrument sends it later.
                if (_parent != null && !_parent.BLocal && _parent.Instrument != null && _parent.Instrument.ActiveLink != null && _parent.Instrument.ActiveLink.IsConnected())
                {
                    _parent.Instrument.SetIRCompensation(_EnabledIR);
                    // Assigning the property rather than the field reruns the IRType setter, which
                    // sends the type again and refreshes which child settings are browsable.
                    IRType = _irType;
                }
            }
        }


        /// <summary>
        /// The leading tabs on the display names control grid order: alphabetic sorting puts names
        /// with more tabs first, so EnabledIR comes first and Positive Feedback Settings comes
        /// last.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(false)]
        [DisplayName("\t\t\tCompensation Type")]
        [Browsable(true)]
        [TypeConverter(typeof(IRTypeConverter))]
        [Description("Positive Feedback or CI Boost")]
       
        [Category("Parameters")]
        public int IRType
        {
            get { return _irType; }
            set
            {
                _irType = value;
                // Type 1 shows only the positive feedback block and type 0 shows only the CI
                // block; any other value hides both.
                BelraBex.AttributeHelper.SetBrowsable(this, "PositiveFeedbackSettings", _irType == 1);
                BelraBex.AttributeHelper.SetBrowsable(this, "CISettings", _irType == 0);
                // Unlike EnabledIR, the type is sent whenever an instrument exists and the settings
                // are not local, connected or not.
                if (_parent != null && !_parent.BLocal && _parent.Instrument != null)
                {
                    _parent.Instrument.SetIRType(_irType);
                }
            }
        }


        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(false)]
        [DisplayName("\t\tCI Settings")]
        [Browsable(true)]
        [Category("Parameters")]
        [Description("Current Interrupt Settings")]
        public CISettings CISettings
        {
            get { return _ciSettings; }
            // A replacement child keeps whatever parent it already had; it does not take this
            // object's parent.
            set { _ciSettings = value; }
        }


        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(false)]
        [DisplayName("\tPositive Feedback Settings")]
        [Browsable(true)]
        [Category("Parameters")]
        [Description("Positive Feedback Settings")]
        public PositiveFeedbackSettings PositiveFeedbackSettings
        {
            get { return _positiveFeedbackSettings; }
            set { _positiveFeedbackSettings = value; }
        }
        #endregion

        //-----------------------------------Generated code------------------------
        #endregion

        public enum eIRType
        {
            /// <summary>
            /// The values 0 and 1 are the integers stored in IRType and sent by SetIRType.
            /// </summary>
            eCIBoost,
            ePositiveFeedback
        }

        public class IRTypeConverter : BelraBex.StringRangeConverter
        {
            /// <summary>
            /// The order follows eIRType, so position 0 is CI Boost and position 1 is positive
            /// feedback.
            /// </summary>
            private static string[] _tables = new string[] { "CI Boost(F)", " Positive Feedback(T)" };
            public static string[] getTables()
            {
                return _tables;
            }
            private IRTypeConverter()
            {
                AddValues(_tables);
            }
        }

        #region Generated code
        //-----------------------------------Generated code------------------------
        /// <summary>
        /// Configure property grid behavior
        /// </summary>
        public class IRCompensationConverter : ExpandableObjectConverter
        {
            /// <summary>
            /// Reports that conversion to IRCompensationSettings is possible; all other targets go
            /// to ExpandableObjectConverter.
            /// </summary>
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(IRCompensationSettings))
                {
                    return true;
                }
                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context,
               System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // Every instance gets the same "(...)" text whatever its values, so the grid row
                // shows no summary of the settings.
                if ((destinationType == typeof(string)) && (value is IRCompensationSettings))
                {
                    IRCompensationSettings settings = value as IRCompensationSettings;

                    // return value "(...)" instead of an empty string, so property is always expandable
                    return "(...)";
                }

                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
        //-----------------------------------Generated code------------------------
        #endregion
    }
}
