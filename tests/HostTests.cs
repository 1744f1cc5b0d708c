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
        static ToolStripMenuItem Item(ToolStripItemCollection items, string name)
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

        static void Click(MainForm form, string name)
        {
            Item(form.MainMenuStrip.Items, name).PerformClick();
        }

        [Fact]
        public void ProjectIsSavedAndReopenedFromTheCommandLine()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ecp");
            using (MainForm form = new MainForm(new string[0]))
            {
                Click(form, "ec301ToolStripMenuItem");
                Click(form, "addControlToolStripMenuItem");
                ToolStripMenuItem inside = Item(form.MainMenuStrip.Items, "addActionInsideToolStripMenuItem");
                foreach (ToolStripItem item in inside.DropDownItems)
                {
                    if (item.Text == "ECCv")
                    {
                        item.PerformClick();
                    }
                }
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
