/*
 * Runs a QCM step in real or simulated mode and reports a frequency/resistance sample with a
 * progress percentage on every iteration until the step's total time is reached or the worker is
 * cancelled. Run finds the first QCMInstrument and calls QueryObservables each iteration, reading
 * the results back from the instrument panel, which that call updates. Elapsed time advances by
 * the gate value per iteration and each sample is stamped with it. VirtualRun replaces the
 * instrument with a synthetic frequency curve and a StepGenerator resistance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Timers;
using System.Diagnostics;
using System.Resources;


using ECUtilLib;
using BelraBex;

namespace MelroTor
{
    [Serializable()]
    public partial class QCMStep : QCMAction
    {


        protected enum SCALE
        {
            OSCILLOSCOPE,
            CAPACITANCE,
            FREQUENCYSHIFT

        }


        /// <summary>
        /// Returns false only when no QCMInstrument is present. Connection is not checked here, and
        /// failed queries arrive as values of 0.
        /// </summary>
        protected override bool Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
        {
            QCMInstrument instrument = null;
            foreach (LabInstrument anInstrument in instrumentList)
            {
                if (anInstrument is QCMInstrument)
                {
                    instrument = (QCMInstrument)anInstrument;
                    break;
                }
            }

            if (instrument == null) return false;

            ComLink aLink = (ComLink)instrument.ActiveLink;
            ClearData();
            // The clone keeps the previous elapsed value before the reset and is used as each
            // sample's Begin.
            TimeObservable _totalTime = GetTotalStepTime();
            TimeObservable _elapsed = (TimeObservable)_elapsedTime.Clone();
            _elapsedTime.Value = 0;

            do
            {
                if (worker.CancellationPending)
                {
                    break;
                }


                instrument.QueryObservables();

                QCMInstrumentPanel panel = (QCMInstrumentPanel)instrument.InstrumentPanel;
                // These are the values QueryObservables has just written into the panel.
                FrequencyObservable _frequency = new FrequencyObservable(ObservableTag.F, panel.Frequency);
                ResistanceObservable _resistance = new ResistanceObservable(ObservableTag.R, panel.Resistance);


                TimeObservable _step = new TimeObservable(_gateTimeActualValue, TimeUnits.msec);

                // No sleep is needed while elapsed is still below one gate value. With a gate of
                // 1000, the first pass goes from 0 to 1000 at once, and each later pass sleeps
                // 1000 ms before advancing.
                if (!(_elapsedTime.getValue(TimeUnits.msec) >= _gateTimeActualValue))
                {
                    _elapsedTime.Add(_step);
                }
                else
                {
                    System.Threading.Thread.Sleep(_gateTimeActualValue);
                    _elapsedTime.Add(_step);
                }


 
                // For example, 3000 ms of 12000 gives 25; a total of 0 gives 100.
                int _progress = (Utils.DoubleEqual(0,_totalTime.getValue(TimeUnits.msec))) ? 100 : (int)((_elapsedTime.getValue(TimeUnits.msec) * 100) / _totalTime.getValue(TimeUnits.msec));
                if (_progress > 100) _progress = 100;


                LabDataBlob dataBlob = new LabDataBlob();
                TimeObservable et = (TimeObservable)this._elapsedTime.Clone();
                // Time is stamped after the advance, so the first sample is labelled one gate
                // value in.
                et.Begin = _elapsed.Value;
                dataBlob.AddObservable(et);
                dataBlob.AddObservable((LabObservable)_frequency.Clone());
                dataBlob.AddObservable((LabObservable)_resistance.Clone());


                worker.ReportProgress(_progress, dataBlob);
                Application.DoEvents();

            }
            while (!(_elapsedTime.getValue(TimeUnits.msec) >= _totalTime.getValue(TimeUnits.msec))); // not yet completed
            return true;
        }


        /// <summary>
        /// Process a simulated run of this step producing synthetic data
        /// </summary>
        /// <param name="virtLink"></param>
        /// <param name="instrumentList"></param>
        /// <param name="parentCtl">parent control of this step</param>
        /// <returns></returns>
        public override bool VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            ClearData();


            TimeObservable _totalTime = GetTotalStepTime();
            TimeObservable _elapsed = (TimeObservable)_elapsedTime.Clone();

            StepGenerator genResistance = new StepGenerator();


            genResistance.X0 = 2000;
            genResistance.B = 0;

            genResistance.Duration = this.Duration;

            // The resistance generator's sampling rate is the GateTime index, not the actual gate
            // value.
            genResistance.SamplingRate = (double)GateTime;
            FrequencyObservable _frequency;
            ResistanceObservable _resistance;


            TimeObservable _step = new TimeObservable(_gateTimeActualValue, TimeUnits.msec);

            _elapsedTime.Value = 0;

            do
            {
                if (worker.CancellationPending)
                {
                    break;
                }
                    double resistance = genResistance.getValue(_elapsedTime.Value, _elapsedTime.Unit);


                     // Synthetic frequency. The cosine term divides by elapsed ms, taken as at least
                     // 1 ms so that elapsed 0 gives a finite value.
                     _frequency = new FrequencyObservable(ObservableTag.F, 5000 * Math.Exp(0 - _elapsedTime.getValue(TimeUnits.usec) / (1e13)) * Math.Cos(2 * 3.1415 * 10 / Math.Max(1.0, _elapsedTime.getValue(TimeUnits.msec))), 20000);
                     // Resistance is a tenth of the generator's output, with negative values
                     // clamped to 0; an output of 2000 gives 200.
                     _resistance = new ResistanceObservable(ObservableTag.R, 0.1 * Math.Max(resistance, 0), 0.1 * Math.Max(resistance, 0));



                int _progress = (Utils.DoubleEqual(0, _totalTime.getValue(TimeUnits.msec))) ? 100 : (int)((_elapsedTime.getValue(TimeUnits.msec) * 100) / _totalTime.getValue(TimeUnits.msec));
                if (_progress > 100) _progress = 100;
                // create new data entry

                LabDataBlob dataBlob = new LabDataBlob();

                TimeObservable et =(TimeObservable)this._elapsedTime.Clone();
                et.Begin = _elapsed.Value;
                dataBlob.AddObservable(et);
                dataBlob.AddObservable((LabObservable)_frequency.Clone());
                dataBlob.AddObservable((LabObservable)_resistance.Clone());


                // The blob is built before the advance, so simulated samples start at time 0,
                // unlike Run.
                _elapsedTime.Add(_step);

                // Sleeping one gate value per iteration paces the simulation in real time.
                System.Threading.Thread.Sleep((int)_step.Value);


                worker.ReportProgress(_progress, dataBlob);

                Application.DoEvents();
            }
            while (!(_elapsedTime.getValue(TimeUnits.msec) >= _totalTime.getValue(TimeUnits.msec))); // not yet completed
            return true;

        }

    } 

}
