/*
 * Holds the settings of an electrochemical instrument: current range, auto-range, booster, output
 * filters, and child control-loop, IR-compensation and miscellaneous settings. The settings are
 * edited in a property grid and saved with binary serialization. While _bLocal is true, property
 * setters change only fields. UpdateInstrument ties the object to an instrument, and
 * SyncBoosterSettings clears _bLocal for a moment so that the booster setters also write to the
 * hardware. The booster index picks which current-range and control-loop bandwidth converters are
 * used. That choice changes the range tables behind the limit checks and the compliance maximum,
 * so the converters are rebuilt after deserialization from the saved index.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using PropertyGridEx;

using BelraBex;
using ECUtilLib;

namespace DorviDor
{
    /// <summary>
    /// Represents a class to store the EC instrument settings
    /// </summary>
	[Serializable, TypeConverter(typeof(ECsettingsConverter))]
    public class ECInstrumentSettings : CSettings, IDeserializationCallback
    {
        /// <summary>
        /// Version read back by the deserializing constructor, which uses it to decide which keys
        /// exist in the stream; it is 1 when the key is missing.
        /// </summary>
        private int _localSerializationVersion_ECInstrumentSettings;
        /// <summary>
        /// Written by GetObjectData on every save. Readers treat version 2 as holding booster flag
        /// and type, and version 3 or later as holding booster index and IR settings.
        /// </summary>
        private static int currentSerializationVersion_ECInstrumentSettings = 3; //useed for serizalizaation and deserialization

        /// <summary>
        /// The numeric values double as booster indices: 0 means no booster, and 1 to 3 select the
        /// 5A, 10A and 20A range tables in SetCurrentRangeAndLoopBandwithIndexForBooster.
        /// </summary>
        public enum boosterType { None = 0, booster5A = 1, booster10A = 2, booster20A = 3};
        
        //local
        private boosterType _boosterType;

        // I/V Range
        private CurrentRangeConverter _currentRangeConverter;

        // instrument
        private ECInstrument _instrument;

        // Experiment
        private ECAction _ecaction;

        // Current range auto..
        private bool _currentRangeAuto;

        // Current Range Index..
        private int _currentRangeIndex;

        // type of booster
        private CBooster _booster;

        //booster enabled
        private bool _boosterEnabled;
        /// <summary>
        /// Applied booster selection, 0 for none or a boosterType value; in connected mode it
        /// follows _boosterType, not the value the user picked.
        /// </summary>
        private int _boosterIndex;
        // Miscellaneous settings..
        private CMiscSettings _miscSettings;

        // IR Compensation settings..
        private IRCompensationSettings _irCompensationSettings;

        // CL settings..
        private ControlLoopSettings _controlLoopSettings;

        // filter settings
        private int _filterEType;
        /// <summary>
        /// Filter selections are plain ints shown through FilterTypeConverter and sent as-is to
        /// SetFilterEType and SetFilterIType.
        /// </summary>
        private int _filterIType;

        [Browsable(false)]
        protected override int  LocalSerializationVersion
        {
 	        // Getter and setter both use the static version field, so a write here changes the
 	        // version for every instance and for all later saves.
 	        get { return currentSerializationVersion_ECInstrumentSettings; }
            set {currentSerializationVersion_ECInstrumentSettings = value;}
        }

        [Browsable(false)]
        public override bool IsModified
        {
            get
            {
                // Reports modified when this object or any of the three child settings objects has
                // changes.
                return _isModified
                    || _miscSettings.IsModified
                    || _controlLoopSettings.IsModified
                    || this.IRCompensationSettings.IsModified;
            }
            set
            {
                _isModified = value;
                // Clearing the flag also clears the children, but setting it true marks only this
                // object, because the getter already ORs in the children.
                if(!value)
                {
                    _miscSettings.IsModified = value;
                    _controlLoopSettings.IsModified = value;
                    this.IRCompensationSettings.IsModified = value;
                }
            }
        }

        [Browsable(false)]
        public  boosterType BoosterType
        {
            get { return _boosterType; }
            set { _boosterType = value; }
        }

        [Browsable(false)]
        public CurrentRangeConverter CurrentRangeConverter { get { return _currentRangeConverter; } }

        /// <summary>
        /// While true, setters only store values; SyncBoosterSettings sets it false for a moment so
        /// the booster setters also talk to the instrument.
        /// </summary>
        bool _bLocal = true;

        [Browsable(false)]
        public bool BLocal
        {
            get { return _bLocal; }
            set { _bLocal = value; }
        }

        #region Range Value Returns ...
        public double GetMaxCurrent()
        {
            // All range lookups index the active converter's tables with _currentRangeIndex, so
            // the index must be inside the table of the converter chosen by the booster type.
            return _currentRangeConverter.CurrentRangeMaxTableValues[_currentRangeIndex];
        }

        public double GetCurrentRangeValue()
        {
            
            // Same index into the plain range table, as opposed to the max-current table used by
            // GetMaxCurrent.
            return _currentRangeConverter.CurrentRangeTableValues[_currentRangeIndex];
        }

        public double GetMaxCurrentRate()
        {
            // The rate bounds are read as mA/s by CheckCurrentRateRange.
            return _currentRangeConverter.MaxRateTableValues[_currentRangeIndex];
        }
       
        public double GetMinCurrentRate()
        {
            return _currentRangeConverter.MinRateTableValues[_currentRangeIndex];
        }
       
        public double GetMinCurrent()
        {
            // The negative bound mirrors the positive one, e.g. a max of 10 gives a min of -10, so
            // the limits stay symmetric about zero.
            return -1.0F * GetMaxCurrent();
        }
        #endregion

        #region Properties

        // constructor ..
        public ECInstrumentSettings( ECAction ecAction )
        {
            // Settings made for an experiment start with no instrument; both constructors begin on
            // the Standard range and loop converters and with IR compensation off.
            _ecaction = ecAction;
            _controlLoopSettings = new ControlLoopSettings( this );
            _irCompensationSettings = new IRCompensationSettings( this );
            _miscSettings = new CMiscSettings( this );

            // IR compensation starts disabled until the user or deserialized data turns it on.
            _irCompensationSettings.EnabledIR = false;

            _currentRangeConverter = CurrentRangeConverter.MakeCurrentRangeConverter(CurrentRangeConverter.CurrentRangeType.Standard);
            // The loop bandwidth converter must match the Standard range converter, which is the
            // no-booster pairing used by SetCurrentRangeAndLoopBandwithIndexForBooster.
            _controlLoopSettings.controlLoopBandwidthConverter = ControlLoopSettings.ControlLoopBandwidthConverter.MakeControlLoopBandwidthConverter(ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Standard);
        }

        [Browsable(false)]
        public ECAction Experiment {
            get {
                return _ecaction;
            }
            set {
                _ecaction = value;
            }
        }

        [Browsable(false)]
        public ECInstrument Instrument{
            get {
                return _instrument;
            }
            set {
                _instrument = value;
            }
        }

        /// <summary>
        /// Same effect as the Instrument setter.
        /// </summary>
        public void SetInstrument(ECInstrument instrument)
        {
            _instrument = instrument;
        }

        // constructor ..
        public ECInstrumentSettings( ECInstrument instrument )
        {
            // Settings made from an instrument have no experiment, so currentRangeIndex skips the
            // parameter validity check.
            _instrument = instrument;
            _controlLoopSettings = new ControlLoopSettings(this);
            _irCompensationSettings = new IRCompensationSettings(this);
            _miscSettings = new CMiscSettings(this);

            _irCompensationSettings.EnabledIR = false;
            // No booster at start: index 0 matches the Standard converters set below.
            _boosterEnabled = false;
            _boosterIndex = 0;

            _currentRangeConverter = CurrentRangeConverter.MakeCurrentRangeConverter(CurrentRangeConverter.CurrentRangeType.Standard);
            _controlLoopSettings.controlLoopBandwidthConverter = ControlLoopSettings.ControlLoopBandwidthConverter.MakeControlLoopBandwidthConverter(ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Standard);
        }

        [DisplayName("Current Range Auto")]
        [Category("Instrument Settings")]
        [ReadOnly(false)]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Enable/Disable I/V Range Auto")]
        public bool currentRangeAuto
        {
            get { return _currentRangeAuto; }
            set
            {
                _currentRangeAuto = value;
                // While auto-range is on, the manual range index is marked read-only in the
                // property grid.
                BelraBex.AttributeHelper.SetReadOnly(this, "currentRangeIndex", value);
                // Sent to the hardware only when an instrument is attached and local mode is off.
                if (_instrument != null && _bLocal == false)
                {
                    _instrument.SetAutoRange(_currentRangeAuto);
                }
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Description("Select current range")]
        [TypeConverter(typeof(CurrentRangeConverter))]
        [Category("Instrument Settings")]
        [ReadOnly(false)]
        [DisplayName("Current Range")]
        public int currentRangeIndex{
            get { return _currentRangeIndex; }
            set 
            { 
                // Stored before the check so CheckParametersValidity sees the new range. If the
                // check fails, the new index stays but nothing is sent to the instrument and the
                // feedback step below is skipped.
                _currentRangeIndex = value;

                
                if(_ecaction != null)
                {
                    string strError = string.Empty;
                    if(_ecaction.CheckParametersValidity(out strError) == false)
                    {
                        return;
                    }
                }
                _currentRangeIndex = value;

                if (_instrument != null && _bLocal == false)
                {
                    // The instrument's own settings get the current range table type first, so
                    // SetIVRange reads the index against the same table.
                    _instrument.InstrumentSettings.CurrentRangeConverter.CurrentRangeType1 = _currentRangeConverter.CurrentRangeType1;
                    // The instrument numbers its ranges from 1, so index 0 is sent as range 1.
                    _instrument.SetIVRange(_currentRangeIndex + 1);
                }

                // The positive feedback value is written back unchanged so that its setter runs
                // again after the range change.
                float i_pf = IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback;
                IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback = i_pf;
            }
        }

        [Browsable(false)]
        public bool BoosterEnabled
        {
            get { return _boosterEnabled; }
            set
            {
                // The booster flag alone changes here; the range converters and compliance limits
                // are not rebuilt by this setter.
                _boosterEnabled = value;
                if (_instrument != null && _bLocal == false)
                {
                    // ce must be false..to switch to booster mode..
                    
                    bool ce = true;
                    // The CE must be off before booster mode is switched, so it is turned off if
                    // the query reports it on or if the query fails.
                    if (_instrument.QueryCeEnab(out ce))
                    {
                        if (ce)
                            _instrument.SetCeEnab(false);
                    }
                    else
                        _instrument.SetCeEnab(false);

                    _instrument.SetBoosterEnabled(value);
                }

                // Turning the booster off also resets the index to none; turning it on leaves the
                // index as it was.
                if (_boosterEnabled == false)
                    _boosterIndex = (int)boosterType.None;

            }
        }
        [Category("Instrument Settings")]
        [DisplayName("Booster type")]
        [Description("Indicates what kind of booster to use")]
        [TypeConverter(typeof(BoosterRangeConverter))]
        [RefreshProperties(RefreshProperties.All)]
        public int BoosterIndex
        {
            get
            {
                return _boosterIndex;
            }
            set
            {
                // Kept to decide below whether the converters need rebuilding.
                int oldIndex = _boosterIndex;
                if (_instrument != null && _bLocal == false)
                {
                    // In connected mode any nonzero request becomes the booster type reported by
                    // the instrument. For example, requesting 1 while _boosterType is booster20A
                    // applies index 3, and 0 always applies no booster.
                    if (value != 0)
                        _boosterIndex = (int)_boosterType;
                    else
                        _boosterIndex = 0;

                    bool ce = true;
                    if (_instrument.QueryCeEnab(out ce))
                    {
                        if (ce)
                            _instrument.SetCeEnab(false);
                    }
                    else
                        _instrument.SetCeEnab(false);

                    // The CE is switched off first, as in BoosterEnabled, then the booster is
                    // enabled exactly when the applied index is not none.
                    _instrument.SetBoosterEnabled( _boosterIndex == (int)boosterType.None ? false : true);
               
                    _boosterEnabled = _boosterIndex == (int)boosterType.None ? false : true;

                   
                }
                else
                {

                    // Offline, the requested index is taken as given and the enabled flag follows
                    // it.
                    _boosterIndex = value;
                    _boosterEnabled = _boosterIndex == (int)boosterType.None ? false : true;

                 
                }

                // The range and loop converters are rebuilt when the applied index changed.
                if (_boosterIndex != oldIndex)
                {

                    // Rebuilds the range and loop converters for the new index, then resets
                    // compliance, CI defaults and auto-range lock to match.
                    SetCurrentRangeAndLoopBandwithIndexForBooster(_boosterIndex);
                    UpdateBoosterSettings();
                }
            }
        }
        /// <summary>
        /// Maps a booster index to a pair of converter types. 0 gives Standard/Standard and clears
        /// the enabled flag, and 1 to 3 give the matching Only_nA range table with the Boosted
        /// loop. Any other value leaves both types at None.
        /// </summary>
        private void SetCurrentRangeAndLoopBandwithIndexForBooster(int index)
        {
            // set current range converter from index
            CurrentRangeConverter.CurrentRangeType currentRangeType = CurrentRangeConverter.CurrentRangeType.None;
            ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType controlLoopType = ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.None;
            if (index == (int)boosterType.None)
            {
                currentRangeType = CurrentRangeConverter.CurrentRangeType.Standard;
                controlLoopType = ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Standard;
                _boosterEnabled = false;

            }
            else if (index == (int)boosterType.booster5A)
            {	// only 5A
                currentRangeType = CurrentRangeConverter.CurrentRangeType.Only_5A;
                controlLoopType = ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Boosted;
            }
            else if (index == (int)boosterType.booster10A)
            {	// only 10A
                currentRangeType = CurrentRangeConverter.CurrentRangeType.Only_10A;
                controlLoopType = ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Boosted;
            }
            else if (index == (int)boosterType.booster20A)
            {	// only 20A
                currentRangeType = CurrentRangeConverter.CurrentRangeType.Only_20A;
                controlLoopType = ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Boosted;
            }
            // A converter is rebuilt only when its type changes, so the same booster set twice
            // keeps the user's range and bandwidth.
            if (_currentRangeConverter == null || _currentRangeConverter.CurrentRangeType1 != currentRangeType)
            {
                _currentRangeConverter = CurrentRangeConverter.MakeCurrentRangeConverter(currentRangeType);
                // The range resets through the property, not the field, so the validity check and
                // any instrument write run for range 0.
                currentRangeIndex = 0;
            }

            if (_controlLoopSettings.controlLoopBandwidthConverter == null || _controlLoopSettings.controlLoopBandwidthConverter.controlLoopType != controlLoopType)
            {
                _controlLoopSettings.controlLoopBandwidthConverter = ControlLoopSettings.ControlLoopBandwidthConverter.MakeControlLoopBandwidthConverter(controlLoopType);
                // The old bandwidth index may not exist in the new table, so it resets to the
                // first entry.
                _controlLoopSettings.controlLoopBandwidth = 0;
            }

        }
        /// <summary>
        /// Derives the index from the enabled flag and booster type, e.g. enabled with booster10A
        /// gives 2 and disabled gives 0. It rebuilds the converters but does not reapply limits
        /// through UpdateBoosterSettings.
        /// </summary>
        public void UpdateBoosterIndex()
        {
            if (_boosterEnabled == true)
                _boosterIndex = (int)_boosterType;
            else
                _boosterIndex = (int)boosterType.None;

            SetCurrentRangeAndLoopBandwithIndexForBooster(_boosterIndex);
        }
        public void UpdateBoosterSettings()
        {
            // The no-booster branch runs when the booster is disabled, or when both type and index
            // are none.
            if ((_boosterType == boosterType.None && _boosterIndex == (int)boosterType.None) || _boosterEnabled == false)
            {
                // write new limits at once
                this.ControlLoopSettings.ComplianceSettingMax = 30000; // max is still valid for normal and high stability mode
                // instead of voltage limits, use compliance setting observables..
                this.ControlLoopSettings.ComplianceSettingObservable = this.ControlLoopSettings.ComplianceSettingObservable;   // so we could reset the voltage limit obsevable to the same?

                // The CI settings get their non-booster defaults and auto-range becomes editable
                // again.
                this._irCompensationSettings.CISettings.SetDefaults(false);
                BelraBex.AttributeHelper.SetReadOnly(this, "currentRangeAuto", false);

            }
            else // booster enabled..
            {
                // Auto-range is cleared through the field, so nothing is sent to the instrument
                // here, and the grid then locks it. The compliance maximum drops from 30000 to
                // 20000 while boosted.
                _currentRangeAuto = false;
                this.ControlLoopSettings.ComplianceSettingMax = 20000;
                this.ControlLoopSettings.ComplianceSettingObservable = this.ControlLoopSettings.ComplianceSettingObservable;   // so we could reset the voltage limit obsevable to the same?

                this._irCompensationSettings.CISettings.SetDefaults(true);
                BelraBex.AttributeHelper.SetReadOnly(this, "currentRangeAuto", true);
            }
        }
        #endregion


    #region serialization Helpers...
        /// <summary>
        /// used for serialization/deserialization ie for new and open settings..
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // Base fields are written first; every key below is named, and the deserializing
            // constructor reads them back by name.
            base.GetObjectData(info, context);

            // Always written as the current static version, so reopening a saved file takes the
            // version 3 or later path.
            info.AddValue("localSerializationVersion_ECInstrumentSettings", ECInstrumentSettings.currentSerializationVersion_ECInstrumentSettings);
            info.AddValue("currentRangeIndex", _currentRangeIndex);
            info.AddValue("currentRangeAuto", _currentRangeAuto);

            // The child's parent is read and set back around AddValue, so its parent reference is
            // the same after the save as before.
            ECInstrumentSettings tempInstrumentSettings = _controlLoopSettings.GetParent();
            _controlLoopSettings.SetParent(tempInstrumentSettings);
            info.AddValue("controlLoopSettings", _controlLoopSettings);
            _controlLoopSettings.SetParent(tempInstrumentSettings);

            // IR Settings...started serialing from version 3..but it wasnt that important earlier
            info.AddValue("irCompensationSettings", _irCompensationSettings);

            info.AddValue("miscSettings", _miscSettings);

            info.AddValue("filterEType", _filterEType);
            info.AddValue("filterIType", _filterIType);
            // Only the index is stored; the booster type is taken from the instrument in
            // SyncBoosterSettings.
            info.AddValue("boosterIndex", _boosterIndex);
        }


        /// <summary>
        /// used for serialization/deserialization ie for new and open settings..
        /// </summary>
        protected ECInstrumentSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            try
            {
                // Files without this key are treated as version 1, which reads neither booster
                // key, so _boosterIndex stays 0.
                _localSerializationVersion_ECInstrumentSettings = info.GetInt32("localSerializationVersion_ECInstrumentSettings");

            }
            catch (Exception)
            {
                // or this is the first version...
                _localSerializationVersion_ECInstrumentSettings = 1;
            }
            // Version 2 files stored the booster as flag and type. For example, enabled with
            // booster5A becomes index 1, and a disabled booster becomes 0 whatever type was
            // stored.
            if (_localSerializationVersion_ECInstrumentSettings == 2)
            {
                _boosterEnabled = (bool)info.GetValue("boosterEnabled", typeof(bool));
                _boosterType = (boosterType)info.GetValue("boosterType", typeof(boosterType));
                // OnDeserialization rebuilds the booster from _boosterIndex, so it comes from these.
                _boosterIndex = _boosterEnabled ? (int)_boosterType : (int)boosterType.None;

            }
            // From version 3 the index is stored directly and booster flag and type are not read.
            if (_localSerializationVersion_ECInstrumentSettings >= 3)
            {
                _boosterIndex = (int)info.GetValue("boosterIndex", typeof(int));

            }

            _currentRangeIndex = (int)info.GetValue("currentRangeIndex", typeof(int));
            _currentRangeAuto = (bool)info.GetValue("currentRangeAuto", typeof(bool));

            // The child's parent link is set here and set again in OnDeserialization, because
            // child objects may not be complete until the whole graph is read.
            _controlLoopSettings = (ControlLoopSettings)info.GetValue("controlLoopSettings", typeof(ControlLoopSettings));
            _controlLoopSettings.SetParent(this);

            // IR Settings...started serialing from version 3..but it wasnt that important earlier
            if (_localSerializationVersion_ECInstrumentSettings >= 3)
                _irCompensationSettings = (IRCompensationSettings)info.GetValue("irCompensationSettings", typeof(IRCompensationSettings));
            else
                _irCompensationSettings = new IRCompensationSettings(this);

            

            // Misc settings and filter keys are read for every version, so a stream without them
            // throws here.
            _miscSettings = (CMiscSettings)info.GetValue("miscSettings", typeof(CMiscSettings));
            _filterEType = (int)info.GetValue("filterEType", typeof(int));
            _filterIType = (int)info.GetValue("filterIType", typeof(int));

        
            // Both converters start on Standard whatever was saved; OnDeserialization switches
            // them to the saved booster index.
            _currentRangeConverter = CurrentRangeConverter.MakeCurrentRangeConverter(CurrentRangeConverter.CurrentRangeType.Standard);            
            _controlLoopSettings.controlLoopBandwidthConverter = ControlLoopSettings.ControlLoopBandwidthConverter.MakeControlLoopBandwidthConverter(ControlLoopSettings.ControlLoopBandwidthConverter.ControlLoopType.Standard);
        }

        /// <summary>
        /// Called when the (de)serialization is complete
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
         
            // deserialized..reperform following assignment to point to serlalized parent,child objs..
            _controlLoopSettings.SetParent(this);

            // IR
            _irCompensationSettings.SetParent(this);

            // misc..
            _miscSettings.SetParent(this);

            
            // Rebuilds the range and control-loop converters from the restored booster index and
            // reapplies the booster limits. The constructor always leaves both converters on
            // Standard, so a saved booster setting only takes effect from here.
            // The saved loop bandwidth is kept across the rebuild.
            int savedBandwidth = _controlLoopSettings.controlLoopBandwidth;
            // The rebuild can reset the bandwidth to 0, so the value saved above is written back
            // afterwards.
            SetCurrentRangeAndLoopBandwithIndexForBooster(_boosterIndex);
            _controlLoopSettings.controlLoopBandwidth = savedBandwidth;
            UpdateBoosterSettings();
        }

    #endregion 


    /// <summary>
    /// creates missing child settings and instrument, then applies the feedback mode..
    /// </summary>
    public void Init() {
        // Each missing child is created with this object as its parent; existing children are only
        // reparented below.
        if(_controlLoopSettings == null)
            _controlLoopSettings = new ControlLoopSettings(this);

        if(_irCompensationSettings == null)
            _irCompensationSettings = new IRCompensationSettings(this);

        if(_miscSettings == null)
            _miscSettings = new CMiscSettings(this);

        _controlLoopSettings.SetParent(this);
        _irCompensationSettings.SetParent(this);
        _miscSettings.SetParent(this);

        // A default instrument is created through the property when none is set, so later calls
        // can assume an instrument exists.
        if(Instrument == null)
            Instrument = new ECInstrument();

        // Applies the control loop's feedback type, which for galvanostat mode turns auto-range
        // off and validates the experiment.
        UpdateFeedbackMode(_controlLoopSettings.feedbacktype);
    }

    #region Update Instrument

	public override bool UpdateInstrument(LabInstrument labinstrument)
	{
        bool rv = true;

        // The cast happens before the try. A null argument becomes a null instrument, which skips
        // the hardware writes, but the child UpdateInstrument calls below still run.
        ECInstrument ecInstrument = (ECInstrument)labinstrument;
        try
        {
            _instrument = ecInstrument;
            if (_instrument != null)
            {
                // Booster state is synced first, because it can swap the range table that
                // SetIVRange below relies on.
                SyncBoosterSettings(_instrument);
                _instrument.SetFilterEType(_filterEType);
                _instrument.SetFilterIType(_filterIType);

                // Auto-range is always sent; a fixed range is sent only when auto is off, numbered
                // from 1.
                _instrument.SetAutoRange(_currentRangeAuto);
                if (currentRangeAuto == false)
                    _instrument.SetIVRange(_currentRangeIndex + 1);
            }

            // Writing the same positive feedback value back makes its setter run against the
            // current range.
            float f = IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback;
            IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback = f;

            _miscSettings.UpdateInstrument();
            _irCompensationSettings.UpdateInstrument();
            _controlLoopSettings.UpdateInstrument();
        }
        catch (System.Exception)
        {
            // Any exception from the writes above makes the call report false; writes that ran
            // before the failure are not undone.
            rv = false;
        }

        return rv;
    }

        /// <summary>
        /// Local mode is off only for the two booster assignments, so BoosterIndex applies them to
        /// the hardware. It is set back to true at the end whatever it was before, and the method
        /// always returns true.
        /// </summary>
        private bool SyncBoosterSettings(ECInstrument ecInstrument)
        {
            _bLocal = false;
            // The booster type is read from the instrument's own settings, so a nonzero saved
            // index maps to the booster actually fitted.
            _boosterType = ecInstrument.InstrumentSettings.BoosterType;
            BoosterIndex = _boosterIndex;
            // The applied index is copied into the instrument's settings object so both sides
            // agree.
            ecInstrument.InstrumentSettings.BoosterIndex = _boosterIndex;

            _bLocal = true;
            return true;
        }
        #endregion 

        #region check for limits


        /// <summary>
        /// Both bounds are compared in mV against MaxVoltage and MinVoltage. For example, value
        /// 20000 mV sets V to 15000 mV, converts it back to V's previous unit, and returns false.
        /// </summary>
        public bool SetVoltageLimits(VoltageObservable value, VoltageObservable V)
        {
            if (value.getValue(VoltageUnits.mV) > MaxVoltage)
            {
                LabUnits oldunit = V.Unit;
                V.Value = MaxVoltage;
                V.Unit = VoltageUnits.mV;
                V.ConvertTo(oldunit);
                return false;
            }
            else if (value.getValue(VoltageUnits.mV) < MinVoltage)
            {
                LabUnits oldunit = V.Unit;
                V.Value = MinVoltage;
                V.Unit = VoltageUnits.mV;
                V.ConvertTo(oldunit);
                return false;

            }

            // round value
            int rvalue = Utils.getRoundValue(value.getValue(VoltageUnits.mV));
            // In range, the value is rounded in mV and stored into V, then converted to the unit
            // of value, not V's previous unit.
            VoltageUnits units = (VoltageUnits) value.Unit;
            V.Value = rvalue;
            V.Unit = VoltageUnits.mV;
            V.ConvertTo(units);
            return true;
        }

        public void SetCurrentLimits(CurrentObservable value, CurrentObservable I)
        {
        
            if (value.getValue(CurrentUnits.mA) > GetMaxCurrent())
            {
                I.Value = GetMaxCurrent();
                I.Unit = CurrentUnits.mA;
            }
            else if (value.getValue(CurrentUnits.mA) < GetMinCurrent())
            {
                I.Value = GetMinCurrent();
                I.Unit = CurrentUnits.mA;

            }
        }


        public bool CheckCurrentRange(CurrentObservable ob)
        {
            // The check is done in mA against ±GetMaxCurrent, both ends inclusive.
            double current = ob.getValue(CurrentUnits.mA);
            if (current > GetMaxCurrent() || current < GetMinCurrent())
                return false;
            return true;
        }

        public bool CheckCurrentRateRange(ARateObservable ob)
        {
            double currentrate = ob.getValue(ARateUnits.mAps);
            // Compares the absolute rate in mA/s, so a rate of -x passes exactly when x does.
            if (Math.Abs(currentrate) > GetMaxCurrentRate() || Math.Abs(currentrate) < GetMinCurrentRate())
                return false;
            return true;
        }


        public bool CheckVoltageRateRange(VRateObservable ob)
        {
            double voltagerate = ob.getValue(VRateUnits.mVps);
            // The absolute rate must lie between 0.1 and 10000000 mV/s, so 0 fails and -5 passes.
            if (Math.Abs(voltagerate) > MaxVoltageRate || Math.Abs(voltagerate) < MinVoltageRate)
                return false;
            return true;
        }


        public bool SetVoltageRateLimits(VRateObservable value, VRateObservable vrate)
        {
            // Unlike CheckVoltageRateRange this compares the signed value. Any negative rate is
            // below the minimum and is replaced by MinVoltageRate. A value up to 1e-8 below the
            // minimum still passes.
            if (value.getValue(VRateUnits.mVps) > MaxVoltageRate)
            {
                vrate.Value = MaxVoltageRate;
                vrate.Unit = VRateUnits.mVps;
                return false;
            }
            else if (value.getValue(VRateUnits.mVps) < MinVoltageRate - 0.00000001)
            {
                vrate.Value = MinVoltageRate;
                vrate.Unit = VRateUnits.mVps;
                return false;

            }
            // An accepted rate is copied with its own unit and is not rounded or converted.
            vrate.Value = value.Value;
            vrate.Unit = value.Unit;
            return true;
        }
        /// <summary>
        /// Voltage limits in mV and rate limits in mV/s, the units used in the comparisons above;
        /// they are static fields shared by every instance.
        /// </summary>
        public static double MaxVoltage = 15000.0F;
        public static double MinVoltage = -15000.0F;
        public static double MinVoltageRate = 0.1;
        public static double MaxVoltageRate = 10000000.0;
        #endregion

        #region Update
        public void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // Galvanostat mode turns auto-range off through the field, without writing to the
            // instrument or locking the grid. It then shows any validity error from the
            // experiment.
            if (feedbackType == eFeedbackType.eGalvanostatMode)
            {
                _currentRangeAuto = false;
                if(_ecaction != null)
                {
                    string strError = string.Empty;
                    if (_ecaction.CheckParametersValidity(out strError) == false)
                    {
                        Utils.Message(strError);
                    }
                }

            }
            
            // Every mode, galvanostat or not, is passed on to the experiment when there is one.
            if(_ecaction != null)
                _ecaction.UpdateFeedbackMode(feedbackType);
        }
        #endregion 

        #region Properties
            
        [Category("Instrument Settings")]
        [Description("Miscellaenous")]
        [DisplayName("Miscellaneous Settings")]
        [RefreshProperties(RefreshProperties.All)]
        public CMiscSettings MiscSettings
        {
            get
            {
                return _miscSettings;
            }
            set
            {
                _miscSettings = value;
            }
        }

        [Description("IR Compensation")]
        [Category("Instrument Settings")]
        [DisplayName("IR Compensation Settings")]
        [RefreshProperties(RefreshProperties.All)]
        public IRCompensationSettings IRCompensationSettings
        {
            get
            {
                return _irCompensationSettings;
            }
            set
            {
                _irCompensationSettings = value;
            }
        }

        [Category("Instrument Settings")]
        [DisplayName("Control Loop Settings")]
        [Description("Control Loop")]
        [RefreshProperties(RefreshProperties.All)]
        public ControlLoopSettings ControlLoopSettings
        {
            get
            {
                return _controlLoopSettings;
            }
            set
            {
                _controlLoopSettings = value;
            }
        }

        [TypeConverter(typeof(FilterTypeConverter))]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Select voltage output filter")]
        [Category("Instrument Settings")]
        [DisplayName("Output Filter:Voltage")]
        public int filterEType
        {
            get { return _filterEType; }
            set
            {
                _filterEType = value;
                // Sent to the instrument only when connected and not local; otherwise
                // UpdateInstrument sends it later.
                if (_instrument != null && _bLocal == false)
                {
                    _instrument.SetFilterEType(_filterEType);
                }
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(FilterTypeConverter))]
        [Category("Instrument Settings")]
        [Description("Select current output filter")]
        [DisplayName("Output Filter:Current")]
        public int filterIType
        {
            get { return _filterIType; }
            set
            {
                _filterIType = value;
                if (_instrument != null && _bLocal == false)
                {
                    _instrument.SetFilterIType(_filterIType);
                }
            }
        }
        #endregion


        public override string ToString()
        {
            // Fixed text so the property grid shows a short placeholder for the expandable
            // settings row.
            return "(...)";
        }	

        /// <summary>
		/// Used by Expand Object Descriptor...
		/// </summary>
		private class ECsettingsConverter : ExpandableObjectConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
			{
				// Reports it can convert to its own type, and defers every other target to the
				// base converter.
				if (destinationType == typeof(ECInstrumentSettings))
					return true;
				return base.CanConvertTo(context, destinationType);
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
			{
				if (destinationType == typeof(string) && value is ECInstrumentSettings)
				{
					// Any ECInstrumentSettings shown as text gives an empty string, so the grid
					// row has no text beside the expander.
					return string.Empty;
				}
				return base.ConvertTo(context, culture, value, destinationType);
			}
		} // end of class ECsettingsConverter  



    } // end of class
}
