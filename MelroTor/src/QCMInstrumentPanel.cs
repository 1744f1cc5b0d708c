/*
 * Shows a QCM instrument's connection state, frequency and resistance on a panel. The three
 * properties only store values, so nothing changes on screen until UpdateValues reads the fields
 * and writes them into the digital displays and the LED.
 */
using BelraBex;
using System;
using System.Windows.Forms;

namespace MelroTor
{
    public partial class QCMInstrumentPanel : LabInstrumentPanel
    {

        private bool _isConnected;
        double _frequency;
        double _resistance;
        public bool IsConnected
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }

        public double Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        }

        public double Resistance
        {
            get { return _resistance; }
            set { _resistance = value; }
        }


        public QCMInstrumentPanel()
        {
            InitializeComponent();
       
        }

        private void label3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it queues itself with BeginInvoke and
        /// returns at once, so the refresh runs later on the UI thread.
        /// </summary>
        public override void UpdateValues()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                    this.UpdateValues()));
                return;
            }

            digitalDisplayFrequency.Enabled = this._isConnected;
            digitalDisplayResistance.Enabled = this._isConnected;
            // F2 keeps two decimals, so 9.876 shows as "9.88".
            string freqValue = string.Format("{0}", this._frequency.ToString("F2"));
            string resValue = string.Format("{0}", this._resistance.ToString("F2"));
            this.digitalDisplayResistance.DigitText = resValue;
            this.digitalDisplayFrequency.DigitText = freqValue;

            this.ledOn.LedState = this._isConnected ? LedControl.CLEDState.CLED_STATEON : LedControl.CLEDState.CLED_STATEOFF;       
        }
    }
}
