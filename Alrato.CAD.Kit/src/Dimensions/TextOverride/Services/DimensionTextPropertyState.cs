/*
 * Builds a value snapshot of a dimension: its entity and presentation properties, every "Dim"
 * style variable from both its effective and its named style, its text style and font, its xdata,
 * its persistent reactors and its extension dictionary tree. The snapshot is a flat list of
 * key/value pairs. Read must run inside an open transaction, because it opens the style, the text
 * style and the dictionary objects through that transaction. Each value goes through Freeze, which
 * turns colors and byte arrays into records that compare by value and throws on types or doubles
 * it can't compare. Two snapshots are equal when their sorted pairs match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Alrato.CAD.Kit.Dimensions.TextOverride.Services;

internal sealed class DimensionTextPropertyState : IEquatable<DimensionTextPropertyState>
{
    private const int HashSeed = 17;
    private const int HashMultiplier = 31;

    private readonly KeyValuePair<string, object>[] _values;

    /// <summary>
    /// Sorting by ordinal key makes equality independent of the order Read adds pairs in. Duplicate
    /// keys are not merged; OrderBy is stable, so they keep their insertion order.
    /// </summary>
    private DimensionTextPropertyState(IEnumerable<KeyValuePair<string, object>> values)
        => _values = [.. values.OrderBy(pair => pair.Key, StringComparer.Ordinal)];

    internal static DimensionTextPropertyState Read(
        Dimension dimension,
        Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var values = new List<KeyValuePair<string, object>>();
        // Each value is frozen as it is recorded, so an unsupported value makes Read itself throw.
        void Add(string key, object value)
            => values.Add(new KeyValuePair<string, object>(key, Freeze(value)));
        void AddNamed(string prefix, object source, params string[] names)
        {
            foreach (var name in names)
            {
                // The lookup is on the object's runtime type, so a name declared on a derived
                // class resolves only when the instance has a public property by that name.
                // Otherwise the whole read fails with NotSupportedException.
                var property = source.GetType().GetProperty(name,
                                   System.Reflection.BindingFlags.Instance
                                       | System.Reflection.BindingFlags.Public)
                    ?? throw new System.NotSupportedException(
                        "当前 SDK 未公开属性 " + name + "，不能完整核对该对象。");
                Add(prefix + name, ReadProperty(source, property));
            }
        }

        AddNamed("entity.", dimension,
            nameof(Dimension.Color), nameof(Dimension.LinetypeId),
            nameof(Dimension.LinetypeScale), nameof(Dimension.LineWeight),
            nameof(Dimension.Transparency), nameof(Dimension.Visible),
            nameof(Dimension.MaterialId), nameof(Dimension.PlotStyleNameId));
        AddNamed("presentation.", dimension,
            nameof(RotatedDimension.Oblique), nameof(Dimension.Elevation),
            nameof(Dimension.TextAttachment), nameof(Dimension.TextLineSpacingStyle),
            nameof(Dimension.TextLineSpacingFactor),
            nameof(Dimension.HorizontalRotation));
        // Unlike AddNamed, this property is optional: it is recorded only when the runtime type
        // exposes it, and is silently skipped otherwise.
        if (dimension.GetType().GetProperty("TextDefinedSize")
            is { } textDefinedSize)
            Add("presentation.TextDefinedSize", ReadProperty(dimension, textDefinedSize));
        // Every public, readable, non-indexed property whose name starts with "Dim" counts as a
        // style variable. The same list is read from both style objects.
        var variableProperties = typeof(DimStyleTableRecord)
            .GetProperties(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public)
            .Where(property => property.Name.StartsWith("Dim", System.StringComparison.Ordinal)
                && property.CanRead
                && property.GetIndexParameters().Length == 0)
            .ToArray();
        if (variableProperties.Length == 0)
            throw new System.NotSupportedException("SDK 未公开标注样式变量。");
        DimStyleTableRecord namedStyle;
        // The object returned here is disposed when the block ends, so every read of it, including
        // Dimtxsty below, stays inside the block.
        using (var effectiveStyle = dimension.GetDimstyleData())
        {
            namedStyle = (DimStyleTableRecord)transaction.GetObject(
                dimension.DimensionStyle, OpenMode.ForRead);
            foreach (var property in variableProperties)
            {
                // Recording both sets lets a change to either the per-dimension values or the
                // style table record show up as inequality.
                Add("effective." + property.Name, ReadProperty(effectiveStyle, property));
                Add("named." + property.Name, ReadProperty(namedStyle, property));
            }
            var textStyle = (TextStyleTableRecord)transaction.GetObject(
                effectiveStyle.Dimtxsty, OpenMode.ForRead);
            AddNamed("textStyle.", textStyle,
                nameof(TextStyleTableRecord.FileName),
                nameof(TextStyleTableRecord.BigFontFileName),
                nameof(TextStyleTableRecord.TextSize),
                nameof(TextStyleTableRecord.XScale),
                nameof(TextStyleTableRecord.ObliquingAngle),
                nameof(TextStyleTableRecord.IsVertical),
                nameof(TextStyleTableRecord.IsShapeFile),
                nameof(TextStyleTableRecord.FlagBits));
            // The font is split into plain fields, so the descriptor itself never reaches Freeze.
            FontDescriptor font = textStyle.Font;
            Add("font.typeface", font.TypeFace);
            Add("font.bold", font.Bold);
            Add("font.italic", font.Italic);
            Add("font.charset", font.CharacterSet);
            Add("font.pitch", font.PitchAndFamily);

            // A missing buffer and an empty buffer both record count 0 with no entries, so the two
            // cases compare equal.
            using var xData = dimension.XData;
            if (xData is not null)
            {
                var typed = xData.AsArray();
                Add("xdata.count", typed.Length);
                for (var i = 0; i < typed.Length; i++)
                {
                    // Each item becomes a type key and a value key. For example, two items give
                    // xdata.count=2, then xdata.type.0, xdata.value.0, xdata.type.1 and
                    // xdata.value.1.
                    Add("xdata.type." + i, typed[i].TypeCode);
                    Add("xdata.value." + i, typed[i].Value);
                }
            }
            else
            {
                Add("xdata.count", 0);
            }

            using var reactors = dimension.GetPersistentReactorIds();
            // Sorting by handle value makes the result independent of the order the collection
            // returns ids in.
            var reactorIds = reactors.Cast<ObjectId>().OrderBy(id => id.Handle.Value).ToArray();
            Add("reactors.count", reactorIds.Length);
            for (var i = 0; i < reactorIds.Length; i++)
                Add("reactor." + i, reactorIds[i]);
            // The dictionary id itself is recorded even when it is null; its contents are walked
            // below.
            Add("extension", dimension.ExtensionDictionary);
            // Shared across the recursion, so a dictionary reached more than once is walked only
            // the first time, and cycles end.
            var visited = new HashSet<ObjectId>();
            void AddDictionary(ObjectId id, string prefix)
            {
                if (id.IsNull || !visited.Add(id)) return;
                var dictionary = (DBDictionary)transaction.GetObject(id, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    var obj = transaction.GetObject(entry.Value, OpenMode.ForRead);
                    // The length prefix keeps keys unambiguous when names contain dots. A root
                    // entry named "a.b" yields "dictionary.3:a.b.", while an entry "b" nested
                    // under "a" yields "dictionary.1:a.1:b.".
                    var entryPrefix = prefix + entry.Key.Length + ":" + entry.Key + ".";
                    Add(entryPrefix + "id", entry.Value);
                    Add(entryPrefix + "class", obj.GetRXClass().Name);
                    // Nested dictionaries recurse with the entry's prefix, so their keys sit under
                    // the parent's path.
                    if (obj is DBDictionary) AddDictionary(entry.Value, entryPrefix);
                    if (obj is Xrecord record)
                    {
                        using var data = record.Data;
                        // An Xrecord without data records count 0 and no items.
                        var typed = data?.AsArray()
                            ?? System.Array.Empty<TypedValue>();
                        Add(entryPrefix + "count", typed.Length);
                        for (var i = 0; i < typed.Length; i++)
                        {
                            Add(entryPrefix + "type." + i, typed[i].TypeCode);
                            Add(entryPrefix + "value." + i, typed[i].Value);
                        }
                    }
                }
            }
            AddDictionary(dimension.ExtensionDictionary, "dictionary.");
            return new DimensionTextPropertyState(values);
        }
    }

    public bool Equals(DimensionTextPropertyState? other)
        => other is not null && _values.SequenceEqual(other._values);

    public override bool Equals(object? obj) => obj is DimensionTextPropertyState other && Equals(other);

    public override int GetHashCode()
    {
        // The pairs are combined in sorted order, so equal states hash alike; unchecked lets the
        // multiply wrap on overflow.
        var hash = HashSeed;
        foreach (var pair in _values)
            hash = unchecked(hash * HashMultiplier + pair.GetHashCode());
        return hash;
    }

    private static object ReadProperty(object value, System.Reflection.PropertyInfo property)
    {
        try
        {
            return property.GetValue(value, null)!;
        }
        catch (System.Reflection.TargetInvocationException exception)
            when (exception.InnerException is not null)
        {
            // Rethrows the getter's own exception with its original stack, instead of the
            // reflection wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }

    private static object Freeze(object value)
    {
        // Arrays compare by reference, so the bytes are kept as Base64 text inside a record, which
        // compares by value.
        if (value is byte[] bytes) return new BinaryState(System.Convert.ToBase64String(bytes));
        if (value is Autodesk.AutoCAD.Colors.Color color)
        {
            // The color is disposed once its fields have been copied into the record.
            using (color)
                return new ColorState(
                    (int)color.ColorMethod,
                    color.ColorIndex,
                    color.Red,
                    color.Green,
                    color.Blue,
                    color.ColorName,
                    color.BookName);
        }
        // A NaN or infinite double fails the whole Read instead of being stored.
        if ((value is double number && (double.IsNaN(number) || double.IsInfinity(number))))
            throw new InvalidOperationException(
                "不能完整核对非有限的标注属性。");
        // The listed types and any enum are kept as they are; any other type throws, naming its
        // full type name.
        return value is null or string or char or bool or byte or short or int or long or double
            or ObjectId or Autodesk.AutoCAD.Geometry.Point2d or Autodesk.AutoCAD.Geometry.Point3d
            or Autodesk.AutoCAD.Geometry.Vector2d or Autodesk.AutoCAD.Geometry.Vector3d
            or Autodesk.AutoCAD.Colors.Transparency or PlotStyleDescriptor
            || value.GetType().IsEnum
                ? value
                : throw new System.NotSupportedException(
                    "尚不能可靠保存标注属性快照：" + value.GetType().FullName);
    }

    /// <summary>
    /// Record equality covers all seven fields, so two colors read separately match only when
    /// method, index, RGB, name and book all agree.
    /// </summary>
    private sealed record ColorState(
        int Method,
        short Index,
        byte Red,
        byte Green,
        byte Blue,
        string? Name,
        string? Book);

    private sealed record BinaryState(string Base64);
}
