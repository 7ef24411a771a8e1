/*
 * The eight start-to-end corner pairings for an AB line, numbered 0 to 7. Each pairing runs
 * between two adjacent corners.
 */
namespace GARRINIX
{
    public enum ABLineOrientation
    {
        BottomLeftToTopLeft = 0,
        BottomLeftToBottomRight = 1,
        TopLeftToBottomLeft = 2,
        TopLeftToTopRight = 3,
        TopRightToTopLeft = 4,
        TopRightToBottomRight = 5,
        BottomRightToTopRight = 6,
        BottomRightToBottomLeft = 7
    }
}
