using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

using BelraBex;
using ECUtilLib;

namespace DorviDor
{
    /// <summary>
    /// Saved through the SerializationInfo constructor and GetObjectData, which must use the same
    /// key names. OnDeserialization then reattaches the nested settings objects to this instance.
    /// </summary>
    [Serializable]
    public class ECSweepSine : ECAtomicStep, IDeserializationCallback, ICloneable
    {
        /// <summary>
        /// Minimum FPGA version that Run accepts. CheckFPGACompatability compares it with the
        /// instrument's FpgaVersion, and an older instrument ends the run before any command is
        /// sent.
        /// </summary>
        protected static int SupportedFPGAVersion = 21;

        /// <summary>
        /// Integration cycles per frequency. PrepareFrequency turns this into the scan time as
        /// cycles × 1e6 / Hz microseconds, and GetTotalStepTime multiplies it by each point's
        /// sampling rate.
        /// </summary>
        private int _nCycles = 18;

        /// <summary>
        /// Voltage amplitude, used only in potentiostat mode. I0 and IOffset are the galvanostat
        /// counterparts, and UpdateFeedbackMode shows one pair and hides the other.
        /// </summary>
        private VoltageObservable _E0 = new VoltageObservable(50.0, VoltageUnits.mV);
        private CurrentObservable _I0 = new CurrentObservable(50.0, CurrentUnits.nA);

        private VoltageObservable _VOffset = new VoltageObservable(0.0, VoltageUnits.mV);
        private CurrentObservable _IOffset = new CurrentObservable(0.0, CurrentUnits.uA);
        /// <summary>
        /// Periods of the current frequency to wait before collecting samples. RunFrequency raises
        /// a span shorter than _settleFrequencyTime to that floor.
        /// </summary>
        private int _nSettleCycles = 16;
        private TimeObservable _settleFrequencyTime = new TimeObservable(320.0, TimeUnits.msec);
        private FrequencyObservable _frequencyStart = new FrequencyObservable(10, FrequencyUnits.kHz);
        private FrequencyObservable _frequencyStop = new FrequencyObservable(100, FrequencyUnits.kHz);
        /// <summary>
        /// Clamped to 2..2047 by PointNumber. At least two points keep the PointNumber - 1 divisor
        /// in UpdateFreqTable non-zero.
        /// </summary>
        private int _pointNumber = 50;
        /// <summary>
        /// Passes measured and averaged per frequency in RunFrequency. AverageNumber keeps it at 1
        /// or more.
        /// </summary>
        private int _averageNumber = 1;
        private FrequencyType _freqType = FrequencyType.Logarithmic;

        /// <summary>
        /// Sweep frequencies in Hz, in sweep order. UpdateFreqTable rebuilds it, GetTotalStepTime
        /// sums over it and Run measures each entry, so it has to be current before either of the
        /// last two runs.
        /// </summary>
        List<double> freqTable = new List<double>();
        /// <summary>
        /// When true, RunFrequency skips the calibration correction whatever bApplyCalibration
        /// holds.
        /// </summary>
        private bool _notToCal = false;
        private bool _logRawData = false;
        /// <summary>
        /// Set at the start of Run: false when this object is an ECSweepSineCalibration, true
        /// otherwise. It is checked only when _notToCal is false.
        /// </summary>
        protected bool bApplyCalibration;
        /// <summary>
        /// Receives raw time, voltage and current samples, one file name per frequency.
        /// PrepareRawLogging copies its format settings from DataLogger.
        /// </summary>
        CDataLogger RawDataLogger = new CDataLogger();
        private CFrequencyRangeSettings _frequencyRangeSettings;
        /// <summary>
        /// When true, PrepareFrequency rounds the cycle count to a power of three and replaces the
        /// requested frequency with one picked by GetMagicFrequency.
        /// </summary>
        bool _useMagicFrequencies = false;

        [DisplayName("Acquire settle data")]
        [System.ComponentModel.Browsable(false)]
        [Description("Display plot data during the settle time")]
        [Category("Acquisition Parameters")]
        public override bool bAcquireSettleTimeData
        {
            // Settle-time data is never acquired for this step. The getter is fixed at false and
            // the setter discards what it is given.
            get { return false; }
            set { }
        }
        [Category("Debug")]
        [DisplayName("Not to Apply Cal")]
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Browsable(false)]
        [Description("control the application of cal")]
        public virtual bool NotToCal
        {
            get
            {
                return this._notToCal;
            }
            set
            {
                this._notToCal = value;
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Category("General")]
        [Description("log raw data ")]
        public bool LogRawData
        {
            get { return this._logRawData; }
            set { this._logRawData = value; }
        }

      
		/// <summary>
		/// Order matters here: _frequencyRangeSettings must exist before SettleTime's setter and
		/// UpdateParameters run, because GetTotalStepTime asks it for each point's sampling rate.
		/// The final UpdateParameters rebuilds the table again and sets _duration.
		/// </summary>
		public ECSweepSine()
			: base(true)
		{
            _instrumentSettings = new ECInstrumentSettings(this);
            _instrumentSettings.MiscSettings.IADCfilterType = (int)CMiscSettings.ADCfilterType.filterOff;
            _instrumentSettings.MiscSettings.EADCfilterType = (int)CMiscSettings.ADCfilterType.filterOff;
            _instrumentSettings.ControlLoopSettings.controlLoopBandwidth = (int)ControlLoopSettings.ControlBandwidth.verySlow;
            _instrumentSettings.BLocal = true;
            _frequencyRangeSettings = new CFrequencyRangeSettings(this);

            _title = "EIS experiment";

            SettleTime = new TimeObservable(320.0, TimeUnits.msec);
            CommonInit();

            UpdateFreqTable();
            UpdateParameters();
        }

        /// <summary>
        /// Makes the raw files use the same directory, delimiter, precision and format as the main
        /// data log. SendStartExperiment calls it only when LogRawData is on.
        /// </summary>
        private void PrepareRawLogging()
        {
            RawDataLogger.LogDir = DataLogger.LogDir;
            RawDataLogger.Delimiter = DataLogger.Delimiter;
            RawDataLogger.LogPrecision = DataLogger.LogPrecision;
            RawDataLogger.FormatType = DataLogger.FormatType;
        }

        /// <summary>
        /// Reads the keys written by GetObjectData. A missing key in the outer block throws
        /// SerializationException. The message box then shows it, fields read before that key keep
        /// the loaded values and later ones keep their initializers, and the table and duration are
        /// not rebuilt.
        /// </summary>
        protected ECSweepSine(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            try
            {

                _frequencyStart = (FrequencyObservable)info.GetValue("frequencyStart", typeof(FrequencyObservable));
                _frequencyStop = (FrequencyObservable)info.GetValue("frequencyStop", typeof(FrequencyObservable));
                _E0 = (VoltageObservable)info.GetValue("E0", typeof(VoltageObservable));
                _VOffset = (VoltageObservable)info.GetValue("Offset", typeof(VoltageObservable));

                _freqType = (FrequencyType)info.GetValue("frequencyType", typeof(FrequencyType));
                _pointNumber = (int)info.GetValue("pointNumber", typeof(int));
                // _average and _settle are base-class fields. They are saved under "average" and
                // "integrationTime", and _settle backs SettleTime.
                _average = (int)info.GetValue("average", typeof(int));
                _nCycles = (int)info.GetValue("cycles", typeof(int));
                _settle = (TimeObservable)info.GetValue("integrationTime", typeof(TimeObservable));

                _settleFrequencyTime = (TimeObservable)info.GetValue("settleFrequencyTime", typeof(TimeObservable));
                _nSettleCycles = (int)info.GetValue("settleTimeCycles", typeof(int));

                _useMagicFrequencies = (bool)info.GetValue("UseMagicFrequency", typeof(bool));

                // Both nested settings objects come back without a valid link to this experiment.
                // OnDeserialization sets that link once the whole object graph is complete.
                _instrumentSettings = (ECInstrumentSettings)info.GetValue("InstrumentSettings1", typeof(ECInstrumentSettings));

                _frequencyRangeSettings = (CFrequencyRangeSettings)info.GetValue("FrequencyRangeSettings", typeof(CFrequencyRangeSettings));

                // Files saved before these three were kept leave them at their defaults.
                try
                {
                    _I0 = (CurrentObservable)info.GetValue("I0", typeof(CurrentObservable));
                    _IOffset = (CurrentObservable)info.GetValue("IOffset", typeof(CurrentObservable));
                    _averageNumber = (int)info.GetValue("averageNumber", typeof(int));
                }
                catch (SerializationException)
                {
                }

                // The table is not serialized, so it is rebuilt from the restored start, stop,
                // point count and spacing before the duration is recomputed.
                UpdateFreqTable();
                UpdateParameters();
            }
            catch (SerializationException e)
            {
                MessageBox.Show(e.Message, "info");
            }
        }

        /// <summary>
        /// Every key written here must match a key the serialization constructor reads. Renaming
        /// one breaks loading of saved experiments, and a key missing from a saved file sends the
        /// constructor to its fallback.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("frequencyStart", _frequencyStart);
            info.AddValue("frequencyStop", _frequencyStop);
            info.AddValue("E0", _E0);
            info.AddValue("Offset", _VOffset);

            info.AddValue("frequencyType", _freqType);
            info.AddValue("pointNumber", _pointNumber);
            info.AddValue("average", _average);
            info.AddValue("cycles", _nCycles);
            info.AddValue("integrationTime", _settle);

            info.AddValue("settleFrequencyTime", _settleFrequencyTime);
            info.AddValue("settleTimeCycles", _nSettleCycles);

            info.AddValue("UseMagicFrequency", _useMagicFrequencies);

            info.AddValue("InstrumentSettings1", _instrumentSettings);

            info.AddValue("FrequencyRangeSettings", _frequencyRangeSettings);
            info.AddValue("I0", _I0);
            info.AddValue("IOffset", _IOffset);
            info.AddValue("averageNumber", _averageNumber);
        }

