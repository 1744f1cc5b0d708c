using System;

namespace ECHostApp
{
    /// <summary>
    /// Display units kept with a tree node; saved with the node.
    /// </summary>
    [Serializable]
    public class SmartUnits
    {
    }
}
