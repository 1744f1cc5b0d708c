/*
 * A free-run measurement step that finds the first electrochemical instrument in the list, flushes
 * leftover binary data from its link and matches the instrument's averaging to the sampling rate.
 * It then starts streaming, hands data processing to the inherited CommonDataProcessing, and stops
 * streaming even when processing throws. The run length is the settle time, or the duration when
 * burst mode is on. Property setters keep the modified flag, the parent control and the parameters
 * in step. The step also registers its write and read observables with their units and axes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

using ECUtilLib;
using BelraBex;

namespace DorviDor
{
    [Serializable]
    public class ECFreeRun : ECAtomicStep
    {
        /// <summary>
        /// Sets the default title and a 10 s settle time. The SettleTime setter runs, so
        /// UpdateParameters is also called here.
        /// </summary>
        public ECFreeRun()
            : base(true) {
            _title = "Free-run Step";
            SettleTime = new TimeObservable(10, TimeUnits.sec);
        }

        /// <summary>
        /// Deserialization constructor. GetObjectData adds no fields of its own, so all state comes
        /// from the base class.
        /// </summary>
        protected ECFreeRun(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        [Browsable(false)]
        public override bool IsModified {
            // Reports a change when either the step's own flag or its instrument settings are
            // modified. Null settings fall back to the step flag alone.
            get {
                if (_instrumentSettings != null) {
                    return _isModified || _instrumentSettings.IsModified;
                }
                return _isModified;
            }
            // Setting the flag also sets the same value on the instrument settings, so clearing
            // the step clears both.
            set {
                _isModified = value;
                if (_instrumentSettings != null) {
                    _instrumentSettings.IsModified = value;
                }
            }
        }


        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }


        public override string ToString() {
            return "ECFreeRun";
        }

        [Category("General"), Description("The title of the current step.")]
        public override string Title {
            get {
                return _title;
            }
            // After the title changes, the parent control is refreshed so the new title is shown.
            set {
                _title = value;
                this.UpdateParentControl(this);
            }
        }

        /// <summary>
        /// Builds a new object from the settle time in seconds, so callers cannot change _settle
        /// through the result. For example, a settle time of 10 s gives 10 s.
        /// </summary>
        public override TimeObservable GetTotalStepTime() {
            return new TimeObservable(_settle.getValue(TimeUnits.sec), TimeUnits.sec);
        }

        [Browsable(false)]
        [Description("Instrument Settings")]
        [Category("Instrument Settings")]
        [DisplayName("Parameters (Per experiment)")]
        public override ECInstrumentSettings InstrumentSettings {
            get {
                return _instrumentSettings;
            }
            set {
                _instrumentSettings = value;
            }
        }

        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("T1")]
        [Description("User defined duration of the experiment ")]
        public override TimeObservable SettleTime {
            get {
                return _settle;
            }
            // Any new settle time triggers UpdateParameters so that derived step values are
            // recalculated.
            set {
                _settle = value;
                UpdateParameters();
            }
        }


        [Description("Time duration of this experiment"), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), ReadOnly(true)]
        public override TimeObservable Duration {
            get {
                return _duration;
            }
            set {
                // In burst mode the duration is capped at the burst-mode duration, compared in
                // microseconds. For example, with a burst limit of 5 s, setting 8 s stores the
                // burst-mode duration, while 3 s is kept as given.
                if (_burstMode) {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec)) {
                        _duration = _burstModeDuration;
                    }
                    else {
                        _duration = value;
                    }
                }
                else
                    _duration = value;
            }
        }


        protected override void SendStartExptCommand(LabInstrument instrument) {
            if (instrument != null) {
                instrument.Prerun();
            }
            // Asks the instrument to send binary data and then starts caching on its active link,
            // so incoming samples are buffered for processing.
            instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
            instrument.ActiveLink.StartCaching();
        }

        protected override void SendStopExptCommand(LabInstrument instrument) {
            // Stops the binary stream and then marks the instrument as no longer streaming.
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
            instrument.DataStreaming = false;
        }

        /// <summary>
        /// Returns false if there is no list, no EC instrument or no active link, or if any
        /// exception is thrown, which is also shown in an error message box. It returns true once
        /// the stop command has been sent.
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker) {
            try {
                if (instrumentList == null) {
                    return false;
                }

                ECInstrument ecInstrument = null;
                // Only the first ECInstrument in the list is used. Any other instruments are
                // ignored here.
                foreach (ILabInstrument ins in instrumentList) {
                    if (ins is ECInstrument) {
                        ecInstrument = (ECInstrument)ins;
                        break;
                    }
                }

                if (ecInstrument == null) {
                    return false;
                }

                ComLink link = ecInstrument.ActiveLink;
                if (link == null) {
                    return false;
                }
                base.Run(instrumentList, parentCtl, worker);
                const int bufSize = 10000;
                byte[] buffer = new byte[bufSize];
                // The wanted averaging is a quarter of the sampling interval in microseconds. For
                // example, a 400 µs interval gives 100.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);

                // Stops any earlier stream and then reads in chunks of up to 10000 bytes until a
                // read returns nothing. This drains stale data before the link buffer is cleared.
                link.Write(RemoteCommands.STOPBINARYDATA, true);
                int readBytes = 0;
                int count = 0;

                while (true) {
                    readBytes = link.ReadBytes(bufSize, buffer, 1000);
                    if (readBytes == 0)
                        break;
                    else
                        count += readBytes;
                }
                link.ClearBuffer();

                int avg;
                // The instrument keeps averaging as a power of two. If it cannot be read, or 2 to
                // that power differs from _average, a new exponent is sent. For example, an
                // exponent of 6 gives 64, which differs from 100 and so forces an update. The 2 s
                // pause lets the instrument apply the setting.
                if (!ecInstrument.GetAveraging(out avg) || Math.Pow(2, avg) != _average) {
                    link.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR,
                               true);
                    Thread.Sleep(2000);
                }
                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;
                TimeObservable totTime = GetTotalStepTime();
                // The elapsed-time copy is taken after the reset to zero, so processing starts
                // from zero without sharing the step's own elapsed-time object.
                TimeObservable tWaveElapsedTime = _elapsedTime.Clone() as TimeObservable;
                // In burst mode the run length is the step duration, which the Duration setter has
                // already capped, instead of the settle time.
                if (BurstMode) {
                    totTime = _duration;
                }
                ecInstrument.BurstMode = BurstMode;
                // Start, processing and stop run in this order. If processing throws, the stop
                // command is still sent.
                SendStartExptCommand(ecInstrument);
                try {
                    CommonDataProcessing(ecInstrument, tWaveElapsedTime, totTime, worker, WaveType.eFreeRun);
                } finally {
                    SendStopExptCommand(ecInstrument);
                }
            }
            catch (Exception e) {
                Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        public override void RegisterObservables(LabProject project) {
            base.RegisterObservables(project);
            // Potential, current, time and temperature are written by this step. The potential and
            // current go on the two left axes, time on the x axis and temperature on the right
            // axis.
            RegisterObservable(new ECObservableInfo(ObservableState.Write, ObservableTag.E, ObservableType.eVoltage,
                                                    VoltageUnits.mV, typeof (double),
                                                    AxisType.eLeft01));
            RegisterObservable(new ECObservableInfo(ObservableState.Write, ObservableTag.I, ObservableType.eCurrent,
                                                    CurrentUnits.mA, typeof (double),
                                                    AxisType.eLeft02));
            RegisterObservable(new ECObservableInfo(ObservableState.Write, ObservableTag.T, ObservableType.eTime,
                                                    TimeUnits.usec, typeof (double),
                                                    AxisType.eX));
            RegisterObservable(new ECObservableInfo(ObservableState.Write, ObservableTag.TEMP,
                                                    ObservableType.eTemperature, TemperatureUnits.celcius,
                                                    typeof (double),
                                                    AxisType.eRight01));
            // The auxiliary voltage channels are read-only and share the first right axis with
            // temperature.
            RegisterObservable(new ECObservableInfo(ObservableState.Read, ObservableTag.S_AUX, ObservableType.eVoltage,
                                                    VoltageUnits.mV, typeof (double),
                                                    AxisType.eRight01));
            RegisterObservable(new ECObservableInfo(ObservableState.Read, ObservableTag.AUX1, ObservableType.eVoltage,
                                                    VoltageUnits.mV, typeof (double),
                                                    AxisType.eRight01));
            RegisterObservable(new ECObservableInfo(ObservableState.Read, ObservableTag.AUX2, ObservableType.eVoltage,
                                                    VoltageUnits.mV, typeof (double),
                                                    AxisType.eRight01));
            RegisterObservable(new ECObservableInfo(ObservableState.Read, ObservableTag.AUX3, ObservableType.eVoltage,
                                                    VoltageUnits.mV, typeof (double),
                                                    AxisType.eRight01));
            RegisterStateObservables();
        }

        public override void UnregisterObservables(LabProject project) {
            // Clears every registered observable, including those added by the base class,
            // whatever the project argument is.
            ClearObservables();
        }
    }
}
