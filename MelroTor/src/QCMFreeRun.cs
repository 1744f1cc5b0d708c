/*
 * Runs a free-running QCM acquisition step that samples frequency and resistance over the
 * instrument's link for the step's Duration. Run finds the first connected QCMInstrument and takes
 * a reading at time 0. It then starts a timer whose callback (RunMMTimer → RunCommon →
 * AcquireData) reads the link, queues points and sets DataEvent, while Run's own loop on the
 * worker thread drains the queue into LabDataBlobs and reports them. RunCommon sets StopEvent when
 * the duration is reached, the timer is disabled or cancellation is pending, which ends Run's
 * loop. rwLock guards the queue and readDataLock guards the latest readings, because producer and
 * consumer run on different threads. Virtual links are sent to VirtualRun, which reports synthetic
 * data instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Runtime.Serialization;
using System.Windows.Forms;

using ECUtilLib;
using BelraBex;


namespace MelroTor
{
    [Serializable()]
    public class QCMFreeRun : QCMStep
    {

        // variable definition for free-run
        private ThreadingObjectState ThreadingState = new ThreadingObjectState();
        /// <summary>
        /// Points produced on the timer thread and consumed by Run's loop; every access goes
        /// through LockBuffer/UnlockBuffer.
        /// </summary>
        private List<QCMDataPoint> m_pointList = new List<QCMDataPoint>();
        private System.Threading.Mutex gm;
        private DateTime _startTime;
        /// <summary>
        /// Latest frequency and resistance readings. A value of -1 means no valid reading, set at
        /// the start of Run and after any failed exchange. Both are guarded by readDataLock.
        /// </summary>
        private double Frequency = -1;
        private double Resistance = -1;
        /// <summary>
        /// Time in microseconds of the last queued fill point. AcquireData advances it by whole
        /// sampling intervals, so point times stay on a fixed grid however irregularly the timer
        /// fires.
        /// </summary>
        double latestSamplingTime = 0;
        /// <summary>
        /// Set by Run and read by the timer callback RunMMTimer, which receives no instrument
        /// argument.
        /// </summary>
        QCMInstrument instrument;
        #region background thread condition variables
        private BackgroundWorker _worker;
        /// <summary>
        /// Signalled by RunCommon to end Run's wait loop; it sits at index 1 of waitHandles.
        /// </summary>
        private ManualResetEvent StopEvent = new ManualResetEvent(false);
        bool m_boolStop = false;
        protected System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// A timeout of -1 waits indefinitely. ReaderWriterLock writer locks are reentrant on the
        /// owning thread.
        /// </summary>
        protected void LockBuffer()
        {
                    rwLock.AcquireWriterLock(-1);
        }
        protected void UnlockBuffer()
        {
            rwLock.ReleaseWriterLock();
        }
        /// <summary>
        /// Serialises the link exchange that updates Frequency/Resistance against the copying of
        /// that pair into fill points.
        /// </summary>
        protected System.Threading.ReaderWriterLock readDataLock = new System.Threading.ReaderWriterLock();
         protected void LockReadData()
        {
       readDataLock.AcquireWriterLock(-1);
     }
        protected void UnlockReadData()
        {
            readDataLock.ReleaseWriterLock();
        }

        protected System.Threading.ReaderWriterLock acquireLock = new System.Threading.ReaderWriterLock();
        protected void LockAcquire()
        {
            acquireLock.AcquireWriterLock(-1);
        }
        protected void UnlockAcquire()
        {
            acquireLock.ReleaseWriterLock();
        }


        /// <summary>
        /// Manual-reset, so it stays signalled until Run's loop resets it after draining the queue.
        /// </summary>
        private ManualResetEvent DataEvent = new ManualResetEvent(false);
        private ECUtilLib.CMMTimer _timer;
        /// <summary>
        /// Order matters: WaitAny returns the lowest signalled index, so DataEvent (0) wins over
        /// StopEvent (1).
        /// </summary>
        WaitHandle[] waitHandles;
        private System.Timers.ElapsedEventHandler timerHandler;
        #endregion

        public QCMFreeRun()
        {
            _title = "Free-run QCM Experiment";

            CommonInit();
        }
        /// <summary>
        /// Field initializers still run in this constructor, but waitHandles is only built in
        /// CommonInit, so both constructors must call it.
        /// </summary>
        protected QCMFreeRun(SerializationInfo info, StreamingContext context): base(info, context)
        {
            CommonInit();
        }

        /// <summary>
        /// Adds nothing beyond the base state; the run-time acquisition state here is not
        /// persisted.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
        public override void RegisterObservables(LabProject project)
        {
            return;
        }
        /// <summary>
        /// Builds waitHandles with DataEvent first and StopEvent second, which the exit test in Run
        /// depends on.
        /// </summary>
        protected void CommonInit()
        {
            base.CommonInit();

            waitHandles = new WaitHandle[] { DataEvent, StopEvent };
            _shortName = "freerun";
        }

        public override void Prerun()
        {
        }

        /// <summary>
        /// Returns false when there is no QCMInstrument or it is not connected. Otherwise it
        /// returns true once the loop ends, whether through the duration or through cancellation.
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            instrument = null;
            _worker = worker;
            /******** Instrument and Connection init ********/
            foreach (LabInstrument anInstrument in instrumentList)
            {
                if (anInstrument is QCMInstrument)
                {
                    instrument = (QCMInstrument)anInstrument;
                    break;
                }
            }
            if ((instrument == null) || (!instrument.IsConnected()))
            {
                return false;
            }

            ComLink aLink = (ComLink)instrument.ActiveLink;

            if (aLink is ECVirtualLink)
            {
              return this.VirtualRun((ECVirtualLink)aLink, instrumentList, parentCtl, worker);

            }
            else
            {
                // Sends the gate time to the instrument through its ActiveLink.
                instrument.SetGateTime(GateTime);
                double SamplingTime = _samplingRate.getValue(TimeUnits.msec);
                if (aLink == null)
                {
                    return false;
                }
                int nGateTime = instrument.GateTime;
                // Clears readings, the point queue and the time grid so that nothing from an
                // earlier run is carried into this one.
                Frequency = -1;
                Resistance = -1;
                m_boolStop = false;
                m_pointList.Clear();
                ClearData();
                latestSamplingTime = 0;

                // inter-locking mechanism
                if (Parent != null)
                {
                    // Waits at most 8000 ms for the parent's sync event; the result is ignored, so
                    // the run continues even on timeout.
                    Parent.getSyncEvent().WaitOne(8000);
                }
                // First acquisition at elapsed 0. No fill points are made because nElapsed > 0
                // fails, but the fresh reading is queued as a point at time 0 and DataEvent is
                // set, so the loop's first pass reports it. The sampling rate is passed in
                // microseconds, the unit AcquireData expects.
                AcquireData(0, _gateTimeActualValue, SamplingRate.getValue(TimeUnits.usec), aLink);
                // Cleared before the timer starts so that a stop signal left over from a previous
                // run cannot end this loop at once.
                StopEvent.Reset();
                ThreadingState._instrument = instrument;
                ThreadingState._worker = worker;

 #region _timer enabled
                // Created once and reused by later runs of this step.
                if (_timer == null)
                {
                    _timer = new ECUtilLib.CMMTimer(
                        new ECUtilLib.CMMTimer.TimerEventHandler(
                        this.RunMMTimer));
                }

                // The interval is the gate value capped at 10000, so 100 stays 100 and 20000
                // becomes 10000.
                int _interval = (_gateTimeActualValue > 10000) ? 10000 : _gateTimeActualValue;
                _timer.Interval = _interval;

                // Reference point for elapsed time in RunCommon; it must be set before the timer
                // starts.
                _startTime = DateTime.Now;
                _timer.Enabled = true;
                _timer.Start();

                List<LabDataBlob> dataBlobs = new List<LabDataBlob>();
                QCMDataPoint[] pts = null;
                // Exits only on index 1; WaitAny favours DataEvent, so queued points are drained
                // before the stop is seen.
                while (true)
                {
                    LabDataBlob dataBlob;
                    int index = WaitHandle.WaitAny(waitHandles);

                    // index==1 indicates, StopEvent has been set.
                    if (index == 1)
                    {
                        _timer.Stop();
                        break;
                    }


                    // The snapshot, the clear and DataEvent.Reset all happen under the lock. A Set
                    // from the producer therefore cannot land between the drain and the reset and
                    // be lost.
                    LockBuffer();
                    {

                        if ((m_pointList != null) && (m_pointList.Count > 0))
                        {
                            pts = m_pointList.ToArray();
                            m_pointList.Clear();
                            DataEvent.Reset();
                            // Released before processing and reporting so the timer thread is not
                            // blocked while blobs are built.
                            UnlockBuffer();

                            dataBlobs.Clear();

                            for (int i = 0; i < pts.Length; i++)
                            {
                                dataBlob = new LabDataBlob();
                                // Each queued point becomes its own blob, and the whole batch is
                                // reported in one ReportProgress call.
                                Processing(dataBlob, pts[i]);
                                dataBlobs.Add(dataBlob);
                            }
                            // Calling handler in Library to plot data
                            worker.ReportProgress(0, dataBlobs.ToArray());
                        }
                        else
                        {
                            // An empty signal is cleared too, or WaitAny would keep returning it
                            // and never see the stop.
                            DataEvent.Reset();
                            UnlockBuffer();
                        }


                    }
                }
                // The cancellation path of RunCommon leaves the timer enabled, so it is stopped
                // and disabled here. The duration path has already disabled it.
                if (_timer.Enabled)
                {
                    _timer.Stop();
                    _timer.Enabled = false;
                }

                timerHandler = null;
#endregion

                return true;
            }

        }

        /// <summary>
        /// Multimedia timer callback. Its arguments are ignored; it runs RunCommon on the timer's
        /// thread with the instrument and worker saved by Run.
        /// </summary>
        private void RunMMTimer(uint id, uint msg, ref int userCtx,int rsv1, int rsv2)
         {
             RunCommon(instrument, _worker);
         }

 
        // Timer_RunThread
        private void RunThreadingTimer(Object obj)
        {
            // State-object variant of the timer callback; objects that are not a
            // ThreadingObjectState are ignored.
            ThreadingObjectState state = obj as ThreadingObjectState;
            if (state != null)
            {
                RunCommon(state._instrument , state._worker);
            }
        }

		 /// <summary>
		 /// nElapsed and SamplingTime are both in microseconds. Returns false, with readings reset
		 /// to -1, if any link I/O or parse fails; filled-in points built before that are still queued.
		 /// </summary>
		 private bool AcquireData(double nElapsed, int nGateTime, double SamplingTime, ComLink aLink)
		 {
             // Worked example with SamplingTime 100000 µs, latestSamplingTime 200000 and nElapsed
             // 530000. nPosition is (530000−200000)/100000 = 3.3, truncated to 3, giving points at
             // 300000, 400000 and 500000. The 30000 µs remainder carries over to the next call.
             long nPosition=0;
             List<QCMDataPoint> pointList = null;
             long nDurationUsec  = (long)this.Duration.getValue(TimeUnits.usec);
             bool completed=false;
             bool failed=false;
             try
             {
                // Elapsed time past the step is clamped to the duration, and no new link read is
                // made. For example, a duration of 1000000 µs with elapsed 1050000 fills points
                // only up to 1000000.
                if (nElapsed > nDurationUsec)
                {
                    completed=true;
                    nElapsed = nDurationUsec;
                }
             


                nPosition = (long)((nElapsed - latestSamplingTime) / SamplingTime);
                if (nElapsed>0 && nPosition>0)
                {
                    pointList = new List<QCMDataPoint>();
                    // predictively filling data in
                    for (long i = 0; i < nPosition; i++)
                    {
                        QCMDataPoint point = new QCMDataPoint();
                        // Locked per point so each point gets a frequency and resistance from the
                        // same exchange.
                        LockReadData();
                        point.Frequency = this.Frequency;
                        point.Resistance = this.Resistance;
                        UnlockReadData();
                        latestSamplingTime += SamplingTime;
                        point.Time = latestSamplingTime;
                        pointList.Add(point);
                    }
                }

                StringBuilder sbStatus = new StringBuilder();


                if (!completed)
                {
                    // Held across both commands and both replies, so a concurrent AcquireData call
                    // cannot interleave its own exchange or copy a half-updated pair.
                    LockReadData();
                    {
                        // Both commands are written before either reply is read. The first reply
                        // line is parsed as frequency and the second as resistance, each read with
                        // a 2000 timeout. InvariantCulture makes '.' the decimal separator in
                        // every locale, and a non-numeric reply throws into the catch.
                        aLink.Write("F", true);
                        aLink.Write("R", true);

                        aLink.ReadLine(ref sbStatus, 2000);
                        this.Frequency = Convert.ToDouble(sbStatus.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        sbStatus.Clear();

                        aLink.ReadLine(ref sbStatus, 2000);
                        this.Resistance = Convert.ToDouble(sbStatus.ToString(), System.Globalization.CultureInfo.InvariantCulture);

                    }
                    UnlockReadData();

                    // Only at elapsed 0 is the fresh reading queued directly. Later readings reach
                    // the queue only through the next call's fill points. The int cast treats
                    // anything below 1 µs as zero.
                    if ((int)nElapsed == 0)
                    {
                        if (pointList == null)
                        {
                            pointList = new List<QCMDataPoint>();
                        }
                        QCMDataPoint newPoint = new QCMDataPoint();
                        newPoint.Frequency = this.Frequency;
                        newPoint.Resistance = this.Resistance;
                        newPoint.Time = nElapsed;
                        pointList.Add(newPoint);
                    }
                }

             }
             catch (Exception)
             {
                 // The exception may be thrown while readDataLock is held, either in the exchange
                 // or in the fill loop. It is released here so later calls do not block forever.
                 if (readDataLock.IsWriterLockHeld)
                 {
                     UnlockReadData();
                 }
                 // The -1 markers flow into the fill points of following calls until a read
                 // succeeds.
                 this.Frequency = -1;
                 this.Resistance = -1;
                 failed = true;
             }


             // Runs after failures too. DataEvent is set even when no points were added, and Run's
             // loop then resets it on the empty branch.
             LockBuffer();
             {
                 if (pointList != null)
                 {
                     m_pointList.AddRange(pointList);
                 }
                 DataEvent.Set();
             }
             UnlockBuffer();


            //end of AcquireData()

			return !failed;
		}
        /// <summary>
        /// Order of checks: if the timer is disabled or cancellation is pending, it signals stop
        /// without acquiring. Otherwise it acquires, then stops once the duration is reached.
        /// </summary>
        private void RunCommon(QCMInstrument instrument, BackgroundWorker _worker)
        {

            TimeSpan tSpan = new TimeSpan();
            DateTime tNow = DateTime.Now;
            tSpan = tNow.Subtract(this._startTime);

            // TotalMilliseconds is truncated before scaling, so 1234.7 ms becomes 1234000 µs.
            long _elapsedTime = (long)tSpan.TotalMilliseconds * 1000;
            if (!_timer.Enabled)
            {
                m_boolStop = true;
                StopEvent.Set();
                return;
            }

            if (_worker.CancellationPending)
            {
                m_boolStop = true;
                StopEvent.Set();
                return;
            }

            // The result is ignored; a failed read shows up only as -1 readings in later fill
            // points.
            AcquireData(_elapsedTime, _gateTimeActualValue, SamplingRate.getValue(TimeUnits.usec), instrument.ActiveLink);

            // Checked after acquiring, so the last call fills points up to the clamped duration
            // before StopEvent ends Run's loop.
            if (_elapsedTime >= this.Duration.getValue(TimeUnits.usec))
            {
                m_boolStop = true;
                _timer.Stop();
                _timer.Enabled = false;
                StopEvent.Set();
            }



        }
        /// <summary>
        /// Elapsed-event form of the callback with the instrument and worker passed in, forwarding
        /// to RunCommon.
        /// </summary>
        private void _timer_Elapsed(System.Object sender, System.Timers.ElapsedEventArgs e, QCMInstrument instrument, BackgroundWorker _worker)
        {
            RunCommon(instrument, _worker);
        }

        /// <summary>
        /// Simulates the step by stepping elapsed time by the gate value and reporting one
        /// synthetic frequency/resistance blob per step, until the total step time or cancellation.
        /// </summary>
        public override bool VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            ClearData();
         
            TimeObservable _totalTime = GetTotalStepTime();
            TimeObservable _elapsed = (TimeObservable)_elapsedTime.Clone();
            StepGenerator genFrequency = new StepGenerator();
            StepGenerator genResistance = new StepGenerator();



            genFrequency.X0 = 5000;
            genFrequency.B = 0;

            genFrequency.Duration = this.Duration;


            genResistance.X0 = 2000;
            genResistance.B = 0;

            genResistance.Duration = this.Duration;

            // Both generators are sampled at a spacing equal to the gate value.
            genFrequency.SamplingRate = (double)(_gateTimeActualValue);
            genResistance.SamplingRate = (double)(_gateTimeActualValue);

            // Each iteration advances elapsed by this many ms and sleeps the same amount, so the
            // simulation runs in real time.
            TimeObservable _sr = new TimeObservable((double)_gateTimeActualValue, TimeUnits.msec);

            
            _elapsedTime.Value = 0;
            genFrequency.NoiseAmplitude = .001;
            genResistance.NoiseAmplitude = .001;
            do
            {
                if (worker.CancellationPending)
                {
                    break;
                }
                double frequency = genFrequency.getValue(_elapsedTime.Value, _elapsedTime.Unit);
                double resistance = genResistance.getValue(_elapsedTime.Value, _elapsedTime.Unit);


                FrequencyObservable outputF = new FrequencyObservable(ObservableTag.F, frequency, FrequencyUnits.Hz);
                ResistanceObservable outputR = new ResistanceObservable(ObservableTag.R, resistance, ResistanceUnits.Ohm);


                // With 2500 ms elapsed of 10000 total, progress is 25. A total of 0 reports 100
                // rather than dividing by zero, and overshoot on the final step is capped at 100.
                int _progress = (ECUtilLib.Utils.DoubleEqual(0, _totalTime.getValue(TimeUnits.msec))) ? 100 : (int)((_elapsedTime.getValue(TimeUnits.msec) * 100) / _totalTime.getValue(TimeUnits.msec));
                if (_progress > 100) _progress = 100;

                LabDataBlob[] dataBlob = new LabDataBlob[1];

                // Clones are stored because _elapsedTime is advanced on the next lines and would
                // otherwise change the blob's time.
                TimeObservable et = ( TimeObservable) _elapsedTime.Clone();
                FrequencyObservable ff = (FrequencyObservable) outputF.Clone();
                ResistanceObservable rr = (ResistanceObservable)outputR.Clone();

          
                dataBlob[0] = new LabDataBlob();
                dataBlob[0].AddObservable(et);
                dataBlob[0].AddObservable(ff);
                dataBlob[0].AddObservable(rr);
        

                _elapsedTime.Add(_sr);
                System.Threading.Thread.Sleep((int)_sr.Value);
                worker.ReportProgress(_progress, dataBlob);
                // Pumps the message queue between steps.
                Application.DoEvents();

            }
            while (!(_elapsedTime.getValue(TimeUnits.msec) >= _totalTime.getValue(TimeUnits.msec))); // not yet completed

            return true;

        }

    }
}
