/*
 * Builds a swept solid by carrying a closed outline along a path of lines and arcs and stitching
 * copies of it into a mesh. generate places one outline copy per section using a basis matrix: two
 * per line and one per arc sample. Each path segment's sections and tangents go into a LoftPathExt
 * record. Neighbouring segments are then joined on a miter plane by lineIntersectLine,
 * lineIntersectArc or arcIntersectArc; the arc joins rewrite the record's per-vertex pathPoints
 * with the pad and culculate helpers. Sections are then gathered in path order, stitched by
 * genSection, and capped when the path is open. Ray and Plane objects are shared between helpers
 * and mutated on every call, and generate1 is a separate one-pass builder over the same outline
 * and path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    // 沿着曲线轮廓生成
    public class GmLoft3 : GmFace
    {
        /// <summary>
        /// The sweep path; generate reads its curves in order and uses isClosed to decide whether
        /// the last segment joins the first and whether caps are built.
        /// </summary>
        public GmPath path;
        /// <summary>
        /// Cross-section profile; its X and Y decide the winding test, and each vertex is mapped
        /// into world space by a section's basis matrix.
        /// </summary>
        IGmPath outline;
        
        public GmLoft3(GeometryMaker gm, string id, IGmPath outline, GmPath _path)
        {
            this.gm = gm;
            this.id = id;
            this.outline = outline;
            path = _path;

            // Creating the object is enough to register it in the geometry's face list; nothing
            // else adds it.
            this.gm.geometry.faces.Add(this);
        }

        /// <summary>
        /// Projects each point onto plane along the ray's direction, reusing one ray by moving its
        /// origin to each point in turn. The caller must set ray.Direction first, and the ray is
        /// left at the last point.
        /// </summary>
        public ListEx<Vector3> getIntersects(Ray ray, Plane plane, ListEx<Vector3> points)
        {
            ListEx<Vector3> newsps = new ListEx<Vector3>();
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                ray.Origin.Copy(point);
                Vector3 intp = ray.IntersectPlane(plane);
                if (intp != null)
                {
                    newsps.Add(intp);
                }
                else
                {
                    if (intp == null)
                    {
                        // Retries on a copy whose constant is negated, i.e. the plane n·x = c
                        // instead of n·x = -c, which is the original plane mirrored through the
                        // world origin.
                        Plane plane2 = plane.Clone();
                        plane2.Constant = -plane2.Constant;
                        intp = ray.IntersectPlane(plane2);
                    }

                    // A point that misses both planes is dropped, so the result can be shorter
                    // than points; lineIntersectArc throws on that and genSection skips such a
                    // section pair.
                    if (intp != null)
                    {
                        newsps.Add(intp);
                    }
                }
            }

            return newsps;
        }

        /// <summary>
        /// Single-point form of getIntersects with no mirror retry; it also moves ray.Origin to p,
        /// and returns null when IntersectPlane finds no hit.
        /// </summary>
        public Vector3 getIntersect(Ray ray, Plane plane, Vector3 p)
        {
            ray.Origin.Copy(p);
            Vector3 intp = ray.IntersectPlane(plane);
            if (intp != null)
            {
                return intp;
            }

            return null;
        }

        /// <summary>
        /// Adds the side wall between two consecutive sections as one quad per outline vertex, each
        /// quad built from vertex i and its next vertex. It also adds one longitudinal edge per
        /// vertex, and it returns the same attr it was given.
        /// </summary>
        private GmAttribute genSection(GmAttribute attr, ListEx<Vector3> cpoints, ListEx<Vector3> npoints, bool isRev)
        {
            // Sections with different vertex counts add nothing, so a join that lost a vertex
            // leaves a gap instead of mismatched quads.
            if (cpoints.Count != npoints.Count)
            {
                return attr;
            }

            for (int i = 0; i < cpoints.Length; i++)
            {
                Vector3 cp = cpoints[i];
                // The last vertex wraps to vertex 0, closing the ring: a 4-vertex outline gives 4
                // quads, the last joining vertex 3 to vertex 0.
                Vector3 cnext = i + 1 >= cpoints.Length ? cpoints[0] : cpoints[i + 1];
                Vector3 np = npoints[i];
                Vector3 nnext = i + 1 >= npoints.Length ? npoints[0] : npoints[i + 1];
                // Both index sets split the quad into the same two triangles (0,1,2) and (0,2,3);
                // the isRev set lists them in reverse order, flipping the facing.
                if (isRev)
                {
                    attr.addIndics(new int[] { 2, 1, 0, 3, 2, 0 });
                }
                else
                {
                    attr.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                }

                // Quad corners in ring order: current vertex, same vertex on the next section,
                // next vertex on the next section, next vertex on the current section.
                attr.addPoints(new Vector3[] { cp, np, nnext, cnext });
                attr.addLinePoints(new Vector3[] { cp, np });
            }

            return attr;
        }

        /// <summary>
        /// Pipeline: orient the outline, build sections for each curve, join neighbours on miter
        /// planes, collect sections in path order, stitch them, then cap open ends. Curves other
        /// than GmLine and GmArc3 add no record.
        /// </summary>
        public override GmAttribute generate(GmSetting setting = null)
        {
            ListEx<Vector3> outlines = outline.toPoints();
            ListEx<Vector2> points_2d = new ListEx<Vector2>();
            outlines.ForEach(o =>
            {
                points_2d.Add(new Vector2(o.X, o.Y));
            });
            // The winding test uses only X and Y, so the outline's vertex order is normalised
            // before any section is built; genSection below then always uses the isRev winding.
            if (GmUtility.isRevese(points_2d))
            {
                outlines.Reverse();
            }

            Vector3 axisY = new Vector3(0, 1, 0);

            ListEx<GmCurve> curves = path.curves;
            ListEx<LoftPathExt> pathExts = new ListEx<LoftPathExt>();
            // One matrix is reused; MakeBasis and SetPosition overwrite it before each use, so no
            // state carries over between sections.
            Matrix4 matrix = new Matrix4();
            for (int i = 0; i < curves.Length; i++)
            {
                var curve = curves[i];
                if (curve is GmLine)
                {
                    GmLine line = curve as GmLine;
                    LoftPathExt pathExt = new LoftPathExt();
                    pathExt.type = "Line";

                    Vector3 pathDir = line.direction;
                    // With pathDir (0,0,1), Y×Z gives axisX (1,0,0): outline X goes sideways, Y
                    // stays up and Z runs along the path. A vertical pathDir makes this cross
                    // product zero, so lines are expected to run off the Y axis.
                    Vector3 axisX = axisY.Clone().Cross(pathDir).Normalize();
                    matrix.MakeBasis(axisX, axisY, pathDir);

                    matrix.SetPosition(line.start);
                    ListEx<Vector3> points = getMatrixPoints(outlines, matrix);

                    matrix.SetPosition(line.end);
                    ListEx<Vector3> points2 = getMatrixPoints(outlines, matrix);

                    pathExt.sp = line.start;
                    pathExt.ep = line.end;
                    // A line record holds exactly two sections, [start, end], which the join
                    // helpers read as points[0] and points[1].
                    pathExt.points.Add(points);
                    pathExt.points.Add(points2);
                    // The direction is pushed twice so dirs[i] pairs with points[i] when
                    // pathPoints builds outlineDirs.
                    pathExt.dirs.Push(pathDir, pathDir);
                    pathExts.Add(pathExt);
                }
                else if (curve is GmArc3)
                {
                    GmArc3 arc3 = curve as GmArc3;
                    LoftPathExt pathExt = new LoftPathExt();
                    pathExt.type = "Arc";
                    pathExt.sp = arc3.startPoint;
                    pathExt.ep = arc3.endPoint;
                    pathExt.center = arc3.center;

                    // Arc samples; the tangent code below needs at least two of them.
                    ListEx<Vector3> ps = arc3.toPoints(gm, true);
                    for (int k = 0; k < ps.Count; k++)
                    {
                        Vector3 p = ps[k];
                        Vector3 tanDir = null;
                        // Forward difference for every sample but the last, which uses the
                        // backward difference from its predecessor.
                        if (k == ps.Count - 1)
                        {
                            Vector3 item = ps[ps.Count - 2];
                            tanDir = p.Clone().Sub(item).Normalize();
                        }
                        else
                        {
                            tanDir = ps[k + 1].Clone().Sub(p).Normalize();
                        }

                        // perpDir is the circle's horizontal tangent at p about a vertical axis
                        // through the centre. Example: centre at the origin and p (1,0,0) give rad
                        // (1,0,0) and Y×rad (0,0,-1). If the next sample has larger z, the dot is
                        // negative and perpDir flips to (0,0,1).
                        Vector3 rad = p.Clone().Sub(arc3.center).Normalize();
                        Vector3 perpDir = axisY.Clone().Cross(rad).Normalize();
                        if (tanDir.Dot(perpDir) < 0)
                        {
                            perpDir.Negate();
                        }

                        // The section faces the exact circle tangent rather than the chord, so
                        // successive sections stay normal to the arc.
                        Vector3 axisX = axisY.Clone().Cross(perpDir).Normalize();
                        matrix.MakeBasis(axisX, axisY, perpDir);
                        matrix.SetPosition(p);
                        ListEx<Vector3> points = getMatrixPoints(outlines, matrix);
                        // Stores the same sample list on every pass; arcIntersectArc later reads
                        // path[0] as the arc's first sample.
                        pathExt.path = ps;
                        pathExt.points.Add(points);
                        // One direction per sample, matching points index for index.
                        pathExt.dirs.Add(perpDir);
                    }
                    
                    pathExts.Add(pathExt);
                }
            }

            // 相邻路径段求交
            for (int i = 0; i < pathExts.Count; i++)
            {
                // Joins run in index order, so an arc's start (from the pair before it) is trimmed
                // before its end (from the pair after it).
                LoftPathExt cur = pathExts[i];
                LoftPathExt next = null;
                // On a closed path the last record pairs with the first; on an open path the last
                // record has no partner and is skipped.
                if (path.isClosed)
                {
                    next = pathExts[(i + 1) % pathExts.Length];
                }
                else if (i != pathExts.Length - 1)
                {
                    next = pathExts[i + 1];
                }

                if (next == null)
                {
                    continue;
                }

                if (cur.type == "Line" && next.type == "Line")
                {
                    lineIntersectLine(cur, next);
                }
                else if (cur.type == "Line" && next.type == "Arc")
                {
                    lineIntersectArc(cur, next);
                }
                else if (cur.type == "Arc" && next.type == "Line")
                {
                    // Arc-then-line goes to the same helper as line-then-arc, with cur and next
                    // kept in path order; the helper branches on the two types.
                    lineIntersectArc(cur, next);
                }
                else if (cur.type == "Arc" && next.type == "Arc")
                {
                    arcIntersectArc(cur, next);
                }
            }

            // 收集所有截面
            ListEx<ListEx<Vector3>> sections = new ListEx<ListEx<Vector3>>();
            // Each segment contributes its sections except the last one, because that section is
            // the next segment's first after the join. Only the final record adds its end section.
            for (int i = 0; i < pathExts.Count; i++)
            {
                LoftPathExt pathExt = pathExts[i];
                bool isLast = i == pathExts.Count - 1;
                if (pathExt.type == "Line")
                {
                    // For a line-line join, points[1] is the same list object as the next record's
                    // points[0], so adding only the start avoids a duplicate.
                    sections.Add(pathExt.points[0]);
                    if (isLast)
                    {
                        sections.Add(pathExt.points[1]);
                    }
                }
                else if (pathExt.type == "Arc")
                {
                    // Arc sections come from pathPoints, which the join helpers trimmed and
                    // padded, not from points; the loop turns the per-vertex polylines back into
                    // per-sample sections.
                    List<ListEx<Vector3>> pathpts = pathExt.pathPoints;
                    Dictionary<int, ListEx<Vector3>> map = new Dictionary<int, ListEx<Vector3>>();
                    for (int j = 0; j < pathpts.Count; j++)
                    {
                        ListEx<Vector3> dotpts = pathpts[j];
                        for (int k = 0; k < dotpts.Count; k++)
                        {
                            if (!map.ContainsKey(k))
                            {
                                map.Add(k, new ListEx<Vector3>());
                            }

                            map[k].Add(dotpts[k]);
                        }
                    }

                    // Padding in resetStart/EndArcPoints gave every vertex polyline the same
                    // length, so each regrouped entry holds one point per outline vertex.
                    List<ListEx<Vector3>> arcSections = map.Values.ToList();
                    // Example: 9 regrouped sections add 8, or all 9 when this arc is the last
                    // record.
                    int count = arcSections.Count - 1;
                    if (isLast)
                    {
                        count++;
                    }

                    for (int j = 0; j < count; j++)
                    {
                        sections.Add(arcSections[j]);
                    }
                }
            }

            GmAttribute attr = new GmAttribute();
            // Each adjacent pair of sections becomes one ring of wall quads; n sections give n-1
            // rings.
            for (int i = 0; i < sections.Count - 1; i++)
            {
                ListEx<Vector3> cpoints = sections[i];
                ListEx<Vector3> npoints = sections[i + 1];
                genSection(attr, cpoints, npoints, true);
            }

            // Only open paths get caps; for a closed path the last section meets the first through
            // the joins.
            if (!path.isClosed)
            {
                ListEx<Vector3> startPoints = sections[0];
                // Start and end directions are measured from vertex 0 of the first two and the
                // last two sections.
                Vector3 startDir = sections[1][0].Clone().Sub(startPoints[0]).Normalize();
                ListEx<Vector3> prevPoints = sections[sections.Count - 2];
                ListEx<Vector3> endPoints = sections[sections.Count - 1];
                Vector3 endDir = endPoints[0].Clone().Sub(prevPoints[0]).Normalize();

                // The start section's triangulation is reused for both caps, so the end section
                // must have the same vertex count and order.
                GmAttribute capAttr = new GmPlane(new GmPolygon(startPoints)).generate();
                int i0 = capAttr.index[0];
                int i1 = capAttr.index[1];
                int i2 = capAttr.index[2];
                Vector3 p0 = startPoints[i0];
                Vector3 p1 = startPoints[i1];
                Vector3 p2 = startPoints[i2];

                bool startRev = true;
                // The cap's facing is measured from the plane through its first triangle; if that
                // normal points along the path, the start cap's flag is flipped.
                Plane capPlane = new Plane(null, 0).SetFromCoplanarPoints(p0, p1, p2);
                if (capPlane.Normal.Dot(startDir) > 0)
                {
                    startRev = !startRev;
                }

                bool endRev = true;
                // When the path ends heading roughly the way it started, the end cap takes the
                // opposite flag of the start cap. Both caps share one vertex order but must face
                // away from each other; otherwise endRev stays true.
                if (startDir.Dot(endDir) > 0)
                {
                    endRev = !startRev;
                }

                attr.merge(genPlane(capAttr.index, startPoints, startRev));
                attr.merge(genPlane(capAttr.index, endPoints, endRev));
            }

            return attr;
        }

        /// <summary>
        /// Transforms clones, so the outline points are never moved and can be reused for every
        /// section.
        /// </summary>
        public ListEx<Vector3> getMatrixPoints(ListEx<Vector3> outPoints, Matrix4 matrix)
        {
            ListEx<Vector3> points = new ListEx<Vector3>();
            outPoints.ForEach(o =>
            {
                points.Add(o.Clone().ApplyMatrix4(matrix));
            });
            return points;
        }
        
        
        /// <summary>
        /// Miters a line-line corner: both segments' touching sections are replaced by one shared
        /// section on the plane that bisects the corner.
        /// </summary>
        public void lineIntersectLine(LoftPathExt cur, LoftPathExt next)
        {
            Vector3 curdir = cur.dirs[0];
            Vector3 nextdir = next.dirs[0];
            // For unit horizontal directions, next - cur is perpendicular to cur + next. A quarter
            // turn about Y lays it along ±(cur + next), the miter normal. Example: cur (0,0,1) and
            // next (1,0,0) give (1,0,-1)/√2, which turns to ±(1,0,1)/√2.
            Vector3 intpt = curdir.Clone().Negate().Add(nextdir).Normalize();
            intpt.RotateRoundAxis(new Vector3(), new Vector3(0, 1, 0), Math.PI / 2);

            double cl = cur.sp.DistanceTo(cur.ep);
            double nl = next.sp.DistanceTo(next.ep);
            Plane intPlane = new Plane(null, 0);
            double dist = cur.ep.Dot(intpt);
            // Set(n, -d) with d = cur.ep·n gives the plane n·x = d, which passes through the
            // corner point.
            intPlane.Set(intpt, -dist);
            Ray ray = new Ray(null, null);

            ListEx<Vector3> bigPoints = null;
            // Each ray runs along its own segment from a section on that segment. Any section of
            // the same segment therefore gives the same hits, so the order in which closed-path
            // joins update points does not change the result.
            if (cl >= nl)
            {
                ray.Direction.Copy(curdir);
                bigPoints = cur.points[0];
            }
            else
            {
                ray.Direction.Copy(nextdir.Clone().Negate());
                bigPoints = next.points[1];
            }

            ListEx<Vector3> newsps = getIntersects(ray, intPlane, bigPoints);
            // Both records get the same list object, so later edits to one section show in the
            // other.
            cur.points[1] = newsps;
            next.points[0] = newsps;
        }

        /// <summary>
        /// Pads every polyline at its front by repeating its first point until all reach the
        /// longest length. Example: lengths 5, 7 and 6 give max 7, and the first polyline gets two
        /// copies of its first point. The padding makes degenerate quads at the start; the lists
        /// are changed in place and the same container is returned.
        /// </summary>
        public List<ListEx<Vector3>> resetStartArcPoints(List<ListEx<Vector3>> _points)
        {
            int max = 0;
            for (int i = 0; i < _points.Count; i++)
            {
                var points = _points[i];
                max = Math.Max(max, points.Count);
            }

            for (int i = 0; i < _points.Count; i++)
            {
                var points = _points[i];
                var len = max - points.Count;
                for (int j = 0; j < len; j++)
                {
                    points.Insert(0, points[0]);
                }
            }

            return _points;
        }

        /// <summary>
        /// Mirror of resetStartArcPoints: padding repeats each polyline's last point at its end, so
        /// the degenerate quads sit at the arc's end.
        /// </summary>
        public List<ListEx<Vector3>> resetEndArcPoints(List<ListEx<Vector3>> _points)
        {
            int max = 0;
            for (int i = 0; i < _points.Count; i++)
            {
                var points = _points[i];
                max = Math.Max(max, points.Count);
            }

            for (int i = 0; i < _points.Count; i++)
            {
                var points = _points[i];
                var len = max - points.Count;
                for (int j = 0; j < len; j++)
                {
                    points.Add(points[points.Count - 1]);
                }
            }

            return _points;
        }

        /// <summary>
        /// Joins a line and an arc on a miter plane built from the line direction and the arc
        /// tangent at the join. The line's section at the join is projected onto that plane, and
        /// each outline vertex's polyline along the arc is trimmed or extended to meet it. It
        /// throws when any vertex fails to project.
        /// </summary>
        public void lineIntersectArc(LoftPathExt cur, LoftPathExt next)
        {
            Plane intPlane = new Plane(null, 0);
            Ray ray = new Ray(null, null);
            Vector3 axisY = new Vector3(0, 1, 0);


            
            if (cur.type == "Line" && next.type == "Arc")
            {
                Vector3 curdir = cur.dirs[0];
                // Same miter normal as lineIntersectLine, using the arc's first tangent as the
                // outgoing direction.
                Vector3 intpt = next.dirs[0].Clone().Add(curdir.Clone().Negate()).Normalize();
                intpt.RotateRoundAxis(new Vector3(), new Vector3(0, 1, 0), Math.PI / 2);
                double dist = cur.ep.Dot(intpt);
                intPlane.Set(intpt, -dist);
                ray.Direction.Copy(curdir);
                // Projects the line's start section along the line so its end section lies on the
                // miter plane.
                ListEx<Vector3> newsPoints = getIntersects(ray, intPlane, cur.points[0]);
                if (newsPoints == null)
                {
                    throw new Exception("无法生成交线");
                }
                else
                {
                    // A dropped vertex would leave the arc and line sections unmatched, so the
                    // join is rejected with an exception.
                    if (newsPoints.Count != cur.points[0].Count)
                    {
                        throw new Exception("无法生成交线");
                    }
                    else
                    {
                        cur.points[1] = newsPoints;
                    }
                }

                // The first read of pathPoints turns points into one polyline per outline vertex
                // and caches it; the code below replaces that cache.
                List<ListEx<Vector3>> pathpts = next.pathPoints;
                Dictionary<int, ListEx<Vector3>> map = new Dictionary<int, ListEx<Vector3>>();
                for (int i = 0; i < pathpts.Count; i++)
                {
                    ListEx<Vector3> dotpts = pathpts[i];
                    map.Add(i, new ListEx<Vector3>());
                    Vector3 sp = dotpts[0];
                    // Casts backward from the vertex's first arc sample; a hit means the plane
                    // lies behind the arc start and the polyline must be extended back to it.
                    var dir = next.dirs[0].Clone().Negate();
                    ray.Direction.Copy(dir);
                    // 平行情况
                    bool isparll = Math.Abs(dir.Dot(intPlane.Normal)) < 0.001;
                    Vector3 newsp = isparll?null:getIntersect(ray, intPlane, sp);
                    if (newsp == null)
                    {
                        // Otherwise it looks for the first segment j whose ray from dotpts[j+1]
                        // back toward dotpts[j] reaches the plane, and drops the samples before
                        // that segment.
                        for (int j = 0; j < dotpts.Count -1; j++)
                        {
                            Vector3 p1 = dotpts[j];
                            Vector3 p3 = dotpts[j +1];
                            var d = p1.Clone().Sub(p3).Normalize();
                            ray.Direction.Copy(d);

                            Vector3 intp3 = getIntersect(ray, intPlane, p3);
                            if (intp3 != null)
                            {
                                // A hit matching p1 within tolerance 1 keeps p1 as the start, with
                                // no inserted point.
                                if (GeoUtil.Vec3EQ(intp3, p1, 1))
                                {
                                    for (int k = j; k < dotpts.Count; k++)
                                    {
                                        var vp = dotpts[k];
                                        map[i].Add(vp);
                                    }

                                    break;
                                }

                                // A hit matching p3 drops p1 as well and starts at p3.
                                if (GeoUtil.Vec3EQ(intp3, p3, 1))
                                {
                                    for (int k = j + 1; k < dotpts.Count; k++)
                                    {
                                        var vp = dotpts[k];
                                        map[i].Add(vp);
                                    }

                                    break;
                                }

                                // Otherwise the polyline starts at the line's projected vertex, so
                                // the arc's first section coincides with the line's end section at
                                // this vertex.
                                map[i].Add(newsPoints[i].Clone());
                                
                                for (int k = j + 1; k < dotpts.Count; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                break;
                            }

                        }
                    }
                    else
                    {
                        // Prepends the line's hit rather than newsp, so the arc's first section
                        // for this vertex is exactly the line's end point.
                        dotpts.Insert(0, newsPoints[i]);
                        map[i] = dotpts;
                    }
                }

                pathpts = map.Values.ToList();
                // Trimmed polylines are shorter, so padding at the start brings every vertex back
                // to the same sample count before the cache is replaced.
                pathpts = resetStartArcPoints(pathpts);
                next.resetPathPoints(pathpts);

            }
            else if (cur.type == "Arc" && next.type == "Line")
            {
                // Arc-then-line: the arc's last tangent meets the line's direction.
                Vector3 curdir = cur.dirs[cur.dirs.Count - 1];
                Vector3 nextdir = next.dirs[0];
                // Measures the length of the tangent difference. A result under 0.001 means
                // the tangents are nearly equal, and then the plane normal comes from
                // nextdir alone instead of a nearly zero difference.
                double compare = Math.Abs(nextdir.Clone().Add(curdir.Clone().Negate()).Length());
                Vector3 intpt = null;
                if (compare < 0.001)
                {
                    // When the two tangents nearly match, the normal is nextdir turned by a
                    // quarter turn here and again at the shared rotation below. Two quarter turns
                    // about Y reverse a horizontal vector, so the plane is square to the line.
                    // Example: nextdir (1,0,0) ends as (-1,0,0).
                    intpt = nextdir.Clone().RotateRoundAxis(new Vector3(), axisY, Math.PI / 2);
                }
                else
                {
                    intpt = nextdir.Clone().Add(curdir.Clone().Negate()).Normalize();
                }

                intpt.RotateRoundAxis(new Vector3(), new Vector3(0, 1, 0), Math.PI / 2);
                // The plane passes through the line's start point.
                double dist = next.sp.Dot(intpt);
                intPlane.Set(intpt, -dist);
                ray.Direction.Copy(nextdir.Clone().Negate());
                // Projects the line's far section backward along the line, so the new start
                // section lies on the plane.
                ListEx<Vector3> newsPoints = getIntersects(ray, intPlane, next.points[1]);
                if (newsPoints == null)
                {
                    throw new Exception("无法生成交线");
                }
                else
                {
                    // The count is checked against the line's current start section, which has one
                    // point per outline vertex.
                    if (newsPoints.Count != next.points[0].Count)
                    {
                        throw new Exception("无法生成交线");
                    }
                    else
                    {
                        next.points[0] = newsPoints;
                    }
                }

                List<ListEx<Vector3>> pathpts = cur.pathPoints;
                Dictionary<int, ListEx<Vector3>> map = new Dictionary<int, ListEx<Vector3>>();                
                for (int i = 0; i < pathpts.Count; i++)
                {
                    ListEx<Vector3> dotpts = pathpts[i];
                    map.Add(i, new ListEx<Vector3>());
                    // Starts from the vertex's last arc sample and casts forward along the arc's
                    // end tangent.
                    Vector3 sp = dotpts[dotpts.Count - 1];
                    var dir = curdir.Clone();
                    ray.Direction.Copy(dir);
                    // 平行情况
                    bool isparll = Math.Abs(dir.Dot(intPlane.Normal)) < 0.001;
                    Vector3 newsp = isparll ? null : getIntersect(ray, intPlane, sp);
                    if (newsp == null)
                    {
                        // Otherwise it walks backward from the end: ray from dotpts[j-1] toward
                        // dotpts[j] until one reaches the plane, and drops the samples past that
                        // segment.
                        for (int j = dotpts.Count - 1; j > 0; j--)
                        {
                            Vector3 p1 = dotpts[j];
                            Vector3 p3 = dotpts[j -1];
                            var d = p1.Clone().Sub(p3).Normalize();
                            ray.Direction.Copy(d);

                            Vector3 intp3 = getIntersect(ray, intPlane, p3);
                            if (intp3 != null)
                            {
                                // A hit matching p1 within tolerance 1 keeps the polyline through
                                // p1.
                                if (GeoUtil.Vec3EQ(intp3, p1, 1))
                                {
                                    for (int k = 0; k <= j; k++)
                                    {
                                        var vp = dotpts[k];
                                        map[i].Add(vp);
                                    }

                                    break;
                                }

                                // A hit matching p3 ends the polyline at p3.
                                if (GeoUtil.Vec3EQ(intp3, p3, 1))
                                {
                                    for (int k = 0; k < j; k++)
                                    {
                                        var vp = dotpts[k];
                                        map[i].Add(vp);
                                    }

                                    break;
                                }

                                // Otherwise the polyline keeps the samples up to p3 and ends at
                                // the plane hit itself.
                                for (int k = 0; k < j; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }
                                map[i].Add(intp3);

                                break;
                            }

                        }
                    }
                    else
                    {
                        // The end sample can be pushed onto the plane along the arc's end
                        // tangent, which means the arc is extended: the hit is put after it.
                        dotpts.Add(newsp);
                        map[i] = dotpts;
                    }
                }

                pathpts = map.Values.ToList();
                // Padding at the end gives all vertex polylines the same length before they
                // replace the arc's cache.
                pathpts = resetEndArcPoints(pathpts);
                cur.resetPathPoints(pathpts);
            }
        }

        /// <summary>
        /// Start-side trim for the second arc of an arc-arc join. For each outline vertex it casts
        /// from the first sample along tandir; on a hit it prepends intps[i], the end point the
        /// first arc reached for that vertex, unless the hit matches the start sample. Otherwise it
        /// walks forward to the first segment that reaches back to the plane and trims there. It
        /// mutates the input polylines on the hit path and returns the rebuilt list.
        /// </summary>
        public List<ListEx<Vector3>> culculateRightArc(List<ListEx<Vector3>> pathPoints, Vector3 tandir,
            Ray ray, Plane plane, ListEx<Vector3> intps)
        {
            Dictionary<int, ListEx<Vector3>> map = new Dictionary<int, ListEx<Vector3>>();
            for (int i = 0; i < pathPoints.Count; i++)
            {
                ListEx<Vector3> dotpts = pathPoints[i];
                map.Add(i, new ListEx<Vector3>());
                Vector3 sp = dotpts[0];
                ray.Direction.Copy(tandir);
                // 平行情况
                bool isparll = Math.Abs(tandir.Dot(plane.Normal)) < 0.001;
                Vector3 newsp = isparll ? null : getIntersect(ray, plane, sp);
                if (newsp == null)
                {
                    for (int j = 0; j < dotpts.Count -1; j++)
                    {
                        Vector3 p1 = dotpts[j];
                        Vector3 p3 = dotpts[j+1];
                        var d = p1.Clone().Sub(p3).Normalize();
                        ray.Direction.Copy(d);

                        Vector3 intp3 = getIntersect(ray, plane, p3);
                        if (intp3 != null)
                        {
                            if (GeoUtil.Vec3EQ(intp3, p1, 1))
                            {
                                for (int k = j; k < dotpts.Count; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                break;
                            }
                            else if (GeoUtil.Vec3EQ(intp3, p3, 1))
                            {
                                for (int k = j + 1; k < dotpts.Count; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                break;
                            }
                            else
                            {
                                map[i].Add(intps[i].Clone());

                                for (int k = j + 1; k < dotpts.Count; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The join point is added only when the hit differs from the sample by more
                    // than the tolerance, so a sample already on the plane is not doubled.
                    if (!GeoUtil.Vec3EQ(newsp, sp, 1))
                    {
                        dotpts.Insert(0, intps[i]);
                    }

                    map[i] = dotpts;
                }
            }

            return map.Values.ToList();
        }

        /// <summary>
        /// End-side trim for the first arc of an arc-arc join, like the arc-then-line branch of
        /// lineIntersectArc. On a hit it appends newsp unless that matches the last sample, and
        /// otherwise trims back to the segment reaching the plane. The out list intps gets each
        /// resulting polyline's last point, which culculateRightArc uses as the shared join
        /// vertices.
        /// </summary>
        public List<ListEx<Vector3>> culculateLeftArc(LoftPathExt cur, List<ListEx<Vector3>> pathPoints, Vector3 tandir,
            Ray ray, Plane plane, out ListEx<Vector3> intps)
        {
            Dictionary<int, ListEx<Vector3>> map = new Dictionary<int, ListEx<Vector3>>();
            for (int i = 0; i < pathPoints.Count; i++)
            {
                ListEx<Vector3> dotpts = pathPoints[i];
                map.Add(i, new ListEx<Vector3>());
                Vector3 sp = dotpts[dotpts.Count - 1];
                ray.Direction.Copy(tandir);
                // 平行情况
                bool isparll = Math.Abs(tandir.Dot(plane.Normal)) < 0.001;
                Vector3 newsp = isparll ? null : getIntersect(ray, plane, sp);
                if (newsp == null)
                {
                    for (int j = dotpts.Count - 1; j > 0; j--)
                    {
                        Vector3 p1 = dotpts[j];
                        Vector3 p3 = dotpts[j - 1];
                        var d = p1.Clone().Sub(p3).Normalize();
                        ray.Direction.Copy(d);

                        Vector3 intp3 = getIntersect(ray, plane, p3);
                        if (intp3 != null)
                        {
                            if (GeoUtil.Vec3EQ(intp3, p1, 1))
                            {
                                for (int k = 0; k <= j; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                break;
                            }
                            else if (GeoUtil.Vec3EQ(intp3, p3, 1))
                            {
                                for (int k = 0; k < j; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                break;
                            }
                            else
                            {
                                for (int k = 0; k < j; k++)
                                {
                                    var vp = dotpts[k];
                                    map[i].Add(vp);
                                }

                                map[i].Add(intp3);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    if (!GeoUtil.Vec3EQ(newsp, sp, 1))
                    {
                        dotpts.Add(newsp);
                    }

                    map[i] = dotpts;
                }
            }
            
            // Collected after trimming, so each entry is where that vertex actually ends, whether
            // a plane hit or a kept sample.
            intps = new ListEx<Vector3>();
            var items = map.Values.ToList();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var intp = item[item.Count - 1];
                intps.Add(intp);
            }
            
            return items;
        }

        /// <summary>
        /// 两条圆弧相交
        /// </summary>
        public void arcIntersectArc(LoftPathExt cur, LoftPathExt next)
        {
            // Joins two arcs on a miter plane built from the first arc's end tangent and the
            // second arc's start tangent, using the same near-parallel rule as the arc-then-line
            // case.
            Plane intPlane = new Plane(null, 0);
            Ray ray = new Ray(null, null);
            Vector3 axisY = new Vector3(0, 1, 0);
            
            Vector3 curdir =  cur.dirs[cur.dirs.Count - 1];
            Vector3 nextdir = next.dirs[0];
            double compare = Math.Abs(nextdir.Clone().Add(curdir.Clone().Negate()).Length());
            Vector3 intpt = null;
            // 平行情况
            if (compare < 0.001)
            {
                intpt = nextdir.Clone().RotateRoundAxis(new Vector3(), axisY, Math.PI / 2);
            }
            else
            {
                intpt = nextdir.Clone().Add(curdir.Clone().Negate()).Normalize();
            }

            intpt.RotateRoundAxis(new Vector3(), new Vector3(0, 1, 0), Math.PI / 2);
            // The plane passes through the second arc's first sample, taken from the path list
            // stored in generate.
            double dist = next.path[0].Dot(intpt);
            intPlane.Set(intpt, -dist);
            // culculateLeftArc overwrites this direction with curdir; culculateRightArc sets it
            // again from the tandir it is given.
            ray.Direction.Copy(nextdir.Clone().Negate());
            
            // 当前线路
            List<ListEx<Vector3>> curPathPoints = cur.pathPoints;
            ListEx<Vector3> inters = new ListEx<Vector3>();
            // Must run before culculateRightArc, which needs the end points returned in inters.
            List<ListEx<Vector3>> map = culculateLeftArc(cur, curPathPoints, curdir, ray, intPlane, out inters);
            map = resetEndArcPoints(map);
            cur.resetPathPoints(map);
            
            // 下一条线路
            List<ListEx<Vector3>> nextPathPoints = next.pathPoints;
            List<ListEx<Vector3>> map2 = culculateRightArc(nextPathPoints, nextdir.Clone().Negate(), ray, intPlane, inters);
            map2 = resetStartArcPoints(map2);
            next.resetPathPoints(map2);
        }


        /// <summary>
        /// One-pass variant of generate: it builds the list of sections directly while walking the
        /// curves. It adds one section per miter and winds the walls by testing the first section.
        /// For more than one curve, only pairs whose first curve is a line add joined sections.
        /// </summary>
        public GmAttribute generate1(GmSetting setting = null)
        {
            var outlines = outline.toPoints();
            ListEx<Vector2> points_2d = new ListEx<Vector2>();
            outlines.ForEach(o =>
            {
                points_2d.Add(new Vector2(o.X, o.Y));
            });
            if (GmUtility.isRevese(points_2d))
            {
                outlines.Reverse();
            }

            ListEx<Vector3> points = new ListEx<Vector3>();
            ListEx<ListEx<Vector3>> intps = new ListEx<ListEx<Vector3>>();
            ListEx<Vector3> prePoints = new ListEx<Vector3>();
            
            Plane plane = new Plane(null, 0);
            Ray ray = new Ray(null, null);
            
            
            ListEx<GmCurve> curves = path.curves;
            Vector3 axisY = new Vector3(0, 1, 0);
            // A single curve needs no joins: a line gives a start and an end section, and an arc
            // gives one section per sample.
            if (curves.Length == 1)
            {
                var curve = curves[0];
                if (curve is GmLine)
                {
                    GmLine line = curve as GmLine;
                    Vector3 pathDir = line.direction;
                    Vector3 axisX = axisY.Clone().Cross(pathDir).Normalize();
                    Matrix4 matrix = new Matrix4();
                    matrix.MakeBasis(axisX, axisY, pathDir);

                    matrix.SetPosition(line.start);
                    outlines.ForEach(o =>
                    {
                        points.Add(o.Clone().ApplyMatrix4(matrix));
                    });


                    // The end plane is square to the line through line.end, so the ray projection
                    // shifts the start section the full line length.
                    double dist = line.end.Dot(pathDir);
                    plane.Set(pathDir, -dist);
                    ray.Direction.Copy(pathDir);
                    var intp2 = getIntersects(ray, plane, points);
                    intps.Add(intp2);
                }
                else if (curve is GmArc3)
                {
                    GmArc3 arc3 = curve as GmArc3;
                    var center = arc3.center;
                    var ps = arc3.toPoints(gm, true);
                    Matrix4 matrix = new Matrix4();
                    // The same tangent-aligned framing as generate; each sample's transformed
                    // outline is added to intps as its own section.
                    for (int j = 0; j < ps.Count; j++)
                    {
                        Vector3 p = ps[j];
                        Vector3 tanDir = null;
                        if (j == ps.Count - 1)
                        {
                            Vector3 item = ps[ps.Count - 2];
                            tanDir = p.Clone().Sub(item).Normalize();
                        }
                        else
                        {
                            tanDir = ps[j + 1].Clone().Sub(p).Normalize();
                        }

                        Vector3 rad = p.Clone().Sub(arc3.center).Normalize();
                        Vector3 perpDir = axisY.Clone().Cross(rad).Normalize();
                        if (tanDir.Dot(perpDir) < 0)
                        {
                            perpDir.Negate();
                        }

                        Vector3 axisX = axisY.Clone().Cross(perpDir).Normalize();
                        matrix.MakeBasis(axisX, axisY, perpDir);
                        matrix.SetPosition(p);
                        outlines.ForEach(o =>
                        {
                            prePoints.Add(o.Clone().ApplyMatrix4(matrix));
                        });

                        if (j == 0)
                        {
                            // The first sample's section becomes points, the open-path start used
                            // for caps below.
                            points = prePoints.Clone();
                        }

                        intps.Add(prePoints.Clone());
                        prePoints.Clear();
                    }
                    
                }
            }
            else
            {
                // Walks each curve with its successor, with the last pairing with the first on a
                // closed path, and carries the latest section in prePoints between passes.
                for (int i = 0; i < curves.Length; i++)
                {
                    var curve = curves[i];
                    GmCurve next = null;
                    if (path.isClosed)
                    {
                        next = curves[(i + 1) % curves.Length];
                    }
                    else if (i != curves.Length - 1)
                    {
                        next = curves[i + 1];
                    }

                    // The last curve of an open path has no successor, so its final section comes
                    // from projecting prePoints onto the plane square to the line at line.end; the
                    // pair branches below then do nothing.
                    if (next == null && curve is GmLine)
                    {
                        var line = curve as GmLine;
                        Vector3 endDir = line.end.Clone().Sub(line.start).Normalize();
                        double endDist = line.end.Dot(endDir);
                        plane.Set(endDir, -endDist);
                        ray.Direction.Copy(endDir);
                        var endPoints = getIntersects(ray, plane, prePoints);
                        intps.Add(endPoints);
                    }

                    if (curve is GmLine && next is GmLine)
                    {
                        var line1 = curve as GmLine;
                        var line2 = next as GmLine;
                        Vector3 dir1 = line1.direction;
                        Vector3 dir2 = line2.direction;
                        // The first start section is built only once, when no earlier pass has
                        // filled prePoints.
                        if (prePoints.Count == 0)
                        {
                            Vector3 axisX = axisY.Clone().Cross(dir1).Normalize();
                            Matrix4 matrix = new Matrix4();
                            matrix.MakeBasis(axisX, axisY, dir1);
                            matrix.SetPosition(line1.start);
                            outlines.ForEach(o =>
                            {
                                points.Add(o.Clone().ApplyMatrix4(matrix));
                            });
                            prePoints = points.Clone();
                        }

                        // dir1 - dir2 turned a quarter turn about Y gives the miter normal, as in
                        // lineIntersectLine.
                        Vector3 intpt = dir2.Clone().Negate().Add(dir1).Normalize();
                        intpt.RotateRoundAxis(new Vector3(), new Vector3(0, 1, 0), Math.PI / 2);
                        
                        double dist = line1.end.Dot(intpt);
                        plane.Set(intpt, -dist);
                        ray.Direction.Copy(dir1);

                        var newsPoints = getIntersects(ray, plane, prePoints);
                        if (newsPoints.Count != outlines.Count)
                        {
                            prePoints.Clear();
                        }
                        
                        prePoints = newsPoints.Clone();

                        intps.Add(newsPoints);
                    }
                    else if (curve is GmLine && next is GmArc3)
                    {
                        var line1 = curve as GmLine;
                        var arc2 = next as GmArc3;
                        Vector3 dir1 = line1.direction;
                        // The arc's starting tangent direction is taken from the circle tangent at
                        // its first sample, flipped to point toward the second sample.
                        ListEx<Vector3> bps = arc2.toPoints(gm, true);
                        Vector3 bpsp1 = bps[0];
                        Vector3 bpsp2 = bps[1].Clone().Sub(bpsp1).Normalize();
                        Vector3 bpsRad = bpsp1.Clone().Sub(arc2.center).Normalize();
                        Vector3 bpsPerp = axisY.Clone().Cross(bpsRad).Normalize();
                        if (bpsp2.Dot(bpsPerp) < 0)
                        {
                            bpsPerp.Negate();
                        }
                        
                        if (prePoints.Count == 0)
                        {
                            Vector3 axisX = axisY.Clone().Cross(dir1).Normalize();
                            Matrix4 matrix = new Matrix4();
                            matrix.MakeBasis(axisX, axisY, dir1);
                            matrix.SetPosition(line1.start);
                            outlines.ForEach(o =>
                            {
                                points.Add(o.Clone().ApplyMatrix4(matrix));
                            });
                            prePoints = points.Clone();
                        }

                        // Miter normal between the line direction and that arc tangent, through
                        // the line's end point.
                        Vector3 bpsp3 = bpsPerp.Clone().Add(dir1.Clone().Negate()).Normalize();
                        bpsp3.RotateRoundAxis(new Vector3(), new Vector3(0, 1, 0), Math.PI / 2);
                        double dist = line1.end.Dot(bpsp3);
                        plane.Set(bpsp3, -dist);
                        ray.Direction.Copy(dir1);
                        var newsPoints = getIntersects(ray, plane, prePoints);
                        if (newsPoints.Count != outlines.Count)
                        {
                            prePoints.Clear();
                        }
                        
                        prePoints = newsPoints.Clone();

                        intps.Add(newsPoints);
                    }
                }
            }

            GmAttribute attr = new GmAttribute();
            // Open path: the start section goes first, and both caps reuse the start section's
            // triangulation; the start is drawn with flag true and the last section with false.
            if (!path.isClosed)
            {
                intps.Insert(0, points);
                GmAttribute attr1 = new GmPlane(new GmPolygon(points)).generate();
                attr.merge(genPlane(attr1.index, points, true));
                attr.merge(genPlane(attr1.index, intps[intps.Count - 1], false));
            }
            else
            {
                // Closed path: repeating the first section after the last makes the final ring of
                // quads close the loop.
                intps.Add(intps[0]);
            }

            // Wall winding follows the XY orientation of the first section.
            bool isrev = GmUtility.isRevese(GmUtility.point3dTo2d(intps[0]));
            for (int i = 0; i < intps.Count -1 ; i++)
            {
                ListEx<Vector3> cpoints = intps[i];
                ListEx<Vector3> npoints = intps[i + 1];
                genSection(attr, cpoints, npoints, isrev);
            }

            return attr;
        }

        /// <summary>
        /// Per-segment record that generate fills and the join helpers rewrite; lines use sp, ep,
        /// two sections and two dirs, while arcs also use center, path and one section per sample.
        /// </summary>
        public class LoftPathExt
        {
            /// <summary>
            /// Either "Line" or "Arc"; generate and the join helpers compare these exact strings.
            /// </summary>
            public string type;
            public Vector3 sp;
            public Vector3 ep;
            public Vector3 center;
            /// <summary>
            /// Sections in path order, each holding one point per outline vertex.
            /// </summary>
            public ListEx<ListEx<Vector3>> points;
            /// <summary>
            /// Tangent for each section, index-aligned with points.
            /// </summary>
            public ListEx<Vector3> dirs;

            /// <summary>
            /// Arc sample points; left empty for lines.
            /// </summary>
            public ListEx<Vector3> path;
            /// <summary>
            /// Filled only while pathPoints is first built, keyed by outline vertex index.
            /// </summary>
            public Dictionary<int, ListEx<Vector3>> outlineDirs;
            
            private List<ListEx<Vector3>> _pathPoints;
            /// <summary>
            /// Lazily turns points (per section) into per-vertex polylines along the segment and
            /// caches them. Once read, later changes to points are not reflected; the arc join
            /// helpers change geometry only through resetPathPoints.
            /// </summary>
            public List<ListEx<Vector3>> pathPoints
            {
                get
                {
                    if (_pathPoints == null)
                    {
                        Dictionary<int, ListEx<Vector3>> map = new Dictionary<int, ListEx<Vector3>>();
                        for (int i = 0; i < points.Count; i++)
                        {
                            ListEx<Vector3> pts = points[i];
                            for (int j = 0; j < pts.Count; j++)
                            {
                                if (!map.ContainsKey(j))
                                {
                                    map.Add(j, new ListEx<Vector3>());
                                    outlineDirs.Add(j, new ListEx<Vector3>());
                                }

                                map[j].Add(pts[j]);
                                // outlineDirs is keyed by the vertex index j and collects the
                                // tangent of each sample i along that vertex's polyline.
                                outlineDirs[j].Add(dirs[i]);
                            }
                        }

                        _pathPoints = map.Values.ToList();
                    }

                    return _pathPoints;
                }
            }

            /// <summary>
            /// Replaces the cached polylines, which generate reads back as the arc's sections;
            /// outlineDirs is left as first built.
            /// </summary>
            public void resetPathPoints(List<ListEx<Vector3>> _points)
            {
                _pathPoints = _points;
            }

            /// <summary>
            /// Starts with empty collections, so a record can be filled by Add and Push without
            /// null checks.
            /// </summary>
            public LoftPathExt()
            {
                points = new ListEx<ListEx<Vector3>>();
                dirs = new ListEx<Vector3>();
                outlineDirs = new Dictionary<int, ListEx<Vector3>>();
                path = new ListEx<Vector3>();
            }
            
        }
    }
}