        #region IDeserializationCallback Members

        /// <summary>
        /// Runs after the whole graph is deserialized. It makes the instrument settings local
        /// again, points them back at this experiment and reinitializes them, and re-parents the
        /// frequency range settings. The null checks cover a constructor that stopped early.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(Object sender)
        {
            if (_instrumentSettings != null)
            {
                _instrumentSettings.BLocal = true;
                _instrumentSettings.Experiment = this;
                _instrumentSettings.Init();
            }
            if (_frequencyRangeSettings != null)
            {
                _frequencyRangeSettings.SetParent(this);
            }
        }
        #endregion

        /// <summary>
        /// Returns the fixed type name, not Title.
        /// </summary>
        public override string ToString()
        {
            return "ECSweepSine";
        }

        /// <summary>
        /// Hidden from the grid. Run and RunFrequency set this per frequency, in microseconds, from
        /// FrequencyRangeSettings.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public override TimeObservable SamplingRate
        {
            get
            {
                return _samplingRate;
            }
            set
            {
                _samplingRate = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public override TimeObservable BinningRate
        {
            get
            {
                return _binningRate;
            }
            set
            {
                _binningRate = value;
            }
        }


        [Category("General")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Electrochemical Impedance Spectroscopy (EIS)")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // Pushes the new title to the parent control so displayed names refresh.
                UpdateParentControl(this);
            }
        }

        [Category("Parameters")]
        [DisplayName("Frequency Range Settings")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Frequency Range Setting")]

        public CFrequencyRangeSettings FrequencyRangeSettings
        {
            get { return _frequencyRangeSettings; }
            set { _frequencyRangeSettings = value; }
        }

        /// <summary>
        /// Estimates the step length by summing, for each table frequency, its sampling rate times
        /// _nCycles. For rates 4 and 8, a product above the matching burst constant adds instead
        /// the largest multiple of the rate not above that constant. The total is divided by 1000
        /// and tagged msec. For example, if all 50 default points reported a rate of 16, the sum
        /// would be 50 × 16 × 18 = 14400, giving 14.4 msec.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            int totalMSec = 0;

            for (int i = 0; i < freqTable.Count; i++)
            {
                int samplingRate = FrequencyRangeSettings.GetSamplingRateForFrequency(freqTable[i]);
                if (samplingRate == 4 && (samplingRate * _nCycles > BURSTMODE_DURATION_4))
                {
                    int repeat = BURSTMODE_DURATION_4 / samplingRate;
                    totalMSec += samplingRate * repeat;
                }
                else if (samplingRate == 8 && (samplingRate * _nCycles > BURSTMODE_DURATION_8))
                {
                    int repeat = BURSTMODE_DURATION_8 / samplingRate;
                    totalMSec += samplingRate * repeat;
                }
                else
                {
                    totalMSec += samplingRate * _nCycles;
                }
            }

            return new TimeObservable((double)totalMSec / 1000.0, TimeUnits.msec);
        }

        /// <summary>
        /// Registers the six raw observables Run stores for each point: frequency on x, |Z|, Z real
        /// and Z imaginary on y, phase on y2 and elapsed time on z. The tags match the observables
        /// built in Run's loop.
        /// </summary>
        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);

