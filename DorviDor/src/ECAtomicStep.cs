/*
 * Holds the timing settings of an abstract electrochemistry step (settle time, sampling rate,
 * sampling average, binning rate, burst-mode limit and time to acquire) and runs its data loop
 * against one instrument. The setters keep these values consistent. The BinningRate setter rounds
 * to a whole multiple of sampling rate times average, and changing the settle time or sampling
 * rate calls UpdateParameters, which recomputes the duration and clips it in burst mode. Run
 * stamps the start time and opens the log file before handing off to the base.
 * CommonDataProcessing reads batches through ProcessFrameData, turns each point into a blob with
 * Processing, logs it via LogData and MakeLogString, reports it through the BackgroundWorker and
 * ends with PostProcessing, while AfterRun drains whatever is left on the instrument link. The
 * observable info list decides which values each blob carries, and its State_2 entries are skipped
 * by Preprocessing, Processing and PostProcessing alike.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using ECUtilLib;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Both IDataErrorInfo members return null, so bound views see no validation errors.
    /// Serialization goes through the SerializationInfo constructor and GetObjectData, which must
    /// agree on key names.
    /// </summary>
    [Serializable]
    public abstract class ECAtomicStep : ECAction,IStep, IDataErrorInfo
    {
        /// <summary>
        /// Version read from a stream in the deserialization constructor; it is set to 1 when the
        /// stream has no version key, and it decides which later keys are read.
        /// </summary>
        private int _localSerializationVersion_ECAtomicStep;
	    /// <summary>
	    /// Version written by GetObjectData; any new key must be gated in the deserialization
	    /// constructor on the raised number, as samplingAverage and startTime are gated on 2 and 3.
	    /// </summary>
	    private static int currentSerializationVersion_ECAtomicStep = 3;

        /// <summary>
        /// Counts consecutive reads in CommonDataProcessing that gave null or an empty array while
        /// the instrument was not done; reset by Run and by every read that yields points.
        /// </summary>
        private int emptyReadCount = 0;

        /// <summary>
        /// CommonInit, which both constructors call, switches this logger off and names its file
        /// Debug.txt.
        /// </summary>
        protected CLogger DebugLogger = new CLogger();

        #region member variables
        /// <summary>
        /// Taken by MakeLogString for a whole array, so two formatting calls cannot interleave
        /// their lines in the log buffer.
        /// </summary>
        private object lockDataObject = new object();

        #region Serialize the following variables
        /// <summary>
        /// When true, TimeToAcquire rather than the passed experiment time bounds the run in
        /// CommonDataProcessing, and GetTotalStepTime copies the base duration into TimeToAcquire.
        /// </summary>
        protected bool _bUseTimeToAcquire = false;
        protected ECInstrumentSettings _instrumentSettings;

        #region Acquisition Parameters
        /// <summary>
        /// Set by UpdateParameters: true when the duration was cut down to the burst-mode limit.
        /// </summary>
        protected bool _bClippedTime = false;
        /// <summary>
        /// Set only by the SamplingRate setter, and only for sampling intervals of exactly 4 or 8
        /// usec.
        /// </summary>
        protected bool _burstMode = false;
        /// <summary>
        /// Burst-mode duration limit; it starts at 1000 usec, but the SamplingRate setter replaces
        /// it with a millisecond value whenever burst mode turns on.
        /// </summary>
        protected TimeObservable _burstModeDuration = 
            new TimeObservable(1000, TimeUnits.usec);
        /// <summary>
        /// Burst-mode limits in milliseconds for 4 usec and 8 usec sampling; being public static, a
        /// change affects every step the next time its sampling rate is set.
        /// </summary>
        public static int BURSTMODE_DURATION_4 = 1000;
        public static int BURSTMODE_DURATION_8 = 3000;
        protected int _SkippedPoints = 0;
        #endregion
        #region DC Parameters
        /// <summary>
        /// Settle time handed to the instrument on every read in ProcessFrameData; default 0 s.
        /// </summary>
        protected TimeObservable _settle = 
            new TimeObservable(0,TimeUnits.sec);
        #endregion

        #region Data Parameters
        /// <summary>
        /// Binning interval, default 1024 usec; its setter rounds it to a whole multiple of
        /// sampling rate times average, and SamplingRate raises it when it falls below one such
        /// product.
        /// </summary>
        protected TimeObservable _binningRate = 
            new TimeObservable(1024,TimeUnits.usec);
        protected int _average = 256;
        #endregion
        #endregion

        #region Variables which should not be serialized
        /// <summary>
        /// Copied from the instrument by ProcessFrameData only when the wave type is
        /// eInitialEdgeMarker.
        /// </summary>
        protected bool _bInitialEdgeMarker = false;
        /// <summary>
        /// Passed by ref into each instrument read, which can advance it; CommonDataProcessing uses
        /// it for the progress percentage and the stop checks.
        /// </summary>
        protected TimeObservable _elapsedTime = 
            new TimeObservable(0, TimeUnits.usec);
        protected TimeObservable _actualSamplingRate = 
            new TimeObservable(1, TimeUnits.usec);
        #endregion
        #endregion

        /// <summary>
        /// Number of samples averaged per point; the setter keeps it at 1 or more.
        /// </summary>
        protected int _samplingAverage = 1;
        /// <summary>
        /// Default 3000 ms; it only limits a run while _bUseTimeToAcquire is set.
        /// </summary>
        protected TimeObservable timeToAcquire = 
            new TimeObservable(3000, TimeUnits.msec);

        /// <summary>
        /// Stamped with the local time by Run and used by PrepareLogging to name the log file.
        /// </summary>
        protected DateTime _startTime = new DateTime();

        protected ECDataPoint currentPoint;
        protected ECDataPoint previousPoint;

        #region Frame Buffer
        /// <summary>
        /// Raw state words that DumpDataToFile writes out in hex.
        /// </summary>
        protected List<StateObservable> frameBuffer =
            new List<StateObservable>();

        protected StateObservable currentState = new StateObservable(0u);
        #endregion

        /// <summary>
        /// Overrides the base property so it reads and writes this class's own version field.
        /// </summary>
        [Browsable(false)]
        protected override int LocalSerializationVersion
        {
            get { return this._localSerializationVersion_ECAtomicStep; }
            set { this._localSerializationVersion_ECAtomicStep = value; }
        }

        #region Member's properties
        /// <summary>
        /// GetInstrumentSettings returns the same object; RefreshProperties.All makes a property
        /// grid reread every property after this one is edited.
        /// </summary>
        [Category("Instrument Settings")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Instrument Settings")]
        [DisplayName("Parameters (Per  experiment)")]
        public virtual ECInstrumentSettings InstrumentSettings
        {
            get { return _instrumentSettings; }
            set { _instrumentSettings = value; }
        }

        #region Plot settle time
        /// <summary>
        /// Passed to the instrument on every read in ProcessFrameData along with the settle time;
        /// serialized under the bPlotSettleTimeGraph key.
        /// </summary>
        private bool _bacquiresettledata = true;
        [Description("Display plot data during the settle time")]
        [DisplayName("Acquire settle data")]
        [Category("Acquisition Parameters")]
        public virtual bool bAcquireSettleTimeData
        {
            get { return _bacquiresettledata; }
            set { _bacquiresettledata = value; }
        }
        #endregion

        public override CSettings GetInstrumentSettings()
        {
            return _instrumentSettings;
        }
        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get { return null; }
        }

        [Browsable(false)]
        public bool BClippedTime
        {
            get { return _bClippedTime; }
            set { _bClippedTime = value; }
        }
        #region Specialized Parameters
        [Browsable(false)]
        protected bool BurstMode
        {
            get { return _burstMode; }
        }
        #endregion

        /// <summary>
        /// Setting the settle time calls UpdateParameters, which recomputes the duration and the
        /// burst-mode clipping.
        /// </summary>
        [DisplayName("T1(Settle Time)")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The cell settle time during which the cell is rest at the rest potential (Potentiostatic) or offset current (Galvanostatic).")]
        [Category("EC Parameters")]
        public virtual TimeObservable SettleTime
        {
            get { return _settle; }
            set
            {
                _settle = value;
                UpdateParameters();
            }
        }

        /// <summary>
        /// Values below 1, zero and negatives included, become 1. The setter then feeds BinningRate
        /// back into itself so the binning is rounded again against the new product; with binning
        /// 1024 usec, sampling 1 usec and average 3, 1024/3 = 341.33 rounds to 341, so binning
        /// becomes 1023 usec.
        /// </summary>
        [Browsable(false)]
        [DisplayName("Sampling Average Number")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The number of sampling points to average")]
        [Category("Common")]
        public int SamplingAverage
        {
            get { return this._samplingAverage; }
            set
            {
                if (value < 1)
                {
                    value = 1;
                }
                _samplingAverage = value;

                // now I need to make sure the the sampling average is considered in binning rate calculation
                BinningRate = _binningRate;
            }
        }

        /// <summary>
        /// In burst mode a value longer than the burst limit is replaced by the limit; with 4 usec
        /// sampling the limit is 1000 ms, so a 5 s request becomes 1000 ms. Outside burst mode any
        /// value is stored as given, and UpdateParameters toggles the ReadOnly attribute at run
        /// time.
        /// </summary>
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        public override TimeObservable Duration
        {
            get { return this._duration; }

            set
            {
                // when we are burst mode, we dont allow the user to change the acquisition time
                if (this._burstMode)
                {
                    if (value.getValue(TimeUnits.usec) > this._burstModeDuration.getValue(TimeUnits.usec))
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

        /// <summary>
        /// Returns the position of the highest set bit, that is floor(log2(value)), for 1 to 256;
        /// anything outside throws ArgumentException. For 256 the loop stops at i = 8, since 256
        /// &gt;&gt; 8 is 1 and 256 &gt;&gt; 9 is 0; for 100 (binary 1100100) it returns 6, so
        /// non-powers of two round down. Every value passing the guard returns inside the loop.
        /// </summary>
        protected int DataAverageInExponent(int value)
        {
            if (value < 1 || value > 256)
                throw new ArgumentException();

            for (int i = 0; i <= 8; i++)
            {
                if (((value >> i) != 0) && ((value >> (i + 1)) == 0))
                {
                    return i;
                }
            }
            // default
            return 0;
        }

        #region [Duration / Binning / Sampling Rates]

        /// <summary>
        /// The setter only stores the value; ShowTimeToAcqureOption decides whether the grid shows
        /// it, and GetTotalStepTime overwrites it with the base duration while _bUseTimeToAcquire
        /// is set.
        /// </summary>
        [Description("User controlled interval for how long to take data.")]
        [Browsable(true)]
        [DisplayName("Time to acquire data")]
        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        public TimeObservable TimeToAcquire
        {
            get
            {
                return this.timeToAcquire;
            }
            set
            {
                timeToAcquire = value;
            }
        }

        private void ClearObservableList()
        {
        }

        /// <summary>
        /// Returns null here; being virtual, a derived step can supply a list.
        /// </summary>
        protected virtual List<LabObservable> MakeCalculatedList(ObservableType type)
        {
            return null;
        }

        /// <summary>
        /// Calculated observables are computed on the fly from a temporary point that carries only
        /// the given time, converted to usec, so that time is the only point data the computation
        /// gets. All other observable types go to the base lookup by index.
        /// </summary>
        public override LabObservable GetObservable(
            ObservableInfo abcissaInfo,
            ObservableInfo ordinateInfo,
            LabObservable timeObservable,
            int index)
        {
            if (ordinateInfo.ObservableInfoType == ObservableInfoType.CALCULATED ||
                ordinateInfo.ObservableInfoType == ObservableInfoType.CALCULATED_MULTIPLE_DATA)
            {

                ECDataPoint tmpPoint = new ECDataPoint();
                tmpPoint.Time = timeObservable.getValue(TimeUnits.usec);
                return ordinateInfo.Processing(this, tmpPoint);
            }

            return base.GetObservable(abcissaInfo, ordinateInfo, timeObservable, index);
        }

        /// <summary>
        /// Both ClearData and MarkToClear do nothing when no data object exists; MarkToClear only
        /// raises a flag on it instead of clearing at once.
        /// </summary>
        public override void ClearData()
        {
            if (_dataNew != null)
            {
                _dataNew.ClearData();
            }
        }

        public override void MarkToClear()
        {
            if (_dataNew != null)
            {
                _dataNew.ClearFlag = true;
            }
        }

        /// <summary>
        /// Records whether time-to-acquire mode is on and shows or hides TimeToAcquire in the
        /// property grid to match.
        /// </summary>
        public void ShowTimeToAcqureOption(bool bShow)
        {
            _bUseTimeToAcquire = bShow;
            AttributeHelper.SetBrowsable(this, "TimeToAcquire", bShow);
            TimeToAcquire = timeToAcquire;
        }

        /// <summary>
        /// Uses the first ECInstrument in the list and does nothing if there is none or its link is
        /// missing or disconnected. It then keeps reading up to 10000 bytes at a time, with a
        /// timeout of 1000, discarding them until a read returns 0, and only after that stops
        /// caching on the link.
        /// </summary>
        public override void AfterRun(
            List<LabInstrument> instrumentList,
            LabControl parentCtl, BackgroundWorker worker)
        {
            ECInstrument ecInstrument = null;
            foreach (ILabInstrument item in instrumentList)
            {
                if (item is ECInstrument)
                {
                    ecInstrument = (ECInstrument)item;
                    break;
                }
            }

            if (ecInstrument == null) return;

            ComLink activeLink = ecInstrument.ActiveLink;
            if (activeLink == null || !activeLink.IsConnected()) return;

            // drain whatever is still pending on the link
            int bufferSize = 10000;
            byte[] buffer = new byte[bufferSize];
            while (activeLink.ReadBytes(bufferSize, buffer, 1000) != 0)
            {
            }
            activeLink.StopCaching();
        }

        /// <summary>
        /// A zero value is ignored. Otherwise the value is divided by sampling rate times average,
        /// rounded half up to a whole count with a minimum of one, and the binning becomes count
        /// times product in the unit of the value passed in. With sampling 4 usec and average 1, a
        /// request of 10 usec gives 2.5 + 0.5 = 3, so 12 usec; a request of 1 usec gives 0, so 4
        /// usec.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Category("Common")]
        [Description("The time interval in which a data point will be processed by the program. Its value is always the integer multiple of the value of the sampling rate")]
        public virtual TimeObservable BinningRate
        {
            get { return this._binningRate; }
            set
            {
                if (!(Utils.DoubleEqual(value.getValue(TimeUnits.usec), 0)))
                {
                    // Both sides are taken in usec here, so the ratio does not depend on the units
                    // the values were entered in.
                    int intBinningRate = (int)((value.getValue(TimeUnits.usec)) / (this._samplingRate.getValue(TimeUnits.usec) * this._samplingAverage) + 0.5);

                    TimeUnits unit = (TimeUnits)value.Unit;
                    if (intBinningRate == 0)
                    {
                        this._binningRate.Assign(
                            (this._samplingRate.Value * this._samplingAverage),
                            this._samplingRate.Unit);
                    }
                    else
                    {
                        // Assign takes the raw value in the sampling rate's unit, so the product
                        // is built in that unit and converted to the caller's unit afterwards.
                        this._binningRate.Assign(
                            (intBinningRate * this._samplingRate.Value * this._samplingAverage),
                            this._samplingRate.Unit);
                    }

                    //Finally, force the right unit
                    _binningRate.ConvertTo(unit);
                }
            }
        }

        /// <summary>
        /// Set by Run at the start of each run and serialized from version 3 on.
        /// </summary>
        [Browsable(true)]
        [Category("Common")]
        [DisplayName("TimeStamp of Experiment")]
        [RefreshProperties(RefreshProperties.All)]
        public DateTime StartTime
        {
            get { return this._startTime; }
            set { this._startTime = value; }
        }

        /// <summary>
        /// A zero value leaves the sampling rate unchanged, but the remaining checks still run.
        /// Burst mode is worked out afresh each time: on only for exactly 4 usec (limit 1000 ms) or
        /// 8 usec (limit 3000 ms). UpdateParameters runs last, so the duration is clipped against
        /// the new limit.
        /// </summary>
        [Category("Common")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [TypeConverter(typeof(SampleRateRangeConverter))]
        [Editor(typeof(System.Drawing.Design.UITypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Description("The time interval in which the instrument samples the data")]
        public override TimeObservable SamplingRate
        {
            get { return _samplingRate; }
            set
            {
                // I want to set the binning rate equal to sampling * average only if the binning rate is less 
                // than sampling rate
                if (!(Utils.DoubleEqual(value.getValue(TimeUnits.usec), 0)))
                {
                    _samplingRate = value;
                }

                // if binning rate gets smaller than sampling rate, we set the binning rate to be equal to 
                // sampling rate
                if ((_samplingRate.getValue(TimeUnits.usec) * _samplingAverage) > _binningRate.getValue(TimeUnits.usec))
                {
                    // Binning is raised, never lowered, here: sampling 2048 usec, average 1 and
                    // binning 1024 usec give a binning of 2048 usec, expressed in the sampling
                    // rate's unit.
                    _binningRate.Assign(
                            (_samplingRate.Value * this._samplingAverage),
                            this._samplingRate.Unit);
                }

                // check if burst mode applies
                _burstMode = false;
                // An exact comparison on the usec value, so 4.0 usec turns burst mode on and 4.1
                // usec does not.
                if (this._samplingRate.getValue(TimeUnits.usec) == 4)
                {
                    _burstMode = true;
                    _burstModeDuration.Unit = TimeUnits.msec;
                    _burstModeDuration.Value = BURSTMODE_DURATION_4;
                }
                else if (this._samplingRate.getValue(TimeUnits.usec) == 8)
                {
                    _burstMode = true;
                    _burstModeDuration.Unit = TimeUnits.msec;
                    _burstModeDuration.Value = BURSTMODE_DURATION_8;
                }

                UpdateParameters();
            }
        }
        #endregion
        #endregion
        #region CTOR

        /// <summary>
        /// Creates the step's own ECData first; passing false skips only the debug-logger setup.
        /// </summary>
        public ECAtomicStep(bool bInit = true)
        {
            _dataNew = new ECData(this);

            if (bInit)
            {
                CommonInit();
            }
        }

        /// <summary>
        /// Registers the raw State word as an ORIGINAL observable, then builds ten bit-flag infos,
        /// each with a mask and the State info as parent. The flag infos are at State_2, which
        /// Preprocessing, Processing and PostProcessing skip, so this class never computes them per
        /// point.
        /// </summary>
        protected void RegisterStateObservables()
        {
            ECStateObservableInfo infoState = new ECStateObservableInfo(
                ObservableState.State_1,
                ObservableTag.State,
                ObservableType.Rundata,
                typeof(int),
                NumericalUnits.N,
                AxisType.X,
                ObservableInfoType.ORIGINAL,
                string.Empty,
                false, false);

            this.RegisterObservable(infoState);

            // register parents
            ECStateBitObservableInfo infoRampStatus = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.RAMP_STATUS,
                (uint)0x00000800,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoRampCycle = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.RAMP_CYCLE,
                (uint)0x00001000,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoPulseStatus = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.PULSE_STATUS,
                (uint)0x00080000,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoPulseEdge = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.PULSE_EDGE,
                (uint)0x00100000,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoPulseSync = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.PULSE_SYNC_TOGGLE,
                (uint)0x00200000,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoWaveStatus = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.ARBITRARY_WAVEFORM_STATUS,
                (uint)0x00000800,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoWaveToggle = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.ARBITRARY_WAVEFORM_TOGGLE,
                (uint)0x00000800,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoCE_BIT = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.CE_BIT,
                (uint)0x00800000,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoCurrentRange = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.CURRENT_RANGE,
                (uint)0x00000008,
                infoState,
                string.Empty, true, true);

            ECStateBitObservableInfo infoFrequencyToggle = new ECStateBitObservableInfo(
                ObservableState.State_2,
                ObservableTag.FREQUENCY_TOGGLE,
                (uint)0x00004000,
                infoState,
                string.Empty, true, true);


            // Ten flags are added here. UnRegisterStateObservables removes the same ten.
            this.AddObservable(infoRampStatus);
            this.AddObservable(infoRampCycle);
            this.AddObservable(infoPulseStatus);
            this.AddObservable(infoPulseEdge);
            this.AddObservable(infoPulseSync);
            this.AddObservable(infoWaveStatus);
            this.AddObservable(infoWaveToggle);
            this.AddObservable(infoCE_BIT);
            this.AddObservable(infoCurrentRange);
            this.AddObservable(infoFrequencyToggle);
        }

        /// <summary>
        /// Undoes RegisterStateObservables, matching its two kinds of call: the State info is
        /// unregistered and the ten flags removed by tag.
        /// </summary>
        protected void UnRegisterStateObservables()
        {
            this.UnRegisterObservable(ObservableTag.State);
            // One removal for each flag added in RegisterStateObservables. Keep the tags matched
            // if flags are added or removed.
            foreach (string tag in new string[] { ObservableTag.RAMP_STATUS, ObservableTag.RAMP_CYCLE,
                ObservableTag.PULSE_STATUS, ObservableTag.PULSE_EDGE, ObservableTag.PULSE_SYNC_TOGGLE,
                ObservableTag.ARBITRARY_WAVEFORM_STATUS, ObservableTag.ARBITRARY_WAVEFORM_TOGGLE,
                ObservableTag.CE_BIT, ObservableTag.CURRENT_RANGE, ObservableTag.FREQUENCY_TOGGLE })
                this.RemoveObservable(tag);
        }

        /// <summary>
        /// A stream without a version key counts as version 1; samplingAverage is read from version
        /// 2 and startTime from version 3, while settle, data and bPlotSettleTimeGraph are read in
        /// every version, so SerializationInfo throws if one is absent. If binningRate or
        /// samplingRate is missing, samplingRate becomes 1024 usec and binning keeps whatever was
        /// read or its 1024 usec field default. CommonInit runs last.
        /// </summary>
        protected ECAtomicStep(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Any exception while reading the version, a missing key included, makes the stream
            // count as version 1.
            try
            {
                _localSerializationVersion_ECAtomicStep =
                    info.GetInt32("localSerializationVersion_ECAtomicStep");
            }
            catch(Exception e)
            {
                _localSerializationVersion_ECAtomicStep = 1;
            }
            if (_localSerializationVersion_ECAtomicStep >= 2)
            {
                this._samplingAverage = info.GetInt32("samplingAverage");
                _samplingAverage = 1;
            }
            if(_localSerializationVersion_ECAtomicStep >= 3)
            {
                _startTime = (DateTime)info.GetValue("startTime", typeof(DateTime));
            }
            _settle = (TimeObservable)info.GetValue("settle",
                           typeof(TimeObservable));
            _dataNew = (LabData)info.GetValue("data",
                           typeof(LabData));

            this.bAcquireSettleTimeData = (bool)info.GetValue("bPlotSettleTimeGraph", typeof(bool));

            // in the old step serialization, these two were not serialized
            try
            {
                _binningRate = (TimeObservable)info.GetValue("binningRate",
                                                 typeof(TimeObservable));
                _samplingRate = (TimeObservable)info.GetValue("samplingRate",
                                                 typeof(TimeObservable));
            }
            catch(SerializationException e)
            {
                // 1 << 10 is 1024, so sampling matches the binning field default.
                _samplingRate = new TimeObservable(1 << 10, TimeUnits.usec);
            }

            CommonInit();
        }

        /// <summary>
        /// Called from Serialization
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public override void 
        GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Always writes the current version together with every key, so a stream written here
            // passes every version gate in the deserialization constructor.
            base.GetObjectData(info, context);
            info.AddValue("localSerializationVersion_ECAtomicStep", currentSerializationVersion_ECAtomicStep);
            info.AddValue("settle", this._settle);
            info.AddValue("duration", this._duration);
            info.AddValue("data", _dataNew);
            info.AddValue("bPlotSettleTimeGraph", bAcquireSettleTimeData);
            info.AddValue("binningRate", this._binningRate);
            info.AddValue("samplingRate", this._samplingRate);
            info.AddValue("samplingAverage", this._samplingAverage);
            info.AddValue("startTime", this._startTime);
        }

        /// <summary>
        /// Only configures the debug logger: logging off, file name Debug.txt.
        /// </summary>
        protected void CommonInit()
        {
            DebugLogger.bLogging = false;
            DebugLogger.FileName = "Debug.txt";
        }
        #endregion

        /// <summary>
        /// The settle and duration lines come first, each ending in CRLF, then the base settings
        /// and one more CRLF; GetHeader puts this block at the top of each log file.
        /// </summary>
        public override string getSettingsString()
        {
            string buf = "";
            buf = "settle " + _settle.ToString() + "\r\n";
            buf = buf + "duration " + _duration.ToString() + "\r\n";
            buf += base.getSettingsString();
            buf += "\r\n";
            return buf;
        }

        public override string ToString()
        {
            return "ECStep";
        }

        /// <summary>
        /// Returns the base class's duration; in time-to-acquire mode it also copies that duration
        /// into TimeToAcquire, so calling it changes state.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            if (this._bUseTimeToAcquire)
            {
                this.TimeToAcquire = 
                    base.Duration;
            }
            return base.Duration;
        }

        /// <summary>
        /// Starts from the base duration via GetTotalStepTime. In burst mode a duration under the
        /// limit is kept and Duration made read-only, while one at or above the limit is cut to the
        /// limit, flagged as clipped and made editable. Outside burst mode Duration is always
        /// read-only.
        /// </summary>
        protected virtual void UpdateParameters()
        {
            // update duration
            _duration = this.GetTotalStepTime();

            if (this._burstMode == true)
            {
                //hardware requirement
                if (this._duration.getValue(TimeUnits.usec) < this._burstModeDuration.getValue(TimeUnits.usec))
                {
                    this._bClippedTime = false;
                    // make it read only
                    AttributeHelper.SetReadOnly(this, "Duration", true);
                }
                else
                {
                    this._bClippedTime = true;
                    this._duration = this._burstModeDuration;
                    AttributeHelper.SetReadOnly(this, "Duration", false);

                }
            }
            else
            {
                //not burst mode...normal, just use the new duration, duration readonly
                AttributeHelper.SetReadOnly(this, "Duration", true);
            }
        }

        /// <summary>
        /// Empty hooks; CommonDataProcessing calls SendStopExptCommand when the worker is
        /// cancelled.
        /// </summary>
        protected virtual void SendStartExptCommand(LabInstrument instrument) { }
        protected virtual void SendStopExptCommand(LabInstrument instrument) { }

        /// <summary>
        /// The start time is stamped before PrepareLogging because the log file name is built from
        /// it, and emptyReadCount is reset so the run starts with a full retry budget.
        /// </summary>
        protected override bool Run(
            List<LabInstrument> instrumentList,
            LabControl parentCtl, BackgroundWorker worker)
        {
            this.StartTime = System.DateTime.Now;
            emptyReadCount = 0;
            PrepareLogging();
            return base.Run(instrumentList, parentCtl, worker);
        }


        /// <summary>
        /// Formats one blob as a log line. Fixed format with nPrec 3 gives "F3", so 1.5 prints as
        /// +1.500; otherwise the pattern is "0." plus nPrec zeros plus "e+00", so 1234 with nPrec 3
        /// prints as +1.234e+03. Non-negative values get an explicit plus sign, since negatives
        /// already carry a minus. Each field is left-aligned in 18 characters, with delimiters
        /// between fields but none after the last, and the line ends in CRLF.
        /// </summary>
        protected string PrintLineData(
            LabDataBlob blob,
            DelType delType,
            uint nPrec,
            eFormatType eType)
        {
            string buf = "";
            string del;

            // Tab, space and comma map to their characters; any other delimiter type falls back to
            // a space.
            if (delType == DelType.TAB)
            {
                del = "\t";
            }
            else if (delType == DelType.SPACE)
            {
                del = " ";
            }
            else if (delType == DelType.COMMA)
            {
                del = ",";
            }
            else
            {
                del = " ";
            }

            string strFormat = "";

            if (eType == eFormatType.Fixed)
            {
                strFormat = string.Format("F{0}", nPrec);
            }
            else
            {
                strFormat = "0.";
                for (int i = 0; i < nPrec; i++)
                {
                    strFormat = strFormat + '0';
                }
                strFormat = strFormat + "e+00";
            }

            string strSign = "+";
            string everything = string.Empty;
            for (int i = 0; i < blob.Size; i++)
            {
                double val = 0;
                if (blob[i] != null)
                {
                    val = blob[i].Value;
                }
                if (val >= 0)
                {
                    strSign = "+";
                }
                else
                {
                    strSign = "";
                }

                // The State word prints as upper-case hex with at least four digits, so 2048
                // becomes 0800.
                if (blob[i].Tag != ObservableTag.State)
                {
                    everything = strSign + val.ToString(strFormat);
                    everything = string.Format("{0,-18}", everything);
                }
                else
                {
                    everything = ((uint)val).ToString("X4");
                    everything = string.Format("{0,-18}", everything);
                }
                buf += everything;

                if (i != (blob.Size - 1))
                {
                    buf += del;
                }
            }

            buf += "\r\n";
            return buf;
        }

        /// <summary>
        /// Does nothing unless a logger exists with logging on. The file goes in LogDir, named from
        /// ShortName and the start time with "/" and spaces turned into "_" and ":" into "-", so
        /// the time text adds no path or drive separators. If opening fails, logging is switched
        /// off so later writes are skipped.
        /// </summary>
        protected void PrepareLogging()
        {
            if (DataLogger == null) return;
            if (DataLogger.bLogging == false) return;

            string strFile, strTime;
            strTime = StartTime.ToString();
            strTime = strTime.Replace("/", "_");
            strTime = strTime.Trim().Replace(" ", "_").Replace(":", "-");
            strFile = this.DataLogger.LogDir + "\\" + this.ShortName + "_" + strTime + ".txt";
            this.DataLogger.FileName = strFile;
            if (this.DataLogger.Open() == false)
            {
                this.DataLogger.bLogging = false;
            }
        }
        #region methods
        /// <summary>
        /// Appends one line per buffered state word, as 8-digit hex plus its index; File.AppendText
        /// creates the file when it does not exist.
        /// </summary>
        public void DumpDataToFile(string strFileName)
        {
            StreamWriter stream = File.AppendText(strFileName);
            string everything = "";
            for(int i=0;i<frameBuffer.Count;i++)
            {
                uint val = (uint)(frameBuffer[i].State);
                string hex = val.ToString("X8");
                everything = "0X  " + hex + "   count= " + i.ToString() + "\r\n";
                stream.Write(everything);
            }

            stream.Flush();
            stream.Close();
        }

        /// <summary>
        /// Appends the string unchanged, creating the file when needed.
        /// </summary>
        public void DumpStringToFile(string dumpString,string strFileName)
        {
            StreamWriter stream = File.AppendText(strFileName);
            stream.Write(dumpString);
            stream.Flush();
            stream.Close();
        }

        #endregion

        /// <summary>
        /// Returns at once if the instrument or its link is null; otherwise the instrument is reset
        /// and its done flag cleared before Preprocessing. Each pass reads one batch: empty or null
        /// batches are retried up to a limit, and non-empty ones are processed, logged and
        /// reported. The loop ends on cancellation, the done flag, a skip request, the time limit
        /// or too many empty reads. Afterwards the link is stopped, the logger closed or flushed,
        /// the parent's sync event released and post-processed blobs reported.
        /// </summary>
        protected void CommonDataProcessing(
            ECInstrument instrument, 
            TimeObservable startTime,
            TimeObservable exptTime,
            BackgroundWorker worker,
            WaveType waveType)
        {
            if (instrument == null) return;

            ComLink activeLink = instrument.ActiveLink;
            if (activeLink == null) return;

            instrument.Reset();
            instrument.ExperimentDone = false;
            activeLink.ExtraStartInit();
            this.Preprocessing();
            bool bClearData = false;
            bool bHeader = false;
            bool bSkipData;
            ECDataPoint[] dataPointArray;
            for (;;)
            {
                if (worker.CancellationPending)
                {
                    this.SendStopExptCommand(instrument);
                    break;
                }

                // In time-to-acquire mode the limit is read again on every pass, so a change to
                // TimeToAcquire during the run applies from the next read.
                if (_bUseTimeToAcquire == true)
                {
                    exptTime = this.TimeToAcquire;
                }

                bSkipData = false;
                dataPointArray = 
                    ProcessFrameData(     
                    instrument, 
                    ref _elapsedTime, 
                    this.SamplingRate,
                    exptTime, 
                    ref bSkipData,
                    waveType);

                // An empty array with the done flag set ends the run; when the instrument asked to
                // skip, the pass is retried without counting as an empty read.
                if (
                      dataPointArray != null && dataPointArray.Length == 0
                    )
                {
                    if (instrument.ExperimentDone) // then we are done
                    {
                        break;
                    }
                    else
                    {
                        if (bSkipData)
                        {
                            continue;
                        }

                        emptyReadCount++;

                        // The retry limit grows with samples per bin: binning 1024 usec over
                        // sampling 8 usec gives 128, so 256 empty reads are allowed; 1024 over
                        // 1024 gives 1 and the floor of 30 applies. The division truncates, so
                        // 1000 over 3 gives 333.
                        long lSamples = 
                            ((long)(this.BinningRate.getValue(TimeUnits.usec)+0.5) /
                             (long)this._samplingRate.getValue(TimeUnits.usec));

                        long lMaxCount = 30;

                        if (lSamples > 30)
                        {
                            lMaxCount = lSamples * 2;
                        }

                        if (emptyReadCount < lMaxCount)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else if (dataPointArray == null)
                {
                    // A null batch counts the same way but waits 100 ms before retrying, whereas
                    // an empty array retries at once.
                    emptyReadCount++;
                    long lSamples =
                        ((long)(this.BinningRate.getValue(TimeUnits.usec)+0.5) /
                         (long)this._samplingRate.getValue(TimeUnits.usec));

                    long lMaxCount = 30;

                    if (lSamples > 30)
                    {
                        lMaxCount = lSamples * 2;
                    }

                    if (emptyReadCount < lMaxCount)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    else
                    {
                        // if it's wrong condition...oops...bye
                        break;
                    }
                }
                else
                {
                    // Any data restores the full empty-read budget. When the parent has BSync set,
                    // its sync event is signalled and the flag cleared, so later batches do not
                    // signal again unless BSync is set anew.
                    emptyReadCount = 0;
                    if (this.Parent != null && Parent.BSync == true)
                    {
                        Parent.getSyncEvent().Set();
                        Parent.BSync = false;
                    }

                    // Progress is elapsed over experiment time in ms as a whole percent capped at
                    // 100, so 750 ms of 3000 ms gives 25; a zero experiment time reports 100
                    // instead of dividing by zero.
                    int nProgress =
                        (Utils.DoubleEqual(0, exptTime.getValue(TimeUnits.msec)) == true) ?
                            100 : ((int)((this._elapsedTime.getValue(TimeUnits.msec)
                                     * 100) / exptTime.getValue(TimeUnits.msec)));
                    if (nProgress > 100)
                        nProgress = 100;
                    List<LabDataBlob> blobList = new List<LabDataBlob>();
                    TimeObservable observable = null;
                    for (int i = 0; i < dataPointArray.Length; i++)
                    {
                        LabDataBlob blob = new LabDataBlob();
                        // processing

                        this.Processing(blob, dataPointArray[i]);

                        // Processing inserts the time observable at index 0, so blob[0] is this
                        // point's time.
                        observable = (TimeObservable)blob[0];
                        blobList.Add(blob);

                        // In time-to-acquire mode the first point whose time reaches the limit is
                        // still kept, the rest of the batch is dropped and the skip flag set,
                        // which ends the loop below.
                        if ((_bUseTimeToAcquire) && 
                            (observable != null) &&
                            observable.getValue(TimeUnits.usec) >= exptTime.getValue(TimeUnits.usec))
                        {
                            bSkipData = true;
                            break;
                        }
                    }

                    if (blobList.Count > 0)
                    {
                        // bClearData acts as the header-written flag, so the header goes out with
                        // the first logged batch only.
                        LogData(ref bClearData, blobList);

                        worker.ReportProgress(nProgress, blobList.ToArray());
                        // Application.DoEvents pumps the message queue of the calling thread after
                        // each report.
                        Application.DoEvents();
                    }

                    blobList.Clear();

                    // Check for the cases where we want to check for wave duration
                    // OR
                    // time to acquire to determine clipping for time to acquire duration
                    if ((_bUseTimeToAcquire == true && 
                         (this._elapsedTime.getValue(TimeUnits.usec) - startTime.getValue(
                            TimeUnits.usec)) >= TimeToAcquire.getValue(TimeUnits.usec)) ||

                        (waveType == WaveType.eFreeRun &&
                        (_bUseTimeToAcquire == false && 
                        (this._elapsedTime.getValue(TimeUnits.usec) - startTime.getValue(
                            TimeUnits.usec)) >= exptTime.getValue(TimeUnits.usec))))
                    {
                        break;
                    }

                    // The done flag or a skip request, from the instrument or from the time check
                    // above, also ends the loop, after the batch has been reported.
                    if (instrument.ExperimentDone ||
                        bSkipData)
                    {
                        break;
                    }

                }
            }

            // Runs on every exit from the loop, cancellation and the empty-read limit included.
            activeLink.ExtraStopInit();

            // An open logger is closed with WaitClose; otherwise its buffered data is flushed.
            if (this.DataLogger != null &&
                this.DataLogger.bLogging)
            {
                if (this.DataLogger.bOpen == true)
                {
                    this.DataLogger.WaitClose();
                }
                else
                {
                    DataLogger.FlushData();
                }
            }

            // The parent's sync event is set whether or not BSync is, so anything waiting on it is
            // released even when no data arrived.
            if (this.Parent != null)
            {
                Parent.getSyncEvent().Set();
                Parent.BSync = false;
            }

            // Results from each info's post-processing are reported as one last batch at 100
            // percent.
            List<LabDataBlob> postProcessList = this.PostProcessing();
            if(postProcessList != null && postProcessList.Count > 0)
            {
                worker.ReportProgress(100, postProcessList.ToArray());
                Application.DoEvents();
            }

            postProcessList.Clear();
        }

        /// <summary>
        /// Builds the log header: the settings block with a blank line, then a column row taken
        /// from the first blob. The time column comes first whatever its slot, as its tag followed
        /// by (usec), and every other column is its tag followed by its unit in brackets, each
        /// left-aligned in 24 characters. With no blobs only the settings block is returned.
        /// </summary>
        string GetHeader(List<LabDataBlob> blobList)
        {
            string data1 = string.Empty;
            string data2 = string.Empty;

            string settingsString = getSettingsString() + "\r\n\r\n";

            if (blobList.Count < 1)
            {
                return settingsString;
            }

            LabDataBlob blob = blobList[0];
            for (int i = 0; i < blob.Size; i++)
            {
                if ((blob[i] != null) && (blob[i].Tag == ObservableTag.T))
                {
                    data1 = string.Format("{0,-24}", blob[i].Tag.ToString() + "(usec)");
                }
                else if (blob[i] != null)
                {
                    data2 += string.Format(
                        "{0,-24}",
                        blob[i].Tag.ToString() + "(" + blob[i].Unit.ToString() + ")");
                }
            }

            data2 += "\r\n\r\n";

            data2 = settingsString + data1 + data2;
            return data2;

        }

        /// <summary>
        /// Returns at once when logging is off. Otherwise the header is written once per run,
        /// guarded by the caller's flag, and each blob is copied into a new blob of
        /// StandardObservable values (tag, value, unit) before the copies go to AsyncLogData.
        /// </summary>
        protected void LogData(ref bool bHeader, List<LabDataBlob> blobList)
        {
            if ((this.DataLogger == null) || (this.DataLogger.bLogging == false))
            {
                return;
            }

            if (bHeader == false)
            {
                bHeader = true;
                string header = GetHeader(blobList);

                if ((this.DataLogger != null) && (this.DataLogger.bLogging == true))
                {
                    this.DataLogger.Write(header);
                }
            }

            LabDataBlob[] arrayBlob = new LabDataBlob[blobList.Count];
            for (int i = 0; i < blobList.Count; i++)
            {
                LabDataBlob newBlob = new LabDataBlob();
                for (int j = 0; j < blobList[i].Size; j++)
                {
                    // Values sampled at the pulse edges come only on some rows; the header's
                    // columns, taken from the first row, leave them out, as they do an empty slot.
                    if (blobList[i][j] == null || GetObservableInfo(blobList[i][j].Tag) is SampledNormalPulseObservableInfo)
                        continue;
                    LabObservable observable = new StandardObservable(blobList[i][j].Tag, blobList[i][j].Value, blobList[i][j].Unit);
                    newBlob.AddObservable(observable);
                }
                arrayBlob[i] = newBlob;
            }

            AsyncLogData(arrayBlob);
        }
        /// <summary>
        /// The lines are formatted and buffered on the calling thread. Writing the buffer out runs
        /// on a thread-pool thread via BeginInvoke, with RecordTimeStamp as the completion
        /// callback, and only when the logger's tick counter is enabled, logging is on and its
        /// Elapsed check passes.
        /// </summary>
        void AsyncLogData(LabDataBlob[] blobArray)
        {
            DelegateDataBlob del = new DelegateDataBlob(this.MakeLogString);

            // Formatted on this thread, so the lines keep their order and are all buffered before
            // the run closes the file.
            del(blobArray);

            if (this.DataLogger.EnabledTickCounter &&
                this.DataLogger.bLogging &&
                this.DataLogger.Elapsed)
            {
                DelegateLog del2 = new DelegateLog(WriteLog);

                del2.BeginInvoke(DataLogger.RecordTimeStamp,null);

            }
        }

        public void CleanTempData(IAsyncResult result)
        {
            LabDataBlob[] blobArray = 
                (LabDataBlob[])result.AsyncState;
        }
        /// <summary>
        /// Holds lockDataObject for the whole array but the logger's buffer lock only per line, so
        /// a writer can take the buffer between lines while two formatting calls still cannot
        /// interleave. Always returns true.
        /// </summary>
        bool MakeLogString(LabDataBlob[] blobArray)
        {
            lock (lockDataObject)
            {
                for (int k = 0; k < blobArray.GetLength(0); k++)
                {
                    DataLogger.LockBuffer();
                    string everything =
                        PrintLineData(blobArray[k],
                                      DataLogger.Delimiter,
                                      DataLogger.LogPrecision,
                                      DataLogger.FormatType);
                    DataLogger.AppendBuffer(everything);
                    DataLogger.UnLockBuffer();
                }
            }
            return true;
        }
        /// <summary>
        /// Writes out the logger's buffered text and returns the logger's result; AsyncLogData runs
        /// it asynchronously.
        /// </summary>
        bool WriteLog()
        {
            return DataLogger.Write();
        }

        /// <summary>
        /// Asks the instrument for the next batch, passing the step's binning rate, sampling
        /// average, settle time and settle-data flag with the given resolution and total time.
        /// startTime and bSkipPoints go by ref, so the instrument can advance the elapsed time and
        /// request a skip. A null result is passed back as null.
        /// </summary>
        protected ECDataPoint[] ProcessFrameData(
            ECInstrument instrument,
            ref TimeObservable startTime,
            TimeObservable resolution,
            TimeObservable totalTime,
            ref bool bSkipPoints,
            WaveType waveType = WaveType.eUnknown
            )
        {
            ECDataPoint[] dataPointArray =
                instrument.getDataPoints(ref startTime,
                                         resolution,
                                         _binningRate,
                                         _samplingAverage,
                                         totalTime,
                                         _settle, 
                                         _bacquiresettledata,
                                         ref bSkipPoints,
                                         waveType);
            if (waveType == WaveType.eInitialEdgeMarker)
            {
                this._bInitialEdgeMarker = instrument.BInitialEdgeMarker;
            }

            if (dataPointArray == null)
            {
                return null;
            }


            
            return dataPointArray;
        }

        /// <summary>
        /// Runs each visible info's preprocessing once before the loop, skipping State_2 infos.
        /// </summary>
        protected virtual void Preprocessing()
        {
            foreach (ObservableInfo item in _list)
            {
                if (item.ObsState != ObservableState.State_2
                    && item.BVisible == true)
                {
                    item.Preprocessing(this);
                }
            }
        }

        /// <summary>
        /// Builds one blob from a point by calling every non-State_2 info that is visible or
        /// ORIGINAL, so ORIGINAL infos are computed even when hidden. The time value is held back
        /// and inserted at index 0 after the loop, with the other values following in list order.
        /// Every ORIGINAL result, time included, is also stored in the step's data under its lock.
        /// </summary>
        protected virtual void Processing(LabDataBlob blob, LabDataPoint point)
        {
            LabObservable observableTime = null;
            foreach (ObservableInfo item in _list)
            {
                if (item.ObsState != ObservableState.State_2)
                {
                    if (item.BVisible == true
                        || item.ObservableInfoType == ObservableInfoType.ORIGINAL)
                    {
                        {
                            LabObservable observable =
                                item.Processing(this, point);
                            if (observable != null)
                            {
                                if (item.Tag == ObservableTag.T)
                                {
                                    observableTime = observable;

                                    // and then make sure the LabData also stores this observable as well.
                                    if (item.ObservableInfoType == ObservableInfoType.ORIGINAL)
                                    {
                                        _dataNew.LockData();
                                        _dataNew.StoreObservable(observable);
                                        _dataNew.UnlockData();
                                    }
                                }
                                else
                                {
                                    blob.AddObservable(observable);

                                    // and then make sure the LabData also stores this observable as well.
                                    if (item.ObservableInfoType == ObservableInfoType.ORIGINAL)
                                    {
                                        _dataNew.LockData();
                                        _dataNew.StoreObservable(observable);
                                        _dataNew.UnlockData();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            blob.InsertObservable(0, observableTime);
        }

        /// <summary>
        /// Gathers the blobs returned by each visible, non-State_2 info into one list; infos
        /// returning null add nothing, so the result may be empty but is never null.
        /// </summary>
        protected virtual List<LabDataBlob> PostProcessing()
        {
            List<LabDataBlob> blobList = new List<LabDataBlob>();

            foreach (ObservableInfo item in _list)
            {
                if (item.ObsState != ObservableState.State_2
                    && item.BVisible == true)
                {
                    List<LabDataBlob> list = item.PostProcessing(this);
                    if (list != null)
                    {
                        foreach (LabDataBlob blob in list)
                        {
                            blobList.Add(blob);
                        }
                    }
                }
            }
            return blobList;
        }

    }
}
