/*
 * Turns triangle meshes into projected 2D outlines, hidden-surface-trimmed faces and section caps.
 * Each mesh is read as a flat xyz vertex array plus index triples, and becomes one Polygon per
 * triangle. In the multi-mesh path, triangles go through these steps in order. Clip planes cut
 * them and the cuts are capped (ClipMesh, FindLoops, TriLoops). Faces that look away or have no
 * area are dropped (FilterFaces). Parts hidden by other faces are subtracted (CoverFaces). Pieces
 * sharing a plane are then merged (UnionCoplanarFaces). Section contours reuse the same
 * loop-finding and triangulation on the segments where a plane crosses a mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ClipperLib;

namespace AlbeDor.MathLib
{
    public static class Projection
    {
        /// <summary>
        /// Returns the outline of one mesh as closed runs of 2D line segments. Triangles facing
        /// away from prjDir, which defaults to -Z, are discarded. The rest are grouped by plane and
        /// each group is unioned with the integer Clipper wrapper. Every resulting outer boundary
        /// becomes a ring of Line2d segments.
        /// </summary>
        public static ListEx<Curve2d> GetProjectionResult(GeometryData geo, Vector3 prjDir = null) {
            if (prjDir == null) {
                prjDir = new Vector3(0, 0, -1);
            }
            // With a null WorkPlane and no clip planes, GetFaces only builds triangles and does
            // not project them.
            var faces = GetFaces(geo, null);
            faces = FilterFaces(faces, prjDir);
            var facesFromPlanes = new Dictionary<Plane, List<Polygon>>();
            foreach (var f in faces) {
                var fPlane = f.Plane;
                // Plane grouping is a linear scan with tolerances. The first face of a plane
                // supplies the dictionary key, and later nearly equal planes join that key's list.
                var plane = facesFromPlanes.Keys.FirstOrDefault(p => GeoUtil.PlaneEQ(p, fPlane, 0.00001, 5));
                if (plane == null) {
                    plane = fPlane;
                    facesFromPlanes.Add(plane, new List<Polygon>());
                }
                facesFromPlanes[plane].Add(f);
            }
            ClipperWrapperBase sw;

            var newPolygons = new ListEx<ListEx<Vector2>>();
            sw = ClipperWrapperBase.GetClipperWrapperInt();
            foreach(var item in facesFromPlanes) {
                var polygons = item.Value.Select(P => P.ToPoint2d()).ToList();
                // The same wrapper instance is reused for every plane group; Set replaces its
                // input before each union.
                sw.Set(polygons);
                sw.Union(null);
                var ps1 = sw.GetShapes(0.01);
                if (ps1 != null && ps1.Count > 0) {
                    for (int i = 0; i < ps1.Count; i++) {
                        var s = ps1[i];
                        if (s.Points != null && s.Points.Count > 0) {
                            newPolygons.Push(s.Points.ToListEx());
                        }
                    }
                }
            }

            var lines = new ListEx<Curve2d>();
            foreach(var item in newPolygons) {
                int count = item.Count;
                // A boundary whose last point repeats the first within 1e-8 is treated as closed,
                // and the repeat is not emitted as an extra vertex.
                if (GeoUtil.Vec2EQ(item[0], item[count - 1], 1E-8))
                {
                    count--;
                }

                for (int i = 0; i < count; i++) {
                    // The modulo closes the ring. For 5 points where point 4 equals point 0, count
                    // becomes 4 and the segments are 0-1, 1-2, 2-3 and 3-0.
                    var index = (i + 1) % count;
                    var line = new Line2d( item[i].Clone(), item[index].Clone() );
                    lines.Add(line);
                }
            }

            return lines;
        }


        /// <summary>
        /// Merges faces that share a plane, within the PlaneEQ tolerances, by repeated XOR of their
        /// projected points. Each output Polygon gets its Ext, Type, From and Plane from the first
        /// face of its group and is projected back to world space with prjPlane.
        /// </summary>
        public static ListEx<Polygon> UnionCoplanarFaces(ListEx<Polygon> faces, WorkPlane prjPlane) {
            var sw = new ClipperWrapper();
            var arr = new List<Polygon>();
            arr = faces;

            var facesFromPlanes = new Dictionary<Plane, List<Polygon>>();
            for (int i = 0; i < arr.Count; i++)
            {
                var f = arr[i];
                var fPlane = f.Plane;
                var plane = facesFromPlanes.Keys.FirstOrDefault(p => GeoUtil.PlaneEQ(p, fPlane, 0.00001, 5));
                if (plane == null) {
                    plane = fPlane;
                    facesFromPlanes.Add(plane, new List<Polygon>());
                }
                facesFromPlanes[plane].Add(arr[i]);
            }

            var newFace = new ListEx<Polygon>();
            foreach(var item in facesFromPlanes) {
                var faceGroup = item.Value;
                var face0 = faceGroup[0];
                List<List<Polygon>> facesFromSectionGeo = new List<List<Polygon>>();
                // Section polygons on one plane are further split by the geometry recorded with
                // SetGeo, so caps from different meshes are not merged together. Other faces stay
                // as a single group.
                if (face0.IsSectionPoly()) {
                    facesFromSectionGeo = faceGroup.GroupBy(p => p.GetGeo()).Select(g => g.ToList()).ToList();
                }
                else {
                    facesFromSectionGeo = new List<List<Polygon>> { faceGroup };
                }

                for (int i = 0; i < facesFromSectionGeo.Count; i++)
                {
                    faceGroup = facesFromSectionGeo[i];
                    face0 = faceGroup[0];
                    sw.Clips.Clear();
                    sw.Subjects.Clear();
                    // The first face seeds the subjects. On the first pass the clips have just
                    // been cleared, so the first Execute only normalises that face.
                    sw.Set(new List<List<Vector2>> { faceGroup[0].PrjPoints.ToVector2().ToList() });
                    for(int j = 1; j < faceGroup.Count; j++) {
                        // Each pass XORs the current subjects with the previous face. The outer
                        // boundaries of the result then become the new subjects, and their holes
                        // are added to the clips together with face j.
                        sw.Execute(BoolOpType.Xor);
                        List<ClipperShape> shapes = sw.GetShapes(0.01);
                        sw.SetClips(new List<List<Vector2>> { faceGroup[j].PrjPoints.ToVector2().ToList() });
                        if (shapes.Count > 0) {
                            sw.Set(shapes.Select(x => x.Points).ToList());
                            sw.Clips.AddRange(shapes.SelectMany(x => x.Holes.Select(y => y.Points.ToList())).ToList());
                        }
                    }
                    // This final XOR folds in the last face, which the loop has only set as a
                    // clip. A group with one face reaches here with its face as the only subject.
                    sw.Execute(BoolOpType.Xor);
                    List<ClipperShape> re = sw.GetShapes(0.01);
                    if (re != null && re.Count > 0) {
                        for (int j = 0; j < re.Count; j++) {
                            var tri = re[j].ToShapeObj();
                            if (tri.Points != null && tri.Points.Count > 0) {
                                var points = tri.Points;
                                var p = new Polygon(null, points);
                                p.shape = tri;
                                p.Ext = face0.Ext.clone();
                                p.Type = face0.Type;
                                p.projectToWorld(prjPlane);
                                p.From = face0.GetTopFrom();
                                p.Plane = face0.Plane;
                                newFace.Add(p);
                            }
                        }
                    }
                }
            }
            return newFace;
        }


        /// <summary>
        /// Projects several meshes onto prjPlane, cutting each mesh by clipplanes first. The
        /// viewing direction is the reverse of the plane's Z axis, so faces whose front side points
        /// along +Z of the plane are kept.
        /// </summary>
        public static ListEx<Polygon> GetProjectionResult(IEnumerable<GeometryData> geos, Matrix4 trans, WorkPlane prjPlane, ListEx<Plane> clipplanes) {
            ListEx<Polygon> projectionTris = new ListEx<Polygon>();
            foreach(var geo in geos) {
                var faces = GetFaces(geo, prjPlane, clipplanes);
                faces = FilterFaces(faces, prjPlane.ZAxis.Clone().Negate());

                faces.ForEach(f => {
                    // The source geometry is recorded on each face so UnionCoplanarFaces can later
                    // keep section caps of different meshes apart.
                    f.SetGeo(geo);
                });
                projectionTris.AddRange(faces);
            }

            // Occlusion is removed before merging. Coplanar faces are never subtracted from each
            // other in CoverFaces; they are combined afterwards instead.
            return UnionCoplanarFaces(CoverFaces(projectionTris, prjPlane), prjPlane);
        }


        /// <summary>
        /// Trims each face by the parts other faces cover, comparing every pair whose Box2 boxes
        /// overlap, so the cost grows with the square of the face count. A face that nothing covers
        /// is returned unchanged. A covered face is replaced by zero or more Polygons built from
        /// its shape minus all cover pieces.
        /// </summary>
        public static ListEx<Polygon> CoverFaces(List<Polygon> faces, WorkPlane prjPlane) {
            ListEx<Polygon> arr = new ListEx<Polygon>();
            foreach (var tri in faces) {
                var projTris = new List<Polygon>();
                foreach(var tri1 in faces) {
                    if (tri != tri1 && tri.Box2.IntersectsBox(tri1.Box2)) {
                        TriCoverState state;
                        var projTri =  ComputeTriAdjTriCover(tri, tri1, out state);
                        if (projTri != null) {
                            // Coplanar results are skipped, so faces lying in the same plane do
                            // not erase each other.
                            if (state != TriCoverState.Coplanar && !projTris.Contains(projTri)) {
                                projTris.Add(projTri);
                            }
                        }
                    }
                }

                // The 2D shape is built from the projected points on first use and cached on the
                // face.
                if (tri.shape == null) {
                    tri.shape = new ShapeObject(tri.PrjPoints, null);
                }
                var shape = tri.shape;
                if (projTris.Count > 0) {
                    for (var i = 0; i < projTris.Count; i++) {
                        var prjt = projTris[i];
                        // Cover pieces built by SplitTriangle or the Polygon constructor may not
                        // be projected yet. They need 2D points before they can be turned into
                        // shapes.
                        if (prjt.PrjPoints == null) {
                            prjt.ProjectToPlane(prjPlane);
                        }
                    }
                    var shapes = projTris.GetShapes().ToListEx();

                    var shps = ClipFunc(shape, shapes);
                    var polygons = new List<Polygon>();
                    for (int i = 0; i < shps.Length; i++)
                    {
                        var shp = shps[i];
                        var points = shp.Points;
                        var p = new Polygon(null, points);
                        p.shape = shp;
                        p.Plane = tri.Plane;
                        p.Ext = tri.Ext.clone();
                        p.Type = tri.Type;
                        p.projectToWorld(prjPlane);
                        p.From = tri.GetTopFrom();
                        polygons.Add(p);
                    }
                    arr.AddRange(polygons);
                }
                else {
                    arr.Add(tri);
                }
            }
            return arr;
        }

        /// <summary>
        /// Builds one Polygon per index triple. It also grows a bounding box that this overload
        /// never reads.
        /// </summary>
        public static List<Polygon> GetFaces(GeometryData geo) {
            var arr = new ListEx<Polygon>();
            var verticies = geo.Verteics;
            var indics = geo.Indics;
            var b = new Box3();
            for (var i = 0; i < indics.Length; i = i + 3)
            {
                var i0 = i + 1;
                var i1 = i + 2;
                // Index k addresses vertex components 3k, 3k+1 and 3k+2, so index 4 reads entries
                // 12, 13 and 14.
                var v0 = new Vector3(verticies[indics[i] * 3], verticies[indics[i] * 3 + 1], verticies[indics[i] * 3 + 2]);
                var v1 = new Vector3(verticies[indics[i0] * 3], verticies[indics[i0] * 3 + 1], verticies[indics[i0] * 3 + 2]);
                var v2 = new Vector3(verticies[indics[i1] * 3], verticies[indics[i1] * 3 + 1], verticies[indics[i1] * 3 + 2]);
                b.ExpandByPoint(v0);
                b.ExpandByPoint(v1);
                b.ExpandByPoint(v2);
                var tri = new Polygon(v0, v1, v2);
                arr.Add(tri);
            }
            return arr;
        }

        /// <summary>
        /// Same triangle building as the overload above. The accumulated box b is then handed to
        /// ClipMesh so a plane that misses the mesh can be detected cheaply.
        /// </summary>
        public static List<Polygon> GetFaces(GeometryData geo, WorkPlane prjPlane, ListEx<Plane> clipplanes = null) {
            var arr = new ListEx<Polygon>();
            var verticies = geo.Verteics;
            var indics = geo.Indics;
            var b = new Box3();
            for (var i = 0; i < indics.Length; i = i + 3) {
                var i0 = i + 1;
                var i1 = i + 2;
                var v0 = new Vector3(verticies[indics[i] * 3], verticies[indics[i] * 3 + 1], verticies[indics[i] * 3 + 2]);
                var v1 = new Vector3(verticies[indics[i0] * 3], verticies[indics[i0] * 3 + 1], verticies[indics[i0] * 3 + 2]);
                var v2 = new Vector3(verticies[indics[i1] * 3], verticies[indics[i1] * 3 + 1], verticies[indics[i1] * 3 + 2]);
                b.ExpandByPoint(v0);
                b.ExpandByPoint(v1);
                b.ExpandByPoint(v2);
                var tri = new Polygon(v0, v1, v2);
                arr.Add(tri);
            }
            // Planes are applied one after another, each to the output of the previous one, so the
            // kept region is the intersection of the kept sides. ClipMesh projects its own
            // results.
            if (clipplanes?.Count > 0) {
                foreach(var plane in clipplanes) {
                    List<int> clipedTriIndexs;
                    arr = ClipMesh(prjPlane, plane, b, arr, out clipedTriIndexs);
                }
            }
            else if (prjPlane != null) {
                // Without clip planes the triangles are only projected. With a null prjPlane
                // nothing is projected.
                arr.ForEach(tri => tri.ProjectToPlane(prjPlane));
            }
            return arr;
        }

        /// <summary>
        /// Cuts the triangles by one plane and returns the kept pieces plus cap triangles for the
        /// cut, all projected to prjPlane. Triangles classified as anything other than front, coin
        /// or split are dropped. clipedTriIndexs lists positions in the result that came from split
        /// triangles.
        /// </summary>
        static ListEx<Polygon> ClipMesh(WorkPlane prjPlane, Plane clipPlane, Box3 meshBox, ListEx<Polygon> marr, out List<int> clipedTriIndexs) {
            var resultTris = new ListEx<Polygon>();
            clipedTriIndexs = new List<int>();
            // When the mesh box crosses the plane, triangles are split individually and the cut
            // segments are collected for capping.
            if (meshBox.IntersectsPlane(clipPlane)) {
                var splitLines = new ListEx<ListEx<Vector3>>();
                for (var i = 0; i < marr.Length; i++) {
                    var tri = marr[i];
                    var opts = new JsObj<object>();
                    Vector3 v0 = tri.Points[0];
                    Vector3 v1 = tri.Points[1];
                    Vector3 v2 = tri.Points[2];
                    opts["eps"] = 0.01;
                    // PlaneSplitTriangle reports its classification and the cut segment through
                    // opts["type"] and opts["line"]. plist holds the kept point lists.
                    var plist = GeoUtil.PlaneSplitTriangle(clipPlane, v0, v1, v2, opts, 0.001);
                    string type = opts["type"].ToString();
                    var line = opts["line"] as ListEx<Vector3>;

                    if (type == "front" || type == "coin") {
                        var ps = plist[0];
                        var t = new Polygon(ps[0], ps[1], ps[2]);
                        t.Ext = tri.Ext.clone();
                        if (type == "coin") {
                            resultTris.Add(t);
                        }
                        else {
                            resultTris.Add(t);
                        }
                    }
                    else if (type == "split") {
                        // For a split triangle, the kept part is plist[0], with either 3 points or
                        // 4 points.
                        var ps = plist[0];
                        var t = new Polygon(ps[0], ps[1], ps[2]);
                        t.Ext = tri.Ext.clone();
                        clipedTriIndexs.Add(resultTris.Count);
                        resultTris.Add(t);
                        // A 4-point kept part is a quad, which is fanned into triangles (0,1,2)
                        // and (0,2,3).
                        if (ps.Length == 4) {
                            var t2 = new Polygon(ps[0], ps[2], ps[3]);
                            t2.Ext["mesh"] = tri.Ext["mesh"];
                            t2.Ext = tri.Ext.clone();
                            clipedTriIndexs.Add(resultTris.Count);
                            resultTris.Add(t2);
                        }
                    }
                    
                    // Segments from coincident triangles are not used for the cap. Every other
                    // triangle that reported a segment contributes it.
                    if (type != "coin" && line != null && line.Length > 0) {
                        splitLines.Push(line);
                    }
                }

                if (splitLines.Length > 0) {
                    // The collected segments are chained into closed loops and triangulated. This
                    // caps the opening left by the cut.
                    var tris = FindLoops(splitLines, clipPlane, prjPlane);
                    tris.ForEach(tri => {
                        tri.SetClipPlane(clipPlane);
                        resultTris.Push(tri);
                    });
                }

            }
            else {
                // When the box misses the plane, there are no cuts to cap. Triangles are only
                // classified, and the front and coincident ones are kept as the same objects.
                var type = "";
                ListEx<Vector3> line;
                var newTris = new ListEx<Polygon>();
                for (var i = 0; i < marr.Length; i++) {
                    var tri = marr[i];
                    Vector3 v0 = tri.Points[0];
                    Vector3 v1 = tri.Points[1];
                    Vector3 v2 = tri.Points[2];
                    GeoUtil.PlaneSplitTriangle(clipPlane, v0, v1, v2, out type, out line, true, 0.001);
                    if (type == "front" || type == "coin") {
                        newTris.Add(marr[i]);
                        if (type == "coin") {
                            marr[i].SetSectionPoly();
                        }
                    }
                }
                if (newTris.Length > 0) {
                    resultTris.AddRange(newTris);
                }
            }


            // Triangles not yet projected, or with no plane, are projected here. This covers the
            // new pieces and the cap triangles.
            resultTris.ForEach(tri => {
                if (tri.Plane == null || tri.PrjPoints == null || tri.PrjPoints.Length == 0) {
                    tri.ProjectToPlane(prjPlane);
                }
            });

            return resultTris;
        }

        /// <summary>
        /// Chains unordered 3D cut segments into closed loops, finds which loops are holes and
        /// triangulates them into section Polygons. Fewer than 3 usable segments returns an empty
        /// list.
        /// </summary>
        static List<Polygon> FindLoops(ListEx<ListEx<Vector3>> splitLines, Plane clipPlane, WorkPlane prjPlane) {
            // Segments shorter than 1e-4 are removed first, since they have no direction to chain
            // with.
            splitLines.RemoveAll(sp => GeoUtil.Vec3EQ(sp[0], sp[1], 0.0001));
            if (splitLines.Count < 3) {
                return new List<Polygon>();
            }

            var minLineLen = 1E-3;
            // The caps face opposite to the clip plane normal, so the local frame and every cap's
            // Plane use the negated plane.
            var dotPlane = clipPlane.Clone().Negate();
            var d = clipPlane.Normal.Dot(new Vector3(0, 1, 0));
            WorkPlane coordPlane = null;
            // The in-plane X axis is chosen for stability. A normal perpendicular to world Y uses
            // Y as the second axis. A normal along Y uses world X. Otherwise the direction of the
            // first segment is used. The origin is the end of the first segment.
            if ((MathEx.FloatEQ(d, 0, 1E-8))) {
                var dir = new Vector3(0, 1, 0);
                coordPlane = new WorkPlane(splitLines[0][1].Clone(), dir.Clone().Cross(dotPlane.Normal).Normalize(), dir, dotPlane.Normal);
            }
            else if (MathEx.FloatEQ(1, Math.Abs(d), 1E-8)) {
                var dir = new Vector3(1, 0, 0);
                coordPlane = new WorkPlane(splitLines[0][1].Clone(), dir, dotPlane.Normal.Clone().Cross(dir), dotPlane.Normal);
            }
            else {
                var dir = splitLines[0][1].Clone().Sub(splitLines[0][0]).Normalize();
                coordPlane = new WorkPlane(splitLines[0][1].Clone(), dir, dotPlane.Normal.Clone().Cross(dir), dotPlane.Normal);
            }
            
            // Loop finding runs in 2D coordinates of that frame. Segments shorter than 1e-3 are
            // then dropped, and the length of the shortest survivor is recorded.
            var lines = splitLines.Select(l => new Line2d(new Vector23D(coordPlane.PointFromWorld(l[0], null)), new Vector23D(coordPlane.PointFromWorld(l[1], null)))).ToListEx();
            var minLen = double.MaxValue;
            for(var i = 0; i < lines.Count; ) {
                var length = lines[i].Length;
                if (length < minLineLen) {
                    lines.RemoveAt(i);
                    continue;
                }
                if (minLen > length) {
                    minLen = length;
                }
                i++;
            }
            if (lines.Count < 3) {
                return new List<Polygon>();
            }
            // The endpoint-matching tolerance stays at about 1e-3. For a shortest segment of 0.5
            // it is min(0.49995, 0.001) = 0.001. For a shortest segment of 0.001 it is 0.0009999,
            // so a segment's own two ends are never matched to each other.
            var errVal = minLen * 0.9999;
            errVal = Math.Min(errVal, minLineLen);

            // A chain grows from both ends. currEnd is extended by segments that start there, and
            // currStart by segments that end there. A side that fails once is not tried again
            // until a new chain starts.
            var trilines = new List<Line2d>();
            var currLine = lines[0];
            var loops = new List<List<Line2d>>();
            trilines.Add(currLine);
            lines.RemoveAt(0);

            var currEnd = currLine.End;
            var currStart = currLine.Start;
            var isEndFailed = false;
            var isStartFailed = false;
            while (lines.Count > 0) {
                var endindex = -1;
                var startindex = -1;
                if (!isEndFailed) {
                    endindex = lines.FindIndex(e => {
                        if (GeoUtil.Vec23DEQ(e.Start, currEnd, errVal)) {
                            return true;
                        }
                        return false;
                    });
                }
                bool isClosed = false;
                if (endindex > -1) {
                    currLine = lines[endindex];
                    currEnd = currLine.End;
                    lines.RemoveAt(endindex);
                    // A collinear segment continuing in the same direction extends the last
                    // segment instead of adding a vertex. An opposite segment replaces a
                    // single-segment chain if it is longer; otherwise the chain end is pulled back
                    // to the last segment's end.
                    if (GeoUtil.IsParallel(currLine.Dir, trilines.Last().Dir, 0.0001)) {
                        var last = trilines.Last();
                        if (GeoUtil.IsSameDirection(currLine.Dir, last.Dir, 0.0001)) {
                            last.End.Copy(currEnd);
                        }
                        else if (last.Length < currLine.Length) {
                            if (trilines.Count == 1) {
                                last.Start.Copy(currLine.Start);
                                last.End.Copy(currEnd);
                                currStart = last.Start;
                                currEnd = currLine.End;
                            }
                        }
                        else {
                            currEnd = last.End;
                        }
                    }
                    else {
                        trilines.Add(currLine);
                    }
                    // The loop is closed when the two chain ends meet within errVal.
                    if (GeoUtil.Vec23DEQ(currEnd, currStart, errVal)) {
                        isClosed = true;
                    }
                }
                else {
                    isEndFailed = true;
                }

                // The start side is searched only while the loop is still open. Its merge rules
                // mirror the end side, applied to the first segment of the chain.
                if (!isStartFailed && !isClosed) {
                    startindex = lines.FindIndex(e => {
                        if (GeoUtil.Vec23DEQ(e.End, currStart, errVal)) {
                            return true;
                        }
                        return false;
                    });
                }
                if (startindex > -1) {
                    currLine = lines[startindex];
                    currStart = currLine.Start;
                    lines.RemoveAt(startindex);
                    if (GeoUtil.IsParallel(currLine.Dir, trilines[0].Dir, 0.0001)) {
                        if (GeoUtil.IsSameDirection(currLine.Dir, trilines[0].Dir, 0.0001)) {
                            trilines[0].Start.Copy(currStart);
                        }
                        else if (trilines[0].Length < currLine.Length) {
                            if (trilines.Count == 1) {
                                currStart = currLine.Start;
                                currEnd = currLine.End;
                                trilines[0].Start.Copy(currLine.Start);
                                trilines[0].End.Copy(currLine.End);
                            }
                        }
                        else {
                            currStart = trilines[0].Start;
                        }
                    }
                    else {
                        trilines.Insert(0, currLine);
                    }
                    if (GeoUtil.Vec23DEQ(currStart, currEnd, errVal)) {
                        isClosed = true;
                    }
                }
                else {
                    isStartFailed = true;
                }

                // A chain is stored when it closes, when both ends are stuck, or when no segments
                // remain. This means a chain can be stored while still open. A new chain then
                // starts from the next unused segment.
                if (isClosed || ((isEndFailed && isStartFailed)) || lines.Count == 0) {
                    loops.Add(trilines);
                    if (lines.Count > 0) {
                        isStartFailed = false;
                        isEndFailed = false;
                        trilines = new List<Line2d>();
                        currLine = lines[0];
                        trilines.Add(currLine);
                        lines.RemoveAt(0);
                        currEnd = currLine.End;
                        currStart = currLine.Start;
                    }
                }
            }
            
            var shapes = loops.Select(l => {
                var s = LoopToShape(l, true);
                s.SetCoordPlane(coordPlane);
                return s;
            }).ToListEx();
            var shapesDict = new Dictionary<ShapeObject, List<ShapeObject>>();
            for(var i = 0; i < shapes.Length; i++) {
                var shape = shapes[i];
                // A loop that lies inside another loop, not yet marked as a hole, becomes a hole
                // of the first such loop found. Loops without a container become outer shapes with
                // their own hole lists.
                var parent = shapes.Find(s => s != shape && !s.ExtProps.ContainsKey("IsHole") && s.ContainShape(shape));
                if (parent != null) {
                    if (!shapesDict.ContainsKey(parent)) {
                        shapesDict[parent] = new List<ShapeObject>();
                    }
                    shapesDict[parent].Add(shape);
                    shape.ExtProps["IsHole"] = true;
                }
                else if (!shapesDict.ContainsKey(shape)) {
                    shapesDict[shape] = new List<ShapeObject>();
                }
            }

            // Triangles come back in the local frame. They are mapped to world coordinates,
            // projected onto prjPlane and given the reversed clip plane.
            var tris = TriLoops(shapesDict);
            for (var i = 0; i < tris.Count; i++)
            {
                var tri = tris[i];

                tri.Points = tri.GetWorldPoints(coordPlane);
                tri.ProjectToPlane(prjPlane);

                tri.Plane = dotPlane;
            }
            return tris;

        }


        /// <summary>
        /// Triangulates each outer shape together with its holes. Every triangle is tagged with its
        /// source shape, its index within that shape and the section-polygon flag.
        /// </summary>
        public static List<Polygon> TriLoops(Dictionary<ShapeObject, List<ShapeObject>> shapeHoles) {
            var polygons = new List<Polygon>();

            foreach (var item in shapeHoles) {
                var shape = item.Key;
                var holeShapes = item.Value;
                var vertices = shape.Points;
                var holes = holeShapes.Select(s => s.Points).ToListEx();
                // Outer points followed by each hole's points in order give the combined indexing
                // that the triangle indices from triangulateShape refer to.
                var points = new ListEx<Vector23D>();
                points.Push(vertices.ToArray());
                holes.ForEach(h => {
                    points.Push(h.ToArray());
                });
                var outPut = new TriangulateOutput();
                var retFaces = ShapeUtils.triangulateShape(vertices.Cast<Vector2>().ToListEx(), holes.Select(h => h.Cast<Vector2>().ToListEx()).ToListEx(), outPut);
                if(retFaces != null) {
                    for(int i = 0; i < retFaces.Length; i++) {
                        var face = retFaces[i];
                        var index1 = face[1];
                        var index2 = face[2];

                        var tv = new ListEx<Vector23D>{ points[face[0]], points[index1], points[index2] };
                        var tri = new Polygon(null, tv);
                        tri.RecordSectionFace(shape);
                        tri.SetFaceIndex(i);
                        tri.SetIsSectionPoly(true);
                        polygons.Add(tri);
                    }
                }
            }


            return polygons;
        }

        /// <summary>
        /// Builds a shape from the start point of each segment. The last end point is added when it
        /// does not meet the first start, which happens for an open chain. The order is reversed if
        /// it is clockwise and mustCCW is set.
        /// </summary>
        static ShapeObject LoopToShape(List<Line2d> loop, bool mustCCW = false) {
            try {
                var points = loop.Select(l => l.Start as Vector23D).ToListEx();
                if(!GeoUtil.Vec2EQ(loop[0].Start, loop.Last().End)) {
                    points.Add(loop.Last().End as Vector23D);
                }

                if (mustCCW && ShapeUtils.isClockWise(points.Cast<Vector2>().ToListEx())) {
                   points.Reverse();
                }
                return new ShapeObject(points, null);
            }
            catch (Exception e) {
                throw e;
            }
        }

        /// <summary>
        /// Keeps faces with area that IsBack does not report as facing away from lookDir under the
        /// given tolerance.
        /// </summary>
        public static List<Polygon> FilterFaces(List<Polygon> faces, Vector3 lookDir) {
            return faces.FindAll(tri => {
                return tri.IsBack(lookDir, 0.0017453292519943296) == false && tri.HaveArea;
            });
        }

        /// <summary>
        /// Computes the part of adjTri that covers tri. When both lie in the same plane, the
        /// normals within 0.001 and the constants compared by MathEx.IsEqual, a copy of adjTri is
        /// returned with state Coplanar, or null if building it throws. Otherwise SplitTriangle
        /// decides both the piece and the state.
        /// </summary>
        public static Polygon ComputeTriAdjTriCover(Polygon tri, Polygon adjTri, out TriCoverState state) {

            if (GeoUtil.Vec3EQ(tri.Plane.Normal, adjTri.Plane.Normal, 0.001)
                && MathEx.IsEqual(tri.Plane.Constant, adjTri.Plane.Constant, 5)) {

                Polygon t = null;
                state = TriCoverState.Coplanar;
                try {
                    t = new Polygon(adjTri.Points);
                }
                catch(Exception e) {
                    console.error(e);
                }
                return t;
            }
            else {
                return tri.SplitTriangle(adjTri, out state);
            }

        }

        /// <summary>
        /// Subtracts all clip shapes from one shape and returns what is left: zero, one or several
        /// shapes. An empty clip list returns the input shape itself.
        /// </summary>
        static ListEx<ShapeObject> ClipFunc(ShapeObject tri, ListEx<ShapeObject> clipShapes) {
            if (clipShapes.Count == 0) {
                return new ListEx<ShapeObject> { tri };
            }
            var sw = new ClipperWrapper();
            var ret = new ListEx<ShapeObject>();
            ret.Add(tri);

            sw.Set(ret);
            sw.SetClips(clipShapes.ToListEx());
            sw.Substract(null);
            ret.Clear();
            ret = sw.GetShapes(0.0001).Select(cs => cs.ToShapeObj()).ToListEx();
            return ret;
        }

        /// <summary>
        /// Computes the filled section of one solid by a plane as cap triangles projected to
        /// prjPlane. A null solid, missing geometry or missing arrays gives an empty list. So does
        /// a plane that misses the mesh bounds.
        /// </summary>
        public static ListEx<Polygon> GetSectionContour(Solid3d solid, Plane sectionPlane, WorkPlane prjPlane) {
            var result = new ListEx<Polygon>();
            if (solid == null || solid.Geometry == null)
                return result;

            var geo = solid.Geometry;
            var verticies = geo.Verteics;
            var indics = geo.Indics;
            if (verticies == null || indics == null) return result;

            var b = new Box3();
            // The first pass only builds the bounding box. This lets a plane that misses the solid
            // return before any triangle is split.
            for (int i = 0; i < indics.Length; i += 3) {
                var v0 = new Vector3(verticies[indics[i] * 3], verticies[indics[i] * 3 + 1], verticies[indics[i] * 3 + 2]);
                var v1 = new Vector3(verticies[indics[i + 1] * 3], verticies[indics[i + 1] * 3 + 1], verticies[indics[i + 1] * 3 + 2]);
                var v2 = new Vector3(verticies[indics[i + 2] * 3], verticies[indics[i + 2] * 3 + 1], verticies[indics[i + 2] * 3 + 2]);
                b.ExpandByPoint(v0);
                b.ExpandByPoint(v1);
                b.ExpandByPoint(v2);
            }
            if (!b.IntersectsPlane(sectionPlane))
                return result;

            var splitLines = new ListEx<ListEx<Vector3>>();
            var opts = new JsObj<object>();
            opts["eps"] = 0.01;

            for (int i = 0; i < indics.Length; i += 3) {
                var v0 = new Vector3(verticies[indics[i] * 3], verticies[indics[i] * 3 + 1], verticies[indics[i] * 3 + 2]);
                var v1 = new Vector3(verticies[indics[i + 1] * 3], verticies[indics[i + 1] * 3 + 1], verticies[indics[i + 1] * 3 + 2]);
                var v2 = new Vector3(verticies[indics[i + 2] * 3], verticies[indics[i + 2] * 3 + 1], verticies[indics[i + 2] * 3 + 2]);

                GeoUtil.PlaneSplitTriangle(sectionPlane, v0, v1, v2, opts, 0.001);
                var type = opts["type"]?.ToString();
                var line = opts["line"] as ListEx<Vector3>;

                // Only triangles the plane actually crosses give segments. Front, back and
                // coincident triangles are skipped, so faces lying in the plane add no edges.
                if (type != "coin" && type != "front" && type != "back" && line != null && line.Length > 0) {
                    splitLines.Push(line);
                }
            }

            if (splitLines.Length > 0) {
                var tris = FindLoops(splitLines, sectionPlane, prjPlane);
                tris.ForEach(tri =>
                {
                    tri.SetClipPlane(sectionPlane);
                    tri.SetIsSectionPoly(true);
                    result.Push(tri);
                });
            }

            return result;
        }
        /// <summary>
        /// Concatenates the sections of every solid in order. A null collection gives an empty
        /// list, and unusable solids contribute nothing.
        /// </summary>
        public static ListEx<Polygon> GetSectionContours(IEnumerable<Solid3d> solids, Plane sectionPlane, WorkPlane prjPlane = null) {
            var result = new ListEx<Polygon>();
            if (solids == null) return result;

            foreach (var solid in solids) {
                var part = GetSectionContour(solid, sectionPlane, prjPlane);
                result.AddRange(part);
            }

            return result;
        }
    }
}
