// Stand-in for the TeeChart series styles (namespace Steema.TeeChart.Styles): only the members this program
// calls. A line series holds its points; the chart that holds it draws it while it is active.
using System.Collections.Generic;
using System.Drawing;

namespace Steema.TeeChart.Styles
{
    public enum VerticalAxis
    {
        Left,
        Right
    }

    public abstract class BaseLine
    {
        private readonly List<PointD> points = new List<PointD>();
        private bool active = true;
        internal TChart Owner;

        protected BaseLine()
        {
            Color = Color.Blue;
        }

        public bool Active
        {
            get { return active; }
            set
            {
                active = value;
                Changed();
            }
        }

        // Hiding a series and deactivating it are the same here.
        public bool Visible
        {
            get { return Active; }
            set { Active = value; }
        }

        public VerticalAxis VertAxis { get; set; }

        public string Title { get; set; }

        public Color Color { get; set; }

        public void Add(double x, double y)
        {
            lock (points)
            {
                points.Add(new PointD { X = x, Y = y });
            }
            Changed();
        }

        public void Clear()
        {
            lock (points)
            {
                points.Clear();
            }
            Changed();
        }

        internal PointD[] Points()
        {
            lock (points)
            {
                return points.ToArray();
            }
        }

        private void Changed()
        {
            TChart owner = Owner;
            if (owner != null)
            {
                owner.Changed();
            }
        }
    }

    public class Line : BaseLine
    {
    }
}
