/*
 * Defines the Timed Hold experiment, which holds the cell at potential E1 in potentiostatic mode
 * or current I1 in galvanostatic mode, either for T1 or indefinitely. Serialization writes version
 * 2 with T1, E1, I1 and InfiniteHold. The deserializing constructor reads InfiniteHold only from
 * version 2 streams and then calls CommonInit, just as the default constructor does. CommonInit
 * registers calculated potential and current observables and applies the instrument's feedback
 * mode, which shows or hides E1 and I1. Run routes virtual links to VirtualRun; otherwise it
 * validates, sends the ramp commands, processes data and always sends the stop commands.
 * CalculateVirtualForm supplies the set-point shape used for virtual runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Runtime.Serialization;
using BelraBex;
using ECUtilLib;


namespace DorviDor
{
    /// <summary>
    /// This class describes the Timed Hold experiment
    /// @version 1.0
    /// </summary>
    [Serializable]
    public class ECHoldTime : ECBuiltinExpt, IDataErrorInfo
    {
        #region private and protected members
        //Increment the below-named variable once more parameters are introduced
        private static int currentSerializationVersion_ECHoldTime = 2;

        #endregion

        /// <summary>
        /// Starts at the current version, so new objects report version 2. The deserializing
        /// constructor overwrites it with the stored version, or with 1 if none is stored.
        /// </summary>
        private int _localSerializationVersion_ECHoldTime = ECHoldTime.currentSerializationVersion_ECHoldTime;
        
        /// <summary>
        /// This property is not a part of StepExpt because Serialization version numbers
        /// are different for each experiment class.  This is needed for custom control templates.
        /// </summary>
        [Browsable(false)]
        protected override int LocalSerializationVersion
        {
            get
            {
                return _localSerializationVersion_ECHoldTime;
            }
            set
            {
                _localSerializationVersion_ECHoldTime = value;
            }

        }


        /// <summary>
        /// Infinite Hold mode
        /// </summary>
        private bool _bInfiniteHold = false;

        [DisplayName("Infinite Hold"),
       RefreshProperties(RefreshProperties.All),
       Description("Enable/Disable Infinite hold"),
       Category("EC Parameters")]
        public bool bInfiniteHold
        {
            get { return _bInfiniteHold; }
            // Enabling infinite hold hides T1 in the property grid, and disabling it shows T1
            // again. RefreshProperties.All makes the grid redraw so the change appears at once.
            set
            {
                _bInfiniteHold = value;
                
                //Change Browsability
                AttributeHelper.SetBrowsable(this, "T1", !value);
            }

        }

        #region IDataErrorInfo Members

        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// Only I1 is validated. Returning null tells the binding layer that the column has no
        /// error, and a failed check returns the range message from CheckParameterValidity.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string str = string.Empty;

                if (columnName == "I1")
                {
                    if (!this.CheckParameterValidity(this.I1, columnName, out str))
                        return str;
                }


                return null;
            }
        }

        #endregion

        public ECHoldTime()
        {
            this._title = "Timed Hold Experiment";
            CommonInit();
        }


        #region ISerialize Members
        // This constructor is used to deserialize values. 
        protected ECHoldTime(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            //First try to deserialize with the subclass version
            try
            {
                // Streams written before this key existed make GetInt32 throw, and the catch below
                // treats those streams as version 1.
                _localSerializationVersion_ECHoldTime = info.GetInt32("localSerializationVersion_ECHoldTime");
            }
            //Otherwise this property did not exist before, so set the version number appropriately
            catch (System.Exception)
            {
                _localSerializationVersion_ECHoldTime = 1;
            }

            // InfiniteHold was added in version 2. Version 1 objects keep the default of false.
            if(_localSerializationVersion_ECHoldTime >= 2)
            {
                _bInfiniteHold = (bool)info.GetValue("InfiniteHold", typeof(bool));
            }

            _T1 = (TimeObservable)info.GetValue("T1", typeof(TimeObservable));
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));

            // Runs after the fields are restored, so that UpdateFeedbackMode sets E1 and I1
            // visibility from the loaded instrument settings.
            CommonInit();
        }

        /// <summary>
        /// This method overrides its parent to check the legality of 
        /// each individual parameter
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            // Only I1 is checked, against the instrument's current range. Any other parameter name
            // returns false with an empty message.
            str = string.Empty;
            bool bVal = true;

            if (paramName == "I1")
            {
                if (!this.InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    bVal = false;
                }
                return bVal;
            }

            return false;
        }

        /// <summary>
        /// This method overrides its parent to check the legality of 
        /// each individual parameter
        /// </summary>
        public override bool CheckParametersValidity(out string param)
        {
            bool bVal = true;

            param = string.Empty;
            string str = string.Empty;

            // Potentiostatic mode needs no checks. Galvanostatic mode checks I1, and any other
            // feedback type falls through and returns true with an empty message.
            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
                return true;

            // This applies to Galvastat mode only
            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(this.I1, "I1", out str))
                {
                    bVal = false;
                    param += str + "\n";
                }
            }

            return bVal;
        }

        // This method is called when serializing this experiment. 
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Writes the class constant rather than the loaded local version, so an object read as
            // version 1 is saved back as version 2 together with its InfiniteHold value.
            info.AddValue("localSerializationVersion_ECHoldTime", ECHoldTime.currentSerializationVersion_ECHoldTime);

            info.AddValue("T1", this._T1);
            info.AddValue("E1", this._E1);
            info.AddValue("I1", this._I1);
            info.AddValue("InfiniteHold", this._bInfiniteHold);
        }

        /// <summary>
        /// Hidden and read-only in the grid. The getter and setter pass straight through to
        /// _settle, which CalculateVirtualForm reads as the settle time.
        /// </summary>
        [Browsable(false),
        DisplayName("T1(Settle Time)"),
        Category("EC Parameters"),
        ReadOnly(true),
        RefreshProperties(RefreshProperties.All),
        Description("The cell settle time during which the cell is rest at the rest potential (Potentiostatic) " +
            "or offset current (Galvanostatic)."),
        ]
        public override TimeObservable SettleTime
        {
            get
            {
                return this._settle;

            }
            set
            {
                this._settle = value;
            }
        }

        #endregion

        protected override void CommonInit()
        {
            base.CommonInit();

            CalculatedFormObservableInfo potentialinfo = new CalculatedFormObservableInfo(
                                    ObservableState.eUnknown,
                                    ObservableTag.CALC_E,
                                    ObservableType.ePotential,
                                    VoltageUnits.V,
                                    typeof(double),
                                    AxisType.Left,
                                    ObservableInfoType.eStandShow,
                                    "Calculated Potential",
                                    true,
                                    true);  // Check if the axis is selectable
            this.RegisterObservable(potentialinfo);

            CalculatedFormObservableInfo currentinfo = new CalculatedFormObservableInfo(
                                    ObservableState.eUnknown,
                                    ObservableTag.CALC_I,
                                    ObservableType.eCurrent,
                                    CurrentUnits.A,
                                    typeof(double),
                                    AxisType.Left,
                                    ObservableInfoType.eStandShow,
                                    "Calculated Current",
                                    true, 
			                        true);  // Check if the axis is selectable
            this.RegisterObservable(currentinfo);

            this._shortName = "thold";

            // Applies browsability for the current feedback type as soon as the experiment is
            // built or deserialized.
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        public override string ToString()
        {
            return "Timed Hold Potential";
        }

        #region Public Properities
        [Category("General"),
        Description("The title of the current experiment.")]
        public override string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                UpdateParentControl(this);
            }
        }

        /// <summary>
        /// Defaults to 2 s, which GetTotalStepTime reports as 2000 msec and SendStartExptCommand
        /// sends as a period of 20000.
        /// </summary>
        private TimeObservable _T1 = new TimeObservable(2.0, TimeUnits.sec);

        [Description("Time Hold Interval interval"),
        DisplayName("T1 Interval"),
        RefreshProperties(RefreshProperties.All),
        Browsable(true),
        Category("EC Parameters")]
        public TimeObservable T1
        {
            get
            {
                return this._T1;
            }
            set
            {
                this._T1 = value;

                // This does not affect graph, so just update the parameters.
                UpdateParameters();
            }
        }
        // This method is the heart-beat signal to make sure all the visibility, 
        // ranges and enable/disable methods are handled properly.
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {

            // Set all the properties based on feedback
            AttributeHelper.SetBrowsable(this, "I1", (feedbackType == eFeedbackType.eGalvanostatMode));

            // I1 is visible only in galvanostatic mode, and E1 only in potentiostatic mode. Any
            // other feedback type hides both.
            AttributeHelper.SetBrowsable(this, "E1", (feedbackType == eFeedbackType.ePotentiostatMode));

            base.UpdateFeedbackMode(feedbackType);

            UpdateParameters();
        }

        private VoltageObservable _E1 = new VoltageObservable(0.5, VoltageUnits.V);
       
        [Description("The timed hold Potential"),
       Category("EC Parameters"),
       DisplayName("E1 Potential"),
       Browsable(true)]
        public VoltageObservable E1
        {
            get
            {
                return this._E1;

            }
            set
            {
                // The setter never assigns _E1 directly; a new value reaches E1 only through
                // SetVoltageLimits. When that call returns false, the message quotes E1 as it
                // stands after the call.
                if (!this.InstrumentSettings.SetVoltageLimits(value, this.E1))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to "
                        + this.E1.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        private CurrentObservable _I1 = new CurrentObservable(500, CurrentUnits.uA);
       
        [DisplayName("I1 Current"),
        Browsable(false),
        Description("The timed hold Current"),
        Category("EC Parameters")]
        public CurrentObservable I1
        {
            get
            {
                return this._I1;

            }
            set
            {
                // An in-range value is stored. Otherwise SetCurrentLimits is given the value and
                // the current I1, and the message reports I1 as it stands after that call.
                if (this.InstrumentSettings.CheckCurrentRange(value))
                {
                    this._I1 = value;
                }
                else
                {
                    this.InstrumentSettings.SetCurrentLimits(value, this.I1);
                    string str = value.ToString() + " is not in the current range. Automatically limited it to "
                        + this.I1.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
        }


        #endregion

        #region Protected Members
        /// <summary>
        /// Converts T1 to msec, so 2 s becomes 2000 msec. Run uses this as the total time unless
        /// burst mode replaces it with _duration.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            // Be careful when you calculate the number of steps you wait
            return new TimeObservable(this._T1.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        /// <summary>
        /// Builds one delimited batch with CEENAB(0), an empty slot, RAMPRS, the segment-0 point
        /// (RAMPPT) and the segment-0 period (RAMPDT). It sends the batch, runs RunRampInit for
        /// infinite or timed hold, and calls the base start. Only then does it issue RAMPST with
        /// its own terminator.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(RemoteCommands.CEENAB(0));
            sb.Append(RemoteCommands.DELIMITER);

            //Dont send potential range command
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.RAMPRS);
            sb.Append(RemoteCommands.DELIMITER);

            double point;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // In potentiostatic mode, the point is E1 in mV, rounded. For example, 0.5 V gives
                // 500.
                point = Utils.getRoundValue(this.E1.getValue(VoltageUnits.mV));
            }
            else
            {
                double rangeVal = this.InstrumentSettings.GetCurrentRangeValue();
                // In galvanostatic mode, the point is I1 in mA times 1000, divided by the range
                // value. For example, 500 µA gives 0.5 × 1000 = 500, which becomes 50 with a range
                // value of 10.
                point = Utils.getRoundValue(this.I1.getValue(CurrentUnits.mA) * 1000.0 / rangeVal);
            }

            // Converts T1 from µs into units of 100 µs, rounded half up. For example, 2 s is
            // 2,000,000 µs / 100 = 20000.
            int period = (int)(this._T1.getValue(TimeUnits.usec) / 100.0 + 0.5);
            sb.Append(RemoteCommands.RAMPPT + " 0 " + point.ToString());
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.RAMPDT + " 0 " + period.ToString());
            sb.Append(RemoteCommands.DELIMITER);

            SendAll(instrument, sb.ToString(), true);

            if (this._bInfiniteHold)
            {
                RunRampInit(instrument, RemoteCommands.INFHOLD);
            }
            else
            {
                RunRampInit(instrument, RemoteCommands.TIMEDHOLD);
            }

            base.SendStartExptCommand(instrument);

            sb.Clear();
            if (this._bInfiniteHold)
            {
                // Infinite hold starts with RAMPST 2, and timed hold uses RAMPST 3. This matches
                // the INFHOLD or TIMEDHOLD choice passed to RunRampInit above.
                sb.Append(RemoteCommands.RAMPST + " 2");
            }
            else
            {
                sb.Append(RemoteCommands.RAMPST + " 3");
            }

            sb.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // The base stop runs first, then RAMPEN ends the ramp.
            base.SendStopExptCommand(instrument);
            instrument.RunCommand(RemoteCommands.RAMPEN + RemoteCommands.TERMINATOR, false, 0, 3000);
        }

        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl,
            System.ComponentModel.BackgroundWorker worker)
        {
            try
            {
                ECInstrument instrument = null;

                // Uses the first ECInstrument in the list and ignores any later ones. If the list
                // has none, Run returns false.
                foreach (ILabInstrument inst in instrumentList)
                {
                    if (inst is ECInstrument)
                    {
                        instrument = inst as ECInstrument;
                        break;
                    }
                }
                if (instrument == null)
                    return false;

                ComLink activeLink = instrument.ActiveLink;
                if (activeLink == null)
                    return false;

                // Virtual links go straight to VirtualRun, skipping parameter validation and every
                // hardware command below.
                if (activeLink is ECVirtualLink)
                {
                    ECVirtualLink ecVirtualLink = activeLink as ECVirtualLink;
                    return this.VirtualRun(ecVirtualLink, instrumentList, parentCtl, worker);
                }

                string error = string.Empty;
                if (!this.CheckParametersValidity(out error))
                {
                    Utils.Message(error);
                    return false;
                }

                base.Run(instrumentList, parentCtl, worker);

                ClearData();

                // The total time is T1 unless burst mode is on, in which case _duration is used
                // instead.
                TimeObservable totalTime = GetTotalStepTime();
                if (BurstMode)
                    totalTime = this._duration;

                instrument.BurstMode = this.BurstMode;
                // The instrument gets burst mode only when both BurstMode and _bClippedTime are
                // true.
                if (!this._bClippedTime)
                    instrument.BurstMode = false;

                TimeObservable elapsedTime = this._elapsedTime.Clone() as TimeObservable;

                SendStartExptCommand(instrument);

                try
                {
                    CommonDataProcessing(instrument, elapsedTime, totalTime, worker, WaveType.eRamp);
                }
                finally
                {
                    // Stop commands are sent even if data processing throws. The exception then
                    // reaches the outer catch, which shows its message and returns false.
                    SendStopExptCommand(instrument);
                }
            }
			catch (System.Exception ex)
			{
				Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}

        /// <summary>
        /// This method calculates the virtual potential and current
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            // Only potentiostatic (mV) and galvanostatic (mA) modes create an observable. The
            // output is 0 before the settle time, equals the set point from the settle time
            // through settle plus T1 inclusive, and is 0 after that. dTime is compared in µs. For
            // example, with a 1 s settle and T1 = 2 s, dTime of 500000 gives 0, 1500000 gives the
            // set point, and 3500000 gives 0.
            StandardObservable retObservable = null;
            double setPoint = 0;
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                retObservable = new VoltageObservable();
                retObservable.Unit = VoltageUnits.mV;
                setPoint = this._E1.getValue(VoltageUnits.mV);
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                retObservable = new CurrentObservable();
                retObservable.Unit = CurrentUnits.mA;
                setPoint = this._I1.getValue(CurrentUnits.mA);
            }

            double settleTime = this._settle.getValue(TimeUnits.usec);
            double timeInterval = this._T1.getValue(TimeUnits.usec);

            double period = timeInterval;
            retObservable.Value = 0;

            if (dTime < settleTime)
            {
                retObservable.Value = 0;
            }
            else if (dTime >= settleTime && dTime <= settleTime + period)
            {
                retObservable.Value = setPoint;
            }
            else
            {
                retObservable.Value = 0;
            }

            return retObservable;
        }
        #endregion
    }

}
