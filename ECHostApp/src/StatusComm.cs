/*
 * Declares three behaviorless data holders: a coordinate pair, an observable type paired with its
 * units, and a serializable name paired with an index.
 */
using System;
using System.Windows.Forms;
using BelraBex;
using ECHostApp.Properties;


namespace ECHostApp
{
    public class debugInfo
    {
        /// <summary>
        /// Both coordinates start at zero until a caller assigns them.
        /// </summary>
        public double x = 0;
        public double y = 0;
    };

    /*****************************
     * Units are shared data accross both FormConfigure and FormMainControl
     */
    public class UnitsInfo
    {
        public ObservableType type;
        public LabUnits units;
    };

    /*****************************
     * Configuration
     */
    [Serializable]
    public class dictInfo
    {
        public String name;
        public int index;
    };
}
