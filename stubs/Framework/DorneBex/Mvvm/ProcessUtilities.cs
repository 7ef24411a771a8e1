// Stand-in for the maker's process helper (DorneBex.Mvvm.ProcessUtilities): opens a file or address with the
// program the system associates with it.
using System.Diagnostics;

namespace DorneBex.Mvvm
{
    public static class ProcessUtilities
    {
        /// <summary>Opens the file (or address) with its default program; errors of the start reach the caller.</summary>
        public static Process? Execute(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
