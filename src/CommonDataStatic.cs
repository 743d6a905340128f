namespace OBLELIX
{
    /// <summary>
    /// Values shared by the data slots of the project settings and the drawing items.
    /// </summary>
    public static class CommonDataStatic
    {
        /// <summary>
        /// Marker of a data slot that holds no value; unit conversions carry it through unchanged.
        /// </summary>
        public const string EMPTY_MARK = "<empty>";
    }

    /// <summary>
    /// Data slots of a shape item. The position is kept in render units (metres), X and Y on the
    /// plan and Z as elevation; the 3D view maps them as X=X, Y=Z, Z=Y.
    /// </summary>
    public enum PhaserShapeCodes
    {
        PosX = 1997,
        PosY = 1998,
        PosZ = 2001,
    }
}
