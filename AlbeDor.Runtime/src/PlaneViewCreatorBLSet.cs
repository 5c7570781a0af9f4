/*
 * Keeps stair flight and landing outlines from hiding floor lines in a plan view, by trimming the
 * edges of coplanar merged polygons where a stair outline covers them. IsPolyNeed runs first:
 * polygons in the "梯段" or "平台" category are held back and their projected edges stored. MergeEnd
 * then cuts each result polygon's edges against the stored edges of stair polygons on the same
 * plane with overlapping 2D boxes. Any polygon that lost part of an edge is rebuilt as open chains
 * by LinesToPolys and GetPolyPointsFromLines. Polygons that were not trimmed pass through
 * unchanged.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class PlaneViewCreatorBLSet : ViewCreatorBLSet
    {
        //平台梯段进一步裁剪
        ConcurrentDictionary<Polygon, List<Line2d>> stairPolyLines;
        public PlaneViewCreatorBLSet(ViewBuildContext viewParam) : base(viewParam)
        {
            this.stairPolyLines = new ConcurrentDictionary<Polygon, List<Line2d>>();
        }

        public override bool IsPolyNeed(Polygon poly, ProjectionContext branch)
        {
            // 平台或者梯段，优先级要低
            var category = poly.GetMesh().GetExtAlbElement().GetCategoryName();
            if (category == "梯段" || category == "平台")
            {
                // The box is computed here because MergeEnd tests this polygon's Box2 against each
                // result polygon's box.
                poly.UpdateBox2();
                //平台面板的线条要放到后面，进行二次裁剪
                var lines = GetPolyLines(poly);
                this.stairPolyLines.TryAdd(poly, lines);
                return false;
            }
            return true;
        }

        public override bool IsPolyJoinMerge(Polygon poly, ProjectionContext branch)
        {
            // Text, both kinds of center line and open polygons never take part in join-merge.
            if (poly.IsText() || poly.IsCenterLine() || poly.IsCenterLine2() || poly.IsClosed() == false)
            {
                return false;
            }
            string category = poly.GetCategory();
            // Polygons with no category, and doors ("门") and windows ("窗"), also stay out of the
            // merge.
            if (category == null || category == "门" || category == "窗")
            {
                return false;
            }
            return base.IsPolyJoinMerge(poly, branch);
        }

        public override bool IsPolyHide(Polygon poly)
        {
            // Text and center lines are never hidden; every other polygon goes to the base rule.
            if (poly.IsText() || poly.IsCenterLine())
            {
                return false;
            }
            return base.IsPolyHide(poly);
        }

        /// <summary>
        /// Trimming is skipped when polys is empty or its first polygon is a section polygon.
        /// </summary>
        public override void MergeEnd(List<Polygon> polys, List<Polygon> resultPolys)
        {
            //楼板线剪裁
            if (polys.Count > 0 && polys[0].IsSectionPoly() == false)
            {

                // One slot per result polygon, so each parallel worker writes only its own index i
                // and the output keeps the input order.
                var floorCulledPolys = resultPolys.Select(r => (List<Polygon>)null).ToList();
                //并行cull
                resultPolys.ParallelInvoke((i, item) =>
                {
                    var poly = item;
                    poly.UpdateBox2();
                    var plane = poly.GetTopFrom().Plane;
                    var box = poly.Box2;
                    var lines = GetPolyLines(poly);
                    var changed = false;

                    foreach (var kv in this.stairPolyLines)
                    {
                        var p2 = kv.Key;
                        var plane2 = p2.GetTopFrom().Plane;
                        // Two polygons count as coplanar when their normals match within 0.0001
                        // and their plane constants within 5.
                        if (GeoUtil.Vec3EQ(plane.Normal, plane2.Normal, 0.0001) &&
                            MathEx.FloatEQ(plane.Constant, plane2.Constant, 5))
                        {
                            //互相被裁剪的面也在一个平面上
                            if (p2.Box2 == null || p2.Box2.IsEmpty())
                            {
                                p2.UpdateBox2();
                            }
                            // The box overlap test skips the edge-by-edge work for stair polygons
                            // that cannot touch this one.
                            if (p2.Box2.IntersectsBox(box))
                            {
                                //有的线被裁剪
                                var lines2 = kv.Value;
                                for (int j = 0; j < lines.Count; j++)
                                {
                                    var line = lines[j];
                                    // Once the current edge is fully covered and removed, produce
                                    // stops the remaining stair edges from testing it again.
                                    var produce = false;
                                    for (int k = 0; k < lines2.Count; k++)
                                    {
                                        if (produce == false)
                                        {
                                            var line2 = lines2[k];
                                            // A null result leaves the edge as it is, an empty
                                            // array means the edge is fully covered, and otherwise
                                            // the array holds the uncovered pieces.
                                            var ls = line.GetDiffLines(line2);
                                            if (ls != null)
                                            {
                                                if (ls.Length == 0)
                                                {
                                                    //全部重合的话，去掉
                                                    produce = true;
                                                    changed = true;
                                                    lines.RemoveAt(j);
                                                    j--;
                                                }
                                                else
                                                {
                                                    // The first piece replaces the edge and is still
                                                    // tested against the remaining stair edges. The
                                                    // other pieces are inserted after it and later
                                                    // tested against every stair edge from the start.
                                                    lines[j] = ls[0];
                                                    line = ls[0];
                                                    lines.InsertRange(j + 1, ls.Skip(1));
                                                    changed = true;
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }

                    if (changed)
                    {
                        // A trimmed outline is no longer a closed loop, so it is marked open and
                        // split into chains of the surviving edges.
                        poly.SetIsClosed(false);
                        var culledPolys = this.LinesToPolys(lines, poly);
                        floorCulledPolys[i] = culledPolys;
                    }
                    else
                    {
                        floorCulledPolys[i] = new List<Polygon>() { poly };
                    }
                }, true);
                // The result list is refilled in place, so the caller's list reference stays
                // valid.
                resultPolys.Clear();
                resultPolys.AddRange(floorCulledPolys.SelectMany(l => l));
            }
        }

        /// <summary>
        /// Builds one edge per projected point, including the closing edge from the last point back
        /// to the first, so n points give n edges.
        /// </summary>
        List<Line2d> GetPolyLines(Polygon poly)
        {

            var lines = new List<Line2d>();
            for (int i = 0; i < poly.PrjPoints.Count; i++)
            {
                var start = poly.PrjPoints[i];
                var end = poly.PrjPoints[(i + 1) % poly.PrjPoints.Count];
                Line2d line = new Line2d(start, end);
                lines.Add(line);
            }
            return lines;
        }


        /// <summary>
        /// Uses up the given list. Each chain starts at the front edge, grows forward while the
        /// next edge starts at the chain's end, then grows backward while the last edge ends at the
        /// chain's start. Example: square edges A(p0→p1), B(p1→p2), C(p2→p3), D(p3→p0) with B
        /// removed leaves [A,C,D]. C does not follow A, but D and then C join in front, giving the
        /// single chain C,D,A.
        /// </summary>
        List<Polygon> LinesToPolys(List<Line2d> lines, Polygon poly)
        {
            var resPolys = new List<List<Line2d>>();
            while (lines.Count > 0)
            {
                //先根据端点拓扑方向，查找相关联的线段。
                var start = lines[0].Start;
                var end = lines[0].End;
                var polyline = new List<Line2d>() { lines[0] };
                lines.RemoveAt(0);
                while (lines.Count > 0)
                {
                    if (GeoUtil.Vec2EQ(lines[0].Start, end))
                    {
                        //lines的第一条进入polyline
                        polyline.Add(lines[0]);
                        end = lines[0].End;
                        lines.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }
                while (lines.Count > 0)
                {
                    if (GeoUtil.Vec2EQ(lines.Last().End, start))
                    {
                        //lines的最后一条进入polyline
                        polyline.Insert(0, lines.Last());
                        start = lines.Last().Start;
                        lines.RemoveAt(lines.Count - 1);
                    }
                    else
                    {
                        break;
                    }
                }
                resPolys.Add(polyline);
            }

            var result = resPolys.Select(ls =>
            {
                var points = GetPolyPointsFromLines(ls);
                // Each chain becomes a new Polygon, which is passed to the source polygon's
                // PolygonClone.
                var p2 = new Polygon(null, points);
                poly.PolygonClone(p2);
                return p2;
            }).ToList();
            return result;
        }

        /// <summary>
        /// Takes the start of every edge plus the end of the last edge, each with 0 as the second
        /// argument, so n edges give n+1 points. The chain C,D,A gives p2,p3,p0,p1.
        /// </summary>
        ListEx<Vector23D> GetPolyPointsFromLines(List<Line2d> lines)
        {
            var points = new ListEx<Vector23D>();
            int lastIdx = lines.Count - 1;
            for (int z = 0; z < lines.Count; z++)
            {
                var line = lines[z];
                var p1 = line.Start;
                points.Push(new Vector23D(p1, 0));
                if (z == lastIdx)
                {
                    points.Push(new Vector23D(line.End, 0));
                }
            }
            return points;
        }
    }
}
