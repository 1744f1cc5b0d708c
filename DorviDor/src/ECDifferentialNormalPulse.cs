/*
 * Sets up, validates and runs a differential pulse experiment in which each step plays a
 * six-segment waveform built from the timings T2, T3 and T4 and from a start level, an increment
 * and an end level. The levels are E1–E4 in potentiostat mode and I1–I4 in galvanostat mode.
 * Almost every setter ends in UpdateParameters, which derives the step count from the levels,
 * rewrites the end level to a whole number of increments and recomputes the duration. Run picks
 * the first ECInstrument, checks the parameters and then either hands off to a virtual run or
 * sends the pulse table through SendStartExptCommand. It then collects data and sends the stop
 * command even when collection throws. CalculateVirtualForm rebuilds the same waveform as a
 * function of time, and the serialization pair stores this class's timings and levels under fixed
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using BelraBex;   // For using standard (teraterm)InstrumentPlugin interfaces
using System.Runtime.Serialization;
using System.ComponentModel;
using ECUtilLib;

namespace DorviDor
{
    /// <summary>
    /// The DNPulse EC experiment object
    /// </summary>
    [SerializableAttribute]
    public class ECDifferentialNormalPulse : ECBuiltinExpt, IPulse, IDataErrorInfo
    {
        #region Private fields
        /// <summary>
        /// Backing value for Ts, 10 ms by default; the Ts and T2 setters keep it no longer than T2.
        /// </summary>
        private TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);
        /// <summary>
        /// Minimum DNPulse data interval
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Category("EC Parameters")]
        [DisplayName("Ts Interval")]
        [Description("Ts interval")]
        public TimeObservable Ts
        {
            set
            {
                // Both sides are compared in microseconds, so differing units on Ts and T2 do not
                // matter; for example, with T2 at 300 ms a request for 500 ms leaves Ts equal to
                // 300 ms.
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    // Ts takes a copy of T2, so the two stay separate instances.
                    _Ts = T2.Clone() as TimeObservable;
                }
                else if (value.Value < 0)
                {
                    // A negative request zeroes the existing _Ts in place and keeps its unit; the
                    // object passed in is not stored.
                    _Ts.Value = 0;
                }
                else
                {
                    // The passed object itself becomes _Ts, so later edits made through that
                    // reference change Ts too.
                    _Ts = value;
                }
                // Runs on every branch, including the clamped ones, so the step count and duration
                // follow the new Ts.
                UpdateParameters();
            }
            get
            {
                return _Ts;
            }
        }
        /// <summary>
        /// Returns the reference of _Ts. Used in instrument setup.
        /// </summary>
        /// <returns></returns>
        public LabObservable GetTs()
        {
            // Returns the same object that the Ts getter returns, typed as LabObservable for
            // instrument setup code.
            return _Ts;
        }
        LabObservable _G1;
        LabObservable _G2;
        LabObservable _G3;
        LabObservable _G4;

        private ECDataPoint DataPoint = new ECDataPoint();
        private EdgesType eFirstEdge = EdgesType.eUnknown;
        private List<ECDataPoint> EdgeList = new List<ECDataPoint>();

        bool bInitEdgeMarker;
        bool bCurrentEdgeMarker;
        #endregion

        #region Private parameters
        /// <summary>
        /// Default timings give one step period of 2 × (300 + 400 + 500) = 2400 ms in
        /// GetTotalStepTime.
        /// </summary>
        private TimeObservable _T2 = new TimeObservable(300, TimeUnits.msec);
        private TimeObservable _T3 = new TimeObservable(400, TimeUnits.msec);
        private TimeObservable _T4 = new TimeObservable(500, TimeUnits.msec);

        /// <summary>
        /// E1/I1 is the rest level, E2/I2 the start level, E3/I3 the increment and E4/I4 the end
        /// level, as UpdateParameters and CalculateVirtualForm use them; with these defaults both
        /// modes derive (400 − 100) / 100 = 3 steps.
        /// </summary>
        private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);
        private CurrentObservable _I1 = new CurrentObservable(0.1, CurrentUnits.A);
        private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
        private CurrentObservable _I2 = new CurrentObservable(0.1, CurrentUnits.A);
        private VoltageObservable _E3 = new VoltageObservable(100, VoltageUnits.mV);
        private CurrentObservable _I3 = new CurrentObservable(0.1, CurrentUnits.A);
        private VoltageObservable _E4 = new VoltageObservable(400, VoltageUnits.mV);
        private CurrentObservable _I4 = new CurrentObservable(0.4, CurrentUnits.A);


        /// <summary>
        /// Holds 4 only until the first UpdateParameters call; with the default levels, a call in
        /// either feedback mode replaces it with 3.
        /// </summary>
        private uint _nsteps = 4;
        #endregion

        #region Constructors 

        /// <summary>
        /// Basic class constructor. Everything must be set up by local constructor routines.
        /// </summary>
        public ECDifferentialNormalPulse()
            : base()
        {
            // The title is set before CommonInit; CommonInit registers the observables and ends in
            // UpdateFeedbackMode and UpdateParameters, and the filter defaults are applied last.
            this._title = "Differential Normal Pulse Experiment";
            CommonInit();
            DefaultPulseSettings();
        }

        /// <summary>
        /// Serialization constructor for remoting
        /// </summary>
        protected ECDifferentialNormalPulse(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the same keys that GetObjectData writes; renaming a key on one side only
            // breaks deserialization of stored experiments.
            this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            this._T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));
            this._T4 = (TimeObservable)info.GetValue("T4", typeof(TimeObservable));

            this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            this._E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
            this._E4 = (VoltageObservable)info.GetValue("E4", typeof(VoltageObservable));
            this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            this._I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
            this._I4 = (CurrentObservable)info.GetValue("I4", typeof(CurrentObservable));

            // Runs after the fields are restored, so the UpdateParameters call at the end of
            // CommonInit works from the deserialized levels and timings.
            this.CommonInit();

            //hide sampled normal form
            foreach (ObservableInfo info1 in this._list)
            {
                // Walks every registered observable and hides the listed E tags, while E_SAMPLED
                // itself and all the I_SAMPLED forms keep their visibility.
                if ((info1.Tag == ObservableTag.E_SAMPLED_DIFF) ||
                    (info1.Tag == ObservableTag.E_SAMPLED_NORMAL) ||
                    (info1.Tag == ObservableTag.E_SAMPLED_FORWARD) ||
                    (info1.Tag == ObservableTag.E_SAMPLED_REVERSED) ||
                    (info1.Tag == ObservableTag.E_SAMPLED_NORMAL_DIFF))
                {
                    info1.BVisible = false;
                }
            }

        }

       
        /// <summary>
        /// Serialization support for remoting
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is written first, and then this class's timings and levels are added;
            // Ts and Steps are not among the keys added here.
            base.GetObjectData(info, context);
            info.AddValue("T2", this._T2);
            info.AddValue("T3", this._T3);
            info.AddValue("T4", this._T4);
            info.AddValue("E1", this._E1);
            info.AddValue("E2", this._E2);
            info.AddValue("E3", this._E3);
            info.AddValue("E4", this._E4);
            info.AddValue("I1", this._I1);
            info.AddValue("I2", this._I2);
            info.AddValue("I3", this._I3);
            info.AddValue("I4", this._I4);
        }


        #endregion

        #region Parameter checking

        string IDataErrorInfo.Error
        {
            // Reports no object-level error; all user-facing messages come from the per-property
            // indexer below.
            get { return null; }
        }


        /// <summary>
        /// Error checking for user interface
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Only the I1–I4 and E2–E4 column names are checked, and a null return tells the
                // binding that the value is valid; E1 and the timings are never flagged here.
                string result = string.Empty;

                if (columnName == "I1" && !(this.CheckParameterValidity(I1, "I1", out result))) return result;
                if (columnName == "I2" && !(this.CheckParameterValidity(I2, "I2", out result))) return result;
                if (columnName == "I3" && !(this.CheckParameterValidity(I3, "I3", out result))) return result;
                if (columnName == "I4" && !(this.CheckParameterValidity(I4, "I4", out result))) return result;

                // Null is passed because the E branch of CheckParameterValidity reads only the
                // fields and never uses param.
                if ((columnName == "E2" || columnName == "E3" || columnName == "E4") && !CheckParameterValidity(null, columnName, out result)) return result;
                
                return null;
            }
        }


        /// <summary>
        /// Checks to make sure parameter value is within bounds.
        /// </summary>
        /// <param name="param"></param>
        /// <param name="paramName"></param>
        /// <param name="str"></param>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            // An unrecognised paramName falls through to the final else and returns false with
            // this empty message.
            str = string.Empty;

            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
            }
            else if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                // The sign of I4 − I2 must equal the sign of I3; for example, I2 = 100 mA, I4 =
                // 400 mA and I3 = 100 mA pass (+1 = +1), while I3 = −100 mA fails. This test reads
                // the stored fields and not param, so it is the same for I2, I3 and I4.
                int direction = Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA));
                if (direction != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I2,I3,I4";
                    return false;
                }
            }
            else if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                // Same direction rule as for I2, so naming any of I2, I3 or I4 validates the whole
                // trio.
                int direction = Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA));
                if (direction != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I2,I3,I4";
                    return false;
                }
            }
            else if (paramName == "I4")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                // Same direction rule again; a trio with I4 equal to I2 passes only when I3 is
                // also zero.
                int direction = Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA));
                if (direction != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I2,I3,I4";
                    return false;
                }
            }
            else if (paramName == "E2" || paramName == "E3" || paramName == "E4")
            {
                // The E levels get only the direction test here; their ranges are enforced by
                // SetVoltageLimits in the E setters. For example, E2 = 100 mV, E4 = 400 mV and E3
                // = −50 mV fails.
                int direction = Math.Sign(_E4.getValue(VoltageUnits.mV) - E2.getValue(VoltageUnits.mV));
                if (direction != Math.Sign(_E3.getValue(VoltageUnits.mV)))
                {
                    str = "mutually exclusive parameters: E2,E3,E4";
                    return false;
                }
            }
            else return false;

            return true;
        }

        /// <summary>
        /// Checks to make sure that parameters are in allowed bounds.
        /// </summary>
        /// <param name="param">Use this to retrieve error messages.</param>
        /// <returns></returns>
        public override bool CheckParametersValidity(out string param)
        {
            // Accumulates every failure message, each followed by a newline, instead of stopping
            // at the first one.
            bool bCheck = true;
            param = string.Empty;
            string str = string.Empty;

            // In potentiostat mode, a single E2 check covers the E2/E3/E4 direction rule; any mode
            // other than the two handled here returns true with an empty message.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode )
            {
               if (!CheckParameterValidity(E2, "E2", out str))
                {
                    bCheck = false;
                    param += str + "\n";
                }
                
            }
            else
                if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out str))
                {
                    bCheck = false;
                    param += str + "\n";
                }
                // The I2, I3 and I4 checks repeat the same direction test, so one bad trio adds
                // the same message up to three times.
                if (!CheckParameterValidity(I2, "I2", out str))
                {
                    bCheck = false;
                    param += str + "\n";
                }
                
                if (!CheckParameterValidity(I3, "I3", out str))
                {
                    bCheck = false;
                    param += str + "\n";
                }
                
                if (!CheckParameterValidity(I4, "I4", out str))
                {
                    bCheck = false;
                    param += str + "\n";
                }
            }

            return bCheck;
        }

        #endregion

        #region Overrides from ECExperiment

        protected override void CommonInit()
        {
            base.CommonInit();

            CalculatedFormObservableInfo info =
            new CalculatedFormObservableInfo(
                ObservableState.eSelectable | ObservableState.eVisible,
                ObservableTag.CALC_E,
                ObservableType.eX,
                VoltageUnits.V,
                typeof(double),
                AxisType.eLeft,
                ObservableInfoType.eParameterValue,
                "Calculated Potential", true, true);

            base.RegisterObservable(info);

            CalculatedFormObservableInfo info2 =
            new CalculatedFormObservableInfo(
                ObservableState.eSelectable | ObservableState.eVisible,
                ObservableTag.CALC_I,
                ObservableType.eY,
                CurrentUnits.A,
                typeof(double),
                AxisType.eLeft,
                ObservableInfoType.eParameterValue,
                "Calculated Current",
                true, true);

            base.RegisterObservable(info2);

            DNPulseObservableInfo info10 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.E_SAMPLED,
                    ObservableTag.E,
                    ObservableType.eX,
                    VoltageUnits.V,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            // The edge tag starts as E for every sampled form; Preprocessing sets it again before
            // each run according to the feedback mode.
            info10.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info10);

            DNPulseObservableInfo info8 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.I_SAMPLED,
                    ObservableTag.I,
                    ObservableType.eY,
                    CurrentUnits.A,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info8.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info8);

            DNPulseObservableInfo info30 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.I_SAMPLED_FORWARD,
                    ObservableTag.I,
                    ObservableType.eY,
                    CurrentUnits.A,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info30.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info30);

            DNPulseObservableInfo info22 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.E_SAMPLED_FORWARD,
                    ObservableTag.E,
                    ObservableType.eX,
                    VoltageUnits.V,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info22.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info22);
            info22.BVisible = false;

            DNPulseObservableInfo info31 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.I_SAMPLED_REVERSED,
                    ObservableTag.I,
                    ObservableType.eY,
                    CurrentUnits.A,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info31.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info31);

            DNPulseObservableInfo info27 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.E_SAMPLED_REVERSED,
                    ObservableTag.E,
                    ObservableType.eX,
                    VoltageUnits.V,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info27.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info27);
            info27.BVisible = false;

            DNPulseObservableInfo info38 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.I_SAMPLED_NORMAL,
                    ObservableTag.I,
                    ObservableType.eY,
                    CurrentUnits.A,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info38.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info38);

            DNPulseObservableInfo info39 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.E_SAMPLED_NORMAL,
                    ObservableTag.E,
                    ObservableType.eX,
                    VoltageUnits.V,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info39.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info39);
            info39.BVisible = false;

            DNPulseObservableInfo info42 =
                new DNPulseObservableInfo(
                      ObservableState.eSelectable | ObservableState.eVisible,
                      ObservableTag.I_SAMPLED_NORMAL_DIFF,
                      ObservableTag.I,
                      ObservableType.eY,
                      CurrentUnits.A,
                      typeof(double),
                      AxisType.eLeft,
                      ObservableInfoType.eMeasurement,
                      "", true, true);
            info42.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info42);

            DNPulseObservableInfo info43 =
                new DNPulseObservableInfo(
                    ObservableState.eSelectable | ObservableState.eVisible,
                    ObservableTag.E_SAMPLED_NORMAL_DIFF,
                    ObservableTag.E,
                    ObservableType.eX,
                    VoltageUnits.V,
                    typeof(double),
                    AxisType.eLeft,
                    ObservableInfoType.eMeasurement,
                    "", true, true);
            info43.EdgeObservableTag = ObservableTag.E;

            base.RegisterObservable(info43);
            info43.BVisible = false;

            // UpdateFeedbackMode reads the _instrumentSettings field here, and it ends in
            // UpdateParameters, so the step count is derived as part of construction.
            _shortName = "dnp";
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        /// <summary>
        /// Overrides default System.Object.ToString method
        /// </summary>
        /// <returns>Brief summary of the current experiment</returns>
        public override string ToString()
        {
            return "Differential  Normal Pulse";
        }
        /// <summary>
        /// The method is called to indicate a change in feedback mode.
        /// </summary>
        /// <param name="feedbackType">Either eFeedbackType.ePotentiostatMode or 
        /// eFeedbackType.eGalvanostatMode</param>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // Only the set of properties that matches the mode is shown in the property grid, and
            // a mode that is neither potentiostat nor galvanostat hides both sets.
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I3", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I4", feedbackType == eFeedbackType.eGalvanostatMode);

            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E3", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E4", feedbackType == eFeedbackType.ePotentiostatMode);

            // The base runs before UpdateParameters so that the recomputation already sees the new
            // mode.
            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();
        }

        #endregion

        #region Class parameters
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Category("EC Parameters")]
        [DisplayName("T2 Interval")]
        [Description("Tp Pulse Width")]
        public TimeObservable T2
        {
            set
            {
                // The value is stored first so that the Ts comparison uses the new T2; for
                // example, Ts at 10 ms with T2 set to 5 ms makes Ts a 5 ms copy of T2.
                this._T2 = value;
                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    // This goes through the Ts setter, which calls UpdateParameters itself, so a
                    // clamp makes the recomputation run twice.
                    Ts = T2.Clone() as TimeObservable;
                }

                UpdateParameters();
            }
            get
            {
                return _T2;
            }
        }
        [System.ComponentModel.Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("T3 Interval")]
        [Description("Time Delay")]
        public TimeObservable T3
        {
            set
            {
                // T3 and T4 take any value without bounds and only trigger the recomputation of
                // steps and duration.
                this._T3 = value;
                UpdateParameters();
            }
            get
            {
                return _T3;
            }
        }


        [System.ComponentModel.Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("T4 Interval")]
        [Description("Time Delay")]
        public TimeObservable T4
        {
            set
            {
                this._T4 = value;
                UpdateParameters();
            }
            get
            {
                return this._T4;
            }
        }


        [Browsable(true)]
        [System.ComponentModel.Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("E1 Potential")]
        [Description("Initial Potential")]
        public VoltageObservable E1
        {
            set
            {
                // This setter never assigns _E1; any change to E1 comes through SetVoltageLimits,
                // which receives the current E1 object as its second argument. On a false return,
                // the message shows E1 as it stands after that call.
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
            get
            {
                return _E1;
            }
        }
        [Browsable(false)]
        [System.ComponentModel.Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("I1 Current")]
        [Description("I1 Current")]
        public CurrentObservable I1
        {
            set
            {
                // An out-of-range current leaves the previous I1 in place and skips
                // UpdateParameters; the user only sees the message.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
            get
            {
                return _I1;
            }
        }


        [System.ComponentModel.Category("EC Parameters")]
        [Browsable(true)]
        [DisplayName("E2 Potential")]
        [Description("E2  Potential")]
        public VoltageObservable E2
        {
            set
            {
                // Same pattern as E1: the stored E2 is whatever SetVoltageLimits leaves in the
                // current E2 object.
                if (!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
            get
            {
                return _E2;
            }
        }
        [System.ComponentModel.Category("EC Parameters")]
        [Browsable(false)]
        [DisplayName("I2 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I2 Current")]
        public CurrentObservable I2
        {
            set
            {
                // A rejected value keeps the old I2, so the direction rule is not checked here;
                // that happens in CheckParameterValidity.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I2 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
            get
            {
                return _I2;
            }
        }


        [System.ComponentModel.Category("EC Parameters")]
        [Browsable(true)]
        [DisplayName("E3 Potential")]
        [Description("Delta  Potential")]
        public VoltageObservable E3
        {
            set
            {
                // Same pattern as E1; a change in sign of E3 relative to E4 − E2 later makes
                // UpdateParameters zero the duration.
                if (!InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
            get
            {
                return _E3;
            }
        }

        [System.ComponentModel.Category("EC Parameters")]
        [Browsable(false)]
        [DisplayName("I3 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I3 Current")]
        public CurrentObservable I3
        {
            set
            {
                // The range check covers I3 only; the direction check against I2 and I4 happens in
                // CheckParameterValidity.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I3 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
            get
            {
                return _I3;
            }
        }


        [System.ComponentModel.Category("EC Parameters")]
        [Browsable(true)]
        [DisplayName("E4 Potential")]
        [Description("Step Potential")]
        public VoltageObservable E4
        {
            set
            {
                // The end level set here is later rewritten by UpdateParameters onto the grid of
                // E2 + n × E3.
                if (!InstrumentSettings.SetVoltageLimits(value, E4))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E4.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
            get
            {
                return _E4;
            }
        }

        [System.ComponentModel.Category("EC Parameters")]
        [Browsable(false)]
        [DisplayName("I4 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I4 Current")]
        public CurrentObservable I4
        {
            set
            {
                // As with E4, an accepted I4 is moved onto the grid of I2 + n × I3 by the
                // recomputation that follows.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I4 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
            get
            {
                return _I4;
            }
        }



        /// <summary>
        /// Total number of steps
        /// </summary>
        [System.ComponentModel.Category("EC Parameters")]
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The number of steps to perform.")]
        public uint Steps
        {
            get
            {
                return _nsteps;
            }
            set
            {
                // Zero is ignored; in either feedback mode UpdateParameters derives _nsteps again
                // from the levels, so a value set here does not survive the recomputation.
                if (value > 0)
                {
                    _nsteps = value;
                    UpdateParameters();
                }
            }
        }

        [System.ComponentModel.Category("General")]
        [Description("The title of the current experiment.")]
        public override string Title
        {
            set
            {
                // The stored title is pushed to the parent control so that the displayed name
                // updates.
                _title = value;
                UpdateParentControl(this);
            }
            get
            {
                return _title;
            }
        }

        #endregion

        #region ILabAction methods

        protected override void UpdateParameters()
        {
            // Worked example: E2 = 100 mV, E3 = 100 mV and E4 = 430 mV pass the direction test (+1
            // = +1), giving _nsteps = (uint)(0.5 + 330 / 100) = 3, and E4 becomes 100 + 3 × 100 =
            // 400 mV.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                int direction = Math.Sign(_E4.getValue(VoltageUnits.mV) - E2.getValue(VoltageUnits.mV));
                if (direction != Math.Sign(_E3.getValue(VoltageUnits.mV)))
                {
                    // On a direction mismatch, the duration becomes 0 and the method returns
                    // before _nsteps, _duration from step time or base.UpdateParameters are
                    // touched.
                    _duration.Value = 0;
                    return;
                }

                // The user's unit is remembered because E4 is rebuilt in mV and then converted
                // back, so a value entered in volts is shown in volts again.
                VoltageUnits tu = _E4.Unit;
                _nsteps = (uint)(0.5 + (_E4.getValue(VoltageUnits.mV) - _E2.getValue(VoltageUnits.mV)) /
                    _E3.getValue(VoltageUnits.mV));
                // Snaps the end level to exactly E2 plus a whole number of increments, so the
                // pulse table and the virtual waveform end on the same level.
                _E4.Value = _E2.getValue(VoltageUnits.mV) + _E3.getValue(VoltageUnits.mV) * _nsteps;
                _E4.Unit = VoltageUnits.mV;
                _E4.ConvertTo(tu);
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                int direction = Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA));
                if (direction != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }

                // Same rounding and snapping as in potentiostat mode, done in mA and then
                // converted back to the original unit of I4.
                CurrentUnits tu = _I4.Unit;
                _nsteps = (uint)(0.5 + (_I4.getValue(CurrentUnits.mA) - _I2.getValue(CurrentUnits.mA)) /
                    _I3.getValue(CurrentUnits.mA));
                _I4.Value = _I2.getValue(CurrentUnits.mA) + _I3.getValue(CurrentUnits.mA) * _nsteps;
                _I4.Unit = CurrentUnits.mA;
                _I4.ConvertTo(tu);
            }




            // Any other feedback mode skips both branches and only refreshes the duration from the
            // current _nsteps.
            _duration = GetTotalStepTime();
            base.UpdateParameters();
        }

        /// <summary>
        /// CUV total step time, used by display form.
        /// </summary>
        /// <returns></returns>
        public override TimeObservable GetTotalStepTime()
        {
            // Each step lasts twice T2 + T3 + T4; with the defaults, 2 × 1200 = 2400 ms per step,
            // so 3 steps give 7200 ms plus the settle time.
            double fT = 2 * (this._T2.getValue(TimeUnits.msec) + this._T3.getValue(TimeUnits.msec) + this._T4.getValue(TimeUnits.msec));
            return new TimeObservable(fT * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }




        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            // The setup commands, point table, increment flags and hold times are joined with
            // DELIMITER and sent in one SendAll call that ends with TERMINATOR.
            StringBuilder sb = new StringBuilder();
            sb.Append("CEENAB 0");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PLSTOP");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PLINIT");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PPOINT 6");
            sb.Append(RemoteCommands.DELIMITER);

            int e1, e2, e3, e4;
            double val;
            int nsteps;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode )
            {
                // Potentiostat levels are cast to whole millivolts, which truncates; for example,
                // 100.7 mV is sent as 100.
                e1 = (int)_E1.getValue(VoltageUnits.mV);
                e2 = (int)_E2.getValue(VoltageUnits.mV);
                e3 = (int)_E3.getValue(VoltageUnits.mV);
                e4 = (int)_E4.getValue(VoltageUnits.mV);
            }
            else
            {
                // A galvanostat level is sent as the current in mA times 1000, divided by the
                // instrument's current range value and rounded with Utils.getRoundValue.
                val = InstrumentSettings.GetCurrentRangeValue();
                e1 = Utils.getRoundValue((_I1.getValue(CurrentUnits.mA) * 1000.0)/val);
                e2 = Utils.getRoundValue((_I2.getValue(CurrentUnits.mA) * 1000.0) / val);
                e3 = Utils.getRoundValue((_I3.getValue(CurrentUnits.mA) * 1000.0) / val);
                e4 = Utils.getRoundValue((_I4.getValue(CurrentUnits.mA) * 1000.0) / val);
            }



            // The increment level (E3 or its current equivalent) is what PSTEPS receives.
            sb.Append(RemoteCommands.PSTEPS(e3));
            sb.Append(RemoteCommands.DELIMITER);

            // One less than the step count is sent, and then raised to at least 1, so 3 steps send
            // 2 while both 1 and 2 steps send 1.
            nsteps = (int)_nsteps - 1;
            if (nsteps < 1)
            {
                nsteps = 1;	// to avoid steps value = 0 error
            }

            sb.Append(RemoteCommands.PLIMIT((uint)(nsteps)));
            sb.Append(RemoteCommands.DELIMITER);


            // Points 0–6 are e1, e1+e2, e1+e2+e3, e1, e1+e2, e1+e2−e3 and e1; with e1 = 0, e2 =
            // 100 and e3 = 100 this gives 0, 100, 200, 0, 100, 0 and 0.
            sb.Append(RemoteCommands.PDATAP(0, e1));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(1, e1 + e2));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(2, e1 + e2 + e3));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(3, e1));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(4, e1 + e2));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(5, e1 + e2 - e3));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(6, e1));
            sb.Append(RemoteCommands.DELIMITER);

            // Only the increment flags for index 5 differ between the two branches. The choice
            // depends solely on whether the step count is 1.
            if (_nsteps == 1)
            {        // DNPulse
                sb.Append("PINCRM 0 0 0 ");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 1 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 2 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 3 0 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 4 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 5 1 1");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 6 0 1");
                sb.Append(RemoteCommands.DELIMITER);
            }
            else
            {            // RSPulse
                sb.Append("PINCRM 0 0 0 ");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 1 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 2 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 3 0 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 4 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 5 1 0");
                sb.Append(RemoteCommands.DELIMITER);

                sb.Append("PINCRM 6 0 1");
                sb.Append(RemoteCommands.DELIMITER);
            }


            // Hold time 0 is the settle time, holds 1–3 are T2, T3 and T4, and holds 4–6 repeat
            // them; each is in microseconds divided by 4 and truncated, so T2 = 300 ms is sent as
            // 75000.
            sb.Append(RemoteCommands.PHOLDT(
                0,
                (uint)(_settle.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PHOLDT(
                1,
                (uint)(_T2.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PHOLDT(
                2,
                (uint)(_T3.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PHOLDT(
                3,
                (uint)(_T4.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PHOLDT(
                4,
                (uint)(_T2.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PHOLDT(
                5,
                (uint)(_T3.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PHOLDT(
                6,
                (uint)(_T4.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("PLENDM 1");
            sb.Append(RemoteCommands.TERMINATOR);
            // The whole table must reach the instrument before RunPulseInit and the base start,
            // and PSTART is sent last as its own command.
            SendAll(instrument, sb.ToString(), true);

            RunPulseInit(instrument);
            base.SendStartExptCommand(instrument);

            sb.Clear();
            sb.Append(RemoteCommands.PSTART + " 0");
            sb.Append(RemoteCommands.TERMINATOR);
           instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // The base stop runs first, and then the pulse sequence is stopped with PLSTOP.
            base.SendStopExptCommand(instrument);
            instrument.RunCommand(RemoteCommands.PLSTOP
                + RemoteCommands.TERMINATOR, false, 0, 3000);
        }

        protected override void Preprocessing()
        {
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode )
            {
                DNPulseObservableInfo info = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED));
                info.EdgeObservableTag = ObservableTag.E;
                DNPulseObservableInfo info2 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED));
                info2.EdgeObservableTag = ObservableTag.E;

                DNPulseObservableInfo info3 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_FORWARD));
                info3.EdgeObservableTag = ObservableTag.E;
                DNPulseObservableInfo info4 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_FORWARD));
                info4.EdgeObservableTag = ObservableTag.E;

                DNPulseObservableInfo info5 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_REVERSED));
                info5.EdgeObservableTag = ObservableTag.E;
                DNPulseObservableInfo info6 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_REVERSED));
                info6.EdgeObservableTag = ObservableTag.E;

                DNPulseObservableInfo info7 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_NORMAL));
                info7.EdgeObservableTag = ObservableTag.E;
                DNPulseObservableInfo info8 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_NORMAL));
                info8.EdgeObservableTag = ObservableTag.E;

                DNPulseObservableInfo info9 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_NORMAL_DIFF));
                info9.EdgeObservableTag = ObservableTag.E;
                DNPulseObservableInfo info10 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_NORMAL_DIFF));
                info10.EdgeObservableTag = ObservableTag.E;

                
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                DNPulseObservableInfo info = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED));
                info.EdgeObservableTag = ObservableTag.I;
                DNPulseObservableInfo info2 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED));
                info2.EdgeObservableTag = ObservableTag.I;

                DNPulseObservableInfo info3 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_FORWARD));
                info3.EdgeObservableTag = ObservableTag.I;
                DNPulseObservableInfo info4 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_FORWARD));
                info4.EdgeObservableTag = ObservableTag.I;

                DNPulseObservableInfo info5 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_REVERSED));
                info5.EdgeObservableTag = ObservableTag.I;
                DNPulseObservableInfo info6 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_REVERSED));
                info6.EdgeObservableTag = ObservableTag.I;

                DNPulseObservableInfo info7 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_NORMAL));
                info7.EdgeObservableTag = ObservableTag.I;
                DNPulseObservableInfo info8 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_NORMAL));
                info8.EdgeObservableTag = ObservableTag.I;

                DNPulseObservableInfo info9 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.E_SAMPLED_NORMAL_DIFF));
                info9.EdgeObservableTag = ObservableTag.I;
                DNPulseObservableInfo info10 = (DNPulseObservableInfo)(GetObservableInfo(ObservableTag.I_SAMPLED_NORMAL_DIFF));
                info10.EdgeObservableTag = ObservableTag.I;
            }
        }

        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            // No step-specific handling; each point goes straight to the base processing.
            base.Processing(blob, point);
        }

        /// <summary>
        /// Called during the Run method to post processing of collected data.
        /// </summary>
        /// <returns>List of data blob objects.</returns>
        protected override List<LabDataBlob> PostProcessing()
        {


            // Post-processing is left entirely to the base class.
            return base.PostProcessing();
        }

        protected override bool Run(
            List<LabInstrument> instrumentList,
            LabControl parentCtl,
            BackgroundWorker worker)
        {
            try
            {
                // Only the first ECInstrument in the list is used; any others are ignored.
                ECInstrument ecInstrument = null;
                foreach (ILabInstrument instrument in instrumentList)
                {
                    if (instrument is ECInstrument)
                    {
                        ecInstrument = (ECInstrument)instrument;
                        break;
                    }
                }

                string str = string.Empty;
                // Parameters are checked before the instrument is looked up, so an invalid trio is
                // reported even when no ECInstrument is present.
                if (!CheckParametersValidity(out str))
                {
                    Utils.Message(str);
                    return false;
                }

                if (ecInstrument == null)
                {
                    return false;
                }

                // Without an active link the run returns false without any message.
                ComLink comLink = ecInstrument.ActiveLink;
                if (comLink == null)
                {
                    return false;
                }

                else if (comLink is ECVirtualLink)
                {
                    // The virtual path returns VirtualRun's result directly and skips the command,
                    // clearing and stop steps below.
                    ECVirtualLink vLink = (ECVirtualLink)comLink;
                    return VirtualRun(vLink, instrumentList, parentCtl, worker);
                }
                else
                {
                    base.Run(instrumentList, parentCtl, worker);

                    // Data from earlier runs is cleared after base.Run and before any command is
                    // sent.
                    this.ClearData();

                    TimeObservable tTotal, tElapsed;
                    tTotal = GetTotalStepTime();
                    tElapsed = this._elapsedTime.Clone() as TimeObservable;
                    // In burst mode, progress is measured against _duration instead of the freshly
                    // computed total step time.
                    if (this.BurstMode)
                    {
                        tTotal = this._duration;
                    }
                    // The instrument ends up in burst mode only when BurstMode and _bClippedTime
                    // are both set.
                    ecInstrument.BurstMode = this.BurstMode;
                    if (!this._bClippedTime)
                    {
                        ecInstrument.BurstMode = false;
                    }

                    SendStartExptCommand(ecInstrument);
                    // Data collection blocks between start and stop, so stop is sent only after it
                    // returns or throws.
                    try
                    {
                        CommonDataProcessing(ecInstrument, tElapsed, tTotal, worker, WaveType.ePulse);
                    }
                    finally
                    {
                        SendStopExptCommand(ecInstrument);
                    }
                }

            }
            catch (Exception exc)
            {
                // Exceptions from the commands or from collection end up here after the inner
                // finally has already sent the stop.
                Utils.Message(exc.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        protected bool PostProcessing(BackgroundWorker worker)
        {
            return true;
        }

        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable value = null;

            // All times are in microseconds, so dTime must be in microseconds too; the levels are
            // in mV or mA depending on etype.
            double dlSettle = _settle.getValue(TimeUnits.usec);  // us
            double dlT2 = _T2.getValue(TimeUnits.usec);          // us
            double dlT3 = _T3.getValue(TimeUnits.usec);          // us
            double dlT4 = _T4.getValue(TimeUnits.usec);          // us

            double dlE1 = 0;
            double dlE2 = 0;
            double dlE3 = 0;
            // The result object is created only in the two feedback branches; any other etype
            // leaves value null before value.Value is assigned below.
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                value = new VoltageObservable();
                value.Unit = VoltageUnits.mV;
                dlE1 = _E1.getValue(VoltageUnits.mV);
                dlE2 = _E2.getValue(VoltageUnits.mV);
                dlE3 = _E3.getValue(VoltageUnits.mV);
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                value = new CurrentObservable();
                value.Unit = CurrentUnits.mA;
                dlE1 = _I1.getValue(CurrentUnits.mA);
                dlE2 = _I2.getValue(CurrentUnits.mA);
                dlE3 = _I3.getValue(CurrentUnits.mA);
            }


            double Tst = dlT2 + dlT3 + dlT4;	// us 
            // One step spans both halves of the pulse; with the default timings Tp = 2 × 1,200,000
            // = 2,400,000 µs.
            double Tp = 2.0 * Tst;

            value.Value = dlE1;

            // The cast truncates toward zero, so a time shortly before the settle end gives idx 0
            // and then fails the range test below, which returns the rest level.
            int idx = (int)((dTime - dlSettle) / Tp);
            // Times before the settle end or after the last step's period fall back to the rest
            // level dlE1.
            if (idx >= (int)_nsteps || dTime < (dlSettle + idx * Tp) || dTime > dlSettle + (idx + 1) * Tp)
            {
                return value;
            }

            // Example: with the default timings, settle S and t = S + 2,500,000 µs, idx is 1 and
            // the offset of 100,000 µs lies in the first T2, giving E2 + 1 × E3 = 200 mV. The
            // boundaries are inclusive, so the earlier segment wins at each boundary.
            if (dTime >= (dlSettle + idx * Tp) && dTime <= (dlSettle + idx * Tp + dlT2))
            {
                value.Value = dlE2 + idx * dlE3;
            }
            else if (dTime >= (dlSettle + idx * Tp + dlT2) && dTime <= (dlSettle + idx * Tp + dlT2 + dlT3))
            {
                // The second segment moves one increment above the step level, and the third
                // returns to the rest level.
                value.Value = dlE2 + (idx + 1) * dlE3;
            }
            else if (dTime >= (dlSettle + idx * Tp + dlT2 + dlT3) && dTime <= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4))
            {
                value.Value = dlE1;
            }
            else if (dTime >= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4) && dTime <= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4 + dlT2))
            {
                value.Value = dlE2 + idx * dlE3;
            }
            else if (dTime >= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4 + dlT2) && dTime <= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4 + dlT2 + dlT3))
            {
                // In the second half of the period, the T3 segment drops one increment below the
                // step level, mirroring the first half.
                value.Value = dlE2 + (idx - 1) * dlE3;
            }
            else if (dTime >= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4 + dlT2 + dlT3) && dTime <= (dlSettle + idx * Tp + dlT2 + dlT3 + dlT4 + dlT2 + dlT3 + dlT4))
            {
                value.Value = dlE1;
            }

            return value;
        }

        

        #endregion
        #region IPulse Members

        public void DefaultPulseSettings()
        {
            // When no instrument settings object exists, the call does nothing and the filter
            // types keep their current values.
            if (_instrumentSettings != null)
            {
                _instrumentSettings.MiscSettings.EADCfilterType = 0;
                _instrumentSettings.MiscSettings.IADCfilterType = 0;
            }
        }
        public EdgesType GetEdgeType()
        {
            // Reads E2's raw Value in its own unit, so only its sign matters; zero gives falling,
            // and E2 is used even in galvanostat mode.
            if (_E2.Value > 0)
            {
                return EdgesType.eRising;
            }

            return EdgesType.eFalling;
        }


        #endregion
    }
}
