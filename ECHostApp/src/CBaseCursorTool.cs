/*
 * Base class for chart cursor helpers. The constructor attaches a snapping, blue, two-pixel
 * CursorTool to the given chart and routes its Change event to the virtual DisplayData. Subclasses
 * show cursor readings by overriding DisplayData and reach the chart, tool and document through
 * the protected fields.
 */
using Steema.TeeChart;
using Steema.TeeChart.Tools;

namespace ECHostApp
{
    ///<summary>
    /// Class CBaseCursorTool
    /// </summary>
    public class CBaseCursorTool
    {
        protected Chart    _chart;
        protected ZENTERIODoc _doc;
        protected CursorTool          _tool;

        public Chart Chart
        {
            get { return _chart; }
            set { _chart = value; }
        }

        public CursorTool Tool
        {
            get { return _tool; }
            set { _tool = value; }
        }


	    protected CBaseCursorTool(Chart chart, ZENTERIODoc doc) 
	    {
            this._doc                  = doc; 
		    this._chart                = chart;
            this._tool                 = new CursorTool(chart);
            this._tool.Snap            = true;
            this._tool.Pen.Width       = 2;
            this._tool.Pen.Color       = System.Drawing.Color.Blue;
            // Only the tool created here is wired to this handler. A tool assigned later through
            // the Tool setter does not get it.
            this._tool.Change         += new CursorChangeEventHandler(cursor_Change);
	    }

        void cursor_Change(object sender, CursorChangeEventArgs e)
        {
            DisplayData();
        }

	    public virtual void ShowEditor() 
        {
        }

        public virtual void DisplayData() { }
    }
}
