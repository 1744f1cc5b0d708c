using System.Windows.Forms;

namespace BelraBex
{
    /// <summary>
    /// Base of the information panels of the instruments; the instrument calls UpdateValues after
    /// each monitoring pass and UpdateErrorMessage when a command reports an error.
    /// </summary>
    public class LabInstrumentPanel : UserControl
    {
        private LabInstrument _instrument;
        private Label _errorLabel;

        public LabInstrumentPanel()
        {
            _errorLabel = new Label();
            _errorLabel.Dock = DockStyle.Bottom;
            _errorLabel.ForeColor = System.Drawing.Color.Red;
            Controls.Add(_errorLabel);
        }

        public LabInstrument Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        public virtual void UpdateValues()
        {
        }

        public virtual void UpdateErrorMessage()
        {
            // called from the communication thread
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(UpdateErrorMessage));
                return;
            }
            if (_instrument != null)
            {
                _errorLabel.Text = _instrument.ErrorMessage;
            }
        }
    }
}
