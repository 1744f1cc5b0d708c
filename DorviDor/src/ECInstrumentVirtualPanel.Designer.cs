namespace DorviDor
{
    partial class ECInstrumentVirtualPanel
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ECInstrumentVirtualPanel));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.digitalDisplayControl2 = new Owf.Controls.DigitalDisplayControl();
            this.digitalDisplayControl1 = new Owf.Controls.DigitalDisplayControl();
            this.BandWidth100kHz_led = new LedControl.Led();
            this.BandWidth1MHz_led = new LedControl.Led();
            this.cellEnableButton = new ColorButton.ColorButton();
            this.led1 = new LedControl.Led();
            this.led2 = new LedControl.Led();
            this.led3 = new LedControl.Led();
            this.led4 = new LedControl.Led();
            this.led5 = new LedControl.Led();
            this.led6 = new LedControl.Led();
            this.led7 = new LedControl.Led();
            this.led8 = new LedControl.Led();
            this.led9 = new LedControl.Led();
            this.led10 = new LedControl.Led();
            this.led11 = new LedControl.Led();
            this.led12 = new LedControl.Led();
            this.led13 = new LedControl.Led();
            this.led14 = new LedControl.Led();
            this.led15 = new LedControl.Led();
            this.led16 = new LedControl.Led();
            this.led17 = new LedControl.Led();
            this.led18 = new LedControl.Led();
            this.led19 = new LedControl.Led();
            this.led20 = new LedControl.Led();
            this.led21 = new LedControl.Led();
            this.led22 = new LedControl.Led();
            this.led23 = new LedControl.Led();
            this.led24 = new LedControl.Led();
            this.led25 = new LedControl.Led();
            this.led26 = new LedControl.Led();
            this.led27 = new LedControl.Led();
            this.led28 = new LedControl.Led();
            this.led29 = new LedControl.Led();
            this.led30 = new LedControl.Led();
            this.led31 = new LedControl.Led();
            this.led32 = new LedControl.Led();
            this.led33 = new LedControl.Led();
            this.led34 = new LedControl.Led();
            this.led35 = new LedControl.Led();
            this.led36 = new LedControl.Led();
            this.led37 = new LedControl.Led();
            this.led38 = new LedControl.Led();
            this.led39 = new LedControl.Led();
            this.led40 = new LedControl.Led();
            this.led41 = new LedControl.Led();
            this.led42 = new LedControl.Led();
            this.led43 = new LedControl.Led();
            this.led44 = new LedControl.Led();
            this.led45 = new LedControl.Led();
            this.led46 = new LedControl.Led();
            this.led47 = new LedControl.Led();
            this.led48 = new LedControl.Led();
            this.led49 = new LedControl.Led();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(1388, 468);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // digitalDisplayControl2
            // 
            this.digitalDisplayControl2.BackColor = System.Drawing.Color.Black;
            this.digitalDisplayControl2.DigitColor = System.Drawing.Color.GreenYellow;
            this.digitalDisplayControl2.Location = new System.Drawing.Point(503, 46);
            this.digitalDisplayControl2.Name = "digitalDisplayControl2";
            this.digitalDisplayControl2.Size = new System.Drawing.Size(210, 67);
            this.digitalDisplayControl2.TabIndex = 5;
            // 
            // digitalDisplayControl1
            // 
            this.digitalDisplayControl1.BackColor = System.Drawing.Color.Black;
            this.digitalDisplayControl1.DigitColor = System.Drawing.Color.GreenYellow;
            this.digitalDisplayControl1.Location = new System.Drawing.Point(205, 46);
            this.digitalDisplayControl1.Name = "digitalDisplayControl1";
            this.digitalDisplayControl1.Size = new System.Drawing.Size(212, 67);
            this.digitalDisplayControl1.TabIndex = 4;
            // 
            // BandWidth100kHz_led
            // 
            this.BandWidth100kHz_led.BackColor = System.Drawing.SystemColors.ControlDark;
            this.BandWidth100kHz_led.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.BandWidth100kHz_led.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.BandWidth100kHz_led.ColorOff = System.Drawing.Color.Black;
            this.BandWidth100kHz_led.ColorOn = System.Drawing.Color.Red;
            this.BandWidth100kHz_led.Location = new System.Drawing.Point(59, 62);
            this.BandWidth100kHz_led.Name = "BandWidth100kHz_led";
            this.BandWidth100kHz_led.Size = new System.Drawing.Size(18, 18);
            this.BandWidth100kHz_led.TabIndex = 3;
            // 
            // BandWidth1MHz_led
            // 
            this.BandWidth1MHz_led.BackColor = System.Drawing.SystemColors.ControlDark;
            this.BandWidth1MHz_led.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.BandWidth1MHz_led.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.BandWidth1MHz_led.ColorOff = System.Drawing.Color.Black;
            this.BandWidth1MHz_led.ColorOn = System.Drawing.Color.Red;
            this.BandWidth1MHz_led.Location = new System.Drawing.Point(59, 37);
            this.BandWidth1MHz_led.Name = "BandWidth1MHz_led";
            this.BandWidth1MHz_led.Size = new System.Drawing.Size(18, 18);
            this.BandWidth1MHz_led.TabIndex = 2;
            // 
            // cellEnableButton
            // 
            this.cellEnableButton.Active = true;
            this.cellEnableButton.ButtonStyle = ColorButton.ColorButton.ButtonStyles.Rectangle;
            this.cellEnableButton.Font = new System.Drawing.Font("Verdana", 10F, System.Drawing.FontStyle.Bold);
            this.cellEnableButton.GradientStyle = ColorButton.ColorButton.GradientStyles.Vertical;
            this.cellEnableButton.HoverBorderColor = System.Drawing.Color.MediumVioletRed;
            this.cellEnableButton.HoverColorA = System.Drawing.Color.MediumVioletRed;
            this.cellEnableButton.HoverColorB = System.Drawing.Color.White;
            this.cellEnableButton.InActiveColor = System.Drawing.Color.Gray;
            this.cellEnableButton.Location = new System.Drawing.Point(64, 270);
            this.cellEnableButton.Name = "cellEnableButton";
            this.cellEnableButton.NormalBorderColor = System.Drawing.Color.Red;
            this.cellEnableButton.NormalColorA = System.Drawing.Color.Red;
            this.cellEnableButton.NormalColorB = System.Drawing.Color.Honeydew;
            this.cellEnableButton.Size = new System.Drawing.Size(50, 55);
            this.cellEnableButton.SmoothingQuality = ColorButton.ColorButton.SmoothingQualities.HighQuality;
            this.cellEnableButton.TabIndex = 1;
            // 
            // led1
            // 
            this.led1.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led1.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led1.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led1.ColorOff = System.Drawing.Color.Black;
            this.led1.ColorOn = System.Drawing.Color.Red;
            this.led1.Location = new System.Drawing.Point(59, 86);
            this.led1.Name = "led1";
            this.led1.Size = new System.Drawing.Size(18, 18);
            this.led1.TabIndex = 6;
            // 
            // led2
            // 
            this.led2.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led2.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led2.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led2.ColorOff = System.Drawing.Color.Black;
            this.led2.ColorOn = System.Drawing.Color.Red;
            this.led2.Location = new System.Drawing.Point(59, 110);
            this.led2.Name = "led2";
            this.led2.Size = new System.Drawing.Size(18, 18);
            this.led2.TabIndex = 7;
            // 
            // led3
            // 
            this.led3.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led3.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led3.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led3.ColorOff = System.Drawing.Color.Black;
            this.led3.ColorOn = System.Drawing.Color.Red;
            this.led3.Location = new System.Drawing.Point(59, 136);
            this.led3.Name = "led3";
            this.led3.Size = new System.Drawing.Size(18, 18);
            this.led3.TabIndex = 8;
            // 
            // led4
            // 
            this.led4.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led4.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led4.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led4.ColorOff = System.Drawing.Color.Black;
            this.led4.ColorOn = System.Drawing.Color.Red;
            this.led4.Location = new System.Drawing.Point(59, 162);
            this.led4.Name = "led4";
            this.led4.Size = new System.Drawing.Size(18, 18);
            this.led4.TabIndex = 9;
            // 
            // led5
            // 
            this.led5.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led5.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led5.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led5.ColorOff = System.Drawing.Color.Black;
            this.led5.ColorOn = System.Drawing.Color.Red;
            this.led5.Location = new System.Drawing.Point(119, 62);
            this.led5.Name = "led5";
            this.led5.Size = new System.Drawing.Size(18, 18);
            this.led5.TabIndex = 10;
            // 
            // led6
            // 
            this.led6.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led6.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led6.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led6.ColorOff = System.Drawing.Color.Black;
            this.led6.ColorOn = System.Drawing.Color.Red;
            this.led6.Location = new System.Drawing.Point(119, 162);
            this.led6.Name = "led6";
            this.led6.Size = new System.Drawing.Size(18, 18);
            this.led6.TabIndex = 11;
            // 
            // led7
            // 
            this.led7.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led7.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led7.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led7.ColorOff = System.Drawing.Color.Black;
            this.led7.ColorOn = System.Drawing.Color.Red;
            this.led7.Location = new System.Drawing.Point(216, 174);
            this.led7.Name = "led7";
            this.led7.Size = new System.Drawing.Size(18, 18);
            this.led7.TabIndex = 12;
            // 
            // led8
            // 
            this.led8.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led8.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led8.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led8.ColorOff = System.Drawing.Color.Black;
            this.led8.ColorOn = System.Drawing.Color.Red;
            this.led8.Location = new System.Drawing.Point(216, 198);
            this.led8.Name = "led8";
            this.led8.Size = new System.Drawing.Size(18, 18);
            this.led8.TabIndex = 13;
            // 
            // led9
            // 
            this.led9.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led9.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led9.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led9.ColorOff = System.Drawing.Color.Black;
            this.led9.ColorOn = System.Drawing.Color.Red;
            this.led9.Location = new System.Drawing.Point(216, 222);
            this.led9.Name = "led9";
            this.led9.Size = new System.Drawing.Size(18, 18);
            this.led9.TabIndex = 14;
            // 
            // led10
            // 
            this.led10.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led10.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led10.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led10.ColorOff = System.Drawing.Color.Black;
            this.led10.ColorOn = System.Drawing.Color.Red;
            this.led10.Location = new System.Drawing.Point(216, 246);
            this.led10.Name = "led10";
            this.led10.Size = new System.Drawing.Size(18, 18);
            this.led10.TabIndex = 15;
            // 
            // led11
            // 
            this.led11.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led11.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led11.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led11.ColorOff = System.Drawing.Color.Black;
            this.led11.ColorOn = System.Drawing.Color.Red;
            this.led11.Location = new System.Drawing.Point(378, 188);
            this.led11.Name = "led11";
            this.led11.Size = new System.Drawing.Size(18, 18);
            this.led11.TabIndex = 16;
            // 
            // led12
            // 
            this.led12.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led12.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led12.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led12.ColorOff = System.Drawing.Color.Black;
            this.led12.ColorOn = System.Drawing.Color.Red;
            this.led12.Location = new System.Drawing.Point(378, 279);
            this.led12.Name = "led12";
            this.led12.Size = new System.Drawing.Size(18, 18);
            this.led12.TabIndex = 17;
            // 
            // led13
            // 
            this.led13.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led13.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led13.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led13.ColorOff = System.Drawing.Color.Black;
            this.led13.ColorOn = System.Drawing.Color.Red;
            this.led13.Location = new System.Drawing.Point(547, 203);
            this.led13.Name = "led13";
            this.led13.Size = new System.Drawing.Size(18, 18);
            this.led13.TabIndex = 18;
            // 
            // led14
            // 
            this.led14.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led14.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led14.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led14.ColorOff = System.Drawing.Color.Black;
            this.led14.ColorOn = System.Drawing.Color.Red;
            this.led14.Location = new System.Drawing.Point(547, 227);
            this.led14.Name = "led14";
            this.led14.Size = new System.Drawing.Size(18, 18);
            this.led14.TabIndex = 19;
            // 
            // led15
            // 
            this.led15.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led15.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led15.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led15.ColorOff = System.Drawing.Color.Black;
            this.led15.ColorOn = System.Drawing.Color.Red;
            this.led15.Location = new System.Drawing.Point(547, 252);
            this.led15.Name = "led15";
            this.led15.Size = new System.Drawing.Size(18, 18);
            this.led15.TabIndex = 20;
            // 
            // led16
            // 
            this.led16.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led16.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led16.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led16.ColorOff = System.Drawing.Color.Black;
            this.led16.ColorOn = System.Drawing.Color.Red;
            this.led16.Location = new System.Drawing.Point(547, 279);
            this.led16.Name = "led16";
            this.led16.Size = new System.Drawing.Size(18, 18);
            this.led16.TabIndex = 21;
            // 
            // led17
            // 
            this.led17.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led17.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led17.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led17.ColorOff = System.Drawing.Color.Black;
            this.led17.ColorOn = System.Drawing.Color.Red;
            this.led17.Location = new System.Drawing.Point(547, 303);
            this.led17.Name = "led17";
            this.led17.Size = new System.Drawing.Size(18, 18);
            this.led17.TabIndex = 22;
            // 
            // led18
            // 
            this.led18.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led18.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led18.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led18.ColorOff = System.Drawing.Color.Black;
            this.led18.ColorOn = System.Drawing.Color.Red;
            this.led18.Location = new System.Drawing.Point(547, 327);
            this.led18.Name = "led18";
            this.led18.Size = new System.Drawing.Size(18, 18);
            this.led18.TabIndex = 23;
            // 
            // led19
            // 
            this.led19.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led19.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led19.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led19.ColorOff = System.Drawing.Color.Black;
            this.led19.ColorOn = System.Drawing.Color.Red;
            this.led19.Location = new System.Drawing.Point(547, 351);
            this.led19.Name = "led19";
            this.led19.Size = new System.Drawing.Size(18, 18);
            this.led19.TabIndex = 24;
            // 
            // led20
            // 
            this.led20.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led20.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led20.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led20.ColorOff = System.Drawing.Color.Black;
            this.led20.ColorOn = System.Drawing.Color.Red;
            this.led20.Location = new System.Drawing.Point(547, 375);
            this.led20.Name = "led20";
            this.led20.Size = new System.Drawing.Size(18, 18);
            this.led20.TabIndex = 25;
            // 
            // led21
            // 
            this.led21.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led21.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led21.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led21.ColorOff = System.Drawing.Color.Black;
            this.led21.ColorOn = System.Drawing.Color.Red;
            this.led21.Location = new System.Drawing.Point(547, 401);
            this.led21.Name = "led21";
            this.led21.Size = new System.Drawing.Size(18, 18);
            this.led21.TabIndex = 26;
            // 
            // led22
            // 
            this.led22.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led22.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led22.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led22.ColorOff = System.Drawing.Color.Black;
            this.led22.ColorOn = System.Drawing.Color.Red;
            this.led22.Location = new System.Drawing.Point(547, 425);
            this.led22.Name = "led22";
            this.led22.Size = new System.Drawing.Size(18, 18);
            this.led22.TabIndex = 27;
            // 
            // led23
            // 
            this.led23.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led23.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led23.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led23.ColorOff = System.Drawing.Color.Black;
            this.led23.ColorOn = System.Drawing.Color.Red;
            this.led23.Location = new System.Drawing.Point(484, 252);
            this.led23.Name = "led23";
            this.led23.Size = new System.Drawing.Size(18, 18);
            this.led23.TabIndex = 28;
            // 
            // led24
            // 
            this.led24.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led24.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led24.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led24.ColorOff = System.Drawing.Color.Black;
            this.led24.ColorOn = System.Drawing.Color.Red;
            this.led24.Location = new System.Drawing.Point(647, 178);
            this.led24.Name = "led24";
            this.led24.Size = new System.Drawing.Size(18, 18);
            this.led24.TabIndex = 29;
            // 
            // led25
            // 
            this.led25.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led25.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led25.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led25.ColorOff = System.Drawing.Color.Black;
            this.led25.ColorOn = System.Drawing.Color.Red;
            this.led25.Location = new System.Drawing.Point(700, 178);
            this.led25.Name = "led25";
            this.led25.Size = new System.Drawing.Size(18, 18);
            this.led25.TabIndex = 30;
            // 
            // led26
            // 
            this.led26.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led26.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led26.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led26.ColorOff = System.Drawing.Color.Black;
            this.led26.ColorOn = System.Drawing.Color.Red;
            this.led26.Location = new System.Drawing.Point(700, 203);
            this.led26.Name = "led26";
            this.led26.Size = new System.Drawing.Size(18, 18);
            this.led26.TabIndex = 31;
            // 
            // led27
            // 
            this.led27.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led27.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led27.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led27.ColorOff = System.Drawing.Color.Black;
            this.led27.ColorOn = System.Drawing.Color.Red;
            this.led27.Location = new System.Drawing.Point(663, 303);
            this.led27.Name = "led27";
            this.led27.Size = new System.Drawing.Size(18, 18);
            this.led27.TabIndex = 32;
            // 
            // led28
            // 
            this.led28.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led28.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led28.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led28.ColorOff = System.Drawing.Color.Black;
            this.led28.ColorOn = System.Drawing.Color.Red;
            this.led28.Location = new System.Drawing.Point(721, 303);
            this.led28.Name = "led28";
            this.led28.Size = new System.Drawing.Size(18, 18);
            this.led28.TabIndex = 33;
            // 
            // led29
            // 
            this.led29.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led29.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led29.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led29.ColorOff = System.Drawing.Color.Black;
            this.led29.ColorOn = System.Drawing.Color.Red;
            this.led29.Location = new System.Drawing.Point(793, 178);
            this.led29.Name = "led29";
            this.led29.Size = new System.Drawing.Size(18, 18);
            this.led29.TabIndex = 34;
            // 
            // led30
            // 
            this.led30.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led30.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led30.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led30.ColorOff = System.Drawing.Color.Black;
            this.led30.ColorOn = System.Drawing.Color.Red;
            this.led30.Location = new System.Drawing.Point(793, 214);
            this.led30.Name = "led30";
            this.led30.Size = new System.Drawing.Size(18, 18);
            this.led30.TabIndex = 35;
            // 
            // led31
            // 
            this.led31.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led31.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led31.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led31.ColorOff = System.Drawing.Color.Black;
            this.led31.ColorOn = System.Drawing.Color.Red;
            this.led31.Location = new System.Drawing.Point(793, 252);
            this.led31.Name = "led31";
            this.led31.Size = new System.Drawing.Size(18, 18);
            this.led31.TabIndex = 36;
            // 
            // led32
            // 
            this.led32.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led32.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led32.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led32.ColorOff = System.Drawing.Color.Black;
            this.led32.ColorOn = System.Drawing.Color.Red;
            this.led32.Location = new System.Drawing.Point(793, 291);
            this.led32.Name = "led32";
            this.led32.Size = new System.Drawing.Size(18, 18);
            this.led32.TabIndex = 37;
            // 
            // led33
            // 
            this.led33.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led33.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led33.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led33.ColorOff = System.Drawing.Color.Black;
            this.led33.ColorOn = System.Drawing.Color.Red;
            this.led33.Location = new System.Drawing.Point(793, 327);
            this.led33.Name = "led33";
            this.led33.Size = new System.Drawing.Size(18, 18);
            this.led33.TabIndex = 38;
            // 
            // led34
            // 
            this.led34.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led34.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led34.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led34.ColorOff = System.Drawing.Color.Black;
            this.led34.ColorOn = System.Drawing.Color.Red;
            this.led34.Location = new System.Drawing.Point(887, 305);
            this.led34.Name = "led34";
            this.led34.Size = new System.Drawing.Size(18, 18);
            this.led34.TabIndex = 39;
            // 
            // led35
            // 
            this.led35.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led35.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led35.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led35.ColorOff = System.Drawing.Color.Black;
            this.led35.ColorOn = System.Drawing.Color.Red;
            this.led35.Location = new System.Drawing.Point(908, 305);
            this.led35.Name = "led35";
            this.led35.Size = new System.Drawing.Size(18, 18);
            this.led35.TabIndex = 40;
            // 
            // led36
            // 
            this.led36.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led36.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led36.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led36.ColorOff = System.Drawing.Color.Black;
            this.led36.ColorOn = System.Drawing.Color.Red;
            this.led36.Location = new System.Drawing.Point(951, 253);
            this.led36.Name = "led36";
            this.led36.Size = new System.Drawing.Size(18, 18);
            this.led36.TabIndex = 41;
            // 
            // led37
            // 
            this.led37.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led37.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led37.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led37.ColorOff = System.Drawing.Color.Black;
            this.led37.ColorOn = System.Drawing.Color.Red;
            this.led37.Location = new System.Drawing.Point(993, 203);
            this.led37.Name = "led37";
            this.led37.Size = new System.Drawing.Size(18, 18);
            this.led37.TabIndex = 42;
            // 
            // led38
            // 
            this.led38.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led38.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led38.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led38.ColorOff = System.Drawing.Color.Black;
            this.led38.ColorOn = System.Drawing.Color.Red;
            this.led38.Location = new System.Drawing.Point(1017, 203);
            this.led38.Name = "led38";
            this.led38.Size = new System.Drawing.Size(18, 18);
            this.led38.TabIndex = 43;
            // 
            // led39
            // 
            this.led39.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led39.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led39.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led39.ColorOff = System.Drawing.Color.Black;
            this.led39.ColorOn = System.Drawing.Color.Red;
            this.led39.Location = new System.Drawing.Point(1089, 176);
            this.led39.Name = "led39";
            this.led39.Size = new System.Drawing.Size(18, 18);
            this.led39.TabIndex = 44;
            // 
            // led40
            // 
            this.led40.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led40.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led40.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led40.ColorOff = System.Drawing.Color.Black;
            this.led40.ColorOn = System.Drawing.Color.Red;
            this.led40.Location = new System.Drawing.Point(1089, 203);
            this.led40.Name = "led40";
            this.led40.Size = new System.Drawing.Size(18, 18);
            this.led40.TabIndex = 45;
            // 
            // led41
            // 
            this.led41.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led41.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led41.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led41.ColorOff = System.Drawing.Color.Black;
            this.led41.ColorOn = System.Drawing.Color.Red;
            this.led41.Location = new System.Drawing.Point(1089, 273);
            this.led41.Name = "led41";
            this.led41.Size = new System.Drawing.Size(18, 18);
            this.led41.TabIndex = 46;
            // 
            // led42
            // 
            this.led42.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led42.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led42.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led42.ColorOff = System.Drawing.Color.Black;
            this.led42.ColorOn = System.Drawing.Color.Red;
            this.led42.Location = new System.Drawing.Point(1089, 297);
            this.led42.Name = "led42";
            this.led42.Size = new System.Drawing.Size(18, 18);
            this.led42.TabIndex = 47;
            // 
            // led43
            // 
            this.led43.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led43.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led43.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led43.ColorOff = System.Drawing.Color.Black;
            this.led43.ColorOn = System.Drawing.Color.Red;
            this.led43.Location = new System.Drawing.Point(1089, 370);
            this.led43.Name = "led43";
            this.led43.Size = new System.Drawing.Size(18, 18);
            this.led43.TabIndex = 48;
            // 
            // led44
            // 
            this.led44.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led44.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led44.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led44.ColorOff = System.Drawing.Color.Black;
            this.led44.ColorOn = System.Drawing.Color.Red;
            this.led44.Location = new System.Drawing.Point(1089, 394);
            this.led44.Name = "led44";
            this.led44.Size = new System.Drawing.Size(18, 18);
            this.led44.TabIndex = 49;
            // 
            // led45
            // 
            this.led45.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led45.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led45.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led45.ColorOff = System.Drawing.Color.Black;
            this.led45.ColorOn = System.Drawing.Color.Red;
            this.led45.Location = new System.Drawing.Point(1195, 332);
            this.led45.Name = "led45";
            this.led45.Size = new System.Drawing.Size(18, 18);
            this.led45.TabIndex = 50;
            // 
            // led46
            // 
            this.led46.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led46.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led46.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led46.ColorOff = System.Drawing.Color.Black;
            this.led46.ColorOn = System.Drawing.Color.Red;
            this.led46.Location = new System.Drawing.Point(1195, 356);
            this.led46.Name = "led46";
            this.led46.Size = new System.Drawing.Size(18, 18);
            this.led46.TabIndex = 51;
            // 
            // led47
            // 
            this.led47.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led47.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led47.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led47.ColorOff = System.Drawing.Color.Black;
            this.led47.ColorOn = System.Drawing.Color.Red;
            this.led47.Location = new System.Drawing.Point(1195, 381);
            this.led47.Name = "led47";
            this.led47.Size = new System.Drawing.Size(18, 18);
            this.led47.TabIndex = 52;
            // 
            // led48
            // 
            this.led48.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led48.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led48.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led48.ColorOff = System.Drawing.Color.Black;
            this.led48.ColorOn = System.Drawing.Color.Red;
            this.led48.Location = new System.Drawing.Point(1195, 407);
            this.led48.Name = "led48";
            this.led48.Size = new System.Drawing.Size(18, 18);
            this.led48.TabIndex = 53;
            // 
            // led49
            // 
            this.led49.BackColor = System.Drawing.SystemColors.ControlDark;
            this.led49.ColorIdle = System.Drawing.Color.LightSkyBlue;
            this.led49.ColorNonInstalled = System.Drawing.Color.Wheat;
            this.led49.ColorOff = System.Drawing.Color.Black;
            this.led49.ColorOn = System.Drawing.Color.Red;
            this.led49.Location = new System.Drawing.Point(1195, 432);
            this.led49.Name = "led49";
            this.led49.Size = new System.Drawing.Size(18, 18);
            this.led49.TabIndex = 54;
            // 
            // ECInstrumentVirtualPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1388, 468);
            this.Controls.Add(this.led49);
            this.Controls.Add(this.led48);
            this.Controls.Add(this.led47);
            this.Controls.Add(this.led46);
            this.Controls.Add(this.led45);
            this.Controls.Add(this.led44);
            this.Controls.Add(this.led43);
            this.Controls.Add(this.led42);
            this.Controls.Add(this.led41);
            this.Controls.Add(this.led40);
            this.Controls.Add(this.led39);
            this.Controls.Add(this.led38);
            this.Controls.Add(this.led37);
            this.Controls.Add(this.led36);
            this.Controls.Add(this.led35);
            this.Controls.Add(this.led34);
            this.Controls.Add(this.led33);
            this.Controls.Add(this.led32);
            this.Controls.Add(this.led31);
            this.Controls.Add(this.led30);
            this.Controls.Add(this.led29);
            this.Controls.Add(this.led28);
            this.Controls.Add(this.led27);
            this.Controls.Add(this.led26);
            this.Controls.Add(this.led25);
            this.Controls.Add(this.led24);
            this.Controls.Add(this.led23);
            this.Controls.Add(this.led22);
            this.Controls.Add(this.led21);
            this.Controls.Add(this.led20);
            this.Controls.Add(this.led19);
            this.Controls.Add(this.led18);
            this.Controls.Add(this.led17);
            this.Controls.Add(this.led16);
            this.Controls.Add(this.led15);
            this.Controls.Add(this.led14);
            this.Controls.Add(this.led13);
            this.Controls.Add(this.led12);
            this.Controls.Add(this.led11);
            this.Controls.Add(this.led10);
            this.Controls.Add(this.led9);
            this.Controls.Add(this.led8);
            this.Controls.Add(this.led7);
            this.Controls.Add(this.led6);
            this.Controls.Add(this.led5);
            this.Controls.Add(this.led4);
            this.Controls.Add(this.led3);
            this.Controls.Add(this.led2);
            this.Controls.Add(this.led1);
            this.Controls.Add(this.digitalDisplayControl2);
            this.Controls.Add(this.digitalDisplayControl1);
            this.Controls.Add(this.BandWidth100kHz_led);
            this.Controls.Add(this.BandWidth1MHz_led);
            this.Controls.Add(this.cellEnableButton);
            this.Controls.Add(this.pictureBox1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(702, 256);
            this.Name = "ECInstrumentVirtualPanel";
            this.Text = "ECInstrumentVirtualPanel";
            this.Load += new System.EventHandler(this.ECInstrumentVirtualPanel_Load);
            this.ResizeEnd += new System.EventHandler(this.ECInstrumentVirtualPanel_ResizeEnd);
            this.Resize += new System.EventHandler(this.ECInstrumentVirtualPanel_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox pictureBox1;
        private ColorButton.ColorButton cellEnableButton;
        private LedControl.Led BandWidth1MHz_led;
        private LedControl.Led BandWidth100kHz_led;
        private Owf.Controls.DigitalDisplayControl digitalDisplayControl1;
        private Owf.Controls.DigitalDisplayControl digitalDisplayControl2;
        private LedControl.Led led1;
        private LedControl.Led led2;
        private LedControl.Led led3;
        private LedControl.Led led4;
        private LedControl.Led led5;
        private LedControl.Led led6;
        private LedControl.Led led7;
        private LedControl.Led led8;
        private LedControl.Led led9;
        private LedControl.Led led10;
        private LedControl.Led led11;
        private LedControl.Led led12;
        private LedControl.Led led13;
        private LedControl.Led led14;
        private LedControl.Led led15;
        private LedControl.Led led16;
        private LedControl.Led led17;
        private LedControl.Led led18;
        private LedControl.Led led19;
        private LedControl.Led led20;
        private LedControl.Led led21;
        private LedControl.Led led22;
        private LedControl.Led led23;
        private LedControl.Led led24;
        private LedControl.Led led25;
        private LedControl.Led led26;
        private LedControl.Led led27;
        private LedControl.Led led28;
        private LedControl.Led led29;
        private LedControl.Led led30;
        private LedControl.Led led31;
        private LedControl.Led led32;
        private LedControl.Led led33;
        private LedControl.Led led34;
        private LedControl.Led led35;
        private LedControl.Led led36;
        private LedControl.Led led37;
        private LedControl.Led led38;
        private LedControl.Led led39;
        private LedControl.Led led40;
        private LedControl.Led led41;
        private LedControl.Led led42;
        private LedControl.Led led43;
        private LedControl.Led led44;
        private LedControl.Led led45;
        private LedControl.Led led46;
        private LedControl.Led led47;
        private LedControl.Led led48;
        private LedControl.Led led49;
    }
}
