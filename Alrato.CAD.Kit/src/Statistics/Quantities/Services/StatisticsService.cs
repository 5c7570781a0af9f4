/*
 * Reads quantities from an AutoCAD database: curve lengths, areas bounded by picked, drawn or
 * selected outlines, and block reference counts grouped by attribute and dynamic property values.
 * The public entry points build or receive a StatisticsRequest and all pass through AnalyzeCore,
 * which opens one transaction, gathers items and diagnostics, and writes an evidence text of
 * units, kind, handles, object states and values that is hashed into the record. ValidateRecords
 * later re-runs each saved request and demands identical evidence, and Summarize calls it before
 * grouping records by kind and re-checking area records against each other. AutoCAD, argument and
 * invalid-operation exceptions are turned into diagnostics where a single item can be skipped.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using System.Globalization;
using System.Text;
using CADException = Autodesk.AutoCAD.Runtime.Exception;

namespace Alrato.CAD.Kit.Statistics.Quantities.Services
{
    public sealed class StatisticsService
    {
        /// <summary>
        /// Known INSUNITS values map to the predefined units; any other value becomes a unit named
        /// by the enum text with its factor to metres, so for example UnitsValue.Yards yields
        /// "Yards" with the yard-to-metre factor from UnitsConverter.
        /// </summary>
        public QuantityUnit ReadDrawingUnit(Database database)
        {
            StatisticsCad.Guard(database);
            return database.Insunits switch
            {
                UnitsValue.Undefined => QuantityUnit.Undefined,
                UnitsValue.Millimeters => QuantityUnit.Millimetres,
                UnitsValue.Centimeters => QuantityUnit.Centimetres,
                UnitsValue.Meters => QuantityUnit.Metres,
                UnitsValue.Inches => QuantityUnit.Inches,
                UnitsValue.Feet => QuantityUnit.Feet,
                _ => new QuantityUnit(database.Insunits.ToString(), UnitsConverter.GetConversionFactor(database.Insunits, UnitsValue.Meters))
            };
        }

        /// <summary>
        /// Each Measure overload turns an ObjectId selection into a "selected" request in the
        /// database's current space through Selection; this one and the first MeasureAreas overload
        /// pass no editor, so only non-point input works through them.
        /// </summary>
        public QuantityRecord MeasureLengths(Database database, IEnumerable<ObjectId> ids, QuantityOptions options, CancellationToken cancellationToken = default)
            => Analyze(database, Selection(database, QuantityKind.Length, ids, options), cancellationToken: cancellationToken);

        /// <summary>
        /// Without an explicit mode, Selection falls back to AreaMeasureMode.NetRegion.
        /// </summary>
        public QuantityRecord MeasureAreas(Database database, IEnumerable<ObjectId> ids, QuantityOptions options, CancellationToken cancellationToken = default)
            => Analyze(database, Selection(database, QuantityKind.Area, ids, options), cancellationToken: cancellationToken);

        public QuantityRecord MeasureAreas(Database database, IEnumerable<ObjectId> ids, AreaMeasureMode mode, QuantityOptions options, CancellationToken cancellationToken = default)
            => Analyze(database, Selection(database, QuantityKind.Area, ids, options, mode), cancellationToken: cancellationToken);

        /// <summary>
        /// Rejects any request whose kind is not Blocks before doing any database work.
        /// </summary>
        public QuantityRecord CountBlocks(Database database, StatisticsRequest request, CancellationToken cancellationToken = default)
        {
            if (request.Kind != QuantityKind.Blocks) throw new ArgumentException("请求不是块数量统计。");
            return Analyze(database, request, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Public analysis runs the shared core with no area callback, so captured area geometry is
        /// disposed once loops are read.
        /// </summary>
        public QuantityRecord Analyze(Database database, StatisticsRequest request, Editor? editor = null, CancellationToken cancellationToken = default)
            => AnalyzeCore(database, request, editor, cancellationToken, null);

        /// <summary>
        /// The callback lets boundary curves be gathered while the captured geometry is still alive
        /// inside AnalyzeCore; the curves in the list belong to this method until they are handed
        /// to the returned preview.
        /// </summary>
        internal StatisticsAreaPreview PrepareAreaPreview(Database database, StatisticsRequest request, Editor editor, CancellationToken token)
        {
            if (request.Kind != QuantityKind.Area) throw new ArgumentException("预览输入须为面积请求。");
            List<Curve> boundaries = new();
            QuantityRecord record;
            try
            {
                // areaRead runs inside the using block in AnalyzeCore, before the captured
                // geometry is disposed, which is why the boundaries are collected here rather than
                // afterwards.
                record = AnalyzeCore(database, request, editor, token, geometry => geometry.CopyWorldBoundaries(boundaries));
                // An unusable record returns an empty boundary list, and the curves gathered so
                // far are disposed so none are left behind.
                if (!record.IsUsable)
                {
                    foreach (Curve boundary in boundaries) boundary.Dispose();
                    boundaries.Clear();
                }
                StatisticsCad.Trace("area-preview-prepared", record.Id + " boundaries=" + boundaries.Count);
                return new StatisticsAreaPreview(record, boundaries.AsReadOnly());
            }
            catch
            {
                // On any exception every gathered curve is disposed before rethrowing, since no
                // preview will take ownership of them.
                foreach (Curve boundary in boundaries) boundary.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Validates inputs, reads one request inside a single transaction, and builds the record;
        /// the evidence text grows in a fixed order (units, kind, mode, per-item data, sorted item
        /// values, area loops, diagnostics), so any change to that order changes every stored
        /// fingerprint.
        /// </summary>
        private QuantityRecord AnalyzeCore(Database database, StatisticsRequest request, Editor? editor, CancellationToken cancellationToken, Action<StatisticsAreaGeometry>? areaRead)
        {
            StatisticsCad.Guard(database);
            QuantityRules.Validate(request.Options);
            cancellationToken.ThrowIfCancellationRequested();
            // Databases are compared by unmanaged pointer, so an editor from another open document
            // is refused even if its drawing looks the same.
            if (editor is not null && editor.Document.Database.UnmanagedObject != database.UnmanagedObject) throw new ArgumentException("Editor 与统计数据库不一致。");
            List<QuantityItem> items = new();
            List<string> diagnostics = new();
            StringBuilder evidence = new();
            IReadOnlyList<AreaLoop> areaLoops = Array.Empty<AreaLoop>();
            bool usable = true;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // Units and kind lead the evidence, so changing INSUNITS alone makes
                // ValidateRecords reject older records.
                evidence.Append(database.Insunits).Append('|').Append(request.Kind).Append('|');
                if (request.Kind == QuantityKind.Area) evidence.Append(request.AreaMode).Append('|');
                ObjectId spaceId = StatisticsCad.Resolve(database, request.SpaceHandle);
                BlockTableRecord? space = transaction.GetObject(spaceId, OpenMode.ForRead) as BlockTableRecord;
                // Only layout-owning block records (model or paper space) are accepted; a plain
                // block definition handle fails here.
                if (space is null || !space.IsLayout) throw new ArgumentException("统计范围不是模型或布局空间。");
                // For whole-space input the handles are sorted by numeric handle value so that the
                // evidence order does not depend on enumeration order; area capture ignores this
                // array and reads request.Handles itself.
                string[] handles = request.Input == "space"
                    ? space.Cast<ObjectId>().OrderBy(x => x.Handle.Value).Select(x => x.Handle.ToString()).ToArray()
                    : request.Handles.ToArray();
                if (request.Kind == QuantityKind.Area)
                {
                    try
                    {
                        using StatisticsAreaGeometry captured = CaptureArea(database, request, editor, transaction, evidence, cancellationToken);
                        areaLoops = captured.Loops;
                        areaRead?.Invoke(captured);
                    }
                    catch (Exception exception) when (ReadFailure(exception))
                    {
                        diagnostics.Add(exception.Message);
                        usable = false;
                        StatisticsCad.Trace("area-rejected", exception.Message);
                    }
                }
                else if (request.Kind == QuantityKind.Length)
                {
                    // Each length item must be a supported curve owned directly by the chosen
                    // space; a failure is logged with "failed:" in the evidence and leaves the
                    // record usable.
                    foreach (string handle in handles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            ObjectId id = StatisticsCad.Resolve(database, handle);
                            Entity? entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity is null || entity.OwnerId != spaceId) throw new ArgumentException("不是明确空间内的顶层对象。");
                            Curve? curve = entity as Curve;
                            if (curve is null || !StatisticsCad.SupportedCurve(curve)) throw new ArgumentException("不是支持的普通曲线。");
                            double length = StatisticsCad.Length(curve, request.Options.PointTolerance, cancellationToken);
                            string state = StatisticsCad.State(curve, transaction, cancellationToken);
                            // The item label is the curve's runtime type name and layer, for
                            // example "Line / 0".
                            items.Add(new(handle, curve.GetType().Name + " / " + curve.Layer, length));
                            evidence.Append(handle).Append(state);
                        }
                        catch (Exception exception) when (ReadFailure(exception))
                        {
                            diagnostics.Add(handle + "：" + exception.Message);
                            evidence.Append(handle).Append("failed:").Append(exception.Message);
                        }
                    }
                }
                else
                {
                    QuantityItem? reference = null;
                    // An empty reference handle means every block is counted; otherwise only
                    // blocks whose group key equals the reference's are kept.
                    if (request.ReferenceHandle.Length != 0)
                    {
                        // This reference lookup sits outside the per-handle try, so an
                        // unresolvable or non-block reference aborts the whole analysis instead of
                        // becoming a diagnostic.
                        ObjectId referenceId = StatisticsCad.Resolve(database, request.ReferenceHandle);
                        if (transaction.GetObject(referenceId, OpenMode.ForRead) is not BlockReference referenceBlock) throw new ArgumentException("参考对象不是块引用。");
                        reference = ReadBlock(referenceBlock, transaction, request, referenceBlock.Handle.ToString(), diagnostics);
                        evidence.Append("reference:").Append(StatisticsCad.State(referenceBlock, transaction, cancellationToken));
                    }
                    foreach (string handle in handles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        try
                        {
                            ObjectId id = StatisticsCad.Resolve(database, handle);
                            DBObject? entity = transaction.GetObject(id, OpenMode.ForRead);
                            // Non-block objects are expected during a whole-space scan, so they
                            // are reported only when handles were listed explicitly.
                            if (entity is not BlockReference blockReference) { if (request.Input != "space") diagnostics.Add(handle + "：不是块引用。"); continue; }
                            if (blockReference.OwnerId != spaceId) throw new ArgumentException("不是明确空间内的顶层引用。");
                            // Each top-level reference starts with an empty definition path and
                            // depth 0, so cycle tracking never leaks between top-level handles.
                            Walk(blockReference, handle, new HashSet<ObjectId>(), 0);
                        }
                        catch (Exception exception) when (ReadFailure(exception))
                        {
                            diagnostics.Add(handle + "：" + exception.Message);
                            evidence.Append(handle).Append(exception.Message);
                        }
                    }

                    // Recursively counts a reference and, when nesting is requested, the
                    // references inside its definition, building paths such as "1A" then "1A/2B"
                    // from handles. definitionPath holds only the definitions on the current
                    // branch: it is removed in finally, so two sibling instances of the same
                    // nested block are both counted while a definition that contains itself is
                    // stopped.
                    void Walk(BlockReference block, string path, HashSet<ObjectId> definitionPath, int depth)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Depth starts at 0, so up to 257 levels are read; the exception is caught
                        // per top-level handle, and items already added from shallower levels stay
                        // in the list.
                        if (depth > 256) throw new ArgumentException("块嵌套层级超过已验证上限。");
                        BlockTableRecord definition = (BlockTableRecord)transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead);
                        // External, overlay and dependent definitions are skipped with a
                        // diagnostic and an "xref" evidence marker rather than failing the branch.
                        if (definition.IsFromExternalReference || definition.IsFromOverlayReference || definition.IsDependent)
                        {
                            diagnostics.Add(path + "：外参/从属定义未计入。"); evidence.Append(path).Append("xref"); return;
                        }
                        // MInsert references are skipped with a diagnostic only, adding nothing to
                        // the evidence.
                        if (block is MInsertBlock) { diagnostics.Add(path + "：阵列插入暂不支持。"); return; }
                        QuantityItem item = ReadBlock(block, transaction, request, path, diagnostics);
                        string blockState = StatisticsCad.State(block, transaction, cancellationToken);
                        evidence.Append(path).Append(blockState).Append(item.Group);
                        // Each field is hashed into the evidence through a one-field dummy item,
                        // so attribute and property values affect the fingerprint even when the
                        // item is filtered out by the reference below.
                        foreach (QuantityField field in item.Fields) evidence.Append(QuantityRules.GroupKey(new QuantityItem("", "", 0, new[] { field })));
                        if (reference is null || QuantityRules.GroupKey(item) == QuantityRules.GroupKey(reference)) items.Add(item);
                        if (!request.IncludeNested) return;
                        // The cycle check runs after the item is added, so a repeated definition's
                        // reference is still counted but its contents are not walked again.
                        if (!definitionPath.Add(definition.ObjectId))
                        {
                            diagnostics.Add(path + "：循环定义已终止此分支。"); evidence.Append("cycle"); return;
                        }
                        try
                        {
                            foreach (ObjectId childId in definition)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (transaction.GetObject(childId, OpenMode.ForRead) is BlockReference child)
                                    Walk(child, path + "/" + child.Handle.ToString(), definitionPath, depth + 1);
                            }
                        }
                        finally { definitionPath.Remove(definition.ObjectId); }
                    }
                }
            }
            // A block count with no items but some diagnostics is unusable; the same situation for
            // lengths leaves the record usable.
            if (request.Kind == QuantityKind.Blocks && items.Count == 0 && diagnostics.Count != 0) usable = false;
            // Ordinal sorting by SourceKey and round-trip invariant formatting keep the evidence
            // text identical across list order and machine culture.
            foreach (QuantityItem item in items.OrderBy(x => x.SourceKey, StringComparer.Ordinal)) evidence.Append(item.SourceKey).Append(':').Append(item.RawValue.ToString("R", CultureInfo.InvariantCulture));
            evidence.Append(QuantityRules.AreaEvidence(areaLoops));
            foreach (string diagnostic in diagnostics) evidence.Append("diagnostic:").Append(diagnostic);
            // The record gets a fresh id and UTC time; the evidence hash and database key are what
            // ValidateRecords compares later.
            QuantityRecord record = new(Guid.NewGuid().ToString("N"), DateTime.UtcNow, request, items, areaLoops, diagnostics, StatisticsCad.Hash(evidence.ToString()), DatabaseKey(database), usable);
            StatisticsCad.Trace("read", request.Kind + " items=" + items.Count + " loops=" + areaLoops.Count + " diagnostics=" + diagnostics.Count);
            return record;
        }

        /// <summary>
        /// Throws on the first record that belongs to another database key or whose fresh
        /// re-analysis is unusable or yields different evidence; nothing is returned when all
        /// match.
        /// </summary>
        public void ValidateRecords(Database database, IReadOnlyList<QuantityRecord> records, Editor? editor = null, CancellationToken cancellationToken = default)
        {
            StatisticsCad.Guard(database);
            foreach (QuantityRecord record in records)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (record.DrawingKey != DatabaseKey(database)) throw new InvalidOperationException("记录不属于本图纸。");
                QuantityRecord current = Analyze(database, record.Request, editor, cancellationToken);
                if (!current.IsUsable || current.Evidence != record.Evidence) throw new InvalidOperationException("记录来源或点取上下文已改变，请重新统计：" + record.Id);
            }
        }

        /// <summary>
        /// Summaries are produced per request kind after every record has been revalidated against
        /// the live drawing. For area groups the geometry is captured again and each distinct
        /// record is checked against every earlier one, so three distinct area records cause three
        /// pairwise checks; any clash throws and no summaries are returned.
        /// </summary>
        public IReadOnlyList<QuantitySummary> Summarize(Database database, IReadOnlyList<QuantityRecord> records, Editor? editor = null, CancellationToken cancellationToken = default)
        {
            if (records.Count == 0) throw new ArgumentException("请勾选统计记录。");
            ValidateRecords(database, records, editor, cancellationToken);
            List<QuantitySummary> summaries = new();
            foreach (IGrouping<QuantityKind, QuantityRecord> contextGroup in records.GroupBy(x => x.Request.Kind))
            {
                QuantityRecord[] contextRecords = contextGroup.ToArray();
                QuantitySummary summary = QuantityRules.Summarize(contextRecords);
                if (contextGroup.Key == QuantityKind.Area)
                {
                    List<(string RecordId, StatisticsAreaGeometry Geometry)> previousAreas = new();
                    try
                    {
                        using Transaction transaction = database.TransactionManager.StartTransaction();
                        // Records with equal evidence describe the same capture, so only the first
                        // is re-read; this also keeps a measurement from being checked against its
                        // own duplicate.
                        foreach (QuantityRecord contextRecord in contextRecords.GroupBy(x => x.Evidence).Select(x => x.First()))
                        {
                            // A throwaway StringBuilder is passed because the evidence was already
                            // checked in ValidateRecords.
                            StatisticsAreaGeometry current = CaptureArea(database, contextRecord.Request, editor, transaction, new StringBuilder(), cancellationToken);
                            try
                            {
                                StatisticsCad.Trace("area-comparing", contextRecord.Id + " previous=" + previousAreas.Count);
                                foreach (var previous in previousAreas)
                                {
                                    try
                                    {
                                        // The current record's mode decides the rule: ObjectSum
                                        // requires the two areas to be coplanar, every other mode
                                        // rejects any contact between them.
                                        if (contextRecord.Request.AreaMode == AreaMeasureMode.ObjectSum) current.RequireCoplanarWith(previous.Geometry, contextRecord.Request.Options.PointTolerance, cancellationToken);
                                        else current.RejectContactWith(previous.Geometry, contextRecord.Request.Options.PointTolerance, cancellationToken);
                                    }
                                    catch (Exception exception) when (ReadFailure(exception))
                                    {
                                        // The wrapped message names both record ids so the
                                        // conflicting pair can be identified.
                                        throw new InvalidOperationException("面积记录 " + previous.RecordId + " / " + contextRecord.Id + "：" + exception.Message, exception);
                                    }
                                }
                                previousAreas.Add((contextRecord.Id, current));
                            }
                            catch { current.Dispose(); throw; }
                        }
                    }
                    finally { foreach (var geometry in previousAreas) geometry.Geometry.Dispose(); }
                }
                summaries.Add(summary);
            }
            return summaries.AsReadOnly();
        }

        /// <summary>
        /// Builds area geometry from a seed point, a hand-drawn polygon or selected curves. Objects
        /// created here (traced loops, built polygons) go into temporary and are always disposed in
        /// finally, while curves opened from the database are only referenced; keys stays parallel
        /// to boundaries. The caller owns the returned geometry, which is disposed here if anything
        /// fails.
        /// </summary>
        internal StatisticsAreaGeometry CaptureArea(Database database, StatisticsRequest request, Editor? editor, Transaction transaction, StringBuilder evidence, CancellationToken token)
        {
            List<Curve> boundaries = new(); List<DBObject> temporary = new(); List<string> keys = new();
            StatisticsAreaGeometry geometry = new();
            try
            {
                if (request.Input == "point")
                {
                    if (editor is null || request.Points.Count != 1) throw new ArgumentException("点取须有绑定 Editor 和一个种子点。");
                    Matrix3d ucsToWorld = editor.CurrentUserCoordinateSystem;
                    // The stored point is transformed by the inverse of the current UCS matrix
                    // before it is used as the trace seed.
                    Point3d seed = StatisticsCad.Point(request.Points[0]).TransformBy(ucsToWorld.Inverse());
                    using ViewTableRecord view = editor.GetCurrentView();
                    // The view, UCS matrix and the state of every object in the space all enter
                    // the evidence, because the boundary traced from a seed can depend on what the
                    // current view shows and on any object in the space.
                    evidence.Append("view:").Append(view.ViewDirection).Append(view.Target).Append(view.CenterPoint).Append(view.Height.ToString("R", CultureInfo.InvariantCulture)).Append(view.Width.ToString("R", CultureInfo.InvariantCulture)).Append(view.ViewTwist.ToString("R", CultureInfo.InvariantCulture)).Append(view.PerspectiveEnabled);
                    evidence.Append(string.Join(",", ucsToWorld.ToArray().Select(x => x.ToString("R", CultureInfo.InvariantCulture))));
                    BlockTableRecord space = (BlockTableRecord)transaction.GetObject(StatisticsCad.Resolve(database, request.SpaceHandle), OpenMode.ForRead);
                    foreach (ObjectId id in space) evidence.Append(StatisticsCad.State(transaction.GetObject(id, OpenMode.ForRead)!, transaction, token));
                    token.ThrowIfCancellationRequested();
                    using DBObjectCollection loops = editor.TraceBoundary(seed, true);
                    if (loops is null || loops.Count == 0) throw new ArgumentException("点取未得到封闭边界，请检查当前视图和闭合范围后重新拾取。");
                    // All returned objects are moved into temporary first, so each one is disposed
                    // even if a later one turns out not to be a curve.
                    foreach (DBObject loop in loops) temporary.Add(loop);
                    token.ThrowIfCancellationRequested();
                    foreach (DBObject loopObject in temporary)
                    {
                        Curve? loop = loopObject as Curve;
                        if (loop is null) throw new ArgumentException("点取返回了不支持的边界类型。");
                        boundaries.Add(loop); keys.Add(StatisticsCad.TraceBoundaryKey(loop, transaction, token));
                    }
                }
                else if (request.Input == "polygon")
                {
                    // The drawn points must lie in one plane; MakePolygon turns them into one
                    // closed Polyline keyed "polygon".
                    if (request.Points.Count < 3) throw new ArgumentException("手绘范围至少需要三个点。");
                    Polyline polygon = MakePolygon(request.Points.Select(StatisticsCad.Point).ToArray(), request.Options.PointTolerance);
                    temporary.Add(polygon); boundaries.Add(polygon); keys.Add("polygon");
                    foreach (StatisticsPoint p in request.Points) evidence.Append(p);
                }
                else
                {
                    foreach (string handle in request.Handles)
                    {
                        token.ThrowIfCancellationRequested();
                        DBObject? entity = transaction.GetObject(StatisticsCad.Resolve(database, handle), OpenMode.ForRead);
                        if (entity is not Curve curve || curve.OwnerId != StatisticsCad.Resolve(database, request.SpaceHandle)) throw new ArgumentException("对象不是明确空间内的顶层边界：" + handle);
                        // A closed 3D polyline is rebuilt as a planar Polyline from its vertex
                        // positions, which fails if the vertices are not coplanar; other curves
                        // are used as they are.
                        if (entity is Polyline3d outline)
                        {
                            if (!outline.Closed) throw new ArgumentException("开放空间多段线不能计算面积。");
                            Polyline polygon = MakePolygon(outline.Cast<ObjectId>().Select(x => ((PolylineVertex3d)transaction.GetObject(x, OpenMode.ForRead)).Position).ToArray(), request.Options.PointTolerance);
                            temporary.Add(polygon); boundaries.Add(polygon);
                        }
                        else boundaries.Add(curve);
                        keys.Add(handle); evidence.Append(handle).Append(StatisticsCad.State(curve, transaction, token));
                    }
                }
                // The frame comes from the first boundary's plane; with no boundaries the frame is
                // left unset and Build receives empty lists.
                if (boundaries.Count > 0)
                {
                    using Plane plane = boundaries[0].GetPlane();
                    geometry.SetFrame(plane);
                }
                geometry.Build(boundaries, keys, request.Options.PointTolerance, token, request.AreaMode);
                return geometry;
            }
            catch
            {
                geometry.Dispose();
                throw;
            }
            finally { foreach (DBObject obj in temporary) obj.Dispose(); }
        }
        /// <summary>
        /// Finds a plane through the first point, flattens every point into it and returns a
        /// closed, zero-bulge Polyline placed back in world space. The normal comes from the first
        /// pair (i, j) whose vectors from the origin are longer than the tolerance and whose cross
        /// product exceeds tolerance times the longer vector: with (0,0,0), (10,0,0), (0,5,0) and
        /// tolerance 0.01 the cross product is (0,0,50), 50 &gt; 0.1, so the normal is +Z.
        /// </summary>
        private static Polyline MakePolygon(Point3d[] points, double tolerance)
        {
            if (points.Length < 3) throw new ArgumentException("至少需要三个范围顶点。");
            Point3d origin = points[0]; Vector3d normal = Vector3d.ZAxis; bool found = false;
            for (int i = 1; !found && i < points.Length; i++)
                for (int j = i + 1; !found && j < points.Length; j++)
                {
                    Vector3d a = points[i] - origin, b = points[j] - origin;
                    // A point lying on the origin is skipped for the normal search but still
                    // becomes a vertex below.
                    if (a.Length <= tolerance || b.Length <= tolerance) continue;
                    Vector3d cross = a.CrossProduct(b);
                    if (cross.Length > tolerance * Math.Max(a.Length, b.Length)) { normal = cross.GetNormal(); found = true; }
                }
            if (!found) throw new ArgumentException("范围顶点共线或退化。");
            using Plane plane = new(origin, normal);
            Matrix3d toPlane = Matrix3d.WorldToPlane(plane);
            Polyline polygon = new();
            try
            {
                foreach (Point3d point in points)
                {
                    Point3d local = point.TransformBy(toPlane);
                    // Any point farther than the tolerance from the plane rejects the whole
                    // polygon.
                    if (Math.Abs(local.Z) > tolerance) throw new ArgumentException("范围顶点不共面。");
                    polygon.AddVertexAt(polygon.NumberOfVertices, new Point2d(local.X, local.Y), 0, 0, 0);
                }
                // Vertices are added in plane coordinates, so the inverse transform is needed to
                // return the polygon to world space.
                polygon.Closed = true; polygon.TransformBy(toPlane.Inverse());
                return polygon;
            }
            catch { polygon.Dispose(); throw; }
        }

        /// <summary>
        /// Turns one reference into a count-1 item named after its definition, with one field per
        /// requested attribute value and dynamic property. Dynamic references are read through
        /// their dynamic definition, so anonymous variants group under the named definition;
        /// anonymous non-dynamic, external and dependent definitions are refused.
        /// </summary>
        private static QuantityItem ReadBlock(BlockReference block, Transaction transaction, StatisticsRequest request, string path, List<string> diagnostics)
        {
            if (!StatisticsCad.OrdinaryBlock(block)) throw new ArgumentException("不支持的自定义或阵列块引用。");
            BlockTableRecord definition = (BlockTableRecord)transaction.GetObject(block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord, OpenMode.ForRead);
            if (definition.IsFromExternalReference || definition.IsDependent || (definition.IsAnonymous && !block.IsDynamicBlock)) throw new ArgumentException("块没有可用的普通/动态有效名称。");
            List<QuantityField> fields = new();
            // Tags match case-insensitively, first on the reference's attributes and then on
            // constant attribute definitions; the field key uses the upper-cased tag, so "tag" and
            // "TAG" produce the same key.
            foreach (string tag in request.AttributeTags)
            {
                List<string> found = new();
                foreach (ObjectId id in block.AttributeCollection)
                    if (transaction.GetObject(id, OpenMode.ForRead) is AttributeReference attribute && attribute.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) found.Add(attribute.TextString);
                if (found.Count == 0)
                    foreach (ObjectId id in definition)
                        if (transaction.GetObject(id, OpenMode.ForRead) is AttributeDefinition attribute && attribute.Constant && attribute.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase)) found.Add(attribute.TextString);
                // A missing tag still adds a "Missing" field, and several values add one field
                // each plus a diagnostic, so such blocks form their own groups.
                if (found.Count == 0) fields.Add(new("ATT:" + tag.ToUpperInvariant(), "Missing", "", "", ""));
                else { if (found.Count > 1) diagnostics.Add(path + "：属性 " + tag + " 有 " + found.Count + " 个值，按多值分组。"); fields.AddRange(found.Select(value => new QuantityField("ATT:" + tag.ToUpperInvariant(), "System.String", "", value, ""))); }
            }
            HashSet<string> foundProperties = new(StringComparer.Ordinal);
            if (block.IsDynamicBlock && request.DynamicProperties.Count != 0)
            {
                using DynamicBlockReferencePropertyCollection properties = block.DynamicBlockReferencePropertyCollection;
                foreach (DynamicBlockReferenceProperty property in properties)
                    if (request.DynamicProperties.Contains(property.PropertyName, StringComparer.Ordinal))
                    {
                        foundProperties.Add(property.PropertyName);
                        var value = TypedValue(property.Value);
                        // Allowed values are length-prefixed and sorted, so a double 2.5 becomes
                        // "13:System.Double3:2.5" and separator characters inside values cannot
                        // make two lists look equal.
                        string allowed = string.Join(";", (property.GetAllowedValues() ?? Array.Empty<object>()).Select(TypedValue).Select(x => x.Type.Length + ":" + x.Type + x.Value.Length + ":" + x.Value).OrderBy(x => x, StringComparer.Ordinal));
                        fields.Add(new("DYN:" + property.PropertyName, value.Type, property.UnitsType.ToString(), value.Value, allowed));
                    }
            }
            // Requested properties not found, including all of them on a non-dynamic block, are
            // recorded as "Missing" fields.
            foreach (string name in request.DynamicProperties.Where(x => !foundProperties.Contains(x))) fields.Add(new("DYN:" + name, "Missing", "", "", ""));
            return new(path, definition.Name, 1, fields);
        }

        /// <summary>
        /// Converts a property value to its type name and an invariant text form suitable for exact
        /// comparison: doubles and floats use round-trip format, booleans become "true" or "false",
        /// Point3d becomes "x,y,z" and enums their Int64 value. NaN or infinite doubles and floats
        /// fall through to the final case and throw, as does any other type.
        /// </summary>
        private static (string Type, string Value) TypedValue(object? value) => value switch
        {
            null => ("Null", ""),
            double x when QuantityRules.Finite(x) => (value.GetType().FullName ?? value.GetType().Name, x.ToString("R", CultureInfo.InvariantCulture)),
            float x when !float.IsNaN(x) && !float.IsInfinity(x) => (value.GetType().FullName ?? value.GetType().Name, x.ToString("R", CultureInfo.InvariantCulture)),
            string x => (value.GetType().FullName ?? value.GetType().Name, x),
            bool x => (value.GetType().FullName ?? value.GetType().Name, x ? "true" : "false"),
            byte or short or int or long or ushort or uint or ulong or sbyte => (value.GetType().FullName ?? value.GetType().Name, Convert.ToString(value, CultureInfo.InvariantCulture)!),
            Point3d point => (value.GetType().FullName!, string.Join(",", new[] { point.X, point.Y, point.Z }.Select(x => x.ToString("R", CultureInfo.InvariantCulture)))),
            _ when value.GetType().IsEnum => (value.GetType().FullName ?? value.GetType().Name, Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
            _ => throw new ArgumentException("无法无损比较动态参数类型：" + (value.GetType().FullName ?? value.GetType().Name))
        };

        /// <summary>
        /// Every id must be non-null and belong to this database by unmanaged pointer; an empty
        /// selection still yields a request, with no handles.
        /// </summary>
        private static StatisticsRequest Selection(Database database, QuantityKind kind, IEnumerable<ObjectId> ids, QuantityOptions options, AreaMeasureMode mode = AreaMeasureMode.NetRegion)
        {
            StatisticsCad.Guard(database);
            ObjectId[] array = ids.ToArray();
            foreach (ObjectId id in array) if (id.IsNull || id.Database.UnmanagedObject != database.UnmanagedObject) throw new ArgumentException("选集包含其他数据库或空对象。");
            return new(kind, "selected", database.CurrentSpaceId.Handle.ToString(), array.Select(x => x.Handle.ToString()), mode, options);
        }

        /// <summary>
        /// Combines the unmanaged pointer and FingerprintGuid, so the key changes whenever the
        /// pointer differs, even for the same fingerprint.
        /// </summary>
        internal static string DatabaseKey(Database database) => database.UnmanagedObject.ToInt64().ToString("X", CultureInfo.InvariantCulture) + ":" + database.FingerprintGuid;
        /// <summary>
        /// Only these exception kinds become diagnostics; others, including
        /// OperationCanceledException, propagate to the caller.
        /// </summary>
        internal static bool ReadFailure(Exception exception) => exception is CADException || exception is ArgumentException || exception is InvalidOperationException;
    }
}
