/*
 * Drawing styles for screen geometry, selected through IScreenGeometry.GeometryDisplayType.
 */
namespace ELBELIA.Gnss.Plugin.Views
{
    public enum GeometryDisplayType
    {
        Default,
        Ellipse,
        Triangle,
        Line,
        DashedLine,
        InsetStroke,
        LabelOnly,
        Waypoint,
        DirectionalLine
    }
}
