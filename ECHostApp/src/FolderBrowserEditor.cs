/*
 * PropertyGrid editor for string properties that hold a folder path. The Modal style gives the row
 * an ellipsis button, and clicking it opens a folder browser that starts at the current value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ECHostApp
{
    /// <summary>
    /// Open a FolderBrowser dlg for a text property ui control in the PropertyGrid
    /// </summary>
    internal class FolderBrowserEditor : UITypeEditor
    {
        /// <summary>
        /// The same dialog instance is reused for every edit made through this editor.
        /// </summary>
        readonly FolderBrowserDialog ofd = new FolderBrowserDialog();

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            ofd.RootFolder   = Environment.SpecialFolder.MyComputer;
            ofd.SelectedPath = value != null ? value.ToString() : string.Empty;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                return ofd.SelectedPath;
            }

            // On Cancel, the base editor hands back the incoming value, so the property stays
            // unchanged.
            return base.EditValue(context, provider, value);
        }
    }
}
