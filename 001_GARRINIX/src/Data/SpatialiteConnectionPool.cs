using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using SELVEREN.Common;
using SELVEREN.Common.Data.SQLite;

namespace GARRINIX.Data
{
   /// <summary>
   /// Provides access to a SQLite database with Spatialite support.
   /// </summary>
   public class SpatialiteConnectionPool : SQLiteConnectionPool
   {
      #region Constructor Region

      /// <summary>
      /// Runs once per process, before any pool opens a connection, so the native folder matching
      /// the process bitness is fixed up front.
      /// </summary>
      static SpatialiteConnectionPool()
      {
         var currentFolder = Assembly.GetExecutingAssembly().RunningDirectory();

         // A 64-bit process cannot load a 32-bit native DLL and the reverse, so the subfolder
         // follows the running process.
         string folderPath = Environment.Is64BitProcess ? Path.Combine(currentFolder, X64Path) : Path.Combine(currentFolder, X86Path);

         DllPath = Path.Combine(folderPath, DllName);

         // Adds the folder to the native DLL search path so libraries that libspatialite itself
         // depends on resolve from the same folder.
         NativeMethods.SetDllDirectory(folderPath);
      }

      public SpatialiteConnectionPool(string connectionString)
         : base(connectionString)
      {
      }

      #endregion

      #region Misc Methods

      /// <summary>
      /// Called when the underlying connection has been opened.
      /// Override this method to load extensions that are required for the derived class.
      /// </summary>
      /// <param name="connection">The connection instance.</param>
      protected override void LoadExtensions(SQLiteConnection connection)
      {
         // Base extensions load first; the Spatialite library is added on top of them.
         base.LoadExtensions(connection);

         // This will load the specified version of the libspatialite DLL
         connection.LoadExtension(DllPath);
      }

      #endregion

      #region Private constants

      private const string DllName = "libspatialite-4.dll";
      private const string MobileDllName = "WMspatialite-2.3.0.dll";
      private const string X86Path = "x86";
      private const string X64Path = "x64";

      #endregion

      #region Readonly fields

      private static readonly string DllPath;

      #endregion
   }
}
