namespace GARRINIX.Geometry
{
    /// <summary>
    /// Degree and radian conversions for angles and bearings.
    /// </summary>
    public static class MathExtensions
    {
        public static double ToRadians(this double degrees) => degrees * Math.PI / 180;

        public static double ToDegrees(this double radians) => radians * 180 / Math.PI;
    }
}
