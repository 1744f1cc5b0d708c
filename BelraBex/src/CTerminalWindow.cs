using System;
using System.Windows.Forms;

using ECUtilLib;

namespace BelraBex
{
    /// <summary>
    /// Shows the commands and data that the link of an instrument sees, as cached by its
    /// CDebugManager; the last NBufferSize characters are kept on screen. Its format, binary output
    /// and buffer size go to the instrument's UpdateTerminal.
    /// </summary>
    public class CTerminalWindow : Form
    {
        private LabInstrument _instrument;
        private CDebugManager _debugManager;
        private TextBox _text;
        private ComboBox _format;
        private ComboBox _binaryOutput;
        private NumericUpDown _bufferSize;
        private bool _bShowingSettings;
        private int _nBufferSize = 65536;
        private int _redrawPending;
        // characters of the debug manager's text shown so far; -1 shows its whole text again
        private long _nShown = -1;

        public CTerminalWindow(LabInstrument instrument)
        {
            _instrument = instrument;
            Text = "Terminal - " + instrument.Title;
            Width = 600;
            Height = 400;
            _text = new TextBox();
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.ScrollBars = ScrollBars.Both;
            // Mono's TextBox lays out long lines, such as a run's binary data, many times slower unwrapped
            _text.WordWrap = true;
            _text.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9f);
            _text.Dock = DockStyle.Fill;
            Controls.Add(_text);
            FlowLayoutPanel settings = new FlowLayoutPanel();
            settings.Dock = DockStyle.Top;
            settings.AutoSize = true;
            _format = AddSetting(settings, "Format", Enum.GetValues(typeof(eTerminalFormat)));
            _binaryOutput = AddSetting(settings, "Binary data", Enum.GetValues(typeof(BinaryFormatOutput)));
            _bufferSize = new NumericUpDown();
            _bufferSize.Maximum = int.MaxValue;
            _bufferSize.Increment = 1024;
            _bufferSize.ValueChanged += Setting_Changed;
            AddSetting(settings, "Buffer size", _bufferSize);
            Controls.Add(settings);
            // the text is set once the window is shown, since Mono lays it out again on each step of showing it
            Shown += delegate { ShowText(); };
            FormClosed += delegate { SetDebuggerManager(null); };
        }

        private ComboBox AddSetting(FlowLayoutPanel settings, string name, Array values)
        {
            ComboBox box = new ComboBox();
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (object value in values)
            {
                box.Items.Add(value);
            }
            box.SelectedIndexChanged += Setting_Changed;
            AddSetting(settings, name, box);
            return box;
        }

        private void AddSetting(FlowLayoutPanel settings, string name, Control control)
        {
            Label label = new Label();
            label.Text = name;
            label.AutoSize = true;
            label.Margin = new Padding(6, 6, 0, 0);
            settings.Controls.Add(label);
            control.Name = name;
            settings.Controls.Add(control);
        }

        private void Setting_Changed(object sender, EventArgs e)
        {
            if (!_bShowingSettings)
            {
                _instrument.UpdateTerminal((eTerminalFormat)_format.SelectedItem, (BinaryFormatOutput)_binaryOutput.SelectedItem, (int)_bufferSize.Value);
            }
        }

        public int NBufferSize
        {
            get { return _nBufferSize; }
            set
            {
                _nBufferSize = value;
                _nShown = -1;
                ShowText();
            }
        }

        public void SetDebuggerManager(CDebugManager debugManager)
        {
            if (_debugManager != null)
            {
                _debugManager.Updated -= DebugManager_Updated;
            }
            _debugManager = debugManager;
            if (_debugManager != null)
            {
                _debugManager.Updated += DebugManager_Updated;
                _bShowingSettings = true;
                _format.SelectedItem = _debugManager.BHex ? eTerminalFormat.HEX : eTerminalFormat.ASCII;
                _binaryOutput.SelectedItem = _debugManager.BNone ? BinaryFormatOutput.NONE : _debugManager.BCompact ? BinaryFormatOutput.COMPACT : BinaryFormatOutput.FULL;
                _bufferSize.Value = _debugManager.nBufferSize;
                _bShowingSettings = false;
            }
            _nShown = -1;
            ShowText();
        }

        private void DebugManager_Updated(object sender, EventArgs e)
        {
            // raised on the communication thread; one redraw shows all updates that came while it was pending
            if (IsHandleCreated && !IsDisposed && System.Threading.Interlocked.Exchange(ref _redrawPending, 1) == 0)
            {
                BeginInvoke(new MethodInvoker(ShowText));
            }
        }

        private void ShowText()
        {
            _redrawPending = 0;
            if (_debugManager == null || IsDisposed || !Visible)
            {
                return;
            }
            long nAdded;
            string text = _debugManager.GetText(out nAdded);
            if (_nBufferSize > 0 && text.Length > _nBufferSize)
            {
                text = text.Substring(text.Length - _nBufferSize);
            }
            long nNew = _nShown < 0 ? long.MaxValue : nAdded - _nShown;
            _nShown = nAdded;
            // a selection left on text that changes breaks Mono's TextBox, so it goes first
            _text.Select(_text.TextLength, 0);
            // Mono's TextBox takes seconds to lay out a whole buffer of long lines, so only what is new
            // is appended; the whole text is set again once the box holds twice what is kept.
            if (nNew <= text.Length && _text.TextLength <= 2 * text.Length - nNew)
            {
                _text.AppendText(text.Substring(text.Length - (int)nNew));
            }
            else
            {
                _text.Text = text;
            }
            _text.SelectionStart = _text.TextLength;
            _text.ScrollToCaret();
        }
    }
}
