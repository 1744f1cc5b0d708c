/*
 * Checks that a plain QCM step, a QCM free-run step and an SR780 sweep come back from
 * Utils.DeepClone, used here as the save-and-load round trip, with their settings and sorted
 * observable tags unchanged.
 */
using System.Linq;
using BelraBex;
using ECUtilLib;
using MelroTor;
using ZenteNia;
using Xunit;

namespace Tests
{
    public class QcmSr780Tests
    {
        /// <summary>
        /// Sorting makes tag comparisons independent of the order the list is returned in.
        /// </summary>
        static string[] Tags(LabAction action)
        {
            return action.getObservableInfoList().Select(i => i.Tag).OrderBy(t => t).ToArray();
        }

        [Fact]
        public void QcmStepsKeepGateTimeDurationAndTitleThroughSaveAndLoad()
        {
            // Both step types must report exactly the tags F, R and T after loading.
            QCMStep[] steps = { new QCMStep(), new QCMFreeRun() };
            for (int n = 0; n < steps.Length; n++)
            {
                steps[n].Title = "Step " + n;
                // Values differ per step, so step 1 expects gate time 2 and a 31 s duration.
                steps[n].GateTime = 2 * n;
                steps[n].Duration = new TimeObservable(30 + n, TimeUnits.sec);
                QCMStep loaded = Utils.DeepClone(steps[n]);
                Assert.Equal("Step " + n, loaded.Title);
                Assert.Equal(2 * n, loaded.GateTime);
                // Compared to nine decimal places because the duration is read back in seconds as
                // a double.
                Assert.Equal(30.0 + n, loaded.Duration.getValue(TimeUnits.sec), 9);
                Assert.Equal(new[] { ObservableTag.F, ObservableTag.R, ObservableTag.T }.OrderBy(t => t), Tags(loaded));
            }
        }

        [Fact]
        public void Sr780SweepKeepsItsLocalSettingsThroughSaveAndLoad()
        {
            SR780Sweep sweep = new SR780Sweep();
            SR780InstrumentSettings s = sweep.InstrumentSettings;
            s.FrequencyStart = 5;
            s.FrequencyStop = 5000;
            s.PointNumber = 12;
            s.FreqType = SR780Instrument.FrequencyType.Linear;
            s.Range2 = 0.5f;
            s.Coupling1 = SR780Instrument.ChannelCoupling.AC;
            s.UserConstant = 3;

            SR780Sweep loaded = Utils.DeepClone(sweep);
            s = loaded.InstrumentSettings;
            Assert.Equal(5.0, s.FrequencyStart);
            Assert.Equal(5000.0, s.FrequencyStop);
            Assert.Equal(12, s.PointNumber);
            Assert.Equal(SR780Instrument.FrequencyType.Linear, s.FreqType);
            Assert.Equal(0.5f, s.Range2);
            Assert.Equal(SR780Instrument.ChannelCoupling.AC, s.Coupling1);
            Assert.Equal(3, s.UserConstant);
            Assert.True(s.BLocal);
            // The loaded settings must point to the loaded sweep, not the original.
            Assert.Same(loaded, s.Experiment);
            Assert.Equal(Tags(sweep), Tags(loaded));
        }
    }
}
