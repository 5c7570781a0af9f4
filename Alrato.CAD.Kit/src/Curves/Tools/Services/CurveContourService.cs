/*
 * Computes closed outer contours and holes from planar drawing geometry, then writes them as
 * polylines or wipeout masks in a separate step. Analyze and AnalyzeBlockGeometry read inside an
 * uncommitted transaction: they expand the selected entities, move copies onto one shared plane,
 * build and combine regions, and return a CurveContourPreview with the loops, output geometry,
 * plane-to-world matrix and a CurveInputState of every object read. Apply takes that preview,
 * re-validates the state, appends the outputs to the current space, places masks under the sources
 * and commits only if each check passes. Unsupported input throws rather than being approximated.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Curves.Common;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Calculation;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Runtime.Entities;
using System.Diagnostics;
using System.Collections.ObjectModel;
namespace Alrato.CAD.Kit.Curves.Tools.Services;
/// <summary>只读计算来源所在平面上的显式真实外轮廓；不写图。</summary>
public sealed class CurveContourService
{
    /// <summary>
    /// Vertex cap per hatch loop, enforced by the local Add helper used for curve-edged loops.
    /// </summary>
    const int MaximumHatchContourVertices = 100000;
    /// <summary>
    /// Upper bound on collected source geometry; Collect checks it on each visit before more is
    /// added.
    /// </summary>
    const int MaximumInputGeometry = 10000;
    /// <summary>
    /// Deepest block nesting that Walk accepts; top-level entities are depth 0.
    /// </summary>
    const int MaximumBlockDepth = 64;
    /// <summary>
    /// Small relative tolerance used for full-circle detection, normal components, collinearity and
    /// planarity tests.
    /// </summary>
    const double Roundoff = 2.842170943040401E-14;
    /// <summary>
    /// Color index applied to created entities so that their color follows the layer.
    /// </summary>
    const short ByLayerColorIndex = 256;
    /// <summary>
    /// Converts one hatch into a single Region in world coordinates. Each loop is rebuilt as a
    /// closed bulge polyline snapshot in the hatch's own 2D plane, audited, and turned into a
    /// region. The loop regions are then combined according to the hatch style and lifted by the
    /// hatch elevation and normal. The caller owns the returned region; the per-loop regions are
    /// disposed here in every case.
    /// </summary>
    static Region HatchRegion(Hatch hatch, CurveContourOptions options, CancellationToken token)
    {
        var built = new List<Region>();
        try
        {
            for (var index = 0; index < hatch.NumberOfLoops; index++)
            {
                token.ThrowIfCancellationRequested();
                var loop = hatch.GetLoopAt(index);
                // Any loop flagged as open, self-intersecting or duplicate is rejected before its
                // geometry is read.
                if ((loop.LoopType & (HatchLoopTypes.NotClosed | HatchLoopTypes.SelfIntersecting | HatchLoopTypes.Duplicate)) != 0)
                    throw new NotSupportedException("填充边环未闭合、自交或重复，拒绝猜测轮廓。");
                var vertices = new List<PolylinePoint>();
                var segments = new List<PolylineSegment>();
                // Appends a vertex and the bulge of the segment starting at it, throwing once the
                // loop already holds MaximumHatchContourVertices points.
                void Add(Point2d point, double bulge)
                {
                    if (vertices.Count >= MaximumHatchContourVertices) throw new NotSupportedException("填充轮廓超过十万顶点限制。");
                    vertices.Add(new(point.X, point.Y));
                    segments.Add(new(bulge, 0, 0));
                }
                if (loop.IsPolyline)
                {
                    // Polyline loops already carry per-vertex bulges and are copied as they are.
                    foreach (BulgeVertex bulge in loop.Polyline) { vertices.Add(new(bulge.Vertex.X, bulge.Vertex.Y)); segments.Add(new(bulge.Bulge, 0, 0)); }
                }
                else
                {
                    // End point of the previous edge, used to require each edge to start where the
                    // last one stopped.
                    Point2d? end = null;
                    foreach (var curve in loop.Curves)
                    {
                        token.ThrowIfCancellationRequested();
                        if (end.HasValue && end.Value.GetDistanceTo(curve.StartPoint) > options.VerificationTolerance)
                            throw new NotSupportedException("填充边环曲线不连续，不补缝。");
                        // A line contributes only its start point with bulge 0; its end is
                        // supplied by the next edge's start or, for the last edge, by the loop's
                        // first vertex.
                        if (curve is LineSegment2d) Add(curve.StartPoint, 0);
                        else if (curve is CircularArc2d arc)
                        {
                            // Sweep is EndAngle minus StartAngle and must be positive and at most
                            // 2π plus Roundoff; clockwise arcs get a negative bulge.
                            var sweep = arc.EndAngle - arc.StartAngle;
                            var direction = arc.IsClockWise ? -1 : 1;
                            if (sweep <= 0 || sweep > Math.PI * 2 + Roundoff) throw new NotSupportedException("填充圆弧参数区间非法。");
                            // A full circle cannot be a single bulge segment, so it is split into
                            // two half arcs of bulge ±1, which is tan(π/4); with centre (0,0) and
                            // start (1,0) the second vertex is (-1,0).
                            if (Math.Abs(sweep - Math.PI * 2) <= Roundoff)
                            {
                                Add(arc.StartPoint, direction);
                                Add(new(2 * arc.Center.X - arc.StartPoint.X, 2 * arc.Center.Y - arc.StartPoint.Y), direction);
                            }
                            else Add(arc.StartPoint, direction * Math.Tan(sweep / 4));
                        }
                        else
                        {
                            // Other curve types are sampled within the chord height; each sample
                            // except the last becomes a straight vertex, because the last
                            // coincides with the next edge's start. The sample points are disposed
                            // even when Add throws.
                            using var interval = curve.GetInterval();
                            var samples = curve.GetSamplePoints(interval.LowerBound, interval.UpperBound, options.ChordHeight);
                            try
                            {
                                for (var i = 0; i + 1 < samples.Length; i++) Add(samples[i].Point, 0);
                            }
                            finally { foreach (var sample in samples) sample.Dispose(); }
                        }
                        end = curve.EndPoint;
                    }
                    // After the last edge the loop must return to its first vertex within
                    // VerificationTolerance; an empty loop also fails here.
                    if (vertices.Count == 0 || end is null || end.Value.GetDistanceTo(new(vertices[0].X, vertices[0].Y)) > options.VerificationTolerance)
                        throw new NotSupportedException("填充环未形成闭合路径。");
                }
                // The snapshot is marked closed, so the final vertex connects back to the first.
                var snapshot = new PolylineSnapshot(vertices, segments, true);
                if (!PolylineAuditCalculator.Analyze(snapshot, token).IsValid) throw new NotSupportedException("填充环无法还原为有效的简单线/弧边界。");
                built.Add(CurveContourGeometry.CreateRegion(snapshot));
            }
            // Ignore style fills all holes while other styles keep them; the last argument is 1
            // for Outer style and int.MaxValue for every other style.
            var combined = CurveContourGeometry.Combine(built, hatch.HatchStyle == HatchStyle.Ignore ? CurveContourHoles.Fill : CurveContourHoles.Preserve, options.VerificationTolerance, token, hatch.HatchStyle == HatchStyle.Outer ? 1 : int.MaxValue);
            try
            {
                // The loops were built in the hatch's own plane; the displacement is applied first
                // to raise them to the elevation, then PlaneToWorld maps that plane into world
                // coordinates.
                combined.TransformBy(Matrix3d.PlaneToWorld(hatch.Normal) * Matrix3d.Displacement(new(0, 0, hatch.Elevation)));
                return combined;
            }
            catch { combined.Dispose(); throw; }
        }
        finally { foreach (var region in built) region.Dispose(); }
    }
    /// <summary>
    /// Expands the source ids into owned clones of drawable geometry. Each id must be a live entity
    /// of this database owned by expectedOwner; block references are exploded recursively, hatches
    /// and solids converted, while text, points, invisible entities and those on off or frozen
    /// layers are skipped with a note. Objects read are recorded in state. Exact runtime types are
    /// compared, so subclasses of the accepted types reach the final rejection. On failure all
    /// clones collected so far are disposed.
    /// </summary>
    static List<Entity> Collect(Database db, ObjectId[] ids, Transaction tr, CurveInputState state, CurveContourOptions options, List<string> notes, CancellationToken token, bool excludeExistingMasks, ObjectId expectedOwner)
    {
        var output = new List<Entity>();
        // Block definitions on the current explosion path; an entry is removed when its subtree
        // finishes, so sibling references to one block are allowed while a block that reaches
        // itself throws.
        var blocks = new HashSet<ObjectId>();
        void Walk(Entity entity, int depth)
        {
            token.ThrowIfCancellationRequested();
            // The output count is checked before each visit, so reaching the cap stops the walk
            // even in the middle of a block.
            if (depth > MaximumBlockDepth || output.Count >= MaximumInputGeometry) throw new NotSupportedException("块层次超过64层或轮廓输入几何超过一万项。");
            if (!entity.Visible) notes.Add("忽略不可见实体：" + entity.GetType().Name);
            else if (excludeExistingMasks && entity.GetType() == typeof(Wipeout)) notes.Add("块背景轮廓不纳入既有遮罩，既有遮罩保留。");
            else
            {
                // Layers are inspected only when the layer id belongs to this database.
                if (!entity.LayerId.IsNull && entity.LayerId.IsValid && entity.LayerId.Database?.UnmanagedObject == db.UnmanagedObject)
                {
                    var layer = (LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead);
                    state.Add(layer, tr, token);
                    if (layer.IsOff || layer.IsFrozen) { notes.Add("忽略关闭/冻结图层中的几何：" + layer.Name); return; }
                }
                if (entity is BlockReference reference && entity.GetType() == typeof(BlockReference))
                {
                    var definition = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
                    // Only static, loaded, local block definitions are exploded.
                    if (definition.IsFromExternalReference || definition.IsFromOverlayReference || definition.IsUnloaded || reference.IsDynamicBlock)
                        throw new NotSupportedException("当前轮廓读取静态可展开块；动态块/外参须先在副本中转换为明确几何。");
                    if (!blocks.Add(definition.ObjectId)) throw new NotSupportedException("块定义递归引用，拒绝不完整轮廓。");
                    try
                    {
                        state.Add(definition, tr, token);
                        using var children = new DBObjectCollection();
                        try
                        {
                            // Explode returns transformed copies of the block's contents; they are
                            // walked one level deeper and disposed afterwards, since anything kept
                            // was cloned into output.
                            entity.Explode(children);
                            foreach (DBObject child in children) if (child is Entity explodedEntity) Walk(explodedEntity, depth + 1); else throw new NotSupportedException("块分解返回非实体。");
                        }
                        finally { foreach (DBObject child in children) child.Dispose(); }
                    }
                    finally { blocks.Remove(definition.ObjectId); }
                }
                else if (entity is Curve curve && entity.GetType() is { } type && (type == typeof(Line) || type == typeof(Arc) || type == typeof(Circle) || type == typeof(Ellipse) || type == typeof(Spline) || type == typeof(Polyline)))
                {
                    // Curves are cloned so that the later transformation never touches database
                    // objects.
                    output.Add((Entity)curve.Clone());
                    if (curve is Polyline polyline && polyline.HasWidth) notes.Add("多段线按中心线形成封闭围域；不把宽度/线宽包络当成轮廓。");
                }
                else if (entity.GetType() == typeof(Region)) output.Add((Entity)entity.Clone());
                else if (entity is Hatch hatch && entity.GetType() == typeof(Hatch))
                {
                    // For associative hatches the boundary objects are recorded in state alongside
                    // the hatch.
                    if (hatch.Associative) using (var ids = hatch.GetAssociatedObjectIds()) foreach (ObjectId id in ids) state.Add(tr.GetObject(id, OpenMode.ForRead), tr, token);
                    output.Add(HatchRegion(hatch, options, token));
                    notes.Add("填充按其边环和孤岛样式生成围域，不以填充图案线代替边界。");
                }
                else if (entity.GetType() == typeof(Solid) || entity.GetType() == typeof(Autodesk.AutoCAD.DatabaseServices.Trace))
                {
                    // Reads the four corner points of the Solid or Trace.
                    var w = Enumerable.Range(0, 4).Select(i => entity is Solid solid ? solid.GetPointAt((short)i) : ((Autodesk.AutoCAD.DatabaseServices.Trace)entity).GetPointAt((short)i)).ToArray();
                    // Corners are taken in the order 0,1,3,2 so consecutive points follow the
                    // outline; when corners 2 and 3 coincide the duplicate is dropped, leaving a
                    // triangle.
                    var quad = new List<Point3d>{w[0],w[1],w[3],w[2]}; if (quad[2]==quad[3]) quad.RemoveAt(3);
                    // Emits one line per side, closing the loop: for corners A,B,C,D the lines are
                    // AB, BD, DC and CA.
                    for (var i=0;i<quad.Count;i++) output.Add(new Line(quad[i], quad[(i+1)%quad.Count]));
                }
                else if (entity is AttributeDefinition || entity is AttributeReference || entity is DBText || entity is MText || entity is DBPoint)
                    notes.Add("不纳入轮廓的文字/属性/孤立点（来源保留）：" + entity.GetType().Name);
                else throw new NotSupportedException("不能从此类实体读取真实轮廓，不以包围盒代替：" + entity.GetType().Name);
            }
        }
        try
        {
            foreach (var id in ids)
            {
                token.ThrowIfCancellationRequested();
                // An id that is null, invalid, erased or from another database resolves to null
                // and is rejected, as are entities with another owner.
                var entity = !id.IsNull && id.IsValid && !id.IsErased && id.Database?.UnmanagedObject == db.UnmanagedObject ? tr.GetObject(id, OpenMode.ForRead) as Entity : null;
                if (entity is null || entity.OwnerId != expectedOwner) throw new NotSupportedException("轮廓来源须为指定图纸当前空间顶层实体。");
                state.Add(entity, tr, token, true);
                Walk(entity, 0);
            }
            // A selection whose geometry was entirely skipped is an error rather than an empty
            // result.
            if (output.Count == 0) throw new NotSupportedException("选择中没有可用于生成轮廓的可见几何。");
            return output;
        }
        catch { foreach (var entity in output) entity.Dispose(); throw; }
    }
    /// <summary>
    /// Chooses the plane that all sources are later mapped onto. A region with edges wins, using
    /// its first edge's start point and the region normal; otherwise the first planar non-line
    /// entity supplies its plane; lines alone need at least three endpoints that are not all
    /// collinear.
    /// </summary>
    static Plane SourcePlane(IReadOnlyList<Entity> sources, CancellationToken token)
    {
        foreach (var region in sources.OfType<Region>())
        {
            var edges = CurveContourGeometry.Edges(region, token);
            try { if (edges.Count > 0) return new(edges[0].StartPoint, region.Normal); }
            finally { foreach (var edge in edges) edge.Dispose(); }
        }
        foreach (var entity in sources)
            if (!(entity is Line) && entity.IsPlanar) return entity.GetPlane();
        var points = sources.OfType<Line>().SelectMany(static line => new[] { line.StartPoint, line.EndPoint }).ToArray();
        if (points.Length < 3) throw new NotSupportedException("来源不足以确定封闭区域平面。");
        var origin = points[0]; var p2 = points.FirstOrDefault(p => p != origin); if (p2 == origin) throw new NotSupportedException("来源均为重合点。");
        // u runs from the first endpoint to another one; each endpoint is then tested against it
        // for a non-degenerate cross product.
        var u = p2-origin;
        foreach (var p in points)
        {
            var v=u.CrossProduct(p-origin);
            // The test is relative to both vector lengths, so near-collinear points are skipped at
            // any drawing scale.
            if (v.Length <= Roundoff*u.Length*(p-origin).Length) continue;
            var n=v.GetNormal();
            // Flips the normal so its largest component is positive, preferring Z on ties and then
            // Y: (0,0,-1) becomes (0,0,1) and (-1,0,0) becomes (1,0,0).
            if (Math.Abs(n.Z)>=Math.Abs(n.X)&&Math.Abs(n.Z)>=Math.Abs(n.Y)?n.Z<0:Math.Abs(n.Y)>=Math.Abs(n.X)?n.Y<0:n.X<0) n=-n;
            return new(origin, n);
        }
        throw new NotSupportedException("所有来源共线，不能形成封闭面域。");
    }
    /// <summary>按普通 Polyline/Wipeout 输出计算显式外轮廓和内洞；样条/椭圆以拒绝原样输出或显式弦高离散定义。</summary>
    public CurveContourPreview Analyze(Database database, IEnumerable<ObjectId> sourceIds, CurveContourOptions options, ObjectId outputLayer = default, CancellationToken token = default) => AnalyzeCore(database, sourceIds, options, outputLayer, token, false, default);
    /// <summary>只读计算静态普通块定义已有几何形成的完整轮廓；不插入块参照。</summary>
    internal CurveContourPreview AnalyzeBlockGeometry(Database database, ObjectId blockId, CurveContourOptions options, ObjectId outputLayer, CancellationToken token)
    {
        // Hold the definition id and its entity ids for use after the read transaction ends.
        ObjectId definition;
        ObjectId[] ids;
        // This transaction only reads and is disposed without a commit.
        using (var tr = database.TransactionManager.StartTransaction())
        {
            var reference = (BlockReference)tr.GetObject(blockId, OpenMode.ForRead);
            var block = (BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead);
            // Dynamic, external, overlay and layout definitions are rejected; the definition's own
            // entities are read in its coordinates, without the reference's transform.
            if (reference.IsDynamicBlock || block.IsDynamicBlock || block.IsFromExternalReference || block.IsFromOverlayReference || block.IsLayout)
                throw new NotSupportedException("块背景只处理本图静态普通块定义。");
            definition = block.ObjectId;
            ids = block.Cast<ObjectId>().ToArray();
        }
        // Existing wipeouts in the block are skipped and every source must be owned by the
        // definition.
        return AnalyzeCore(database, ids, options, outputLayer, token, true, definition);
    }
    /// <summary>
    /// Shared analysis for both entry points. It validates inputs and the output layer, collects
    /// sources, maps clones so the source plane becomes z=0, builds regions from curves, combines
    /// them under the hole policy, reads loops and shapes the output geometry. The transaction is
    /// never committed, and all temporary entities and regions are disposed before returning.
    /// </summary>
    static CurveContourPreview AnalyzeCore(Database database, IEnumerable<ObjectId> sourceIds, CurveContourOptions options, ObjectId outputLayer, CancellationToken token, bool excludeExistingMasks, ObjectId definitionOwner = default)
    {
        CurveToolsService.ValidateDatabase(database);
        if (sourceIds is null) throw new ArgumentNullException(nameof(sourceIds));
        Validate(options); token.ThrowIfCancellationRequested();
        // Duplicate ids are removed so that no source is collected twice.
        var ids = sourceIds.Distinct().ToArray(); if (ids.Length == 0) throw new ArgumentException("请选择轮廓来源。");
        var state = new CurveInputState(database);
        var notes = new List<string>();
        using (var tr = database.TransactionManager.StartTransaction())
        {
            // A null output layer falls back to the database's current layer.
            var layerId = outputLayer.IsNull ? database.Clayer : outputLayer;
            if (layerId.Database?.UnmanagedObject != database.UnmanagedObject || !layerId.IsValid || layerId.IsErased || tr.GetObject(layerId, OpenMode.ForRead) is not LayerTableRecord layer || layer.IsLocked) throw new InvalidOperationException("轮廓输出层无效、来自其他图纸或已锁定。");
            state.Add(layer, tr, token, false);
            var owner = definitionOwner.IsNull ? database.CurrentSpaceId : definitionOwner;
            // When reading a block definition, the definition itself is also recorded in state.
            if (!definitionOwner.IsNull) state.Add(tr.GetObject(definitionOwner, OpenMode.ForRead), tr, token);
            var sources = Collect(database, ids, tr, state, options, notes, token, excludeExistingMasks, owner);
            var outputs = new List<Entity>(); var regions = new List<Region>();
            try
            {
                using var source = SourcePlane(sources, token);
                // forward maps world coordinates into the source plane; its inverse goes into the
                // preview so Apply can put the results back in world coordinates.
                var forward = Matrix3d.WorldToPlane(source); var inverse = forward.Inverse();
                using var boundaryObjects = new DBObjectCollection();
                foreach (var original in sources)
                {
                    token.ThrowIfCancellationRequested();
                    // Each clone is tracked in outputs for disposal, then moved into the plane and
                    // checked to lie on z=0 there.
                    var transformed = (Entity)original.Clone(); outputs.Add(transformed); transformed.TransformBy(forward); CheckPlane(transformed, options.VerificationTolerance);
                    // Regions bypass curve-based construction and join the combine step directly
                    // as clones.
                    if (transformed is Region existingRegion) regions.Add((Region)existingRegion.Clone());
                    else if (transformed is Ellipse || transformed is Spline)
                    {
                        // Ellipses and splines are replaced by chord-height polylines; the
                        // original clone stays in outputs only to be disposed.
                        var tessellated = CurveToolsService.Tessellate((Curve)transformed, options.ChordHeight, token);
                        outputs.Add(tessellated); boundaryObjects.Add(tessellated); notes.Add("样条/椭圆按显式弦高离散，结果多段线不包含样条/椭圆边。");
                    }
                    else boundaryObjects.Add(transformed);
                }
                if (boundaryObjects.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Builds regions from the remaining closed curves; each result is cloned,
                    // every returned object disposed, and any non-region result aborts the
                    // analysis.
                    using var built = Region.CreateFromCurves(boundaryObjects);
                    try
                    {
                        foreach (DBObject value in built)
                            if (value is Region region && !region.IsNull) regions.Add((Region)region.Clone());
                            else throw new NotSupportedException("原生区域内核返回非面域结果。");
                    }
                    finally { foreach (DBObject value in built) value.Dispose(); }
                }
                // Merges all regions under options.Holes, then reads them back as loop rows, each
                // with an IsHole flag.
                using var solid = CurveContourGeometry.Combine(regions, options.Holes, options.VerificationTolerance, token);
                var rows = CurveContourGeometry.ReadLoops(solid, options, token);
                // Polyline output uses each row's geometry directly; wipeout output goes through
                // Masks.
                var geometry = options.Output == CurveContourOutput.Polyline ? rows.Select(static r => r.Geometry).ToList() : CurveContourGeometry.Masks(rows, options, token);
                if (geometry.Count == 0) throw new NotSupportedException("没有可创建的有效轮廓。");
                // State is validated before the preview is built, inside the same transaction that
                // read the sources.
                state.Validate(database, tr, token);
                Trace($"Stage=Analyze; Sources={ids.Length}; Loops={rows.Count}; Holes={rows.Count(r=>r.IsHole)}; Outputs={geometry.Count}; Type={options.Output}; Tolerance={options.VerificationTolerance:G17}; Chord={options.ChordHeight:G17}");
                return new(state, ids, layerId, layer.Name, options, source.PointOnPlane, source.Normal, inverse, rows, geometry, notes);
            }
            finally { foreach(var r in regions) r.Dispose(); foreach(var e in outputs) e.Dispose(); foreach(var e in sources) e.Dispose(); }
        }
    }
    /// <summary>按核验过的计划创建多段线边界或不透明遮罩，并保留来源。</summary>
    public ReadOnlyCollection<ObjectId> Apply(Database database, CurveContourPreview preview, CancellationToken token = default)
    {
        CurveToolsService.ValidateDatabase(database); if (preview is null) throw new ArgumentNullException(nameof(preview));
        // Writing is refused when the database is not recording undo.
        if (!database.UndoRecording) throw new InvalidOperationException("数据库须启用撤销记录。"); token.ThrowIfCancellationRequested();
        // The preview's state is validated before any write and again before each output; any
        // throw leaves the transaction uncommitted, discarding everything appended.
        using var tr = database.TransactionManager.StartTransaction(); preview.State.Validate(database, tr, token);
        var space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite); var ids=new List<ObjectId>(); var states=new Dictionary<ObjectId,string>();
        foreach (var geometry in preview.Outputs)
        {
            token.ThrowIfCancellationRequested(); preview.State.Validate(database, tr, token);
            using var entity = CreateEntity(database, geometry, preview.Options.Output, preview.ToWorld, preview.Layer);
            // The canonical shape is taken before and after appending; a difference means
            // appending altered geometry or properties, and the whole transaction is abandoned.
            var canonical=Shape(entity);
            space.AppendEntity(entity); tr.AddNewlyCreatedDBObject(entity, true);
            if (Shape(entity)!=canonical) throw new InvalidOperationException("创建后轮廓几何/属性与计划不符；整次回滚。");
            // Each new entity's stored state is kept so that later steps can be compared against
            // it.
            ids.Add(entity.ObjectId); states.Add(entity.ObjectId, StoredStateFiler.Read(entity));
        }
        if (preview.Options.Output==CurveContourOutput.Wipeout)
        {
            // Wipeouts are reordered so that they sit below every source.
            var drawOrder=(DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite); token.ThrowIfCancellationRequested();
            using var createdIds=new ObjectIdCollection(ids.ToArray());
            using var fullOrder=drawOrder.GetFullDrawOrder(0);

            var sourceSet = preview.Sources.ToHashSet();
            // Picks the source appearing first in the full draw order; if none is found the
            // preview is treated as stale.
            var topSource = fullOrder.Cast<ObjectId>().FirstOrDefault(sourceSet.Contains);
            if (topSource.IsNull) throw EntityInputState.Stale();

            // Moving all masks below that earliest source places them ahead of every source in the
            // order.
            drawOrder.MoveBelow(createdIds, topSource);
            token.ThrowIfCancellationRequested();

            using var movedFullOrder = drawOrder.GetFullDrawOrder(0);
            var sequence=movedFullOrder.Cast<ObjectId>().ToArray();
            int[] sourceIndexes=preview.Sources.Select(id=>Array.IndexOf(sequence,id)).ToArray();
            int[] maskIndexes=ids.Select(id=>Array.IndexOf(sequence,id)).ToArray();
            // Every source and mask must appear in the order, and each mask index must be smaller
            // than the smallest source index; with sources at 5 and 9, masks must land at 0 to 4.
            if (sourceIndexes.Any(i=>i<0) || maskIndexes.Any(i=>i<0 || i>=sourceIndexes.Min())) throw new InvalidOperationException("遮罩未处于所有来源下方；整次回滚。");
        }
        preview.State.Validate(database,tr,token);
        // Every created entity is re-read and compared with its snapshot, catching changes caused
        // by later appends or by the draw-order move.
        foreach(var created in states){token.ThrowIfCancellationRequested(); if (created.Key.IsErased || StoredStateFiler.Read(tr.GetObject(created.Key,OpenMode.ForRead))!=created.Value) throw new InvalidOperationException("后续创建改动了已生成轮廓；整次回滚。");}
        // Commits only after all checks and returns the ids in output order.
        token.ThrowIfCancellationRequested(); tr.Commit(); Trace($"Stage=Commit; Sources={preview.Sources.Length}; Outputs={ids.Count}; Type={preview.Options.Output}; SourcesRetained=True"); return ids.AsReadOnly();
    }
    /// <summary>
    /// Builds one unattached polyline or wipeout from plane geometry, maps it to world with
    /// transform, and sets the layer plus ByLayer color, linetype and lineweight with linetype
    /// scale 1. SetDatabaseDefaults runs first so these explicit values win. The entity is disposed
    /// if any step throws.
    /// </summary>
    internal static Entity CreateEntity(Database database, PolylineSnapshot geometry, CurveContourOutput output, Matrix3d transform, ObjectId layer)
    {
        Entity entity;
        if (output==CurveContourOutput.Polyline) entity=CurveContourGeometry.Polyline(geometry);
        else
        {
            // The wipeout boundary repeats the first vertex at the end to close it and is set with
            // Z as its normal before the transform moves it to world.
            var wipeout=new Wipeout(); try { var points=new Point2dCollection(geometry.Vertices.Select(v=>new Point2d(v.X,v.Y)).Concat(new[]{new Point2d(geometry.Vertices[0].X,geometry.Vertices[0].Y)}).ToArray()); wipeout.SetFrom(points, Vector3d.ZAxis); entity=wipeout; } catch { wipeout.Dispose(); throw; }
        }
        try{entity.TransformBy(transform); entity.SetDatabaseDefaults(database); entity.LayerId=layer; entity.ColorIndex=ByLayerColorIndex; entity.LinetypeId=database.ByLayerLinetype; entity.LinetypeScale=1; entity.LineWeight=LineWeight.ByLayer; return entity;}
        catch{entity.Dispose();throw;}
    }
    /// <summary>
    /// Canonical text of an entity's stored state, taken from a clone that is disposed afterwards,
    /// so the entity itself is never passed to Canonical.
    /// </summary>
    internal static string Shape(Entity entity)
    {
        using var clone=(Entity)entity.Clone(); return StoredStateFiler.Canonical(clone, new Dictionary<ObjectId,string>(), true);
    }
    /// <summary>
    /// Requires an entity already mapped into the source plane to lie on z=0. The limit is the
    /// smaller of the tolerance and Roundoff times the largest absolute extent coordinate, at least
    /// 1; with extents reaching 1000 it is min(tolerance, 1000·Roundoff). Regions and planar curves
    /// also need a normal along ±Z; lines only check their endpoints' Z.
    /// </summary>
    static void CheckPlane(Entity value, double tolerance)
    {
        var e=value.GeometricExtents; var scale=Math.Max(1,new[]{Math.Abs(e.MinPoint.X),Math.Abs(e.MinPoint.Y),Math.Abs(e.MinPoint.Z),Math.Abs(e.MaxPoint.X),Math.Abs(e.MaxPoint.Y),Math.Abs(e.MaxPoint.Z)}.Max()); var limit=Math.Min(tolerance,Roundoff*scale);
        if (value is Region r) { if (Math.Abs(r.Normal.X)>Roundoff||Math.Abs(r.Normal.Y)>Roundoff||Math.Abs(e.MinPoint.Z)>limit||Math.Abs(e.MaxPoint.Z)>limit) throw new NotSupportedException("面域没有共同平面；轮廓不隐含投影。"); }
        else if (value is Line l) { if (Math.Abs(l.StartPoint.Z)>limit||Math.Abs(l.EndPoint.Z)>limit) throw new NotSupportedException("来源不共面；轮廓不隐含投影。"); }
        else if (!value.IsPlanar) throw new NotSupportedException("来源不是平面几何；轮廓不隐含投影。"); else using (var p=value.GetPlane()) if (Math.Abs(p.Normal.X)>Roundoff||Math.Abs(p.Normal.Y)>Roundoff||Math.Abs(p.PointOnPlane.Z)>limit) throw new NotSupportedException("来源没有共同平面；轮廓不隐含投影。");
    }
    /// <summary>
    /// Rejects null options, a chord height or verification tolerance that is NaN, infinite or not
    /// positive, and undefined output or hole enum values.
    /// </summary>
    static void Validate(CurveContourOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if(double.IsNaN(options.ChordHeight)||double.IsInfinity(options.ChordHeight)||options.ChordHeight<=0||double.IsNaN(options.VerificationTolerance)||double.IsInfinity(options.VerificationTolerance)||options.VerificationTolerance<=0||!Enum.IsDefined(typeof(CurveContourOutput),options.Output)||!Enum.IsDefined(typeof(CurveContourHoles),options.Holes)) throw new ArgumentOutOfRangeException(nameof(options), "弦高和核验长度容差须为有限正图纸长度，输出/内洞策略须有效。");
    }
    /// <summary>
    /// Calls and their argument strings are evaluated only when the DEBUG symbol is defined.
    /// </summary>
    [Conditional("DEBUG")] static void Trace(string value) => System.Diagnostics.Trace.WriteLine("[FsCadCurveContour] " + value);
}
