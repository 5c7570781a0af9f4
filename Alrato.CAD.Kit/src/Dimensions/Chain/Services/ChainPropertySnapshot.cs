/*
 * Records the public property values of an object as name/value pairs sorted by ordinal name, so
 * that two readings can be compared or turned into one signature string. Read gets each value by
 * reflection and rethrows the getter's own exception. It copies Color objects into a value record
 * and disposes them, and it rejects non-finite doubles and any type outside its allowed list.
 * ReadNamed looks up each name on the source's runtime type before any value is read. Signature
 * puts a length prefix on every name and formatted value so that field boundaries stay
 * unambiguous.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Alrato.CAD.Kit.Dimensions.Chain.Services;

internal sealed class ChainPropertySnapshot
{
    /// <summary>
    /// Kept in name order, so the order of the incoming properties does not matter; Matches
    /// compares positions, so both snapshots need the same names as well as equal values.
    /// </summary>
    private readonly KeyValuePair<string, object?>[] _values;

    private ChainPropertySnapshot(
        IEnumerable<KeyValuePair<string, object?>> values)
    {
        _values = values.ToArray();
    }

    internal static ChainPropertySnapshot Read(
        object source,
        IEnumerable<PropertyInfo> properties)
    {
        return new ChainPropertySnapshot(
            properties
                .OrderBy(static property => property.Name, StringComparer.Ordinal)
                .Select(property => new KeyValuePair<string, object?>(
                    property.Name,
                    ReadValue(source, property)))
                .ToArray());
    }

    internal static ChainPropertySnapshot ReadNamed(
        object source,
        params string[] names)
    {
        return Read(
            source,
            names.Select(name => source.GetType().GetProperty(
                       name,
                       BindingFlags.Instance | BindingFlags.Public)
                   ?? throw new NotSupportedException(
                       "当前 SDK 未提供属性 " + name + "，无法保证信息保留。")));
    }

    internal bool Matches(ChainPropertySnapshot other)
    {
        // Uses default pair equality; ColorValue is a record, so colours compare by their member
        // values.
        return _values.SequenceEqual(other._values);
    }

    internal string Signature =>
        string.Concat(_values.Select(static pair =>
            Encode(pair.Key) + Encode(Format(pair.Value))));

    /// <summary>
    /// Rebuilt by reflection on each access: readable, non-indexed public instance properties whose
    /// names start with a case-sensitive "Dim".
    /// </summary>
    internal static PropertyInfo[] DimensionVariables =>
        typeof(DimStyleTableRecord)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(static property => property.Name.StartsWith(
                       "Dim",
                       StringComparison.Ordinal) &&
                                      property.CanRead &&
                                      property.GetIndexParameters().Length == 0)
            .OrderBy(static property => property.Name, StringComparer.Ordinal)
            .ToArray();

    private static object? ReadValue(object source, PropertyInfo property)
    {
        object? value;
        try
        {
            value = property.GetValue(source);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            // Never reached, because Throw does not return; it only satisfies the language's
            // definite-assignment rules.
            throw;
        }

        if (value is Color color)
        {
            // The fields are copied before disposal, so the snapshot holds no disposable object.
            using (color)
            return new ColorValue(
                (int)color.ColorMethod,
                color.ColorIndex,
                color.Red,
                color.Green,
                color.Blue,
                color.ColorName,
                color.BookName);
        }

        if (value is double number && (double.IsNaN(number) || double.IsInfinity(number)))
        {
            throw new InvalidOperationException(
                "属性 " + property.Name + " 不是有限数值。");
        }

        // This is the allowlist, and enums of any type are included; null passes through and later
        // formats as "<null>".
        if (value is null or string or char or bool or byte or short or int or long or double or
            ObjectId or Point2d or Point3d or Vector2d or Vector3d or
            PlotStyleDescriptor or Transparency || value.GetType().IsEnum)
        {
            return value;
        }

        throw new NotSupportedException(
            $"属性 {property.Name} 的类型 {value.GetType().FullName} 尚未实现可靠快照。");
    }

    private static string Encode(string value)
    {
        // For example, "abc" becomes "3:abc".
        return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value;
    }

    private static string Format(object? value)
    {
        // Formatting is invariant culture throughout, and doubles use round-trip "R" formatting.
        // For example, Point3d(1,2,3) gives "point3:1,2,3", and an ObjectId is written by its
        // handle. Ints and enums fall to the IFormattable arm. Strings and bools fall to the final
        // arm, for example "System.Boolean:True".
        return value switch
        {
            null => "<null>",
            ObjectId id => id.IsNull ? "id:null" : "id:" + id.Handle.ToString(),
            double number => "double:" + number.ToString("R", CultureInfo.InvariantCulture),
            Point2d point => FormattableString.Invariant(
                               $"point2:{point.X:R},{point.Y:R}"),
            Point3d point => FormattableString.Invariant(
                               $"point3:{point.X:R},{point.Y:R},{point.Z:R}"),
            Vector2d vector => FormattableString.Invariant(
                                  $"vector2:{vector.X:R},{vector.Y:R}"),
            Vector3d vector => FormattableString.Invariant(
                                  $"vector3:{vector.X:R},{vector.Y:R},{vector.Z:R}"),
            ColorValue color => FormattableString.Invariant(
                                    $"color:{color.Method},{color.Index},{color.Red},{color.Green},{color.Blue}:") +
                                Encode(color.Name ?? string.Empty) +
                                Encode(color.Book ?? string.Empty),
            IFormattable formattable => value.GetType().FullName + ":" + formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.GetType().FullName + ":" + value
        };
    }

    private sealed record ColorValue(
        int Method,
        short Index,
        byte Red,
        byte Green,
        byte Blue,
        string? Name,
        string? Book);
}
