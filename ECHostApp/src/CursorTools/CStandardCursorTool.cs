/*
 * Reports the cursor's X and Y values as text to the owning document each time the cursor changes.
 */
using System;
using Steema.TeeChart;
using Steema.TeeChart.Tools;

namespace ECHostApp.CursorTools
{
    /// <summary>
    /// Class CStandardCursorTool
    /// 
    /// </summary>
    public class CStandardCursorTool : CBaseCursorTool
    {
        public CStandardCursorTool(Chart chart, ZENTERIODoc doc) : base(chart, doc)
        {
        }

        public override void ShowEditor() 
        {
        }

        public override void DisplayData()
        {
            String str;
            // "#.00" keeps two decimals but drops a leading zero, so X 0.5 and Y 12.5 give ".50
            // 12.50".
            str = _tool.XValue.ToString("#.00") + "   " + _tool.YValue.ToString("#.00");
            _doc.SetCursorText(str);
        }
    }
}
