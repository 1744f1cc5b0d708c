// Stand-in for the TeeChart cursor tool (namespace Steema.TeeChart.Tools): only the members this program
// calls. Clicking or moving the mouse over the chart moves the cursor to that value (or, with Snap, to the
// nearest point) and raises Change.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Steema.TeeChart.Tools
{
    public delegate void CursorChangeEventHandler(object sender, CursorChangeEventArgs e);

    public class CursorChangeEventArgs : EventArgs
    {
    }

    public class CursorTool
    {
        private readonly Chart chart;

        public CursorTool(Chart chart)
        {
            this.chart = chart;
            Pen = new Pen(Color.Black);
            chart.Tools.Add(this);
            chart.Owner.MouseDown += OnMouse;
            chart.Owner.MouseMove += OnMouse;
        }

        public event CursorChangeEventHandler Change;

        public bool Snap { get; set; }

        public Pen Pen { get; private set; }

        public double XValue { get; private set; }

        public double YValue { get; private set; }

        internal bool HasValue { get; private set; }

        private void OnMouse(object sender, MouseEventArgs e)
        {
            double x, y;
            if (!chart.Owner.ToValue(e.Location, Snap, out x, out y))
            {
                return;
            }
            XValue = x;
            YValue = y;
            HasValue = true;
            chart.Owner.Invalidate();
            if (Change != null)
            {
                Change(this, new CursorChangeEventArgs());
            }
        }
    }
}
