/*
 * Defines a setup step for an EC instrument that lasts only its settle time, ten seconds by
 * default, and runs once. Its property overrides hide most settings from the property grid and pin
 * several values. Run picks the first EC instrument in the list and calls the base run. It then
 * stops binary streaming on the instrument's active link and drains that port. Finally it sends a
 * new averaging exponent only when the instrument's current one does not match the sampling rate.
 * Stopping the step turns data streaming off.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Permissions;

using BelraBex;
using ECUtilLib;

namespace DorviDor
{
    [Serializable]
    public class ECSetupRun : ECBuiltinExpt, ISetup
    {
        public ECSetupRun()
        {
            _title = "EC301 Setup";
            // Assigning through the property rather than the field also runs UpdateParameters.
            SettleTime = new TimeObservable(10, TimeUnits.sec);
        }

        /// <summary>
        /// The class adds no serialized fields of its own, so deserialization is left entirely to
        /// the base class.
        /// </summary>
        protected ECSetupRun(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Pairs with the deserialization constructor: only base state is written.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override string ToString()
        {
            return "ECSetup Run";
        }

        [Category("General")]
        [Description("The title of the current step.")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // Pushes the new title to the parent control so the displayed step name stays
                // current.
                UpdateParentControl(this);
            }
        }

        /// <summary>
        /// The step time is the settle time alone, re-expressed in seconds; the default 10 s settle
        /// gives a 10 s step.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            return new TimeObservable(_settle.getValue(TimeUnits.sec), TimeUnits.sec);
        }

        [Browsable(false)]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The time interval in which a data point will be processed by the program. Its value is always the integer multiple of the value of the sampling rate multiply by the sampling Average number")]
        public override TimeObservable BinningRate
        {
            get
            {
                return _binningRate;
            }
            // Assignments are ignored, so the binning rate keeps whatever value the base holds.
            set
            {
            }
        }

        [Browsable(false)]
        [Category("Acquisition Parameters")]
        [DisplayName("Acquire settle data")]
        [Description("Display plot data during the settle time")]
        public override bool bAcquireSettleTimeData
        {
            get
            {
                // Settle data is never acquired for this step, and the setter discards any request
                // to change that.
                return false;
            }
            set
            {
            }
        }

        [Browsable(false)]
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

        [Browsable(false)]
        [Category("General")]
        [Description("Number of times to repeat this experiment")]
        public override int Repeat
        {
            get
            {
                // Fixed at a single run; assigned values are discarded.
                return 1;
            }
            set
            {
            }
        }

        [Browsable(false)]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("User defined duration of the experiment ")]
        [DisplayName("T1")]
        public override TimeObservable SettleTime
        {
            get
            {
                return _settle;
            }
            set
            {
                _settle = value;
                UpdateParameters();
            }
        }

        [Browsable(false)]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Time duration of this experiment")]
        [ReadOnly(true)]
        public override TimeObservable Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                // In burst mode the requested duration is capped at the burst-mode duration,
                // comparing both in microseconds. For example, 5 s against a 2 s burst limit
                // stores the 2 s value.
                if (_burstMode)
                {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
                        _duration = _burstModeDuration;
                    else
                        _duration = value;
                }
                else
                    _duration = value;
            }
        }

        protected override void SendStartExptCommand(LabInstrument instrument)
        {

        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.DataStreaming = false;
        }

        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                // The step fails quietly, returning false, when there is no list, no EC instrument
                // in it, or no active link.
                if (instrumentList == null)
                    return false;

                ECInstrument inst = null;
                foreach (ILabInstrument inlist in instrumentList)
                {
                    if (inlist is ECInstrument)
                    {
                        inst = (ECInstrument)inlist;
                        break;
                    }
                }

                if (inst == null)
                    return false;

                ComLink port = inst.ActiveLink;

                if (port == null)
                    return false;

                // The base run is called only after an instrument and port are known, and its
                // result is not checked.
                base.Run(instrumentList, parentCtl, worker);

                int BUFFSIZE = 10000;
                byte[] buff = new byte[BUFFSIZE];
                StringBuilder sb = new StringBuilder();
                // The average count is a quarter of the sampling interval in microseconds,
                // truncated; a 1000 µs interval gives 250.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);
                // Binary streaming is stopped first so the drain loop below can empty the port.
                port.Write(RemoteCommands.STOPBINARYDATA, true);
                int retVal = 0;
                int TotalCount = 0;
                // Reads in chunks of up to 10000 bytes and stops at the first read that returns
                // nothing, tallying the discarded bytes in TotalCount.
                while (true)
                {
                    retVal = port.ReadBytes(BUFFSIZE, buff, 1000);
                    if (retVal == 0)
                        break;
                    TotalCount = TotalCount + retVal;
                }
                port.ClearBuffer();
                int averaging;
                bool averageToPropValue = false;
                // The command is skipped when 2 raised to the instrument's exponent equals
                // _average; exponent 8 matches an average of 256. An average that is not a power
                // of two, such as 250, never matches, so the command is sent.
                if (inst.GetAveraging(out averaging))
                {
                    if (Math.Pow(2, averaging) == _average)
                        averageToPropValue = true;
                }
                if (!averageToPropValue)
                {
                    port.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR, true);
                    // Waits two seconds after sending the averaging command before continuing.
                    Thread.Sleep(2000);
                }

                // Elapsed time is reset before the step's timing values are taken.
                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;
                TimeObservable _maxRunduration = GetTotalStepTime();
                TimeObservable _halfElapseTime = (TimeObservable)_elapsedTime.Clone();
            }
            catch (Exception e)
            {
                // Any failure is shown to the user in a message box, and the step reports false.
                Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
        }

        public override void UnregisterObservables(LabProject project)
        {
            // Unregistering clears the base observables rather than calling a base unregister.
            base.ClearObservables();
        }

    }
}
