using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AlbeDor.WebCore;
using Microsoft.Data.Sqlite;

namespace Dapper
{
    /// <summary>
    /// A connection to one of the signed-in user's local SQLite databases: DbContext(name) opens
    /// "name.db" in Acs.User.DbPath. A record class's table is created from its properties the first
    /// time it is used. Every value goes to SQL as a parameter.
    /// </summary>
    public class DbContext : IDisposable
    {
        private readonly SqliteConnection connection;

        public DbContext(string name)
        {
            if (Acs.User == null)
                throw new InvalidOperationException("The local database '" + name + "' lives in the signed-in user's folder, and no user is signed in.");
            Directory.CreateDirectory(Acs.User.DbPath);
            string databaseFile = Path.Combine(Acs.User.DbPath, name + ".db");
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString());
            connection.Open();
        }

        /// <summary>
        /// The first row that the given query returns, or null.
        /// </summary>
        public T SelectRecord<T>(string sql, object param)
        {
            EnsureTable(typeof(T), DataRecordControl.GetTypeTableName(typeof(T)));
            return connection.QueryFirstOrDefault<T>(sql, param);
        }

        /// <summary>
        /// The first row of T's table whose columns equal every property of keyObj, or null.
        /// </summary>
        public T SelectRecord<T>(object keyObj)
        {
            string table = DataRecordControl.GetTypeTableName(typeof(T));
            EnsureTable(typeof(T), table);
            var names = keyObj.GetType().GetProperties().Select(p => p.Name).ToList();
            string sql = "select * from " + Quote(table);
            if (names.Count > 0)
                sql += " where " + string.Join(" and ", names.Select(n => Quote(n) + "=@" + n));
            return connection.QueryFirstOrDefault<T>(sql, keyObj);
        }

        /// <summary>
        /// Adds the record's row. With checkAffected, a row that was not written throws.
        /// </summary>
        public void Insert<T>(T record, bool checkAffected)
        {
            string table = TableOf(record);
            EnsureTable(typeof(T), table);
            var columns = Columns(typeof(T));
            string sql = "insert into " + Quote(table) + " (" + string.Join(", ", columns.Select(c => Quote(c.Name))) + ") values ("
                + string.Join(", ", columns.Select(c => "@" + c.Name)) + ")";
            Execute(sql, Parameters(record, columns), checkAffected);
        }

        /// <summary>
        /// Writes the given columns (all but the key when null) to the row with the record's key.
        /// With checkAffected, a missing row throws.
        /// </summary>
        public void Update<T>(T record, string[] columns, bool checkAffected)
        {
            string table = TableOf(record);
            EnsureTable(typeof(T), table);
            var key = KeyOf(typeof(T));
            var all = Columns(typeof(T));
            var sets = all.Where(c => c.Name != key.Name && (columns == null || columns.Contains(c.Name))).ToList();
            string sql = "update " + Quote(table) + " set " + string.Join(", ", sets.Select(c => Quote(c.Name) + "=@" + c.Name))
                + " where " + Quote(key.Name) + "=@" + key.Name;
            Execute(sql, Parameters(record, all), checkAffected);
        }

        /// <summary>
        /// Removes the row with the record's key. With checkAffected, a missing row throws.
        /// </summary>
        public void Delete<T>(T record, bool checkAffected)
        {
            string table = TableOf(record);
            EnsureTable(typeof(T), table);
            var key = KeyOf(typeof(T));
            string sql = "delete from " + Quote(table) + " where " + Quote(key.Name) + "=@" + key.Name;
            Execute(sql, Parameters(record, new List<PropertyInfo> { key }), checkAffected);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private void Execute(string sql, DynamicParameters parameters, bool checkAffected)
        {
            int affected = connection.Execute(sql, parameters);
            if (checkAffected && affected == 0)
                throw new InvalidOperationException("No row was written: " + sql);
        }

        private static string TableOf(object record)
        {
            return record is DataRecord dataRecord ? dataRecord.Control.TableName : DataRecordControl.GetTypeTableName(record.GetType());
        }

        private static PropertyInfo KeyOf(Type type)
        {
            return DataRecordControl.GetTypeKey(type) ?? throw new InvalidOperationException(type.Name + " has no [PrimaryKey] property.");
        }

        private static DynamicParameters Parameters(object record, IEnumerable<PropertyInfo> columns)
        {
            var parameters = new DynamicParameters();
            foreach (var column in columns)
                parameters.Add(column.Name, column.GetValue(record));
            return parameters;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The stored properties: public, readable and writable, of a plain value type or string,
        /// and not declared by DataRecord.
        /// </summary>
        private static List<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.DeclaringType != typeof(DataRecord) && SqlType(p.PropertyType) != null)
                .ToList();
        }

        private static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(DateTime) || type == typeof(Guid))
                return "TEXT";
            if (type == typeof(byte[]))
                return "BLOB";
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return "REAL";
            if (type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                return "INTEGER";
            return null;
        }

        private void EnsureTable(Type type, string table)
        {
            var key = DataRecordControl.GetTypeKey(type);
            var definitions = Columns(type).Select(c => Quote(c.Name) + " " + SqlType(c.PropertyType)
                + (key != null && c.Name == key.Name ? " PRIMARY KEY" : "")).ToList();
            if (definitions.Count > 0)
                connection.Execute("create table if not exists " + Quote(table) + " (" + string.Join(", ", definitions) + ")");
        }
    }
}
