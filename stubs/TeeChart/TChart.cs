// Stand-in for the TeeChart charting component (namespace Steema.TeeChart): only the members this program
// calls. The chart draws each active line series as a polyline on one scale fitted to all active points;
// the template keeps the series count, titles, axes and colours (and the points when IncludeData is set).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Steema.TeeChart.Styles;
using Steema.TeeChart.Tools;

namespace Steema.TeeChart
{
    public class TChart : Control
    {
        private readonly SeriesCollection series;
        private readonly Chart chart;
        private readonly TemplateExchange exchange;
        private int repaintPending;

        public TChart()
        {
            series = new SeriesCollection(this);
            chart = new Chart(this);
            exchange = new TemplateExchange(this);
            BackColor = Color.White;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public SeriesCollection Series
        {
            get { return series; }
        }

        public Chart Chart
        {
            get { return chart; }
        }

        public TemplateExchange Import
        {
            get { return exchange; }
        }

        /// <summary>
        /// Import and Export hand back one shared object here, so one template serves both; in
        /// TeeChart they are separate import and export objects.
        /// </summary>
        public TemplateExchange Export
        {
            get { return exchange; }
        }

        private Rectangle PlotArea
        {
            get { return new Rectangle(60, 10, Math.Max(1, Width - 70), Math.Max(1, Height - 35)); }
        }

        // Series may receive points from another thread: repaints are queued to the UI thread, one at a time.
        internal void Changed()
        {
            if (IsHandleCreated && System.Threading.Interlocked.Exchange(ref repaintPending, 1) == 0)
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    repaintPending = 0;
                    Invalidate();
                }));
            }
        }

        private List<PointD[]> ActivePoints(out BaseLine[] lines)
        {
            List<PointD[]> result = new List<PointD[]>();
            List<BaseLine> active = new List<BaseLine>();
            foreach (BaseLine line in series)
            {
                if (line.Active)
                {
                    active.Add(line);
                    result.Add(line.Points());
                }
            }
            lines = active.ToArray();
            return result;
        }

        // Fits one scale to all active points; false when there is none.
        private bool GetScale(List<PointD[]> points, out double x0, out double dx, out double y0, out double dy)
        {
            // Every active series is fitted to one shared scale and VertAxis is never consulted;
            // in TeeChart a series set to the right axis is scaled by that axis alone.
            x0 = y0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue;
            foreach (PointD[] pts in points)
            {
                foreach (PointD p in pts)
                {
                    x0 = Math.Min(x0, p.X);
                    x1 = Math.Max(x1, p.X);
                    y0 = Math.Min(y0, p.Y);
                    y1 = Math.Max(y1, p.Y);
                }
            }
            dx = x1 > x0 ? x1 - x0 : 1;
            dy = y1 > y0 ? y1 - y0 : 1;
            return x0 != double.MaxValue;
        }

        // Turns a screen point into chart values; with snap, into the nearest active point.
        internal bool ToValue(Point location, bool snap, out double x, out double y)
        {
            BaseLine[] lines;
            List<PointD[]> points = ActivePoints(out lines);
            double x0, dx, y0, dy;
            Rectangle area = PlotArea;
            x = y = 0;
            if (!GetScale(points, out x0, out dx, out y0, out dy))
            {
                return false;
            }
            x = x0 + (location.X - area.Left) * dx / area.Width;
            y = y0 + (area.Bottom - location.Y) * dy / area.Height;
            if (snap)
            {
                double best = double.MaxValue, bx = x, by = y;
                foreach (PointD[] pts in points)
                {
                    foreach (PointD p in pts)
                    {
                        double ex = (p.X - x) * area.Width / dx, ey = (p.Y - y) * area.Height / dy;
                        if (ex * ex + ey * ey < best)
                        {
                            best = ex * ex + ey * ey;
                            bx = p.X;
                            by = p.Y;
                        }
                    }
                }
                x = bx;
                y = by;
            }
            return true;
        }

        /// <summary>
        /// Draws only a frame, the lines, the cursor cross-hairs and the four end values of the
        /// scale; TeeChart's axis ticks, legend and title are not drawn here.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle area = PlotArea;
            g.DrawRectangle(Pens.Gray, area);
            BaseLine[] lines;
            List<PointD[]> points = ActivePoints(out lines);
            double x0, dx, y0, dy;
            if (!GetScale(points, out x0, out dx, out y0, out dy))
            {
                return;
            }
            Func<double, double, PointF> toScreen = (x, y) => new PointF(
                (float)(area.Left + (x - x0) * area.Width / dx), (float)(area.Bottom - (y - y0) * area.Height / dy));
            g.SetClip(area);
            for (int i = 0; i < lines.Length; i++)
            {
                PointF[] screen = Array.ConvertAll(points[i], p => toScreen(p.X, p.Y));
                using (Pen pen = new Pen(lines[i].Color))
                {
                    if (screen.Length > 1)
                    {
                        g.DrawLines(pen, screen);
                    }
                    else if (screen.Length == 1)
                    {
                        g.DrawRectangle(pen, screen[0].X - 1, screen[0].Y - 1, 2, 2);
                    }
                }
            }
            foreach (CursorTool tool in chart.Tools)
            {
                if (tool.HasValue)
                {
                    PointF c = toScreen(tool.XValue, tool.YValue);
                    g.DrawLine(tool.Pen, c.X, area.Top, c.X, area.Bottom);
                    g.DrawLine(tool.Pen, area.Left, c.Y, area.Right, c.Y);
                }
            }
            g.ResetClip();
            CultureInfo ci = CultureInfo.CurrentCulture;
            g.DrawString((y0 + dy).ToString("G4", ci), Font, Brushes.Black, 2, area.Top);
            g.DrawString(y0.ToString("G4", ci), Font, Brushes.Black, 2, area.Bottom - Font.Height);
            g.DrawString(x0.ToString("G4", ci), Font, Brushes.Black, area.Left, area.Bottom + 2);
            string right = (x0 + dx).ToString("G4", ci);
            g.DrawString(right, Font, Brushes.Black, area.Right - g.MeasureString(right, Font).Width, area.Bottom + 2);
        }
    }

    public class Chart
    {
        internal readonly TChart Owner;
        internal readonly List<CursorTool> Tools = new List<CursorTool>();

        internal Chart(TChart owner)
        {
            Owner = owner;
        }
    }

    public class SeriesCollection : Collection<BaseLine>
    {
        private readonly TChart owner;

        internal SeriesCollection(TChart owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, BaseLine item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
            owner.Changed();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Owner = null;
            base.RemoveItem(index);
            owner.Changed();
        }

        protected override void ClearItems()
        {
            foreach (BaseLine line in this)
            {
                line.Owner = null;
            }
            base.ClearItems();
            owner.Changed();
        }
    }

    public class TemplateExchange
    {
        private readonly ChartTemplate template;

        internal TemplateExchange(TChart chart)
        {
            template = new ChartTemplate(chart);
        }

        public ChartTemplate Template
        {
            get { return template; }
        }
    }

    public class ChartTemplate
    {
        // Prefixed so the entries cannot collide with the keys of the object whose SerializationInfo is shared.
        private const string Prefix = "teechart.template.";
        private readonly TChart chart;

        internal ChartTemplate(TChart chart)
        {
            this.chart = chart;
        }

        public bool IncludeData { get; set; }

        public void Serialize(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(Prefix + "count", chart.Series.Count);
            for (int i = 0; i < chart.Series.Count; i++)
            {
                BaseLine line = chart.Series[i];
                info.AddValue(Prefix + "title." + i, line.Title);
                info.AddValue(Prefix + "axis." + i, (int)line.VertAxis);
                info.AddValue(Prefix + "color." + i, line.Color.ToArgb());
                if (IncludeData)
                {
                    PointD[] points = line.Points();
                    info.AddValue(Prefix + "x." + i, Array.ConvertAll(points, p => p.X));
                    info.AddValue(Prefix + "y." + i, Array.ConvertAll(points, p => p.Y));
                }
            }
        }

        // Leaves the chart as it is when the info holds no template.
        public void DeserializeFrom(SerializationInfo info, StreamingContext context)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (SerializationEntry entry in info)
            {
                if (entry.Name.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    values[entry.Name.Substring(Prefix.Length)] = entry.Value;
                }
            }
            object count;
            if (!values.TryGetValue("count", out count))
            {
                return;
            }
            chart.Series.Clear();
            for (int i = 0; i < Convert.ToInt32(count); i++)
            {
                Line line = new Line();
                line.Title = (string)values["title." + i];
                line.VertAxis = (VerticalAxis)Convert.ToInt32(values["axis." + i]);
                line.Color = Color.FromArgb(Convert.ToInt32(values["color." + i]));
                object xs;
                if (values.TryGetValue("x." + i, out xs))
                {
                    double[] ys = (double[])values["y." + i];
                    for (int j = 0; j < ys.Length; j++)
                    {
                        line.Add(((double[])xs)[j], ys[j]);
                    }
                }
                chart.Series.Add(line);
            }
        }
    }

    internal struct PointD
    {
        public double X;
        public double Y;
    }
}
