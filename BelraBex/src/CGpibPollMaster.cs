/*
 * Runs a background polling loop that repeatedly sends a query over an ECNIGPIBLink and reports
 * completion as an event. Start launches PollWorker on a thread-pool thread through the delegate's
 * BeginInvoke, carrying an AsyncOperation captured on the caller's context. Stop clears the loop
 * flag. PollCompletedCallback ends the call, clears the busy flag under _sync and posts
 * PollTaskCompleted back to the captured context, together with any exception the worker threw.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace BelraBex
{
    public class CGpibPollMaster
    {
        public event AsyncCompletedEventHandler PollTaskCompleted;
        private PollWorkerDelegate pollWorker;
        private bool bWorking;
        private bool _pollTaskIsRunning;
        private int byteIndex;

        private EventWaitHandle dataEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        // These two intended to synchronize access to this instance of the object
        private readonly object _sync = new object();
        private readonly object _byteSync = new object();

        private delegate void PollWorkerDelegate(CGpibPollMaster pollMaster);

        public ECNIGPIBLink link
        {
            get;
            set;
        }

        public bool IsBusy
        {
            get { return _pollTaskIsRunning; }
        }
        public int BytesToRead
        {
            get;
            set;
        }
        public void Start()
        {
            // The busy flag is set after BeginInvoke but inside the lock; the callback takes the
            // same lock to clear it, so the flag cannot be cleared before it is set, even if the
            // worker returns at once.
            lock (_sync)
            {
                if (_pollTaskIsRunning)
                {
                    throw new InvalidOperationException("The control is busy.");
                }
                AsyncOperation ao = AsyncOperationManager.CreateOperation(null);

                bWorking = true;
                if (pollWorker == null)
                {
                    pollWorker = PollWorker;
                }
                pollWorker.BeginInvoke(this, PollCompletedCallback, ao);


                _pollTaskIsRunning = true;
            }
        }

        public void PollCompletedCallback(IAsyncResult ar)
        {
            PollWorkerDelegate worker = (PollWorkerDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;
            AsyncOperation ao = (AsyncOperation)ar.AsyncState;
            // finish the asynchonous operation

            Exception error = null;
            try
            {
                worker.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            lock (_sync)
            {
                _pollTaskIsRunning = false;
            }

            AsyncCompletedEventArgs evt = new AsyncCompletedEventArgs(error, false, null);

            // Marshals the event to the context captured in Start (the UI thread under Windows
            // Forms) and ends the operation, so each Start needs a new AsyncOperation.
            ao.PostOperationCompleted(delegate(object e)
            {
                OnPollTaskCompleted((AsyncCompletedEventArgs)e);
            }, evt);
        }
        public void Stop()
        {
            bWorking = false;
        }
        private void PollWorker(CGpibPollMaster pollMaster)
        {
            if (link == null)
            {
                return;
            }

            byteIndex = 0;

            // Sends a query, then sleeps in 5 ms steps while the link reports data available, and
            // repeats until Stop clears bWorking.
            while (bWorking)
            {
                link.Write("polbda?\r\n", true);
                while (bWorking && IsDataInQueue())
                {
                    Thread.Sleep(5);
                }


            }
        }
        private bool IsDataInQueue()
        {
            return link.isDataAvalaible();
        }
        protected virtual void OnPollTaskCompleted(AsyncCompletedEventArgs e)
        {
            if (PollTaskCompleted != null)
            {
                PollTaskCompleted(this, e);
            }
        }
    }
}
