/*
 * Takes snapshots of a dimension source curve and of the output environment (dimension style and
 * layer) inside an open transaction. Unsupported input is rejected with exceptions instead of
 * being adjusted. CreationCurveSourceState.Read turns a polyline into one validated part per
 * segment, and any other entity into a single part. CreationEnvironment.Read resolves the style
 * and layer from the options or from the database's current values, and stores their variables as
 * strings. Each type's Matches compares two snapshots field by field.
 */
using Autodesk.AutoCAD.DatabaseServices;

using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

internal sealed record CreationCurveSourceState(
    ObjectId Id,
    string Key,
    string Description,
    string Stored,
    IReadOnlyList<CreationCurvePart> Parts) {

    internal static CreationCurveSourceState Read(
        Database database,
        Transaction transaction,
        ObjectId id,
        DimensionCreationOptions options,
        CancellationToken token) {

        // Comparing the unmanaged database pointers rejects ids from another open drawing before
        // any object is opened.
        if (id.IsNull || id.IsErased || id.Database.UnmanagedObject != database.UnmanagedObject) {
            throw new ArgumentException("来源无效、已删除或来自其他数据库。");
        }

        var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
        // The `as` cast returns null for non-entities. The owner check rejects entities nested
        // inside blocks; only direct children of the current space pass.
        if (entity is null || entity.OwnerId != database.CurrentSpaceId) {
            throw new NotSupportedException("只支持当前空间顶层原生曲线来源。");
        }

        var curveOptions = new CurveDimensionCreationOptions {
            Frame = options.Frame,
            LengthTolerance = options.LengthTolerance,
            AngularTolerance = options.AngularTolerance
        };

        // An open polyline with 4 vertices gives 3 segments, and a closed one gives 4 because of
        // the closing segment. An open single-vertex polyline gives 0 and is rejected below.
        int count = entity is Polyline polyline
            ? polyline.NumberOfVertices - (polyline.Closed ? 0 : 1)
            : 1;
        if (count <= 0) {
            throw new NotSupportedException("来源没有有效子段。");
        }

        List<CreationCurvePart> parts = [];
        for (int i = 0; i < count; i++) {
            // Cancellation is checked once per segment, so a long polyline can stop partway
            // through.
            DimensionCreationService.Cancel(token);
            CurveCreationGeometry geometry = CurveCreationSourceState.ReadGeometry(
                entity,
                entity is Polyline ? i : null,
                curveOptions);
            string? invalid = CreationSegmentGeometry.Validate(
                geometry,
                options.Frame,
                options.LengthTolerance,
                options.AngularTolerance);
            if (invalid is not null) {
                // The message numbers segments from one, so index 0 is reported as segment 1.
                throw new NotSupportedException($"第 {i + 1} 段：{invalid}");
            }
            parts.Add(new(entity is Polyline ? $"segment:{i}" : "curve", geometry));
        }

        return new(
            id,
            id.Handle.ToString(),
            entity.GetType().Name,
            StoredStateFiler.Read(entity),
            parts.AsReadOnly());
    }

    /// <summary>
    /// Key and Description are not compared. Parts must be equal element by element and in the same
    /// order.
    /// </summary>
    internal bool Matches(CreationCurveSourceState other) =>
        Id == other.Id && Stored == other.Stored && Parts.SequenceEqual(other.Parts);
}

