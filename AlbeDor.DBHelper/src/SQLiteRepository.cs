using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace AlbeDor.DBHelper
{
    /// <summary>
    /// The rows of one table, each held as a T: the columns are T's public read/write properties
    /// under their own names. Every value goes to SQL as a parameter.
    /// </summary>
    public class SQLiteRepository<T> : IDisposable where T : new()
    {
        private readonly SQLiteHelper helper;
        private readonly string tableName;
        private readonly List<PropertyInfo> columns;

        public SQLiteRepository(SQLiteHelper helper, string tableName)
        {
            this.helper = helper;
            this.tableName = tableName;
            columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToList();
        }

        public void CreateTable()
        {
            string sql = "CREATE TABLE IF NOT EXISTS " + SQLiteHelper.QuoteName(tableName) + " ("
                + string.Join(", ", columns.Select(c => SQLiteHelper.QuoteName(c.Name) + " " + ColumnType(c.PropertyType))) + ")";
            helper.ExecuteNonQuery(sql, null);
        }

        public List<T> GetAll()
        {
            var rows = new List<T>();
            using (var command = helper.CreateCommand("SELECT * FROM " + SQLiteHelper.QuoteName(tableName), null))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var column = columns.FirstOrDefault(c => c.Name == reader.GetName(i));
                        if (column != null && !reader.IsDBNull(i))
                            column.SetValue(row, FromDb(reader.GetValue(i), column.PropertyType));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public bool Insert(T entity)
        {
            return helper.ExecuteNonQuery(InsertSql(), Values(entity, "@")) > 0;
        }

        /// <summary>
        /// Inserts all rows in one transaction; returns how many were written.
        /// </summary>
        public int BatchInsert(List<T> entities)
        {
            int written = 0;
            string sql = InsertSql();
            using (var transaction = helper.BeginTransaction())
            {
                foreach (var entity in entities)
                {
                    using (var command = helper.CreateCommand(sql, Values(entity, "@")))
                    {
                        command.Transaction = transaction;
                        written += command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            return written;
        }

        /// <summary>
        /// Writes every column of entity to the rows matching whereClause, whose values come in
        /// whereParameters; returns how many rows changed.
        /// </summary>
        public int Update(T entity, string whereClause, Dictionary<string, object> whereParameters)
        {
            const string prefix = "@set_";
            var parameters = Values(entity, prefix);
            foreach (var p in whereParameters)
                parameters[p.Key] = p.Value;
            string sql = "UPDATE " + SQLiteHelper.QuoteName(tableName) + " SET "
                + string.Join(", ", columns.Select(c => SQLiteHelper.QuoteName(c.Name) + " = " + prefix + c.Name))
                + " WHERE " + whereClause;
            return helper.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// The repository holds no connection of its own (the SQLiteHelper does).
        /// </summary>
        public void Dispose()
        {
        }

        private string InsertSql()
        {
            return "INSERT INTO " + SQLiteHelper.QuoteName(tableName) + " ("
                + string.Join(", ", columns.Select(c => SQLiteHelper.QuoteName(c.Name))) + ") VALUES ("
                + string.Join(", ", columns.Select(c => "@" + c.Name)) + ")";
        }

        private Dictionary<string, object> Values(T entity, string prefix)
        {
            var values = new Dictionary<string, object>();
            foreach (var c in columns)
                values[prefix + c.Name] = ToDb(c.GetValue(entity));
            return values;
        }

        private static string ColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum || type == typeof(bool) || type == typeof(byte) || type == typeof(short)
                || type == typeof(int) || type == typeof(long))
                return "INTEGER";
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                return "REAL";
            return "TEXT";
        }

        private static object ToDb(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DateTime time: return time.ToString("o", CultureInfo.InvariantCulture);
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        private static object FromDb(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(DateTime))
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
