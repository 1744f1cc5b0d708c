using System.Windows.Forms;

namespace ECHostApp
{
    /// <summary>
    /// Base of the tool windows: closing one by the user only hides it, so it can be shown again.
    /// </summary>
    public class ToolFrm : Form
    {
        public ToolFrm()
        {
            ShowInTaskbar = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
