// Stand-in for the maker's base library (SELVEREN.Common, also named JS.Common and DorneBex.Core): the general
// types its users call.
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SELVEREN.Common
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T newValue, T oldValue)
        {
            NewValue = newValue;
            OldValue = oldValue;
        }

        public T NewValue { get; }

        public T OldValue { get; }
    }

    /// <summary>Hands out the application's services; a new instance each call for a transient type.</summary>
    public interface IAppServiceProvider
    {
        object Get(Type type);
    }

    public enum Endianness
    {
        LittleEndian,
        BigEndian
    }

    public static class EndianAwareBitConverter
    {
        public static byte[] GetBytes(short value, Endianness endianness = Endianness.LittleEndian) => Order(BitConverter.GetBytes(value), endianness);
        public static byte[] GetBytes(ushort value, Endianness endianness = Endianness.LittleEndian) => Order(BitConverter.GetBytes(value), endianness);
        public static byte[] GetBytes(int value, Endianness endianness = Endianness.LittleEndian) => Order(BitConverter.GetBytes(value), endianness);
        public static byte[] GetBytes(uint value, Endianness endianness = Endianness.LittleEndian) => Order(BitConverter.GetBytes(value), endianness);
        public static byte[] GetBytes(float value, Endianness endianness = Endianness.LittleEndian) => Order(BitConverter.GetBytes(value), endianness);
        public static float ToSingle(byte[] data, int offset, Endianness endianness) => BitConverter.ToSingle(Read(data, offset, 4, endianness), 0);

        public static short ToInt16(byte[] data, int offset, Endianness endianness) => BitConverter.ToInt16(Read(data, offset, 2, endianness), 0);
        public static ushort ToUInt16(byte[] data, int offset, Endianness endianness) => BitConverter.ToUInt16(Read(data, offset, 2, endianness), 0);
        public static int ToInt32(byte[] data, int offset, Endianness endianness) => BitConverter.ToInt32(Read(data, offset, 4, endianness), 0);
        public static uint ToUInt32(byte[] data, int offset, Endianness endianness) => BitConverter.ToUInt32(Read(data, offset, 4, endianness), 0);

        private static bool NeedsSwap(Endianness endianness) => BitConverter.IsLittleEndian != (endianness == Endianness.LittleEndian);

        private static byte[] Order(byte[] bytes, Endianness endianness)
        {
            if (NeedsSwap(endianness))
                Array.Reverse(bytes);
            return bytes;
        }

        private static byte[] Read(byte[] data, int offset, int length, Endianness endianness)
        {
            var bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            return Order(bytes, endianness);
        }
    }

    public static class AssemblyExtensions
    {
        /// <summary>The folder the assembly runs from.</summary>
        public static string RunningDirectory(this Assembly assembly) => Path.GetDirectoryName(assembly.Location) ?? AppContext.BaseDirectory;

        /// <summary>The assembly's informational version (its version when it has none).</summary>
        public static string? GetInformationalVersion(this Assembly assembly) =>
            // Read from the file: asking the assembly for one attribute resolves all of them (a WPF part's ThemeInfo
            // would load PresentationFramework).
            (string.IsNullOrEmpty(assembly.Location) ? null : System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion)
            ?? assembly.GetName().Version?.ToString();

        /// <summary>The assembly's version as major.minor.patch.</summary>
        public static string GetMajorMinorPatchVersion(this Assembly assembly) => assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public static class NativeMethods
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string path);
    }
}
