/*
 * Tool window filled with an extended property grid that lets a selected lab action prepare itself
 * when the grid picks it up. After the designer code builds the grid, the constructor clears the
 * grid's service provider. The SelectedObjectsChanged handler then calls PreInitObjectSelection
 * whenever the newly selected object is a BelraBex.LabAction, and leaves other selections as they
 * are.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ECHostApp
{
    public class PropertyWnd : ToolFrm
    {
        private System.ComponentModel.IContainer components;
        private PropertyGridEx.PropertyGridEx propertyGrid1;
        private System.Windows.Forms.ErrorProvider errorProvider1;

        public PropertyWnd()
        {
            this.InitializeComponent();
            // This runs after InitializeComponent because the grid does not exist before that
            // call.
            this.propertyGrid1.SetServiceProvider( null );
        }

        public PropertyGridEx.PropertyGridEx PropertyGrid
        {
            get { return propertyGrid1; }
            set { propertyGrid1 = value; }
        }

        private void propertyGrid1_SelectedObjectsChanged(object sender, EventArgs e)
        {
            if ( sender is PropertyGridEx.PropertyGridEx )
            {
                PropertyGridEx.PropertyGridEx pg = (PropertyGridEx.PropertyGridEx)sender;
                
                //pass object to action
                if ( pg.SelectedObject is BelraBex.LabAction)
                {
                    BelraBex.LabAction lac = (BelraBex.LabAction)pg.SelectedObject;
                    lac.PreInitObjectSelection();
                }
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // The components container owns the error provider, so disposing it releases that as
            // well.
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyWnd));
            this.propertyGrid1 = new PropertyGridEx.PropertyGridEx();
            this.errorProvider1 = new System.Windows.Forms.ErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).BeginInit();
            this.SuspendLayout();
            // 
            // propertyGrid1
            // 
            this.propertyGrid1.DocCommentDescription.AccessibleName = "";
            this.propertyGrid1.DocCommentDescription.AutoEllipsis = true;
            this.propertyGrid1.DocCommentDescription.Cursor = System.Windows.Forms.Cursors.Default;
            this.propertyGrid1.DocCommentDescription.Location = new System.Drawing.Point(3, 18);
            this.propertyGrid1.DocCommentDescription.Name = "";
            this.propertyGrid1.DocCommentDescription.Size = new System.Drawing.Size(210, 37);
            this.propertyGrid1.DocCommentDescription.TabIndex = 1;
            this.propertyGrid1.DocCommentImage = null;
            this.propertyGrid1.DocCommentTitle.Cursor = System.Windows.Forms.Cursors.Default;
            this.propertyGrid1.DocCommentTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.propertyGrid1.DocCommentTitle.Location = new System.Drawing.Point(3, 3);
            this.propertyGrid1.DocCommentTitle.Name = "";
            this.propertyGrid1.DocCommentTitle.Size = new System.Drawing.Size(210, 15);
            this.propertyGrid1.DocCommentTitle.TabIndex = 0;
            this.propertyGrid1.DocCommentTitle.UseMnemonic = false;
            this.propertyGrid1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyGrid1.Location = new System.Drawing.Point(0, 25);
            this.propertyGrid1.Name = "propertyGrid1";
            this.propertyGrid1.SelectedObject = ((object)(resources.GetObject("propertyGrid1.SelectedObject")));
            this.propertyGrid1.ShowCustomProperties = true;
            this.propertyGrid1.Size = new System.Drawing.Size(216, 301);
            this.propertyGrid1.TabIndex = 1;
            this.propertyGrid1.ToolbarVisible = false;
            this.propertyGrid1.ToolStrip.AccessibleName = "ToolBar";
            this.propertyGrid1.ToolStrip.AccessibleRole = System.Windows.Forms.AccessibleRole.ToolBar;
            this.propertyGrid1.ToolStrip.AllowMerge = false;
            this.propertyGrid1.ToolStrip.AutoSize = false;
            this.propertyGrid1.ToolStrip.CanOverflow = false;
            this.propertyGrid1.ToolStrip.Dock = System.Windows.Forms.DockStyle.None;
            this.propertyGrid1.ToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.propertyGrid1.ToolStrip.Location = new System.Drawing.Point(0, 1);
            this.propertyGrid1.ToolStrip.Name = "";
            this.propertyGrid1.ToolStrip.Padding = new System.Windows.Forms.Padding(2, 0, 1, 0);
            this.propertyGrid1.ToolStrip.Size = new System.Drawing.Size(216, 25);
            this.propertyGrid1.ToolStrip.TabIndex = 1;
            this.propertyGrid1.ToolStrip.TabStop = true;
            this.propertyGrid1.ToolStrip.Text = "PropertyGridToolBar";
            this.propertyGrid1.ToolStrip.Visible = false;
            this.propertyGrid1.SelectedObjectsChanged += new System.EventHandler(this.propertyGrid1_SelectedObjectsChanged);
            // 
            // errorProvider1
            // 
            this.errorProvider1.ContainerControl = this;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(216, 326);
            this.Controls.Add(this.propertyGrid1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PropertyWnd";
            this.Text = "Properties";
            this.Controls.SetChildIndex(this.propertyGrid1, 0);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
