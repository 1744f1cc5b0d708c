/*
 * Replays a step's precomputed timestamps at wall-clock pace and feeds the resulting data blocks
 * to a BackgroundWorker. Run starts a 500 ms timer and then blocks on a data event or a stop
 * event. Each tick builds blocks for every timestamp whose time has passed, appends them to a
 * shared list under a writer lock and signals the data event. Run then drains the list under the
 * same lock and reports it through ReportProgress. A tick sets StopEvent when the timestamps run
 * out, the expiration time is reached, Stop is set or the worker is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading;
using System.ComponentModel;
using BelraBex;

namespace DorviDor
{
    public class CVirtualHelper
    {
        private List<LabObservable> timeStampList;
        private DateTime _startTime;
        private int _pointIndex;
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();
        
        /// <summary>
        /// Guards _points, which both the timer thread and the thread inside Run use. It is only
        /// ever taken as a writer lock, so it acts as a plain mutex.
        /// </summary>
        protected ReaderWriterLock rwLock = new ReaderWriterLock();
        private ManualResetEvent StopEvent = new ManualResetEvent(false);
        private ManualResetEvent DataEvent = new ManualResetEvent(false);
        private List<LabDataBlob> _points;
        
        private TimeObservable expTime;
        private int _bufferSize = 1024;
        private WaitHandle[] waitHandles;
        private bool _stop;

        /// <summary>
        /// Serializes tick handlers, because System.Timers.Timer can raise Elapsed on a new thread
        /// pool thread while an earlier handler is still running.
        /// </summary>
        protected ReaderWriterLock timerLock = new ReaderWriterLock();

        public CVirtualHelper()
        {
            // The order matters: WaitAny returns the index of the signalled handle, and Run treats
            // index 1 as stop and any other index as data.
            waitHandles = new WaitHandle[] { DataEvent, StopEvent };
            _points = new List<LabDataBlob>();
        }

        public void LockBuffer()
        {
            rwLock.AcquireWriterLock(-1);
        }

        public void UnlockBuffer()
        {
            rwLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Setting Stop to true does not wake Run directly; the next tick sees it and sets
        /// StopEvent, so Run returns within about one timer interval.
        /// </summary>
        public bool Stop
        {
            set { _stop = value; }
            get { return _stop; }
        }

        public void LockTimer()
        {
            timerLock.AcquireWriterLock(-1);
        }

        public void UnlockTimer()
        {
            timerLock.ReleaseWriterLock();
        }

        public bool Run(ECInstrument instrument, BackgroundWorker worker, LabAction action)
        {
            LabAtomicStep act = action as LabAtomicStep;
            if (act == null) return false;

            timeStampList = act.getTimeStampList();

            _pointIndex = 0;
            int progressInterval = 500; // in ms
            List<LabDataBlob> bDataValues = new List<LabDataBlob>();

            // The lambda captures the worker and the action so the handler receives them. Keeping
            // the delegate in a local lets the cleanup unsubscribe that same delegate, so repeated
            // Run calls do not pile up handlers.
            ElapsedEventHandler OnTimerElapsed = new ElapsedEventHandler((sender, e) => _timer_Elapsed(sender, e, worker, action));

            //set the expiration time for the action
            if (timeStampList.Count == 0)
            {
                // With no timestamps the step's total time becomes the limit, but the first tick
                // then stops at once, because _pointIndex 0 is already past the end of the list.
                this.expTime = action.GetTotalStepTime();
            }
            else
            {
                this.expTime = (TimeObservable)timeStampList[timeStampList.Count - 1];
            }
            this._startTime = DateTime.Now;
            _timer.Elapsed += OnTimerElapsed;
            _timer.Interval = progressInterval;
            StopEvent.Reset();
            DataEvent.Reset();

            _timer.Enabled = true;
            _timer.Start();
            
            _stop = false;
            while (!_stop)
            {
                //Wait for Timer or Stop Signal
                int indx = WaitHandle.WaitAny(waitHandles);
                if (indx == 1)
                {
                    // stop event
                    _timer.Stop();
                    _timer.Enabled = false;
                    break;
                }
                else
                {
                    LockBuffer();
                    if (_points != null && _points.Count > 0)
                    {
                        bDataValues.Clear();
                        bDataValues.AddRange(_points);
                        _points.Clear();
                        // The reset happens under the buffer lock because the handler only sets
                        // DataEvent while holding it, which keeps the event in step with whether
                        // _points holds data. The lock is released before ReportProgress so a slow
                        // progress handler does not hold up the timer thread.
                        DataEvent.Reset();
                        UnlockBuffer();

                        worker.ReportProgress(0, bDataValues.ToArray());
                    }
                    else
                        UnlockBuffer();
                }
            }

            //cleanup
            if (_timer.Enabled) _timer.Enabled = false;
            _timer.Elapsed -= OnTimerElapsed;
            
            return true;
        }

        // Timer callback. Periodically fetch data on user-selected variables
        private void _timer_Elapsed(object sender, ElapsedEventArgs e, BackgroundWorker _worker, LabAction action)
        {
            LockTimer();

            LabAtomicStep act = action as LabAtomicStep;

            if (!_timer.Enabled || _pointIndex >= timeStampList.Count() || timeStampList[_pointIndex].getValue(TimeUnits.usec) >= this.expTime.getValue(TimeUnits.usec))
            {
                this._stop = true;
                StopEvent.Set();
                _timer.Stop();
                UnlockTimer();
                return;
            }

            if (this._stop)
            {
                _timer.Stop();
                StopEvent.Set();
                UnlockTimer();
                return;
            }

            if (_worker.CancellationPending)
            {
                this._stop = true;
                StopEvent.Set();
                _timer.Stop();
                UnlockTimer();
                return;
            }

            TimeSpan span = new TimeSpan();

            span = DateTime.Now.Subtract(_startTime);
            // Elapsed wall time, truncated to whole milliseconds, decides which timestamps are
            // due. With timestamps every 100 ms starting at 0 and a first tick at about 500 ms,
            // the points at 0, 100, 200, 300 and 400 are emitted.
            int period = (int)span.TotalMilliseconds;

            {
                bool ready = true;
                while (ready)
                {
                    LockBuffer();
                    int num = 0;
                    List<ObservableInfo> observables = action.getObservableInfoList();
                    List<ObservableInfo> transients = new List<ObservableInfo>();
                    ObservableInfo timeInfo = action.GetObservableInfo(ObservableTag.T);
                    // Only Dependent observables get a value computed for each point; the
                    // timestamp itself is added directly as the first entry of each block.
                    foreach (ObservableInfo info in observables)
                    {
                        if (info.ActiveState == ObservableState.Dependent ) 
                            transients.Add(info);
                    }

                    if (timeStampList != null)
                    {
                        while (_pointIndex < timeStampList.Count && timeStampList[_pointIndex].getValue(TimeUnits.msec) < period && num < _bufferSize)
                        {
                            LabDataBlob block = new LabDataBlob();
                            block.AddObservable(timeStampList[_pointIndex]);

                            foreach (ObservableInfo infoT in transients)
                            {
                                LabObservable lo = act.GetObservable(timeInfo, infoT, timeStampList[_pointIndex], _pointIndex);
                                if (lo != null)
                                {
                                    block.AddObservable(lo);
                                }
                            }

                            _points.Add(block);
                            _pointIndex++;
                            num++;
                        }

                        if (_points.Count > 0) DataEvent.Set();
                    }
                    // Another pass is needed only when the inner loop stopped at the _bufferSize
                    // cap of 1024 with more due points left. For example, 2500 due points take
                    // three passes of 1024, 1024 and 452, and the buffer lock is released between
                    // passes.
                    if (_pointIndex >= timeStampList.Count || timeStampList[_pointIndex].getValue(TimeUnits.msec) >= period)
                        ready = false;
                    UnlockBuffer();
                }
                UnlockTimer();
            }
        }//end func _timer_Elapsed
    }
}
