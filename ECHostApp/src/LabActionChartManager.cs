using Steema.TeeChart;
using Steema.TeeChart.Styles;

namespace ECHostApp
{
    /// <summary>
    /// Makes the chart lines of the actions.
    /// </summary>
    public static class LabActionChartManager
    {
        /// <summary>
        /// Line colours in the order lines are made; a value past the last one starts again.
        /// </summary>
        public enum StandardLineTypes
        {
            Blue,
            Red,
            Green,
            Magenta,
            Orange,
            Teal,
            Black,
            Brown
        }

        /// <summary>
        /// A line in the standard colour of its type, added to the chart when one is given.
        /// </summary>
        public static Line MakeLine(StandardLineTypes type, TChart chart)
        {
            Line line = new Line();
            line.Color = System.Drawing.Color.FromName(((StandardLineTypes)((int)type % 8)).ToString());
            if (chart != null)
            {
                chart.Series.Add(line);
            }
            return line;
        }
    }
}
