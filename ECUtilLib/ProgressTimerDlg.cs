/*
 * Shows a fixed-size, centered progress dialog with no control box. OnLoad resets the count and
 * starts a Windows Forms timer, each Tick adds the timer interval to the count and moves the bar,
 * and the tick that reaches Duration stops the timer and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ECUtilLib
{
    /// <summary>
    /// Modal dialog that shows DialogText and a progress bar, and closes itself after Duration
    /// milliseconds, advancing every Interval milliseconds.
    /// </summary>
    public class ProgressTimerDlg : Form
    {
        private readonly Label _label;
        private readonly ProgressBar _progressBar;
        private readonly Timer _timer;
        private int _elapsed;

        public int Interval = 1000;
        public int Duration = 10000;

        public ProgressTimerDlg()
        {
            _label = new Label();
            _progressBar = new ProgressBar();
            _timer = new Timer();
            SuspendLayout();
            _label.Location = new Point(12, 12);
            _label.Size = new Size(300, 20);
            _label.Text = "Please, wait";
            _progressBar.Location = new Point(12, 40);
            _progressBar.Size = new Size(300, 20);
            _timer.Tick += new EventHandler(OnTick);
            ClientSize = new Size(324, 72);
            Controls.Add(_label);
            Controls.Add(_progressBar);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
        }

        public string DialogText
        {
            get { return _label.Text; }
            set { _label.Text = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _elapsed = 0;
            // Max keeps the bar and timer usable when Duration or Interval is zero or negative;
            // the Forms timer rejects an interval below 1.
            _progressBar.Maximum = Math.Max(Duration, 1);
            _progressBar.Value = 0;
            _timer.Interval = Math.Max(Interval, 1);
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Time is counted in whole intervals, not read from a clock: Interval 3000 with
            // Duration 10000 ticks at 3000, 6000, 9000 and 12000, clamps the bar at 10000 and
            // closes after about 12 seconds.
            _elapsed += _timer.Interval;
            _progressBar.Value = Math.Min(_elapsed, _progressBar.Maximum);
            if (_elapsed >= Duration)
            {
                _timer.Stop();
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not held in a components container, so it is disposed here.
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
