using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.Common.FsXData;

namespace SoldaTor.CAD.Common.FsTag
{
    /// <summary>
    /// One tag of an entity: its kind and value, kept in the entity's XData (see FsXDataExtensions).
    /// </summary>
    public sealed class EntityTag
    {
        public EntityTag(FsXDataTagType type, string value)
        {
            Type = type;
            Value = value;
        }

        public FsXDataTagType Type { get; }
        public string Value { get; }

        public override string ToString() => Type + ": " + Value;
    }

    public static class EntityTagExtensions
    {
        /// <summary>The tags of an AEC entity; null when it carries none.</summary>
        public static IReadOnlyList<EntityTag> GetTag(this INode node) => node is Entity entity ? ReadTags(entity) : null;

        static IReadOnlyList<EntityTag> ReadTags(Entity entity)
        {
            var tags = entity.ReadXData().Select(pair => new EntityTag(pair.Key, pair.Value)).ToList();
            return tags.Count == 0 ? null : tags;
        }
    }
}

namespace SoldaTor.CAD.Common
{
    /// <summary>Kinds of value the plug-in tags entities with.</summary>
    public enum FsXDataTagType
    {
        AxisNumber,
        EntityTag
    }
}

namespace SoldaTor.CAD.Common
{
    /// <summary>
    /// The plug-in's XData: under the application "FsXData", pairs of (tag kind, value) as two strings.
    /// </summary>
    public static class FsXDataExtensions
    {
        public const string AppName = "FsXData";

        /// <summary>
        /// Sets the entity's value of <paramref name="type"/>, replacing an earlier one; the entity is
        /// open for write in <paramref name="trans"/>.
        /// </summary>
        public static void AppendXData(this Entity entity, string value, FsXDataTagType type, Transaction trans)
        {
            EnsureRegApp(entity.Database, trans);
            var pairs = FsXData.FsXDataReader.ReadXData(entity).Where(p => p.Key != type).ToList();
            pairs.Add(new KeyValuePair<FsXDataTagType, string>(type, value ?? string.Empty));
            var buffer = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName));
            foreach (var pair in pairs)
            {
                buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, pair.Key.ToString()));
                buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, pair.Value));
            }
            entity.XData = buffer;
        }

        static void EnsureRegApp(Database db, Transaction trans)
        {
            var table = (RegAppTable)trans.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(AppName))
                return;
            table.UpgradeOpen();
            var record = new RegAppTableRecord { Name = AppName };
            table.Add(record);
            trans.AddNewlyCreatedDBObject(record, true);
        }
    }
}

namespace SoldaTor.CAD.Common.FsXData
{
    public static class FsXDataReader
    {
        /// <summary>The (tag kind, value) pairs the entity carries under "FsXData", in order.</summary>
        public static List<KeyValuePair<FsXDataTagType, string>> ReadXData(this Entity entity)
        {
            var pairs = new List<KeyValuePair<FsXDataTagType, string>>();
            using var buffer = entity.XData;
            if (buffer == null)
                return pairs;
            // Only the group of this application: from its 1001 name to the next application's.
            var strings = buffer.AsArray()
                .SkipWhile(v => !(v.TypeCode == (short)DxfCode.ExtendedDataRegAppName && FsXDataExtensions.AppName.Equals(v.Value as string, StringComparison.OrdinalIgnoreCase)))
                .Skip(1)
                .TakeWhile(v => v.TypeCode != (short)DxfCode.ExtendedDataRegAppName)
                .Select(v => v.Value?.ToString())
                .ToList();
            for (int i = 0; i + 1 < strings.Count; i += 2)
            {
                if (Enum.TryParse(strings[i], out FsXDataTagType type))
                    pairs.Add(new KeyValuePair<FsXDataTagType, string>(type, strings[i + 1]));
            }
            return pairs;
        }
    }
}
