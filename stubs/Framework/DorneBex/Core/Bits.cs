// Stands in for the maker library's bit helpers on bytes (DorneBex.Core: SetBit, GetBit, IsBitSet).
namespace DorneBex.Core
{
    public static class ByteBitExtensions
    {
        /// <summary>The byte with bit <paramref name="bit"/> (0 = least significant) set or cleared.</summary>
        public static byte SetBit(this byte value, int bit, bool set) =>
            set ? (byte)(value | (1 << bit)) : (byte)(value & ~(1 << bit));

        /// <summary>Bit <paramref name="bit"/> as 0 or 1.</summary>
        public static int GetBit(this byte value, int bit) => (value >> bit) & 1;

        public static bool IsBitSet(this byte value, int bit) => GetBit(value, bit) == 1;
    }
}
