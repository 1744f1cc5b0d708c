/*
 * Wraps one project: the root of its saved node tree, whose object is read as the ECPrjct, the
 * file it was loaded from or saved to (null until then), and the status label that cursor text
 * goes to. The constructor points the project back at this root.
 */
using System.Windows.Forms;

namespace ECHostApp
{
    /// <summary>
    /// One open project: the saved node tree, whose root holds the ECPrjct, and its file.
    /// </summary>
    public class ZENTERIODoc
    {
        private STreeNode _root;
        private string _fileName;
        private ToolStripStatusLabel _cursorLabel;

        public ZENTERIODoc(STreeNode root, string fileName, ToolStripStatusLabel cursorLabel)
        {
            _root = root;
            _fileName = fileName;
            _cursorLabel = cursorLabel;
            ECProject.Root = root;
        }

        public STreeNode Root
        {
            get { return _root; }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public ECPrjct ECProject
        {
            get { return (ECPrjct)_root.action; }
        }

        public void SetCursorText(string text)
        {
            _cursorLabel.Text = text;
        }
    }
}
