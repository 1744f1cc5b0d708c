/*
 * Defines a timed QCM acquisition step with its duration, sampling rate, gate time and settle
 * time. It registers frequency, resistance and time observables and, for each point, feeds them
 * into a blob and the step's data store. The constructor creates the QCMData store, resolves the
 * gate value and registers the three observables through CommonInit. Processing runs once per
 * QCMDataPoint and walks the registered ObservableInfo list. Serialization saves the duration,
 * gate index and data, and the IStep members forward to the base class.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelraBex;
namespace MelroTor
{
    public partial class QCMStep : QCMAction, IStep
    {
        #region Private Variables
        /// <summary>
        /// Gate value looked up in _gatetable by the GateTime index. The setter, the constructor
        /// and the deserializing constructor each recompute it so it stays in step with the index.
        /// </summary>
        protected int            _gateTimeActualValue;
        #endregion

        #region Properties
        [Category("QCM Parameters"),
        ReadOnly(false),
        Description("Time duration of the QCM free run")]
        public override TimeObservable Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        [Browsable(true)]
        public override TimeObservable SamplingRate
        {
            get { return _samplingRate; }
            // The stored object and value are the same reference, so raising anything below 1024
            // usec to 1024 usec also changes what was stored. For example, 500 usec is kept as
            // 1024 usec.
            set
            {
                _samplingRate = value;
                if (value.getValue(TimeUnits.usec) < 1024.0)
                    value.Assign(1024.0, TimeUnits.usec);
            }
        }


        [Description("Select gate time"),
        TypeConverter(typeof(GateRangeConverter)),
        Category("QCM Settings"), DisplayName("Gate Time")]
        public int GateTime
        {
            get
            {
                return _gateTime;
            }

            // GateTime is an index, not the gate itself: 0, 1 and 2 select 100, 1000 and 10000
            // from _gatetable, and any other value throws IndexOutOfRangeException.
            set
            {
                _gateTime = value;
                this._gateTimeActualValue = this._gatetable[this._gateTime];
            }
        }

        #endregion

        #region Private Variables
        protected TimeObservable _elapsedTime = new TimeObservable(ObservableTag.T, 0.0, TimeUnits.msec);

        private int[] _gatetable = new int[] {100,
                                              1000,
                                              10000};
        /// <summary>
        /// The default index 1 gives an actual gate value of 1000.
        /// </summary>
        private int _gateTime = 1;

        private Dictionary<string, List<LabObservable>> _observableMap =
            new Dictionary<string, List<LabObservable>>();

        /// <summary>
        /// Empties the name-to-list map that RegisterObservableList fills.
        /// </summary>
        private void ClearObservableList()
        {
            this._observableMap.Clear();
        }

        #endregion
        #region QCM Discharge related step
        [Category("QCM Parameters"), Description("The settle time for QCM")]
        public virtual TimeObservable SettleTime
        {
            get
            {
                return _settle;
            }
            set
            {
                _settle = value;
            }
        }
     //We must use General Time unit for setting variables. Only display variables are allowed to use specific time unit instead 
        protected TimeObservable _settle = new TimeObservable(0.0, TimeUnits.sec);
        #endregion
    
        public QCMStep()
            :base()
        {
            _dataNew = new QCMData(this);
            this._gateTimeActualValue = this._gatetable[this._gateTime];
            CommonInit();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the name is already present.
        /// </summary>
        private void RegisterObservableList(ObservableType type, string name, List<LabObservable> list)
        {
            this._observableMap.Add(name, list);
        }

        #region Serialization stuffs
        /// <summary>
        /// The actual gate value is not saved, so it is rebuilt from the restored index. A stored
        /// index outside 0..2 makes deserialization throw.
        /// </summary>
        protected QCMStep(SerializationInfo info, StreamingContext context)
            : base (info, context)
        {
            _duration = (TimeObservable)info.GetValue("duration", typeof(  TimeObservable));
            _gateTime = (int)info.GetValue("gatetime", typeof(int));
            this._dataNew = (LabData)info.GetValue("data", typeof(LabData));
            this._gateTimeActualValue = this._gatetable[this._gateTime];
        }

        /// <summary>
        /// This method defind how we define serializtion for an object
        /// </summary>
        /// <param name="info">information we store</param>
        /// <param name="context">file content</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The keys written here must match those read by the deserializing constructor:
            // duration, gatetime and data.
            base.GetObjectData(info, context);

            info.AddValue("duration", this._duration);
            info.AddValue("gatetime", this._gateTime);
            info.AddValue("data", this._dataNew);
        }
        #endregion

        /// <summary>
        /// Registers frequency in Hz on the left axis, resistance in Ohm on the right axis and time
        /// in usec on the time axis. All three are selected and of kind Observable, so Processing
        /// handles each of them.
        /// </summary>
        protected void CommonInit()
        {
            this.RegisterObservable(
                new QCMLabObservableInfo(
                    ObservableState.Selected,
                    ObservableTag.F,
                    ObservableType.frequency,
                    FrequencyUnits.Hz,
                    typeof(double),
                    AxisType.LeftAxis,
                    ObservableInfoType.Observable));

            this.RegisterObservable(
                 new QCMLabObservableInfo(
                    ObservableState.Selected,
                    ObservableTag.R,
                    ObservableType.resistance,
                    ResistanceUnits.Ohm,
                    typeof(double),
                    AxisType.RightAxis,
                    ObservableInfoType.Observable));

            this.RegisterObservable(
                 new QCMLabObservableInfo(
                    ObservableState.Selected,
                    ObservableTag.T,
                    ObservableType.time,
                    TimeUnits.usec,
                    typeof(double),
                    AxisType.TimeAxis,
                    ObservableInfoType.Observable));

         }

        //**************Overrides/Aliases
        public override void ClearData()
        {
            // Clears the store now; GeneralRun calls this before Run on non-virtual links.
            if (this._dataNew != null)
            {
                this._dataNew.ClearData();
            }
        }

        /// <summary>
        /// Only raises ClearFlag on the store; the clearing itself is left to whatever reads that
        /// flag.
        /// </summary>
        public override void MarkToClear()
        {
            if (this._dataNew != null)
            {
                this._dataNew.ClearFlag = true;
            }
        }

        /// <summary>
        /// Returns the Duration object itself, not a copy.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            return this.Duration;
        }


        protected virtual void Preprocessing()
        {
    
        }
        /// <summary>
        /// For each enabled info that is visible or of kind Observable, builds an observable from
        /// the point. The time observable is held back and inserted at index 0 of the blob after
        /// the loop, so time comes ahead of the others, which follow in list order. Results of kind
        /// Observable are also stored in _dataNew, and each store is wrapped in LockData and
        /// UnlockData.
        /// </summary>
        protected virtual void Processing(LabDataBlob blob, QCMDataPoint point)
        {           
            LabObservable elapsed_time = null;
            foreach (ObservableInfo anInfo in this._list)
            {
                if (anInfo.ObsState == ObservableState.Disable)
                    continue;

                // A hidden entry is still processed when its kind is Observable.
                if (anInfo.BVisible ||
                    anInfo.ObservableInfoType == ObservableInfoType.Observable)
                {
                    LabObservable observable = anInfo.Processing(this, point);
                    if (observable is null)
                        continue;

                    if (anInfo.Tag == ObservableTag.T)
                    {
                        elapsed_time = observable;
                        //---Store those observables as the same purpose would be store in
                        //--LabAction._data  and the measurement tab for plotting
                        if (anInfo.ObservableInfoType == ObservableInfoType.Observable)
                        {
                            this._dataNew.LockData();
                            this._dataNew.StoreObservable(observable);
                            this._dataNew.UnlockData();
                        }

                    }
                    else
                    {
                        blob.AddObservable(observable);
                        //---Store those observables as the same purpose would be store in
                        //--LabAction._data  and the measurement tab for plotting
                        if (anInfo.ObservableInfoType == ObservableInfoType.Observable)
                        {
                            this._dataNew.LockData();
                            this._dataNew.StoreObservable(observable);
                            this._dataNew.UnlockData();

                        }
                    }
                }
            }

            blob.InsertObservable(0, elapsed_time);
        }

        /// <summary>
        /// The IStep members forward to the base implementations unchanged.
        /// </summary>
        void IStep.LockStepData()
        {
            base.LockStepData();
        }

        void IStep.UnlockStepData()
        {
            base.UnlockStepData();
        }

        List<LabObservable> IStep.getObservableList(ObservableInfo e)
        {
            return base.getObservableList(e);
        }

        List<LabObservable> IStep.getTimeStampList(ObservableInfo e)
        {
            return base.getTimeStampList(e);
        }

        List<LabObservable> IStep.getTimeStampList()
        {
            return base.getTimeStampList();
        }

        double IStep.GetObservableValue(ObservableInfo e)
        {
            return base.GetObservableValue(e);
        }
    } //public class QCMStep : QCMAction
}
