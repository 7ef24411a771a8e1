// Stand-in for the maker's settings helpers (DorneBex.Settings): secure strings to and from plain text.
using System.Runtime.InteropServices;
using System.Security;

namespace DorneBex.Settings
{
    public static class SecureStringExtensions
    {
        public static string ToInsecureString(this SecureString? value)
        {
            if (value is null || value.Length == 0)
                return string.Empty;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer) ?? string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        public static SecureString ToSecureString(this string? value)
        {
            var secure = new SecureString();
            foreach (var c in value ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
