/*
 * Decides whether a cloned object kept its source's state. References on the clone side are
 * translated through a map from clone ids to source keys, while the source side keeps its own
 * handles. Equivalent first requires matching XData, then compares canonical filer streams with a
 * floating tolerance. Block begin, block end and sequence end markers are instead compared by type
 * and entity properties. IdKey and ValueKey supply the shared string form for ids in those
 * comparisons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;

namespace Alrato.CAD.Kit.Blocks.Common;

/// <summary>
/// 比较克隆 XData 和对象图时共享的状态规则。
/// </summary>
internal static class BlockCloneState
{
    /// <summary>判断克隆对象是否保留预期状态。</summary>
    internal static bool Equivalent(
        DBObject expected,
        DBObject actual,
        IReadOnlyDictionary<ObjectId, string> canonical)
    {
        if (!SameXData(expected, actual, canonical))
            return false;
        // The source stream uses an empty map so it keeps its own handles, while the clone stream
        // maps ids back, so a clone reference whose id maps to "1A" matches a source reference
        // written as "1A".
        if (!(expected is BlockBegin || expected is BlockEnd || expected is SequenceEnd))
            return BlockNativeFieldComparison.Matches(
                BlockStoredStateFiler.Canonical(expected, new Dictionary<ObjectId, string>(), true),
                BlockStoredStateFiler.Canonical(actual, canonical, true));
        if (expected.GetType() != actual.GetType() ||
            expected is not Entity sourceEntity ||
            actual is not Entity cloneEntity)
            return false;

        var sourceData = sourceEntity.XData;
        var cloneData = cloneEntity.XData;
        try
        {
            using var sourceColor = sourceEntity.Color;
            using var cloneColor = cloneEntity.Color;
            // These markers pass only when neither side has XData or an extension dictionary, and
            // all ids, colours and display settings agree after mapping.
            return sourceData is null && cloneData is null &&
                   sourceEntity.ExtensionDictionary.IsNull &&
                   cloneEntity.ExtensionDictionary.IsNull &&
                   IdKey(sourceEntity.OwnerId, null) == IdKey(cloneEntity.OwnerId, canonical) &&
                   IdKey(sourceEntity.LayerId, null) == IdKey(cloneEntity.LayerId, canonical) &&
                   IdKey(sourceEntity.LinetypeId, null) == IdKey(cloneEntity.LinetypeId, canonical) &&
                   IdKey(sourceEntity.MaterialId, null) == IdKey(cloneEntity.MaterialId, canonical) &&
                   ValueKey(sourceEntity.PlotStyleNameId, null) == ValueKey(cloneEntity.PlotStyleNameId, canonical) &&
                   sourceEntity.EntityColor.Equals(cloneEntity.EntityColor) &&
                   sourceColor.ColorName == cloneColor.ColorName &&
                   sourceColor.BookName == cloneColor.BookName &&
                   sourceEntity.LinetypeScale == cloneEntity.LinetypeScale &&
                   sourceEntity.LineWeight == cloneEntity.LineWeight &&
                   sourceEntity.Visible == cloneEntity.Visible &&
                   sourceEntity.Transparency.Equals(cloneEntity.Transparency);
        }
        finally
        {
            // The XData buffers are read before the try so both are disposed whatever the
            // comparison returns.
            cloneData?.Dispose();
            sourceData?.Dispose();
        }
    }

    /// <summary>比较源对象和克隆对象的 XData。</summary>
    internal static bool SameXData(
        DBObject expected,
        DBObject actual,
        IReadOnlyDictionary<ObjectId, string> canonical)
    {
        using var expectedBuffer = expected.XData;
        using var actualBuffer = actual.XData;
        // A missing XData buffer counts as an empty list, so null and empty XData compare equal.
        var expectedValues = expectedBuffer?.AsArray() ?? Array.Empty<TypedValue>();
        var actualValues = actualBuffer?.AsArray() ?? Array.Empty<TypedValue>();
        if (expectedValues.Length != actualValues.Length)
            return false;
        // Values are compared by position; non-handle values use structural equality, so byte
        // arrays compare by content.
        for (var index = 0; index < expectedValues.Length; index++)
        {
            if (expectedValues[index].TypeCode != actualValues[index].TypeCode)
                return false;
            // Group code 1005 holds a database handle written as hexadecimal text, so it is
            // compared as a reference rather than as text.
            if (expectedValues[index].TypeCode == 1005)
            {
                var sourceHandle = Convert.ToInt64((string)expectedValues[index].Value, 16);
                var cloneHandle = Convert.ToInt64((string)actualValues[index].Value, 16);
                // A zero handle matches only another zero handle.
                if (sourceHandle == 0L || cloneHandle == 0L)
                {
                    if (sourceHandle != cloneHandle)
                        return false;
                    continue;
                }
                // Example: source "1A" and clone "2F"; the clone handle resolves to an id in the
                // clone's database, and if the map gives "1A" for it the entries match, otherwise
                // "2F" is compared and fails.
                var actualId = actual.Database.GetObjectId(false, new Handle(cloneHandle), 0);
                var actualReference = canonical.TryGetValue(actualId, out var mapped)
                    ? mapped
                    : actualId.Handle.ToString();
                if (actualReference != new Handle(sourceHandle).ToString())
                    return false;
            }
            else if (!StructuralComparisons.StructuralEqualityComparer.Equals(
                         expectedValues[index].Value,
                         actualValues[index].Value))
                return false;
        }
        return true;
    }

    /// <summary>返回对象的稳定标识。</summary>
    internal static string IdKey(ObjectId id, IReadOnlyDictionary<ObjectId, string>? ids)
    {
        // A null id becomes "null", a mapped id takes its mapped key, and any other id falls back
        // to its hexadecimal handle.
        return id.IsNull ? "null" : ids is not null && ids.TryGetValue(id, out var value) ? value : id.Handle.ToString();
    }

    /// <summary>返回对象引用值的稳定表示。</summary>
    internal static string ValueKey(object value, IReadOnlyDictionary<ObjectId, string>? ids)
    {
        // Values that are not ids use their ToString text, or an empty string when that is null.
        return value is ObjectId id ? IdKey(id, ids) : value.ToString() ?? "";
    }
}
