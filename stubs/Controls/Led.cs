// Stand-in for a LED indicator control library (namespace LedControl): only the members this program
// calls. The LED is drawn as a filled circle in the colour of its state.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LedControl
{
    public enum CLEDState
    {
        CLED_STATEOFF,
        CLED_STATEON,
        CLED_STATEIDLE,
        CLED_STATENONINSTALLED
    }

    public class Led : Control
    {
        private CLEDState ledState;

        public Led()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            ColorOn = Color.Red;
            ColorOff = Color.Black;
            ColorIdle = Color.LightSkyBlue;
            ColorNonInstalled = Color.Wheat;
        }

        public Color ColorOn { get; set; }

        public Color ColorOff { get; set; }

        public Color ColorIdle { get; set; }

        public Color ColorNonInstalled { get; set; }

        public CLEDState LedState
        {
            get { return ledState; }
            set
            {
                ledState = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Color color = ledState == CLEDState.CLED_STATEON ? ColorOn
                : ledState == CLEDState.CLED_STATEIDLE ? ColorIdle
                : ledState == CLEDState.CLED_STATENONINSTALLED ? ColorNonInstalled : ColorOff;
            int d = System.Math.Min(Width, Height) - 2;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(color))
            {
                e.Graphics.FillEllipse(brush, 1, 1, d, d);
            }
            e.Graphics.DrawEllipse(Pens.DimGray, 1, 1, d, d);
        }
    }
}
