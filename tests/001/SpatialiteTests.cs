using System.Data.SQLite;
using GARRINIX.Data;
using GARRINIX.Geometry;
using SELVEREN.Common.Data.SQLite;
using Xunit;

namespace Embedded.Tests.Garrinix;

/// <summary>
/// SpatialiteDatabase's SQL against Debian's mod_spatialite (libsqlite3-mod-spatialite). The library's own
/// SpatialiteConnectionPool is Windows only (kernel32 SetDllDirectory in its static constructor, then
/// x64\libspatialite-4.dll), so the database here hands out a pool that loads Debian's module; the rest is the
/// library's own code.
/// </summary>
public sealed class SpatialiteTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own file, which Dispose deletes afterwards.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"garrinix-{Guid.NewGuid():N}.sqlite");

    /// <summary>
    /// File.Delete does not throw when the file was never created.
    /// </summary>
    public void Dispose() => File.Delete(_file);

    [Fact]
    public void SpatialiteDatabase_CreatesAGeometryColumnAndItsSpatialIndex()
    {
        var db = new FieldDatabase(_file);
        // The metadata starts without SRIDs, so 4326 is inserted before the geometry column refers
        // to it.
        db.InitSpatialMetaData(SpatialDataInitialization.None);
        db.InsertEpsgSrid(4326);
        db.Execute("CREATE TABLE Fields (Id INTEGER PRIMARY KEY, Name TEXT)");

        db.AddGeometryColumn("Fields", "Boundary", 4326, GeometryType.Polygon2D, GeometryDimension.Xy, false);
        db.CreateSpatialIndex("Fields", "Boundary");
        // The ring closes by repeating its first point and spans x from -111.82 to -111.80, so
        // -111.81 falls inside its index box.
        db.Execute("INSERT INTO Fields (Name, Boundary) VALUES ('north', GeomFromText('POLYGON((-111.82 41.75, -111.80 41.75, -111.80 41.76, -111.82 41.75))', 4326))");

        Assert.Equal(4326, db.GetSpatialReference("Fields", "Boundary"));
        // A column with no geometry has no spatial reference.
        Assert.Null(db.GetSpatialReference("Fields", "Name"));
        Assert.Equal(1L, db.Execute("SELECT COUNT(*) FROM idx_Fields_Boundary WHERE xmin <= -111.81 AND xmax >= -111.81"));
        // The boundary column refuses a row that has no geometry.
        Assert.Throws<SQLiteException>(() => db.Execute("INSERT INTO Fields (Name) VALUES ('no boundary')"));
        // An unknown table raises the library's own exception rather than SQLite's.
        Assert.Throws<SpatialiteException>(() => db.AddGeometryColumn("NoSuchTable", "Boundary", 4326, GeometryType.Polygon2D, GeometryDimension.Xy, true));
    }

    private sealed class FieldDatabase(string fileName) : SpatialiteDatabase(fileName)
    {
        public object Execute(string sql)
        {
            using var command = GetTextCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        protected override SQLiteConnectionPool GetConnectionPool(SQLiteConnectionStringBuilder builder) => new DebianSpatialitePool(builder.ToString());
    }

    private sealed class DebianSpatialitePool(string connectionString) : SQLiteConnectionPool(connectionString)
    {
        protected override void LoadExtensions(SQLiteConnection connection)
        {
            // The pool's own extension loading runs first, then Debian's module is loaded by name.
            base.LoadExtensions(connection);
            connection.LoadExtension("mod_spatialite");
        }
    }
}
