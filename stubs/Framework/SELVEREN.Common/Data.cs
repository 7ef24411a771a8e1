// Stand-in for the maker's data library (SELVEREN.Common.Data, .Data.SQLite): reading nullable column values and
// a SQLite database base class over the System.Data.SQLite package, one connection pool per database.
using System.Data;
using System.Data.SQLite;

namespace SELVEREN.Common.Data
{
    public static class DbDataHandler
    {
        public static string GetString(object value) => value == null || value is DBNull ? null : Convert.ToString(value);

        public static int? GetNullableInt32(object value) => value == null || value is DBNull ? null : Convert.ToInt32(value);

        public static int? GetNullableInt32(int ordinal, IDataRecord reader) => reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));

        public static bool GetBoolean(long value) => value != 0;
    }
}

namespace SELVEREN.Common.Data.SQLite
{
    /// <summary>Opens connections for one connection string and lets a subclass load extensions into each.</summary>
    public class SQLiteConnectionPool
    {
        public SQLiteConnectionPool(string connectionString) => ConnectionString = connectionString;

        public string ConnectionString { get; }

        public SQLiteConnection Open()
        {
            var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            LoadExtensions(connection);
            return connection;
        }

        protected virtual void LoadExtensions(SQLiteConnection connection)
        {
            connection.EnableExtensions(true);
        }
    }

    public abstract class SQLiteDatabase
    {
        private SQLiteConnection _connection;

        protected SQLiteDatabase(string fileName) => FileName = fileName;

        public string FileName { get; }

        protected virtual SQLiteConnectionPool GetConnectionPool(SQLiteConnectionStringBuilder builder) => new SQLiteConnectionPool(builder.ConnectionString);

        /// <summary>A text command on the database's connection, opened through its pool on first use.</summary>
        protected SQLiteCommand GetTextCommand()
        {
            _connection ??= GetConnectionPool(new SQLiteConnectionStringBuilder { DataSource = FileName }).Open();
            var command = _connection.CreateCommand();
            command.CommandType = CommandType.Text;
            return command;
        }

        protected SQLiteDataReader GetReaderForSqlCommand(SQLiteCommand command) => command.ExecuteReader();
    }
}
