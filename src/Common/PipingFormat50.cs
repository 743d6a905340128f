namespace OBLELIX.Common
{
    /// <summary>Data slots of a connector (pipe) item.</summary>
    public enum PipingConnectionFormat50
    {
        ShapeName = 2,
        /// <summary>Tag of the item the start end is drawn on; the end side is ChildOppTag.</summary>
        ParentOppTag = 391,
        ChildOppTag = 392,
        /// <summary>"shell", "tube" or "&lt;empty&gt;" for the drawn heat-exchanger side of each end.</summary>
        StartVisualHexrSide = 393,
        EndVisualHexrSide = 394,
        /// <summary>Item each end is joined to in the process sense, also for continuation connectors.</summary>
        StartSemanticParentOppTag = 381,
        EndSemanticParentOppTag = 382,
        StartSemanticHexrSide = 383,
        EndSemanticHexrSide = 384,
        /// <summary>JSON list of the path's way points.</summary>
        PathModel522 = 522
    }

    /// <summary>Data slots of a shape item: connection slots 3 to 22 and their points from 23 on.</summary>
    public enum PipingShapeFormat50
    {
        ShapeName = 2,
        Slot01 = 3,
        Slot20 = 22,
        /// <summary>Tag of the paired off-page connector.</summary>
        MasterConnectorTag = 11,
        FirstWayPointX = 23
    }

    /// <summary>Values of a connector's continuation side (DrawingItem.ContinuationSide).</summary>
    public static class PipingConnectionSemantics
    {
        public const string StartSide = "Start";
        public const string EndSide = "End";
        public const string Empty = "<empty>";
    }
}
