namespace MelroTor
{
    partial class QCMInstrumentPanel
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.a1Panel1 = new Owf.Controls.A1Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.digitalDisplayResistance = new Owf.Controls.DigitalDisplayControl();
            this.a1Panel2 = new Owf.Controls.A1Panel();
            this.VoltageUnitLabel = new System.Windows.Forms.Label();
            this.digitalDisplayFrequency = new Owf.Controls.DigitalDisplayControl();
            this.GateTextBox = new System.Windows.Forms.MaskedTextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.ledOn = new LedControl.Led();
            this.groupBox1.SuspendLayout();
            this.a1Panel1.SuspendLayout();
            this.a1Panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 44);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(37, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Status";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.a1Panel1);
            this.groupBox1.Controls.Add(this.a1Panel2);
            this.groupBox1.Controls.Add(this.GateTextBox);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.ledOn);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(310, 313);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "QCM Status";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 231);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(60, 13);
            this.label5.TabIndex = 18;
            this.label5.Text = "Resistance";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 162);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(57, 13);
            this.label4.TabIndex = 17;
            this.label4.Text = "Frequency";
            // 
            // a1Panel1
            // 
            this.a1Panel1.BorderColor = System.Drawing.Color.Gray;
            this.a1Panel1.Controls.Add(this.label3);
            this.a1Panel1.Controls.Add(this.digitalDisplayResistance);
            this.a1Panel1.GradientEndColor = System.Drawing.Color.Gray;
            this.a1Panel1.GradientStartColor = System.Drawing.Color.Black;
            this.a1Panel1.Image = null;
            this.a1Panel1.ImageLocation = new System.Drawing.Point(4, 4);
            this.a1Panel1.Location = new System.Drawing.Point(78, 214);
            this.a1Panel1.Name = "a1Panel1";
            this.a1Panel1.RoundCornerRadius = 10;
            this.a1Panel1.ShadowOffSet = 2;
            this.a1Panel1.Size = new System.Drawing.Size(226, 38);
            this.a1Panel1.TabIndex = 16;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Font = new System.Drawing.Font("Times New Roman", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.label3.Location = new System.Drawing.Point(140, 3);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(83, 31);
            this.label3.TabIndex = 1;
            this.label3.Text = "Ohms";
            this.label3.Click += new System.EventHandler(this.label3_Click);
            // 
            // digitalDisplayResistance
            // 
            this.digitalDisplayResistance.BackColor = System.Drawing.Color.Transparent;
            this.digitalDisplayResistance.DigitColor = System.Drawing.Color.GreenYellow;
            this.digitalDisplayResistance.DigitText = "0.001";
            this.digitalDisplayResistance.Location = new System.Drawing.Point(10, 3);
            this.digitalDisplayResistance.Name = "digitalDisplayResistance";
            this.digitalDisplayResistance.Size = new System.Drawing.Size(139, 29);
            this.digitalDisplayResistance.TabIndex = 0;
            // 
            // a1Panel2
            // 
            this.a1Panel2.BorderColor = System.Drawing.Color.Gray;
            this.a1Panel2.Controls.Add(this.VoltageUnitLabel);
            this.a1Panel2.Controls.Add(this.digitalDisplayFrequency);
            this.a1Panel2.GradientEndColor = System.Drawing.Color.Gray;
            this.a1Panel2.GradientStartColor = System.Drawing.Color.Black;
            this.a1Panel2.Image = null;
            this.a1Panel2.ImageLocation = new System.Drawing.Point(4, 4);
            this.a1Panel2.Location = new System.Drawing.Point(75, 144);
            this.a1Panel2.Name = "a1Panel2";
            this.a1Panel2.RoundCornerRadius = 10;
            this.a1Panel2.ShadowOffSet = 2;
            this.a1Panel2.Size = new System.Drawing.Size(229, 40);
            this.a1Panel2.TabIndex = 15;
            // 
            // VoltageUnitLabel
            // 
            this.VoltageUnitLabel.AutoSize = true;
            this.VoltageUnitLabel.BackColor = System.Drawing.Color.Transparent;
            this.VoltageUnitLabel.Font = new System.Drawing.Font("Times New Roman", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.VoltageUnitLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
            this.VoltageUnitLabel.Location = new System.Drawing.Point(170, 4);
            this.VoltageUnitLabel.Name = "VoltageUnitLabel";
            this.VoltageUnitLabel.Size = new System.Drawing.Size(46, 31);
            this.VoltageUnitLabel.TabIndex = 1;
            this.VoltageUnitLabel.Text = "Hz";
            // 
            // digitalDisplayFrequency
            // 
            this.digitalDisplayFrequency.BackColor = System.Drawing.Color.Transparent;
            this.digitalDisplayFrequency.DigitColor = System.Drawing.Color.GreenYellow;
            this.digitalDisplayFrequency.DigitText = "0.001";
            this.digitalDisplayFrequency.Location = new System.Drawing.Point(7, 6);
            this.digitalDisplayFrequency.Name = "digitalDisplayFrequency";
            this.digitalDisplayFrequency.Size = new System.Drawing.Size(154, 29);
            this.digitalDisplayFrequency.TabIndex = 0;
            // 
            // GateTextBox
            // 
            this.GateTextBox.Location = new System.Drawing.Point(78, 87);
            this.GateTextBox.Name = "GateTextBox";
            this.GateTextBox.ReadOnly = true;
            this.GateTextBox.Size = new System.Drawing.Size(91, 20);
            this.GateTextBox.TabIndex = 4;
            this.GateTextBox.ValidatingType = typeof(int);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 90);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "GateTime";
            // 
            // ledOn
            // 
            this.ledOn.BackColor = System.Drawing.Color.Transparent;
            this.ledOn.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.ledOn.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.ledOn.ColorOff = System.Drawing.Color.DarkGray;
            this.ledOn.ColorOn = System.Drawing.Color.LawnGreen;
            this.ledOn.Location = new System.Drawing.Point(152, 40);
            this.ledOn.Name = "ledOn";
            this.ledOn.Size = new System.Drawing.Size(17, 17);
            this.ledOn.TabIndex = 2;
            this.ledOn.Text = "led1";
            // 
            // QCMInstrumentPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "QCMInstrumentPanel";
            this.Size = new System.Drawing.Size(340, 354);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.a1Panel1.ResumeLayout(false);
            this.a1Panel1.PerformLayout();
            this.a1Panel2.ResumeLayout(false);
            this.a1Panel2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private LedControl.Led ledOn;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.MaskedTextBox GateTextBox;
        private System.Windows.Forms.Label label2;
        private Owf.Controls.A1Panel a1Panel2;
        private System.Windows.Forms.Label VoltageUnitLabel;
        private Owf.Controls.DigitalDisplayControl digitalDisplayFrequency;
        private Owf.Controls.A1Panel a1Panel1;
        private System.Windows.Forms.Label label3;
        private Owf.Controls.DigitalDisplayControl digitalDisplayResistance;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
    }
}
