/*
 * Turns one entity, opened read-only inside the caller's transaction, into a SelectionQueryRow.
 * Read rejects non-entities, objects not owned by a layout block, and proxy or custom classes,
 * then reads each requested field through ReadField, recording per-field failures as error text
 * instead of aborting. The snapshot is evaluated against the expression, and any error outranks
 * the result when the status is chosen. Pack length-prefixes strings, so the row stamp
 * fingerprints key, owner, layout, layer, visibility, lock, status and every captured value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Selection.Query.Calculation;
using Alrato.CAD.Kit.Selection.Query.Models;
using System.Globalization;
using System.Text;

namespace Alrato.CAD.Kit.Selection.Query.Services;

internal static class SelectionSnapshotReader
{
    /// <summary>
    /// The transaction must stay open for the whole call, and only cancellation escapes the
    /// per-field loop.
    /// </summary>
    internal static SelectionQueryRow Read(Transaction tr, ObjectId id,
        IReadOnlyList<SelectionField> fields, SelectionQueryOptions options,
        SelectionExpression expression)
    {
        string key = id.Handle.ToString();
        Dictionary<SelectionField, SelectionValue> values = new();
        List<string> errors = new();
        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
        if (obj is not Entity entity)
            return Unsupported(id, key, "不是图形实体。");
        // An owner that is not a layout block record means a nested or attached object, reported
        // with null owner and layer ids.
        if (tr.GetObject(entity.OwnerId, OpenMode.ForRead) is not BlockTableRecord owner ||
            !owner.IsLayout)
            return Unsupported(id, key, "只查询模型/纸空间顶层，不返回嵌套成员或附属属性。");
        // IsLayout guarantees LayoutId refers to a Layout, which makes the cast valid.
        string layoutName = ((Layout)tr.GetObject(owner.LayoutId,
            OpenMode.ForRead)).LayoutName;
        string dxf = entity.GetRXClass().DxfName;
        // Unsupported custom types still get owner, layout and layer, but an empty snapshot and no
        // evaluation.
        if (!IsStockEntity(entity))
            return new SelectionQueryRow(id, entity.OwnerId, layoutName, key,
                SelectionObjectStatus.Unsupported, false, entity.LayerId,
                "代理或未支持的自定义类型：" + dxf, new SelectionEntitySnapshot(key, values),
                Pack(key, entity.OwnerId.Handle.ToString(), layoutName, "Unsupported", dxf));

        LayerTableRecord layer =
            (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
        // A null result means the field does not apply to this entity and is left out of values,
        // which the Unknown summary calls missing or not applicable.
        foreach (SelectionField field in fields)
            try
            {
                SelectionValue? value = ReadField(tr, entity, layer, dxf, field,
                    options);
                if (value is not null)
                    values.Add(field, value);
            }
            catch (OperationCanceledException) { throw; }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus.ToString().EndsWith("UserBreak", StringComparison.OrdinalIgnoreCase))
            { throw new OperationCanceledException("CAD 中断了字段读取。", ex); }
            catch (Exception ex)
            {
                string message = SelectionFieldNames.Label(field) + "：" + ex.Message;
                errors.Add(message);
                System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit][SelectionQuery][Read][" + key + "] " + message);
            }

        SelectionEntitySnapshot snapshot = new(key, values, errors);
        SelectionTruth truth = SelectionQueryEvaluator.EvaluateNormalized(snapshot,
            expression, options);
        // One failed field makes the row ReadFailed even when the expression evaluated to True.
        SelectionObjectStatus status = errors.Count > 0 ? SelectionObjectStatus.ReadFailed :
            truth == SelectionTruth.True ? SelectionObjectStatus.Matched :
            truth == SelectionTruth.Unknown ? SelectionObjectStatus.Unknown :
            SelectionObjectStatus.NotMatched;
        // Layer lock is stamped separately and does not affect visibility.
        bool visible = entity.Visible && !layer.IsOff && !layer.IsFrozen;
        // Values are ordered by field so the summary text is stable.
        string summary = errors.Count > 0 ? string.Join("; ", errors) :
            status == SelectionObjectStatus.Matched ?
                string.Join("; ", values.OrderBy(x => x.Key).Select(x =>
                    SelectionFieldNames.Label(x.Key) + "=" + Display(x.Value))) :
            status == SelectionObjectStatus.Unknown ?
            "条件所需属性缺失/不适用，NOT 不将未知变成命中。" : "";
        // Because every part is length-prefixed, two reads give equal stamps only when all these
        // parts agree.
        string stamp = Pack(key, entity.OwnerId.Handle.ToString(), layoutName,
            entity.LayerId.Handle.ToString(), visible.ToString(),
            layer.IsLocked.ToString(), status.ToString(), SnapshotStamp(snapshot));
        return new SelectionQueryRow(id, entity.OwnerId, layoutName, key, status, visible,
            entity.LayerId, summary, snapshot, stamp);
    }

    /// <summary>
    /// Returns null where the field does not apply, using NaN as the non-text marker for height;
    /// dynamic block references report the dynamic definition's name and handle instead of the
    /// anonymous record's.
    /// </summary>
    private static SelectionValue? ReadField(Transaction tr, Entity entity,
        LayerTableRecord layer, string dxf, SelectionField field,
        SelectionQueryOptions options) => field switch
        {
            SelectionField.EntityType => new SelectionValue(SelectionValueKind.Text, dxf, 0, ""),
            SelectionField.Layer => Symbol(layer.Name, entity.LayerId),
            SelectionField.Color => EntityColor(entity, layer, options),
            SelectionField.Linetype => ((LinetypeTableRecord)tr.GetObject(
                options.ColorMode == SelectionColorMode.ResolveByLayer &&
                entity.LinetypeId == entity.Database.ByLayerLinetype
                    ? layer.LinetypeObjectId : entity.LinetypeId,
                OpenMode.ForRead)) is { } lt
                    ? Symbol(lt.Name, lt.ObjectId) : null,
            SelectionField.BlockName => entity is BlockReference block
                ? Symbol(((BlockTableRecord)tr.GetObject(block.IsDynamicBlock
                    ? block.DynamicBlockTableRecord : block.BlockTableRecord,
                    OpenMode.ForRead)).Name, block.IsDynamicBlock
                    ? block.DynamicBlockTableRecord : block.BlockTableRecord)
                : null,
            SelectionField.DimensionStyle => entity is Dimension d
                ? Symbol(((DimStyleTableRecord)tr.GetObject(d.DimensionStyle,
                    OpenMode.ForRead)).Name, d.DimensionStyle) : null,
            SelectionField.TextStyle => entity switch
            {
                DBText txt => Style(tr, txt.TextStyleId),
                MText txt => Style(tr, txt.TextStyleId),
                _ => null
            },
            SelectionField.TextHeight =>
                (entity is DBText txt ? txt.Height :
                entity is MText mt ? mt.TextHeight : double.NaN) is var height &&
                !double.IsNaN(height)
                    ? new SelectionValue(SelectionValueKind.Number, "", height, "") : null,
            SelectionField.LineWeight => new SelectionValue(SelectionValueKind.LineWeight,
                entity.LineWeight.ToString(), 0, ""),
            SelectionField.HatchPattern => entity is Hatch h ?
                new SelectionValue(SelectionValueKind.Pattern, h.PatternName, 0,
                    Pack(h.PatternName, h.PatternType.ToString(), h.IsSolidFill.ToString())) { Category = h.PatternType.ToString(), IsSolid = h.IsSolidFill } : null,
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };
    /// <summary>
    /// The record name becomes the text and the handle string the identity.
    /// </summary>
    private static SelectionValue Symbol(string name, ObjectId id) =>
        new(SelectionValueKind.Symbol, name, 0, id.Handle.ToString());
    /// <summary>
    /// A null style id yields no value rather than a failed read.
    /// </summary>
    private static SelectionValue? Style(Transaction tr, ObjectId id) => id.IsNull
        ? null
        : Symbol(((TextStyleTableRecord)tr.GetObject(id,
            OpenMode.ForRead)).Name, id);

    /// <summary>
    /// Only a ByLayer colour is replaced, and only in ResolveByLayer mode; ByBlock stays ByBlock.
    /// </summary>
    private static SelectionValue EntityColor(Entity entity, LayerTableRecord layer,
        SelectionQueryOptions options)
    {
        using Autodesk.AutoCAD.Colors.Color color = entity.Color;
        if (options.ColorMode == SelectionColorMode.ResolveByLayer && color.IsByLayer)
        {
            using Autodesk.AutoCAD.Colors.Color layerColor = layer.Color;
            return ColorValue(layerColor);
        }
        return ColorValue(color);
    }

    /// <summary>
    /// Gives ByLayer, ByBlock, ACI:n or RGB:r,g,b, for example RGB:255,0,0; any other colour method
    /// throws and becomes a Color field error.
    /// </summary>
    private static SelectionValue ColorValue(Autodesk.AutoCAD.Colors.Color color)
    {
        string text = color.IsByLayer ? "ByLayer" :
            color.IsByBlock ? "ByBlock" :
            color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByAci
                ? "ACI:" + color.ColorIndex.ToString(CultureInfo.InvariantCulture) :
            color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor
                ? string.Format(CultureInfo.InvariantCulture, "RGB:{0},{1},{2}",
                    color.Red, color.Green, color.Blue) :
            throw new NotSupportedException("不支持的颜色方法：" +
                color.ColorMethod.ToString());
        return new SelectionValue(SelectionValueKind.Color, text, 0, "");
    }

    /// <summary>
    /// Rejected objects get an empty layout name, visibility false and a stamp made only of key and
    /// message.
    /// </summary>
    private static SelectionQueryRow Unsupported(ObjectId id, string key, string message)
    {
        return new SelectionQueryRow(id, ObjectId.Null, "", key,
            SelectionObjectStatus.Unsupported, false, ObjectId.Null, message,
            new SelectionEntitySnapshot(key,
                new Dictionary<SelectionField, SelectionValue>()),
            Pack(key, message));
    }

    /// <summary>
    /// Round-trip R format keeps the display text parseable back to the same double.
    /// </summary>
    internal static string Display(SelectionValue value) =>
        value.Kind == SelectionValueKind.Number
            ? value.Number.ToString("R", CultureInfo.InvariantCulture)
            : value.Text;
    /// <summary>
    /// Each entry packs every value member, with a null IsSolid written as an empty string.
    /// </summary>
    internal static string SnapshotStamp(SelectionEntitySnapshot snapshot) => Pack(
        snapshot.Key, string.Concat(snapshot.Values.OrderBy(x => x.Key).Select(x => Pack(
            x.Key.ToString(), x.Value.Kind.ToString(), x.Value.Text,
            x.Value.Number.ToString("R", CultureInfo.InvariantCulture),
            x.Value.Identity, x.Value.Category, x.Value.IsSolid?.ToString() ?? "")))
        , string.Concat(snapshot.Errors.Select(x => Pack(x))));

    /// <summary>
    /// Each part is written as its length, a colon and the text, so Pack("ab","c") gives 2:ab1:c
    /// and no content can make different part lists collide.
    /// </summary>
    internal static string Pack(params string[] values)
    {
        StringBuilder sb = new();
        foreach (string value in values)
            sb.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(value);
        return sb.ToString();
    }

    /// <summary>
    /// Stock means not a proxy, a managed type from Entity's assembly, and a registered RX class
    /// name equal to the object's runtime RX class, which rejects custom classes surfaced through a
    /// stock wrapper.
    /// </summary>
    private static bool IsStockEntity(Entity entity)
    {
        if (entity is ProxyEntity || entity.GetType().Assembly !=
                typeof(Entity).Assembly)
            return false;
        try
        {
            Autodesk.AutoCAD.Runtime.RXClass? metadata =
                Autodesk.AutoCAD.Runtime.RXObject.GetClass(entity.GetType());
            return metadata is not null &&
                metadata.Name == entity.GetRXClass().Name;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            // A failed metadata lookup is logged and treated as unsupported.
            System.Diagnostics.Debug.WriteLine(
                "[Alrato.CAD.Kit][SelectionQuery][UnsupportedClass] " + ex);
            return false;
        }
    }
}
