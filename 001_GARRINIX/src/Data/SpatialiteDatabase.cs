/*
 * Exposes Spatialite SQL functions as typed methods on a SQLite database whose connections come
 * from a SpatialiteConnectionPool, which loads the Spatialite extension on each connection. Each
 * method takes a fresh text command from GetTextCommand, sets one of the private SQL constants,
 * binds parameters and runs it as a scalar or a reader. Schema-changing calls go through
 * ExecuteSpatialiteCommand, which turns a result of 0 into a SpatialiteException carrying a
 * message specific to that step. Two switch helpers turn the GeometryType and GeometryDimension
 * enums into the strings the SQL functions expect. The version getters parse returned text into
 * System.Version, and the Has probes turn their integer result into a bool.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using SELVEREN.Common;
using SELVEREN.Common.Data;
using SELVEREN.Common.Data.SQLite;
using GARRINIX.Geometry;

namespace GARRINIX.Data
{
   /// <summary>
   /// Abstract, so a derived class must supply whatever else SQLiteDatabase requires; this class
   /// adds only the Spatialite calls.
   /// </summary>
   public abstract class SpatialiteDatabase : SQLiteDatabase
   {
      #region Constructor Region

      protected SpatialiteDatabase(string fileName)
         : base(fileName)
      {
      }

      #endregion

      #region Misc Methods

      public void AddGeometryColumn(string table, string column, int srid, GeometryType geometryType, GeometryDimension geometryDimension, bool allowNull)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = AddGeometryColumnSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);
            cmd.Parameters.AddWithValue("@srid", srid);
            cmd.Parameters.AddWithValue("@type", GetGeometryTypeString(geometryType));
            cmd.Parameters.AddWithValue("@dimension", GetDimensionString(geometryDimension));
            // The sixth SQL argument is a not-null flag, so the bool is inverted: allowNull true
            // sends 0 and false sends 1.
            cmd.Parameters.AddWithValue("@allowNull", allowNull ? 0 : 1);
            // ExecuteSpatialiteCommand throws only when the scalar is exactly 0; a null result
            // passes without error.
            ExecuteSpatialiteCommand(cmd, "Creating the geometry column was not successful.");
         }
      }

      public void CreateSpatialIndex(string table, string column)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = CreateSpatialIndexSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);

            ExecuteSpatialiteCommand(cmd, "Creating the spatial index was not successful.");
         }
      }

      public void DisableSpatialIndex(string table, string column)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = DisableSpatialIndexSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);

            ExecuteSpatialiteCommand(cmd, "Disabling the spatial index was not successful.");
         }
      }

      public void DiscardGeometryColumn(string table, string column)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = DiscardGeometryColumnSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);

            ExecuteSpatialiteCommand(cmd, "Discarding the geometry column was not successful.");
         }
      }

      public Version GetGeosVersion()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = GetGeosVersionSql;
            string data = DbDataHandler.GetString(cmd.ExecuteScalar());

            // Only the text before the first '-' is parsed, so "3.4.2-CAPI-1.8.2" becomes Version
            // 3.4.2; empty or null text gives null, and a non-numeric first part makes the Version
            // constructor throw.
            return string.IsNullOrEmpty(data) ? null : new Version(data.Split('-')[0]);
         }
      }

      public Version GetLwGeomVersion()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = GetLwGeomVersionSql;
            string data = DbDataHandler.GetString(cmd.ExecuteScalar());

            // Unlike the GEOS, PROJ and Spatialite getters, empty or null text gives a 0.0 Version
            // here instead of null.
            return string.IsNullOrEmpty(data) ? new Version() : new Version(data.Split('-')[0]);
         }
      }

      public Version GetProjVersion()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = GetProjVersionSql;
            string data = DbDataHandler.GetString(cmd.ExecuteScalar());
            // data ?? string.Empty keeps Matches from receiving null; the empty check on the next
            // line then decides whether the matches are used at all.
            MatchCollection m = _versionRegex.Matches(data ?? string.Empty);

            // The second match is taken, not the first: because \d* may match nothing, a lone '.'
            // counts as a match, so in "Rel. 4.8.0, ..." match 0 is the '.' after "Rel" and match
            // 1 is "4.8.0". Fewer than two matches makes m[1] throw.
            return string.IsNullOrEmpty(data) ? null : new Version(m[1].Captures[0].Value);
         }
      }

      public int? GetSpatialReference(string tableName, string columnName)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = GetSpatialReferenceSql;

            // Both names are lowercased and compared with = in SQL, so a row is found only when
            // the stored f_table_name and f_geometry_column are lowercase.
            cmd.Parameters.AddWithValue("@table", tableName.ToLower());
            cmd.Parameters.AddWithValue("@column", columnName.ToLower());

            using ( var reader = GetReaderForSqlCommand(cmd) )
            {
               // No row for the table and column gives null; a row whose srid is NULL also gives
               // null through GetNullableInt32.
               if ( !reader.Read() )
                  return null;

               return DbDataHandler.GetNullableInt32(0, reader);
            }
         }
      }

      public Version GetSpatialiteVersion()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = GetSpatialiteVersionSql;
            string data = DbDataHandler.GetString(cmd.ExecuteScalar());

            // The text goes to Version unsplit, so any suffix that is not dotted digits makes the
            // constructor throw.
            return string.IsNullOrEmpty(data) ? null : new Version(data);
         }
      }

      public bool HasEpsg()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasEpsgSql;

            // The unboxing cast needs the scalar to be a non-null boxed long, which is how
            // System.Data.SQLite returns integer results; the other Has probes rely on the same
            // cast.
            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasFreeXL()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasFreeXLSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasGeoCallbacks()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasGeoCallbacksSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasGeos()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasGeosSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasGeosAdvanced()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasGeosAdvancedSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasGeosTrunk()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasGeosTrunkSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasIconv()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasIconvSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasLwGeom()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasLwGeomSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasMathSql()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasMathSqlSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public bool HasProj()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = HasProjSql;

            return DbDataHandler.GetBoolean((long) cmd.ExecuteScalar());
         }
      }

      public void InitSpatialMetaData(SpatialDataInitialization initialization)
      {
         using ( var cmd = GetTextCommand() )
         {
            // The All case calls InitSpatialMetaData with no argument, while 'WGS84' and 'NONE'
            // are the option strings passed for the other two cases.
            switch ( initialization )
            {
               case SpatialDataInitialization.All:
                  cmd.CommandText = "SELECT InitSpatialMetaData();";
                  break;

               case SpatialDataInitialization.Wgs84:
                  cmd.CommandText = "SELECT InitSpatialMetaData('WGS84');";
                  break;

               case SpatialDataInitialization.None:
                  cmd.CommandText = "SELECT InitSpatialMetaData('NONE');";
                  break;

               default:
                  // Any value outside the three members throws before a command is run.
                  throw new ArgumentOutOfRangeException("initialization");
            }

            ExecuteSpatialiteCommand(cmd, "Initializing the spatial meta-data was unsuccessful.");
         }
      }

      public void InsertEpsgSrid(int srid)
      {
         bool doesSridExist;

         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = DoesSridExistSql;
            cmd.Parameters.AddWithValue("@srid", srid);
            int? result = DbDataHandler.GetNullableInt32(cmd.ExecuteScalar());
            // A lifted comparison with null is false, so a null count is treated the same as zero
            // and leads to the insert.
            doesSridExist = result > 0;
         }

         // The check and the insert are separate commands, so calling this twice for the same SRID
         // inserts it only once.
         if ( !doesSridExist )
         {
            using ( var cmd = GetTextCommand() )
            {
               cmd.CommandText = InsertEpsgSridSql;

               cmd.Parameters.AddWithValue("@srid", srid);

               ExecuteSpatialiteCommand(cmd, "Inserting the SRID was not successful.");
            }
         }
      }

      public void RebuildSpatialIndex(string table, string column)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = RebuildSpatialIndexSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);

            ExecuteSpatialiteCommand(cmd, "Rebuilding the spatial index was not successful.");
         }
      }

      /// <summary>
      /// Works on every spatial index in the database rather than on one table and column.
      /// </summary>
      public void RebuildSpatialIndexes()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = RebuildAllSpatialIndexesSql;
            ExecuteSpatialiteCommand(cmd, "Rebuilding all spatial indexes was not successful.");
         }
      }

      /// <summary>
      /// Takes the same arguments as AddGeometryColumn apart from the not-null flag, using the same
      /// type and dimension strings.
      /// </summary>
      public void RecoverGeometryColumn(string table, string column, int srid, GeometryType geometryType, GeometryDimension geometryDimension)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = RecoverGeometryColumnSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);
            cmd.Parameters.AddWithValue("@srid", srid);
            cmd.Parameters.AddWithValue("@type", GetGeometryTypeString(geometryType));
            cmd.Parameters.AddWithValue("@dimension", GetDimensionString(geometryDimension));

            ExecuteSpatialiteCommand(cmd, "Recovering the geometry column was not successful.");
         }
      }

      public void RecoverSpatialIndex(string table, string column)
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = RecoverSpatialIndexSql;

            cmd.Parameters.AddWithValue("@table", table);
            cmd.Parameters.AddWithValue("@column", column);

            ExecuteSpatialiteCommand(cmd, "Recovering the spatial index was not successful.");
         }
      }

      /// <summary>
      /// Same SQL function as RebuildSpatialIndexes, but with the flag set to 0 instead of 1.
      /// </summary>
      public void RecoverSpatialIndexes()
      {
         using ( var cmd = GetTextCommand() )
         {
            cmd.CommandText = RecoverAllSpatialIndexesSql;
            ExecuteSpatialiteCommand(cmd, "Recovering all spatial indexes was not successful.");
         }
      }

      #endregion

      #region Private constants

      /// <summary>
      /// COUNT(*) always returns one row, so ExecuteScalar yields a count and never an empty
      /// result.
      /// </summary>
      private const string DoesSridExistSql = "SELECT COUNT(*) FROM spatial_ref_sys WHERE srid=@srid;";
      private const string AddGeometryColumnSql = "SELECT AddGeometryColumn(@table, @column, @srid, @type, @dimension, @allowNull);";
      private const string CreateSpatialIndexSql = "SELECT CreateSpatialIndex(@table, @column);";
      private const string DisableSpatialIndexSql = "SELECT DisableSpatialIndex(@table, @column);";
      private const string DiscardGeometryColumnSql = "SELECT DiscardGeometryColumn(@table, @column);";
      private const string GetGeosVersionSql = "SELECT geos_version();";
      private const string GetLwGeomVersionSql = "SELECT lwgeom_version();";
      private const string GetProjVersionSql = "SELECT proj4_version();";
      private const string GetSpatialReferenceSql = "SELECT srid FROM geometry_columns WHERE f_table_name = @table AND f_geometry_column = @column";
      private const string InsertEpsgSridSql = "SELECT InsertEpsgSrid(@srid);";
      private const string GetSpatialiteVersionSql = "SELECT spatialite_version();";
      private const string HasEpsgSql = "SELECT HasEpsg();";
      private const string HasFreeXLSql = "SELECT HasFreeXL();";
      private const string HasGeoCallbacksSql = "SELECT HasGeoCallbacks();";
      private const string HasGeosAdvancedSql = "SELECT HasGeosAdvanced();";
      private const string HasGeosSql = "SELECT HasGeos();";
      private const string HasGeosTrunkSql = "SELECT HasGeosTrunk();";
      private const string HasIconvSql = "SELECT HasIconv();";
      private const string HasLwGeomSql = "SELECT HasLwGeom();";
      private const string HasMathSqlSql = "SELECT HasMathSQL();";
      private const string HasProjSql = "SELECT HasProj();";
      /// <summary>
      /// The rebuild and recover commands share RecoverSpatialIndex and differ only in the trailing
      /// flag: 1 has Spatialite rebuild unconditionally, 0 lets it check the index first and
      /// rebuild only if needed.
      /// </summary>
      private const string RebuildAllSpatialIndexesSql = "SELECT RecoverSpatialIndex(1);";
      private const string RebuildSpatialIndexSql = "SELECT RecoverSpatialIndex(@table, @column, 1);";
      private const string RecoverAllSpatialIndexesSql = "SELECT RecoverSpatialIndex(0);";
      private const string RecoverGeometryColumnSql = "SELECT RecoverGeometryColumn(@table, @column, @srid, @type, @dimension);";
      private const string RecoverSpatialIndexSql = "SELECT RecoverSpatialIndex(@table, @column, 0);";
      #endregion

      #region Readonly fields

      /// <summary>
      /// An instance field, so each database object builds its own compiled regex; only the
      /// whole-match text is read, not the named groups.
      /// </summary>
      private readonly Regex _versionRegex = new Regex(@"(?<Major>\d*)\.(?<Minor>\d*)(\.(?<Build>\d*)(\.(?<Revision>\d*))?)?", RegexOptions.Compiled);

      #endregion

      #region Misc Methods

      /// <summary>
      /// Static, unlike GetGeometryTypeString; a value matching none of the four cases falls out of
      /// the switch to the throw below.
      /// </summary>
      protected static string GetDimensionString(GeometryDimension geometryDimension)
      {
         switch ( geometryDimension )
         {
            case GeometryDimension.Xy:
               return "XY";

            case GeometryDimension.Xyz:
               return "XYZ";

            case GeometryDimension.Xym:
               return "XYM";

            case GeometryDimension.Xyzm:
               return "XYZM";
         }

         throw new ArgumentOutOfRangeException("geometryDimension");
      }

      /// <summary>
      /// Makes the base class build its pool as a SpatialiteConnectionPool, so each opened
      /// connection loads the Spatialite DLL through its LoadExtensions override.
      /// </summary>
      protected override SQLiteConnectionPool GetConnectionPool(System.Data.SQLite.SQLiteConnectionStringBuilder builder)
      {
         return new SpatialiteConnectionPool(builder.ToString());
      }

      protected void ExecuteSpatialiteCommand(System.Data.SQLite.SQLiteCommand command, string failureMessage)
      {
         // Spatialite management functions report failure as 0, so only that value throws; any
         // other number, or null, is taken as success.
         int? result = DbDataHandler.GetNullableInt32(command.ExecuteScalar());

         if ( result == 0 )
            throw new SpatialiteException(failureMessage);
      }

      /// <summary>
      /// Only the six point, line and polygon members are mapped, with the Z suffix for the 3D
      /// ones; any other value throws ArgumentOutOfRangeException.
      /// </summary>
      protected string GetGeometryTypeString(GeometryType geometryType)
      {
         switch ( geometryType )
         {
            case GeometryType.Point2D:
               return "POINT";

            case GeometryType.Point3D:
               return "POINTZ";

            case GeometryType.Line2D:
               return "LINESTRING";

            case GeometryType.Line3D:
               return "LINESTRINGZ";

            case GeometryType.Polygon2D:
               return "POLYGON";

            case GeometryType.Polygon3D:
               return "POLYGONZ";

            default:
               throw new ArgumentOutOfRangeException("geometryType");
         }
      }

      #endregion

   }

   /// <summary>
   /// Chooses the argument that InitSpatialMetaData passes to the SQL function of the same name.
   /// </summary>
   public enum SpatialDataInitialization
   {
      All,
      Wgs84,
      None
   }
}
