/*
 * Checks, snapshots and re-verifies plain 2D Polyline entities for a cleanup service. Read
 * validates an ObjectId against the given database and opens it for read in the caller's
 * transaction. It accepts only a top-level plain Polyline in the current space, and returns a
 * ReadResult with a vertex snapshot and the layer's lock flag. GetUnsupportedReason rejects
 * polylines that have widths or arc bulges. CaptureState records geometry, display properties,
 * copied XData and, for writes, extension-dictionary contents. Matches later compares the live
 * entity with that State, so any change made between capture and write is detected.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.PolylineCleanup.Services;

/// <summary>集中处理普通多段线准入、顶点面形和变更前状态。</summary>
internal static class PolylineCadAccess
{
    /// <summary>
    /// Returns null when the polyline is supported, otherwise a message. Within a vertex, a bulge
    /// is reported before a width. A polyline with no vertices passes unless HasWidth is set.
    /// </summary>
    internal static string? GetUnsupportedReason(Polyline polyline)
    {
        if (polyline.HasWidth) return "含固定或分段宽度；原清理命令保留原对象。";
        for (var i = 0; i < polyline.NumberOfVertices; i++)
        {
            if (polyline.GetBulgeAt(i) != 0.0) return "含圆弧 bulge；原清理命令不会转成折线或合并圆弧。";
            if (polyline.GetStartWidthAt(i) != 0.0 || polyline.GetEndWidthAt(i) != 0.0) return "含分段宽度；原清理命令保留原对象。";
        }
        return null;
    }

    /// <summary>
    /// Fills parallel arrays indexed by vertex, where segment i holds the bulge and widths starting
    /// at vertex i. Matches relies on this index alignment.
    /// </summary>
    internal static PolylineSnapshot ReadSnapshot(Polyline polyline)
    {
        var vertices = new PolylinePoint[polyline.NumberOfVertices];
        var segments = new PolylineSegment[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            var point = polyline.GetPoint2dAt(i);
            vertices[i] = new PolylinePoint(point.X, point.Y);
            segments[i] = new PolylineSegment(polyline.GetBulgeAt(i), polyline.GetStartWidthAt(i), polyline.GetEndWidthAt(i));
        }
        return new PolylineSnapshot(vertices, segments, polyline.Closed);
    }

    internal static PreservedProperties CaptureProperties(Polyline polyline)
    {
        // The Color and the XData ResultBuffer read here are disposed once their values have been
        // copied.
        using var color = polyline.Color;
        using var xdata = polyline.XData;
        // Array values are cloned so the copy does not share arrays with the buffer. The clone is
        // shallow. A polyline without XData yields a null copy.
        var xdataCopy = xdata?.AsArray()
            .Select(static value =>
            {
                var typeCode = value.TypeCode;
                return new TypedValue(typeCode, value.Value is Array array ? array.Clone() : value.Value);
            })
            .ToArray();
        // Null colour and book names become empty strings, so the string comparisons in
        // PropertiesEqual treat null and empty alike.
        return new PreservedProperties(polyline.EntityColor, color.ColorName ?? string.Empty, color.BookName ?? string.Empty, polyline.LinetypeId, polyline.LinetypeScale, (int)polyline.LineWeight, polyline.Transparency, polyline.Visible, polyline.MaterialId, polyline.PlotStyleNameId, xdataCopy);
    }

    internal static bool PropertiesEqual(PreservedProperties expected, PreservedProperties actual)
    {
        if (!expected.Color.Equals(actual.Color) || expected.ColorName != actual.ColorName || expected.BookName != actual.BookName ||
            expected.LinetypeId != actual.LinetypeId || expected.LinetypeScale != actual.LinetypeScale ||
            expected.LineWeight != actual.LineWeight || !expected.Transparency.Equals(actual.Transparency) || expected.Visible != actual.Visible ||
            expected.MaterialId != actual.MaterialId || expected.PlotStyleNameId != actual.PlotStyleNameId) return false;
        // Null and empty XData both count as zero entries and so compare equal.
        var expectedCount = expected.XData?.Length ?? 0;
        if (expectedCount != (actual.XData?.Length ?? 0)) return false;
        // StructuralEqualityComparer compares array values, such as binary chunks, element by
        // element, and other values with Equals.
        for (var i = 0; i < expectedCount; i++) if (expected.XData![i].TypeCode != actual.XData![i].TypeCode || !StructuralComparisons.StructuralEqualityComparer.Equals(expected.XData[i].Value, actual.XData[i].Value)) return false;
        return true;
    }

    internal static void ValidateDatabase(Database database)
    {
        if (database is null) throw new ArgumentNullException(nameof(database));
        // Throws when any transaction is already open on this database.
        if (database.TransactionManager.TopTransaction is not null) throw new InvalidOperationException("多段线工具服务必须拥有独立事务，请先结束外层事务。");
    }

    /// <summary>
    /// Compares native pointers. A zero pointer on the left never matches, even when the right side
    /// is also zero.
    /// </summary>
    internal static bool IsSameDatabase(Database left, Database right) => left.UnmanagedObject != System.IntPtr.Zero && left.UnmanagedObject == right.UnmanagedObject;

    internal static ReadResult Read(Database database, ObjectId id, Transaction transaction)
    {
        // Stays as the placeholder until the id passes its checks, so early failures are reported
        // under this text rather than a handle.
        var identifier = "无效对象";
        try
        {
            if (id.IsNull || !id.IsValid || id.IsErased || id.Database is null || !IsSameDatabase(database, id.Database)) return new ReadResult(identifier, PolylineReadStatus.ReadFailed, "对象无效、已删除或不属于指定数据库。", null, null, false);
            identifier = id.Handle.ToString();
            var instance = transaction.GetObject(id, OpenMode.ForRead);
            // The exact runtime type check and the RX class name check both reject derived types.
            // Requiring the owner to be CurrentSpaceId marks entities in blocks or other spaces as
            // Unsupported.
            if (instance.GetType() != typeof(Polyline) || instance.OwnerId != database.CurrentSpaceId || instance.GetRXClass().Name != RXObject.GetClass(typeof(Polyline)).Name) return new ReadResult(identifier, PolylineReadStatus.Unsupported, "仅支持当前空间顶层原生普通二维 Polyline。", null, null, false);
            var polyline = (Polyline)instance;
            // The layer is opened only to report whether it is locked. A locked layer still yields
            // Success, and the caller decides what to do with it.
            var layer = (LayerTableRecord)transaction.GetObject(polyline.LayerId, OpenMode.ForRead);
            return new ReadResult(identifier, PolylineReadStatus.Success, "读取成功。", polyline, ReadSnapshot(polyline), layer.IsLocked);
        }
        catch (AcException exception)
        {
            // Only AutoCAD runtime exceptions are caught here; any other exception propagates to
            // the caller.
            TraceReadFailure(identifier, exception);
            return new ReadResult(identifier, PolylineReadStatus.ReadFailed, exception.Message, null, null, false);
        }
    }

    /// <summary>
    /// When forWrite is false, ExtensionContents is null and Matches skips the extension-dictionary
    /// comparison.
    /// </summary>
    internal static State CaptureState(Polyline polyline, PolylineSnapshot snapshot, Transaction transaction, bool forWrite, CancellationToken cancellationToken)
        => new(polyline.ObjectId, polyline.OwnerId, polyline.LayerId, polyline.Normal, polyline.Elevation, polyline.Thickness, polyline.ExtensionDictionary, polyline.Plinegen, snapshot, CaptureProperties(polyline), forWrite ? PolylineExtensionState.Capture(polyline.ExtensionDictionary, transaction, cancellationToken) : null);

    /// <summary>写入前验证对象边界、属性、扩展字典与顶点是否仍与捕获状态一致。</summary>
    internal static bool Matches(Polyline polyline, State state, bool closed, Transaction transaction, CancellationToken cancellationToken)
    {
        // The expected closed flag comes from the caller rather than the snapshot. The vertex
        // count is compared before the loop so that indexing into the snapshot stays in range.
        if (polyline.IsErased || polyline.ObjectId != state.Id || polyline.OwnerId != state.OwnerId || polyline.LayerId != state.LayerId ||
            polyline.Normal != state.Normal || polyline.Elevation != state.Elevation || polyline.Thickness != state.Thickness ||
            polyline.ExtensionDictionary != state.ExtensionDictionary || polyline.Plinegen != state.Plinegen || polyline.Closed != closed ||
            polyline.NumberOfVertices != state.Snapshot.Vertices.Count || !PropertiesEqual(state.Properties, CaptureProperties(polyline))) return false;
        if (state.ExtensionContents is not null && !state.ExtensionContents.Matches(PolylineExtensionState.Capture(polyline.ExtensionDictionary, transaction, cancellationToken))) return false;
        for (var i = 0; i < polyline.NumberOfVertices; i++)
        {
            var point = polyline.GetPoint2dAt(i);
            // Coordinates are compared exactly, with no tolerance, so even a tiny move counts as a
            // change.
            if (point.X != state.Snapshot.Vertices[i].X || point.Y != state.Snapshot.Vertices[i].Y) return false;
            var segment = state.Snapshot.Segments[i];
            if (polyline.GetBulgeAt(i) != segment.Bulge || polyline.GetStartWidthAt(i) != segment.StartWidth || polyline.GetEndWidthAt(i) != segment.EndWidth) return false;
        }
        return true;
    }

    /// <summary>
    /// Because of the Conditional attribute, calls are dropped unless DEBUG is defined, so read
    /// failures are traced only in debug builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceReadFailure(string identifier, System.Exception exception) => Trace.WriteLine($"[FsCadPolylineTools] Object={identifier}; Stage=Read; Failed={exception}");

    /// <summary>
    /// Record equality would compare XData by array reference, so PropertiesEqual compares it entry
    /// by entry instead.
    /// </summary>
    internal sealed record PreservedProperties(EntityColor Color, string ColorName, string BookName, ObjectId LinetypeId, double LinetypeScale, int LineWeight, Transparency Transparency, bool Visible, ObjectId MaterialId, PlotStyleDescriptor PlotStyleNameId, TypedValue[]? XData);
    internal sealed record ReadResult(string Identifier, PolylineReadStatus Status, string Reason, Polyline? Entity, PolylineSnapshot? Snapshot, bool IsLayerLocked);
    internal sealed record State(ObjectId Id, ObjectId OwnerId, ObjectId LayerId, Vector3d Normal, double Elevation, double Thickness, ObjectId ExtensionDictionary, bool Plinegen, PolylineSnapshot Snapshot, PreservedProperties Properties, PolylineExtensionState? ExtensionContents);
}
