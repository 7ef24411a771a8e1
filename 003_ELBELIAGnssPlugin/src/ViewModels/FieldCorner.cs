/*
 * Names the four field corners, clockwise from BottomLeft.
 */
namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public enum FieldCorner
    {
        BottomLeft,
        TopLeft,
        TopRight,
        BottomRight
    }
}
