using System;
using System.Reflection;

namespace Dapper
{
    /// <summary>
    /// Length of the random part of an id made by IdFactory; the value is the number of characters.
    /// Any other value (such as the default 0) gives no random part.
    /// </summary>
    public enum UuidType
    {
        u8 = 8,
        u12 = 12,
        u16 = 16,
        u20 = 20,
    }

    /// <summary>
    /// Names the table that holds the records of a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Marks the key column; idType and idPrefix say how IdFactory.Get&lt;T&gt; makes new keys.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(UuidType idType = 0, string idPrefix = "")
        {
            IdType = idType;
            IdPrefix = idPrefix;
        }

        public UuidType IdType { get; }

        public string IdPrefix { get; }
    }

    /// <summary>
    /// Base of the classes stored by DbContext: each public property of a plain type is a column.
    /// </summary>
    public class DataRecord
    {
        private DataRecordControl control;

        /// <summary>
        /// Where this record is stored; TableName starts as the class's [TableName].
        /// </summary>
        public DataRecordControl Control => control ??= new DataRecordControl(GetType());
    }

    /// <summary>
    /// The table a record is written to, and the key rules read from a record class.
    /// </summary>
    public class DataRecordControl
    {
        internal DataRecordControl(Type recordType)
        {
            TableName = GetTypeTableName(recordType);
        }

        public string TableName { get; set; }

        /// <summary>
        /// The [TableName] of the class, else the class name.
        /// </summary>
        internal static string GetTypeTableName(Type type)
        {
            return type.GetCustomAttribute<TableNameAttribute>(true)?.Name ?? type.Name;
        }

        /// <summary>
        /// The property marked [PrimaryKey], or null.
        /// </summary>
        internal static PropertyInfo GetTypeKey(Type type)
        {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetCustomAttribute<PrimaryKeyAttribute>(true) != null)
                    return property;
            }
            return null;
        }

        public static string GetTypeIdPrefix(Type type)
        {
            return GetTypeKey(type)?.GetCustomAttribute<PrimaryKeyAttribute>(true).IdPrefix ?? string.Empty;
        }

        public static UuidType GetTypeIdType(Type type)
        {
            return GetTypeKey(type)?.GetCustomAttribute<PrimaryKeyAttribute>(true).IdType ?? 0;
        }
    }
}
