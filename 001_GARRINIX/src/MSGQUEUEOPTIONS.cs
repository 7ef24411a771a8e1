/*
 * Sequential-layout struct for native interop. ReadAccess marshals as a four-byte Win32 BOOL, so
 * the field order and types must match the native layout.
 */
using System.Runtime.InteropServices;

namespace GARRINIX
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MSGQUEUEOPTIONS
    {
        public uint Size;
        public MSGQUEUEOPTIONSFlags Flags;
        public uint MaxMessages;
        public uint MaxMessage;
        [MarshalAs(UnmanagedType.Bool)]
        public bool ReadAccess;
    }
}
