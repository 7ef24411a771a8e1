using System.Linq;

namespace ELBELIA.Sprayer.Utilities
{
    /// <summary>
    /// Provides custom math functions
    /// </summary>
    public static class CustomMath
    {
        /// <summary>
        /// Performs a “true”modulo operation, always yielding a non-negative result.
        /// </summary>
        public static double PositiveModulo(double a, double n) => (a % n + n) % n;

        /// <summary>
        /// This function is used to determine by what direction will we turn when we wish to get from a bearing to another.
        /// </summary>
        /// <param name="a">First Bearing (- for right, + for left</param>
        /// <param name="b">Second Bearing (- for right, + for left</param>
        public static double SmallestSignedAngleBetweenTwoBearings(double a, double b)
        {
            return PositiveModulo((b - a) + 180, 360) - 180;
        }
    }
}
