namespace ECHostApp
{
    partial class FieldCalibrationDialog
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            listInstruments = new System.Windows.Forms.ListView();
            label2 = new System.Windows.Forms.Label();
            updateBt = new System.Windows.Forms.Button();
            CloseButton = new System.Windows.Forms.Button();
            labelStatus = new System.Windows.Forms.Label();
            groupBox1 = new System.Windows.Forms.GroupBox();
            textBoxStages = new System.Windows.Forms.TextBox();
            textBox1 = new System.Windows.Forms.TextBox();
            radioButtonStages = new System.Windows.Forms.RadioButton();
            radioButtonAll = new System.Windows.Forms.RadioButton();
            consoleText = new System.Windows.Forms.RichTextBox();
            upgradeProgressBar = new System.Windows.Forms.ProgressBar();
            checkBoxDebug = new System.Windows.Forms.CheckBox();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // listInstruments
            // 
            listInstruments.FullRowSelect = true;
            listInstruments.GridLines = true;
            listInstruments.HideSelection = false;
            listInstruments.Location = new System.Drawing.Point(290, 44);
            listInstruments.Name = "listInstruments";
            listInstruments.Size = new System.Drawing.Size(641, 174);
            listInstruments.TabIndex = 1;
            listInstruments.UseCompatibleStateImageBehavior = false;
            listInstruments.View = System.Windows.Forms.View.Details;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(224, 18);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(142, 13);
            label2.TabIndex = 13;
            label2.Text = "Available EC301 Instruments";
            // 
            // updateBt
            // 
            updateBt.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            updateBt.Location = new System.Drawing.Point(796, 272);
            updateBt.Name = "updateBt";
            updateBt.Size = new System.Drawing.Size(106, 23);
            updateBt.TabIndex = 18;
            updateBt.Text = "Start Calibration";
            updateBt.UseVisualStyleBackColor = true;
            updateBt.Click += updateBt_Click;
            // 
            // CloseButton
            // 
            CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            CloseButton.Location = new System.Drawing.Point(796, 329);
            CloseButton.Margin = new System.Windows.Forms.Padding(2);
            CloseButton.Name = "CloseButton";
            CloseButton.Size = new System.Drawing.Size(106, 23);
            CloseButton.TabIndex = 17;
            CloseButton.Text = "Close";
            CloseButton.UseVisualStyleBackColor = true;
            CloseButton.Click += CloseButton_Click;
            // 
            // labelStatus
            // 
            labelStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            labelStatus.AutoSize = true;
            labelStatus.Location = new System.Drawing.Point(491, 476);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new System.Drawing.Size(37, 13);
            labelStatus.TabIndex = 16;
            labelStatus.Text = "Status";
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(checkBoxDebug);
            groupBox1.Controls.Add(textBoxStages);
            groupBox1.Controls.Add(textBox1);
            groupBox1.Controls.Add(radioButtonStages);
            groupBox1.Controls.Add(radioButtonAll);
            groupBox1.Location = new System.Drawing.Point(12, 44);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(262, 174);
            groupBox1.TabIndex = 19;
            groupBox1.TabStop = false;
            groupBox1.Text = "Callibration Range";
            // 
            // textBoxStages
            // 
            textBoxStages.Location = new System.Drawing.Point(117, 50);
            textBoxStages.Name = "textBoxStages";
            textBoxStages.Size = new System.Drawing.Size(112, 20);
            textBoxStages.TabIndex = 3;
            // 
            // textBox1
            // 
            textBox1.BackColor = System.Drawing.SystemColors.Control;
            textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            textBox1.Location = new System.Drawing.Point(18, 95);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.Size = new System.Drawing.Size(238, 34);
            textBox1.TabIndex = 2;
            textBox1.Text = "Enter either a single step number or a single step range.  For example, 2-10";
            // 
            // radioButtonStages
            // 
            radioButtonStages.AutoSize = true;
            radioButtonStages.Location = new System.Drawing.Point(18, 53);
            radioButtonStages.Name = "radioButtonStages";
            radioButtonStages.Size = new System.Drawing.Size(58, 17);
            radioButtonStages.TabIndex = 1;
            radioButtonStages.TabStop = true;
            radioButtonStages.Text = "Stages";
            radioButtonStages.UseVisualStyleBackColor = true;
            // 
            // radioButtonAll
            // 
            radioButtonAll.AutoSize = true;
            radioButtonAll.Location = new System.Drawing.Point(18, 26);
            radioButtonAll.Name = "radioButtonAll";
            radioButtonAll.Size = new System.Drawing.Size(36, 17);
            radioButtonAll.TabIndex = 0;
            radioButtonAll.TabStop = true;
            radioButtonAll.Text = "All";
            radioButtonAll.UseVisualStyleBackColor = true;
            radioButtonAll.CheckedChanged += radioButtonAll_CheckedChanged;
            // 
            // consoleText
            // 
            consoleText.Location = new System.Drawing.Point(290, 253);
            consoleText.Name = "consoleText";
            consoleText.Size = new System.Drawing.Size(439, 138);
            consoleText.TabIndex = 20;
            consoleText.Text = "";
            // 
            // upgradeProgressBar
            // 
            upgradeProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            upgradeProgressBar.Location = new System.Drawing.Point(43, 471);
            upgradeProgressBar.Name = "upgradeProgressBar";
            upgradeProgressBar.Size = new System.Drawing.Size(323, 23);
            upgradeProgressBar.TabIndex = 21;
            // 
            // checkBoxDebug
            // 
            checkBoxDebug.AutoSize = true;
            checkBoxDebug.Location = new System.Drawing.Point(18, 135);
            checkBoxDebug.Name = "checkBoxDebug";
            checkBoxDebug.Size = new System.Drawing.Size(189, 17);
            checkBoxDebug.TabIndex = 4;
            checkBoxDebug.Text = "(Do not use dependency on steps)";
            checkBoxDebug.UseVisualStyleBackColor = true;
            // 
            // FieldCalibrationDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(973, 547);
            Controls.Add(upgradeProgressBar);
            Controls.Add(consoleText);
            Controls.Add(groupBox1);
            Controls.Add(updateBt);
            Controls.Add(CloseButton);
            Controls.Add(labelStatus);
            Controls.Add(label2);
            Controls.Add(listInstruments);
            Name = "FieldCalibrationDialog";
            Text = "Field Calibration";
            Load += FieldCalibrationDialog_Load;
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.ListView listInstruments;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button updateBt;
        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.Label labelStatus;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.RadioButton radioButtonStages;
        private System.Windows.Forms.RadioButton radioButtonAll;
        private System.Windows.Forms.RichTextBox consoleText;
        private System.Windows.Forms.TextBox textBoxStages;
        private System.Windows.Forms.ProgressBar upgradeProgressBar;
        private System.Windows.Forms.CheckBox checkBoxDebug;
    }
}
