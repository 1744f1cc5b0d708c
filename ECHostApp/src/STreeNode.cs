/*
 * A serializable tree node that holds display data (name, text, image indexes, tooltip), its child
 * nodes, a LabAction, SmartUnits and a LineManager together with the chart that manager draws on.
 * GetObjectData writes each persisted field under a fixed key and then appends the chart's
 * template without point data. The deserialization constructor reads the same keys back and builds
 * a new TChart from that template. Child nodes and the line manager go through the same
 * serialization, so a whole tree round-trips. The restored LineManager still needs Init with the
 * new chart before its lines are bound.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using BelraBex;
using Steema.TeeChart;

namespace ECHostApp
{
    [Serializable]
    public class STreeNode : ISerializable
    {
        private string name = string.Empty;
        private int imageIndex = -1;
        private int selectedImageIndex = -1;
        public NodeType nodeType;
        public BelraBex.LabAction action;
        public bool bExpanded;
        private string text = string.Empty;
        private string toolTipText = string.Empty;
        private LabUnits bottomAxisUnits = LabUnits.None;
        private LabUnits leftAxisUnits = LabUnits.None;
        private LabUnits rightAxisUnits = LabUnits.None;

        /// <summary>
        /// Starts as an empty list, but the setter and deserialization can replace it, including
        /// with whatever value was saved.
        /// </summary>
        private List<STreeNode> nodes = new List<STreeNode>();
        public LineManager lineManager;
        public SmartUnits smartUnits;
        private TChart tChart;

        public LabUnits BottomAxisUnits
        {
            get { return bottomAxisUnits; }
            set { bottomAxisUnits = value; }
        }
        public LabUnits LeftAxisUnits
        {
            get { return leftAxisUnits; }
            set { leftAxisUnits = value; }
        }
        public LabUnits RightAxisUnits
        {
            get { return rightAxisUnits; }
            set { rightAxisUnits = value; }
        }
        public TChart TChart1
        {
            get { return tChart; }
            set { tChart = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public int ImageIndex {
            get { return imageIndex; }
            set { imageIndex = value; }
        }
        public int SelectedImageIndex
        {
            get { return selectedImageIndex; }
            set { selectedImageIndex = value; }
        }
        public string ToolTipText
        {
            get { return toolTipText; }
            set { toolTipText = value; }
        }
        public string Text
        {
            get { return text; }
            set
            {
                text = value;
            }
        }

        public List<STreeNode> Nodes
        {
            get { return nodes; }
            set { nodes = value; }
        }

        public STreeNode() { }

        /// <summary>
        /// Keys must match those in GetObjectData exactly, since GetValue throws
        /// SerializationException for a missing key. A new chart is always created here and filled
        /// from the template stored in the same SerializationInfo.
        /// </summary>
        public STreeNode(SerializationInfo info, StreamingContext context)
        {
            name = (string)info.GetValue("name", typeof(string));
            imageIndex = (int)info.GetValue("imageIndex", typeof(int));
            selectedImageIndex = (int)info.GetValue("selectedImageIndex", typeof(int));
            nodeType = (NodeType)info.GetValue("nodeType", typeof(NodeType));
            action = (BelraBex.LabAction)info.GetValue("action", typeof(BelraBex.LabAction));
            bExpanded = (bool)info.GetValue("bExpanded", typeof(bool));
            text = (string)info.GetValue("text", typeof(string));
            toolTipText = (string)info.GetValue("toolTipText", typeof(string));
            nodes = (List<STreeNode>)info.GetValue("nodes", typeof(List<STreeNode>));
            smartUnits = (SmartUnits)info.GetValue("smartUnits", typeof(SmartUnits));
            lineManager = (LineManager)info.GetValue("lineManager", typeof(LineManager));
            tChart = new TChart();
            tChart.Import.Template.DeserializeFrom(info, context);
        }

        #region ISerializable Members

        /// <summary>
        /// The order of AddValue calls does not matter, but every key written here must be read
        /// back by the deserialization constructor under the same name.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("name", name);
            info.AddValue("imageIndex", imageIndex);
            info.AddValue("selectedImageIndex", selectedImageIndex);
            info.AddValue("nodeType", nodeType);
            info.AddValue("action", action);
            info.AddValue("bExpanded", bExpanded);
            info.AddValue("text", text);
            info.AddValue("toolTipText", toolTipText);
            info.AddValue("nodes", nodes);
            info.AddValue("smartUnits", smartUnits);
            info.AddValue("lineManager", lineManager);
            if (tChart != null)
            {
                // Only the chart's layout and series settings are stored, not their points, so a
                // reloaded chart's series start without data.
                tChart.Export.Template.IncludeData = false;
                tChart.Export.Template.Serialize(info, context);
            }
        }

        #endregion
    }
}
