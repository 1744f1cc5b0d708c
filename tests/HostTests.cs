using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BelraBex;
using DorviDor;
using ECHostApp;
using Xunit;

namespace Tests
{
    public class HostTests
    {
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
            Item(form.MainMenuStrip.Items, name).PerformClick();
        }

        /// <summary>Project > Add Action Inside (or Below, menu) > name.</summary>
        internal static void AddAction(MainForm form, string name, string menu = "addActionInsideToolStripMenuItem")
        {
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
            List<LabInstrument> instruments = form.Documents[0].ECProject.InstrumentList;
            T instrument = ConnectTests.PointAt((T)instruments[instruments.Count - 1], port);
            Click(form, "connectToolStripMenuItem");
            Assert.True(instrument.IsConnected());
            return instrument;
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
                    AddCv(form);
                    ECCv cv = (ECCv)form.Documents[0].Root.Nodes[0].Nodes[0].action;
                    cv.E2 = new VoltageObservable(100, VoltageUnits.mV);
                    cv.VRate = new VRateObservable(1000, VRateUnits.mVps);
                    Click(form, "runActionToolStripMenuItem");
                    for (int i = 0; i < 300 && form.Documents[0].ECProject.IsRunning(); i++)
                    {
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(100);
                    }
                    Assert.False(form.Documents[0].ECProject.IsRunning());
                    Assert.True(((IStep)cv).getObservableList(cv.getObservableInfoList().Find(info => info.Tag == ObservableTag.I)).Count > 100);
                    form.Documents[0].FileName = path;
                    Click(form, "saveToolStripMenuItem");
                }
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
                ZENTERIODoc doc = form.Documents[0];
                Assert.Equal(path, doc.FileName);
                STreeNode instrumentNode = doc.Root.Nodes[0];
                STreeNode controlNode = instrumentNode.Nodes[0];
                STreeNode actionNode = controlNode.Nodes[0];
                Assert.Equal(NodeType.InstrumentRoot, instrumentNode.nodeType);
                Assert.IsType<ECInstrument>(instrumentNode.action);
                Assert.Equal(NodeType.ControlNode, controlNode.nodeType);
                Assert.IsType<ECCv>(actionNode.action);

                ECPrjct project = doc.ECProject;
                Assert.Same(instrumentNode.action, Assert.Single(project.InstrumentList));
                Assert.Same(project.InstrumentList, actionNode.action.InstrumentList);
                Assert.Same(project, actionNode.action.ParentProject);
                Assert.Same(controlNode.action, actionNode.action.Parent);
                Assert.Contains(actionNode.action, ((LabControl)controlNode.action).ECActions);
                Assert.NotNull(actionNode.lineManager);
                Assert.True(actionNode.lineManager.Count > 0);
            }
            File.Delete(path);
        }
    }
}
