/*
 * Runs QCM200 and SR780 actions against simulated devices, plus one host-level test of a
 * synchronized control. Run starts GeneralRun on a BackgroundWorker with no synchronization
 * context, so reports and completion arrive on pool threads. It collects blobs under a lock, and
 * Wait returns them sorted by the time in their first slot. Connected points an instrument at a
 * device port and connects it. Value and Stored read a reported value or a step's count of stored
 * points. The last test drives MainForm through HostTests and polls stored points to time the
 * first EC and QCM data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelraBex;
using DorviDor;
using ECHostApp;
using MelroTor;
using Xunit;
using ZenteNia;

namespace Tests
{
    /// <summary>The QCM200 and SR780 experiments run through GeneralRun, as the host runs them, against the stand-ins.</summary>
    public class QcmRunTests
    {
        /// <summary>The action's GeneralRun on a worker that reports progress and supports cancellation.</summary>
        class Run
        {
            public readonly BackgroundWorker Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            public readonly List<LabDataBlob> Blobs = new List<LabDataBlob>();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public bool Result;

            public Run(LabAction action, LabInstrument instrument)
            {
                Worker.ProgressChanged += (s, e) =>
                {
                    lock (Blobs)
                    {
                        // A single blob in UserState is wrapped in a one-item array. The lock is
                        // needed because reports can arrive on several pool threads at once.
                        Blobs.AddRange(e.UserState as LabDataBlob[] ?? new[] { (LabDataBlob)e.UserState });
                    }
                };
                Worker.DoWork += (s, e) => Result = action.GeneralRun(new List<LabInstrument> { instrument }, action.Parent, Worker, null);
                // Done marks the end of GeneralRun. It does not mean every progress report has
                // been handled.
                Worker.RunWorkerCompleted += (s, e) => Done.Set();
                // Without the test runner's context the reports arrive on the thread pool, as no UI thread waits here.
                SynchronizationContext context = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(null);
                Worker.RunWorkerAsync();
                // RunWorkerAsync captures the current context when it starts. Restoring the
                // context right afterwards leaves only this worker's events without it.
                SynchronizationContext.SetSynchronizationContext(context);
            }

            /// <summary>Waits for the end of the run and its last reports; the blobs in time order.</summary>
            public List<LabDataBlob> Wait(int seconds)
            {
                Assert.True(Done.WaitOne(seconds * 1000), "the run did not end");
                // Reports and completion are posted separately to the pool, so this 300 ms pause
                // lets late reports reach Blobs.
                Thread.Sleep(300);
                Assert.True(Result);
                lock (Blobs)
                {
                    // Pool delivery can reorder reports, so blobs are sorted by the time in their
                    // first slot.
                    return Blobs.OrderBy(b => b[0].getValue(TimeUnits.usec)).ToList();
                }
            }
        }

        static T Connected<T>(T instrument, int port) where T : LabInstrument
        {
            // PointAt returns the same instrument, so Connect can be chained. The test fails if
            // connecting fails.
            Assert.True(ConnectTests.PointAt(instrument, port).Connect());
            return instrument;
        }

        /// <summary>
        /// Unlike Val in the EC tests, this returns the raw value, skips no null slots and throws
        /// when the tag is absent.
        /// </summary>
        static double Value(LabDataBlob blob, string tag)
        {
            for (int i = 0; i < blob.Size; i++)
            {
                if (blob[i].Tag == tag)
                {
                    return blob[i].Value;
                }
            }
            throw new KeyNotFoundException(tag);
        }

        static int Stored(LabAtomicStep step, string tag)
        {
            // Counts the points the step itself kept for the tag, apart from those it reported.
            return ((IStep)step).getObservableList(step.GetObservableInfo(tag)).Count;
        }

        static void CheckQcm(List<LabDataBlob> blobs)
        {
            Assert.NotEmpty(blobs);
            // Every blob must read about 5 MHz, with R between 340 and 360.
            Assert.All(blobs, b => Assert.InRange(Value(b, ObservableTag.F), 4.9e6, 5.1e6));
            Assert.All(blobs, b => Assert.InRange(Value(b, ObservableTag.R), 340, 360));
        }

        [Fact]
        public void QcmFreeRunReadsFiveMegahertzAndTheResistanceEverySamplingPeriodAndStopsWhenCancelled()
        {
            int port = Devices.Program.Start("qcm200", 0);
            QCMInstrument qcm = Connected(new QCMInstrument(), port);
            try
            {
                QCMFreeRun run = new QCMFreeRun { GateTime = 0 };
                // A 1.5 s run sampled every 100 ms gives 15 or 16 blobs: the first at 0 and the
                // last between 1.39 and 1.5 s.
                run.Duration = new TimeObservable(1.5, TimeUnits.sec);
                run.SamplingRate = new TimeObservable(100, TimeUnits.msec);
                List<LabDataBlob> blobs = new Run(run, qcm).Wait(10);
                CheckQcm(blobs);
                Assert.InRange(blobs.Count, 15, 16);
                Assert.Equal(0, blobs[0][0].getValue(TimeUnits.usec));
                Assert.InRange(blobs[blobs.Count - 1][0].getValue(TimeUnits.usec), 1.39e6, 1.5e6);
                // The step must have kept exactly as many F and R points as it reported.
                Assert.Equal(blobs.Count, Stored(run, ObservableTag.F));
                Assert.Equal(blobs.Count, Stored(run, ObservableTag.R));

                run.Duration = new TimeObservable(60, TimeUnits.sec);
                Run stopped = new Run(run, qcm);
                Thread.Sleep(500);
                // Both the worker's cancellation and the instrument's StopJob are requested. The
                // run must then end within 2 s with 3 to 8 blobs, and still return true.
                stopped.Worker.CancelAsync();
                qcm.StopJob();
                Assert.InRange(stopped.Wait(2).Count, 3, 8);
            }
            finally
            {
                qcm.Disconnect();
                Devices.Program.Stop(port);
            }
        }

        [Fact]
        public void QcmStepPollsOncePerGate()
        {
            int port = Devices.Program.Start("qcm200", 0);
            QCMInstrument qcm = Connected(new QCMInstrument(), port);
            try
            {
                QCMStep step = new QCMStep { GateTime = 0 };
                step.Duration = new TimeObservable(0.5, TimeUnits.sec);
                List<LabDataBlob> blobs = new Run(step, qcm).Wait(10);
                CheckQcm(blobs);
                // A 0.5 s step yields points at each 100 ms mark up to 500, with none at 0.
                Assert.Equal(new double[] { 100, 200, 300, 400, 500 }, blobs.Select(b => b[0].getValue(TimeUnits.msec)));
            }
            finally
            {
                qcm.Disconnect();
                Devices.Program.Stop(port);
            }
        }

        [Fact]
        public void QcmStepOnAVirtualLinkRunsItsVirtualRun()
        {
            QCMInstrument qcm = new QCMInstrument();
            qcm.ComSettings.LinkTyp = LinkType.Virtual;
            qcm.ActiveLink = new ECVirtualLink();
            Assert.True(qcm.Connect());
            try
            {
                QCMStep step = new QCMStep { GateTime = 0 };
                step.Duration = new TimeObservable(0.3, TimeUnits.sec);
                List<LabDataBlob> blobs = new Run(step, qcm).Wait(10);
                // On the virtual link the points start at 0: 0, 100 and 200 ms for 0.3 s.
                Assert.Equal(new double[] { 0, 100, 200 }, blobs.Select(b => b[0].getValue(TimeUnits.msec)));
                Assert.All(blobs, b => Assert.InRange(Value(b, ObservableTag.F), 4000, 5000.001));
                Assert.All(blobs, b => Assert.Equal(200, Value(b, ObservableTag.R), 6));
            }
            finally
            {
                qcm.Disconnect();
            }
        }

        [Fact]
        public void Sr780SweepStopsWhenCancelledAndGivesTheImpedanceOfOneKiloohmInSeriesWithOneMicrofarad()
        {
            int port = Devices.Program.Start("sr780", 0);
            SR780Instrument sr = Connected(new SR780Instrument(), port);
            try
            {
                SR780Sweep sweep = new SR780Sweep();
                // Only the start frequency is set. The run is then cancelled after 500 ms and must
                // end within 4 s with no blobs.
                sweep.InstrumentSettings.FrequencyStart = 1;
                Run stopped = new Run(sweep, sr);
                Thread.Sleep(500);
                stopped.Worker.CancelAsync();
                sr.StopJob();
                Assert.Empty(stopped.Wait(4));

                sweep.InstrumentSettings.FrequencyStart = 1000;
                sweep.InstrumentSettings.FrequencyStop = 10000;
                sweep.InstrumentSettings.PointNumber = 5;
                // where the decimal separator is a comma, the commands still carry a point
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                List<LabDataBlob> blobs = new Run(sweep, sr).Wait(15);
                Assert.Equal(5, blobs.Count);
                Assert.Equal(5, Stored(sweep, ObservableTag.Z));
                foreach (LabDataBlob blob in new[] { blobs[0], blobs[4] })
                {
                    double f = Value(blob, ObservableTag.F);
                    // Expected |Z| is sqrt(1000² + Xc²), where Xc = 1/(2π f · 1 µF). At 1 kHz, Xc
                    // ≈ 159.2 Ω and |Z| ≈ 1012.6 Ω. At 10 kHz, Xc ≈ 15.9 Ω and |Z| ≈ 1000.1 Ω.
                    Assert.Equal(Math.Sqrt(1e6 + Math.Pow(1 / (2 * Math.PI * f * 1e-6), 2)), Value(blob, ObservableTag.Z), 1);
                }
                Assert.Equal(1000, Value(blobs[0], ObservableTag.F), 6);
                Assert.Equal(10000, Value(blobs[4], ObservableTag.F), 6);
            }
            finally
            {
                // The culture is reset here so later tests do not inherit de-DE.
                CultureInfo.DefaultThreadCurrentCulture = null;
                sr.Disconnect();
                Devices.Program.Stop(port);
            }
        }

        /// <summary>When the action's first point of tag was stored, once it has been.</summary>
        static DateTime FirstPoint(STreeNode node, string tag, DateTime before)
        {
            try
            {
                // Keeps the first time a point was seen and ignores later polls. The step is read
                // as a LabAtomicStep.
                return before == default(DateTime) && Stored((LabAtomicStep)node.action, tag) > 0 ? DateTime.Now : before;
            }
            catch (IndexOutOfRangeException)
            {
                // read while the run was storing a point: the next poll sees it
                return before;
            }
        }

        [Fact]
        public void AControlWithBSyncStartsItsQcmFreeRunWhenTheEcExperimentBesideItStarts()
        {
            int ecPort = Devices.Program.Start("ec301", 0), qcmPort = Devices.Program.Start("qcm200", 0);
            try
            {
                using (MainForm form = new MainForm(new string[0]))
                {
                    form.Show();
                    // Each instrument is added through its menu item and connected to its device
                    // program's port.
                    HostTests.AddConnected<ECInstrument>(form, "ec301ToolStripMenuItem", ecPort);
                    HostTests.AddConnected<QCMInstrument>(form, "qcm200ToolStripMenuItem", qcmPort);
                    TreeView tree = (TreeView)form.Controls.Find("treeView1", true)[0];
                    // Selects the first child of the first root node before adding the control.
                    tree.SelectedNode = tree.Nodes[0].Nodes[0];
                    HostTests.Click(form, "addControlToolStripMenuItem");
                    HostTests.AddAction(form, "ECHoldTime");
                    // The EC hold time goes in first, then the QCM free run below it. Together
                    // they become the control's two children.
                    HostTests.AddAction(form, "QCMFreeRun", "addActionBelowToolStripMenuItem");
                    STreeNode control = form.Documents[0].Root.Nodes[0].Nodes[0];
                    QCMFreeRun free = (QCMFreeRun)control.Nodes[1].action;
                    free.GateTime = 0;
                    free.Duration = new TimeObservable(1, TimeUnits.sec);
                    free.SamplingRate = new TimeObservable(100, TimeUnits.msec);
                    // Selects the parent of the current selection before clicking run.
                    tree.SelectedNode = tree.SelectedNode.Parent;
                    HostTests.Click(form, "runActionToolStripMenuItem");
                    DateTime firstEc = default(DateTime), firstQcm = default(DateTime), end = DateTime.Now.AddSeconds(30);
                    // Pumps messages while the project runs, for at most 30 s. Each pass polls
                    // both children for their first stored point.
                    while (form.Documents[0].ECProject.IsRunning() && DateTime.Now < end)
                    {
                        Application.DoEvents();
                        firstEc = FirstPoint(control.Nodes[0], ObservableTag.I, firstEc);
                        firstQcm = FirstPoint(control.Nodes[1], ObservableTag.F, firstQcm);
                        Thread.Sleep(10);
                    }
                    Assert.False(form.Documents[0].ECProject.IsRunning());
                    Assert.False(((LabControl)control.action).BSync);
                    Assert.NotEqual(default(DateTime), firstEc);
                    // Without the wait the QCM would lead by the EC's time to its first frame; without the event it would lag 8 s.
                    Assert.InRange((firstQcm - firstEc).TotalMilliseconds, -200, 500);
                }
            }
            finally
            {
                // The form is already disposed by its using block. Here both device programs are
                // stopped, even when an assertion failed.
                Devices.Program.Stop(ecPort);
                Devices.Program.Stop(qcmPort);
            }
        }
    }
}
