/*
 * Implements a step-pulse experiment and the data containers it uses. ECStep holds two levels:
 * potentials E1/E2 in potentiostat mode or currents I1/I2 in galvanostat mode. It also holds hold
 * times T1/T2 and a step count, and serializes the times and levels. Run picks the first
 * ECInstrument, validates the currents, and then either hands off to a virtual run or sends the
 * pulse program, processes data and sends stop. CalculateVirtualForm gives the ideal level at a
 * given time. LabStateDataSet and ECStateDataSet turn stored uint values into StateObservable
 * items, and ECDataPoint holds one sample's time, signals and state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Text;
using ECUtilLib;
using BelraBex;
using PropertyGridEx;

namespace DorviDor
{
    /// <summary>
    /// Summary description for Step.
    /// </summary>
    /// 

    [Serializable]
    public class ECStep : ECBuiltinExpt, IPulse, IDataErrorInfo
    {
        //---ECStep
        [Browsable(false)]
        protected virtual int LocalSerializationVersion 
        { 
            // Reads and writes the per-class version number that the deserialization constructor
            // restores.
            get 
            {
                return this._localSerializationVersion_ECStep; 
            }
            set
            {
                this._localSerializationVersion_ECStep = value;
            }
        }
        [NonSerialized]
        private LabObservable _G1 = null;
        [NonSerialized]
        private LabObservable _G2 = null;
        #region IDataErrorInfo
        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// Property-grid validation hook: only I1 and I2 are checked, and null means no error. For
        /// any other column, or a valid current, null is returned, while an out-of-range current
        /// returns the message built by CheckParameterValidity.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string result = string.Empty;
                if (columnName == "I1")
                    if (CheckParameterValidity(I1, "I1", out result))
                        return null;
                    else
                        return result;
                else if (columnName == "I2")
                    if (CheckParameterValidity(I2, "I2", out result))
                        return null;
                    else
                        return result;
                return null;
            }
        }
        #endregion

        #region IPulse Members
        /// <summary>
        /// This step experiment reports no separate time observable for the pulse interface.
        /// </summary>
        public LabObservable GetTs()
        {
            return null;
        }
        #endregion

        #region EDP Members
        /// <summary>
        /// No edge type is defined for a step, so the unknown value is returned.
        /// </summary>
        public EdgesType GetEdgeType()
        {
            return EdgesType.eUnknown;
        }
        #endregion

        #region IPulse Members

        /// <summary>
        /// Sets both the potential and the current ADC filters to the 100 kHz setting. It does
        /// nothing when instrument settings are not yet present.
        /// </summary>
        public void DefaultPulseSettings()
        {
            if (_instrumentSettings != null)
            {
                _instrumentSettings.MiscSettings.EADCfilterType = (short)filterType.eFilter100KHz;
                _instrumentSettings.MiscSettings.IADCfilterType = (short)filterType.eFilter100KHz;
            }
        }

        #endregion

        #region Step

        /// <summary>
        /// Read back in the deserialization constructor; version 1 is the default when the stored
        /// data has no entry.
        /// </summary>
        private int _localSerializationVersion_ECStep = 1;

        /// <summary>
        /// Defaults are T1 = 2 s and T2 = 3 s, so one cycle lasts 5 s.
        /// </summary>
        [NonSerialized]
        private TimeObservable _T1 = new TimeObservable(2.0, TimeUnits.sec);
        [NonSerialized]
        private TimeObservable _T2 = new TimeObservable(3.0, TimeUnits.sec);

        /// <summary>
        /// Defaults are E1 = 0.5 V and E2 = 1.0 V for potentiostat mode, and I1 = I2 = 0.1 A for
        /// galvanostat mode.
        /// </summary>
        [NonSerialized]
        private VoltageObservable _E1 = new VoltageObservable(0.5, VoltageUnits.V);
        [NonSerialized]
        private CurrentObservable _I1 = new CurrentObservable(0.1, CurrentUnits.A);
        [NonSerialized]
        private VoltageObservable _E2 = new VoltageObservable(1.0, VoltageUnits.V);
        [NonSerialized]
        private CurrentObservable _I2 = new CurrentObservable(0.1, CurrentUnits.A);

        /// <summary>
        /// The step count is not written by GetObjectData. Field initializers run before any
        /// constructor body, so a deserialized instance starts again at one step.
        /// </summary>
        [NonSerialized]
        private uint _nsteps = 1;



        /// <summary>
        /// Sets the title and runs CommonInit before applying the filter defaults. That order lets
        /// CommonInit register observables and apply the feedback mode first.
        /// </summary>
        public ECStep() 		
        {	
            _title  = "Step Pulse Experiment";
            CommonInit();

            DefaultPulseSettings();
        }
        /// <summary>
        /// Restores the fields written by GetObjectData under the same keys, then reruns CommonInit
        /// so the observables and property visibility are rebuilt.
        /// </summary>
        protected ECStep(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            try
            {
                // GetInt32 throws when the key is absent; the catch turns that case into version
                // 1.
                this._localSerializationVersion_ECStep = info.GetInt32("localSerializationVersion_ECStep");
            } 
            catch (Exception)
            {
                this._localSerializationVersion_ECStep = 1;
            }
            // The key names here must match the names used in GetObjectData, or GetValue fails for
            // a stored object.
            this._T1 = (TimeObservable) info.GetValue("T1", typeof(TimeObservable));
            this._T2 = (TimeObservable) info.GetValue("T2", typeof(TimeObservable));

            this._E1 = (VoltageObservable) info.GetValue("E1", typeof(VoltageObservable));
            this._E2 = (VoltageObservable) info.GetValue("E2", typeof(VoltageObservable));
            this._I1 = (CurrentObservable) info.GetValue("I1", typeof(CurrentObservable));
            this._I2 = (CurrentObservable) info.GetValue("I2", typeof(CurrentObservable));
            CommonInit();
        }

        /// <summary>
        /// Writes the base data first, then the six times and levels; the step count and the
        /// version number are not added.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData (info, context);
            info.AddValue("T1", this._T1);
            info.AddValue("T2", this._T2);
            info.AddValue("E1", this._E1);
            info.AddValue("E2", this._E2);
            info.AddValue("I1", this._I1);
            info.AddValue("I2", this._I2);
        }
        /// <summary>
        /// Settle time is hidden from the property grid here, but it still counts in
        /// GetTotalStepTime and CalculateVirtualForm.
        /// </summary>
        [ReadOnly(true)]
        [DisplayName("T2(Settle Time)")]
        [Category("EC Parameters")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The cell settle time during which the cell is rest at the rest potential (Potentiostatic) or offset current (Galvanostatic).")]
        public override TimeObservable SettleTime { get { return _settle; } set { _settle = value; } }

        /// <summary>
        /// Only I1 and I2 are known names; each is checked against the instrument's current range.
        /// Any other name falls through to false with an empty message.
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
                else
                    return true;
            }
            else if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                else
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Potentials are not checked here. In galvanostat mode both currents are tested and each
        /// failure message is appended with a newline, so two failures give two lines. Any other
        /// mode returns true.
        /// </summary>
        public override bool CheckParametersValidity(out string param)
        {
            bool ret = true;
            param = string.Empty;
            string str = string.Empty;
            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
                return true;
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out str))
                {
                    ret = false;
                    param = param + str + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out str))
                {
                    ret = false;
                    param = param + str + "\n";
                }
            }
            return ret;

        }
        protected override void CommonInit()
        {
            base.CommonInit();

            CalculatedFormObservableInfo info = new CalculatedFormObservableInfo(ObservableState.Idle, ObservableTag.CALC_E, ObservableType.eVoltage, VoltageUnits.V, typeof(double), AxisType.kAxisType_Linear, ObservableInfoType.eParameter, "Calculated Potential", true, true);
            this.RegisterObservable(info);

            CalculatedFormObservableInfo info2 = new CalculatedFormObservableInfo(ObservableState.Idle, ObservableTag.CALC_I, ObservableType.eCurrent, CurrentUnits.A, typeof(double), AxisType.kAxisType_Linear, ObservableInfoType.eParameter, "Calculated Current", true, true);
            this.RegisterObservable(info2);


            this._shortName = "step";
            // This reads _instrumentSettings without a null check, so settings must already exist
            // when CommonInit runs.
            this.UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);

        }
        public override string ToString()
        {
            return "Step Potential";
        }

        [Category("General")]
        [Description("The title of the current experiment.")]
        public override string Title
        {
            set
            {
                _title = value;
                this.UpdateParentControl(this);
            }
            get
            {
                return _title;
            }
        }
        /// <summary>
        /// In galvanostat mode I1 and I2 become browsable and E1 and E2 are hidden; potentiostat
        /// mode reverses this. Any other mode hides all four. Afterwards the base class updates and
        /// the parameters are recomputed.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
            
            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();
        }
        [Description("The number of steps to perform.")]
        [Category("EC Parameters")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        public uint Steps 
        {
            // Zero is ignored and keeps the previous count, so the count is always at least one.
            // Each accepted value triggers UpdateParameters.
            set
            { 
                if (value > 0)
                {
                    _nsteps = value;
                    this.UpdateParameters();
                }
            }
            get
            {
                return _nsteps;
            }
        }
        [Category("EC Parameters")]
        [DisplayName("T1 Interval")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("T1 interval")]
        public TimeObservable T1 
        { 
            get {return  _T1;}
            // Each new interval triggers UpdateParameters so dependent values follow the change.
            set 
            {
                _T1 = value;  
                this.UpdateParameters();
            }
        }
        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        [DisplayName("T2 Interval")]
        [Description("T2 interval")]
        public TimeObservable T2 	
        { 
            get {return _T2;}
            set 
            {
                _T2 = value;
                this.UpdateParameters();
            }
        }

        [DisplayName("E1 Potential")]
        [Browsable(true)]
        [Description("E1 Potential")]
        [Category("EC Parameters")]
        public VoltageObservable E1
        {
            get { return _E1; }

            // The setter does not assign _E1 itself; it hands the new value and the current E1 to
            // SetVoltageLimits. A false result shows a message built from the value asked for and
            // E1 as it reads afterwards.
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, this.E1))
                    ECUtilLib.Utils.Message(value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString());
            }
        }
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("E2 Potential")]
        [Category("EC Parameters")]
        [Description("E2 Potential")]
        [Browsable(true)]
        public VoltageObservable E2	
        { 
            get {return _E2;}
            set 
            {
                if (!InstrumentSettings.SetVoltageLimits(value, this.E2))
                    ECUtilLib.Utils.Message(value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString());
            }
        }
        [Description("I1 Current")]
        [DisplayName("I1 Current")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        public CurrentObservable	 I1	
        { 
            get {return _I1;}
            // An out-of-range current is rejected with a message and the previous I1 is kept. Only
            // accepted values call UpdateParameters.
            set 
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(str);
                }
            }
        }
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(false)]
        [DisplayName("I2 Current")]
        [Description("I2 Current")]
        [Category("EC Parameters")]
        public CurrentObservable 	I2	
        { 
            get {return _I2;}
            set 
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I2 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    ECUtilLib.Utils.Message(str);
                }
            }
        }
        #region ILabExperiment Members
        /// <summary>
        /// Sums T1 and T2 in milliseconds, multiplies by the step count and adds the settle time.
        /// With the 2 s and 3 s defaults, three steps and a 1 s settle, the total is 5000 × 3 +
        /// 1000 = 16000 ms.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double stepTime = _T1.getValue(TimeUnits.msec) + _T2.getValue(TimeUnits.msec);
                
            return new TimeObservable(stepTime * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }
        

        

        #endregion

        /// <summary>
        /// Builds one delimited batch that disables the buffer and resets the pulse program, then
        /// sets two points, their increments and hold times. Only after that batch is sent are
        /// RunPulseInit and the base start run, and PSTART is issued last as a separate command.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            StringBuilder commands = new StringBuilder();

            //Clear the buffer
            commands.Append("CEENAB 0");
            commands.Append(RemoteCommands.DELIMITER);

            //Setup Pulse Program
            commands.Append("PLSTOP");
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append("PLINIT");
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append("PSTEPS 0");
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append("PPOINT 1");
            commands.Append(RemoteCommands.DELIMITER);

            // The two point values are whole numbers. Potentials go in as millivolts truncated by
            // the int cast, so 0.5 V becomes 500.
            int point0 = 0, point1 = 0;
            if (this.InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                point0 = (int)E1.getValue(VoltageUnits.mV);
                point1 = (int)E2.getValue(VoltageUnits.mV);
            }
            else
            {

                // In galvanostat mode a current is turned into milliamps, multiplied by 1000,
                // divided by the range value and rounded by getRoundValue. With 0.1 A and a range
                // value of 1000, this gives 100000 / 1000 = 100.
                double gain = InstrumentSettings.GetCurrentRangeValue();
                point0 = ECUtilLib.Utils.getRoundValue((I1.getValue(CurrentUnits.mA) * 1000.0) / gain);
                point1 = ECUtilLib.Utils.getRoundValue((I2.getValue(CurrentUnits.mA) * 1000.0) / gain);
            }
            // step limit
            commands.Append(RemoteCommands.PLIMIT(1));
            commands.Append(RemoteCommands.DELIMITER);
            // step data
            commands.Append(RemoteCommands.PDATAP(0, point0));
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append(RemoteCommands.PDATAP(1, point1));
            // increment
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append("PINCRM 0 1 1");
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append("PINCRM 1 1 1");
            commands.Append(RemoteCommands.DELIMITER);
            // hold times
            commands.Append(RemoteCommands.PHOLDT(0, (uint)(_T1.getValue(TimeUnits.usec) / 4)));
            commands.Append(RemoteCommands.DELIMITER);
            commands.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4)));
            commands.Append(RemoteCommands.DELIMITER);
            //hold values
            commands.Append(RemoteCommands.DELIMITER);

            commands.Append("PLENDM 1");
            commands.Append(RemoteCommands.TERMINATOR);

            // The whole program is sent in one call before pulse initialisation, so the instrument
            // has the points and hold times when RunPulseInit runs.
            this.SendAll(instrument, commands.ToString(), true);
            this.RunPulseInit(instrument);


            base.SendStartExptCommand(instrument);

            // The builder is reused for the final start command, which is sent on its own with a
            // 3000 timeout after the base class has started the experiment.
            commands.Clear();
            commands.Append(RemoteCommands.PSTART + " 0");
            commands.Append(RemoteCommands.TERMINATOR);

            instrument.RunCommand(commands.ToString(), false, 0, 3000);

        }
        /// <summary>
        /// The base stop runs first, then the pulse program is halted with PLSTOP.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            base.SendStopExptCommand(instrument);
            instrument.RunCommand(RemoteCommands.PLSTOP +RemoteCommands.TERMINATOR, false, 0, 3000);
        }

        /// <summary>
        /// Returns false when validation fails, when no ECInstrument or active link is found, or
        /// when any exception is caught; every exception is also shown as an error message.
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
        {

            try
            {
                ECInstrument instrument = null;
                // Only the first ECInstrument in the list is used, and any later ones are ignored.
                foreach (ILabInstrument labInst in instrumentList)
                {
                    if (labInst is ECInstrument)
                    {
                        instrument = (ECInstrument)labInst;
                        break;
                    }
                }

                string str = string.Empty;
                // Parameters are validated before the instrument check, so the user sees a range
                // message even when no instrument is connected.
                if (!this.CheckParametersValidity(out str))
                {
                    ECUtilLib.Utils.Message(str);
                    return false;
                }
                if (instrument == null)
                    return false;

                ComLink link = instrument.ActiveLink;
               
                if (link == null)
                    return false;
                // A virtual link takes a separate path through VirtualRun and returns its result
                // directly, so no start or stop commands are sent.
                if (link is ECVirtualLink)
                {
                    ECVirtualLink vlink = (ECVirtualLink)link;
                    return VirtualRun(vlink, instrumentList, parentCtl, worker);
                }

                // The base run and ClearData come before the timing is computed and the commands
                // are sent, so new data does not mix with the old.
                base.Run(instrumentList, parentCtl, worker);
                this.ClearData();

                TimeObservable totalTime = this.GetTotalStepTime();
                TimeObservable st = ((TimeObservable)this._elapsedTime).Clone() as TimeObservable;
                // In burst mode the configured duration replaces the computed step time as the
                // total.
                if (this.BurstMode)
                    totalTime = _duration;

                instrument.BurstMode = this.BurstMode;
                // The instrument's burst flag copies the experiment's flag, but is forced off when
                // the time is not clipped.
                if (!_bClippedTime)
                    instrument.BurstMode = false;

                SendStartExptCommand(instrument);

                try
                {
                    this.CommonDataProcessing(instrument, st, totalTime, worker, WaveType.ePulse);
                }
                finally
                {
                    // The stop command is sent even if data processing throws; the exception then
                    // goes to the catch and reports false.
                    SendStopExptCommand(instrument);
                }

            }
            catch (Exception ex)
            {
                ECUtilLib.Utils.Message(ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        protected bool PostProcessing(System.ComponentModel.BackgroundWorker worker)
        {

            return true;
        }
        /// <summary>
        /// Returns the ideal level at time dTime, which is compared against microsecond values.
        /// When the mode is neither potentiostat nor galvanostat, a plain observable with value 0
        /// comes back.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable ob = new StandardObservable();
            // All times are taken in microseconds so they can be compared directly with dTime.
            double settleTime = _settle.getValue(TimeUnits.usec);
            double T1 = _T1.getValue(TimeUnits.usec);
            double T2 = _T2.getValue(TimeUnits.usec);
            double val1 = 0.0;
            double val2 = 0.0;
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                ob = new VoltageObservable();
                ob.Unit = VoltageUnits.mV;
                val1 = E1.getValue(VoltageUnits.mV);
                val2 = E2.getValue(VoltageUnits.mV);
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                ob = new CurrentObservable();
                ob.Unit = CurrentUnits.mA;
                val1 = I1.getValue(CurrentUnits.mA);
                val2 = I2.getValue(CurrentUnits.mA);
            }

            double oneCycleLength = T1 + T2;

            ob.Value = 0.0;
            // The cycle index counts whole T1+T2 cycles after the settle time. With a zero settle,
            // T1 = 2e6 and T2 = 3e6, a dTime of 3e6 gives index 0.
            int nIndex = (int)((dTime - settleTime) / oneCycleLength);

            // Before the settle time ends, the value is 0. Within a cycle, times up to the end of
            // T1 give level 1 and the rest of the cycle gives level 2. From index _nsteps onward
            // the value stays 0, so dTime 3e6 in the example above yields level 2.
            if (dTime < settleTime)
                ob.Value = 0;
            else if (nIndex < _nsteps && dTime >= (settleTime + nIndex * oneCycleLength) && dTime <= (settleTime + nIndex * oneCycleLength + T1))
            {
                ob.Value = val1;
                
            }
            else if (nIndex < _nsteps && dTime > (settleTime + nIndex * oneCycleLength + T1) && dTime <= (settleTime + (nIndex + 1) * oneCycleLength))
            {
                ob.Value = val2;
                
            }

            return ob;
        }
        #endregion
    }
    #region LabStateDataSet
    
    /// <summary>
    /// Keeps a list of uint state words together with a map from tag names to bit positions and
    /// widths. The items it hands out are StateObservable objects.
    /// </summary>
    [Serializable]
    public class LabStateDataSet : LabGenericDataSet<uint>
    {
        /// <summary>
        /// Holds the starting bit and the bit count for one named field inside a state word.
        /// </summary>
        private struct bitInfo
        {
            public ushort bit;
            public ushort bitNumber;
        }

        // map of strings to (bit, bitNumber)s
        Dictionary<string, bitInfo> maskMap = new Dictionary<string, bitInfo>();

        public LabStateDataSet(string tag, LabUnits units, ObservableType type) : base(tag, units, type) { }
        protected LabStateDataSet(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #region Serialization
        /// <summary>
        /// Only the base data is written here; the bit map adds nothing of its own.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
        #endregion

        #region LabDataSet overrides

        /// <summary>
        /// Sets numberOfBit consecutive bits from bitIndex upward. MakeMask(2, 3) sets bits 2, 3
        /// and 4, giving 0x1C (28), and a count of zero gives 0.
        /// </summary>
        public static uint MakeMask(int bitIndex, int numberOfBit)
        {
            uint val = 0x1;
            uint mask = 0x0;
            // C# takes uint shift counts modulo 32, so bit positions at 32 or above wrap around to
            // low bits.
            for (int mm = bitIndex; mm < bitIndex + numberOfBit; mm++)
                mask |= (val << mm);
            return mask;
        }
        /// <summary>
        /// Copies the data into an array first, then builds one new observable per stored value,
        /// using this set's tag, units and type.
        /// </summary>
        public override List<LabObservable> MakeObservableList()
        {
            uint[] vals = this.data.ToArray();
            List<LabObservable> obs = new List<LabObservable>();
            for (int i = 0; i < this.data.Count; i++)
            {
                // make an Observable based on our internal data and the given tag
                // have to make a de-referencing copy.  Otherwise, cache will always have the same pointer
                LabObservable newOb = this.MakeObservable(this._tag, this._units, this._obType, vals[i]);
                obs.Add(newOb); // have to put one onto the heap
            }
            return obs;
        }
        public override LabObservable getObservable(int index)
        {
            return MakeObservable(_tag, _units, _obType, data[index]);
        }

        /// <summary>
        /// Returns null unless the value is a boxed uint and the units are NumericalUnits.
        /// Otherwise it wraps the value in a StateObservable and gives it the tag and units.
        /// </summary>
        public override LabObservable MakeObservable(string tag, LabUnits units, System.Type obType, object value)
        {
            if (!(value is uint))
                return null;

            LabObservable retObs = null;
            if (units is NumericalUnits)
            {
                retObs = new StateObservable((uint)value);
                retObs.Unit = units;
                retObs.Tag = tag;
            }
            return retObs;
        }

        /// <summary>
        /// A tag that is already present is ignored, so the first bit and width stored for a tag
        /// stay in effect.
        /// </summary>
        public void AddBitState(string tag, ushort bit, ushort bitNumber)
        {
            if (maskMap.ContainsKey(tag))
                return;
            bitInfo info;
            info.bit = bit;
            info.bitNumber = bitNumber;
            maskMap.Add(tag, info);
        }
        /// <summary>
        /// Returns false when the tag was not in the map.
        /// </summary>
        public bool RemoveBitState(string tag)
        {
           return maskMap.Remove(tag);
        }
        public void ClearBitStates()
        {
           maskMap.Clear();
        }
        /// <summary>
        /// Converts the observable to this set's units, casts the result to uint and appends it;
        /// the param argument is not used.
        /// </summary>
        public override void StoreObservable(LabObservable ob, object param = null)
        {
            uint value = (uint)ob.getValue(this.Units);
            this.AddDataPoint(value);
        }
        #endregion
    }
    #endregion

    #region ECStateDataSet
    /// <summary>
    /// This has becomes LabStateDataSet is more general for all NORRELIX Instruments
    /// In the long run, this data set should be obsoleted.
    /// </summary>
    [Serializable]
    public class ECStateDataSet : LabDataSet
    {
        #region LabDataSet overrides

        /// <summary>
        /// Unlike LabStateDataSet there is no type check: value must be a boxed uint, or the
        /// unboxing cast throws. Units that are not NumericalUnits give null.
        /// </summary>
        public override LabObservable MakeObservable(string tag, LabUnits units, System.Type obType, object value)
        {
            LabObservable retObs = null;
            if (units is NumericalUnits)
            {
                retObs = new StateObservable((uint)value);
                retObs.Unit = units;
                retObs.Tag = tag;
            }
            return retObs;
        }
        
        #endregion
    }
    #endregion

    #region ECDataPoint
    /// <summary>
    /// Holds the values of one sample: time, current, voltage, auxiliary channels, RTD and a state
    /// observable. The typed getters in this class return null except for time, so callers must
    /// handle null.
    /// </summary>
    [Serializable]
    public class ECDataPoint : LabDataPoint
    {
        #region Variables
        private double _time;
        private double _current;
        private double _voltage;
        private double _saux;
        private double _aux1;
        private double _aux2;
        private double _aux3;
        private double _rtd;
        private StateObservable _state;
        #endregion ; 

        #region Public Properties
        public override double Time
        {
            get { return _time; }
            set { _time = value; }
        }
        public double Current
        {
            get { return _current; }
            set { _current = value; }
        }
        public double Voltage
        {
            get { return _voltage; }
            set { _voltage = value; }
        }
        public double SAux
        {
            get { return _saux; }
            set { _saux = value; }
        }
        public double Aux1
        {
            get { return _aux1; }
            set { _aux1 = value; }
        }
        public double Aux2
        {
            get { return _aux2; }
            set { _aux2 = value; }
        }
        public double Aux3
        {
            get { return _aux3; }
            set { _aux3 = value; }
        }
        public double RTD
        {
            get { return _rtd; }
            set { _rtd = value; }
        }
        public StateObservable State
        {
            get { return _state; }
            set { _state = value; }
        }
        #endregion

        #region IClonable Members

        /// <summary>
        /// Copies every numeric field and clones the state. _state must be non-null, otherwise the
        /// Clone call throws.
        /// </summary>
        public object Clone()
        {
            ECDataPoint p = new ECDataPoint();
            p._aux1 = this._aux1;
            p._aux2 = this._aux2;
            p._aux3 = this._aux3;
            p._current = this._current;
            p._rtd = this._rtd;
            p._saux = this._saux;
            p._state = (StateObservable)this._state.Clone();
            p._time = this._time;
            p._voltage = this._voltage;
            
            return p;
        }

        #endregion

        public virtual ECDataType getECType()
        {
            return ECDataType.TIME_CURRENT_VOLTAGE_RTD_STATE;
        }
        public virtual List<ObservableType> getObservableTypeList()
        {
            return null;
        }
        /// <summary>
        /// Maps current, temperature, time and voltage to their getters; RTD has no case here, and
        /// any other type returns null.
        /// </summary>
        public LabObservable getObservable(ObservableType type)
        {
            switch(type)
            {
                case ObservableType.eCurrent:
                    return getCurrent();
                case ObservableType.eTemperature:
                    return getTemperature();
                case ObservableType.eTime:
                    return getTime();
                case ObservableType.eVoltage:
                    return getVoltage();
                default:
                    return null;

            }
        }

        /// <summary>
        /// Wraps the stored time as milliseconds.
        /// </summary>
        public virtual LabObservable getTime()
        {
            return new TimeObservable(this.Time, TimeUnits.msec);
        }
        /// <summary>
        /// Current, voltage, RTD and temperature return null at this level; getObservable passes
        /// that null through.
        /// </summary>
        public virtual LabObservable getCurrent()
        {
            return null;
        }
        public virtual LabObservable getVoltage()
        {
            return null;
        }
        public virtual LabObservable getRTD()
        {
            return null;
        }
        public virtual LabObservable getTemperature()
        {
            return null;
        }
        /// <summary>
        /// Both flag getters read from State, so State must be set before either is called.
        /// </summary>
        public bool GetEdgeMarker()
        {
            return this.State.GetEdgeMarker();

        }
        public bool GetPulseGeneratorStatus()
        {
            return this.State.GetPulseGeneratorStatus();
        }

    }

    #endregion
}
