using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BelraBex;
using DorviDor;
using ECHostApp;
using MelroTor;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// Each menu item's own Name is tested before its drop-down is searched, depth first; items
        /// that are not menu items, such as separators, are skipped, and null comes back when
        /// nothing matches.
        /// </summary>
        internal static ToolStripMenuItem Item(ToolStripItemCollection items, string name)
        {
            foreach (ToolStripItem item in items)
            {
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                ToolStripMenuItem found = menuItem == null ? null : (menuItem.Name == name ? menuItem : Item(menuItem.DropDownItems, name));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal static void Click(MainForm form, string name)
        {
            // A name that is not found gives null here, so the click throws a
            // NullReferenceException and the test fails.
            Item(form.MainMenuStrip.Items, name).PerformClick();
        }

        /// <summary>Project > Add Action Inside (or Below, menu) > name.</summary>
        internal static void AddAction(MainForm form, string name, string menu = "addActionInsideToolStripMenuItem")
        {
            // Items are matched by their displayed Text, not by Name, and every item with that
            // text is clicked.
            foreach (ToolStripItem item in Item(form.MainMenuStrip.Items, menu).DropDownItems)
            {
                if (item.Text == name)
                {
                    item.PerformClick();
                }
            }
        }

        static void AddCv(MainForm form)
        {
            AddAction(form, "ECCv");
        }

        /// <summary>
        /// Project > Add Instrument > menuItem, set to the stand-in on port as the property grid
        /// sets it, then Instrument > Connect.
        /// </summary>
        internal static T AddConnected<T>(MainForm form, string menuItem, int port) where T : LabInstrument
        {
            Click(form, menuItem);
            // The instrument just added is taken as the last one in the first document's list.
            List<LabInstrument> instruments = form.Documents[0].ECProject.InstrumentList;
            T instrument = ConnectTests.PointAt((T)instruments[instruments.Count - 1], port);
            // Connect is clicked from the menu, and the test fails at once unless the instrument
            // reports it is connected.
            Click(form, "connectToolStripMenuItem");
            Assert.True(instrument.IsConnected());
            return instrument;
        }

        /// <summary>Runs test on a new main window with an EC301 connected to a stand-in started for it.</summary>
        static void WithEc301(System.Action<MainForm, ECInstrument> test)
        {
            int port = Devices.Program.Start("ec301", 0);
            try
            {
                using (MainForm form = new MainForm(new string[0]))
                {
                    form.Show();
                    test(form, AddConnected<ECInstrument>(form, "ec301ToolStripMenuItem", port));
                }
            }
            finally
            {
                Devices.Program.Stop(port);
            }
        }

        /// <summary>A short CV added inside the selected node and run from the Run menu to its end.</summary>
        static ECCv RunCv(MainForm form, int repeat = 1)
        {
            AddCv(form);
            // The CV just added is read back as the last child of the first root node.
            ECCv cv = (ECCv)form.Documents[0].Root.Nodes[0].Nodes.Last().action;
            // The Live Update test sets the same E2 and VRate and expects the largest E to reach
            // 95 to 101 mV.
            cv.E2 = new VoltageObservable(100, VoltageUnits.mV);
            cv.VRate = new VRateObservable(1000, VRateUnits.mVps);
            cv.Repeat = repeat;
            Run(form);
            return cv;
        }

        static void Run(MainForm form)
        {
            Click(form, "runActionToolStripMenuItem");
            // Polls at most 300 times at 100 ms, about 30 seconds, pumping messages meanwhile,
            // then fails if the project is still running.
            for (int i = 0; i < 300 && form.Documents[0].ECProject.IsRunning(); i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
            Assert.False(form.Documents[0].ECProject.IsRunning());
            // One more pump handles what the finished run left queued for the window, so tests
            // that read the window afterwards see its final state.
            Application.DoEvents();
        }

        [Fact]
        public void ARunFromTheRunMenuStoresItsDataWhichASavedProjectKeeps()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ecp");
            int port = Devices.Program.Start("ec301", 0);
            try
            {
                using (MainForm form = new MainForm(new string[0]))
                {
                    form.Show();
                    AddConnected<ECInstrument>(form, "ec301ToolStripMenuItem", port);
                    ECCv cv = RunCv(form);
                    Assert.True(((IStep)cv).getObservableList(cv.getObservableInfoList().Find(info => info.Tag == ObservableTag.I)).Count > 100);
                    form.Documents[0].FileName = path;
                    Click(form, "saveToolStripMenuItem");
                }
                // Passing the path as the only command-line argument opens it as the first
                // document.
                using (MainForm form = new MainForm(new[] { path }))
                {
                    ECCv cv = (ECCv)form.Documents[0].Root.Nodes[0].Nodes[0].action;
                    Assert.True(((IStep)cv).getObservableList(cv.getObservableInfoList().Find(info => info.Tag == ObservableTag.I)).Count > 100);
                }
            }
            finally
            {
                Devices.Program.Stop(port);
                File.Delete(path);
            }
        }

        [Fact]
        public void ProjectIsSavedAndReopenedFromTheCommandLine()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ecp");
            using (MainForm form = new MainForm(new string[0]))
            {
                Click(form, "ec301ToolStripMenuItem");
                Click(form, "addControlToolStripMenuItem");
                AddCv(form);
                form.Documents[0].FileName = path;
                Click(form, "saveToolStripMenuItem");
            }

            using (MainForm form = new MainForm(new[] { path }))
            {
                // The reopened tree must be the instrument node, the control node below it and the
                // CV below that.
                ZENTERIODoc doc = form.Documents[0];
                Assert.Equal(path, doc.FileName);
                STreeNode instrumentNode = doc.Root.Nodes[0];
                STreeNode controlNode = instrumentNode.Nodes[0];
                STreeNode actionNode = controlNode.Nodes[0];
                Assert.Equal(NodeType.InstrumentRoot, instrumentNode.nodeType);
                Assert.IsType<ECInstrument>(instrumentNode.action);
                Assert.Equal(NodeType.ControlNode, controlNode.nodeType);
                Assert.IsType<ECCv>(actionNode.action);

                // Beyond node types, the loaded objects must be linked by reference: the single
                // instrument is the node's action, the CV shares the project's instrument list,
                // and its parent and project point back up.
                ECPrjct project = doc.ECProject;
                Assert.Same(instrumentNode.action, Assert.Single(project.InstrumentList));
                Assert.Same(project.InstrumentList, actionNode.action.InstrumentList);
                Assert.Same(project, actionNode.action.ParentProject);
                Assert.Same(controlNode.action, actionNode.action.Parent);
                Assert.Contains(actionNode.action, ((LabControl)controlNode.action).ECActions);
                // The CV's node must come back with a line manager holding at least one entry.
                Assert.NotNull(actionNode.lineManager);
                Assert.True(actionNode.lineManager.Count > 0);
            }
            File.Delete(path);
        }

        [Fact]
        public void RemovingTwiceRemovesTheActionThenItsDisconnectedInstrument()
        {
            WithEc301((form, ec) =>
            {
                AddCv(form);
                // The first Remove takes away the CV just added and leaves the instrument node
                // with no children.
                Click(form, "removeToolStripMenuItem");
                Assert.Single(form.Documents[0].Root.Nodes);
                Assert.Empty(form.Documents[0].Root.Nodes[0].Nodes);
                // The second Remove takes the instrument node, empties the project's list, leaves
                // the instrument disconnected and disables Remove.
                Click(form, "removeToolStripMenuItem");
                Assert.Empty(form.Documents[0].Root.Nodes);
                Assert.Empty(form.Documents[0].ECProject.InstrumentList);
                Assert.False(ec.IsConnected());
                Assert.False(Item(form.MainMenuStrip.Items, "removeToolStripMenuItem").Enabled);
            });
        }

        /// <summary>Run > Stop ends the run; with Live Update on, the EC301's idle poll goes on, and the next run runs.</summary>
        [Fact]
        public void RunStopEndsTheRunWhileTheIdlePollGoesOn()
        {
            WithEc301((form, ec) =>
            {
                // Live Update with an interval of 1 keeps the instrument polling while idle, so
                // its polls show up in the link's debug text.
                ec.UpdateTimeInterval = 1;
                ec.LiveUpdate = true;
                AddCv(form);
                Click(form, "runActionToolStripMenuItem");
                Assert.True(EcToolTests.Within(10, () => ec.ActiveLink.DebugManager.GetText().Contains("RAMPST")));
                Click(form, "stopToolStripMenuItem");
                Assert.True(EcToolTests.Within(5, () => !form.Documents[0].ECProject.IsRunning()));
                Application.DoEvents();
                // The status strip's statusLabel must read Stopped, not Done.
                Assert.Equal("Stopped", form.Controls.OfType<StatusStrip>().Single().Items["statusLabel"].Text);
                // After the run's last command (RAMPRS) the idle poll asks for the temperature again.
                Assert.True(EcToolTests.Within(5, () =>
                {
                    string text = ec.ActiveLink.DebugManager.GetText();
                    // GETRTD must appear after the last RAMPRS, so polling resumed after the run
                    // and not only before it.
                    return text.IndexOf("GETRTD", text.LastIndexOf("RAMPRS")) > 0;
                }));

                // The same CV, stopped early, gets the short-run values and runs again to its end;
                // an E peak of 95 to 101 mV shows the stopped run did not block the next.
                ECCv cv = (ECCv)form.Documents[0].Root.Nodes[0].Nodes[0].action;
                cv.E2 = new VoltageObservable(100, VoltageUnits.mV);
                cv.VRate = new VRateObservable(1000, VRateUnits.mVps);
                Run(form);
                Assert.InRange(((IStep)cv).getObservableList(cv.getObservableInfoList().Find(info => info.Tag == ObservableTag.E)).Max(o => o.getValue(VoltageUnits.mV)), 95, 101);
            });
        }

        [Fact]
        public void AnActionWithRepeat2RunsTwice()
        {
            WithEc301((form, ec) =>
            {
                RunCv(form, 2);
                // The debug text covers the whole connection, so exactly two RAMPST entries mean
                // one per repeat and none left over.
                Assert.Equal(2, Regex.Matches(ec.ActiveLink.DebugManager.GetText(), "RAMPST").Count);
            });
        }

        [Fact]
        public void AQcm200RefusedShowsWhyAndSetToVirtualRunsQcmStepFromTheRunMenu()
        {
            using (MainForm form = new MainForm(new string[0]))
            {
                form.Show();
                Click(form, "qcm200ToolStripMenuItem");
                // Pointed at port 1, the first Connect is refused in one message box that
                // ClickingOk closes; after LinkTyp is set to Virtual the second Connect succeeds.
                QCMInstrument qcm = ConnectTests.PointAt((QCMInstrument)form.Documents[0].ECProject.InstrumentList[0], 1);
                List<string> messages = new List<string>();
                EcToolTests.ClickingOk(() =>
                {
                    Click(form, "connectToolStripMenuItem");
                    qcm.ComSettings.LinkTyp = LinkType.Virtual;
                    Click(form, "connectToolStripMenuItem");
                    return 0;
                }, messages);
                Assert.Contains("refused", Assert.Single(messages));
                Assert.True(qcm.IsConnected());
                AddAction(form, "QCMStep");
                QCMStep step = (QCMStep)form.Documents[0].Root.Nodes[0].Nodes[0].action;
                // With GateTime 0 and a duration of 0.3 s the run must report exactly three blobs,
                // each with element 2 equal to 200 to six decimal places.
                step.GateTime = 0;
                step.Duration = new TimeObservable(0.3, TimeUnits.sec);
                List<LabDataBlob> plotted = new List<LabDataBlob>();
                // Each progress report carries a LabDataBlob as UserState, kept here to be checked
                // after the run.
                form.Documents[0].ECProject.Runner.ProgressChanged += (s, e) => plotted.Add((LabDataBlob)e.UserState);
                Run(form);
                Assert.Equal(3, plotted.Count);
                Assert.All(plotted, b => Assert.Equal(200, b[2].Value, 6));
                qcm.Disconnect();
            }
        }

        [Fact]
        public void AnEc301SetToVirtualRunsNormalPulsesVirtualDataFromTheRunMenu()
        {
            using (MainForm form = new MainForm(new string[0]))
            {
                form.Show();
                Click(form, "ec301ToolStripMenuItem");
                form.Documents[0].ECProject.InstrumentList[0].ComSettings.LinkTyp = LinkType.Virtual;
                AddAction(form, "ECNormalPulse");
                int plotted = 0;
                form.Documents[0].ECProject.Runner.ProgressChanged += (s, e) => plotted++;
                Run(form);
                Assert.True(plotted > 100);
                Assert.Equal("Done", form.Controls.OfType<StatusStrip>().Single().Items["statusLabel"].Text);
            }
        }

        [Fact]
        public void TheTerminalShowsACommandAndItsReplyAlsoAfterARun()
        {
            WithEc301((form, ec) =>
            {
                // The terminal opened on a connected instrument already shows *IDN? and its reply.
                Click(form, "terminalToolStripMenuItem");
                Form terminal = Application.OpenForms.OfType<CTerminalWindow>().Single();
                Application.DoEvents();
                // The terminal's text box is taken to be its first control.
                TextBox text = (TextBox)terminal.Controls[0];
                Assert.Contains("> *IDN?", text.Text);
                Assert.Contains("NORRELIX,EC301", text.Text);
                ((ComboBox)EcToolTests.Find(terminal, "Binary data")).SelectedItem = BinaryFormatOutput.COMPACT;
                // With Binary data set to COMPACT, the output from the last RAMPST on must show
                // byte counts such as [12 bytes] and no '<'.
                RunCv(form);
                Application.DoEvents();
                string run = text.Text.Substring(text.Text.LastIndexOf("RAMPST"));
                Assert.Matches(@"\[\d+ bytes\]", run);
                Assert.DoesNotContain("<", run);
                // Disconnecting and connecting again must write a new *IDN? and its reply after
                // the run's output, so the terminal keeps working after a run.
                Click(form, "disconnectToolStripMenuItem");
                Click(form, "connectToolStripMenuItem");
                Application.DoEvents();
                string afterRun = text.Text.Substring(text.Text.LastIndexOf("RAMPST"));
                Assert.Contains("> *IDN?", afterRun);
                Assert.Contains("NORRELIX,EC301", afterRun);
                terminal.Close();
            });
        }
    }
}
