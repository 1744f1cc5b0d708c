using System;
using System.Windows.Forms;

using ECUtilLib;

namespace BelraBex
{
    /// <summary>
    /// Shows the commands and data that the link of an instrument sees, as cached by its
    /// CDebugManager; the last NBufferSize characters are kept on screen.
    /// </summary>
    public class CTerminalWindow : Form
    {
        private CDebugManager _debugManager;
        private TextBox _text;
        private int _nBufferSize = 65536;
        private int _redrawPending;
        // characters of the debug manager's text shown so far; -1 shows its whole text again
        private long _nShown = -1;

        public CTerminalWindow(LabInstrument instrument)
        {
            Text = "Terminal - " + instrument.Title;
            Width = 600;
            Height = 400;
            _text = new TextBox();
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.ScrollBars = ScrollBars.Both;
            _text.WordWrap = false;
            _text.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9f);
            _text.Dock = DockStyle.Fill;
            Controls.Add(_text);
            FormClosed += delegate { SetDebuggerManager(null); };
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
            if (_debugManager == null || IsDisposed)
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
