/*
 * Four-byte header with explicit layout: ID fills bytes 0 and 1, DataLength bytes 2 and 3.
 */
using System.Runtime.InteropServices;

namespace GARRINIX.Devices.Hemisphere
{
    [StructLayout(LayoutKind.Explicit)]
    public struct BinaryMessageHeader
    {
        [FieldOffset(0)]
        public ushort ID;

        [FieldOffset(2)] 
        public ushort DataLength;
    }
}
