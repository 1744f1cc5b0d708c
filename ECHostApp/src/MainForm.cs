/*
 * Holds one project at a time as a tree of nodes, each carrying a lab object and its own chart,
 * and mirrors that tree in the tree view. Creating or opening a project first disconnects the old
 * instruments. Link then walks the new tree and ties each object to its parent, the project and
 * the instrument list, and the tree view is rebuilt. Menu handlers add and remove nodes, connect
 * instruments, and save the tree to a binary file whose path joins a bounded recent-files list in
 * the exe config. A run hands the selected actions to the background worker, and its progress
 * reports are plotted on each running node's chart lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using BelraBex;
using ECUtilLib;
using ECHostApp.CursorTools;
using Steema.TeeChart;

namespace ECHostApp
{
    /// <summary>
    /// The main window: the project tree beside the chart of the selected node, the property
    /// window, and the menus that build, save, connect and run the project.
    /// </summary>
    public partial class MainForm : Form, MRUSample.IMRUClient
    {
        /// <summary>
        /// The plug-ins' experiments. Naming them also loads the plug-in assemblies, which the
        /// instrument factory scans only at its first use.
        /// </summary>
        private static readonly Type[] ActionTypes =
        {
            typeof(DorviDor.ECCv), typeof(DorviDor.ECNormalPulse), typeof(DorviDor.ECDifferentialPulse),
            typeof(DorviDor.ECDifferentialNormalPulse), typeof(DorviDor.ECSquareWave), typeof(DorviDor.ECStep),
            typeof(DorviDor.ECHoldTime), typeof(DorviDor.ECTast), typeof(DorviDor.ECSine), typeof(DorviDor.ECSweepSine),
            typeof(DorviDor.ECFreeRun), typeof(DorviDor.ECFreeRunSweepSine), typeof(DorviDor.ECSetupRun),
            typeof(MelroTor.QCMFreeRun), typeof(MelroTor.QCMStep), typeof(ZenteNia.SR780Sweep)
        };
        /// <summary>
        /// Cap on the recent-files list. When AddRecentFile appends a ninth path, it drops the
        /// entry at index 0, which is the oldest.
        /// </summary>
        private const int MaxRecentFiles = 8;

        /// <summary>
        /// Holds one document in the code shown. SetDocument clears the list before adding, and Doc
        /// reads index 0, so Doc is valid only once the constructor has created the first project.
        /// </summary>
        private readonly List<ZENTERIODoc> _documents = new List<ZENTERIODoc>();
        /// <summary>
        /// The nodes of the current run. It is filled on the UI thread before the worker starts,
        /// then read by DoWork on the worker and by ProgressChanged on the UI thread. It is cleared
        /// only when the next run starts.
        /// </summary>
        private readonly List<STreeNode> _running = new List<STreeNode>();
        /// <summary>
        /// A single property window, created once and reused for every selection.
        /// </summary>
        private readonly PropertyWnd _propertyWnd = new PropertyWnd();
        /// <summary>
        /// The exe configuration. The two sections below are live objects inside it, so setting
        /// their properties and then calling _config.Save writes them to the file.
        /// </summary>
        private Configuration _config;
        private GeneralSettingsSection _general;
        private ExportSettingsSection _export;

        public MainForm(string[] args)
        {
            // Must run first, because the menus, tree view and runner that it creates are used
            // below.
            InitializeComponent();
            AppManager.MainFrm = this;
            // Each experiment type becomes an item in both Add Action menus. The item's Tag holds
            // the Type, which addAction_Click instantiates with Activator.
            foreach (Type type in ActionTypes)
            {
                addActionInsideToolStripMenuItem.DropDownItems.Add(type.Name, null, addAction_Click).Tag = type;
                addActionBelowToolStripMenuItem.DropDownItems.Add(type.Name, null, addAction_Click).Tag = type;
            }
            // ConfigurationUserLevel.None opens the application's own .config file rather than a
            // per-user one.
            _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // On first start no section exists yet, so Section registers these defaults and every
            // view starts visible.
            _general = Section("GeneralSettings", new GeneralSettingsSection { ProjectBuilderView = true, PropertyWindowView = true, InstrumentPanelView = true });
            // With an empty ExportDir, runActionToolStripMenuItem_Click sets bLogging to false, so
            // runs log nothing until a folder is chosen.
            _export = Section("ExportSettings", new ExportSettingsSection { ExportDir = "", ExportDelType = 0, ExportPrecision = 6, ExportFormatType = 0 });
            // Lets an edit in the grid rename the selected node after its new Title.
            _propertyWnd.PropertyGrid.PropertyValueChanged += propertyGrid_PropertyValueChanged;
            _propertyWnd.FormClosing += propertyWnd_FormClosing;
            UpdateRecentFiles();
            // Starts with an empty project so that Doc exists for every later handler. A file
            // named on the command line then replaces it. If that file fails to load, the empty
            // project stays.
            newToolStripMenuItem_Click(this, EventArgs.Empty);
            if (args.Length > 0)
            {
                OpenMRUFile(args[0]);
            }
        }

        /// <summary>
        /// Returns the live list itself, so callers see the current document.
        /// </summary>
        public List<ZENTERIODoc> Documents
        {
            get { return _documents; }
        }

        private ZENTERIODoc Doc
        {
            get { return _documents[0]; }
        }

        /// <summary>
        /// Null when nothing is selected. Each tree view node's Tag holds the STreeNode it shows.
        /// </summary>
        private STreeNode SelectedNode
        {
            get { return treeView1.SelectedNode == null ? null : (STreeNode)treeView1.SelectedNode.Tag; }
        }

        /// <summary>
        /// The instrument of the selected node or of the nearest node above it.
        /// </summary>
        private LabInstrument SelectedInstrument
        {
            get
            {
                // Walks up through the parents. For example, an action under a control under an
                // instrument checks the action, then the control, then the instrument, and returns
                // the instrument. A node under the project with no instrument above it yields
                // null.
                for (TreeNode node = treeView1.SelectedNode; node != null; node = node.Parent)
                {
                    if (((STreeNode)node.Tag).action is LabInstrument)
                    {
                        return (LabInstrument)((STreeNode)node.Tag).action;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the stored section. If the file lacks it, the defaults are registered first, so
        /// later GetSection calls return that same instance.
        /// </summary>
        private T Section<T>(string name, T defaults) where T : ConfigurationSection
        {
            if (_config.GetSection(name) == null)
            {
                _config.Sections.Add(name, defaults);
            }
            return (T)_config.GetSection(name);
        }

        #region documents

        /// <summary>
        /// Reads a whole saved node tree. Any failure, such as a missing or unreadable file, shows
        /// the message and leaves the current document in place. Only a successful load replaces
        /// the document and moves the path to the end of the recent list.
        /// </summary>
        public void OpenMRUFile(string fileName)
        {
            STreeNode root;
            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    // The file's top object must be an STreeNode, the root of a tree written by
                    // SaveDocument.
                    root = (STreeNode)new BinaryFormatter().Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Open " + fileName);
                return;
            }
            // The new document is installed before the path is recorded. AddRecentFile also calls
            // UpdateUIStates, which reads Doc for the window title.
            SetDocument(new ZENTERIODoc(root, fileName, cursorStatusLabel));
            AddRecentFile(fileName);
        }

        /// <summary>
        /// File.Create overwrites an existing file. Only the node tree under Doc.Root is written.
        /// The document's file name and the recent list change only after the stream has been
        /// written and closed.
        /// </summary>
        private void SaveDocument(string fileName)
        {
            using (FileStream stream = File.Create(fileName))
            {
                new BinaryFormatter().Serialize(stream, Doc.Root);
            }
            Doc.FileName = fileName;
            AddRecentFile(fileName);
        }

        /// <summary>
        /// Closes the open document (its instruments are disconnected) and shows the given one.
        /// </summary>
        private void SetDocument(ZENTERIODoc doc)
        {
            // Must come before Clear. DisconnectAll reaches the old instruments only through
            // _documents.
            DisconnectAll();
            _documents.Clear();
            _documents.Add(doc);
            // The project gets the form's worker.
            doc.ECProject.Runner = runner;
            // Passes bNew as false for a loaded tree. The parent action lists are left as they
            // are, observables are not registered again, and each node's saved LineManager is
            // bound to its chart again. The root's own project object is not passed to Link.
            foreach (STreeNode node in doc.Root.Nodes)
            {
                Link(node, doc.Root, false);
            }
            // Selecting the root fires AfterSelect, which shows the project in the property grid
            // and its chart.
            treeView1.Nodes.Clear();
            treeView1.Nodes.Add(MakeTreeNode(doc.Root));
            treeView1.SelectedNode = treeView1.Nodes[0];
            UpdateUIStates();
        }

        /// <summary>
        /// Stops the terminal of every instrument of every document, whether or not the instrument
        /// is connected, and disconnects those that are connected.
        /// </summary>
        private void DisconnectAll()
        {
            foreach (ZENTERIODoc doc in _documents)
            {
                foreach (LabInstrument instrument in doc.ECProject.InstrumentList)
                {
                    if (instrument.IsConnected())
                    {
                        instrument.Disconnect();
                    }
                    instrument.StopTerminal();
                }
            }
        }

        /// <summary>
        /// Ties the node's object to its parent, the project and the project's instruments (a new
        /// one joins its parent's actions); an action binds its lines to its chart, after
        /// registering its observables when new.
        /// </summary>
        private void Link(STreeNode node, STreeNode parent, bool bNew)
        {
            ECPrjct project = Doc.ECProject;
            LabAction action = node.action;
            // The parent node's object is cast to LabControl, so the project, instrument and
            // control objects that parent nodes carry must all be LabControls.
            action.Parent = (LabControl)parent.action;
            action.ParentProject = project;
            action.InstrumentList = project.InstrumentList;
            if (bNew)
            {
                // Only a new node joins its parent's action list. A loaded tree's lists are left
                // untouched.
                action.Parent.AddAction(action);
            }
            // This runs for both new and loaded instruments: each is pointed at the project and
            // appended to the project's instrument list.
            if (action is LabInstrument)
            {
                ((LabInstrument)action).ParentControl = project;
                project.InstrumentList.Add((LabInstrument)action);
            }
            if (node.nodeType == NodeType.ActionNode)
            {
                // A new action registers its observables with the project before it gets a fresh
                // LineManager. A loaded action reuses the LineManager saved with its node. Init
                // and UpdateChart then bind its lines to the node's chart in both cases.
                if (bNew)
                {
                    action.RegisterObservables(project);
                    node.lineManager = new LineManager();
                }
                node.lineManager.Init(node.TChart1, action);
                node.lineManager.UpdateChart(action, node.TChart1);
            }
            // Children are linked with the same bNew, so a whole subtree is treated as new or as
            // loaded.
            foreach (STreeNode child in node.Nodes)
            {
                Link(child, node, bNew);
            }
        }

        /// <summary>
        /// Mirrors the node tree recursively. Each view node's Tag refers back to its STreeNode,
        /// and the saved bExpanded restores each node's expansion.
        /// </summary>
        private static TreeNode MakeTreeNode(STreeNode node)
        {
            TreeNode treeNode = new TreeNode(node.Text) { Tag = node, ToolTipText = node.ToolTipText };
            foreach (STreeNode child in node.Nodes)
            {
                treeNode.Nodes.Add(MakeTreeNode(child));
            }
            if (node.bExpanded)
            {
                treeNode.Expand();
            }
            return treeNode;
        }

        /// <summary>
        /// Inserts at the same index in the node tree and in the view, so a view node's Index
        /// matches its STreeNode's position among its siblings. Selecting the new view node fires
        /// AfterSelect, which shows the new object.
        /// </summary>
        private void AddNode(LabAction action, NodeType nodeType, TreeNode parentNode, int index)
        {
            STreeNode parent = (STreeNode)parentNode.Tag;
            // Every node gets its own TChart. The Name comes from the type, and the Text comes
            // from the Title, falling back to the type name.
            STreeNode node = new STreeNode { Name = action.GetType().Name, Text = NodeText(action), nodeType = nodeType, action = action, TChart1 = new TChart() };
            parent.Nodes.Insert(index, node);
            Link(node, parent, true);
            TreeNode treeNode = MakeTreeNode(node);
            parentNode.Nodes.Insert(index, treeNode);
            parentNode.Expand();
            treeView1.SelectedNode = treeNode;
        }

        private static string NodeText(LabAction action)
        {
            // For example, an ECCv action with an empty Title is shown as "ECCv".
            return string.IsNullOrEmpty(action.Title) ? action.GetType().Name : action.Title;
        }

        private void AddRecentFile(string fileName)
        {
            // Entries are keyed by path. Removing the path first and then appending it makes a
            // reopened file move to the end, the newest place. With 8 entries, a new path makes 9,
            // and RemoveAt(0) drops the oldest.
            ZENTERIODocElementCollection docs = _general.DocList;
            docs.Remove(fileName);
            docs.Add(new ZENTERIODocElement { Name = Path.GetFileName(fileName), Path = fileName, Text = Path.GetFileNameWithoutExtension(fileName), Empty = false });
            if (docs.Count > MaxRecentFiles)
            {
                docs.RemoveAt(0);
            }
            // Saves the whole config at once, including the current view and export settings.
            _config.Save(ConfigurationSaveMode.Full);
            UpdateRecentFiles();
            UpdateUIStates();
        }

        private void UpdateRecentFiles()
        {
            recentFilesToolStripMenuItem.DropDownItems.Clear();
            // Walks backwards, so the newest path is listed first. Entries marked Empty are
            // skipped.
            for (int i = _general.DocList.Count - 1; i >= 0; i--)
            {
                if (!_general.DocList[i].Empty)
                {
                    // The item's Text is the full path, and the click handler opens the file by
                    // that Text.
                    recentFilesToolStripMenuItem.DropDownItems.Add(_general.DocList[i].Path, null, (s, e) => OpenMRUFile(((ToolStripItem)s).Text));
                }
            }
        }

        #endregion

        /// <summary>
        /// Enables the menus for the selection, the connection and the run; callable from any thread.
        /// </summary>
        public void UpdateUIStates()
        {
            // BeginInvoke posts the call to the UI thread and returns at once, so a caller on the
            // worker continues before the menus change.
            if (InvokeRequired)
            {
                BeginInvoke(new InvokeDelegate(UpdateUIStates));
                return;
            }
            bool busy = runner.IsBusy;
            // With no selection, the menus are enabled as if the project root were selected.
            NodeType nodeType = SelectedNode == null ? NodeType.ProjectRoot : SelectedNode.nodeType;
            LabInstrument instrument = SelectedInstrument;
            Text = "EC Host - " + (Doc.FileName == null ? "Untitled" : Path.GetFileName(Doc.FileName));
            // While a run is busy, only Stop, Terminal, and the save, exit and view menus (which
            // this method does not touch) stay usable.
            newToolStripMenuItem.Enabled = openToolStripMenuItem.Enabled = recentFilesToolStripMenuItem.Enabled = !busy;
            addInstrumentToolStripMenuItem.Enabled = addControlToolStripMenuItem.Enabled = !busy;
            // Actions can be added inside an instrument or a control, and below an action.
            addActionInsideToolStripMenuItem.Enabled = !busy && (nodeType == NodeType.InstrumentRoot || nodeType == NodeType.ControlNode);
            addActionBelowToolStripMenuItem.Enabled = !busy && nodeType == NodeType.ActionNode;
            removeToolStripMenuItem.Enabled = !busy && nodeType != NodeType.ProjectRoot;
            // Connect and Disconnect act on the instrument found by SelectedInstrument, so they
            // follow the selected node or the nearest node above it.
            connectToolStripMenuItem.Enabled = !busy && instrument != null && !instrument.IsConnected();
            disconnectToolStripMenuItem.Enabled = !busy && instrument != null && instrument.IsConnected();
            terminalToolStripMenuItem.Enabled = instrument != null;
            fieldCalibrationToolStripMenuItem.Enabled = firmwareUpdateToolStripMenuItem.Enabled = !busy;
            runActionToolStripMenuItem.Enabled = !busy && (nodeType == NodeType.ActionNode || nodeType == NodeType.ControlNode);
            stopToolStripMenuItem.Enabled = busy;
        }

        /// <summary>
        /// Takes an object so it matches CallBackDelegate, the form in which it is handed to
        /// GeneralRun on the worker. Convert.ToString turns a null message into an empty string.
        /// </summary>
        private void ShowStatus(object message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new CallBackDelegate(ShowStatus), message);
                return;
            }
            statusLabel.Text = Convert.ToString(message);
        }

        private void ApplyViews()
        {
            projectBuilderToolStripMenuItem.Checked = treeView1.Visible = _general.ProjectBuilderView;
            instrumentPanelToolStripMenuItem.Checked = instrumentPanelHost.Visible = _general.InstrumentPanelView;
            propertyWindowToolStripMenuItem.Checked = _propertyWnd.Visible = _general.PropertyWindowView;
            // The side panel hides only when both of its parts are hidden.
            sidePanel.Visible = _general.ProjectBuilderView || _general.InstrumentPanelView;
        }

        #region events

        private void MainForm_Load(object sender, EventArgs e)
        {
            // As the owner, this form keeps the property window above it. The window is placed 16
            // pixels in from the main form's right edge and 80 pixels below its top.
            _propertyWnd.Owner = this;
            _propertyWnd.StartPosition = FormStartPosition.Manual;
            _propertyWnd.Location = new Point(Right - _propertyWnd.Width - 16, Top + 80);
            ApplyViews();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only requests cancellation and does not wait for the worker to finish.
            runner.CancelAsync();
            DisconnectAll();
            // Saving here keeps the view settings changed during the session.
            _config.Save(ConfigurationSaveMode.Full);
        }

        private void view_Click(object sender, EventArgs e)
        {
            // Copies the three menu check marks into the settings, then applies them to the
            // panels.
            _general.ProjectBuilderView = projectBuilderToolStripMenuItem.Checked;
            _general.PropertyWindowView = propertyWindowToolStripMenuItem.Checked;
            _general.InstrumentPanelView = instrumentPanelToolStripMenuItem.Checked;
            ApplyViews();
        }

        private void propertyWnd_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user clears the setting. A close for another reason, such as the
            // owner closing, keeps the window set to show at the next start.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                _general.PropertyWindowView = false;
                ApplyViews();
            }
        }

        private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // The grid shows the selected node's object, so the edited object belongs to the
            // selected node. Its new title renames both the STreeNode and the view node.
            SelectedNode.Text = treeView1.SelectedNode.Text = NodeText(SelectedNode.action);
        }

        /// <summary>
        /// The expansion state is stored on the node so that it is saved with the tree and restored
        /// by MakeTreeNode.
        /// </summary>
        private void treeView1_AfterExpandCollapse(object sender, TreeViewEventArgs e)
        {
            ((STreeNode)e.Node.Tag).bExpanded = e.Node.IsExpanded;
        }

        /// <summary>
        /// Shows the node's object in the property window, its chart with a cursor, and the panel
        /// of its instrument; an action's stored data is drawn again.
        /// </summary>
        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            STreeNode node = SelectedNode;
            node.action.SetPropertyGrid(_propertyWnd.PropertyGrid);
            // Only one chart is shown at a time. The selected node's chart replaces whatever chart
            // was there before.
            chartPanel.Controls.Clear();
            node.TChart1.Dock = DockStyle.Fill;
            chartPanel.Controls.Add(node.TChart1);
            // The chart's Tag holds its cursor tool, so each chart gets exactly one cursor tool,
            // created the first time it is shown.
            if (node.TChart1.Tag == null)
            {
                node.TChart1.Tag = new CStandardCursorTool(node.TChart1.Chart, Doc);
            }
            instrumentPanelHost.Controls.Clear();
            if (SelectedInstrument != null && SelectedInstrument.InstrumentPanel != null)
            {
                instrumentPanelHost.Controls.Add(SelectedInstrument.InstrumentPanel);
            }
            // During a run the stored data is not redrawn. The charts of running nodes are then
            // fed by runner_ProgressChanged.
            if (node.nodeType == NodeType.ActionNode && !runner.IsBusy)
            {
                Doc.ECProject.Redisplay(node.action, true);
            }
            UpdateUIStates();
        }

        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A new project has no file name, so Save falls through to Save As.
            SetDocument(new ZENTERIODoc(new STreeNode { Name = "Project", Text = "Project", nodeType = NodeType.ProjectRoot, action = new ECPrjct(), bExpanded = true, TChart1 = new TChart() }, null, cursorStatusLabel));
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                OpenMRUFile(openFileDialog1.FileName);
            }
        }

        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Doc.FileName == null)
            {
                saveAsToolStripMenuItem_Click(sender, e);
            }
            else
            {
                SaveDocument(Doc.FileName);
            }
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (saveFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                SaveDocument(saveFileDialog1.FileName);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void addInstrument_Click(object sender, EventArgs e)
        {
            // The menu item's Tag selects the instrument kind for the factory. The new instrument
            // is appended after the project's last child.
            LabInstrument instrument = (LabInstrument)ClassFactory.Instance.CreateInstrumentProduct(((ToolStripItem)sender).Tag);
            AddNode(instrument, NodeType.InstrumentRoot, treeView1.Nodes[0], Doc.Root.Nodes.Count);
        }

        /// <summary>
        /// A control goes into the selected instrument or project, or next to the selected control.
        /// </summary>
        private void addControlToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TreeNode parentNode = treeView1.SelectedNode;
            // Climbs past every node whose kind compares at or above ControlNode, so the result
            // depends on the declared order of NodeType. For a selected control, the loop stops at
            // that control's parent, and the new control becomes the parent's last child.
            while (((STreeNode)parentNode.Tag).nodeType >= NodeType.ControlNode)
            {
                parentNode = parentNode.Parent;
            }
            AddNode(new LabControl(), NodeType.ControlNode, parentNode, parentNode.Nodes.Count);
        }

        /// <summary>
        /// An action goes into a control, or straight under an instrument of its own plug-in.
        /// </summary>
        private void addAction_Click(object sender, EventArgs e)
        {
            ToolStripItem item = (ToolStripItem)sender;
            // The owner item is the Add Action Inside or Add Action Below menu, and its Tag holds
            // the position.
            bool inside = (AddNodePosition)item.OwnerItem.Tag == AddNodePosition.InsideSelectedNode;
            // With Below, the action becomes a sibling of the selected node and is inserted
            // directly after it.
            TreeNode parentNode = inside ? treeView1.SelectedNode : treeView1.SelectedNode.Parent;
            STreeNode parent = (STreeNode)parentNode.Tag;
            Type type = (Type)item.Tag;
            // The plug-in check applies only when the parent is an instrument. An action placed in
            // a control is not checked. For example, QCMStep under an instrument from another
            // assembly is refused.
            if (parent.nodeType == NodeType.InstrumentRoot && type.Assembly != parent.action.GetType().Assembly)
            {
                MessageBox.Show(this, type.Name + " does not run on " + parent.Text + ".", "Add Action");
                return;
            }
            AddNode((LabAction)Activator.CreateInstance(type), NodeType.ActionNode, parentNode, inside ? parentNode.Nodes.Count : treeView1.SelectedNode.Index + 1);
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            STreeNode node = SelectedNode;
            TreeNode parentNode = treeView1.SelectedNode.Parent;
            STreeNode parent = (STreeNode)parentNode.Tag;
            // An instrument is disconnected and its terminal stopped before it leaves the tree.
            LabInstrument instrument = node.action as LabInstrument;
            if (instrument != null)
            {
                if (instrument.IsConnected())
                {
                    instrument.Disconnect();
                }
                instrument.StopTerminal();
            }
            parent.Nodes.Remove(node);
            ((LabControl)parent.action).RemoveAction(node.action);
            // Passes null for a node that is not an instrument, which List.Remove ignores.
            Doc.ECProject.InstrumentList.Remove(node.action as LabInstrument);
            treeView1.SelectedNode.Remove();
            // Selecting the parent fires AfterSelect, which refreshes the panels and the menus.
            treeView1.SelectedNode = parentNode;
        }

        private void connectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LabInstrument instrument = SelectedInstrument;
            // Cleared first so that a message left from an earlier attempt is not shown. A failure
            // that sets no message is silent.
            instrument.ErrorMessage = null;
            if (!instrument.Connect() && !string.IsNullOrEmpty(instrument.ErrorMessage))
            {
                MessageBox.Show(this, instrument.ErrorMessage, "Connect");
            }
            UpdateUIStates();
        }

        private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectedInstrument.Disconnect();
            UpdateUIStates();
        }

        private void terminalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SelectedInstrument.StartTerminal();
        }

        private void fieldCalibrationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new FieldCalibrationDialog().ShowDialog(this);
        }

        private void firmwareUpdateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new CUpdateDialog().ShowDialog(this);
            UpdateUIStates();
        }

        private void exportSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The grid edits the _export section directly, so its changes are live before the form
            // closes.
            using (Form form = new Form { Text = "Export Settings", ClientSize = new Size(360, 260), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = _export, ToolbarVisible = false });
                form.ShowDialog(this);
            }
            // Saved however the dialog was closed.
            _config.Save(ConfigurationSaveMode.Full);
        }

        #endregion

        #region run

        /// <summary>
        /// Runs the selected action, or the actions of the selected control, on the worker; each
        /// gets a data logger made from the export settings.
        /// </summary>
        private void runActionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            STreeNode node = SelectedNode;
            _running.Clear();
            // Takes the selected action alone, or the direct action children of a selected
            // control. Actions nested deeper are not included, and a control with no actions
            // starts an empty run.
            _running.AddRange(node.nodeType == NodeType.ActionNode ? new List<STreeNode> { node } : node.Nodes.FindAll(n => n.nodeType == NodeType.ActionNode));
            foreach (STreeNode actionNode in _running)
            {
                actionNode.lineManager.ClearLines();
                // Each action gets a new logger from the current export settings. For example, an
                // ExportPrecision of 6 becomes a LogPrecision of 6. Logging is switched on only
                // when an export folder is set.
                actionNode.action.DataLogger = new CDataLogger
                {
                    LogDir = _export.ExportDir,
                    Delimiter = (DelType)_export.ExportDelType,
                    LogPrecision = (uint)_export.ExportPrecision,
                    FormatType = (eFormatType)_export.ExportFormatType,
                    bLogging = !string.IsNullOrEmpty(_export.ExportDir)
                };
            }
            ShowStatus("Running " + node.Text);
            // Passes the control only when a control is run, so DoWork can read its BSync. A
            // single action always runs alone. The Run menu is disabled while busy, because
            // RunWorkerAsync throws if the worker is busy.
            runner.RunWorkerAsync(node.nodeType == NodeType.ControlNode ? node.action : null);
            UpdateUIStates();
        }

        /// <summary>
        /// After every Prerun, a control left with BSync set runs its actions together, each on
        /// its own thread; otherwise they run one after the other. Each runs Repeat times until Stop.
        /// </summary>
        private void runner_DoWork(object sender, DoWorkEventArgs e)
        {
            LabControl control = (LabControl)e.Argument;
            List<LabInstrument> instruments = Doc.ECProject.InstrumentList;
            List<Thread> threads = new List<Thread>();
            // Every action is prepared before any of them runs.
            _running.ForEach(node => node.action.Prerun());
            bool together = control != null && control.BSync;
            foreach (STreeNode node in _running)
            {
                // A fresh local on each pass, so every thread's lambda captures its own action.
                LabAction action = node.action;
                ThreadStart run = () =>
                {
                    // Cancellation is checked only between repetitions. For example, with Repeat
                    // 3, a Stop during the second run prevents the third. A GeneralRun in progress
                    // receives the runner itself.
                    for (int i = 0; i < action.Repeat && !runner.CancellationPending; i++)
                    {
                        action.GeneralRun(instruments, action.Parent, runner, ShowStatus);
                        action.AfterRun(instruments, action.Parent, runner);
                    }
                };
                if (together)
                {
                    // Background threads do not keep the process alive. Each is started at once,
                    // and all of them are joined below.
                    threads.Add(new Thread(run) { IsBackground = true });
                    threads[threads.Count - 1].Start();
                }
                else
                {
                    run();
                }
            }
            // Waits for every parallel action. In a sequential run the list is empty and nothing
            // waits.
            threads.ForEach(thread => thread.Join());
            // Sets e.Cancel, which RunWorkerCompleted sees as e.Cancelled.
            e.Cancel = runner.CancellationPending;
        }

        /// <summary>
        /// Plots the reported blobs (blob[0] is the time stamp) on the lines of the running actions.
        /// </summary>
        private void runner_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Clamps the percentage into the bar's range, so 150 shows as 100 and -5 shows as 0.
            progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            // UserState may be one blob or an array of blobs. Any other type gives null, and
            // nothing is plotted.
            LabDataBlob[] blobs = e.UserState is LabDataBlob ? new LabDataBlob[] { (LabDataBlob)e.UserState } : e.UserState as LabDataBlob[];
            foreach (STreeNode node in _running)
            {
                for (int i = 0; blobs != null && i < blobs.Length; i++)
                {
                    // Each entry after the first is plotted against the time stamp on the line
                    // that its Tag selects. For example, a blob of size 3 adds two points at x
                    // equal to blob[0]. Each running node is offered every entry, and a node with
                    // no line for that tag skips it.
                    for (int j = 1; j < blobs[i].Size; j++)
                    {
                        SmartLine line = node.lineManager.getLineFromObservable(blobs[i][j].Tag);
                        if (line != null)
                        {
                            line.Add(blobs[i][0].Value, blobs[i][j].Value);
                        }
                    }
                }
            }
        }

        private void runner_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progressBar.Value = 0;
            // An error takes priority over a cancellation, and a cancellation over "Done".
            ShowStatus(e.Error != null ? e.Error.Message : e.Cancelled ? "Stopped" : "Done");
            UpdateUIStates();
        }

        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only requests cancellation. DoWork stops after the current repetitions.
            runner.CancelAsync();
        }

        #endregion
    }
}
