/*
 * Runs a differential pulse experiment in one of two modes, chosen by the instrument's feedback
 * type: potential mode uses E1–E4 and current mode uses I1–I4. In each step period the output
 * first holds the previous level plus a pulse amplitude for T2, then the next stair level for T3.
 * Every parameter setter ends in UpdateParameters, which recomputes the step count from the start,
 * step and end values, moves the end value onto a whole number of steps and refreshes the duration
 * through GetTotalStepTime. Run picks the first ECInstrument and validates the parameters. It then
 * either hands off to VirtualRun, whose waveform is modelled by CalculateVirtualForm, or sends the
 * pulse program built by SendStartExptCommand, processes the data and always sends the stop
 * commands. Preprocessing resets the per-run edge state and points the sampled observables
 * registered in CommonInit at the potential or current channel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using ECUtilLib;
using System.Windows.Forms;
using BelraBex;
using UtilLib;
using System.Text;

namespace DorviDor
{
	/// <summary>
	/// Saved through GetObjectData and restored by the protected deserializing constructor, which
	/// must use the same key names. Per-property validation is reported through IDataErrorInfo.
	/// </summary>
	[Serializable]
    public class ECDifferentialPulse : ECBuiltinExpt, IPulse, IDataErrorInfo
    {
        /// <summary>
        /// Both markers are reset to false at the start of each run by Preprocessing.
        /// </summary>
        private bool bInitEdgeMarker;
        private bool bCurrentEdgeMarker;
        private LabObservable _G1;
        private LabObservable _G2;
        private LabObservable _G3;
        private LabObservable _G4;
        ECDataPoint DataPoint = new ECDataPoint();
        /// <summary>
        /// Set by Preprocessing from the sign of E2: rising for a positive step, falling for zero
        /// or a negative step.
        /// </summary>
        private EdgesType eFirstEdge = EdgesType.eUnknown;
        /// <summary>
        /// Both edge lists are emptied in Preprocessing, so entries from a previous run do not
        /// carry over.
        /// </summary>
        private List<ECDataPoint> FirstEdgeList = new List<ECDataPoint>();
        private List<ECDataPoint> SecondEdgeList = new List<ECDataPoint>();

        /// <summary>
        /// The Ts, T2 and T3 setters keep Ts no longer than either T2 or T3. Ts is not serialized,
        /// so a restored experiment starts again at this 10 ms.
        /// </summary>
        private TimeObservable _Ts = new TimeObservable(10d, TimeUnits.msec);
        private TimeObservable _T2 = new TimeObservable(200d, TimeUnits.msec);
        private TimeObservable _T3 = new TimeObservable(200d, TimeUnits.msec);

        private VoltageObservable _E1 = new VoltageObservable(0d, VoltageUnits.V);
        private CurrentObservable _I1 = new CurrentObservable(0.1, CurrentUnits.mA);
        private VoltageObservable _E2 = new VoltageObservable(20.0, VoltageUnits.mV);
        private CurrentObservable _I2 = new CurrentObservable(0.1, CurrentUnits.mA);
        private VoltageObservable _E3 = new VoltageObservable(400d, VoltageUnits.mV);
        private CurrentObservable _I3 = new CurrentObservable(1d, CurrentUnits.mA);
        private VoltageObservable _E4 = new VoltageObservable(100.0, VoltageUnits.mV);
        private CurrentObservable _I4 = new CurrentObservable(0.2, CurrentUnits.mA); 
        /// <summary>
        /// Default step count, kept only until UpdateParameters recomputes it from the start, step
        /// and end values in potential or current mode.
        /// </summary>
        uint _nsteps = 8;
                
        /// <summary>
        /// The base constructor runs first. CommonInit then registers the observables and applies
        /// the feedback mode, after which DefaultPulseSettings zeroes the ADC filter types. The
        /// deserializing constructor does not call DefaultPulseSettings.
        /// </summary>
        public ECDifferentialPulse()
            : base()
        {
            _title = "Differential Pulse Experiment";
            CommonInit();
            DefaultPulseSettings();
        }

        /// <summary>
        /// Reads back the values GetObjectData wrote, under the same keys. CommonInit must come
        /// after them because it ends in UpdateFeedbackMode, which calls UpdateParameters and so
        /// recomputes steps and duration from the restored levels. Ts is not read, so it keeps its
        /// field initializer value; Steps comes from UpdateParameters.
        /// </summary>
        protected ECDifferentialPulse(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            _T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            _E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            _E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
            _E4 = (VoltageObservable)info.GetValue("E4", typeof(VoltageObservable));
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            _I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            _I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
            _I4 = (CurrentObservable)info.GetValue("I4", typeof(CurrentObservable));
            CommonInit();

            // Hides every entry in _list tagged E_SAMPLED_DIFF once CommonInit has run.
            foreach (ObservableInfo oi in _list)
            {
                if (oi.Tag == ObservableTag.E_SAMPLED_DIFF)
                    oi.BVisible = false;
            }
        }

        #region Input Parameters
        [Category("EC Parameters")]
        [DisplayName("Ts Interval")]
        [Description("Ts interval")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable Ts
        {
            // Clamps the new interval in microseconds, first to T2 and then to T3, replacing it
            // with a clone of whichever limit it exceeds, and finally raises a negative value to
            // 0. Example: with T2 = 200 ms and T3 = 150 ms, a request of 300 ms becomes a clone of
            // T2 (200 ms), which the second test then replaces with a clone of T3 (150 ms).
            set
            {
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                    _Ts = T2.Clone() as TimeObservable;
                else
                    _Ts = value;
                if (_Ts.getValue(TimeUnits.usec) > _T3.getValue(TimeUnits.usec))
                    _Ts = T3.Clone() as TimeObservable;

                if (Ts.Value < 0)
                    _Ts.Value = 0;

                UpdateParameters();
            }
            get { return _Ts; }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Description("T2 Pulse Period")]
        [Category("EC Parameters")]
        [DisplayName("T2 Interval")]
        public TimeObservable T2
        {
            // _T2 is stored before the comparison, so the Ts setter, reached through the Ts
            // property, clamps against the new T2 and again against T3. UpdateParameters runs here
            // as well, even when the Ts setter has already called it.
            set
            {
                _T2 = value;

                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                    Ts = T2.Clone() as TimeObservable;
                UpdateParameters();
            }
            get { return _T2; }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Description("T3 Pulse Width")]
        [Category("EC Parameters")]
        [DisplayName("T3 Interval")]
        public TimeObservable T3
        {
            // Same order as T2: store the new value first, then pull Ts down through its setter if
            // Ts now exceeds T3.
            set
            {
                _T3 = value;
                if (_Ts.getValue(TimeUnits.usec) > _T3.getValue(TimeUnits.usec))
                    Ts = T3.Clone() as TimeObservable;
                UpdateParameters();
            }
            get { return _T3; }
        }
        
        [Category("EC Parameters")]
        [DisplayName("E1 Potential")]
        [Browsable(true)]
        [Description("E1 Initial Potential")]
        public VoltageObservable E1
        {
            // Passes both the requested value and the current E1 object to
            // InstrumentSettings.SetVoltageLimits and does not assign _E1 itself. When that call
            // returns false, the message shows the requested value and E1 as it stands afterwards.
            // UpdateParameters runs in either case, so steps and duration are recomputed even
            // after a rejected value.
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string s = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    ECUtilLib.Utils.Message(s);
                }
				UpdateParameters();				
            }
            get
            {
                return _E1;
            }
        }

        [Browsable(false)]
        [Category("EC Parameters")]
        [DisplayName("I1 Current")]
        [Description("I1 Current")]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I1
        {
            // Stores the new current only if CheckCurrentRange accepts it. A rejected value only
            // shows a message and leaves _I1, the step count and the duration untouched.
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string s = value.Value + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(s);
                }
            }
            get { return _I1; }
        }

        [Category("EC Parameters")]
        [DisplayName("E2 Potential")]
        [Browsable(true)]
        [Description("E2 Step Size Potential")]
        public VoltageObservable E2
        {
            // Same pattern as E1: SetVoltageLimits receives the new value and the current E2, the
            // message reports E2 after the call, and UpdateParameters always follows.
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string s = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                    ECUtilLib.Utils.Message(s);
                }    
                UpdateParameters();            
            }
            get
            {
                return _E2;
            }
        }

        [DisplayName("I2 Current")]
        [Browsable(false)]
        [Description("I2 Current")]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I2
        {
            // Same as I1: only a value that passes CheckCurrentRange is stored and triggers
            // UpdateParameters.
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I2 = value;
                    UpdateParameters();
                }
                else
                {
                    string s = value.Value + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(s);
                }
            }
            get { return _I2; }
        }

        [Category("EC Parameters")]
        [DisplayName("E3 Potential")]
        [Browsable(true)]
        [Description("E3 Final Potential")]
        public VoltageObservable E3
        {
            // Same pattern as E1. The E3 that UpdateParameters then sees is rewritten onto a whole
            // number of steps from E1.
            set
            {
                if (! InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string s = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    ECUtilLib.Utils.Message(s);
                }    
				UpdateParameters();				
            }
            get
            {
                return _E3;
            }
        }

        [Browsable(false)]
        [Category("EC Parameters")]
        [DisplayName("I3 Current")]
        [Description("I3 Current")]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I3
        {
            // Same as I1. After storing, UpdateParameters rewrites _I3 onto a whole number of I2
            // steps from I1 in current mode.
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I3 = value;
                    UpdateParameters();
                }
                else
                {
                    string s = value.Value + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(s);
                }
            }
            get { return _I3; }
        }        
        
        [Category("EC Parameters")]
        [DisplayName("E4 Potential")]
        [Browsable(true)]
        [Description("E4 Pulse Amplitude")]
        public VoltageObservable E4
        {
            // Same pattern as E1. E4 takes no part in the step count or the sign rule; it only
            // sets the pulse height.
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E4))
                {
                    string s = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E4.ToString();
                    ECUtilLib.Utils.Message(s);
                }    
                UpdateParameters();
            }
            get
            {
                return _E4;
            }
        }

        [Browsable(false)]
        [Category("EC Parameters")]
        [DisplayName("I4 Current")]
        [Description("I4 Current")]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I4
        {
            // Same as I1. I4 takes no part in the step count; it only sets the pulse height in
            // current mode.
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I4 = value;
                    UpdateParameters();
                }
                else
                {
                    string s = value.Value + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(s);
                }
            }
            get { return _I4; }
        }
            
        [Category("EC Parameters")]
        [Description("The number of steps to perform.")]
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        public uint Steps
        {
            // Zero is ignored. In potential and current mode, the UpdateParameters call right
            // after the assignment overwrites _nsteps again from the level parameters, so the
            // value set here persists only in other modes.
            set
            {
                if (value > 0)
                {
                    _nsteps = value;
                    UpdateParameters();
                }
            }
            get { return _nsteps; }
        }
        #endregion

        #region IDataErrorInfo Members
        /// <summary>
        /// No object-level error; all validation is reported per property through the indexer.
        /// </summary>
        string System.ComponentModel.IDataErrorInfo.Error
        {
            get { return null; }
        }

        string System.ComponentModel.IDataErrorInfo.this[string columnName]
        {
            // Maps a property name to CheckParameterValidity and returns its message on failure.
            // Valid values, and any other name (E4 included), return null. E1–E3 pass null as the
            // value because the potential check reads the fields directly.
            get
            {
                string str = string.Empty;
                if (columnName == "I1")
                {
                    if (!CheckParameterValidity(I1, "I1", out str))
                        return str;
                }
                else if (columnName == "I2")
                {
                    if (!CheckParameterValidity(I2, "I2", out str))
                        return str;
                }
                else if (columnName == "I3")
                {
                    if (!CheckParameterValidity(I3, "I3", out str))
                        return str;
                }
                else if (columnName == "I4")
                {
                    if (!CheckParameterValidity(I4, "I4", out str))
                        return str;
                }
                else if (columnName == "E1" || columnName == "E2" || columnName == "E3")
                {
                    if (!CheckParameterValidity(null, columnName, out str))
                        return str;
                }

                return null;
            }
        }
        #endregion
      
        #region ILabChanged Members
        [Category("General")]
        [Description("The title of the current experiment.")]
        public override string Title
        {
            // Stores the title and then passes this experiment to UpdateParentControl.
            set
            {
                _title = value;
                UpdateParentControl(this);
            }
            get { return _title; }
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Returns false with a message when the named parameter fails its check, and false with an
        /// empty message for any name it does not handle. For I1–I3 the passed value must first
        /// pass CheckCurrentRange and then the stored current fields must satisfy the shared sign
        /// rule. E1–E3 check only the sign rule and ignore param.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;
            
            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                // Sign rule, read from the stored fields rather than from param: the direction
                // from I1 to I3 must match the sign of the step I2. Example: I1 = 0.1 mA, I3 = 1
                // mA and I2 = 0.1 mA give Sign(0.9) = 1 = Sign(0.1), which passes; I2 = -0.1 mA
                // fails. I3 equal to I1 passes only when I2 is zero.
                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }

                return true;
            }
            else if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }

                return true;
            }          
            else if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }

                return true;
            }
            else if (paramName == "E1" || paramName == "E2" || paramName == "E3")
            {
                // Same rule for potentials: E1 = 0 V, E3 = 400 mV and E2 = 20 mV pass; E2 = -20 mV
                // fails because the end lies above the start.
                if (Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    str = "mutually exclusive parameters: E1,E2,E3";
                    return false;
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Collects every failing message for the current feedback mode, one per line. Potential
        /// mode needs one call, since the E1 check covers the shared E1/E2/E3 rule. Current mode
        /// checks I1, I2 and I3, each testing its own range and then the same sign rule, so a sign
        /// failure is listed three times. Any other mode returns true with an empty string.
        /// </summary>
        public override bool CheckParametersValidity(out string param)
        {
            bool bRet = true;
            param = string.Empty;
            string tmp = string.Empty;

            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (!CheckParameterValidity(E1, "E1", out tmp))
                {
                    bRet = false;
                    param += tmp + "\n";
                }
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out tmp))
                {
                    bRet = false;
                    param += tmp + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out tmp))
                {
                    bRet = false;
                    param += tmp + "\n";
                }
                if (!CheckParameterValidity(I3, "I3", out tmp))
                {
                    bRet = false;
                    param += tmp + "\n";
                }
            }

            return bRet;
        }

        /// <summary>
        /// Registers the experiment's extra observables: calculated potential and current, plus
        /// four sampled differential-pulse observables for potential, current and their
        /// differential forms. Each sampled observable starts with the potential channel as its
        /// edge source, and Preprocessing retargets them per feedback mode. Ending in
        /// UpdateFeedbackMode sets property visibility and recomputes steps and duration, so the
        /// level fields must be set before this runs.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();

            CalculatedFormObservableInfo oi = new CalculatedFormObservableInfo(
                ObservableState.eNo,
                ObservableTag.CALC_E,
                ObservableType.ePotentialObservable,
                VoltageUnits.V,
                typeof(double),
                AxisType.eDependent,
                ObservableInfoType.eCalculated,
                "Calculated Potential");

            RegisterObservable(oi);

            CalculatedFormObservableInfo oi2 = new CalculatedFormObservableInfo(
                ObservableState.eNo,
                ObservableTag.CALC_I,
                ObservableType.eCurrentObservable,
                CurrentUnits.A,
                typeof(double),
                AxisType.eDependent,
                ObservableInfoType.eCalculated,
                "Calculated Current");

            RegisterObservable(oi2); 

            SampledDifferentialPulseObservableInfo oi3 = new SampledDifferentialPulseObservableInfo(
                ObservableState.eNo,
                ObservableTag.E_SAMPLED,
                ObservableTag.E,
                ObservableType.ePotentialObservable,
                VoltageUnits.V,
                typeof(double),
                AxisType.eDependent,
                ObservableInfoType.eSampled,
                "");
            oi3.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(oi3);

            SampledDifferentialPulseObservableInfo oi4 = new SampledDifferentialPulseObservableInfo(
                ObservableState.eNo,
                ObservableTag.I_SAMPLED,
                ObservableTag.I,
                ObservableType.eCurrentObservable,
                CurrentUnits.A,
                typeof(double),
                AxisType.eDependent,
                ObservableInfoType.eSampled,
                "");
            oi4.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(oi4);

            SampledDifferentialPulseObservableInfo oi5 = new SampledDifferentialPulseObservableInfo(
                ObservableState.eNo,
                ObservableTag.I_SAMPLED_DIFF,
                ObservableTag.I,
                ObservableType.eCurrentObservable,
                CurrentUnits.A,
                typeof(double),
                AxisType.eDependent,
                ObservableInfoType.eSampled,
                "");
            oi5.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(oi5);

            // Hidden by default. Preprocessing fetches all four sampled entries by tag and casts
            // them to this type, so these registrations must stay in place.
            oi5.BVisible = false;
            
            SampledDifferentialPulseObservableInfo oi6 = new SampledDifferentialPulseObservableInfo(
                ObservableState.eNo,
                ObservableTag.E_SAMPLED_DIFF,
                ObservableTag.E,
                ObservableType.ePotentialObservable,
                VoltageUnits.V,
                typeof(double),
                AxisType.eDependent,
                ObservableInfoType.eSampled,
                "");
            oi6.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(oi6);

            oi6.BVisible = false;

            _shortName = "dp";

            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        /// <summary>
        /// Writes the timing and level parameters under the keys the deserializing constructor
        /// reads; a key renamed here must be renamed there too. Ts and the step count are not
        /// written.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("T2", _T2);
            info.AddValue("T3", _T3);
            info.AddValue("E1", _E1);
            info.AddValue("E2", _E2);
            info.AddValue("E3", _E3);
            info.AddValue("E4", _E4);
            info.AddValue("I1", _I1);
            info.AddValue("I2", _I2);
            info.AddValue("I3", _I3);
            info.AddValue("I4", _I4);
        }

        public override string ToString()
        {
            return "Differential  Pulse";
        }

        /// <summary>
        /// Shows the current properties only in galvanostat mode and the potential properties only
        /// in potentiostat mode; any other mode hides both groups. The base call and
        /// UpdateParameters follow, so steps and duration are recomputed for the new mode.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I3", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I4", feedbackType == eFeedbackType.eGalvanostatMode); 
            
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E3", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E4", feedbackType == eFeedbackType.ePotentiostatMode);
            
            base.UpdateFeedbackMode(feedbackType);

            UpdateParameters();
        }
        #endregion

        #region Update Helpers
        /// <summary>
        /// Recomputes the step count as the rounded number of steps between start and end, moves
        /// the end value onto start plus a whole number of steps, and refreshes the duration. If
        /// the sign rule fails, the duration is zeroed and the method returns before the base
        /// update, leaving _nsteps and the end value as they were.
        /// </summary>
        protected override void UpdateParameters()
		{
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
                if (Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    _duration.Value = 0;
                    return;
                }

				// The end value is rewritten in mV and then converted back to the unit it had. For
				// example, 0.405 V becomes 400 mV and is shown again as 0.4 V.
				VoltageUnits Eunit = _E3.Unit;
                // Example: E1 = 0, E2 = 20 mV and E3 = 405 mV give 405 / 20 + 0.5 = 20.75,
                // truncated to 20 steps, so E3 becomes 400 mV. E3 = 410 mV gives 21 steps and E3 =
                // 420 mV. A negative step works the same way, because the sign rule makes the
                // quotient positive.
                _nsteps = (uint)((_E3.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV) + 0.5);
                _E3.Value = _E1.getValue(VoltageUnits.mV) + _E2.getValue(VoltageUnits.mV) * _nsteps;
				_E3.Unit = VoltageUnits.mV;
				_E3.ConvertTo(Eunit);
			}
			else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
                if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }

				CurrentUnits Iunit = _I3.Unit;
                // Same arithmetic in mA. The defaults I1 = 0.1, I2 = 0.1 and I3 = 1 give about 9 +
                // 0.5, so 9 steps, and I3 stays at 1 mA.
                _nsteps = (uint)((_I3.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                _I3.Value = _I1.getValue(CurrentUnits.mA) + _I2.getValue(CurrentUnits.mA) * _nsteps;
				_I3.Unit = CurrentUnits.mA;
				_I3.ConvertTo(Iunit);
			}

            // Reached in potential or current mode once the sign rule has passed, and in any other
            // mode with the step count unchanged.
            _duration = GetTotalStepTime();
			base.UpdateParameters();
		}
        /// <summary>
        /// Each step lasts T2 + T3, plus one settle period at the start. With the defaults and 20
        /// steps: (200 + 200) × 20 = 8000 ms plus the settle time.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double T2ms = _T2.getValue(TimeUnits.msec) + _T3.getValue(TimeUnits.msec);

            return new TimeObservable(T2ms * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }
        #endregion

        #region Communication with Instrument
        /// <summary>
        /// Builds one delimited command string describing a three-point pulse program and sends it
        /// with SendAll. It then runs the pulse initialisation and the base start sequence, and
        /// only after that sends PSTART as a separate command, so the program is fully loaded
        /// before it is started.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            StringBuilder sb = new StringBuilder();
            
            sb.Append("CEENAB 0");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PLSTOP");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PLINIT");
            sb.Append(RemoteCommands.DELIMITER);

            //  Set 2 data points per step 
            sb.Append("PPOINT 2");
            sb.Append(RemoteCommands.DELIMITER);

            // The loop limit is one less than the step count: 20 steps give 19. Zero or one step
            // first give 0, which is raised to 1 before PLIMIT.
            uint ncount;
            if (_nsteps <= 1)
                ncount = 0;
            else
                ncount = _nsteps - 1;

            int initialLevel;
            int stepHeight;
            int finalLevel;
            int pulseAmplitude = 0;

            // Potential levels are sent as whole millivolts, and the int cast truncates toward
            // zero, so 20.7 mV is sent as 20.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                initialLevel = (int)E1.getValue(VoltageUnits.mV);					//Initial potential
                stepHeight = (int)E2.getValue(VoltageUnits.mV);					//Step width
                finalLevel = (int)E3.getValue(VoltageUnits.mV);					//Final potential
                pulseAmplitude = (int)E4.getValue(VoltageUnits.mV);                  // Pulse amplitude
            }
            else
            {
                // Current levels are scaled by the active current range as mA × 1000 / range and
                // rounded by getRoundValue. For example, 0.1 mA with a range value of 1 gives 100.
                double currentRange = InstrumentSettings.GetCurrentRangeValue();
                initialLevel = ECUtilLib.Utils.getRoundValue(I1.getValue(CurrentUnits.mA) * 1000.0 / currentRange);
                stepHeight = ECUtilLib.Utils.getRoundValue(I2.getValue(CurrentUnits.mA) * 1000.0 / currentRange);
                finalLevel = ECUtilLib.Utils.getRoundValue(I3.getValue(CurrentUnits.mA) * 1000.0 / currentRange);
                pulseAmplitude = ECUtilLib.Utils.getRoundValue(I4.getValue(CurrentUnits.mA) * 1000.0 / currentRange);
            }

            sb.Append(RemoteCommands.PSTEPS(stepHeight));
            sb.Append(RemoteCommands.DELIMITER);

            if (ncount == 0)
                ncount = 1;
            sb.Append(RemoteCommands.PLIMIT(ncount));
            sb.Append(RemoteCommands.DELIMITER);

            //  Data point 0
            sb.Append(RemoteCommands.PDATAP(0, initialLevel));
            // After the start level (point 0) come the start plus the pulse amplitude (point 1)
            // and the start plus one step (point 2). They are held for settle, T2 and T3
            // respectively, the same shape CalculateVirtualForm models.
            sb.Append(RemoteCommands.DELIMITER);

            //  Data point 1
            sb.Append(RemoteCommands.PDATAP(1, initialLevel + pulseAmplitude));
            sb.Append(RemoteCommands.DELIMITER);

            //  Data point 2
            sb.Append(RemoteCommands.PDATAP(2, initialLevel + stepHeight));
            sb.Append(RemoteCommands.DELIMITER);

            // A single step uses different increment rows for points 1 and 2 than a multi-step
            // run; the row for point 0 is the same in both cases.
            if (_nsteps == 1)
            {
                //  Step 0 incrementing
                sb.Append("PINCRM 0 0 0 ");
                sb.Append(RemoteCommands.DELIMITER);

                //  Step 1 incrementing
                sb.Append("PINCRM 1 0 1");
                sb.Append(RemoteCommands.DELIMITER);

                //  Step 2 incrementing
                sb.Append("PINCRM 2 0 1");
                sb.Append(RemoteCommands.DELIMITER);
            }
            else
            {
                //  Step 0 incrementing
                sb.Append("PINCRM 0 0 0 ");
                sb.Append(RemoteCommands.DELIMITER);

                //  Step 1 incrementing
                sb.Append("PINCRM 1 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                //  Step 2 incrementing
                sb.Append("PINCRM 2 1 1");
                sb.Append(RemoteCommands.DELIMITER);
            }


            //Step 0 time - settle
            sb.Append(RemoteCommands.PHOLDT(0, (uint)(_settle.getValue(TimeUnits.usec) / 4)));
            // Hold times are the microsecond value divided by 4 and truncated to uint, so a 200 ms
            // T2 (200000 µs) is sent as 50000.
            sb.Append(RemoteCommands.DELIMITER);

            //  Step 1 time - T2
            sb.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            //  Step 2 time - T3
            sb.Append(RemoteCommands.PHOLDT(2, (uint)(_T3.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            //  Shift ADC samples to step one always
            sb.Append("PLENDM 1");

            // The terminator closes the whole program, which then goes out in one SendAll call.
            sb.Append(RemoteCommands.TERMINATOR);

            SendAll(instrument, sb.ToString(), true);

            RunPulseInit(instrument);

            base.SendStartExptCommand(instrument);

            // The builder is cleared and reused for the start command, which is sent with
            // RunCommand only after the base start sequence.
            sb.Clear();
            sb.Append(RemoteCommands.PSTART + " 0");
            sb.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false);
		}

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // The base stop sequence runs first, then PLSTOP halts the pulse program. Run calls
            // this method from a finally block.
            base.SendStopExptCommand(instrument);
            instrument.RunCommand(RemoteCommands.PLSTOP + RemoteCommands.TERMINATOR, false);
        }
        #endregion

        #region Data Processing Functions
        protected override void Preprocessing()
        {
            // Per-run state: the edge markers and both edge lists are reset, and the first edge
            // direction comes from the sign of E2's value, which does not depend on its unit.
            bInitEdgeMarker = false;
            bCurrentEdgeMarker = false;

            if (_E2.Value > 0)
                eFirstEdge = EdgesType.eRising;
            else
                eFirstEdge = EdgesType.eFalling;

            FirstEdgeList.Clear();
            SecondEdgeList.Clear();
                         
            // The sampled observables are fetched by tag and cast, so the registrations from
            // CommonInit must exist. Their edge source becomes the potential channel in
            // potentiostat mode and the current channel in galvanostat mode; in any other mode it
            // is left as it was.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                SampledDifferentialPulseObservableInfo E_Sampled = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SampledDifferentialPulseObservableInfo I_Sampled = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                SampledDifferentialPulseObservableInfo E_Sampled_Diff = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED_DIFF);
                SampledDifferentialPulseObservableInfo I_Sampled_Diff = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED_DIFF);

                E_Sampled.EdgeObservableTag = ObservableTag.E;
                I_Sampled.EdgeObservableTag = ObservableTag.E;
                E_Sampled_Diff.EdgeObservableTag = ObservableTag.E;
                I_Sampled_Diff.EdgeObservableTag = ObservableTag.E;
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                SampledDifferentialPulseObservableInfo E_Sampled = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED);
                SampledDifferentialPulseObservableInfo I_Sampled = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED);
                SampledDifferentialPulseObservableInfo E_Sampled_Diff = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.E_SAMPLED_DIFF);
                SampledDifferentialPulseObservableInfo I_Sampled_Diff = (SampledDifferentialPulseObservableInfo)GetObservableInfo(ObservableTag.I_SAMPLED_DIFF);

                E_Sampled.EdgeObservableTag = ObservableTag.I;
                I_Sampled.EdgeObservableTag = ObservableTag.I;
                E_Sampled_Diff.EdgeObservableTag = ObservableTag.I;
                I_Sampled_Diff.EdgeObservableTag = ObservableTag.I;
            }
        }

        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing(blob, point);
        }      

        protected override List<LabDataBlob> PostProcessing()
        {
            return base.PostProcessing();
        }
        #endregion

        #region Start/Run
      
        /// <summary>
        /// Uses the first ECInstrument in the list and ignores the rest. Validation runs before the
        /// instrument checks, so invalid parameters are reported even when no instrument is found,
        /// while a missing instrument or link returns false without a message.
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {          
            try
            {
                ECInstrument instrument = null;
                foreach (ILabInstrument li in instrumentList)
                {
                    if (li is ECInstrument)
                    {
                        instrument = (ECInstrument)li;
                        break;
                    }
                    else
                        continue;
                }

                string strError = string.Empty;
                if (!CheckParametersValidity(out strError))
                {
                    ECUtilLib.Utils.Message(strError);
                    return false;
                }

                if (instrument == null)
                    return false;

                ComLink LL = instrument.ActiveLink;
                if (LL == null)
                    return false;

                // A virtual link skips the hardware path entirely and returns VirtualRun's result.
                if (LL is ECVirtualLink)
                {
                    ECVirtualLink VL = (ECVirtualLink)LL;

                    return VirtualRun(VL, instrumentList, parentCtl, worker);
                }

                base.Run(instrumentList, parentCtl, worker);
                
                ClearData();

                // The run length is the computed step time, or the stored duration in burst mode.
                TimeObservable totalTime = GetTotalStepTime();
                TimeObservable TestTime = _elapsedTime.Clone() as TimeObservable;

                if (this.BurstMode)
                    totalTime = _duration;

                // Burst mode reaches the instrument only when _bClippedTime is set; otherwise it
                // is forced off.
                instrument.BurstMode = this.BurstMode;
                if (!this._bClippedTime)
                    instrument.BurstMode = false;

                SendStartExptCommand(instrument);                
                // The finally block sends the stop commands even when data processing throws. The
                // exception then reaches the outer catch, which shows its message and returns
                // false.
                try
                {
                    CommonDataProcessing(instrument, TestTime, totalTime, worker, WaveType.ePulse);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
            }
            catch (Exception e)
            {
                ECUtilLib.Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            
            return true;
		}

        protected bool PostProcessing(BackgroundWorker worker)
        {
            return true;
        }
        #endregion

        #region Procedures for Updating Plots
        /// <summary>
        /// Returns the same Ts object the property holds, after any clamping by the Ts, T2 and T3
        /// setters.
        /// </summary>
        public LabObservable GetTs()
        {
            return _Ts;
        }

        /// <summary>
        /// Returns rising whatever the sign of E2; the direction Preprocessing derives is stored
        /// only in eFirstEdge.
        /// </summary>
        public EdgesType GetEdgeType()
        {
            return EdgesType.eRising;
        }

        /// <summary>
        /// Zeroes both ADC filter types and does nothing while there are no instrument settings.
        /// The default constructor calls it after CommonInit.
        /// </summary>
        public void DefaultPulseSettings()
        {
            if (_instrumentSettings != null)
            {
                _instrumentSettings.MiscSettings.EADCfilterType = 0;
                _instrumentSettings.MiscSettings.IADCfilterType = 0;
            }
        }

        /// <summary>
        /// Models the applied potential in mV at time dTime for the virtual link and ignores etype.
        /// Times are in microseconds. After the settle period Ta, each period of T2 + T3 holds the
        /// previous level plus the pulse amplitude for T2 and then the next level for T3; outside
        /// those windows the initial potential is returned.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            VoltageObservable vObs = new VoltageObservable();
            double Ta = _settle.getValue(TimeUnits.usec);
            double T2 = _T2.getValue(TimeUnits.usec);
            double T3 = _T3.getValue(TimeUnits.usec);
            double Ei = _E1.getValue(VoltageUnits.mV);
            double Es = _E2.getValue(VoltageUnits.mV);
            double Ef = _E3.getValue(VoltageUnits.mV);
            double Ep = _E4.getValue(VoltageUnits.mV);

            double T2_3 = T2 + T3;
            vObs.Value = Ei;
            vObs.Unit = VoltageUnits.mV;


            // The division result is cast to int, which truncates toward zero, so times up to one
            // period before Ta still give count 0. They then fall through to Ei because the test
            // dTime >= Ta fails.
            int count = (int)((dTime - Ta) / T2_3);

            // Example with Ta = 0, T2 = T3 = 200 ms, E1 = 0, E2 = 20 mV and E4 = 100 mV: dTime =
            // 450000 µs gives count 1 and falls in the T2 window, so 0 + 100 + 20 = 120 mV. dTime
            // = 650000 µs falls in the T3 window, giving 0 + 2 × 20 = 40 mV. At exactly Ta + count
            // × period + T2 the first branch wins, and once count reaches the step count the
            // result returns to Ei.
            if (count < _nsteps && dTime >= (Ta + count * T2_3) && 
                dTime <= (Ta + count * T2_3  + T2))
            {                
                vObs.Value = Ei + Ep + count * Es;
               
            }
            else if (count < _nsteps && dTime >= (Ta + count * T2_3 + T2) && 
                dTime <= (Ta + count * T2_3 + T2 + T3))
            {                
                vObs.Value = Ei + (count + 1) * Es;
            }
            

            return vObs;
        }
        #endregion 
   }
}
