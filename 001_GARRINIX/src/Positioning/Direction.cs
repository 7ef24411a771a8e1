/*
 * Compass directions, with Unknown as a fallback after the four cardinal points.
 */
namespace GARRINIX.Positioning
{
    public enum Direction
    {
        North,
        East,
        South,
        West,
        Unknown,
    }
}
