using System.Windows.Forms;
using BelraBex;

namespace DorviDor
{
    /// <summary>
    /// Live panel of the EC301: connection state, cell current, cell voltage and RTD
    /// temperature. Setting the values changes nothing on screen until UpdateValues runs.
    /// </summary>
    public class ECInstrumentPanel : LabInstrumentPanel
    {
        private bool _isConnected;
        private CurrentObservable _current = new CurrentObservable(0.0, CurrentUnits.A);
        private VoltageObservable _voltage = new VoltageObservable(0.0, VoltageUnits.V);
        private TemperatureObservable _temperature = new TemperatureObservable(0.0, TemperatureUnits.celcius);

        private Label labelConnection;
        private Label labelCurrent;
        private Label labelVoltage;
        private Label labelTemperature;

        public bool IsConnected
        {
            get { return _isConnected; }
            set { _isConnected = value; }
        }

        public CurrentObservable Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public VoltageObservable Voltage
        {
            get { return _voltage; }
            set { _voltage = value; }
        }

        public TemperatureObservable Temperature
        {
            get { return _temperature; }
            set { _temperature = value; }
        }

        public ECInstrumentPanel()
        {
            InitializeComponent();
            UpdateValues();
        }

        private void InitializeComponent()
        {
            labelConnection = new Label();
            labelCurrent = new Label();
            labelVoltage = new Label();
            labelTemperature = new Label();
            SuspendLayout();
            // Docked to the top in reverse order, so they read top-down as declared.
            foreach (Label label in new Label[] { labelTemperature, labelVoltage, labelCurrent, labelConnection })
            {
                label.Dock = DockStyle.Top;
                label.Height = 20;
                Controls.Add(label);
            }
            Name = "ECInstrumentPanel";
            Size = new System.Drawing.Size(220, 110);
            ResumeLayout(false);
        }

        public override void UpdateValues()
        {
            // Calls from the polling thread are queued to the UI thread and return at once.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateValues));
                return;
            }

            // Connect and Disconnect call this without setting IsConnected.
            if (Instrument != null)
            {
                _isConnected = Instrument.IsConnected();
            }
            labelConnection.Text = _isConnected ? "EC301 connected" : "EC301 not connected";
            labelCurrent.Text = string.Format("Current: {0:G5} mA", _current.getValue(CurrentUnits.mA));
            labelVoltage.Text = string.Format("Voltage: {0:G5} V", _voltage.getValue(VoltageUnits.V));
            labelTemperature.Text = string.Format("Temperature: {0:F2} °C", _temperature.getValue(TemperatureUnits.celcius));
            labelCurrent.Enabled = labelVoltage.Enabled = labelTemperature.Enabled = _isConnected;
        }
    }
}
