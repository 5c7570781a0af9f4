/*
 * Joins an ordered list of source curves into one new polyline in two steps. Analyze reads every
 * source in a single transaction and checks that they share style, thickness, plane and linetype
 * generation. It converts each source into a plane-local vertex/segment snapshot, reversed where
 * requested, and passes the list to PolylineConnectivityPlanner.Join. The planned vertices become
 * an unsaved Polyline, mapped back to world space and wrapped in a CurveJoinPreview with captured
 * input state, a signature and a shape string. Apply later takes that preview, revalidates it,
 * appends a clone, copies the first source's metadata and optionally erases the sources, and any
 * mismatch throws before commit so nothing is saved.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.Common;
using Alrato.CAD.Kit.Curves.PolylineCleanup.Models;
using Alrato.CAD.Kit.Curves.PolylineConnectivity.Calculation;
using Alrato.CAD.Kit.Curves.PolylineConnectivity.Models;
using Alrato.CAD.Kit.Curves.Tools.Services;
using Alrato.CAD.Kit.Runtime;

namespace Alrato.CAD.Kit.Curves.PolylineConnectivity.Services
{
    /// <summary>
    /// Unsaved, ordered curve-join result.
    /// </summary>
    public sealed class CurveJoinPreview : IDisposable
    {
        internal CurveJoinPreview(CurveInputState state, ObjectId[] sources, Polyline geometry, CurveMetadata metadata,
            PolylineJoinPlan plan, bool deleteSources, string signature, string shape, List<string> notes)
        {
            State = state; Sources = sources; Geometry = geometry; Metadata = metadata; Plan = plan; DeleteSources = deleteSources;
            Signature = signature; Shape = shape; Notes = notes.AsReadOnly();
        }
        internal CurveInputState State { get; }
        internal ObjectId[] Sources { get; }
        internal Polyline Geometry { get; }
        internal CurveMetadata Metadata { get; }
        public PolylineJoinPlan Plan { get; }
        public bool DeleteSources { get; }
        public ReadOnlyCollection<string> Notes { get; }
        internal string Signature { get; }
        internal string Shape { get; }
        internal bool Disposed { get; private set; }
        /// <summary>
        /// Only Geometry is released, and repeated calls do nothing; Apply rejects a disposed
        /// preview.
        /// </summary>
        public void Dispose() { if (Disposed) return; Geometry.Dispose(); Disposed = true; }
    }

    public sealed class CurveJoinService
    {
        /// <summary>
        /// Used as a relative tolerance in CheckPlane, where it is scaled by extent size, and as an
        /// absolute tolerance on |dot|−1 in Thickness.
        /// </summary>
        const double Roundoff = 2.8421709430404007E-14;
        const int MaximumInputs = 1000;

        public CurveJoinPreview Analyze(Database db, IEnumerable<DirectedCurve> orderedInputs,
            double maximumGap, bool closed = false, double? chordHeight = null, bool deleteSources = false,
            Vector3d? fallbackNormal = null, CancellationToken token = default)
        {
            CurveToolsService.ValidateDatabase(db);
            if (orderedInputs == null) throw new ArgumentNullException(nameof(orderedInputs));
            var inputs = orderedInputs.ToArray();
            // Rejects fewer than two sources, more than MaximumInputs, null entries or a repeated
            // Id, so each source appears exactly once in the join order.
            if (inputs.Length < 2 || inputs.Length > MaximumInputs || inputs.Any(i => i == null) ||
                inputs.Select(i => i.Id).Distinct().Count() != inputs.Length)
                throw new ArgumentException("需要2—1000个不重复、明确顺序/方向的来源。");
            // chordHeight is checked even when no source needs tessellation; it is only used for
            // curves that are not Line, Arc or Polyline.
            if (chordHeight.HasValue && (!Finite(chordHeight.Value) || chordHeight.Value <= 0))
                throw new ArgumentOutOfRangeException(nameof(chordHeight));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Each source is registered through state.Add in the loop below; Validate later
                // detects any change to them before a preview is returned or applied.
                var state = new CurveInputState(db);
                Curve[] curves = inputs.Select(i => CurveToolsService.ReadCurve(db, i.Id, tr)).ToArray();
                Vector3d normal = fallbackNormal ?? Vector3d.ZAxis;
                // The join normal comes from the first non-Line curve's plane; a list of only
                // lines keeps fallbackNormal or the Z axis. The planarity check here only covers
                // that first curve, and CheckPlane covers the rest.
                foreach (Curve c in curves) if (!(c is Line)) { if (!c.IsPlanar) throw new NotSupportedException("来源不是平面曲线。"); using (Plane p = c.GetPlane()) { normal = p.Normal; break; } }
                if (!Finite(normal.Length) || normal.Length == 0) throw new ArgumentException("平面法向无效。");
                // The plane origin is the first source's start point, so local coordinates are
                // measured from it and coplanar curves map to Z≈0.
                normal = normal.GetNormal(); var plane = new Plane(curves[0].StartPoint, normal);
                Matrix3d local; try { local = Matrix3d.WorldToPlane(plane); } finally { plane.Dispose(); }
                var source = new List<PolylineSnapshot>(); var notes = new List<string>();
                // The first source supplies the reference style, thickness and metadata; plinegen
                // comes from the first Polyline present, or false if there is none.
                string firstStyle = Style(curves[0]); double thickness = Thickness(curves[0], normal);
                bool plinegen = curves.OfType<Polyline>().FirstOrDefault()?.Plinegen == true;
                CurveMetadata metadata = CurveMetadata.Capture(curves[0], tr, token);
                for (int n = 0; n < curves.Length; n++)
                {
                    token.ThrowIfCancellationRequested(); Curve c = curves[n]; state.Add(c, tr, token);
                    // A closed source has no defined seam, so it cannot be placed in the chain.
                    if (c.Closed) throw new NotSupportedException("闭环/圆须先明确打开位置，不能猜测拼接缝。");
                    if (Style(c) != firstStyle || Thickness(c, normal) != thickness || (c is Polyline pl && pl.Plinegen != plinegen))
                        throw new NotSupportedException("来源图层、显示属性、厚度或线型生成方式冲突；请先统一或分开操作。");
                    using (var xdata = c.XData)
                    using (var reactors = c.GetPersistentReactorIds())
                    {
                        // Extra data means an extension dictionary, non-empty XData or persistent
                        // reactors. With deleteSources, reactors on any source, or extra data on a
                        // non-first source, would be lost, so the call throws; otherwise the extra
                        // data is only noted.
                        bool extra = !c.ExtensionDictionary.IsNull || (xdata != null && xdata.AsArray().Length > 0) || reactors.Count > 0;
                        if (deleteSources && ((n > 0 && extra) || reactors.Count > 0)) throw new NotSupportedException("删除次要来源会丢失其独立数据/关联，需Keep；结果只复制主对象数据。");
                        if (n > 0 && extra) notes.Add($"来源{n + 1}的独立数据/关联保留在原对象，不合并进结果。");
                    }
                    // The transform is applied to a clone so the database object is untouched; the
                    // clone is disposed in finally.
                    Curve moved = (Curve)c.Clone();
                    try
                    {
                        moved.TransformBy(local); CheckPlane(moved);
                        PolylineSnapshot item;
                        if (moved is Line) item = new PolylineSnapshot(new[] { Point(c.StartPoint.TransformBy(local)), Point(c.EndPoint.TransformBy(local)) }, false);
                        else if (moved is Arc bend)
                            item = new PolylineSnapshot(new[] { Point(c.StartPoint.TransformBy(local)), Point(c.EndPoint.TransformBy(local)) },
                                new[] { new PolylineSegment(Math.Tan(bend.TotalAngle / 4) * (bend.Normal.Z > 0 ? 1 : -1), 0, 0), default(PolylineSegment) }, false);
                        else if (moved is Polyline p) item = new PolylineSnapshot(Enumerable.Range(0, p.NumberOfVertices).Select(j => Point(((Polyline)c).GetPoint3dAt(j).TransformBy(local))),
                            Enumerable.Range(0, p.NumberOfVertices).Select(j => new PolylineSegment(p.GetBulgeAt(j) * (p.Normal.Z > 0 ? 1 : -1), p.GetStartWidthAt(j), p.GetEndWidthAt(j))), p.Closed);
                        else
                        {
                            if (!chordHeight.HasValue) throw new NotSupportedException("样条/椭圆拼接须显式提供弦高，不使用固定近似值。");
                            using (Polyline arc = CurveToolsService.Tessellate(moved, chordHeight.Value, token))
                            {
                                PolylineSnapshot snap = Snapshot(arc); var vertices = snap.Vertices.ToArray();
                                // The tessellated ends are replaced with the source's exact
                                // endpoints, so gap measurement uses the true ends.
                                vertices[0] = Point(c.StartPoint.TransformBy(local)); vertices[vertices.Length - 1] = Point(c.EndPoint.TransformBy(local));
                                item = new PolylineSnapshot(vertices, snap.Segments, false); notes.Add($"来源{n + 1}按弦高{chordHeight.Value:G17}离散为零宽直线，端点沿用来源精确锚点。");
                            }
                        }
                        PolylineSegment last = item.Segments[item.Segments.Count - 1];
                        // The last segment belongs to a source's end vertex. When another source
                        // follows, or the result is closed, its bulge or widths cannot carry into
                        // the result, so they are refused when deleting or else only noted. This
                        // runs on the unreversed snapshot.
                        if ((n != curves.Length - 1 || closed) && (last.Bulge != 0 || last.StartWidth != 0 || last.EndWidth != 0))
                        {
                            if (deleteSources) throw new NotSupportedException("拼接会丢弃来源末点待用参数；保持Keep或先明确清除该参数。");
                            notes.Add($"来源{n + 1}的末点待用参数不进入结果，原对象保留。");
                        }
                        if (inputs[n].Reverse) item = PolylineConnectivityPlanner.Reverse(item);
                        source.Add(item); notes.Add($"顺序{n + 1}：{c.GetType().Name}／{c.Handle}／{(inputs[n].Reverse ? "反向" : "正向")}。");
                    }
                    finally { moved.Dispose(); }
                }
                PolylineJoinPlan plan = PolylineConnectivityPlanner.Join(source, maximumGap, closed, token);
                // Vertices are added in local coordinates and mapped back to world space by the
                // inverse of local.
                var geometry = new Polyline { Closed = closed, Thickness = thickness, Plinegen = plinegen };
                try
                {
                    for (int n = 0; n < plan.Result.Vertices.Count; n++)
                    {
                        PolylinePoint p = plan.Result.Vertices[n]; PolylineSegment s = plan.Result.Segments[n];
                        geometry.AddVertexAt(n, new Point2d(p.X, p.Y), s.Bulge, s.StartWidth, s.EndWidth);
                    }
                    geometry.TransformBy(local.Inverse());
                    // Layer, colour and other display properties come from the first source.
                    geometry.SetPropertiesFrom(curves[0]);
                    state.Validate(db, tr, token);
                    notes.Add("第一来源是主对象，结果复制其显示属性和支持的原生字典/Xrecord/XData并映射内部身份引用；次要数据不合并。新对象有新ObjectId/Handle，外部引用不重定向。");
                    notes.Add("桥接边为零bulge直线，起/终宽分别接前段终宽与后段起宽；原有线/弧及宽度剖面保持，来源端点不移动。");
                    // Signature and Shape fingerprint the preview geometry so Apply can detect
                    // later changes.
                    var preview = new CurveJoinPreview(state, inputs.Select(i => i.Id).ToArray(), geometry, metadata, plan, deleteSources, StoredStateFiler.Read(geometry), Shape(geometry), notes);
                    // Clearing geometry hands ownership to the preview, so the catch will not
                    // dispose it.
                    geometry = null; return preview;
                }
                catch { if (geometry != null) geometry.Dispose(); throw; }
            }
        }

        /// <summary>
        /// Commits a preview produced by Analyze. Every check below runs inside one transaction,
        /// and an exception leaves it uncommitted so nothing is saved.
        /// </summary>
        public ObjectId Apply(Database db, CurveJoinPreview preview, CancellationToken token = default)
        {
            CurveToolsService.ValidateDatabase(db);
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            if (preview.Disposed) throw new ObjectDisposedException(nameof(preview));
            if (!db.UndoRecording) throw new InvalidOperationException("数据库须启用撤销记录。");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                preview.State.Validate(db, tr, token);
                // A changed signature means the preview's own geometry was altered after Analyze.
                if (StoredStateFiler.Read(preview.Geometry) != preview.Signature) throw new InvalidOperationException("临时拼接计划已变化。");
                // A clone is appended, so the preview's geometry stays unattached and owned by the
                // preview.
                using (var p = (Polyline)preview.Geometry.Clone())
                {
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    space.AppendEntity(p); tr.AddNewlyCreatedDBObject(p, true);
                    // The shape is compared after appending so database-side adjustments on
                    // insertion are caught.
                    if (Shape(p) != preview.Shape) throw new InvalidOperationException("创建后的拼接几何/属性与计划不符；整次回滚。");
                    preview.Metadata.CopyTo(p, tr, token); string file = StoredStateFiler.Read(p);
                    var mutation = new CurveInputState(db); mutation.Add(p, tr, token);
                    preview.State.Validate(db, tr, token);
                    var erased = new HashSet<ObjectId>();
                    if (preview.DeleteSources) foreach (ObjectId id in preview.Sources) { token.ThrowIfCancellationRequested(); tr.GetObject(id, OpenMode.ForWrite).Erase(); erased.Add(id); }
                    // After the erases, the sources are revalidated with the erased set treated as
                    // expected.
                    preview.State.Validate(db, tr, token, erased, null, true);
                    // Each source's erased flag must match whether it was deliberately erased.
                    foreach (ObjectId id in preview.Sources) if (tr.GetObject(id, OpenMode.ForRead, true).IsErased != erased.Contains(id)) throw new InvalidOperationException("来源删除状态不符；整次回滚。");
                    if (p.IsErased || StoredStateFiler.Read(p) != file) throw new InvalidOperationException("后续变更改动了拼接结果或数据；整次回滚。");
                    mutation.Validate(db, tr, token); token.ThrowIfCancellationRequested(); tr.Commit();
                    System.Diagnostics.Debug.WriteLine($"[FsCadCurveJoin] Stage=Commit; Sources={preview.Sources.Length}; Bridges={preview.Plan.ConnectorCount}; MaxGap={preview.Plan.MaximumConnectorLength:G17}; Delete={preview.DeleteSources}");
                    return p.ObjectId;
                }
            }
        }

        /// <summary>
        /// Mirrors the Polyline branch of Analyze, including the bulge sign flip for a downward
        /// normal.
        /// </summary>
        static PolylineSnapshot Snapshot(Polyline p) => new PolylineSnapshot(Enumerable.Range(0, p.NumberOfVertices).Select(i => Point(p.GetPoint3dAt(i))),
            Enumerable.Range(0, p.NumberOfVertices).Select(i => new PolylineSegment(p.GetBulgeAt(i) * (p.Normal.Z > 0 ? 1 : -1), p.GetStartWidthAt(i), p.GetEndWidthAt(i))), p.Closed);
        static PolylinePoint Point(Point3d p) => new PolylinePoint(p.X, p.Y);
        /// <summary>
        /// Thickness is zeroed on the transformed clone so the extents reflect only the path. Both
        /// extent Z values must stay within Roundoff times the larger of 1 and the farthest
        /// corner's distance; for a corner at distance 1000, |Z| may reach 1000×Roundoff.
        /// </summary>
        static void CheckPlane(Curve c)
        {
            if (c is Polyline p) p.Thickness = 0; else if (c is Arc a) a.Thickness = 0; else if (c is Line l) l.Thickness = 0;
            Extents3d e = c.GeometricExtents; double scale = Math.Max(1, Math.Max(e.MinPoint.GetAsVector().Length, e.MaxPoint.GetAsVector().Length));
            if (Math.Abs(e.MinPoint.Z) > Roundoff * scale || Math.Abs(e.MaxPoint.Z) > Roundoff * scale) throw new NotSupportedException("来源不共面，不隐含压平。");
        }
        /// <summary>
        /// Returns thickness signed against the join normal, or 0 when there is none. Otherwise the
        /// extrusion must be parallel or antiparallel to the join normal; thickness 5 on a −Z
        /// normal against a +Z join gives −5.
        /// </summary>
        static double Thickness(Curve c, Vector3d normal)
        {
            double t = c is Polyline p ? p.Thickness : c is Arc a ? a.Thickness : c is Line l ? l.Thickness : 0;
            Vector3d n = c is Polyline pp ? pp.Normal : c is Arc aa ? aa.Normal : c is Line ll ? ll.Normal : normal;
            if (t == 0) return 0;
            double dot = n.GetNormal().DotProduct(normal); if (Math.Abs(Math.Abs(dot) - 1) > Roundoff) throw new NotSupportedException("厚度挤出方向不平行拼接平面。");
            return t * Math.Sign(dot);
        }
        /// <summary>
        /// Copies properties onto a throwaway Line and canonicalizes it, so only properties that
        /// SetPropertiesFrom transfers are compared.
        /// </summary>
        static string Style(Entity source) { using (var probe = new Line()) { probe.SetPropertiesFrom(source); return StoredStateFiler.Canonical(probe, new Dictionary<ObjectId,string>(), false); } }
        /// <summary>
        /// Canonicalizes a clone so the measured polyline itself is not altered.
        /// </summary>
        static string Shape(Polyline p) { using (var clone=(Polyline)p.Clone()) return StoredStateFiler.Canonical(clone, new Dictionary<ObjectId,string>(), false); }
        static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
