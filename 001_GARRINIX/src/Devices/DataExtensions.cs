using System;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Helpers for reading receiver payloads.
    /// </summary>
    public static class DataExtensions
    {
        /// <summary>
        /// Tells whether bit <paramref name="bit" /> (0 = least significant) is set: 0x05 has bits
        /// 0 and 2 set.
        /// </summary>
        public static bool IsBitSet(this byte value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        /// <summary>
        /// Copies <paramref name="length" /> elements starting at <paramref name="index" /> into a
        /// new array. A range past the end throws <see cref="ArgumentException" />.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
