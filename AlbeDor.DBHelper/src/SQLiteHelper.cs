using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace AlbeDor.DBHelper
{
    /// <summary>
    /// One open connection to a local SQLite database file; the file (and its folder) is created
    /// when missing. Disposing closes the connection.
    /// </summary>
    public class SQLiteHelper : IDisposable
    {
        private readonly SqliteConnection connection;

        public SQLiteHelper(string dbPath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(dbPath));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // No pooling, so that Dispose lets go of the file.
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
            connection.Open();
        }

        public bool TableExists(string tableName)
        {
            var count = ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name",
                new Dictionary<string, object> { { "@name", tableName } });
            return Convert.ToInt64(count) > 0;
        }

        public void DropTable(string tableName)
        {
            ExecuteNonQuery("DROP TABLE IF EXISTS " + QuoteName(tableName), null);
        }

        internal SqliteCommand CreateCommand(string sql, IDictionary<string, object> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
            {
                foreach (var p in parameters)
                    command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            }
            return command;
        }

        internal int ExecuteNonQuery(string sql, IDictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return command.ExecuteNonQuery();
        }

        internal object ExecuteScalar(string sql, IDictionary<string, object> parameters)
        {
            using (var command = CreateCommand(sql, parameters))
                return command.ExecuteScalar();
        }

        internal SqliteTransaction BeginTransaction() => connection.BeginTransaction();

        /// <summary>
        /// A table or column name as an SQL identifier (names can't be parameters).
        /// </summary>
        internal static string QuoteName(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
