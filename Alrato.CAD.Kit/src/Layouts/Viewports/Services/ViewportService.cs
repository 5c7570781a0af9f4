/*
 * Reads paper-space layouts and plans viewport creation and edits in two phases, then applies
 * them. The Analyze methods open a transaction that is never committed, check the inputs and
 * compute placements or a proposed projection. They record what they read in a preview that also
 * holds witnesses of the touched objects. ApplyCreate and ApplyEdit take that preview, confirm it
 * came from the same database instance, and re-check the witnesses and the layout, layer and
 * member state before writing. After writing they read everything back and commit only if every
 * check passes. The service keeps no state, so each Apply needs a preview from the matching
 * Analyze call on the same database.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Layouts.Viewports.Calculation;
using Alrato.CAD.Kit.Layouts.Viewports.Models;

namespace Alrato.CAD.Kit.Layouts.Viewports.Services;

public sealed class ViewportService
{
    /// <summary>
    /// Returns every non-model layout with its paper millimetres per unit, sorted by tab order. The
    /// transaction is only read from and is disposed without a commit.
    /// </summary>
    public IReadOnlyList<ViewportLayoutInfo> ReadLayouts(Database database)
    {
        ViewportCad.RequireDatabase(database);
        using Transaction tr = database.TransactionManager.StartTransaction();
        List<(int Order, ViewportLayoutInfo Layout)> data = [];
        DBDictionary dict = (DBDictionary)tr.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry entry in dict)
        {
            Layout layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
            if (layout.ModelType) continue;
            // Millimetres map to 1 and inches to 25.4. Any other plot unit gives null, while its
            // name is still passed on as text.
            double? paperUnits = layout.PlotPaperUnits is PlotPaperUnit.Millimeters ? 1 : layout.PlotPaperUnits is PlotPaperUnit.Inches ? 25.4 : null;
            data.Add((layout.TabOrder, new ViewportLayoutInfo(layout.LayoutName, paperUnits, layout.PlotPaperUnits.ToString())));
        }
        // Sorting by TabOrder makes the result follow the tab sequence rather than the order in
        // which the dictionary is enumerated.
        return Array.AsReadOnly(data.OrderBy(x => x.Order).Select(x => x.Layout).ToArray());
    }
    public ViewportCreationPreview AnalyzeCreate(Database database, IEnumerable<ViewportCreationInput> inputs,
        string layoutName, bool newLayout, ViewportCreateOptions options, ViewportWriteOptions writeOptions,
        CancellationToken cancellationToken = default)
    {
        ViewportCad.RequireDatabase(database);
        if (inputs is null) throw new ArgumentNullException(nameof(inputs));
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (writeOptions is null) throw new ArgumentNullException(nameof(writeOptions));
        // Taking one item past the 256 limit detects an oversized batch without enumerating the
        // whole sequence. For example, 300 inputs yield 257 items and are rejected.
        ViewportCreationInput[] array = [.. inputs.Take(257)];
        if (array.Length == 0 || array.Length > 256) throw new ArgumentException("本批范围数量必须在 1～256 之间。");
        ValidateName(layoutName); ValidateName(writeOptions.LayerName);
        // The scale is computed before any database access, so a bad ratio fails early. It is used
        // below to turn the paper tolerance into a model tolerance.
        double scale = ViewportGeometry.CustomScale(options.ModelMillimetersPerUnit, options.PaperMillimetersPerUnit,
            options.ScaleNumerator, options.ScaleDenominator);

        using Transaction tr = database.TransactionManager.StartTransaction();
        ObjectId existingLayout = ViewportCad.FindLayout(database, tr, layoutName);
        // A new layout must not already exist, and an existing target must be found. Nothing is
        // overwritten or merged.
        if (newLayout && !existingLayout.IsNull) throw new InvalidOperationException("已存在同名布局；不会覆盖或合并：" + layoutName);
        if (!newLayout && existingLayout.IsNull) throw new InvalidOperationException("目标布局不存在：" + layoutName);
        ViewportWitness witness = new(); ObjectId[] members = [];
        // New layouts accept only exactly 1 or 25.4, because CreateLayout maps 1 to millimetres
        // and every other value to inches.
        if (!newLayout)
        {
            Layout layout = (Layout)tr.GetObject(existingLayout, OpenMode.ForRead);
            if (layout.ModelType) throw new ArgumentException("目标不能是模型布局。");
            ValidatePaperUnits(layout, options.PaperMillimetersPerUnit);
            witness.Add(tr, existingLayout);
            // This member snapshot goes into the preview, and ApplyCreate requires the layout to
            // hold exactly this set.
            members = [.. ((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>()];
            foreach (ObjectId id in members) witness.Add(tr, id);
        }
        else if (options.PaperMillimetersPerUnit != 1 && options.PaperMillimetersPerUnit != 25.4)
            throw new ArgumentException("新布局的纸面单位须明确为毫米或英寸。");
        LayerTable layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        // CreateLayer must match the layer's absence. A missing layer needs CreateLayer, and an
        // existing one forbids it, so the flag is true exactly when the layer is missing.
        ObjectId layer = layers.Has(writeOptions.LayerName) ? layers[writeOptions.LayerName] : ObjectId.Null;
        if (layer.IsNull && !writeOptions.CreateLayer) throw new InvalidOperationException("输出图层不存在，需明确授权新建。");
        if (!layer.IsNull)
        {
            if (writeOptions.CreateLayer) throw new InvalidOperationException("同名图层已存在；请取消新建授权并选择已有图层。");
            ViewportCad.RequireLayer((LayerTableRecord)tr.GetObject(layer, OpenMode.ForRead));
            witness.Add(tr, layer);
        }
        List<ViewportRange> ranges = [];
        foreach (ViewportCreationInput input in array)
        {
            ViewportCad.CheckCancellation(cancellationToken);
            if (input is null) throw new ArgumentException("范围不能为 null。");
            // A boundary object is read and witnessed. Otherwise the explicit Range is used, and
            // an input with neither throws. Cancellation is checked once per input.
            if (!input.BoundaryId.IsNull)
            {
                // The tolerance is divided by the scale to move it into model units. For example,
                // 0.001 paper units at scale 0.01 gives 0.1 model units.
                ranges.Add(ViewportCad.Boundary(database, tr, input.BoundaryId, "边界 " + input.BoundaryId.Handle, options.PaperTolerance / scale, true));
                witness.Add(tr, input.BoundaryId);
            }
            else ranges.Add(input.Range ?? throw new ArgumentException("缺少边界或明确范围。"));
        }
        IReadOnlyList<ViewportPlacement> placements = ViewportGeometry.Create(ranges, options);
        ViewportCad.CheckCancellation(cancellationToken);
        Debug.WriteLine($"[Alrato.CAD.Kit.Viewports][AnalyzeCreate] layout={layoutName},new={newLayout},count={placements.Count},scale={scale:R}");
        // existingLayout is Null for a new layout and layer is Null when the layer must be
        // created. ApplyCreate compares its fresh lookups against these values.
        return new ViewportCreationPreview(database, layoutName, newLayout, existingLayout, layer, placements,
            options, writeOptions, witness, Array.AsReadOnly(members));
    }

    public ViewportCreationResult ApplyCreate(Database database, ViewportCreationPreview preview,
        CancellationToken cancellationToken = default)
    {
        ViewportCad.RequireDatabase(database, write: true);
        // Comparing the native object pointer ties the preview to this exact database instance,
        // not just to an equal-looking one.
        if (preview is null || preview.DatabaseIdentity != database.UnmanagedObject) throw new ArgumentException("计划不属于当前数据库。");
        ViewportCad.CheckCancellation(cancellationToken);
        using Transaction tr = database.TransactionManager.StartTransaction();
        preview.Witness.Verify(database, tr, cancellationToken);
        ObjectId foundLayout = ViewportCad.FindLayout(database, tr, preview.LayoutName);
        // && binds tighter than ||. A new layout fails if its name now exists, and an existing
        // layout fails if the name resolves to a different id.
        if (preview.NewLayout && !foundLayout.IsNull || !preview.NewLayout && foundLayout != preview.LayoutId) throw new InvalidOperationException("预览后的布局名称或标识已变化，请重新预检。");
        LayerTable layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        ObjectId currentLayer = layers.Has(preview.WriteOptions.LayerName) ? layers[preview.WriteOptions.LayerName] : ObjectId.Null;
        // A Null LayerId must still be Null here. This is the only case where a layer is created
        // below.
        if (currentLayer != preview.LayerId) throw new InvalidOperationException("预览后的输出图层已变化，请重新预检。");
        ObjectId layerId = currentLayer;
        if (layerId.IsNull)
        {
            layers.UpgradeOpen(); LayerTableRecord record = new() { Name = preview.WriteOptions.LayerName, IsPlottable = preview.WriteOptions.NewLayerPlottable };
            layerId = layers.Add(record); tr.AddNewlyCreatedDBObject(record, true);
        }
        else ViewportCad.RequireLayer((LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead));
        ObjectId layoutId = preview.NewLayout ? CreateLayout(database, tr, preview.LayoutName, preview.Options.PaperMillimetersPerUnit) : preview.LayoutId;
        Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
        BlockTableRecord paperSpace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        HashSet<ObjectId> currentMembers = [.. paperSpace.Cast<ObjectId>()];
        // For an existing layout, the current members must equal the analysed snapshot exactly.
        // Any added or removed entity aborts the batch.
        if (!preview.NewLayout && !currentMembers.SetEquals(preview.ExistingMembers)) throw new InvalidOperationException("目标布局成员已变化，请重新预检。");
        List<ObjectId> viewportIds = [];
        List<ObjectId> clipIds = [];
        // Each placement adds one viewport in order, so viewportIds[i] matches Placements[i] in
        // the read-back loop.
        foreach (ViewportPlacement placement in preview.Placements)
        {
            ViewportCad.CheckCancellation(cancellationToken);
            ViewportProjection p = placement.Projection;
            Autodesk.AutoCAD.DatabaseServices.Viewport actual = new();
            actual.SetDatabaseDefaults(database); paperSpace.AppendEntity(actual); tr.AddNewlyCreatedDBObject(actual, true);
            actual.LayerId = layerId;
            actual.Width = p.PaperWidth; actual.Height = p.PaperHeight; actual.CenterPoint = ViewportCad.Point(p.PaperCenter);
            // The view height is the paper height divided by the scale. For example, a height of
            // 100 at scale 0.02 gives a view of 5000 model units.
            actual.ViewDirection = Vector3d.ZAxis; actual.ViewTarget = ViewportCad.Point(p.Target); actual.ViewHeight = p.PaperHeight / p.CustomScale;
            ViewportCad.AssignView(actual, p);
            if (placement.ClipPoints.Count > 0)
            {
                // The clip is a closed polyline with zero bulge and width on the output layer,
                // appended to the same paper space and linked through NonRectClipEntityId.
                Polyline clip = new() { Closed = true }; clip.SetDatabaseDefaults(database); clip.LayerId = layerId;
                for (int i = 0; i < placement.ClipPoints.Count; i++) clip.AddVertexAt(i, new Point2d(placement.ClipPoints[i].X, placement.ClipPoints[i].Y), 0, 0, 0);
                paperSpace.AppendEntity(clip); tr.AddNewlyCreatedDBObject(clip, true);
                actual.NonRectClipEntityId = clip.ObjectId; actual.NonRectClipOn = true; clipIds.Add(clip.ObjectId);
            }
            actual.Locked = preview.WriteOptions.Locked;
            // The projection is checked once right after writing and again after all viewports
            // exist, so later writes cannot silently disturb earlier viewports.
            viewportIds.Add(actual.ObjectId); ViewportCad.VerifyProjection(actual, p, preview.Options.PaperTolerance);
        }
        // The witnesses are verified a second time after the writes, so a change made while
        // writing aborts the batch too.
        preview.Witness.Verify(database, tr, cancellationToken);
        LayerTableRecord currentRecord = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
        ViewportCad.RequireLayer(currentRecord);
        // The plottable flag is compared only when the layer was created here. The name must still
        // resolve to the layer that was used.
        if (!layers.Has(preview.WriteOptions.LayerName) || layers[preview.WriteOptions.LayerName] != layerId
            || preview.WriteOptions.CreateLayer && currentRecord.IsPlottable != preview.WriteOptions.NewLayerPlottable)
            throw new InvalidOperationException("输出图层名称或新层打印属性读回不一致，整批回滚。");
        // Paper space must hold exactly the previous members plus the new viewports and clips,
        // with nothing extra.
        if (!paperSpace.Cast<ObjectId>().ToHashSet().SetEquals(currentMembers.Concat(viewportIds).Concat(clipIds)))
            throw new InvalidOperationException("生成期间布局新增了计划之外对象，整批回滚。");
        for (int i = 0; i < viewportIds.Count; i++)
        {
            Autodesk.AutoCAD.DatabaseServices.Viewport actual = (Autodesk.AutoCAD.DatabaseServices.Viewport)tr.GetObject(viewportIds[i], OpenMode.ForRead);
            ViewportCad.VerifyProjection(actual, preview.Placements[i].Projection, preview.Options.PaperTolerance);
            if (actual.LayerId != layerId || actual.Locked != preview.WriteOptions.Locked) throw new InvalidOperationException("视口图层或锁定读回不一致。");
            if (preview.Placements[i].ClipPoints.Count > 0)
            {
                if (!actual.NonRectClipOn || !clipIds.Contains(actual.NonRectClipEntityId))
                    throw new InvalidOperationException("裁剪关系读回失败。");
                if (((Entity)tr.GetObject(actual.NonRectClipEntityId, OpenMode.ForRead)).LayerId != layerId)
                    throw new InvalidOperationException("裁剪边界输出图层读回不一致，整批回滚。");
                // The clip is read back from the database and compared with SequenceEqual, so both
                // the vertex values and their order must match the plan.
                ViewportRange actualClip = ViewportCad.Boundary(database, tr, actual.NonRectClipEntityId, "裁剪", preview.Options.PaperTolerance, false);
                if (!actualClip.Points.SequenceEqual(preview.Placements[i].ClipPoints)) throw new InvalidOperationException("裁剪顶点或顺序读回失败。");
            }
            else if (actual.NonRectClipOn || !actual.NonRectClipEntityId.IsNull)
                throw new InvalidOperationException("矩形视口出现了计划之外的裁剪，整批回滚。");
        }
        // Commit is the last step. Any throw before it leaves the transaction uncommitted, so
        // disposing it discards the whole batch.
        ViewportCad.CheckCancellation(cancellationToken); tr.Commit();
        Debug.WriteLine($"[Alrato.CAD.Kit.Viewports][CommitCreate] layout={preview.LayoutName},viewports={viewportIds.Count},clips={clipIds.Count}");
        return new ViewportCreationResult(layoutId, viewportIds, clipIds);
    }

    /// <summary>
    /// Reads a viewport's projection inside a transaction that is disposed without a commit.
    /// </summary>
    public ViewportProjection ReadProjection(Database database, ObjectId viewportId)
    {
        ViewportCad.RequireDatabase(database);
        using Transaction tr = database.TransactionManager.StartTransaction();
        return ViewportCad.Read(ViewportCad.RequireViewport(database, tr, viewportId));
    }

    /// <summary>
    /// Each of the three edit planners passes only a projection transform to AnalyzeEdit. The
    /// default paper tolerance is .001.
    /// </summary>
    public ViewportEditPreview AnalyzeTranslate(Database database, ObjectId viewportId,
        ViewportPoint model, ViewportPoint paper, double paperTolerance = .001)
        => AnalyzeEdit(database, viewportId, x => ViewportGeometry.Translate(x, model, paper), paperTolerance);

    public ViewportEditPreview AnalyzeAlign(Database database, ObjectId viewportId,
        ViewportPoint model1, ViewportPoint model2, ViewportPoint paper1, ViewportPoint paper2, double paperTolerance = .001)
        => AnalyzeEdit(database, viewportId, x => ViewportGeometry.Align(x, model1, model2, paper1, paper2, paperTolerance), paperTolerance);

    public ViewportEditPreview AnalyzeScale(Database database, ObjectId viewportId, double customScale, double paperTolerance = .001)
        => AnalyzeEdit(database, viewportId, x => ViewportGeometry.SetScale(x, customScale), paperTolerance);

    /// <summary>
    /// Applies a planned edit to one viewport. The checks run in the same order as ApplyCreate:
    /// binding, witness, write, read-back, commit.
    /// </summary>
    public void ApplyEdit(Database database, ViewportEditPreview preview, CancellationToken cancellationToken = default)
    {
        ViewportCad.RequireDatabase(database, write: true);
        if (preview is null || preview.DatabaseIdentity != database.UnmanagedObject) throw new ArgumentException("计划不属于当前数据库。");
        using Transaction tr = database.TransactionManager.StartTransaction();
        preview.Witness.Verify(database, tr, cancellationToken);
        Autodesk.AutoCAD.DatabaseServices.Viewport actual = ViewportCad.RequireViewport(database, tr, preview.ViewportId);
        // The annotation state is compared before the write and again after AssignView. A change
        // that appears only after the write is caught by the second check.
        if (ViewportCad.AnnotationState(actual) != preview.AnnotationState) throw new InvalidOperationException("注释比例在预览后已变化，请重新预检。");
        ViewportCad.RequireLayer((LayerTableRecord)tr.GetObject(actual.LayerId, OpenMode.ForRead));
        ((DBObject)actual).UpgradeOpen(); ViewportCad.AssignView(actual, preview.Proposed);
        ViewportCad.CheckCancellation(cancellationToken);
        // Witness is verified before the write and Preserved after it, so the objects recorded in
        // Preserved must still match once the view has been assigned.
        preview.Preserved.Verify(database, tr, cancellationToken);
        ViewportCad.VerifyProjection(actual, preview.Proposed, preview.PaperTolerance);
        if (ViewportCad.AnnotationState(actual) != preview.AnnotationState) throw new InvalidOperationException("原生比例联动改变了未授权注释比例，修改已回滚。");
        // ExpectedState was computed from the proposed projection during analysis. Any other
        // native field that differs now rejects the edit.
        if (ViewportCad.ActualState(actual) != preview.ExpectedState) throw new InvalidOperationException("视口存在未授权的原生字段变化，修改已回滚。");
        ViewportCad.CheckCancellation(cancellationToken); tr.Commit();
        Debug.WriteLine($"[Alrato.CAD.Kit.Viewports][CommitEdit] id={preview.ViewportId.Handle},scale={preview.Proposed.CustomScale:R}");
    }
    /// <summary>
    /// Builds an edit preview from the current projection, the proposed one and two witnesses. The
    /// first witness covers the viewport, its layer, its peers in the layout and its clip. The
    /// second covers the layer, the viewport's owned objects, the layout, the peers and the clip,
    /// but not the viewport itself.
    /// </summary>
    private static ViewportEditPreview AnalyzeEdit(Database db, ObjectId id, Func<ViewportProjection, ViewportProjection> calculate, double tolerance)
    {
        ViewportCad.RequireDatabase(db);
        // The tolerance must be positive and finite. NaN, infinity, zero and negative values are
        // rejected before any database access.
        if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0) throw new ArgumentException("纸面误差预算须为正有限数。");
        using Transaction tr = db.TransactionManager.StartTransaction();
        Autodesk.AutoCAD.DatabaseServices.Viewport actual = ViewportCad.RequireViewport(db, tr, id);
        ViewportProjection current = ViewportCad.Read(actual), proposed = calculate(current);
        ViewportCad.RequireLayer((LayerTableRecord)tr.GetObject(actual.LayerId, OpenMode.ForRead));
        ViewportWitness scope = new(); scope.Add(tr, id); scope.Add(tr, actual.LayerId);
        ViewportWitness exactReferences = new(); exactReferences.Add(tr, actual.LayerId); exactReferences.AddOwned(tr, actual);
        BlockTableRecord paperSpace = (BlockTableRecord)tr.GetObject(((DBObject)actual).OwnerId, OpenMode.ForRead);
        exactReferences.Add(tr, paperSpace.LayoutId);
        // Every other entity in the same paper space is witnessed, so a change to a neighbour
        // invalidates the preview.
        foreach (ObjectId peer in paperSpace.Cast<ObjectId>()) if (peer != id) { scope.Add(tr, peer); exactReferences.Add(tr, peer); }
        if (!actual.NonRectClipEntityId.IsNull) { scope.Add(tr, actual.NonRectClipEntityId); exactReferences.Add(tr, actual.NonRectClipEntityId); }
        return new ViewportEditPreview(db, id, current, proposed, scope, exactReferences, ViewportCad.ExpectedState(actual, proposed), tolerance, ViewportCad.AnnotationState(actual));
    }

    private static ObjectId CreateLayout(Database db, Transaction tr, string name, double paperUnit)
    {
        BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        // Picks the first unused paper-space block name. For example, if suffixes 0 and 1 exist, n
        // becomes 2.
        int n = 0; while (table.Has("*Paper_Space" + n.ToString(CultureInfo.InvariantCulture))) n++;
        BlockTableRecord block = new() { Name = "*Paper_Space" + n.ToString(CultureInfo.InvariantCulture) };
        ObjectId blockId = table.Add(block); tr.AddNewlyCreatedDBObject(block, true);
        Layout layout = new() { LayoutName = name }; layout.AddToLayoutDictionary(db, blockId); tr.AddNewlyCreatedDBObject(layout, true);
        block.LayoutId = layout.ObjectId;
        DBDictionary dictionary = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        int order = 0;
        // The new layout is skipped, so its TabOrder becomes one past the highest existing tab.
        // Tabs 0, 1 and 2 give 3.
        foreach (DBDictionaryEntry entry in dictionary) if (entry.Value != layout.ObjectId) order = Math.Max(order, ((Layout)tr.GetObject(entry.Value, OpenMode.ForRead)).TabOrder);
        layout.TabOrder = order + 1;
        // A unit of 1 selects millimetres and anything else selects inches. The callers allow only
        // 1 or 25.4 through.
        PlotSettingsValidator.Current.SetPlotPaperUnits(layout, paperUnit == 1 ? PlotPaperUnit.Millimeters : PlotPaperUnit.Inches);
        layout.Initialize(); return layout.ObjectId;
    }
    /// <summary>
    /// Blank names are rejected first, before the name is passed to the symbol-name check.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("布局和图层名称不能为空。");
        SymbolUtilityServices.ValidateSymbolName(name, false);
    }
    /// <summary>
    /// Unsupported plot units map to 0 and always fail. Otherwise the requested value must match
    /// exactly, so an inch layout with 1 requested throws and its plot settings stay unchanged.
    /// </summary>
    private static void ValidatePaperUnits(Layout layout, double requested)
    {
        double actual = layout.PlotPaperUnits is PlotPaperUnit.Millimeters ? 1 : layout.PlotPaperUnits is PlotPaperUnit.Inches ? 25.4 : 0;
        if (actual == 0 || actual != requested) throw new ArgumentException("所选纸面单位与目标布局打印单位不一致或单位未支持；不会修改既有打印设置。");
    }
}
