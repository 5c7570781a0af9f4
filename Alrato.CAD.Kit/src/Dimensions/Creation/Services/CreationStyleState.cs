/*
 * Builds deterministic text fingerprints of dimension style variables, layers and the objects a
 * style depends on, so that a later state can be compared with a captured one. Each property name
 * and formatted value is length-prefixed by Encode and concatenated, so field boundaries stay
 * unambiguous. Dependencies walks the ObjectId-valued style variables breadth-first. It follows
 * block children and the layer, linetype, block and text style references of entities, and records
 * one fingerprint per object.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

internal static class CreationStyleState
{
    /// <summary>
    /// Ordinal sorting keeps the order of properties, and therefore the fingerprint text, the same
    /// on every call.
    /// </summary>
    private static readonly PropertyInfo[] Variables = typeof(DimStyleTableRecord)
            .GetProperties()
            .Where(property => property.Name.StartsWith("Dim", StringComparison.Ordinal) &&
                property.CanRead && property.GetIndexParameters().Length == 0)
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();

    internal static string DimensionVariables(DimStyleTableRecord style) => Properties(style, Variables);

    /// <summary>
    /// Each variable's encoded name and value pair is searched for as a substring of expected, and
    /// the pairs not found are listed as Name=value. For example, a property Dimx with value 1.5
    /// must appear as "4:Dimx3:1.5".
    /// </summary>
    internal static string ChangedVariables(DimStyleTableRecord current, string expected)
        => string.Join(", ", Variables.Select(property => new
        {
            property.Name,
            Value = Format(Get(current, property)),
        }).Where(pair => !expected.Contains(Encode(pair.Name) + Encode(pair.Value))).Select(pair => pair.Name + "=" + pair.Value));

    /// <summary>
    /// Properties are looked up on the runtime type. A missing name throws instead of being
    /// skipped, so a fingerprint never silently loses a field.
    /// </summary>
    internal static string Named(object value, params string[] names)
        => Properties(value, names.Select(name => value.GetType().GetProperty(name)
            ?? throw new NotSupportedException("SDK 缺少用于核对的属性：" + name)));

    private static string Properties(object value, IEnumerable<PropertyInfo> properties)
        => string.Concat(properties.Select(property => Encode(property.Name) + Encode(Format(Get(value, property)))));

    private static object Get(object value, PropertyInfo property)
    {
        // A TargetInvocationException is unwrapped, so the getter's own exception propagates with
        // its original stack.
        try { return property.GetValue(value)!; }
        catch (TargetInvocationException error) when (error.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            throw;
        }
    }

    /// <summary>
    /// The length prefix keeps concatenations apart: "a" plus "bc" gives "1:a2:bc", while "ab" plus
    /// "c" gives "2:ab1:c".
    /// </summary>
    private static string Encode(string text) => text.Length.ToString(CultureInfo.InvariantCulture) + ":" + text;

    private static string Format(object? value)
    {
        if (value is Color color)
        {
            // Colors are disposed after reading, and both the method, index and RGB values and the
            // color and book names are included.
            using (color)
            {
                return FormattableString.Invariant(
                    $"{color.ColorMethod}:{color.ColorIndex}:{color.Red}:{color.Green}:{color.Blue}:") +
                    Encode(color.ColorName ?? string.Empty) + Encode(color.BookName ?? string.Empty);
            }
        }
        if (value is ObjectId id)
            return id.IsNull ? "null-id" : "id:" + id.Handle;
        // The "R" format with the invariant culture gives round-trip text for doubles. NaN or
        // infinity throws, so such a style cannot be fingerprinted.
        if (value is double number && double.IsNaN(number) == false && double.IsInfinity(number) == false)
            return number.ToString("R", CultureInfo.InvariantCulture);
        if (value is double)
            throw new InvalidOperationException("样式包含非有限数值。");
        if (value is null)
            return "<null>";
        // Other values are prefixed with the full type name, so equal text from different types
        // still differs.
        return value is IFormattable formattable
            ? value.GetType().FullName + ":" + formattable.ToString(null, CultureInfo.InvariantCulture)
            : value.GetType().FullName + ":" + value;
    }

    internal static string Layer(LayerTableRecord layer)
        => Named(layer, "Name", "IsLocked", "IsFrozen", "IsOff", "IsDependent", "Color", "LinetypeObjectId", "LineWeight", "Transparency", "IsPlottable");

    internal static IReadOnlyDictionary<ObjectId, string> Dependencies(
        Transaction transaction, DimStyleTableRecord effective, DimStyleTableRecord named)
    {
        // Both the effective style and the named style seed the walk, so a reference held by
        // either one is covered.
        var queue = new Queue<ObjectId>(Variables
            .Where(property => property.PropertyType == typeof(ObjectId))
            .SelectMany(property => new[] { (ObjectId)Get(effective, property), (ObjectId)Get(named, property) })
            .Where(id => !id.IsNull));
        var result = new Dictionary<ObjectId, string>();
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // Skipping visited ids stops repeats and cycles, such as blocks whose members refer
            // back to them.
            if (id.IsNull || result.ContainsKey(id)) continue;
            var value = transaction.GetObject(id, OpenMode.ForRead);
            switch (value)
            {
                case TextStyleTableRecord text:
                    var font = text.Font;
                    // Text styles record their own properties plus the font's typeface, bold,
                    // italic, character set and pitch.
                    result.Add(id, Named(text, "Name", "FileName", "BigFontFileName", "TextSize", "XScale",
                        "ObliquingAngle", "IsVertical", "IsShapeFile") + Encode(font.TypeFace ?? string.Empty)
                        + font.Bold + ":" + font.Italic + ":" + font.CharacterSet + ":" + font.PitchAndFamily);
                    break;
                case LayerTableRecord layer:
                    result.Add(id, Layer(layer));
                    break;
                case BlockTableRecord block:
                    var children = block.Cast<ObjectId>().ToArray();
                    // The block fingerprint lists its children's handles in order, and the
                    // children themselves are queued to be fingerprinted too.
                    result.Add(id, Named(block, "Name", "Origin", "Units") +
                        string.Join(",", children.Select(child => child.Handle.ToString())));
                    foreach (var child in children) queue.Enqueue(child);
                    break;
                default:
                    // Any other object uses StoredStateFiler.Read, and the layer, linetype, block
                    // and text style it references are queued.
                    result.Add(id, StoredStateFiler.Read(value));
                    if (value is Entity entity) { queue.Enqueue(entity.LayerId); queue.Enqueue(entity.LinetypeId); }
                    if (value is BlockReference reference) queue.Enqueue(reference.BlockTableRecord);
                    if (value is DBText dbText) queue.Enqueue(dbText.TextStyleId);
                    if (value is MText mtext) queue.Enqueue(mtext.TextStyleId);
                    break;
            }
        }
        return result;
    }
}