internal sealed record CreationEnvironment(
    ObjectId StyleId,
    ObjectId LayerId,
    string StyleName,
    string LayerName,
    bool LayerOff,
    double MeasurementFactor,
    double PreviewTextHeight,
    double OutputScale,
    bool AutomaticScale,
    string Effective,
    string OutputStyle,
    string Named,
    string Layer,
    IReadOnlyDictionary<ObjectId, string> Dependencies) {
    /// <summary>
    /// Stands in for DIMSCALE when the style's value is 0.
    /// </summary>
    private const double ModelAutomaticScale = 1.0;

    internal static CreationEnvironment Read(
        Database database,
        Transaction transaction,
        DimensionCreationOptions options) {

        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        // TileMode is true on the Model tab. The current space must also be the model space
        // record, so a viewport active inside a layout is still rejected.
        if (!database.TileMode || database.CurrentSpaceId != blocks[BlockTableRecord.ModelSpace]) {
            throw new NotSupportedException("本阶段只在模型标签页创建普通非关联标注，布局/视口另行验收。");
        }

        var styles = (DimStyleTable)transaction.GetObject(database.DimStyleTableId, OpenMode.ForRead);
        if (options.StyleName is not null && !styles.Has(options.StyleName)) {
            throw new ArgumentException($"标注样式不存在：{options.StyleName}");
        }
        // With no style name, the database's current DIMSTYLE is used.
        var styleId = options.StyleName is null
            ? database.Dimstyle
            : styles[options.StyleName];
        var named = (DimStyleTableRecord)transaction.GetObject(styleId, OpenMode.ForRead);
        using var style = ReadStyle(database, named, options);
        if (named.Annotative == AnnotativeStates.True || style.Annotative == AnnotativeStates.True) {
            throw new NotSupportedException("本阶段不创建注释性标注。");
        }
        // Negative values pass this check; they are replaced by 1.0 when the measurement factor is
        // derived below.
        if (!CreationPoint.Finite(style.Dimlfac) || style.Dimlfac == 0.0) {
            throw new NotSupportedException("不能使用非有限或零 DIMLFAC 创建尺寸。");
        }

        LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (options.LayerName is not null && !layerTable.Has(options.LayerName)) {
            throw new ArgumentException($"输出图层不存在：{options.LayerName}");
        }
        ObjectId layerId = options.LayerName is null
            ? database.Clayer
            : layerTable[options.LayerName];
        var layer = (LayerTableRecord)transaction.GetObject(layerId, OpenMode.ForRead);
        if (layer.IsLocked || layer.IsFrozen || layer.IsDependent) {
            throw new InvalidOperationException("输出层已锁定、冻结或来自外部参照，不能创建。");
        }

        // For example, a DIMLFAC of -2 gives a measurement factor of 1.0, while 0.5 stays 0.5.
        double measurement = style.Dimlfac > 0d ? style.Dimlfac : 1.0;

        // These variables are serialized before DIMSCALE is replaced, so Effective still records 0
        // for a style that uses automatic scaling.
        string effectiveVariables = CreationStyleState.DimensionVariables(style);
        bool automatic = style.Dimscale == 0.0;
        if (automatic) {
            style.Dimscale = ModelAutomaticScale;
        }
        // For example, DIMTXT 2.5 with DIMSCALE 0 becomes 2.5 × 1.0 = 2.5.
        double previewText = style.Dimtxt * style.Dimscale;
        if (!CreationPoint.Finite(previewText) || previewText <= 0.0) {
            throw new NotSupportedException("当前样式的文字高度或总体比例无效。");
        }
        // OutputStyle is serialized after the DIMSCALE replacement, so it can differ from
        // Effective. Named comes from the table record rather than the working copy.
        return new(
            styleId,
            layerId,
            named.Name,
            layer.Name,
            layer.IsOff,
            measurement,
            previewText,
            style.Dimscale,
            automatic,
            effectiveVariables,
            CreationStyleState.DimensionVariables(style),
            CreationStyleState.DimensionVariables(named),
            CreationStyleState.Layer(layer),
            CreationStyleState.Dependencies(transaction, style, named));
    }

    /// <summary>
    /// With no style name, the database's current style data is returned, including any current
    /// overrides. Otherwise a clone of the named record is returned. The caller owns the result and
    /// disposes it.
    /// </summary>
    internal static DimStyleTableRecord ReadStyle(
        Database database,
        DimStyleTableRecord named,
        DimensionCreationOptions options) => options.StyleName is null
            ? database.GetDimstyleData()
            : (DimStyleTableRecord)named.Clone();

    /// <summary>
    /// Names, LayerOff, the numeric fields and OutputStyle are not compared directly. Dependencies
    /// match only when both dictionaries hold the same keys with equal values.
    /// </summary>
    internal bool Matches(CreationEnvironment other) =>
        StyleId == other.StyleId &&
        LayerId == other.LayerId &&
        Effective == other.Effective &&
        Named == other.Named &&
        Layer == other.Layer &&
        Dependencies.Count == other.Dependencies.Count &&
        Dependencies.All(pair =>
            other.Dependencies.TryGetValue(pair.Key, out string? value) && value == pair.Value);
}
