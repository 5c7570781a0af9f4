/*
 * Prepares and then writes MText labels that show quantity totals. PrepareLabels checks the
 * options and records, renders one text per record (or one per record kind in summary mode), and
 * snapshots the target layer and style into a StatisticsLabelPreview. ApplyLabels takes that
 * preview once and rechecks the drawing, space, records and target state. It then writes every
 * label in a single transaction, reads each one back, and commits only if all checks pass. Any
 * exception before Commit leaves the transaction uncommitted, so no label from the batch is kept.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Alrato.CAD.Kit.Statistics.Quantities.Services;

/// <summary>
/// Carries everything ApplyLabels needs from one PrepareLabels call. The ids and TargetState are
/// later compared with the live drawing.
/// </summary>
public sealed class StatisticsLabelPreview
{
    internal readonly string DatabaseKey;
    internal readonly ObjectId SpaceId, LayerId, StyleId;
    internal readonly string TargetState;
    internal readonly IReadOnlyList<QuantityRecord> Records;
    internal readonly StatisticsLabelOptions Options;
    internal readonly bool Summary;
    /// <summary>
    /// Set by ApplyLabels before any further check, so a preview can be applied at most once, even
    /// when that attempt fails.
    /// </summary>
    internal bool Consumed;
    public IReadOnlyList<string> Texts { get; }

    internal StatisticsLabelPreview(string key, ObjectId space, ObjectId layer, ObjectId style,
        string state, IReadOnlyList<QuantityRecord> records, StatisticsLabelOptions options,
        bool summary, string[] texts)
    {
        DatabaseKey = key;
        SpaceId = space;
        LayerId = layer;
        StyleId = style;
        TargetState = state;
        Records = records;
        Options = options;
        Summary = summary;
        Texts = Array.AsReadOnly(texts);
    }
}

public sealed class StatisticsLabelService
{
    /// <summary>
    /// This is 64 machine epsilons. In Near the allowance scales with the size of the expected
    /// value: for 1000 it is about 1.42e-11, and for 0.5 the floor of 1 gives about 1.42e-14.
    /// </summary>
    private const double ReadbackRoundoffFactor = 64d * 2.2204460492503131E-16;
    private const double DirectionTolerance = 1e-10;

    public StatisticsLabelPreview PrepareLabels(Database database, IReadOnlyList<QuantityRecord> records,
        StatisticsLabelOptions options, bool summary = false, Editor editor = null,
        CancellationToken cancellationToken = default)
    {
        StatisticsCad.Guard(database);
        if (records.Count == 0) throw new ArgumentException("请勾选需要标记的记录。");
        if (!QuantityRules.Finite(options.Height) || options.Height <= 0) throw new ArgumentException("字高须为有限正数。");
        Vector3d normal = Vector(options.Normal), direction = Vector(options.Direction);
        // Both vectors must be finite and non-zero, and the dot product of their unit vectors may
        // be at most 1e-10. A normal of (0,0,1) with a direction of (1,0,0) gives 0 and passes;
        // with a direction of (1,0,1) it gives about 0.707 and is rejected.
        if (!(Finite(normal) && Finite(direction) && normal.Length != 0 && direction.Length != 0) ||
            Math.Abs(normal.GetNormal().DotProduct(direction.GetNormal())) > DirectionTolerance)
            throw new ArgumentException("标记法向与文字方向须为非零且相互垂直的有限向量。");
        var service = new StatisticsService();
        service.ValidateRecords(database, records, editor, cancellationToken);
        // In summary mode the records are grouped by Request.Kind, one label per kind. Otherwise
        // each record forms its own group.
        var groups = summary
            ? records.GroupBy(x => x.Request.Kind).Select(x => x.ToArray()).ToArray()
            : records.Select(x => new[] { x }).ToArray();
        var texts = new List<string>();
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Single() requires Summarize to return exactly one result for each group.
            var summaryResult = service.Summarize(database, group, editor, cancellationToken).Single();
            if (!options.Templates.TryGetValue(summaryResult.Kind, out string template))
                throw new ArgumentException("缺少统计类型的模板。");
            string groupText = QuantityRules.DescribeGroups(group);
            // The first record's request options are used to format the whole group.
            string text = QuantityTemplate.Render(template, summaryResult, group[0].Request.Options, groupText);
            if (summaryResult.Diagnostics.Count > 0) text = "部分统计（有读取诊断）\n" + text;
            texts.Add(text);
        }
        using var tr = database.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        var styles = (TextStyleTable)tr.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        if (!layers.Has(options.Layer) || !styles.Has(options.TextStyle))
            throw new ArgumentException("请选择图纸中已存在的图层和文字样式。");
        var layer = (LayerTableRecord)tr.GetObject(layers[options.Layer], OpenMode.ForRead);
        var style = (TextStyleTableRecord)tr.GetObject(styles[options.TextStyle], OpenMode.ForRead);
        CheckTargets(layer, style);
        // The current space id and the database key are stored so that ApplyLabels can refuse a
        // different drawing or space.
        return new StatisticsLabelPreview(StatisticsService.DatabaseKey(database), database.CurrentSpaceId,
            layer.ObjectId, style.ObjectId, TargetState(layer, style), records.ToArray(), options, summary,
            texts.ToArray());
    }

    public IReadOnlyList<string> ApplyLabels(Database database, StatisticsLabelPreview preview,
        IReadOnlyList<StatisticsPoint> positions, Editor editor = null,
        CancellationToken cancellationToken = default)
    {
        StatisticsCad.Guard(database);
        if (preview.Consumed || preview.DatabaseKey != StatisticsService.DatabaseKey(database) ||
            preview.SpaceId != database.CurrentSpaceId)
            throw new InvalidOperationException("标记预览已使用或图纸/空间已改变，请重新预检。");
        // Marking the preview before validating the positions means that even a rejected call uses
        // it up, and a new PrepareLabels is needed.
        preview.Consumed = true;
        var points = positions.ToArray();
        if (points.Length != preview.Texts.Count) throw new ArgumentException("每条标记须有一个明确位置。");
        foreach (var point in points)
            if (!QuantityRules.Finite(point.X) || !QuantityRules.Finite(point.Y) || !QuantityRules.Finite(point.Z))
                throw new ArgumentException("标记位置不是有限坐标。");
        if (!database.UndoRecording) throw new InvalidOperationException("图纸未启用 UndoRecording，未创建标记。");
        var service = new StatisticsService();
        service.ValidateRecords(database, preview.Records, editor, cancellationToken);
        // Summary mode runs Summarize again, so anything it throws stops the call before any text
        // is written.
        if (preview.Summary) service.Summarize(database, preview.Records, editor, cancellationToken);
        var handles = new List<string>();
        var ids = new List<ObjectId>();
        using var tr = database.TransactionManager.StartTransaction();
        var layer = (LayerTableRecord)tr.GetObject(preview.LayerId, OpenMode.ForRead);
        var style = (TextStyleTableRecord)tr.GetObject(preview.StyleId, OpenMode.ForRead);
        CheckTargets(layer, style);
        if (TargetState(layer, style) != preview.TargetState)
            throw new InvalidOperationException("目标图层/样式已变化，请重新预检。");
        // The source records are captured inside this transaction and checked again by Verify
        // after writing.
        var sources = StatisticsLabelSourceState.Capture(database, tr, preview.Records,
            preview.SpaceId, cancellationToken);
        var space = (BlockTableRecord)tr.GetObject(preview.SpaceId, OpenMode.ForWrite);
        for (int i = 0; i < preview.Texts.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var text = CreateText(database, preview, i, points[i]);
            // The contents are taken before appending, so the read-back compares against exactly
            // what was set on the object.
            string expected = text.Contents;
            space.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            StatisticsCad.Trace("label-written", text.Handle.ToString());
            cancellationToken.ThrowIfCancellationRequested();
            // This first check reads the in-memory object right after it has been added to the
            // database.
            ValidateText(text, preview, points[i], expected);
            handles.Add(text.Handle.ToString());
            ids.Add(text.ObjectId);
        }
        // A second pass reopens each label by id and compares it with a freshly escaped copy of
        // the preview text.
        for (int i = 0; i < ids.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ValidateText((MText)tr.GetObject(ids[i], OpenMode.ForRead),
                preview, points[i], Escape(preview.Texts[i]));
        }
        // Verify receives the new label ids together with the source snapshot.
        sources.Verify(tr, new HashSet<ObjectId>(ids), cancellationToken);
        CheckTargets(layer, style);
        // The layer and style are checked again just before commit, so a change during writing
        // aborts the whole batch.
        if (TargetState(layer, style) != preview.TargetState)
            throw new InvalidOperationException("目标图层/样式在写入期间发生变化，已回滚整批。");
        cancellationToken.ThrowIfCancellationRequested();
        StatisticsCad.Trace("labels-committing", "count=" + handles.Count);
        tr.Commit();
        return handles.AsReadOnly();
    }

    internal static MText CreateText(Database database, StatisticsLabelPreview preview, int index,
        StatisticsPoint position)
    {
        var text = new MText();
        // Until the text is appended the database does not own it, so it is disposed here if any
        // property assignment throws.
        try
        {
            text.SetDatabaseDefaults(database);
            text.LayerId = preview.LayerId;
            text.TextStyleId = preview.StyleId;
            text.Normal = Vector(preview.Options.Normal);
            text.Direction = Vector(preview.Options.Direction);
            text.Location = StatisticsCad.Point(position);
            text.TextHeight = preview.Options.Height;
            text.Contents = Escape(preview.Texts[index]);
            return text;
        }
        catch
        {
            text.Dispose();
            throw;
        }
    }

    private static void ValidateText(MText text, StatisticsLabelPreview preview, StatisticsPoint position,
        string contents)
    {
        // Positions and height are compared with Near. Normal and direction are compared as unit
        // vectors whose difference must be at most 1e-10 in length.
        if (text.LayerId != preview.LayerId || text.TextStyleId != preview.StyleId ||
            !Near(text.Location.X, position.X) || !Near(text.Location.Y, position.Y) ||
            !Near(text.Location.Z, position.Z) || !Near(text.TextHeight, preview.Options.Height) ||
            text.Contents != contents ||
            (text.Normal.GetNormal() - Vector(preview.Options.Normal).GetNormal()).Length > DirectionTolerance ||
            (text.Direction.GetNormal() - Vector(preview.Options.Direction).GetNormal()).Length > DirectionTolerance)
            throw new InvalidOperationException("标记写后读回不一致，已回滚整批。");
    }

    private static bool Near(double actual, double expected)
        => QuantityRules.Finite(actual) &&
           Math.Abs(actual - expected) <= ReadbackRoundoffFactor * Math.Max(1, Math.Abs(expected));

    private static Vector3d Vector(StatisticsPoint value) => new(value.X, value.Y, value.Z);
    private static bool Finite(Vector3d value) => QuantityRules.Finite(value.X) && QuantityRules.Finite(value.Y) && QuantityRules.Finite(value.Z);
    private static string Escape(string value)
        => value.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}")
            .Replace("%", "\\U+0025").Replace("\r\n", "\n").Replace("\n", "\\P");

    private static void CheckTargets(LayerTableRecord layer, TextStyleTableRecord style)
    {
        // Rejects a locked or dependent layer, and a dependent, shape-file or annotative text
        // style.
        if (layer.IsLocked || layer.IsDependent || style.IsDependent || style.IsShapeFile ||
            style.Annotative == AnnotativeStates.True)
            throw new InvalidOperationException("锁定/从属图层、形状字体或注释性样式不能用于本次普通文字标记。");
    }

    private static string TargetState(LayerTableRecord layer, TextStyleTableRecord style)
    {
        // This combined state string is compared at prepare time, at the start of apply, and again
        // before commit.
        return StoredStateFiler.Read(layer) + "|" + StoredStateFiler.Read(style);
    }
}
