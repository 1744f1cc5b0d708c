/*
 * Runs EC301 experiments end to end against a simulated device and checks the points each run
 * reports. Cell starts the device program on a port and connects an ECInstrument to it. Run calls
 * Prerun, GeneralRun and AfterRun on a dedicated thread and collects every blob the worker
 * reports. Val and Vals pick tagged values out of those blobs, and OhmsLaw checks each current
 * against its voltage over the 1 kOhm cell. Each action passes through New before it runs, so it
 * has a parent control and registered observables. Tests that log write into a fresh temporary
 * directory and delete it at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BelraBex;
using DorviDor;
using ECUtilLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The EC301 experiments run through Prerun, GeneralRun and AfterRun, as the host runs them,
    /// against the EC301 stand-in, whose cell is a 1 kOhm resistor. The nested classes run side by side.
    /// </summary>
    public class EcRunTests
    {
        /// <summary>A stand-in started for the test and an ECInstrument connected to it over EtherNet.</summary>
        internal sealed class Cell : IDisposable
        {
            /// <summary>
            /// The port returned here is used twice: the constructor points the instrument at it,
            /// and Dispose stops the device program on it.
            /// </summary>
            public readonly int Port = Devices.Program.Start("ec301", 0);
            public readonly ECInstrument Ec = new ECInstrument();
            /// <summary>
            /// A new single-item list is built on each read, because GeneralRun and AfterRun take a
            /// list of instruments.
            /// </summary>
            public List<LabInstrument> List { get { return new List<LabInstrument> { Ec }; } }

            public Cell(bool connect = true)
            {
                ConnectTests.PointAt(Ec, Port);
                // When connect is false, the assertion short-circuits to true and the instrument
                // is only pointed at the port.
                Assert.True(!connect || Ec.Connect());
            }

            public string Query(string query)
            {
                string reply = null;
                // The query is terminated with CRLF before it is sent. The reply comes back
                // through the ref argument, and a false return fails the test.
                Assert.True(Ec.QueryCommand(query + "\r\n", ref reply));
                return reply;
            }

            public void Dispose()
            {
                // The instrument disconnects before its device program stops.
                Ec.Disconnect();
                Devices.Program.Stop(Port);
            }
        }

        /// <summary>
        /// The run on its own thread, on a worker that reports progress and supports cancel; not
        /// started by RunWorkerAsync, the worker hands each report over at once, in order.
        /// </summary>
        sealed class Run
        {
            public readonly BackgroundWorker Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            public readonly List<LabDataBlob> Blobs = new List<LabDataBlob>();
            public readonly Thread Thread;
            public bool Result;

            public Run(ECAction action, List<LabInstrument> list)
            {
                // UserState is either an array of blobs or a single blob. For a single blob the
                // `as` cast yields null, so the blob is wrapped in a one-item array. The lock
                // keeps adds from overlapping.
                Worker.ProgressChanged += (s, e) => { lock (Blobs) Blobs.AddRange(e.UserState as LabDataBlob[] ?? new[] { (LabDataBlob)e.UserState }); };
                // The three phases run in the host's order. AfterRun still runs when GeneralRun
                // returns false.
                Thread = new Thread(() =>
                {
                    action.Prerun();
                    Result = action.GeneralRun(list, action.Parent, Worker, null);
                    action.AfterRun(list, action.Parent, Worker);
                });
                Thread.Start();
            }

            public static List<LabDataBlob> Through(ECAction action, List<LabInstrument> list)
            {
                Run run = new Run(action, list);
                // Allows 30 s. The test fails if the thread is still running or GeneralRun
                // returned false. Result is read only after Join has returned.
                Assert.True(run.Thread.Join(30000) && run.Result);
                return run.Blobs;
            }
        }

        static T New<T>(T action) where T : ECAction
        {
            // Gives the action a fresh LabControl as Parent, which GeneralRun and AfterRun
            // receive. Observables are registered before anything asks for them, such as the
            // GetObservableInfo call in the pulse test.
            action.Parent = new LabControl();
            action.RegisterObservables(null);
            return action;
        }

        static TimeObservable Ms(double ms) { return new TimeObservable(ms, TimeUnits.msec); }
        static VoltageObservable MV(double mV) { return new VoltageObservable(mV, VoltageUnits.mV); }

        /// <summary>The blob's value of tag in unit, NaN when the blob has none.</summary>
        static double Val(LabDataBlob blob, string tag, LabUnits unit)
        {
            // Slots are scanned in order and null slots are skipped. The first slot with a
            // matching tag gives the value, converted to the requested unit.
            for (int i = 0; i < blob.Size; i++)
            {
                if (blob[i] != null && blob[i].Tag == tag)
                    return blob[i].getValue(unit);
            }
            return double.NaN;
        }

        static double[] Vals(List<LabDataBlob> blobs, string tag, LabUnits unit)
        {
            // Blobs without the tag are dropped. The result can therefore be shorter than blobs,
            // and its indices need not match blob indices.
            return blobs.Select(b => Val(b, tag, unit)).Where(v => !double.IsNaN(v)).ToArray();
        }

        /// <summary>Every point carries I = E / 1 kOhm, sign given.</summary>
        static void OhmsLaw(List<LabDataBlob> blobs, double sign = 1)
        {
            foreach (LabDataBlob b in blobs.Where(b => !double.IsNaN(Val(b, ObservableTag.E, VoltageUnits.mV))))
                Assert.Equal(sign * Val(b, ObservableTag.E, VoltageUnits.mV) / 1000, Val(b, ObservableTag.I, CurrentUnits.mA), 0.5e-4);
        }

        public class Pulses
        {
            /// <summary>Each pulse program gives its levels, held for its duration; the sampled levels are among them.</summary>
            [Theory]
            [InlineData("NormalPulse", 120, 0, 100, 200, 300)]
            [InlineData("DifferentialPulse", 120, 20, 40, 60, 100, 120, 140)]
            [InlineData("DifferentialNormalPulse", 360, 0, 100, 200, 300, 400)]
            [InlineData("DifferentialNormalPulse2", 240, 0, 100, 200, 300)]
            [InlineData("SquareWave", 100, 100, 200, 250, 300, 350, 400, 450, 500, 550, 650)]
            [InlineData("Step", 200, 500, 1000)]
            [InlineData("HoldTime", 200, 500)]
            [InlineData("Tast", 60, 100, 200, 300)]
            public void PulseProgramGivesItsLevels(string name, double ms, params double[] levels)
            {
                ECAction action;
                // Maps each case name to a configured action; the default branch builds the Tast
                // case. DifferentialNormalPulse2 is the same class as DifferentialNormalPulse, set
                // by E4 instead of Steps.
                switch (name)
                {
                    case "NormalPulse": action = new ECNormalPulse { Ts = Ms(5), T2 = Ms(20), T3 = Ms(20), StepsE = 3 }; break;
                    case "DifferentialPulse": action = new ECDifferentialPulse { Ts = Ms(5), T2 = Ms(20), T3 = Ms(20), E3 = MV(60) }; break;
                    case "DifferentialNormalPulse": action = new ECDifferentialNormalPulse { Ts = Ms(5), T2 = Ms(20), T3 = Ms(20), T4 = Ms(20), Steps = 3 }; break;
                    case "DifferentialNormalPulse2": action = new ECDifferentialNormalPulse { Ts = Ms(5), T2 = Ms(20), T3 = Ms(20), T4 = Ms(20), E4 = MV(300) }; break;
                    case "SquareWave": action = new ECSquareWave { Ts = Ms(5), T2 = Ms(20) }; break;
                    case "Step": action = new ECStep { T1 = Ms(100), T2 = Ms(100) }; break;
                    case "HoldTime": action = new ECHoldTime { T1 = Ms(200) }; break;
                    default: action = new ECTast { Ts = Ms(5), T2 = Ms(20), Steps = 3 }; break;
                }
                // The expected duration is checked from the settings alone, before any device is
                // started.
                Assert.Equal(ms, action.GetTotalStepTime().getValue(TimeUnits.msec), 3);
                using (Cell cell = new Cell())
                {
                    List<LabDataBlob> blobs = Run.Through(New(action), cell.List);
                    double[] t = Vals(blobs, ObservableTag.T, TimeUnits.msec);
                    // The reported time span must fall between ms minus 4 and ms plus 2. For
                    // NormalPulse's 120 ms, that is 116 to 122 ms.
                    Assert.InRange(t.Last() - t.First(), ms - 4, ms + 2);
                    double[] e = Vals(blobs, ObservableTag.E, VoltageUnits.mV);
                    // Every E must lie within 1 mV of some listed level.
                    Assert.All(e, v => Assert.Contains(levels, l => Math.Abs(v - l) < 1));
                    // Each listed level must appear at least five times, so no level is skipped.
                    Assert.All(levels, l => Assert.True(e.Count(v => Math.Abs(v - l) < 1) >= 5));
                    OhmsLaw(blobs);
                    double[] sampled = Vals(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV);
                    // Sampled potentials are expected exactly when the action declares an
                    // E_SAMPLED observable.
                    Assert.Equal(action.GetObservableInfo(ObservableTag.E_SAMPLED) != null, sampled.Length > 0);
                    Assert.All(sampled, v => Assert.Contains(levels, l => Math.Abs(v - l) < 1));
                }
            }

            /// <summary>In a pulse experiment's data file the rows at the pulse edges have the header's columns too.</summary>
            [Fact]
            public void PulseDataFileRowsHaveTheHeadersColumns()
            {
                // A unique directory name keeps these files apart from those of the other classes
                // running in parallel.
                string dir = Path.Combine(Path.GetTempPath(), "ecrun-" + Guid.NewGuid().ToString("N"));
                using (Cell cell = new Cell())
                {
                    ECNormalPulse np = New(new ECNormalPulse { Ts = Ms(5), T2 = Ms(20), T3 = Ms(20), StepsE = 3 });
                    np.DataLogger = new CDataLogger { LogDir = dir, Delimiter = DelType.COMMA, bLogging = true };
                    Assert.NotEmpty(Vals(Run.Through(np, cell.List), ObservableTag.E_SAMPLED, VoltageUnits.mV));
                    // Single fails unless the run wrote exactly one file.
                    string[] lines = File.ReadAllLines(Directory.GetFiles(dir).Single());
                    // The header starting with "T(usec)" is split on spaces, and its word count
                    // gives the number of columns.
                    int columns = lines.Single(l => l.StartsWith("T(usec)")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    // Data rows start with "+" and are comma-separated. Every such row must have
                    // exactly the header's count of fields.
                    Assert.Empty(lines.Where(l => l.StartsWith("+") && l.Split(',').Length != columns));
                }
                Directory.Delete(dir, true);
            }
        }

        public class Sweeps
        {
            [Fact]
            public void CvCurrentFollowsThePotentialSweptUpAndBack()
            {
                using (Cell cell = new Cell())
                {
                    // Sweeps to 200 mV at 1000 mV/s and back again.
                    ECCv cv = New(new ECCv { E2 = MV(200), VRate = new VRateObservable(1000, VRateUnits.mVps) });
                    List<LabDataBlob> blobs = Run.Through(cv, cell.List);
                    double[] e = Vals(blobs, ObservableTag.E, VoltageUnits.mV);
                    // Allows 350 to 420 potential points.
                    Assert.InRange(e.Length, 350, 420);
                    Assert.InRange(e.Max(), 195, 201);
                    // A start near 0, a peak near 200 and an end near 0 together show the sweep
                    // went up and came back.
                    Assert.InRange(e.First(), -2, 3);
                    Assert.InRange(e.Last(), -2, 5);
                    OhmsLaw(blobs);
                    // This loop covers every blob, not just those with E. A NaN fails InRange, so
                    // every blob must carry both E and CALC_E, and the two must agree within 3 mV.
                    foreach (LabDataBlob b in blobs)
                        Assert.InRange(Val(b, ObservableTag.E, VoltageUnits.mV) - Val(b, ObservableTag.CALC_E, VoltageUnits.mV), -3, 3);
                }
            }

            [Fact]
            public void SineDrivesTheCellAtItsAmplitude()
            {
                using (Cell cell = new Cell())
                {
                    // A 100 Hz sine with 300 ms of settling.
                    ECSine sine = New(new ECSine { Freq = new FrequencyObservable(100, FrequencyUnits.Hz), SettleTime = Ms(300) });
                    List<LabDataBlob> blobs = Run.Through(sine, cell.List);
                    double[] e = Vals(blobs, ObservableTag.E, VoltageUnits.mV);
                    // Allows 280 to 300 points.
                    Assert.InRange(e.Length, 280, 300);
                    // Peaks between 48 and 50.1 mV in magnitude put the amplitude at about 50 mV.
                    Assert.InRange(e.Max(), 48, 50.1);
                    Assert.InRange(e.Min(), -50.1, -48);
                    // The current reads inverted while the sine runs, as ECSweepSine takes it.
                    OhmsLaw(blobs, -1);
                }
            }

            [Fact]
            public void SweepSineGivesOneKiloOhmAtEachFrequency()
            {
                using (Cell cell = new Cell())
                {
                    // Two points, from 1 kHz up to 1.5 kHz.
                    ECSweepSine eis = New(new ECSweepSine { PointNumber = 2, FrequencyStart = new FrequencyObservable(1, FrequencyUnits.kHz), FrequencyStop = new FrequencyObservable(1.5, FrequencyUnits.kHz) });
                    List<LabDataBlob> blobs = Run.Through(eis, cell.List);
                    double[] f = Vals(blobs, ObservableTag.F, FrequencyUnits.Hz);
                    Assert.Equal(2, f.Length);
                    // Each frequency must lie within 1% of its target.
                    Assert.InRange(f[0], 990, 1010);
                    Assert.InRange(f[1], 1485, 1515);
                    double[] z = Vals(blobs, ObservableTag.Z, ResistanceUnits.Ohm), zr = Vals(blobs, ObservableTag.ZR, ResistanceUnits.Ohm);
                    double[] phase = Vals(blobs, ObservableTag.PHASE, AngleUnits.Degrees);
                    // Exactly two values each of Z, ZR and PHASE are expected.
                    Assert.Equal(new[] { 2, 2, 2 }, new[] { z.Length, zr.Length, phase.Length });
                    // |Z| and its real part both near 1000 Ohm, with phase within 1 degree, mean
                    // the cell reads as a pure resistance.
                    Assert.All(z.Concat(zr), v => Assert.InRange(v, 995, 1005));
                    Assert.All(phase, p => Assert.InRange(p, -1, 1));
                }
            }

            /// <summary>With logging on, a falling sweep sine writes a row per frequency to its data file and closes it.</summary>
            [Fact]
            public void SweepSineLogsEachPointAndClosesItsDataFile()
            {
                string dir = Path.Combine(Path.GetTempPath(), "ecrun-" + Guid.NewGuid().ToString("N"));
                using (Cell cell = new Cell())
                {
                    // The start frequency is above the stop frequency, so this sweep falls.
                    ECSweepSine eis = New(new ECSweepSine { PointNumber = 2, FrequencyStart = new FrequencyObservable(1.5, FrequencyUnits.kHz), FrequencyStop = new FrequencyObservable(1, FrequencyUnits.kHz) });
                    eis.DataLogger = new CDataLogger { LogDir = dir, Delimiter = DelType.COMMA, bLogging = true };
                    Run.Through(eis, cell.List);
                    Assert.False(eis.DataLogger.bOpen);
                    // Each data row starts with "+", and there must be two, one per frequency.
                    Assert.Equal(2, File.ReadAllLines(Directory.GetFiles(dir).Single()).Count(l => l.StartsWith("+")));
                }
                Directory.Delete(dir, true);
            }

            /// <summary>With a 50 mV, 100 Hz sine on the cell, the free runs record it; the lock-in file gives |Z|.</summary>
            [Fact]
            public void FreeRunsRecordTheCellAndTheLockInFileGivesItsImpedance()
            {
                string dir = Path.Combine(Path.GetTempPath(), "ecrun-" + Guid.NewGuid().ToString("N"));
                // The directory is created here because FileName points into it directly, with no
                // logger to set it up.
                Directory.CreateDirectory(dir);
                using (Cell cell = new Cell())
                {
                    // Drives the cell by direct commands, outside any action, so the free run only
                    // records a signal that is already on.
                    cell.Ec.RunCommand("EISAMP 50;EISFRQ 100000000;EISOFS 0;EISOUT;CEENAB 1\r\n", false);
                    List<LabDataBlob> free = Run.Through(New(new ECFreeRun { SettleTime = Ms(200) }), cell.List);
                    double[] t = Vals(free, ObservableTag.T, TimeUnits.msec);
                    // A 200 ms settle time gives a recorded span of 198 to 202 ms.
                    Assert.InRange(t.Last() - t.First(), 198, 202);
                    Assert.InRange(Vals(free, ObservableTag.E, VoltageUnits.mV).Max(), 48, 50.1);

                    ECFreeRunSweepSine lockIn = New(new ECFreeRunSweepSine { SettleTime = Ms(300), Freq = new FrequencyObservable(100, FrequencyUnits.Hz), FileName = Path.Combine(dir, "sweepSine") });
                    // Uses the same point-count range as the plain sine test.
                    Assert.InRange(Run.Through(lockIn, cell.List).Count, 280, 300);
                    // The file name is the FileName base, then "_0.1kHz_", then a part matched by
                    // the wildcard. Single requires exactly one such file.
                    string text = File.ReadAllText(Directory.GetFiles(dir, "sweepSine_0.1kHz_*.txt").Single());
                    // The text is split on spaces and newlines, and the first word starting with
                    // "Z=" is taken. It is parsed with the invariant culture.
                    string z = text.Split(' ', '\n').First(w => w.StartsWith("Z="));
                    Assert.InRange(double.Parse(z.Substring(2), CultureInfo.InvariantCulture), 995, 1005);

                    // A second run at the same frequency, a second later, keeps the first file.
                    Thread.Sleep(1000);
                    Run.Through(lockIn, cell.List);
                    // Two files mean the part matched by the wildcard differs between the runs one
                    // second apart.
                    Assert.Equal(2, Directory.GetFiles(dir, "sweepSine_0.1kHz_*.txt").Length);
                }
                Directory.Delete(dir, true);
            }
        }

        public class Others
        {
            [Fact]
            public void SetupRunSendsItsSettingsAndAcquiresNothing()
            {
                using (Cell cell = new Cell())
                {
                    // The range reads 2 before the run, so the later reading of 1 can only come
                    // from the run.
                    Assert.Equal("2", cell.Query("EADCRG?"));
                    ECSetupRun setup = New(new ECSetupRun());
                    setup.InstrumentSettings.MiscSettings.EadcRange = 1;
                    // Through still requires GeneralRun to return true, while the run reports no
                    // blobs.
                    Assert.Empty(Run.Through(setup, cell.List));
                    Assert.Equal("1", cell.Query("EADCRG?"));
                }
            }

            /// <summary>NormalPulse simulates its pulses on a 1 kOhm load; an experiment without a VirtualRun gives nothing.</summary>
            [Fact]
            public void OnAVirtualLinkOnlyNormalPulseRuns()
            {
                // No device program is started and Connect is never called. The instrument uses an
                // ECVirtualLink.
                ECInstrument ec = new ECInstrument { BVerbose = false };
                ec.ComSettings.LinkTyp = LinkType.Virtual;
                ec.ActiveLink = new ECVirtualLink();
                List<LabInstrument> list = new List<LabInstrument> { ec };
                ECNormalPulse np = New(new ECNormalPulse { T2 = Ms(20), T3 = Ms(20), StepsE = 3 });
                List<LabDataBlob> blobs = Run.Through(np, list);
                double[] t = Vals(blobs, ObservableTag.T, TimeUnits.msec);
                // Exactly 118 points are expected, the last between 120 and 122 ms.
                Assert.Equal(118, t.Length);
                Assert.InRange(t.Last(), 120, 122);
                OhmsLaw(blobs);

                // A CV has no virtual run. It reports no blobs, yet Through still requires
                // GeneralRun to return true.
                Assert.Empty(Run.Through(New(new ECCv()), list));
            }

            /// <summary>With logging on, the run's data file has a line per point, in the delimiter and precision asked.</summary>
            [Fact]
            public void RunWritesItsDataFileInTheFormatAsked()
            {
                string dir = Path.Combine(Path.GetTempPath(), "ecrun-" + Guid.NewGuid().ToString("N"));
                using (Cell cell = new Cell())
                {
                    ECHoldTime hold = New(new ECHoldTime { T1 = Ms(200) });
                    // Asks for fixed-point values with three decimals, separated by commas.
                    hold.DataLogger = new CDataLogger { LogDir = dir, Delimiter = DelType.COMMA, LogPrecision = 3, FormatType = eFormatType.Fixed, bLogging = true };
                    List<LabDataBlob> blobs = Run.Through(hold, cell.List);
                    string[] lines = File.ReadAllLines(Directory.GetFiles(dir).Single());
                    // Data rows start with "+". Each is split on commas and every field trimmed.
                    string[][] rows = lines.Where(l => l.StartsWith("+")).Select(l => l.Split(',').Select(f => f.Trim()).ToArray()).ToArray();
                    // One row per reported blob, each with as many fields as the blob has slots.
                    Assert.Equal(blobs.Count, rows.Length);
                    Assert.All(rows, r => Assert.Equal(blobs[0].Size, r.Length));
                    // The second field must be a sign, digits, a point and exactly three decimals,
                    // for example "+0.125".
                    Assert.All(rows, r => Assert.Matches(@"^\+\d+\.\d{3}$", r[1]));
                    // Finds the slot holding E in the tenth blob. Its index is then used as a
                    // column index, which assumes row fields follow blob slot order.
                    int e = Enumerable.Range(0, blobs[9].Size).First(i => blobs[9][i].Tag == ObservableTag.E);
                    // The expected text is "+" followed by the value rounded to three decimals.
                    // Example: 12.3456 gives "+12.346", which matches only for a non-negative E.
                    Assert.Equal("+" + blobs[9][e].Value.ToString("F3", CultureInfo.InvariantCulture), rows[9][e]);
                }
                Directory.Delete(dir, true);
            }
        }
    }
}
