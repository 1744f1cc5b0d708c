/*
 * Declares a bare dialog form whose only state is a settable file name and a write-only
 * force-close flag. Its constructor builds just an empty component container, font-based scaling
 * and a title.
 */
namespace ECHostApp
{
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	public class HelperDlg : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
    private string fileName = string.Empty;
    private bool _ForceClose = false;

		public string FileName
		{
			get
			{
				return fileName;
			}
			set
			{
				fileName = value;
			}
		}

    public bool ForceClose { set => _ForceClose = value; }

		public HelperDlg()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

    #region Windows Form Designer generated code
    private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Text = "HelperDlg";
		}
    #endregion
  }
}
