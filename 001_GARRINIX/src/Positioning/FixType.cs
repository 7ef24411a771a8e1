/*
 * How many dimensions a position fix has.
 */
namespace GARRINIX.Positioning
{
    public enum FixType
    {
        NotAvailable = 1,
        TwoDimensional,
        ThreeDimensional,
        /// <summary>
        /// Unknown is zero, so a default-initialized FixType reads as Unknown; NotAvailable is 1,
        /// TwoDimensional 2, ThreeDimensional 3.
        /// </summary>
        Unknown = 0
    }
}
