/*
 * Defines a normal pulse electrochemical experiment that holds its pulse parameters, derives the
 * final level and the total duration from them, and turns them into either an instrument command
 * string or a simulated run. Parameter setters validate or clamp the value and then call
 * UpdateParameters, which recomputes E3 or I3 for the active feedback mode and refreshes the
 * stored duration. CommonInit, run by both constructors, registers the calculated and sampled
 * observables and calls UpdateFeedbackMode, which chooses the browsable parameter set and the step
 * count that _nsteps mirrors. Run diverts to VirtualRun on a virtual link; otherwise it validates,
 * sends the start commands, processes data and then sends the stop command even if processing
 * throws. Serialization writes version 2, and loading a version 1 record converts its step-size
 * form into the base, first-pulse and increment form.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;

using ECUtilLib;
using BelraBex;
#endregion

namespace DorviDor
{
    /// <summary>
    /// The Normal pulse experiment
    /// </summary>
    [Serializable]
    public class ECNormalPulse : ECBuiltinExpt, IPulse, IDataErrorInfo
    {

        /// <summary>
        /// Layout version read back by the deserialization constructor; it selects which keys are
        /// read and how they are converted.
        /// </summary>
        private int _localSerializationVersion_ECNormalPulse;

        private LabObservable _G1;
        private LabObservable _G2;
        private LabObservable _DG;
        private LabObservable _G3;
        /// <summary>
        /// Step count of the active mode, copied from _nstepsE or _nstepsI; GetTotalStepTime and
        /// CalculateVirtualForm read it instead of the mode-specific counts.
        /// </summary>
        private uint _nsteps;

        /// <summary>
        /// Ts defaults to 10 ms, and the Ts setter keeps it within zero and T2.
        /// </summary>
        private TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);

        /// <summary>
        /// T2 is the pulse hold time and T3 the hold time back at the base level; one step lasts T2
        /// + T3.
        /// </summary>
        private TimeObservable _T2 = new TimeObservable(200, TimeUnits.msec);
        private TimeObservable _T3 = new TimeObservable(200, TimeUnits.msec);
        /// <summary>
        /// Potentiostat levels: E1 is the base level, E2 the first pulse level and DE the increment
        /// added per later pulse.
        /// </summary>
        private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);
        private CurrentObservable _I1 = new CurrentObservable(0.01, CurrentUnits.A);
        /// <summary>
        /// Galvanostat levels mirror the voltage set: I1 base, I2 first pulse, DI increment.
        /// </summary>
        private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
        private CurrentObservable _I2 = new CurrentObservable(0.01, CurrentUnits.A);

        /// <summary>
        /// E3 and I3 are not saved; UpdateParameters derives them as the last pulse level. With E2
        /// = 100 mV, DE = 100 mV and 8 steps, E3 = 100 + 100 * 7 = 800 mV, which equals the
        /// defaults here.
        /// </summary>
        private VoltageObservable _DE = new VoltageObservable(100, VoltageUnits.mV);
        private CurrentObservable _DI = new CurrentObservable(0.01, CurrentUnits.A);
        private VoltageObservable _E3 = new VoltageObservable(800, VoltageUnits.mV);
        private CurrentObservable _I3 = new CurrentObservable(0.08, CurrentUnits.A);

        /// <summary>
        /// Separate step counts per mode, so switching feedback mode restores each mode's own count
        /// into _nsteps.
        /// </summary>
        private uint _nstepsE = 8;
        private uint _nstepsI = 8;

        private EdgeVoltageSubtractionFilter filter;

        #region IDataErrorInfo Members

        /// <summary>
        /// A null object-level error means a data-bound grid shows no error for the whole object;
        /// per-property checks are in the indexer below.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get {
                return null;
            }
        }

        /// <summary>
        /// Returns an error message for a bound property name, or null when it passes; only the
        /// three current names can fail, because CheckParameterValidity tests only I1, I2 and I3.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get {
                string str = string.Empty;

                if (columnName == "I1") {
                    if (!CheckParameterValidity(I1, "I1", out str)) {
                        return str;
                    }
                }

                if (columnName == "I2") {
                    if (!CheckParameterValidity(I2, "I2", out str)) {
                        return str;
                    }
                }

                if (columnName == "I3") {
                    if (!CheckParameterValidity(I3, "I3", out str)) {
                        return str;
                    }
                }

                // Voltage names are checked with a null value; CheckParameterValidity tests
                // nothing for these names and returns true, so they always end with null here.
                if (columnName == "E1" || columnName == "E2" || columnName == "E3") {
                    if (!CheckParameterValidity(null, columnName, out str)) {
                        return str;
                    }
                }
                return null;
            }
        }

        #endregion

        public LabObservable GetTs()
        {
            return _Ts;
        }

        public EdgesType GetEdgeType()
        {
            // Only the sign of E2's stored value decides, so the unit does not matter: a positive
            // first pulse level gives falling edges, zero or negative gives rising.
            if (_E2.Value > 0) {
                return EdgesType.eFalling;
            }
            return EdgesType.eRising;
        }

        public void DefaultPulseSettings()
        {
            // Both ADC filter types are reset to 0, and only when instrument settings exist; the
            // constructor calls this after CommonInit.
            if (_instrumentSettings != null) {
                _instrumentSettings.MiscSettings.EADCfilterType = 0;
                _instrumentSettings.MiscSettings.IADCfilterType = 0;
            }
        }

        /// <summary>
        /// Constructor of ECNormalPulse
        /// </summary>
        public ECNormalPulse()
        {
            // The title is set before CommonInit, and DefaultPulseSettings runs after it, so it
            // sees whatever settings CommonInit left in place.
            _title = "Normal Pulse Experiment";
            CommonInit();
            DefaultPulseSettings();
        }

        /// <summary>
        /// Protected Constructor of ECNormalPulse
        /// The Deserialization constructor
        /// </summary>
        /// <param name="info">The serialization info</param>
        /// <param name="context">The streaming context</param>
        protected ECNormalPulse(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // restore the _localSerializationVersion
            try {
                // A record without this key throws from GetInt32, and the catch treats it as a
                // version 1 record.
                _localSerializationVersion_ECNormalPulse = info.GetInt32("localSerializationVersion_ECNormalPulse");
            } catch (Exception) // default to version 1
              {
                _localSerializationVersion_ECNormalPulse = 1;
            }

            // Deserialize observables
            switch (_localSerializationVersion_ECNormalPulse) {
                // Version 1 stored E2 and I2 as step sizes and E3 and I3 as final levels, so the
                // step count and increments are rebuilt from them. Any version other than 1 or 2
                // reads no levels and keeps the field defaults.
                case 1:
                    this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
                    this._T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));
                    this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
                    this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
                    this._E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
                    this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
                    this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
                    this._I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
                    // Steps are the level span divided by the step size, rounded to the nearest
                    // integer: E1 = 200 mV, E3 = 800 mV, E2 = 100 mV gives 600 / 100 + 0.5 = 6.5,
                    // stored as 6.
                    this._nstepsE = (uint)((_E3.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV) + 0.5);
                    // The version 1 step size is the increment of every later pulse.
                    this._DE = (VoltageObservable)_E2.Clone();
                    // E2 turns from a step size into the first pulse level E1 + E2, with E1
                    // converted to E2's unit first; in the example above E2 becomes 300 mV, and
                    // UpdateParameters later gives E3 = 300 + 100 * 5 = 800 mV.
                    this._E2.Value = _E1.getValue(_E2.Unit) + _E2.Value;
                    // Same conversion for currents, with the span and the step size both taken in
                    // mA before dividing.
                    this._nstepsI = (uint)((_I3.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                    this._DI = (CurrentObservable)_I2.Clone();
                    this._I2.Value = _I1.getValue(_I2.Unit) + _I2.Value;
                    break;
                // Version 2 stores the levels, increments and step counts directly; E3 and I3 are
                // left at their defaults and recomputed through CommonInit.
                case 2:
                    this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
                    this._T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));
                    this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
                    this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
                    this._DE = (VoltageObservable)info.GetValue("DE", typeof(VoltageObservable));
                    this._nstepsE = (uint)info.GetValue("nStepsE", typeof(uint));

                    this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
                    this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
                    this._nstepsI = (uint)info.GetValue("nStepsI", typeof(uint));
                    this._DI = (CurrentObservable)info.GetValue("DI", typeof(CurrentObservable));
                    // _nsteps follows the saved mode. UpdateFeedbackMode, run by CommonInit, sets it
                    // again for every load. GetTotalStepTime and CalculateVirtualForm read _nsteps.
                    if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode) {
                        _nsteps = _nstepsE;
                    } else {
                        _nsteps = _nstepsI;
                    }
                    break;
            }
            // Files saved before Ts was kept leave it at its default.
            try {
                _Ts = (TimeObservable)info.GetValue("Ts", typeof(TimeObservable));
            } catch (SerializationException) {
            }
            // CommonInit must run after all fields are restored, because it calls
            // UpdateFeedbackMode and UpdateParameters, which read these values.
            CommonInit();
        }

        /// <summary>
        /// Check if the value is valid for given parameters
        /// </summary>
        /// <param name="param">The value of parameters</param>
        /// <param name="paramName">The name of parameters</param>
        /// <param name="str">The error string</param>
        /// <returns>If the value is valid return true, else return false</returns>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            // Only the current names are range-checked through InstrumentSettings; any other name,
            // voltages included, returns true with an empty message.
            str = string.Empty;
            if (paramName == "I1") {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param)) {
                    str = paramName + " is not in the current range";
                    return false;
                }
            } else if (paramName == "I2") {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param)) {

                    str = paramName + " is not in the current range";
                    return false;
                }
            } else if (paramName == "I3") {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param)) {
                    str = paramName + " is not in the current range";
                    return false;
                }
            }
            return true;
        }

        public override bool CheckParametersValidity(out string param)
        {
            bool result = true;
            param = string.Empty;
            string error;
            // Potentiostat mode checks E1 and returns straight away, so the galvanostat checks
            // below do not run.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode) {
                if (!CheckParameterValidity(E1, "E1", out error)) {
                    result = false;
                    param = param + error + "\n";
                }
                return result;
            }
            // Each failing current adds its message plus a newline, so the caller gets every
            // failure at once instead of only the first.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode) {
                if (!CheckParameterValidity(I1, "I1", out error)) {
                    result = false;
                    param = param + error + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out error)) {
                    result = false;
                    param = param + error + "\n";
                }
                if (!CheckParameterValidity(I3, "I3", out error)) {
                    result = false;
                    param = param + error + "\n";
                }
            }
            return result;
        }

        /// <summary>
        /// Common initialization function
        /// </summary>
        protected override void CommonInit()
        {
            // The base initialization runs first, and UpdateFeedbackMode at the end reads
            // _instrumentSettings.
            base.CommonInit();

            // Two calculated-form observables, potential in mV and current in mA, are registered
            // for the y1 axis.
            CalculatedFormObservableInfo info = new CalculatedFormObservableInfo(
                ObservableState.eRequestFromInstrument,
                ObservableTag.CALC_E, ObservableType.eVoltageObservable, VoltageUnits.mV,
                typeof(double), AxisType.y1Axis, ObservableInfoType.eCalculatedForm, "Calculated Potential");
            RegisterObservable(info);
            CalculatedFormObservableInfo info1 = new CalculatedFormObservableInfo(
                ObservableState.eRequestFromInstrument,
                ObservableTag.CALC_I, ObservableType.eCurrentObservable, CurrentUnits.mA,
                typeof(double), AxisType.y1Axis, ObservableInfoType.eCalculatedForm, "Calculated Current");
            RegisterObservable(info1);

            SampledNormalPulseObservableInfo info2 = new SampledNormalPulseObservableInfo(ObservableState.eRequestFromInstrument,
                ObservableTag.E_SAMPLED, ObservableTag.E, ObservableType.eVoltageObservable, VoltageUnits.mV,
                typeof(double), AxisType.y1Axis, ObservableInfoType.eSampledForm);
            info2.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(info2);

            SampledNormalPulseObservableInfo info3 = new SampledNormalPulseObservableInfo(ObservableState.eRequestFromInstrument,
                ObservableTag.I_SAMPLED, ObservableTag.I, ObservableType.eCurrentObservable, CurrentUnits.mA,
                typeof(double), AxisType.y1Axis, ObservableInfoType.eSampledForm);
            info3.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(info3);

            _shortName = "np";

            // Running the mode update here sets browsability, _nsteps, E3 or I3 and the duration
            // for both new and deserialized objects.
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base class data is written first; then the version number, so a loader can tell
            // this layout from version 1.
            base.GetObjectData(info, context);

            info.AddValue("localSerializationVersion_ECNormalPulse", ECNormalPulse.currentSerializationVersion_ECNormalPulse);

            // E3 and I3 are not written, because they are derived from E2 or I2, the increment and
            // the step count.
            info.AddValue("T2", _T2);
            info.AddValue("T3", _T3);
            info.AddValue("E1", _E1);
            info.AddValue("E2", _E2);
            info.AddValue("DE", _DE);
            info.AddValue("nStepsE", _nstepsE);

            info.AddValue("I1", _I1);
            info.AddValue("I2", _I2);
            info.AddValue("DI", _DI);
            info.AddValue("nStepsI", _nstepsI);
            // Ts is written last; the loader accepts a record without it and keeps the 10 ms
            // default.
            info.AddValue("Ts", _Ts);
        }

        public override string ToString()
        {
            return "Normal Pulse";
        }

        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // Current parameters are shown only in galvanostat mode and voltage parameters only in
            // potentiostat mode, so the property grid shows just one set.
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "DI", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I3", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "StepsI", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "DE", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E3", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "StepsE", feedbackType == eFeedbackType.ePotentiostatMode);
            // Any mode other than galvanostat uses the voltage step count.
            _nsteps = (feedbackType == eFeedbackType.eGalvanostatMode) ? _nstepsI : _nstepsE;

            base.UpdateFeedbackMode(feedbackType);

            // UpdateParameters recomputes E3 or I3 and the duration, both of which depend on the
            // _nsteps chosen above.
            UpdateParameters();
        }

        [Category("EC Parameters"),
         DisplayName("Steps"),
         Description("The number of steps to perform."), RefreshProperties(RefreshProperties.All),
         Browsable(true)]
        public uint StepsE
        {
            get {
                return _nstepsE;
            }
            set {
                // The value is unsigned, so only zero can be below 1, and it is raised to 1; at
                // least one pulse is always run.
                if (value < 1) {
                    _nstepsE = 1;
                } else {
                    _nstepsE = value;
                }
                // _nsteps takes this count whatever the current mode; this property is shown only
                // in potentiostat mode.
                _nsteps = _nstepsE;
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("Steps"),
         Description("The number of steps to perform."), RefreshProperties(RefreshProperties.All),
         Browsable(false)]
        public uint StepsI
        {
            get {
                return _nstepsI;
            }

            set {
                // Same floor of one step as StepsE.
                if (value < 1) {
                    _nstepsI = 1;
                } else {
                    _nstepsI = value;
                }
                // _nsteps follows the current count here; this property is shown only in
                // galvanostat mode.
                _nsteps = _nstepsI;
                UpdateParameters();
            }
        }

        [Category("EC Parameters"), DisplayName("Ts Interval"),
         Description("Ts interval"), RefreshProperties(RefreshProperties.All)]
        public TimeObservable Ts
        {
            get {
                return _Ts;
            }

            set {
                // The value is compared in microseconds: a Ts longer than T2 is replaced by T2, a
                // negative one sets the existing Ts value to 0, otherwise it is taken as given.
                // With T2 = 200 ms, setting 300 ms leaves Ts equal to T2.
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                    _Ts = T2;
                else if (value.Value < 0)
                    _Ts.Value=0;
                else
                    _Ts = value;
                // UpdateParameters runs after every branch, including the clamped ones.
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("T2 Interval"),
         Description("T2 interval"), RefreshProperties(RefreshProperties.All)]
        public TimeObservable T2
        {
            get {
                return _T2;
            }
            set {
                _T2 = value;
                // Shortening T2 below Ts routes through the Ts setter, which clamps Ts to the new
                // T2: Ts 10 ms and T2 set to 5 ms gives Ts 5 ms.
                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                    Ts = T2;
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("T3 Interval"),
         Description("T3 Interval"), RefreshProperties(RefreshProperties.All)]
        public TimeObservable T3
        {
            get {
                return _T3;
            }
            set {
                // T3 has no check; it only lengthens each step and the total duration.
                _T3 = value;
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("E1 Potential"),
         Browsable(true),
         Description("E1 Potential"), RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E1
        {
            get {
                return _E1;
            }
            set {
                // The field is not reassigned here; SetVoltageLimits receives the new value and
                // the current E1, and the message prints E1 as it is after that call.
                if (!InstrumentSettings.SetVoltageLimits(value, E1)) {
                    string msg = value.ToString() + " is out of voltage ranges.  " +
                                 "Automatically limited it to " + E1;
                    Utils.Message(msg);
                }
                // UpdateParameters runs whether or not the value had to be limited.
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("E2 Potential"),
         Browsable(true),
         Description("E2 Potential")]
        public VoltageObservable E2
        {
            get {
                return _E2;
            }
            set {
                // Same limiting path as E1; E2 is the first pulse level, so it shifts E3 by the
                // same amount.
                if (!InstrumentSettings.SetVoltageLimits(value, E2)) {
                    string msg = value.ToString() + " is out of voltage ranges.  " +
                                 "Automatically limited it to " + E2;
                    Utils.Message(msg);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("DE Potential"),
         Browsable(true),
         Description("DE incremental Potential")]
        public VoltageObservable DE
        {
            get {
                return _DE;
            }
            set {
                // DE goes through the same voltage limit check; E3 grows by DE times one less than
                // the step count.
                if (!InstrumentSettings.SetVoltageLimits(value, DE)) {
                    string msg = value.ToString() + " is out of voltage ranges.  " +
                           "Automatically limited it to " + DE;
                    Utils.Message(msg);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
         DisplayName("E3 Potential"),
         ReadOnly(true),
         Browsable(true),
         Description("E3 Potential")]
        public VoltageObservable E3
        {
            get {
                return _E3;
            }
            set {
                // E3 is read-only in the grid, and UpdateParameters overwrites it from E2, DE and
                // the step count, so a value set here does not last.
                if (!InstrumentSettings.SetVoltageLimits(value, E3)) {
                    string msg = value.ToString() + " is out of voltage ranges.  " +
                                 "Automatically limited it to " + E3;
                    Utils.Message(msg);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters"),
        DisplayName("I1 Current"),
        Browsable(false),
        Description("I1 Current"), RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I1
        {
            get {
                return _I1;
            }

            set {
                // An out-of-range current is rejected with a message, and I1 and the derived
                // values are left unchanged.
                if (InstrumentSettings.CheckCurrentRange(value)) {
                    _I1 = value;
                    UpdateParameters();
                } else {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters"),
         DisplayName("I2 Current"), Browsable(false),
         Description("I2 Current")]
        public CurrentObservable I2
        {
            get {
                return _I2;
            }
            set {
                // Only set the _I2 value if CheckCurrentRange(value) returns true
                // Else show an error message
                if (InstrumentSettings.CheckCurrentRange(value)) {

                    // A zero value that is in range is refused with a message, but
                    // UpdateParameters still runs with the old I2.
                    if (value.Value == 0) {
                        Utils.Message("Step size cannot be zero!");
                    } else {
                        _I2 = value;
                    }
                    UpdateParameters();
                } else {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters"),
        DisplayName("DI Current"),
        Browsable(false),
        Description("DI incremental Current")]
        public CurrentObservable DI
        {
            get {
                return _DI;
            }
            set {
                // DI is stored only when in range; it adds DI times one less than the step count
                // to I3.
                if (InstrumentSettings.CheckCurrentRange(value)) {
                    _DI = value;
                    UpdateParameters();
                } else {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters"),
         DisplayName("I3 Current"),
         ReadOnly(true),
         Browsable(false),
         Description("I3 Current")]
        public CurrentObservable I3
        {
            get {
                return _I3;
            }
            set {
                // I3 is read-only in the grid and recomputed by UpdateParameters in galvanostat
                // mode.
                if (InstrumentSettings.CheckCurrentRange(value)) {
                    _I3 = value;
                    UpdateParameters();
                } else {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("General"),
         Description("The title of the current experiment.")]
        public override string Title
        {
            get {
                return _title;
            }
            set {
                _title = value;
                // Changing the title also notifies the parent control so it can update.
                UpdateParentControl(this);
            }
        }

        protected override void UpdateParameters()
        {
            // Only the final level of the active mode is recomputed; the other mode's final level
            // stays as it was.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode) {
                VoltageUnits pastUnit = (VoltageUnits)(_E3.Unit);
                // The sum is formed in mV and then converted back to the unit E3 had before, so
                // the user keeps seeing the same unit.
                _E3.Value = _E2.getValue(VoltageUnits.mV) + _DE.getValue(VoltageUnits.mV) * (_nstepsE - 1);
                _E3.Unit = VoltageUnits.mV;
                _E3.ConvertTo(pastUnit);
            } else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode) {
                CurrentUnits pastUnit = (CurrentUnits)_I3.Unit;
                // Same formula in mA: I2 = 10 mA, DI = 10 mA and 8 steps give I3 = 10 + 10 * 7 =
                // 80 mA, shown back in A as 0.08.
                _I3.Value = _I2.getValue(CurrentUnits.mA) + _DI.getValue(CurrentUnits.mA) * (_nstepsI - 1);
                _I3.Unit = CurrentUnits.mA;
                _I3.ConvertTo(pastUnit);
            }

            // The duration is refreshed before the base update, so anything the base class does
            // with it sees the new value.
            _duration = GetTotalStepTime();
            base.UpdateParameters();
        }

        public override TimeObservable GetTotalStepTime()
        {
            // One step is a pulse of T2 followed by T3 at base.
            double time = _T2.getValue(TimeUnits.msec) + _T3.getValue(TimeUnits.msec);
            // The total is the steps plus one settle time, in ms: T2 = T3 = 200 ms, 8 steps and a
            // 1000 ms settle give 400 * 8 + 1000 = 4200 ms.
            return new TimeObservable(time * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            // A null instrument sends nothing.
            if (instrument == null) {
                return;
            }

            // No matter what, be sure to stop and re-initialize the pulse exp
            System.Text.StringBuilder bldr = new System.Text.StringBuilder();
            // The reset commands come first, so each run starts from a fresh pulse setup on the
            // instrument.
            bldr.Append("CEENAB 0");
            bldr.Append(RemoteCommands.DELIMITER);
            bldr.Append("PLSTOP");
            bldr.Append(RemoteCommands.DELIMITER);
            bldr.Append("PLINIT");
            bldr.Append(RemoteCommands.DELIMITER);
            bldr.Append("PPOINT 2");
            bldr.Append(RemoteCommands.DELIMITER);

            //Base E
            int iBaseE = 0;
            int iPeakE = 0;
            int iIncrM = 0;
            UInt32 uiSteps = 0;
            // Potentiostat levels are sent as whole mV, truncated by the int cast: 100.7 mV is
            // sent as 100.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode) {
                iBaseE = (int)_E1.getValue(VoltageUnits.mV);
                iPeakE = (int)_E2.getValue(VoltageUnits.mV);
                iIncrM = (int)_DE.getValue(VoltageUnits.mV);
                uiSteps = _nstepsE;
            } else {
                // Galvanostat levels are scaled by the instrument's current range value and
                // rounded: 10 mA with a range value of 100 gives 10 * 1000 / 100 = 100.
                double currrangeval = InstrumentSettings.GetCurrentRangeValue();
                iBaseE = Utils.getRoundValue(_I1.getValue(CurrentUnits.mA) * 1000 / currrangeval);
                iPeakE = Utils.getRoundValue(_I2.getValue(CurrentUnits.mA) * 1000 / currrangeval);
                iIncrM = Utils.getRoundValue(_DI.getValue(CurrentUnits.mA) * 1000 / currrangeval);
                uiSteps = _nstepsI;
            }

            bldr.Append(RemoteCommands.PSTEPS(iIncrM));
            // The limit is one less than the step count, but it never drops below 1: 8 steps send
            // 7, while 1 step sends 1.
            UInt32 uiLimit = uiSteps;
            if (uiSteps > 1)
                uiLimit = uiSteps - 1;

            bldr.Append(RemoteCommands.PLIMIT(uiLimit));
            bldr.Append(RemoteCommands.DELIMITER);
            // Three points are loaded in order: base level, pulse level, then base level again.
            bldr.Append(RemoteCommands.PDATAP(0, iBaseE));
            bldr.Append(RemoteCommands.PDATAP(1, iPeakE));
            bldr.Append(RemoteCommands.PDATAP(2, iBaseE));

            // A single step uses its own PINCRM set for point 1, while runs of several steps use
            // another.
            if (uiSteps == 1) {
                bldr.Append("PINCRM 0 0 0 ");
                bldr.Append(RemoteCommands.DELIMITER);
                bldr.Append("PINCRM 1 0 1");
                bldr.Append(RemoteCommands.DELIMITER);
                bldr.Append("PINCRM 2 0 1");
                bldr.Append(RemoteCommands.DELIMITER);
            } else {
                bldr.Append("PINCRM 0 0 0 ");
                bldr.Append(RemoteCommands.DELIMITER);
                bldr.Append("PINCRM 1 1 0");
                bldr.Append(RemoteCommands.DELIMITER);
                bldr.Append("PINCRM 2 0 1");
                bldr.Append(RemoteCommands.DELIMITER);
            }
            // Each hold time is the duration in microseconds divided by 4 and truncated to uint:
            // T2 = 200 ms = 200000 us is sent as 50000.
            bldr.Append(RemoteCommands.PHOLDT(0, (uint)(_settle.getValue(TimeUnits.usec) / 4)));
            bldr.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4)));
            bldr.Append(RemoteCommands.PHOLDT(2, (uint)(_T3.getValue(TimeUnits.usec) / 4)));
            bldr.Append("PLENDM 1");
            bldr.Append(RemoteCommands.TERMINATOR);

            // Send the Pulse command
            SendAll(instrument, bldr.ToString(), true);

            // The whole setup string goes out before RunPulseInit and the base start command, and
            // only after those is PSTART sent.
            RunPulseInit(instrument);

            base.SendStartExptCommand(instrument);

            bldr.Clear();
            // PSTART goes out last with its own terminator, once every other start step has
            // finished.
            bldr.Append(RemoteCommands.PSTART + " 0");
            bldr.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(bldr.ToString(), false, 0, 3000);
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // The base stop runs first, then PLSTOP ends the pulse sequence on the instrument.
            base.SendStopExptCommand(instrument);
            instrument.RunCommand(RemoteCommands.PLSTOP + RemoteCommands.TERMINATOR, false, 0, 3000);
        }

        protected override void Preprocessing()
        {
            //Set observables Edge
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode) {
                // In potentiostat mode both sampled observables take their edges from E.
                SampledNormalPulseObservableInfo infoE = (SampledNormalPulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SampledNormalPulseObservableInfo infoI = (SampledNormalPulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                if (infoE != null) {
                    infoE.EdgeObservableTag = ObservableTag.E;
                }
                if (infoI != null) {
                    infoI.EdgeObservableTag = ObservableTag.E;
                }
            } else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode) {
                // In galvanostat mode both sampled observables take their edges from I; a lookup
                // that returns null is skipped.
                SampledNormalPulseObservableInfo infoE = (SampledNormalPulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SampledNormalPulseObservableInfo infoI = (SampledNormalPulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                if (infoE != null) {
                    infoE.EdgeObservableTag = ObservableTag.I;
                }
                if (infoI != null) {
                    infoI.EdgeObservableTag = ObservableTag.I;
                }
            }
        }

        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            // No pulse-specific processing is added; each point goes to the base implementation.
            base.Processing(blob, point);
        }

        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try {
                ECInstrument ecInstrument = null;
                // Only the first ECInstrument in the list is used; with none, the run returns
                // false.
                foreach (ILabInstrument instrument in instrumentList) {
                    if (instrument is ECInstrument) {
                        ecInstrument = (ECInstrument)instrument;
                        break;
                    }
                }

                if (ecInstrument == null) {
                    return false;
                }

                ComLink link = ecInstrument.ActiveLink;
                if (link == null) {
                    return false;
                }

                // A virtual link skips the parameter check and every instrument command and runs
                // the simulation instead.
                if (link is ECVirtualLink) {
                    return VirtualRun((ECVirtualLink)link, instrumentList, parentCtl, worker);
                }

                string strErr = string.Empty;
                // Every parameter error is shown in one message, and the run is not started.
                if (!CheckParametersValidity(out strErr)) {
                    Utils.Message(strErr);
                    return false;
                }

                base.Run(instrumentList, parentCtl, worker);

                // Data is cleared after the base run and before the start command, so the new run
                // begins with no old samples.
                ClearData();

                TimeObservable duration = GetTotalStepTime();
                TimeObservable elapsedTime = _elapsedTime.Clone() as TimeObservable;

                // In burst mode the duration stored by UpdateParameters is used instead of a fresh
                // GetTotalStepTime result.
                if (BurstMode) {
                    duration = _duration;
                }

                ecInstrument.BurstMode = BurstMode;
                // Burst mode is passed to the instrument only when _bClippedTime is set; otherwise
                // it is forced off.
                if (_bClippedTime == false) {
                    ecInstrument.BurstMode = false;
                }

                SendStartExptCommand(ecInstrument);

                try {
                    CommonDataProcessing(ecInstrument, elapsedTime, duration, worker, WaveType.ePulse);
                } finally {
                    // The stop command is in a finally block, so it is sent even when data
                    // processing throws.
                    SendStopExptCommand(ecInstrument);
                }
            } catch (Exception e) {
                // Any exception is shown to the user as an error message, and the run reports
                // failure.
                Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// For FAKE instrument
        /// </summary>
        /// <param name="virtLink"></param>
        /// <param name="instrumentList"></param>
        /// <param name="parentCtl"></param>
        /// <param name="worker"></param>
        /// <returns></returns>
        public override bool VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            ECInstrument ecInstrument = null;
            foreach (ILabInstrument instrument in instrumentList) {
                if (instrument is ECInstrument) {
                    ecInstrument = (ECInstrument)instrument;
                    break;
                }
            }

            if (ecInstrument == null) {
                return false;
            }

            // Old data is cleared before simulated samples are stored.
            ClearData();

            TimeObservable duration = GetTotalStepTime();
            TimeObservable elapsedTime = (TimeObservable)_elapsedTime.Clone();

            // A NormalPulseGenerator produces the output voltage from E1, E2, the settle time, T2
            // and T3.
            NormalPulseGenerator pulse = new NormalPulseGenerator();
            pulse.Duration = Duration;
            pulse.E1 = E1;
            pulse.E2 = E2;
            pulse.T1 = _settle;
            pulse.T2 = _T2;
            pulse.T3 = _T3;

            pulse.SamplingRate = SamplingRate.Value;
            // Elapsed time advances by one sampling period, in ms, per loop.
            TimeObservable readTime = new TimeObservable(SamplingRate.getValue(TimeUnits.msec), TimeUnits.msec);

            _elapsedTime.Value = 0;
            // Current is output voltage over a fixed 1000 ohm load: 0.1 V gives 0.0001 A.
            double resistance = 1000.0;		// Load resistance
            double noiseAmplitude = 1E0;		// Noise amplitude is in microA

            pulse.NoiseAmplitude = noiseAmplitude;
            while (true) {
                // Check if the user is canceling
                if (worker.CancellationPending) {
                    break;
                }
                // Elapsed time is reset to zero just above, so each simulated run starts at time
                // zero.
                double vout = pulse.getValue(_elapsedTime.Value, _elapsedTime.Unit);
                double iout = 0;
                if (resistance > 0)
                    iout = vout / resistance;

                VoltageObservable v = new VoltageObservable(vout, VoltageUnits.V);
                CurrentObservable i = new CurrentObservable(iout, CurrentUnits.A);
                _dataNew.StoreObservable(v);
                _dataNew.StoreObservable(i);

                // A copy of elapsed time is stored, so the Add below does not change the value
                // just saved.
                _dataNew.StoreObservable((TimeObservable)_elapsedTime.Clone());

                _elapsedTime.Add(readTime);

                int percent;
                // A zero duration reports 100 percent, which avoids dividing by zero; larger
                // values are capped at 100.
                if (Utils.DoubleEqual(0, duration.getValue(TimeUnits.msec)))
                    percent = 100;
                else
                    percent = (int)(_elapsedTime.getValue(TimeUnits.msec) * 100 / duration.getValue(TimeUnits.msec));

                if (percent > 100)
                    percent = 100;

                LabDataBlob[] results = new LabDataBlob[1];
                TimeObservable timeO = new TimeObservable(ObservableTag.T, _elapsedTime.getValue(TimeUnits.msec), TimeUnits.msec);
                VoltageObservable voltageO = new VoltageObservable(ObservableTag.E, vout, VoltageUnits.V);
                CurrentObservable currentO = new CurrentObservable(ObservableTag.I, iout, CurrentUnits.A);
                ecInstrument.setDisplayObservable("I", currentO);
                ecInstrument.setDisplayObservable("V", voltageO);
                results[0] = new LabDataBlob();
                results[0].AddObservable(timeO);
                results[0].AddObservable(voltageO);
                results[0].AddObservable(currentO);

                worker.ReportProgress(percent, results);
                // Pending UI messages are processed after each sample.
                Application.DoEvents();
                // The loop ends once elapsed time reaches the duration or the user cancels.
                // Samples advance by one sampling period.
                if (_elapsedTime.getValue(TimeUnits.msec) >= duration.getValue(TimeUnits.msec))
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets or sets the current localization version of the ECNormalPulse type
        /// </summary>
        private static int currentSerializationVersion_ECNormalPulse = 2;

        /// <summary>
        /// Always returns null.
        /// </summary>
        public List<LabDataBlob> CalcSampledForm(ObservableInfo info)
        {
            return null;
        }

        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable result = null;
            double eSetpoint = 0;
            double ePeak = 0;
            double eIncrement = 0;
            LabUnits units= LabUnits.None;
            // The same shape is computed for either mode: mV levels in potentiostat mode, mA
            // levels otherwise.
            if (etype == eFeedbackType.ePotentiostatMode) {
                result = new VoltageObservable();
                eSetpoint = _E1.getValue(VoltageUnits.mV);
                ePeak = _E2.getValue(VoltageUnits.mV);
                eIncrement = _DE.getValue(VoltageUnits.mV);
                units = VoltageUnits.mV;
            } else {
                result = new CurrentObservable();
                eSetpoint = _I1.getValue(CurrentUnits.mA);
                ePeak = _I2.getValue(CurrentUnits.mA);
                eIncrement = _DI.getValue(CurrentUnits.mA);
                units = CurrentUnits.mA;
            }

            // All times are in microseconds, so dTime is compared in microseconds too.
            double dSettle = _settle.getValue(TimeUnits.usec);
            double dT2 = _T2.getValue(TimeUnits.usec);
            double dT3 = _T3.getValue(TimeUnits.usec);
            double dT = dT2 + dT3;

            result.Value = eSetpoint;
            result.Unit = units;
            // The step index counts whole periods after the settle time. For dTime before the
            // settle end, the truncated index can be 0, but the dTime >= dSettle test below still
            // returns the base level.
            int step = (int)((dTime - dSettle) / dT);
            // The pulse applies only during the first dT2 of each period and only for the first
            // _nsteps periods. At other times the base setpoint is returned.
            if (step < _nsteps && dTime >= (dSettle + step * dT) && dTime <= (dSettle + step * dT + dT2)) {
                // For step n the level is E2/I2 + n * DE/DI. For example, E2=100 mV and DE=100 mV
                // give 100, 200, 300 mV.
                result.Value = ePeak + step * eIncrement;
            }
            // Example with no settle and T2 = T3 = 200000 us: dTime 450000 gives step 1, which
            // lies within 400000 to 600000, so the first pulse level plus one increment is
            // returned; dTime 650000 is past the pulse and returns the base.
            return result;
        }

    }
}
