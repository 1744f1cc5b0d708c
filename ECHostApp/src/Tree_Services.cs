/*
 * Declares the tree's node kinds and whether an added node goes inside or below the selected node.
 */
namespace ECHostApp
{
    #region ==== NODE TYPE ====

    public enum NodeType
    { 
        ProjectRoot,
        InstrumentRoot,
        ControlNode,
        ActionNode
    }

    #endregion

    #region ==== ADD NODE POSITION ====

    public enum AddNodePosition
    {
        InsideSelectedNode,
        BelowSelectedNode
    }

    #endregion
}
