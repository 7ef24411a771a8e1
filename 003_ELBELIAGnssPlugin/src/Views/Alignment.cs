/*
 * Nine label alignment positions, used by IScreenGeometry.LabelAlignment.
 */
namespace ELBELIA.Gnss.Plugin.Views
{
    public enum Alignment
    {
        Left,
        Right,
        Center,
        Bottom,
        Top,
        BottomLeft,
        BottomRight,
        TopLeft,
        TopRight
    }
}
