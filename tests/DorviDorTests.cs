/*
 * Checks the experiments' rules: parameter validation against the range, feedback mode and
 * booster, linked timing parameters, frequency limits, and settings that must survive
 * Utils.DeepClone. Errors returns only the message text. In that text each failing parameter adds
 * one line ending in \n, in a fixed order, and an empty string means valid.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using BelraBex;
using ECUtilLib;
using DorviDor;
using Xunit;

namespace Tests
{
    public class DorviDorTests
    {
        static string Errors(ECAction action)
        {
            string errors;
            // The bool result is dropped. The callers compare only the text.
            action.CheckParametersValidity(out errors);
            return errors;
        }

        [Fact]
        public void CvChecksTheSweepRateAsPotentiostatAndTheCurrentsAsGalvanostat()
        {
            ECCv cv = new ECCv();
            // Before the switch to galvanostat, only VRate is reported although I1 is 2, because
            // currents are not checked there. 0.01 in the default unit is outside the rate range,
            // while 50 mV/s is inside it.
            cv.VRate.Value = 0.01;
            cv.I1.Value = 2;
            Assert.Equal("VRate is not in the rate range\n", Errors(cv));
            cv.VRate = new VRateObservable(50, VRateUnits.mVps);
            Assert.Equal(string.Empty, Errors(cv));

            cv.I1.Value = 0.5;
            cv.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            // In galvanostat mode, I1 = 2 fails the current range and IRate 5000 fails the rate
            // range. -0.5 and 50 pass.
            cv.I1.Value = 2;
            cv.IRate.Value = 5000;
            Assert.Equal("I1 is not in the current range\nIRate is not in the rate range\n", Errors(cv));
            cv.I1.Value = -0.5;
            cv.IRate.Value = 50;
            string error;
            Assert.True(cv.CheckParametersValidity(out error));

            // a smaller range refuses what the 1 A range took; a 5 A booster takes 2 A
            cv.InstrumentSettings.currentRangeIndex = 3;
            Assert.Equal("I1 is not in the current range\nI2 is not in the current range\nIRate is not in the rate range\n", Errors(cv));
            cv.InstrumentSettings.BoosterIndex = (int)ECInstrumentSettings.boosterType.booster5A;
            cv.I1.Value = 2;
            Assert.True(cv.CheckParametersValidity(out error));
        }

        [Fact]
        public void DifferentialPulseRefusesAStepThatPointsAwayFromTheEnd()
        {
            ECDifferentialPulse dp = new ECDifferentialPulse();
            // E3 at -400 makes E1's check fail with one message that names all three. Moving E2 to
            // -20 then makes the whole set valid.
            dp.E3.Value = -400;
            string error;
            Assert.False(dp.CheckParameterValidity(dp.E1, "E1", out error));
            Assert.Equal("mutually exclusive parameters: E1,E2,E3", error);
            dp.E2.Value = -20;
            Assert.True(dp.CheckParametersValidity(out error));
        }

        [Fact]
        public void NormalPulseTimesItsStepsAndKeepsTsWithinT2()
        {
            ECNormalPulse np = new ECNormalPulse();
            // settle is what the total holds beyond 8 steps of 400 ms. With 3 steps the total
            // becomes 1200 ms plus settle, and E3 becomes 300 mV.
            double settle = np.GetTotalStepTime().getValue(TimeUnits.msec) - 8 * 400;
            np.StepsE = 3;
            Assert.Equal(3 * 400 + settle, np.GetTotalStepTime().getValue(TimeUnits.msec), 6);
            Assert.Equal(300.0, np.E3.getValue(VoltageUnits.mV), 6);

            // Ts is capped at T2: T2 = 5 ms pulls Ts to 5 ms, and a later 50 ms is cut to 5. With
            // T2 at 200 ms, a Ts of 20 ms is kept and survives the copy.
            np.T2 = new TimeObservable(5, TimeUnits.msec);
            Assert.Equal(5.0, np.Ts.getValue(TimeUnits.msec), 6);
            np.Ts = new TimeObservable(50, TimeUnits.msec);
            Assert.Equal(5.0, np.Ts.getValue(TimeUnits.msec), 6);

            np.T2 = new TimeObservable(200, TimeUnits.msec);
            np.Ts = new TimeObservable(20, TimeUnits.msec);
            Assert.Equal(20.0, Utils.DeepClone(np).Ts.getValue(TimeUnits.msec), 6);
        }

        [Fact]
        public void SweepSineClampsEachFrequencyToTheInstrumentLimits()
        {
            ECSweepSine eis = new ECSweepSine();
            // A 200 kHz start is cut to 102400 Hz and a 10 Hz stop is kept. A 0.0001 Hz stop is
            // raised to 0.001 Hz.
            eis.FrequencyStart = new FrequencyObservable(200, FrequencyUnits.kHz);
            eis.FrequencyStop = new FrequencyObservable(10, FrequencyUnits.Hz);
            Assert.Equal(102400.0, eis.FrequencyStart.getValue(FrequencyUnits.Hz), 6);
            Assert.Equal(10.0, eis.FrequencyStop.getValue(FrequencyUnits.Hz), 6);
            eis.FrequencyStop = new FrequencyObservable(0.0001, FrequencyUnits.Hz);
            Assert.Equal(0.001, eis.FrequencyStop.getValue(FrequencyUnits.Hz), 9);

            eis.AverageNumber = 3;
            eis.I0 = new CurrentObservable(20, CurrentUnits.nA);
            eis.IOffset = new CurrentObservable(1, CurrentUnits.uA);
            // AverageNumber, I0 and IOffset must come back in their own units.
            ECSweepSine loaded = Utils.DeepClone(eis);
            Assert.Equal(3, loaded.AverageNumber);
            Assert.Equal(20.0, loaded.I0.getValue(CurrentUnits.nA), 6);
            Assert.Equal(1.0, loaded.IOffset.getValue(CurrentUnits.uA), 6);
        }

        [Fact]
        public void CvSurvivesSaveAndLoad()
        {
            ECCv cv = new ECCv();
            cv.Title = "Scan A";
            cv.E2 = new VoltageObservable(0.8, VoltageUnits.V);
            cv.I2 = new CurrentObservable(50, CurrentUnits.mA);
            cv.VRate = new VRateObservable(50, VRateUnits.mVps);
            cv.Cycles = 3;
            cv.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            cv.InstrumentSettings.currentRangeIndex = 1;

            // Each setting must come back from the copy. Cycles is unsigned, hence 3u. The copy's
            // InstrumentSettings.Experiment points at the copy, not at the original.
            ECCv loaded = Utils.DeepClone(cv);
            Assert.Equal("Scan A", loaded.Title);
            Assert.Equal(800.0, loaded.E2.getValue(VoltageUnits.mV), 6);
            Assert.Equal(50.0, loaded.VRate.getValue(VRateUnits.mVps), 6);
            Assert.Equal(3u, loaded.Cycles);
            Assert.Equal(eFeedbackType.eGalvanostatMode, loaded.InstrumentSettings.ControlLoopSettings.feedbacktype);
            Assert.Equal(1, loaded.InstrumentSettings.currentRangeIndex);
            Assert.Equal(50.0, loaded.I2.getValue(CurrentUnits.mA), 6);
            Assert.Same(loaded, loaded.InstrumentSettings.Experiment);

            // Tags are sorted so that the comparison ignores order. CALC_E must be among them.
            string[] tags = cv.getObservableInfoList().Select(i => i.Tag).OrderBy(t => t).ToArray();
            Assert.Contains(ObservableTag.CALC_E, tags);
            Assert.Equal(tags, loaded.getObservableInfoList().Select(i => i.Tag).OrderBy(t => t).ToArray());

            // With a booster, the loop bandwidth chosen in its table is kept too.
            cv.InstrumentSettings.BoosterIndex = (int)ECInstrumentSettings.boosterType.booster5A;
            // Set after the booster is chosen. It must survive the copy along with BoosterIndex.
            cv.InstrumentSettings.ControlLoopSettings.controlLoopBandwidth = 3;
            loaded = Utils.DeepClone(cv);
            Assert.Equal((int)ECInstrumentSettings.boosterType.booster5A, loaded.InstrumentSettings.BoosterIndex);
            Assert.Equal(3, loaded.InstrumentSettings.ControlLoopSettings.controlLoopBandwidth);
        }
    }
}
