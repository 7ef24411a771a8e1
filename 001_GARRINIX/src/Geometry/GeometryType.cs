namespace GARRINIX.Geometry
{
    /// <summary>
    /// Even values are 2D and odd values are 3D.
    /// </summary>
    public enum GeometryType
    {
        Point2D = 0,
        Point3D = 1,
        Line2D = 2,
        Line3D = 3,
        Polygon2D = 4,
        Polygon3D = 5,

        /// <summary>
        /// No geometry, or one of no known kind.
        /// </summary>
        Unknown = 6
    }
}