            base.RegisterObservable(new ECObservableInfo(ObservableState.Initial, ObservableTag.F, ObservableType.spectroFrequency,
                FrequencyUnits.Hz, typeof(double), AxisType.x, ObservableInfoType.RawObservable, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Initial, ObservableTag.Z, ObservableType.resistanceZ,
                ResistanceUnits.Ohm, typeof(double), AxisType.y, ObservableInfoType.RawObservable, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Initial, ObservableTag.ZR, ObservableType.resistanceZ,
                ResistanceUnits.Ohm, typeof(double), AxisType.y, ObservableInfoType.RawObservable, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Initial, ObservableTag.ZI, ObservableType.resistanceZ,
                ResistanceUnits.Ohm, typeof(double), AxisType.y, ObservableInfoType.RawObservable, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Initial, ObservableTag.PHASE, ObservableType.phaseAngle,
                AngleUnits.Degrees, typeof(double), AxisType.y2, ObservableInfoType.RawObservable, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Initial, ObservableTag.T, ObservableType.generalTime,
                TimeUnits.usec, typeof(double), AxisType.z, ObservableInfoType.RawObservable, "", true, true));
        }

        [Description("Number of integration cycles for each frequency")]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Integration Cycles")]
        public int NCycles
        {
            get
            {
                return _nCycles;
            }
            // When Utils.getPowerOfTwo reports power > 0, the value becomes whichever of 2^result
            // and 2^(result+1) is nearer, and a tie keeps the lower. For example, value 20 with
            // result 4 gives 32 - 20 = 12, which is not below 20 - 16 = 4, so 16 is stored.
            // Otherwise the value is stored unchanged.
            set
            {
                int power = 0;
                int result = Utils.getPowerOfTwo(value, ref power);
                if (power > 0)
                {
                    if (Math.Pow(2, Convert.ToDouble(result + 1)) - Convert.ToDouble(value) < Convert.ToDouble(value) - Math.Pow(2, Convert.ToDouble(result)))
                    {
                        value = Convert.ToInt32(Math.Pow(2, Convert.ToDouble(result + 1)));
                    }
                    else
                    {
                        value = Convert.ToInt32(Math.Pow(2, Convert.ToDouble(result)));
                    }
                }
                _nCycles = value;
            }
        }

        [Browsable(true)]
        [DisplayName("Amplitude E0")]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Voltage amplitude of sine waves ")]
        public VoltageObservable E0
        {
            get
            {
                return _E0;
            }
            set
            {
                _E0 = value;
            }
        }

        [Description("Current amplitude of sine waves")]
        [DisplayName("Amplitude I0")]
        [Category("Parameters")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I0
        {
            get
            {
                return _I0;
            }
            set
            {
                // An amplitude outside the instrument's current range is rejected with a message
                // and the old I0 is kept. Only an accepted value triggers UpdateParameters.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I0 = value;

                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Browsable(true)]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Voltage offset")]
        [Description("DC voltage offset of sine waves ")]
        public VoltageObservable VOffset
        {
            get
            {
                return _VOffset;
            }
            set
            {
                _VOffset = value;
            }
        }

        [Category("Parameters")]
        [Description("DC current offset of sine waves ")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Current offset")]
        public CurrentObservable IOffset
        {
            get
            {
                return _IOffset;
            }
            set
            {
                // Uses the same range check as I0. A rejected offset leaves _IOffset unchanged.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _IOffset = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [DisplayName("Integration time")]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Integration time for each frequency")]
        public override TimeObservable SettleTime
        {
            get
            {
                return _settle;
            }
            set
            {
                // This integration time is the minimum scan time per frequency. PrepareFrequency
                // lengthens any shorter cycle-based scan to it, so UpdateParameters refreshes the
                // duration.
                _settle = value;
                UpdateParameters();
            }
        }
        [RefreshProperties(RefreshProperties.All)]
        [Description("The number of settle cycles to delay between frequency change")]
        [Category("Parameters")]
        [DisplayName("Settle time cycles")]
        public int nSettleCycles
        {
            get
            {
                return _nSettleCycles;
            }
            set
            {
                // A negative count becomes 1 and zero is kept. With zero, RunFrequency's settle
                // span is 0 and its floor raises it to SettleFrequencyTime.
                if (value < 0)
                {
                    value = 1;
                }
                _nSettleCycles = value;
                UpdateParameters();
            }
        }

        [Description("Settle time between the frequency change")]
        [Category("Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Settle frequency time")]
        public TimeObservable SettleFrequencyTime
        {
            get
            {
                return _settleFrequencyTime;
            }
            set
            {
                // Floor for RunFrequency's settle span, which otherwise is _nSettleCycles periods
                // of the current frequency.
                _settleFrequencyTime = value;
                UpdateParameters();
            }
        }
        [RefreshProperties(RefreshProperties.All)]
        [Description("Time duration of this experiment")]
        [Category("EC Parameters")]
        [Browsable(false)]
        [ReadOnly(true)]
        public override TimeObservable Duration
        {
            get
            {
                return _duration;
            }
            // In burst mode a duration longer than _burstModeDuration is replaced by
            // _burstModeDuration itself, compared in microseconds. UpdateParameters and
            // UpdateFeedbackMode write _duration directly, so they are not capped here.
            set
            {
                if (_burstMode)
                {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
                    {
                        _duration = _burstModeDuration;
                    }
                    else
                    {
                        _duration = value;
                    }
                }
                else
                {
                    _duration = value;
                }
            }
        }

        [Category("Parameters")]
        [DisplayName("Match frequencies")]
        [Description("Match frequencies to sampling rate")]
        [RefreshProperties(RefreshProperties.All)]
        public bool UseMagicFrequencies
        {
            get
            {
                return _useMagicFrequencies;
            }
            set
            {
                // Does not call UpdateParameters. The choice takes effect when PrepareFrequency
                // runs during Run.
                _useMagicFrequencies = value;
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Description("Frequency Start (0.001-102400.0 Hz)")]
        [Category("Parameters")]
        [DisplayName("Frequency Start (Hz)")]
        public FrequencyObservable FrequencyStart
        {
            get
            {
                return _frequencyStart;
            }
            set
            {
                // Start is clamped to 0.001 - 102400 Hz.
                if (value.getValue(FrequencyUnits.Hz) < 0.001)
                {
                    // The incoming object itself is changed, so the caller's instance also ends up
                    // holding the clamped value in Hz. For example, 200 kHz becomes Value 102400,
                    // Unit Hz.
                    value.Value = 0.001;
                    value.Unit = FrequencyUnits.Hz;
                }
                if (value.getValue(FrequencyUnits.Hz) > 102400.0)
                {
                    value.Value = 102400.0;
                    value.Unit = FrequencyUnits.Hz;
                }
                _frequencyStart = value;
                UpdateParameters();
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        [DisplayName("Frequency Stop (Hz)")]
        [Description("Frequency Stop (0.001-102400.0 Hz)")]
        public FrequencyObservable FrequencyStop
        {
            get
            {
                return _frequencyStop;
            }
            set
            {
                // Like FrequencyStart, this changes the passed object in place. A stop below the
                // start is allowed and produces a falling table, which Run detects.
                if (value.getValue(FrequencyUnits.Hz) < 0.001)
                {
                    value.Value = 0.001;
                    value.Unit = FrequencyUnits.Hz;
                }
                // As in FrequencyStart, the stop is clamped to 0.001 - 102400 Hz.
                if (value.getValue(FrequencyUnits.Hz) > 102400.0)
                {
                    value.Value = 102400.0;
                    value.Unit = FrequencyUnits.Hz;
                }
                _frequencyStop = value;
                UpdateParameters();
            }
        }

        [Category("Parameters")]
        [DisplayName("Number of Frequency Points")]
        [Description("Number of Frequency Points (10-2047)")]
        [RefreshProperties(RefreshProperties.All)]
        public int PointNumber
        {
            get
            {
                return _pointNumber;
            }
            set
            {
                // The setter does not rebuild freqTable or the duration. They catch up at the next
                // UpdateParameters or at Run, which calls UpdateFreqTable before measuring.
                if (value < 2)
                {
                    value = 2;
                }
                if (value > 2047)
                {
                    value = 2047;
                }
                _pointNumber = value;
            }
        }
        [DisplayName("Average number")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("number of passes for every frequency to get an avereage")]
        [Category("Parameters")]
        public int AverageNumber
        {
            get
            {
                return _averageNumber;
            }
            set
            {
                // Values below 1 become 1, so RunFrequency always runs at least one pass and its
                // averages never divide by zero passes.
                if (value < 1)
                {
                    value = 1;
                }
                _averageNumber = value;
                UpdateParameters();
            }
        }

        [Description("Frequency Type")]
        [DisplayName("Frequency Type")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("Parameters")]
        public FrequencyType FreqType
        {
            get
            {
                return _freqType;
            }
            set
            {
                _freqType = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Galvanostat mode shows I0 and IOffset and potentiostat mode shows E0 and VOffset. Any
        /// other mode hides all four. The duration is recomputed after the base class handles the
        /// mode.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I0", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "E0", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "IOffset", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "VOffset", feedbackType == eFeedbackType.ePotentiostatMode);
            base.UpdateFeedbackMode(feedbackType);
            _duration = GetTotalStepTime();
        }

        /// <summary>
        /// The table is rebuilt first because GetTotalStepTime iterates freqTable. Reversing the
        /// two steps would base the duration on the previous sweep.
        /// </summary>
        protected override void UpdateParameters()
        {
            UpdateFreqTable();
            //update duration
            _duration = GetTotalStepTime();
        }

        public void UpdateValuesFromSettings()
        {
            UpdateParameters();
        }
        /// <summary>
        /// Fills PointNumber entries from start to stop in Hz. The logarithmic table is geometric
        /// with ratio (stop/start)^(1/(N-1)): for 10 kHz to 100 kHz over 50 points the ratio is
        /// 10^(1/49) ≈ 1.0481, giving 10000, 10481 and so on up to 100000. The linear table adds
        /// (stop-start)/(N-1) per step.
        /// </summary>
        private void UpdateFreqTable()
        {
            double freqStart = _frequencyStart.getValue(FrequencyUnits.Hz);
            double freqStop = _frequencyStop.getValue(FrequencyUnits.Hz);

            freqTable.Clear();
            for (int i = 0; i < PointNumber; i++)
            {
                freqTable.Add(0.0);
            }

            if (FreqType == FrequencyType.Logarithmic)
            {
                // A stop below the start gives a ratio below 1, so the table descends. Start and
                // stop are both at least 0.001 Hz, so the ratio is finite and positive.
                double step = Math.Pow(freqStop / freqStart, 1.0 / ((double)(PointNumber - 1)));
                for (int i = 0; i < PointNumber; i++)
                {
                    freqTable[i] = freqStart * Math.Pow(step, (double)i);
                }
            }
            else
            {
                for (int i = 0; i < PointNumber; i++)
                {
                    freqTable[i] = freqStart + ((double)i * (freqStop - freqStart) / (double)(PointNumber - 1));
                }
            }
        }

        /// <summary>
        /// Picks an integer micro-hertz frequency near freq from the divisors of a number whose
        /// prime exponents are those of N, with the factor 2 raised by 12 - result and the factor 5
        /// raised by 12. Since 1e12 = 2^12 × 5^12, these are the divisors of N × 1e12 / 2^result.
        /// Example: N = 9 and result 2 give the list {3:2, 2:10, 5:12}, which has 3 × 11 × 13 = 429
        /// combinations.
        /// </summary>
        private long GetMagicFrequency(int samplingRate, double freq, int N, bool bFindLargerFrequencyOnly)
        {
            int power = 0;
            List<Pair> primeList = Utils.getPrimeFactors(N);
            int result = Utils.getPowerOfTwo(samplingRate, ref power);
            bool bHasTwoInFactor = false;
            bool bHasFiveInFactor = false;

            for (int i = 0; i < primeList.Count; i++)
            {
                if (primeList[i].key == 2)
                {
                    bHasTwoInFactor = true;
                    primeList[i].value = primeList[i].value + 12 - result;
                }
                if (primeList[i].key == 5)
                {
                    bHasFiveInFactor = true;
                    primeList[i].value = primeList[i].value + 12;
                }
            }
            if (!bHasTwoInFactor)
            {
                primeList.Add(new Pair(2, 12 - result));
            }
            if (!bHasFiveInFactor)
            {
                primeList.Add(new Pair(5, 12));
            }

            long magicFreq = 0;
            long internalFreq = 1;
            double Min = double.MaxValue;
            // Converts Hz to µHz so freq is on the same integer scale as the candidate products.
            freq *= 1.0e6;
            FindFrequency(primeList, 0, freq, internalFreq, ref Min, ref magicFreq, bFindLargerFrequencyOnly);

            return magicFreq;
        }

        /// <summary>
        /// Enumerates every product of the listed primes, depth first. At each index it tries
        /// exponents 0 through value, checks the running product against freq, then recurses into
        /// the next prime with that product before multiplying by the current prime again. Min and
        /// magicFreq are shared through ref, so the closest candidate found anywhere wins. A strict
        /// comparison means an earlier candidate keeps a tie. With bFindLargerFrequencyOnly set,
        /// only candidates at or above freq count.
        /// </summary>
        private void FindFrequency(List<Pair> primeList, int index, double freq, long internalFreq, ref double Min, ref long magicFreq, bool bFindLargerFrequencyOnly)
        {
            if (index >= primeList.Count)
            {
                return;
            }
            for (int t = 0; t <= primeList[index].value; t++)
            {
                if (Math.Abs(internalFreq - freq) < Min)
                {
                    if (bFindLargerFrequencyOnly)
                    {
                        if (internalFreq >= freq)
                        {
                            Min = Math.Abs(internalFreq - freq);
                            magicFreq = internalFreq;
                        }
                    }
                    else
                    {
                        Min = Math.Abs(internalFreq - freq);
                        magicFreq = internalFreq;
                    }
                }

                // internalFreq is passed by value, so each recursive branch starts from this
                // level's product, and the multiplication below affects only later iterations
                // here.
                FindFrequency(primeList, index + 1, freq, internalFreq, ref Min, ref magicFreq, bFindLargerFrequencyOnly);
                internalFreq *= (long)primeList[index].key;
            }
            internalFreq = 1;
            return;
        }
       /// <summary>
       /// Only galvanostat mode is checked, and only for I0. Failure messages are appended to param
       /// with a newline each. Other modes always pass.
       /// </summary>
       public override bool CheckParametersValidity(out string param)
        {
            bool ret = true;
            param = string.Empty;
            string str = string.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I0, "I0", out str))
                {
                    ret = false;
                    param += str + "\n";
                }
                return ret;
            }
            return true;
        }

        /// <summary>
        /// Only a parameter named "I0" is range-checked. Any other name returns true with an empty
        /// message.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;
            if (paramName == "I0" && !InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
            {
                str = paramName + " is not in the current range";
                return false;
            }
            return true;
        }
        protected bool CheckFPGACompatability(ECInstrument instrument, int supportedVersion)
        {
            return instrument.FpgaVersion >= supportedVersion;
        }
       /// <summary>
       /// Validation happens before _bRunSuccesfully is set, so a rejected run returns false
       /// without touching that flag. After validation the steps are instrument selection, FPGA
       /// check, base setup, settings upload, flush, calibration read, start commands and the
       /// per-frequency loop.
       /// </summary>
       protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            String strError = string.Empty;
            if (!CheckParametersValidity(out strError))
            {
                 ECUtilLib.Utils.Message(strError);
                     return false;
            }
             _bRunSuccesfully = true;
            if (this is ECSweepSineCalibration)
            {
                bApplyCalibration = false;
            }
            else
            {
                bApplyCalibration = true;
            }
            try
            {
                if (instrumentList == null)
                    return false;

                ECInstrument instrument = null;
                // The first ECInstrument in the list is the one driven. Any later instruments are
                // not used by this step.
                foreach (ILabInstrument i in instrumentList)
                {
                    if (i is ECInstrument)
                    {
                        instrument = (ECInstrument)i;
                        break;
                    }
                }

                if (!CheckFPGACompatability(instrument, SupportedFPGAVersion))
                {
                    string message = "This FPGA version of this instrument is too old to run EIS without external equipment. It is version " + instrument.FpgaVersion + ", and EIS without external equipment requires version 21 or newer. Please contact Northwind Instruments to ask about upgrading your instrument's FPGA.";
                    MessageBox.Show(message);
                    return false;
                }

                // prepare
                ComLink link = instrument.ActiveLink;
                if (link == null)
                {
                    return false;
                }
                // Caching is stopped while the base run and the instrument settings are applied,
                // then switched on only for the flush below.
                link.StopCaching();
                base.Run(instrumentList, parentCtl, worker);
                //update instrumentation settings before experiment
                _instrumentSettings.UpdateInstrument(instrument);

                // set frequency table
                UpdateFreqTable();

                // flushbuffer
                link.StartCaching();
                // A 1000 ms read timeout with bStop true first stops binary data, then drains
                // whatever is left on the link before the sweep starts.
                FlushBuffer(instrument, 1000, true, false);
                link.StopCaching();
               
                // read the calibration    
                if (!instrument.ReadCalValues(worker))
                {
                    MessageBox.Show("Failed to read calibration values", "info", MessageBoxButtons.OK);
                    _bRunSuccesfully = false;
                    return false;
                }
                long nScanTime = 0;
                int nSamplingRate = 0;
                double totalTime = 0.0;
                double freqTime = 0.0;
                double zr, zi, z, phase;
                zr = zi = z = phase = 0.0;
                // Prepares the first table frequency only to get the starting sampling rate and
                // the µHz frequency used in the start command. The loop prepares it again.
                long nFreq = PrepareFrequency(freqTable[0], out nScanTime, out nSamplingRate);

                // The rate is in microseconds. The binning rate is set equal to it, and
                // SetSamplingRate may reprogram the instrument's averaging.
                _samplingRate.Value = nSamplingRate;
                _binningRate.Value = _samplingRate.Value;
                _binningRate.Unit = TimeUnits.usec;
                SetSamplingRate(instrument, nSamplingRate);

                _elapsedTime.Value = 0.0;
                _elapsedTime.Value = 0.0;
                GetTotalStepTime();
                ((LabObservable)_elapsedTime).Clone();

                instrument.BurstMode = BurstMode;
                SendStartExperiment(instrument, nFreq);

                List<LabDataBlob> blobList = new List<LabDataBlob>();
                bool bHeader = false;

                // 1 for a rising sweep, -1 for a falling one.
                long direction = freqTable[freqTable.Count - 1] < freqTable[0] ? -1 : 1;
                // A rising sweep starts from 0 and a falling one from long.MaxValue, so the first
                // point passes the check in either direction.
                long lastFreqMeasured = direction > 0 ? 0 : long.MaxValue;

                for (int i = 0; i < freqTable.Count; i++)
                {
                    //clear previous blob list
                    blobList.Clear();
                    
                    // Each entry is converted to a µHz value, which may be a rounded or matched
                    // frequency, plus the scan time and sampling rate it needs.
                    nFreq = PrepareFrequency(freqTable[i], out nScanTime, out nSamplingRate);

                    // A point is measured only when its micro-hertz frequency lies beyond the last
                    // one measured, in the sweep's direction. Points that round to the same nFreq,
                    // or back past it, are skipped.
                    if (direction * (nFreq - lastFreqMeasured) > 0)
                    {
                        lastFreqMeasured = nFreq;
                        // A false result, from cancellation or a pass with no samples, stops the
                        // sweep and marks it unsuccessful. The stop command after the loop still
                        // runs.
                        if (!RunFrequency(instrument, nFreq, nScanTime, nSamplingRate, worker, out freqTime, out zr, out zi, out z, out phase))
                        {
                            _bRunSuccesfully = false;
                            break;
                        }
                        // T is cumulative: each point adds the last sample time of its final pass.
                        // For example, two 10 Hz points at 18 cycles, each ending near 1.8e6 µs,
                        // put the second point near 3.6e6 µs.
                        totalTime += freqTime;
                        TimeObservable t = new TimeObservable(ObservableTag.T, totalTime, TimeUnits.usec);
                        ResistanceObservable zr_1 = new ResistanceObservable(ObservableTag.ZR, zr, ResistanceUnits.Ohm);
                        ResistanceObservable zi_1 = new ResistanceObservable(ObservableTag.ZI, zi, ResistanceUnits.Ohm);
                        ResistanceObservable z_1 = new ResistanceObservable(ObservableTag.Z, z, ResistanceUnits.Ohm);
                        PhaseObservable phase_1 = new PhaseObservable(ObservableTag.PHASE, phase, AngleUnits.Degrees);
                        // The reported frequency is the µHz value actually sent to the instrument,
                        // not the table entry. Above 100 kHz, or with matched frequencies, the two
                        // differ.
                        FrequencyObservable frequency = new FrequencyObservable(ObservableTag.F, (double)nFreq, FrequencyUnits.uHz);

                        LabDataBlob blob = new LabDataBlob();
                        TimeDataPoint timepoint = new TimeDataPoint();
                        timepoint.Time = t.getValue(TimeUnits.usec);

                        blob.AddObservable(t);
                        blob.AddObservable(zr_1);
                        blob.AddObservable(zi_1);
                        blob.AddObservable(z_1);
                        blob.AddObservable(phase_1);
                        blob.AddObservable(frequency);

                        StoreObservable(t);
                        StoreObservable(zr_1);
                        StoreObservable(zi_1);
                        StoreObservable(z_1);
                        StoreObservable(phase_1);
                        StoreObservable(frequency);
                        // Adds any visible processed observables to the same blob after the raw
                        // ones.
                        Processing(blob, timepoint);
                        blobList.Add(blob);

                        if (blobList.Count > 0)
                        {
                            LogData(ref bHeader, blobList);
                            // Progress uses the table index. With 50 points the last report is 49
                            // × 100 / 50 = 98, and skipped points send no report.
                            worker.ReportProgress((int)(i * 100 / PointNumber), blobList.ToArray());
                            // Lets the UI process pending messages between points.
                            Application.DoEvents();
                        }
                    }
                }
                // Reached after a full sweep or a break from the loop. An exception skips it and
                // goes to the catch.
                SendStopExptCommand(instrument);
            }
            catch (Exception en)
            {
                Utils.Message(en.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                _bRunSuccesfully = false;
                return false;
            }
            finally
            {
                // The data file the base Run opened is closed however the sweep ends.
                if (DataLogger != null)
                    DataLogger.WaitClose();
            }
            return true;
        }
        /// <summary>
        /// Adds only processed observables that are visible and not Empty. Raw observables are not
        /// recomputed because Run has already added them to the blob.
        /// </summary>
        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            LabObservable newObservable;

            foreach (ObservableInfo info in _list)
            {
                if (info.ObsState == ObservableState.Empty)
                {
                    continue;
                }
                if (info.BVisible)
                {
                    if (info.ObservableInfoType == ObservableInfoType.ProcessedObservable)
                    {//processed
                        newObservable = info.Processing(this, point);
                        blob.AddObservable(newObservable);
                    }
                }
            }

        }

        /// <summary>
        /// The setup commands go out one at a time through SendAll, then the base start command.
        /// After that, one line sends EISOUT and CEENAB 1, Prerun runs, binary data is requested
        /// and caching resumes so RunFrequency can read frames.
        /// </summary>
        private void SendStartExperiment(LabInstrument instrument, long nFreq)
        {
            //check if instrument is null or connection is not open
            if (instrument == null)
                return;
            if (_logRawData)
            {
                PrepareRawLogging();
            }
            // Both values stay 0 unless the feedback mode is potentiostat or galvanostat.
            int amplitude = 0;
            int voffset = 0;
            
            StringBuilder sb = new StringBuilder();
            sb.Append(RemoteCommands.EISRST);
            sb.Append(RemoteCommands.DELIMITER);

            if(InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // The int cast truncates: 50 mV is sent as 50, and 12.7 mV as 12.
                amplitude = (int)E0.getValue(VoltageUnits.mV);
                voffset = (int)VOffset.getValue(VoltageUnits.mV);
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                double currentRange = InstrumentSettings.GetCurrentRangeValue();
                // In galvanostat mode the amplitude and the offset are sent as rounded ratios of
                // I0 and IOffset in microamps to the current range value.
                amplitude = Utils.getRoundValue((I0.getValue(CurrentUnits.mA)*1000.0) / currentRange);
                voffset = Utils.getRoundValue((IOffset.getValue(CurrentUnits.mA)*1000.0) / currentRange);
            }

            sb.Append("EISAMP " + amplitude);
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("EISFRQ " + nFreq.ToString());
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("EISOFS " + voffset);
            sb.Append(RemoteCommands.DELIMITER);

            // Error queries are off, so a rejected command is not reported and the run continues.
            SendAll(instrument, sb.ToString(), true, false);
            base.SendStartExptCommand(instrument);
            sb.Clear();

            sb.Append(RemoteCommands.EISOUT);

            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("CEENAB 1");

            sb.Append(RemoteCommands.TERMINATOR);

            instrument.RunCommand(sb.ToString(), false, 0, 3000);

            if (instrument != null)
                instrument.Prerun();

            instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);

            instrument.ActiveLink.StartCaching();
        }

        /// <summary>
        /// Streaming is stopped and the flag cleared before EISRST, so reading stops before the
        /// sine generator is reset.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
            instrument.DataStreaming = false;
            instrument.RunCommand("EISRST " + RemoteCommands.TERMINATOR, false, 0, 3000);

        }
        /// <summary>
        /// Splits on both the delimiter and the terminator, drops empty pieces and sends each
        /// command with its own terminator, so "A;B;" becomes two commands. An exception returns
        /// false, with earlier commands already sent and later ones not.
        /// </summary>
        public bool SendAll(LabInstrument instrument, String totalCommands, bool bConsole = true, bool bErrorQuery = true)
        {
            try
            {
                String[] parsedCommand = totalCommands.Split(new string[] { RemoteCommands.DELIMITER, RemoteCommands.TERMINATOR }, StringSplitOptions.RemoveEmptyEntries);

                for (int j = 0; j < parsedCommand.Length; j++)
                {
                    instrument.RunCommand(parsedCommand[j] + RemoteCommands.TERMINATOR, bErrorQuery, 0, 3000);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Drains the link by reading until one read returns no bytes within the timeout, then
        /// clears the link's buffer. bStop first stops binary streaming. bMeasure uses 100-byte
        /// reads with a 50 ms timeout instead of 10000 bytes with mSec. Continuous data can keep
        /// the loop running, since only an empty read ends it.
        /// </summary>
        protected void FlushBuffer(LabInstrument _instrument, int mSec, bool bStop, bool bMeasure)
        {
            ECInstrument instrument = (ECInstrument)_instrument;
            if (bStop)
            {
                instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
                instrument.DataStreaming = false;
            }

            ComLink link = instrument.ActiveLink;
            int nRecevied = 0;
            int nReceviedall = 0;

            int measureReadSize = 100;
            int nlimit = 10000;
            int timeout = mSec;
            if (bMeasure)
            {
                nlimit = measureReadSize;
                timeout = 50;
            }
            byte[] buffer = new byte[nlimit];
            if (!bMeasure)
            {
                while (true)
                {
                    nRecevied = link.ReadBytes(nlimit, buffer, timeout);

                    if (nRecevied == 0) break;
                    nReceviedall += nRecevied;
                }

            }
            else
            {
                DateTime before = System.DateTime.Now;
                while (true)
                {
                    nRecevied = link.ReadBytes(nlimit, buffer, timeout);

                    if (nRecevied == 0) break;
                    nReceviedall += nRecevied;
                }
                DateTime after = System.DateTime.Now;
                TimeSpan ts = after.Subtract(before);
            }
            link.ClearBuffer();
        }
        /// <summary>
        /// Stops streaming and clears the link's buffer without reading from it, unlike
        /// FlushBuffer.
        /// </summary>
        private void SoftBufferFlush(LabInstrument _instrument)
        {
            ECInstrument instrument = (ECInstrument)_instrument;
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
            instrument.DataStreaming = false;

            ComLink link = instrument.ActiveLink;
            link.ClearBuffer();
        }
        /// <summary>
        /// Records the rate in µs and sets _average to a quarter of it, so 16 µs gives 4 and 4 µs
        /// gives 1. If the instrument reports averaging 2^exp equal to that, nothing is sent.
        /// Otherwise, including when the query fails, avgexp is written and the calling thread
        /// sleeps 2 s.
        /// </summary>
        private void SetSamplingRate(ECInstrument instrument, int uSamplingRate)
        {
            _samplingRate.Value = uSamplingRate;
            _samplingRate.Unit = TimeUnits.usec;
           
            _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);
            int averageExp = 0;
            int averageInExp = -1;
            bool bAveraging = false;
            if (instrument.GetAveraging(out averageExp))
            {
                averageInExp = (int)((int)Math.Pow(2, averageExp));
                bAveraging = averageInExp == _average ? true : false;
            }

            ComLink link = instrument.ActiveLink;
            if (!bAveraging)
            {
                link.Write("avgexp " + DataAverageInExponent(_average).ToString()
                        + RemoteCommands.TERMINATOR,
                        true);
                System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// nTime is in µs and is compared with 1000 times the burst constant for rates 4 and 8
        /// only. Any other rate is never in burst range.
        /// </summary>
        private bool CheckBurstRange(int nSamplingRate, long nTime)
        {
            if (nSamplingRate == 4 && (nTime > 1000 * BURSTMODE_DURATION_4))
            {
                return true;
            }
            if (nSamplingRate == 8 && (nTime > 1000 * BURSTMODE_DURATION_8))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// At 10 Hz with 18 cycles the scan is 18e6/10 = 1.8e6 µs, longer than the 320 ms
        /// integration time. At 100 kHz it is 180 µs, so it is raised to 320000 µs, which holds
        /// 32000 cycles. nFreq is then 1e11 µHz and the scan is recomputed as 32000 × 1e12 / 1e11 =
        /// 320000 µs.
        /// </summary>
        private long PrepareFrequency(double freq, out long nScanTime, out int nSamplingRate)
        {
            nSamplingRate = FrequencyRangeSettings.GetSamplingRateForFrequency(freq);
            nScanTime = (long)((double)_nCycles * 1.0e6 / freq + 0.5);

            if (_settle.getValue(TimeUnits.usec) > (double)nScanTime)
            {
                nScanTime = (int)_settle.getValue(TimeUnits.usec);
            }

            int cycleNum;
            int _nC = _nCycles;
            int timeExt = 1;
            // For rates 4 and 8, a scan longer than 1000 × the burst constant is cut to the
            // largest multiple of the rate that fits.
            if (nSamplingRate == 4 && (nScanTime > 1000 * BURSTMODE_DURATION_4))
            {
                timeExt = 1000 * BURSTMODE_DURATION_4 / nSamplingRate;
                nScanTime = nSamplingRate * timeExt;
            }
            else if (nSamplingRate == 8 && (nScanTime > 1000 * BURSTMODE_DURATION_8))
            {
                timeExt = 1000 * BURSTMODE_DURATION_8 / nSamplingRate;
                nScanTime = nSamplingRate * timeExt;
            }
            
            // The cycle count is taken from the final scan time, so raising the scan to the
            // integration time or cutting it for burst mode changes how many cycles are measured.
            _nC = (int)(nScanTime*freq / 1.0e6);

            if (_useMagicFrequencies)
            {
                // Rounds the count to the nearest power of three on a log scale. 18 gives log3 ≈
                // 2.63 and so 27, and 32000 gives log3 ≈ 9.44 and so 3^9 = 19683.
                double temp = (int)(Math.Log((double)_nC, 3.0) + 0.5);
                _nC = (int)Math.Pow(3.0, temp);
            }
            cycleNum = _nC;
           
            long nFreq = 1;

            if (_useMagicFrequencies)
            {
                nFreq = GetMagicFrequency(nSamplingRate, freq, cycleNum, false);
            }
            else
            {
                nFreq = (long)(freq * 1.0e6);
            }
            // 1e12 / µHz is the period in µs, so this is the length of cycleNum whole periods at
            // the sent frequency.
            nScanTime = cycleNum * 1000000000000 / nFreq;
            if (_useMagicFrequencies)
            {
                // If the matched frequency makes the scan exceed the burst limit, a second search
                // accepts only candidates at or above the request, whose shorter periods shorten
                // the scan.
                if (CheckBurstRange(nSamplingRate, nScanTime))
                {
                    nFreq = GetMagicFrequency(nSamplingRate, freq, cycleNum, true);
                    nScanTime = cycleNum * 1000000000000 / nFreq;
                }
            }
            // The 1e11 µHz cap sends anything above 100 kHz as 100 kHz, including the 102400 Hz
            // allowed by the frequency setters.
            if (nFreq >= 100000000000)
            {
                nFreq = 100000000000;
            }
            return nFreq;
        }

        /// <summary>
        /// Sets the instrument frequency, then restarts streaming. If the sampling rate differs
        /// from the last one, streaming is stopped, the link flushed, the new rate and averaging
        /// applied, and the link flushed again first. Each pass then discards data until the settle
        /// span is reached, collects nScanTime µs of samples and runs Workup. Calibration is
        /// applied, and the pass results are summed for averaging.
        /// </summary>
        private bool RunFrequency(LabInstrument _instrument, long nFreq, long nScanTime, int nSamplingRate, BackgroundWorker worker,out double t,out double zr, out double zi, out double z, out double phase)
        {
            ECInstrument instrument = (ECInstrument)_instrument;
            StringBuilder sb = new StringBuilder();
            t = 0.0;
            zr = 0.0;
            zi = 0.0;
            z = 0.0;
            phase = 0.0;
            sb.Append("EISFRQ " + nFreq.ToString());
            sb.Append(RemoteCommands.TERMINATOR);
            _instrument.RunCommand(sb.ToString(), false, 0, 3000);

            bool bEnough = false;
            double totalZr = 0;
            double totalZi = 0;
            double totalZ = 0;
            double totalPhase = 0;
            int nPasses = 0;
            bool bSamplingChanged = false;
            //set 1 sample rate
            if (_samplingRate.getValue(TimeUnits.usec) != nSamplingRate)
            {
                _instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
                FlushBuffer(_instrument, 1000, false, false);
                bSamplingChanged = true;

                _binningRate.Value = nSamplingRate;
                _binningRate.Unit = TimeUnits.usec;
                SetSamplingRate((ECInstrument)_instrument, nSamplingRate);
                FlushBuffer(_instrument, 500, true, false);
                _instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);

                _instrument.Prerun();

            }
            else
            {
                FlushBuffer(_instrument, 500, true, false);
                _instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);

                _instrument.Prerun();
            }

            // The settle span is _nSettleCycles periods of nFreq (in µHz), in µs. With the
            // default 16 cycles at 10 Hz that is 16e12 / 1e7 = 1.6 s; the floor below raises a
            // shorter span to the 320 ms settle frequency time.
            long nSettleTime = (long)(_nSettleCycles * 1000000000000L / nFreq);

            if (nSettleTime < _settleFrequencyTime.getValue(TimeUnits.usec))
            {
                nSettleTime = (long)_settleFrequencyTime.getValue(TimeUnits.usec);
            }
           
            // bEnough ends the passes early. The pass that set it still contributes its result.
            for (int m = 0; (m < _averageNumber && !bEnough); m++)
            {
                // For rates below 16 µs the link is flushed and streaming restarted before each
                // pass. The first pass after a rate change is excluded, since the link was just
                // flushed there.
                if (_samplingRate.getValue(TimeUnits.usec) < 16 && (!bSamplingChanged))
                {
                    FlushBuffer(_instrument, 1000, true, false);
                    _instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
                }

                bSamplingChanged = false;

                int emptyFrameCount = 0;
                TimeObservable offset = new TimeObservable(0.0,TimeUnits.usec);
                TimeObservable total = new TimeObservable(nScanTime, TimeUnits.usec);
                offset.Clone();
                bool skipped = false;
                bool started = false;

                List<VoltageObservable> voltageList = new List<VoltageObservable>();
                List<CurrentObservable> currentList = new List<CurrentObservable>();
                List<TimeObservable> timeList = new List<TimeObservable>();
                List<StateObservable> stateList = new List<StateObservable>();

                instrument.ExperimentDone = false;
                TimeObservable obTime;
                ECDataPoint[] ptr =null;
                // The same total first marks the end of the settle phase. It is switched to
                // nScanTime once started is set.
                total.Value = (double)nSettleTime;
                total.Unit = TimeUnits.usec;
                bool bScanComplete = false;
                while (true)
                {
                    if (worker.CancellationPending)
                    {
                        return false;
                    }
                    ptr = ProcessFrameData(instrument, ref offset, SamplingRate, total, ref skipped, WaveType.eFreeRun);
                    //if experiment is not started skip the results
                    if (instrument.ExperimentDone)
                    {
                        if (!started)
                        {
                            started = true;
                            instrument.ExperimentDone = false;
                            offset.Value = 0;
                            total.Value = (double)nScanTime;
                            total.Unit = TimeUnits.usec;
                            continue;
                        }
                        else
                        {
                            if ((ptr != null && ptr.Length == 0) || ptr == null)
                            {
                                break;
                            }
                        }
                    }
                    if ((ptr != null && ptr.Length == 0) || ptr == null)
                    {
                        // Only empty frames not flagged as skipped are counted. Ten of them end
                        // this pass and set bEnough, so no further passes run.
                        if (!skipped)
                        {
                            emptyFrameCount++;
                            long ratio = (long)(BinningRate.getValue(TimeUnits.usec) + 0.5) / (long)(_samplingRate.getValue(TimeUnits.usec));
                            if (emptyFrameCount >= 10)
                            {
                                bEnough = true;
                                break;
                            }
                        }
                        continue;
                    }
                    for (int i = 0; i < ptr.Length; i++)
                    {//append data
                        obTime = new TimeObservable(ptr[i].Time, TimeUnits.usec);
                        if (started)
                        {
                            voltageList.Add(new VoltageObservable(ptr[i].Voltage, VoltageUnits.V));
                            // Current is stored with its sign inverted. That flips the current
                            // phase by 180°, which feeds straight into Workup's phase difference.
                            currentList.Add(new CurrentObservable(-ptr[i].Current, CurrentUnits.A));
                            stateList.Add(new StateObservable(ptr[i].State.State));
                            timeList.Add(obTime);
                        }
                        // In the settle phase, the first sample at or past the settle span
                        // switches to measuring and the rest of that frame is dropped. In the
                        // measuring phase, the sample reaching nScanTime is kept and ends the
                        // scan.
                        if (obTime != null && obTime.getValue(TimeUnits.usec) >= total.getValue(TimeUnits.usec))
                        {
                            if (!started)
                            {
                                started = true;
                                instrument.ExperimentDone = false;
                                offset.Value = 0;
                                total.Value = (double)nScanTime;
                                total.Unit = TimeUnits.usec;
                                break;
                            }
                            else
                            {
                                bScanComplete = true;
                                break;
                            }
                        }
                    }
                    if (instrument.ExperimentDone||bScanComplete)
                    {
                        break;
                    }
                }
                // A pass with no samples makes the whole frequency fail, and Run then stops the
                // sweep.
                if (timeList.Count == 0)
                {
                    return false;
                }
                // t is the last sample time of the latest pass, so after several passes it
                // reflects only the final one.
                t = timeList[timeList.Count - 1].getValue(TimeUnits.usec);
                Workup(nFreq, timeList, voltageList, currentList, out zr, out zi, out z, out phase);
                if (_logRawData)
                {
                    DateTime current = this.StartTime;
                    // The start time's text has '/', spaces and ':' replaced so it can be used in
                    // a file name. Every pass at one frequency writes under the same name, for
                    // example "..._freq=10000000_.txt" at 10 Hz.
                    string name = current.ToString().Replace("/", "_");
                    name = name.Trim().Replace(" ", "_").Replace(":", "-");
                    string fileName = DataLogger.LogDir + "\\" + this.ShortName + "_" + name + "_freq=" + nFreq + "_.txt";
                    RawDataLogger.FileName = fileName;
                    for (int i = 0; i < timeList.Count; i++)
                    {
                        LabDataBlob tempBlob = new LabDataBlob();
                        tempBlob.AddObservable(timeList[i]);
                        tempBlob.AddObservable(voltageList[i]);
                        tempBlob.AddObservable(currentList[i]);

                        string str = PrintLineData(tempBlob, RawDataLogger.Delimiter, RawDataLogger.LogPrecision, RawDataLogger.FormatType);
                        RawDataLogger.AppendBuffer(str);
                    }
                    RawDataLogger.FlushData();
                }

                double f = (double)nFreq / 1.0e6;
                int negOffset = InstrumentSettings.CurrentRangeConverter.OffsetIndex;
                // The calibration row is the current range index plus the converter's offset, read
                // one entry further on in both tables.
                int index = InstrumentSettings.currentRangeIndex + negOffset;
                if (!_notToCal)
                {
                    if (bApplyCalibration)
                    {
                       
                        double A = instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, (int)index + 1, 0);
                        double B = instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, (int)index + 1, 1);
                        double C = instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, (int)index + 1, 2);
                        double originalZ = z;
                        // Magnitude is corrected by subtracting A + Bf + Cf² at f in Hz. For
                        // example, A = 1, B = 0.001, C = 0 at 1000 Hz subtracts 2, so z goes from
                        // 100 to 98 and zr and zi are scaled by 0.98, keeping their angle. A zero
                        // magnitude leaves zr and zi unscaled.
                        z = z - (A + B * f + C * Math.Pow(f, 2.0));
                        if (originalZ != 0)
                        {
                            zr = zr * (z / originalZ);
                            zi = zi * (z / originalZ);
                        }

                        A = instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, (int)index + 1, 0);
                        B = instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, (int)index + 1, 1);
                        C = instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, (int)index + 1, 2);

                        // The phase correction is the same kind of quadratic in f, taken from the
                        // phase table and subtracted in degrees.
                        phase = phase - (A + B * f + C * Math.Pow(f, 2.0));
                    }
                }
                totalZr += zr;
                totalZi += zi;
                totalZ += z;
                totalPhase += phase;
                nPasses++;
            }
            // The average is over the passes run, fewer than _averageNumber when bEnough ended
            // the loop early.
            zr = totalZr / (double)nPasses;
            zi = totalZi / (double)nPasses;
            z = totalZ / (double)nPasses;
            phase = totalPhase / (double)nPasses;
            return true;
        }

        /// <summary>
        /// Correlates voltage and current with a cosine and a sine at nFreq, with µHz divided by
        /// 1e12 giving cycles per µs to match the µs sample times. At 10 Hz, inFreq is 1e-5, so t =
        /// 25000 µs is a quarter cycle. Each signal's amplitude and angle come from its two sums.
        /// |Z| is their ratio, and mV over mA gives ohms.
        /// </summary>
        private void Workup(long nFreq, List<TimeObservable> timeList, List<VoltageObservable> voltageList, List<CurrentObservable> currentList,out double zr, out double zi, out double z, out double phase)
        {
            zr = 0;
            zi = 0;
            z = 0;
            phase = 0;

            double Vsin = 0;
            double Vcos = 0;
            double Isin = 0;
            double Icos = 0;
            double inFreq = (double)nFreq / 1.0e12;
            int start = 0;
            int endNum = timeList.Count;

            for (int i = start; i < endNum; i++)
            {
                LabObservable voltage = voltageList[i];
                LabObservable current = currentList[i];

                Vcos += voltage.getValue(VoltageUnits.mV) * Math.Cos(2.0 * Math.PI * timeList[i].getValue(TimeUnits.usec) * inFreq);
                Vsin += voltage.getValue(VoltageUnits.mV) * Math.Sin(2.0 * Math.PI * timeList[i].getValue(TimeUnits.usec) * inFreq);
                Icos += current.getValue(CurrentUnits.mA) * Math.Cos(2.0 * Math.PI * timeList[i].getValue(TimeUnits.usec) * inFreq);
                Isin += current.getValue(CurrentUnits.mA) * Math.Sin(2.0 * Math.PI * timeList[i].getValue(TimeUnits.usec) * inFreq);
            }

            // The divisor is one more than the sample count. Both signals share it and the √2
            // factor, so it cancels in v / iAmplitude and in the angles.
            int numOfPoints = (endNum - start + 1);

            Vcos /= numOfPoints;
            Vcos *= Math.Sqrt(2.0);

            Vsin /= numOfPoints;
            Vsin *= Math.Sqrt(2.0);

            Isin /= numOfPoints;
            Isin *= Math.Sqrt(2.0);

            Icos /= numOfPoints;
            Icos *= Math.Sqrt(2.0);


            double v = Math.Sqrt((Vcos * Vcos) + (Vsin * Vsin));
            double iAmplitude = Math.Sqrt((Icos * Icos) + (Isin * Isin));

            double ratio = v / iAmplitude;

            double angleV = Math.Atan2(Vsin, Vcos) * 180.0 / Math.PI;
            double angleI = Math.Atan2(Isin, Icos) * 180.0 / Math.PI ;
            // Phase is the current angle minus the voltage angle, brought back into -180..180. For
            // example, 170 - (-170) = 340 becomes -20.
            double diffAngle = angleI - angleV;

            if (Math.Abs(diffAngle) > 180.0)
            {
                if (diffAngle > 0)
                {
                    diffAngle -= 360.0;
                }
                else
                {
                    diffAngle += 360.0;
                }
            }

            //Calculate noise
            double totalVoltage = 0.0;
            double totalCurrent = 0.0;
            for (int i = 0; i < timeList.Count; i++)
            {
                LabObservable voltage = voltageList[i];
                LabObservable current = currentList[i];
                totalVoltage += voltage.getValue(VoltageUnits.mV);
                totalCurrent += current.getValue(CurrentUnits.mA);
            }

            double standardDeviationVoltageSquare = 0.0;
            double standardDeviationCurrentSquare = 0.0;
            totalVoltage /= timeList.Count;
            totalCurrent /= timeList.Count;

            for (int i = 0; i < timeList.Count; i++)
            {
                LabObservable voltage = voltageList[i];
                LabObservable current = currentList[i];
                standardDeviationVoltageSquare += (voltage.getValue(VoltageUnits.mV) - totalVoltage) * (voltage.getValue(VoltageUnits.mV) - totalVoltage);
                standardDeviationCurrentSquare += (current.getValue(CurrentUnits.mA) - totalCurrent) * (current.getValue(CurrentUnits.mA) - totalCurrent);
            }

            standardDeviationVoltageSquare /= (timeList.Count - 1);
            standardDeviationCurrentSquare /= (timeList.Count - 1);

            standardDeviationVoltageSquare = Math.Sqrt(standardDeviationVoltageSquare);
            standardDeviationCurrentSquare = Math.Sqrt(standardDeviationCurrentSquare);

            phase = diffAngle;
            // The real and imaginary parts are the magnitude projected onto the phase angle in
            // radians, so zr² + zi² equals z² before calibration.
            zr = (v / iAmplitude) * Math.Cos(((phase) * Math.PI) / 180.0);
            zi = (v / iAmplitude) * Math.Sin(((phase) * Math.PI) / 180.0);
            z = ratio;
        }

        /// <summary>
        /// Clears every registered observable through the base class. The project argument is not
        /// used.
        /// </summary>
        public override void UnregisterObservables(LabProject project)
        {
            base.ClearObservables();
        }
    }
}
