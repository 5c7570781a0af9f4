/*
 * Builds the faces of a solid after one planar face, the work surface, is pushed or pulled by a
 * signed distance along its normal. CreateTopoModel works on a copy of the Surfaces list. It finds
 * the faces that share edges with the work surface, then either stretches their loops or adds side
 * faces swept from the work edges. Finally it moves the work surface by normal times length or,
 * when the moved face lands flat inside a parallel face, merges it into that face and drops it.
 * Faces from PPFaces are then spliced in, the list is written back to Surfaces and cached in
 * topoFaceModel, and CreateMesh turns the outer loops of Surfaces into line-pair edge geometry.
 * The face and curve objects are edited in place, and a second build returns the cached model
 * until topoFaceModel is set back to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Numerics;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 拉伸（推拉）体,单点拉伸
    /// </summary>
    public class PushPull3d : Solid3d
    {
        /// <summary>
        /// 当前体的PushPull面
        /// </summary>
        public PushPullSurface3d[] PPFaces;
        /// <summary>
        /// Cached result of CreateTopoModel. While it is non-null, CreateTopoModel returns it
        /// without rebuilding, and SetSize does not clear it.
        /// </summary>
        public TopoFaceModel topoFaceModel;

        private PushPullAction pushPullAction;
        /// <summary>
        /// The planar face being moved. CreateTopoModel locates it in the working list with IndexOf
        /// and Remove, and AdjustWorkSurfaceProfile replaces its loops with shifted copies.
        /// </summary>
        private PlanarSurface3d workSurface;
        /// <summary>
        /// Signed distance along the work surface normal. Every shifted point is point + normal *
        /// length, so a negative value moves the face against its normal. A value within 1e-8 of
        /// zero makes CreateTopoModel keep the faces as they are.
        /// </summary>
        private double length = 0;

        /// <summary>
        /// CreateTopoModel reshapes faces only when this is true. When it is false, CreateTopoModel
        /// only merges PPFaces into Surfaces.
        /// </summary>
        public bool IsPushPull = false;

        /// <summary>
        /// Passed to CalTempPlane when the moved face is projected into the 2D frame of a parallel
        /// face.
        /// </summary>
        private Matrix4 matrix;
        /// <summary>
        /// Face list of the solid. CreateTopoModel reads it, builds a changed copy and writes that
        /// copy back, and CreateMesh draws the outer loops of its faces.
        /// </summary>
        public Surface3d[] Surfaces;

        public enum PushPullAction
        {
            Pull = 0,
            Push = 1,
            None = 2
        }

        public PushPull3d(PushPullAction pushPullAction, PlanarSurface3d workSurface, double length, Matrix4 matrix, PushPullSurface3d[] ppFaces = null)
        {
            SetSize(pushPullAction, workSurface, length, matrix, ppFaces);
        }
        /// <summary>
        /// Stores the push/pull parameters. A null workSurface keeps the previous one, so a later
        /// call can change only the distance. ppFaces replaces PPFaces even when it is null.
        /// </summary>
        public void SetSize(PushPullAction pushPullAction, PlanarSurface3d workSurface, double length, Matrix4 matrix, PushPullSurface3d[] ppFaces = null)
        {
            this.pushPullAction = pushPullAction;
            if (workSurface != null)
            {
                this.workSurface = workSurface;
            }
            this.length = length;

            PPFaces = ppFaces;
            this.matrix = matrix;
        }

        /// <summary>
        /// Leaves workSurface null and length 0. A non-zero push with IsPushPull set reads
        /// workSurface, so that field has to be set through SetSize first.
        /// </summary>
        public PushPull3d() { }

        /// <summary>
        /// Builds the face list once and caches it. The work is done on a copied list so that faces
        /// can be inserted and removed while positions in it are tracked. The face objects in that
        /// list are the same ones Surfaces holds, so loop edits on them show through both.
        /// </summary>
        public override TopoFaceModel CreateTopoModel()
        {
            if (topoFaceModel != null)
            {
                return topoFaceModel;
            }
            // A null Surfaces array gives an empty list.
            var surfaces = Surfaces?.ToList() ?? new List<Surface3d>();

            var pushPullSurfaces = surfaces.Select(s => s is PushPullSurface3d).ToList();
            // Faces that are not PushPullSurface3d. When the work surface has no neighbours and it
            // is the only such face, the branch further down builds a full prism around it.
            var plSurfaces = surfaces.Where(s => !(s is PushPullSurface3d)).ToList();
            if (IsPushPull)
            {
                //如果没有进行拉伸或者操作取消拉伸值为0，直接返回不进行拉伸的面
                if (MathEx.FloatEQ(length, 0, 1e-8))
                {
                    // This early return also skips the PPFaces merge further down.
                    Surfaces = surfaces.ToArray();
                    topoFaceModel = new TopoFaceModel() { Surfaces = Surfaces.ToListEx() };
                    return topoFaceModel;
                }
                //取得pushpulled面与工作面的交线（只取得pushpull面与work面相交了的面），取得了相交线，拉伸面的外轮廓，和相交面的外轮廓和内轮廓
                var workSurfaceNormal = workSurface.Normal.Clone();
                var wsProfile = workSurface.Profiles[0].OuterLoop;
                // wsEdge starts as the outer-edge count of the work surface and grows by the edges
                // it shares through its holes. It is then compared with the number of shared
                // pairs.
                double wsEdge = wsProfile.Count;

                // A push in which a vertex path or a moved edge would cross an edge of another
                // face is not carried out. The faces then stay as they were, apart from the
                // PPFaces merge.
                if (IsAllowedPushPull(workSurfaceNormal, surfaces, workSurface))
                {
                    // moveWorkSurface stays true unless the moved face ends up lying wholly on a
                    // parallel face. In that case the work surface is removed instead of being moved.
                    bool moveWorkSurface = true;
                    //获取相接面与相接线
                    var neighbouringSurfaces = GetNeighbouringSurfaces(surfaces, workSurface);
                    // oEdgeCount totals every (neighbour edge, work edge) pair found. After the
                    // loop it tells whether some work edges had no neighbour.
                    int oEdgeCount = 0;
                    // Position of the work surface in the working list. Side faces and the base
                    // face are inserted at or beside it, and it is not recomputed after those
                    // inserts.
                    var index = surfaces.IndexOf(workSurface);
                    List<Curve3d> interCurves = new List<Curve3d>();
                    if (neighbouringSurfaces != null && neighbouringSurfaces.Count != 0)
                    {
                        for (int i = 0; i < neighbouringSurfaces.Count; i++)
                        {
                            // oSurfaceisOuter decides below whether a new side face is built
                            // (true) or the neighbour's own edges are stretched (false).
                            // oSurfaceIndex is the neighbour's position in the list at search
                            // time.
                            var interFace = neighbouringSurfaces[i].oSurface;
                            var interLine = neighbouringSurfaces[i].interLines;
                            var isOuter = neighbouringSurfaces[i].oSurfaceisOuter;
                            var oInterFaceIndex = neighbouringSurfaces[i].oSurfaceIndex;
                            for (int j = 0; j < interLine.Count; j++)
                            {
                                // Each pair holds the neighbour's edge first and the work surface
                                // edge second, in the order CrossEdge adds them.
                                var curvesAndPosition = interLine[j].lines;
                                var isInnerLoop = interLine[j].isInnerLoop;
                                var isOInnerLoop = interLine[j].isOInnerLoop;
                                var oInnerLoopIndex = interLine[j].oInnerLoopIndex;

                                oEdgeCount += curvesAndPosition.Count;
                                // Edges shared through a hole of the work surface also raise
                                // wsEdge, because the outer count alone does not include them.
                                if (isInnerLoop)
                                {
                                    wsEdge += curvesAndPosition.Count;
                                }
                                for (int k = 0; k < curvesAndPosition.Count; k++)
                                {
                                    var interCurve = curvesAndPosition[k].Item1;
                                    var releatedCurve = curvesAndPosition[k].Item2;

                                    interCurves.Add(interCurve);
                                    // The result is -1 when the shared edge sits in a hole of the
                                    // neighbour rather than in its outer loop.
                                    var indexOfCurve = interFace.Profiles[0].OuterLoop.IndexOf(interCurve);

                                    // vs holds the neighbour edge's own start and end objects,
                                    // followed by copies moved by normal * length. For example, an
                                    // edge from (0,0,0) to (4,0,0) with normal (0,0,1) and length
                                    // 2 gives shifted points (0,0,2) and (4,0,2).
                                    var vs = GetDrawingPoints(interCurve, workSurfaceNormal, length);
                                    var interCurves_s = vs[0];
                                    var interCurves_e = vs[1];
                                    var pushPullPlane_s = vs[2];
                                    var pushPullPlane_e = vs[3];
                                    if (isOuter)
                                    {
                                        // The side face is swept from the work edge, not from the
                                        // possibly longer neighbour edge.
                                        var surface = GetCorrespondingSurface(releatedCurve, workSurfaceNormal, length);
                                        //判断他们是不是在同一平面，是的话就不新增面，直接修改相接面的轮廓
                                        if (interFace is PlanarSurface3d && surface is PlanarSurface3d
                                            && MathEx.FloatEQ(Math.Abs((surface as PlanarSurface3d).Normal.Dot((interFace as PlanarSurface3d).Normal)), 1, 1e-8))
                                        {
                                            // These three edges replace the shared edge in the
                                            // coplanar neighbour: up from its start, along the
                                            // moved edge, and back down to its end. With the
                                            // example above, (0,0,0)-(0,0,2), (0,0,2)-(4,0,2) and
                                            // (4,0,2)-(4,0,0) take the place of (0,0,0)-(4,0,0).
                                            var coplanarLeafOutLines = new List<Curve3d>
                                            {
                                               new Line3d(interCurves_s,pushPullPlane_s),
                                               new Line3d(pushPullPlane_s,pushPullPlane_e),
                                               new Line3d(pushPullPlane_e,interCurves_e),
                                            };
                                            if (isOInnerLoop)
                                            {
                                                // Inside a hole the index is looked up again in that
                                                // hole's loop, and the loop is left unchanged when
                                                // the edge is not there.
                                                indexOfCurve = interFace.Profiles[0].InnerLoops[oInnerLoopIndex].IndexOf(interCurve);

                                                if (indexOfCurve >= 0)
                                                {

                                                    interFace.Profiles[0].InnerLoops[oInnerLoopIndex].InsertRange(indexOfCurve, coplanarLeafOutLines);
                                                    interFace.Profiles[0].InnerLoops[oInnerLoopIndex].Remove(interCurve);
                                                }
                                            }
                                            else
                                            {
                                                // Neighbour edges that run along the push direction
                                                // and end at the shared edge's points are stretched
                                                // to the moved points. Any of the three new edges
                                                // that would duplicate such a stretched edge is then
                                                // dropped, so the loop gets no doubled side.
                                                for (int i1 = 0; i1 < interFace.Profiles[0].OuterLoop.Count; i1++)
                                                {
                                                    var curve = interFace.Profiles[0].OuterLoop[i1];
                                                    if (curve is Line3d && MathEx.FloatEQ(Math.Abs((curve as Line3d).Dir.Dot(workSurfaceNormal)), 1, 1e-8))
                                                    {
                                                        AdjustCurPoint(curve, interCurves_s, interCurves_e, pushPullPlane_s, pushPullPlane_e);
                                                        RemoveSameCurve(coplanarLeafOutLines, workSurfaceNormal, curve);
                                                    }
                                                }
                                                // The remaining new edges go in at the shared edge's
                                                // position, and the shared edge object is removed
                                                // afterwards.
                                                interFace.Profiles[0].OuterLoop.InsertRange(indexOfCurve, coplanarLeafOutLines);
                                                // 删除指定的curve
                                                interFace.Profiles[0].OuterLoop.Remove(interCurve);
                                            }
                                        }
                                        else
                                        {
                                            // The side face is inserted at index-1 when the work
                                            // surface comes after this neighbour in the list, and
                                            // at index+1 otherwise. Because index is not updated,
                                            // several inserts in one build all use the same
                                            // starting position.
                                            int sjindex = 0;
                                            if (index > oInterFaceIndex)
                                            {
                                                sjindex = index - 1;
                                            }
                                            else
                                            {
                                                sjindex = index + 1;
                                            }
                                            if (sjindex < 0)
                                            {
                                                sjindex = surfaces.Count - 1;
                                            }
                                            surfaces.Insert(sjindex, surface);
                                        }
                                    }
                                    else
                                    {
                                        //如果等于-1说明两个是连在一起的，解决拉伸没有带动和面一起拉伸的bug
                                        if (indexOfCurve != -1)
                                        {
                                            // The work edge lies on the neighbour edge and shares
                                            // exactly one end with it. The neighbour edge is
                                            // therefore removed and rebuilt in pieces by
                                            // RecreateSurface.
                                            if (IsSEEquals(interCurve, releatedCurve))
                                            {
                                                interFace.Profiles[0].OuterLoop.Remove(interCurve);
                                                RecreateSurface(interCurve, releatedCurve, indexOfCurve, ref interFace, ref surfaces, ref workSurfaceNormal);
                                            }
                                            else
                                            {
                                                // Otherwise every neighbour edge with an end equal
                                                // to one of the shared edge's points, including the
                                                // shared edge itself, has that end moved to the
                                                // shifted point. An arc whose end moved also has its
                                                // centre shifted by normal * length.
                                                for (int i1 = 0; i1 < interFace.Profiles[0].OuterLoop.Count; i1++)
                                                {
                                                    var curve = interFace.Profiles[0].OuterLoop[i1];
                                                    var hasCurve = AdjustCurPoint(curve, interCurves_s, interCurves_e, pushPullPlane_s, pushPullPlane_e);
                                                    if(curve is Arc3d && hasCurve)
                                                    {
                                                        (curve as Arc3d).Center.AddScaledVector(workSurfaceNormal, length);
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }

                        // When there are fewer shared pairs than work edges, the work surface has
                        // open edges. A side face is swept from each work edge that no neighbour
                        // shares, and a copy of the work surface is left behind as the base.
                        if (oEdgeCount < wsEdge)
                        {
                            foreach (var curve in wsProfile)
                            {
                                if (curve is Arc3d)
                                {
                                    //在拉伸时有的圆弧的起点和终点会互换，导致保存下来面的有问题
                                    (curve as Arc3d).Start = (curve as Arc3d).GetPoints(1).FirstOrDefault();
                                    (curve as Arc3d).End = (curve as Arc3d).GetPoints(1).LastOrDefault();
                                }
                                // A work edge counts as shared when some neighbour edge has the
                                // same two end points by Equals, in either direction. This differs
                                // from the on-curve test that CrossEdge uses.
                                if (interCurves.Where(x => x.Start.Equals(curve.Start) && x.End.Equals(curve.End) || x.Start.Equals(curve.End) && x.End.Equals(curve.Start)).ToList().Count() == 0)
                                {
                                    var curve1 = curve.Clone();
                                    GetDrawingPoints(curve1, workSurfaceNormal, length);
                                    var newFace = GetCorrespondingSurface(curve1, workSurfaceNormal, length);
                                    surfaces.Insert(index, newFace);
                                }

                            }
                            // The base face keeps the old profile but gets a negated plane, so it
                            // faces away from the moved work surface.
                            var newWorkFace = new PlanarSurface3d(workSurface.Plane.Clone().Negate(), workSurface.Profiles.Clone());
                            surfaces.Insert(index, newWorkFace);
                        }
                        else if (oEdgeCount == wsProfile.Count)
                        {

                            // This branch runs when the pair count equals the outer-edge count.
                            // The moved face is then tested against each face parallel to the work
                            // surface, to find one it would land flat inside. outlinesTouch is set
                            // when at least one moved vertex lies on that face's outline within
                            // 0.001, and the moved face is then merged into that outline instead
                            // of becoming a hole.
                            bool outlinesTouch = false;

                            var wsoutloop = Curve3d.GetCurvePsWithoutSimpleP(wsProfile);
                            PlanarSurface3d innerFace = null;
                            // Candidates are taken from the Surfaces array, not from the working
                            // list, so faces inserted during this build are not considered.
                            var filteredSurfaces = Surfaces.Where(x => x is PlanarSurface3d y && MathEx.FloatEQ(Math.Abs(y.Normal.Dot(workSurface.Normal)), 1, 1e-8)).Cast<PlanarSurface3d>().ToList();
                            var newWsProfile = GetNewWorkSurfaceProfile(wsProfile, workSurfaceNormal);
                            foreach (var item in filteredSurfaces)
                            {
                                var box = Curve3d.GetBox(item.Profiles[0].OuterLoop);
                                // A face passes this test only when DistanceToPoint of its outline
                                // box, measured from the first work vertex, equals -length within
                                // 1e-8. Its box must then also contain the box of the moved
                                // profile.
                                if (MathEx.FloatEQ(box.DistanceToPoint(wsoutloop.FirstOrDefault()), -length, 1e-8))
                                {
                                    var cbox = Curve3d.GetBox(newWsProfile);
                                    if (box.ContainsBox(cbox))
                                    {
                                        // Both outlines are mapped by the same TransMat from
                                        // CalTempPlane, built at the candidate's box centre, so
                                        // the point-in-polygon test below runs in 2D.
                                        var wp = item.CalTempPlane(box.GetCenter(), matrix);
                                        var newWsProfile_1 = Curve3d.CurvesApplyMatrix(newWsProfile, wp.TransMat);
                                        var newWsProfile_2 = Curve3d.CurvesApplyMatrix(item.Profiles[0].OuterLoop, wp.TransMat);
                                        // GetCurvePsWithoutSimpleP turns each mapped outline into
                                        // its vertex list. The candidate's vertices form the
                                        // polygon that the moved vertices are tested against.
                                        var block_newWsProfile_1 = Curve2d.GetCurvePsWithoutSimpleP(newWsProfile_1);
                                        var block_newWsProfile_2 = Curve2d.GetCurvePsWithoutSimpleP(newWsProfile_2);
                                        Polygon2d polygon2d = new Polygon2d() { Points = block_newWsProfile_2.ToArray() };
                                        // Every vertex must lie inside or on the candidate
                                        // polygon, within 0.001. The loop stops at the first
                                        // vertex that is outside. Reaching the last vertex marks
                                        // the candidate. A vertex on the boundary sets outlinesTouch,
                                        // which means the outlines touch.
                                        for (int i = 0; i < block_newWsProfile_1.Count; i++)
                                        {
                                            if (!polygon2d.ContainPoint(block_newWsProfile_1[i]) && !polygon2d.IsPointOn(block_newWsProfile_1[i], 0.001))
                                            {
                                                break;
                                            }
                                            if (polygon2d.IsPointOn(block_newWsProfile_1[i], 0.001))
                                            {
                                                outlinesTouch = true;
                                            }
                                            if (i == block_newWsProfile_1.Count - 1)
                                            {
                                                innerFace = item;
                                                moveWorkSurface = false;
                                            }
                                        }

                                    }
                                }
                            }
                            // A candidate that contains every moved vertex sets innerFace and
                            // clears moveWorkSurface. When several candidates qualify, the last
                            // one in the list is kept.
                            if (innerFace != null)
                            {
                                if (outlinesTouch)
                                {
                                    // CrossEdge returns pairs as (outline edge, moved work edge),
                                    // so Item2 picks out the moved edges that overlap the outline.
                                    var neighbouringLines = new List<(Curve3d, Curve3d)>();
                                    var innerfaceProfile = innerFace.Profiles[0].OuterLoop;
                                    CrossEdge(newWsProfile, innerfaceProfile, out neighbouringLines);
                                    var releatedCurves = neighbouringLines.Select(x => x.Item2).ToList();
                                    var releatedCur = newWsProfile.Where(x => releatedCurves.Contains(x)).FirstOrDefault();

                                    // The moved profile is rotated to start at its first edge that
                                    // overlaps the outline. For four edges with the first match at
                                    // index 2, curves2 runs through edges 2, 3, 0, 1. A match at
                                    // index 0, or no match, leaves the order as it is.
                                    var indexofyg = newWsProfile.IndexOf(releatedCur);

                                    List<Curve3d> curves2 = new List<Curve3d>();

                                    if (indexofyg - 1 >= 0)
                                    {
                                        curves2 = newWsProfile.Skip(indexofyg).ToList();
                                        var curves1 = newWsProfile.Take(indexofyg).ToList();
                                        if (curves1.Count() != 0)
                                        {
                                            curves2.AddRange(curves1);
                                        }

                                    }
                                    else
                                    {
                                        curves2 = newWsProfile;
                                    }
                                    List<Curve3d> relaeteds = new List<Curve3d>();
                                    // An overlapping moved edge cuts the outline edge it lies on.
                                    // The moved edges that overlap nothing are collected in
                                    // relaeteds and chained into the outline afterwards.
                                    for (int i = 0; i < curves2.Count; i++)
                                    {
                                        var c = curves2[i];
                                        if (releatedCurves.Contains(c))
                                        {
                                            // IndexOf finds the first pair for this moved edge, so
                                            // each moved edge cuts at most one outline edge.
                                            var ii = releatedCurves.IndexOf(c);
                                            var iiC = neighbouringLines[ii].Item1;
                                            var iici = innerfaceProfile.IndexOf(iiC);
                                            // The outline edge is removed first, and its remaining
                                            // pieces are inserted at its old index iici.
                                            innerfaceProfile.Remove(iiC);

                                            // The outline line is split at the moved edge's end
                                            // parameters that lie strictly between 0 and 1. The
                                            // piece equal to the moved edge, in either direction,
                                            // is dropped. For an outline edge with the moved edge
                                            // spanning parameters 0.25 to 0.75, the kept pieces
                                            // run from 0 to 0.25 and from 0.75 to 1.
                                            if (iiC is Line3d iiCC)
                                            {
                                                List<Tuple<Vector3, double>> ss = new List<Tuple<Vector3, double>>();
                                                ss.Add(new Tuple<Vector3, double>(iiC.Start, 0));
                                                ss.Add(new Tuple<Vector3, double>(iiC.End, 1));
                                                var canshuaa = iiCC.ClosestPointToPointParameter(c.Start, true);
                                                var canshubb = iiCC.ClosestPointToPointParameter(c.End, true);
                                                if (!canshuaa.Equals(0) && !canshuaa.Equals(1))
                                                {
                                                    ss.Add(new Tuple<Vector3, double>(c.Start, canshuaa));
                                                }
                                                if (!canshubb.Equals(0) && !canshubb.Equals(1))
                                                {
                                                    ss.Add(new Tuple<Vector3, double>(c.End, canshubb));
                                                }
                                                List<Vector3> sortedStart = ss.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();
                                                var xc1 = new List<Line3d>();
                                                for (int j = 0; j < sortedStart.Count - 1; j++)
                                                {
                                                    Line3d t = new Line3d(sortedStart[j].Clone(), sortedStart[j + 1].Clone());
                                                    if (!t.Equals(c) && !t.Equals(c.Clone().Reverse()))
                                                    {
                                                        xc1.Add(t);
                                                    }
                                                }
                                                innerfaceProfile.InsertRange(iici, xc1);
                                            }
                                        }
                                        else
                                        {
                                            relaeteds.Add(c);
                                        }
                                    }

                                    // Moved edges that matched no outline edge are chained into
                                    // the outline by their touching ends.
                                    RemoveSameCurve(relaeteds, ref innerfaceProfile);
                                }
                                else
                                {
                                    // When no moved vertex lies on the outline, the moved profile
                                    // becomes a hole in that face.
                                    innerFace.Profiles[0].InnerLoops.Add(newWsProfile);
                                }
                            }

                        }
                        // If the work surface is being moved, its loops are rewritten to the
                        // shifted copies. Otherwise it has been merged into the parallel face and
                        // is taken out of the list.
                        if (moveWorkSurface)
                        {
                            AdjustWorkSurfaceProfile(ref workSurfaceNormal);
                        }
                        else
                        {
                            surfaces.Remove(workSurface);
                        }
                    }
                    else if (plSurfaces.Count == 1)
                    {
                        // This branch runs when no face shares an edge with the work surface and
                        // the work surface is the only face that is not a PushPullSurface3d. A
                        // full prism is then built: one side face per outer edge, a base with a
                        // reversed normal, and the work surface moved out.
                        var wsProfile1 = workSurface.Profiles.FirstOrDefault().OuterLoop;

                        for (int i = 0; i < wsProfile1.Count; i++)
                        {
                            var useProfile = wsProfile1[i];
                            var newFace = GetCorrespondingSurface(useProfile, workSurfaceNormal, length);
                            // Each side face is inserted at the same index, ahead of the ones
                            // inserted before it. The sides therefore end up in reverse edge
                            // order, all ahead of the work surface.
                            surfaces.Insert(index, newFace);
                        }

                        var plane1 = workSurface.Plane.Clone();
                        plane1.Normal.Negate();
                        // The base is built from wsProfile1. AdjustWorkSurfaceProfile then gives
                        // the work surface a new list of translated clones instead of editing
                        // those curves, so the base keeps the original edges.
                        var workSurface1 = new PlanarSurface3d(plane1, wsProfile1);
                        surfaces.Insert(index, workSurface1);
                        AdjustWorkSurfaceProfile(ref workSurfaceNormal);
                    }
                }
            }
            // This merge runs on every uncached build, with or without a push. Each PPFaces entry
            // that is not yet used and not already in the list becomes a planar face. That face
            // goes just before its LinkSurface when that surface is in the list, and at the end
            // otherwise.
            if (PPFaces != null && PPFaces.Length != 0)
            {
                // IsUsed is set on the PPFaces objects themselves, so an entry merged once is
                // skipped by later builds.
                var unusedFaces = PPFaces.Where(p => !p.IsUsed).ToListEx();
                var linkSurfaces = new List<Surface3d>();
                foreach (var ppFace in unusedFaces)
                {
                    if (!surfaces.Contains(ppFace))
                    {
                        var planarSurface = new PlanarSurface3d(ppFace.Plane, ppFace.Profiles);
                        if (ppFace.LinkSurface != null && surfaces.Contains(ppFace.LinkSurface))
                        {
                            if (!linkSurfaces.Contains(ppFace.LinkSurface))
                            {
                                linkSurfaces.Add(ppFace.LinkSurface);
                            }
                            var linkIndex = surfaces.IndexOf(ppFace.LinkSurface);
                            surfaces.Insert(linkIndex, planarSurface);
                        }
                        else
                        {
                            surfaces.Add(planarSurface);
                        }
                        ppFace.IsUsed = true;
                    }
                }
                // Link surfaces are removed only after all inserts, so several PPFaces sharing one
                // link all find it through IndexOf.
                foreach (var linkSurface in linkSurfaces)
                {
                    surfaces.Remove(linkSurface);
                }
            }
            // The rebuilt list is written back so that CreateMesh reads the changed faces.
            Surfaces = surfaces.ToArray();
            topoFaceModel = new TopoFaceModel() { Surfaces = Surfaces.ToListEx() };

            return topoFaceModel;
        }

        /// <summary>
        /// Fills Edge with line-list geometry in which every outer loop of every face profile
        /// becomes a closed polyline; holes are not drawn. Any exception is caught and ignored, and
        /// the solid is returned either way.
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            try
            {
                base.CreateMesh(lod);
                List<Vector3> vs = new List<Vector3>();
                ListEx<int> indices = new ListEx<int>();

                Edge = new GeometryData();

                for (int i = 0; i < Surfaces.ToList().Count; i++)
                {
                    var surface = Surfaces.ElementAt(i);
                    for (int j = 0; j < surface.Profiles.Count; j++)
                    {
                        var outerLoop = Surfaces[i].Profiles[j].OuterLoop;
                        var ds = Curve3d.GetCurvePsWithoutSimpleP(outerLoop);

                        // count0 is the index in vs of this loop's first point.
                        var count0 = vs.Count;
                        for (int k = 0; k < ds.Count; k++)
                        {
                            var count = vs.Count;
                            vs.Add(ds[k]);
                            // The last point pairs back to count0 so that the loop closes. A
                            // 4-point loop whose first point lands at index 8 gives the pairs
                            // (8,9), (9,10), (10,11) and (11,8).
                            if (k + 1 == ds.Count)
                            {
                                indices.Push(new int[] { count, count0 });
                            }
                            else
                            {
                                indices.Push(new int[] { count, count + 1 });
                            }
                        }

                    }
                }
                Edge.Verteics = GeoUtil.GenerateVertexArr(vs);
                Edge.Indics = indices.ToArray();
            }
            catch (Exception)
            {

            }
            return this;
        }

        /// <summary>
        /// 获取与原始被拉伸面相交的面
        /// </summary>
        /// <returns></returns>
        public List<(Surface3d oSurface, List<(List<(Curve3d, Curve3d)> lines, bool isInnerLoop, int innerLoopIndex, bool isOInnerLoop, int oInnerLoopIndex)> interLines
            , bool oSurfaceisOuter, int oSurfaceIndex)> GetNeighbouringSurfaces(List<Surface3d> surfaces, PlanarSurface3d workSurface)
        {
            // Each entry holds a face sharing edges with the work surface, the shared-edge groups
            // from InterSurface, the flag that decides between adding a side face and stretching
            // this face, and the face's index in surfaces.
            List<(Surface3d oSurface, List<(List<(Curve3d, Curve3d)> lines, bool isInnerLoop, int innerLoopIndex, bool isOInnerLoop, int oInnerLoopIndex)> interLines
                , bool oSurfaceisOuter, int oSurfaceIndex)> result = new List<(Surface3d oSurface, List<(List<(Curve3d, Curve3d)> lines, bool isInnerLoop, int innerLoopIndex, bool isOInnerLoop, int oInnerLoopIndex)> interLines, bool oSurfaceisOuter, int oSurfaceIndex)>();
            List<(List<(Curve3d, Curve3d)>, bool, int, bool, int)> lines = null;

            for (int i = 0; i < surfaces.Count(); i++)
            {
                var oSurface = surfaces[i];
                // The work surface is skipped by Equals.
                if (!oSurface.Equals(workSurface))
                {
                    if (InterSurface(workSurface, oSurface, out lines))
                    {
                        // When oSurfaceIsOuter is true, CreateTopoModel builds new side faces for
                        // these shared edges. When it is false, CreateTopoModel stretches this
                        // face's own edges.
                        bool oSurfaceIsOuter = false;
                        if (oSurface is PlanarSurface3d)
                        {
                            PlanarSurface3d workps = oSurface as PlanarSurface3d;
                            // For a planar face perpendicular to the work surface, a shared edge
                            // in one of its holes makes it outer at once. Otherwise each outer
                            // edge is compared with every shared edge that is a different edge
                            // with different end points. The face is outer when IsSEEquals holds
                            // for the pair and either both are lines that are not perpendicular or
                            // the outer edge is an arc.
                            if (MathEx.FloatEQ(Math.Abs(workSurface.Normal.Clone().Dot(workps.Normal.Clone())), 0, 1e-8))
                            {
                                var pro = workps.Profiles[0];
                                for (int j = 0; j < pro.OuterLoop.Count() && !oSurfaceIsOuter; j++)
                                {
                                    var curOuterLoop = pro.OuterLoop[j];
                                    var cursSE = Curve3d.GetSE(curOuterLoop);

                                    for (int k = 0; k < lines.Count && !oSurfaceIsOuter; k++)
                                    {
                                        // Item4 is the flag for a shared edge that sits in one of
                                        // this face's holes.
                                        if (lines[k].Item4)
                                        {
                                            oSurfaceIsOuter = true;
                                            break;
                                        }
                                        for (int s = 0; s < lines[k].Item1.Count; s++)
                                        {
                                            var oCurve = lines[k].Item1[s].Item1;
                                            var ocurSE = Curve3d.GetSE(oCurve);
                                            if (!curOuterLoop.Equals(oCurve))
                                            {
                                                // Both orientations are compared, so a pair with the
                                                // same end points in either order is passed over.
                                                if (!cursSE[0].Equals(ocurSE[0]) || !cursSE[1].Equals(ocurSE[1]))
                                                {
                                                    if (!cursSE[0].Equals(ocurSE[1]) || !cursSE[1].Equals(ocurSE[0]))
                                                    {
                                                        if (oCurve.IsSEEquals(curOuterLoop))
                                                        {
                                                            if (curOuterLoop is Line3d cur && oCurve is Line3d ours)
                                                            {
                                                                if (MathEx.FloatEQ(cur.Dir.Dot(ours.Dir), 0, 1e-8))
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                            else if (!(curOuterLoop is Arc3d))
                                                            {
                                                                continue;
                                                            }
                                                            oSurfaceIsOuter = true;
                                                            // break leaves only the s loop. The k and j loop
                                                            // conditions then stop because oSurfaceIsOuter is
                                                            // set.
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }


                                }
                            }
                            else if (MathEx.FloatEQ(Math.Abs(workSurface.Normal.Clone().Dot(workps.Normal.Clone())), 1, 1e-8))
                            {
                                // A parallel face whose profiles all equal the work surface's, one
                                // by one, is left out of the result by continue. A difference in
                                // any profile, or in the profile count, marks it outer.
                                if (workSurface.Profiles.Count.Equals(workps.Profiles.Count))
                                {
                                    for (int j = 0; j < workSurface.Profiles.Count; j++)
                                    {
                                        if (!workSurface.Profiles[j].Equals(workps.Profiles[j]))
                                        {
                                            oSurfaceIsOuter = true;
                                            break;
                                        }
                                    }
                                    if (!oSurfaceIsOuter)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    oSurfaceIsOuter = true;
                                }
                            }
                            else
                            {
                                // A planar face at any other angle is outer.
                                oSurfaceIsOuter = true;
                            }
                        }
                        else if (oSurface is CylindricalSurface3d)
                        {
                            // A cylinder whose Normal is parallel to the work surface normal has
                            // its own edges stretched, and any other cylinder gets a side face.
                            // Faces of other types keep the flag false.
                            CylindricalSurface3d workps = oSurface as CylindricalSurface3d;
                            if (MathEx.FloatEQ(Math.Abs(workSurface.Normal.Clone().Dot(workps.Normal.Clone())), 1, 1e-8))
                            {
                                oSurfaceIsOuter = false;
                            }
                            else
                            {
                                oSurfaceIsOuter = true;
                            }
                        }
                        result.Add((oSurface, lines, oSurfaceIsOuter, i));
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 两surface是否有相交线，并返回该线,推拉曲面会错
        /// </summary>
        public bool InterSurface(PlanarSurface3d workSurface, Surface3d oSurface, out List<(List<(Curve3d, Curve3d)>, bool, int, bool, int)> interLines)
        {
            List<(Curve3d, Curve3d)> interLine = null;
            // Only the first profile of each face is compared. Groups are tagged as (pairs, work
            // edge in a hole, work hole index, face edge in a hole, face hole index). The loop
            // combinations covered are outer against outer, each work hole against the face's
            // outer loop and each of its holes, and the work outer loop against each face hole.
            interLines = new List<(List<(Curve3d, Curve3d)> lines, bool isInnerLoop, int innerLoopIndex, bool isOInnerLoop, int oInnerLoopIndex)>();
            CrossEdge(workSurface.Profiles[0].OuterLoop, oSurface.Profiles[0].OuterLoop, out interLine);
            if (interLine.Count != 0)
            {
                interLines.Add((interLine, false, 0, false, 0));
            }
            for (int i = 0; i < workSurface.Profiles[0].InnerLoops.Count; i++)
            {
                CrossEdge(workSurface.Profiles[0].InnerLoops[i], oSurface.Profiles[0].OuterLoop, out interLine);
                if (interLine.Count != 0)
                {
                    interLines.Add((interLine, true, i, false, 0));
                }
                for (int j = 0; j < oSurface.Profiles[0].InnerLoops.Count; j++)
                {
                    CrossEdge(workSurface.Profiles[0].InnerLoops[i], oSurface.Profiles[0].InnerLoops[j], out interLine);
                    if (interLine.Count != 0)
                    {
                        interLines.Add((interLine, true, i, true, j));
                    }
                }
            }

            for (int i = 0; i < oSurface.Profiles[0].InnerLoops.Count; i++)
            {
                CrossEdge(workSurface.Profiles[0].OuterLoop, oSurface.Profiles[0].InnerLoops[i], out interLine);
                if (interLine.Count != 0)
                {
                    interLines.Add((interLine, false, 0, true, i));
                }
            }
            // True when any of the loop combinations yields at least one pair.
            return interLines.Count != 0;
        }

        /// <summary>
        /// Pairs each work edge with every same-Type edge of the other loop when either edge's two
        /// GetSE points both lie on the other edge within 0.001, that is, when one edge contains
        /// the other. Pairs are stored as (other edge, work edge), a work edge can pair with
        /// several edges, and the out list is empty when nothing matches.
        /// </summary>
        private bool CrossEdge(List<Curve3d> workSurfaceCurves, List<Curve3d> oCurves, out List<(Curve3d, Curve3d)> interLine)
        {
            interLine = new List<(Curve3d, Curve3d)>();
            for (int i = 0; i < workSurfaceCurves.Count; i++)
            {
                var curve = workSurfaceCurves[i];
                var cursSE = Curve3d.GetSE(curve);
                for (int j = 0; j < oCurves.Count; j++)
                {
                    var oCurve = oCurves[j];
                    // Edges of different Type, such as a line against an arc, never pair.
                    if (oCurve.Type == curve.Type)
                    {
                        var ocurSE = Curve3d.GetSE(oCurve);
                        if ((oCurve.IsPointOn(cursSE.FirstOrDefault(), 0.001) && oCurve.IsPointOn(cursSE.LastOrDefault(), 0.001)) ||
                            (curve.IsPointOn(ocurSE.FirstOrDefault(), 0.001) && curve.IsPointOn(ocurSE.LastOrDefault(), 0.001)))
                        {
                            interLine.Add((oCurve, curve));
                        }
                    }
                }
            }
            return interLine.Count != 0;
        }
        /// <summary>
        /// 判断拉伸面是否可以进行操作
        /// </summary>
        /// <param name="workSurfaceNormal">拉伸方向</param>
        /// <param name="surfaces">所有的面</param>
        /// <param name="surface">拉伸的面</param>
        /// <returns></returns>
        public bool IsAllowedPushPull(Vector3 workSurfaceNormal, List<Surface3d> surfaces, PlanarSurface3d surface)
        {
            // The profile comes from the workSurface field. The surface parameter only excludes
            // that face from the faces that are tested.
            var lines = new List<Curve3d>();
            // The lines to test are, for each work vertex, the path from its moved position back
            // to its start, plus every moved edge. Only Line3d entries are tested, so moved arc
            // edges are not checked.
            var workSurfaceLines = GetNewWorkSurfaceProfile(workSurface.Profiles[0].OuterLoop, workSurfaceNormal);
            //作辅助线
            for (int i = 0; i < workSurfaceLines.Count(); i++)
            {
                var workLine = workSurfaceLines[i];
                // The indexes match because the moved profile is a translated clone of the same
                // outer loop, in the same order.
                var workLine1 = workSurface.Profiles[0].OuterLoop[i];
                lines.Add(new Line3d(workLine.Start, workLine1.Start));
            }
            lines.AddRange(workSurfaceLines);
            for (int i = 0; i < lines.Count; i++)
            {
                Line3d curLine = lines[i] as Line3d;
                if (curLine != null)
                {
                    for (int j = 0; j < surfaces.Count(); j++)
                    {
                        var otherSurface = surfaces[j];
                        if (!otherSurface.Equals(surface))
                        {
                            // Only the other face's outer loop is tested; its holes are not.
                            for (int s = 0; s < otherSurface.Profiles[0].OuterLoop.Count; s++)
                            {
                                var osp = otherSurface.Profiles[0].OuterLoop[s];
                                Line3d ells = osp as Line3d;
                                if (ells != null)
                                {

                                    //多段线和线段交点
                                    if (Line3d.LineLineIntersection(out Vector3 pointIntersection, ells.Start, ells.End - ells.Start, curLine.Start, curLine.End - curLine.Start))
                                    {
                                        // An intersection with any NaN coordinate is skipped.
                                        if (!double.IsNaN(pointIntersection.X) && !double.IsNaN(pointIntersection.Y) && !double.IsNaN(pointIntersection.Z))
                                        {
                                            // These are the intersection's parameters along each
                                            // line, where values within 1e-8 of 0 or 1 mean the
                                            // point is at an end.
                                            var canshu1 = ells.ClosestPointToPointParameter(pointIntersection, true);
                                            var canshu2 = curLine.ClosestPointToPointParameter(pointIntersection, true);
                                            //多段线线段与线段中心线的交点
                                            if (((ells.IsPointOn(pointIntersection, 0.001)
                                                && !MathEx.FloatEQ(0, canshu1, 1e-8)
                                                && !MathEx.FloatEQ(1, canshu1, 1e-8))
                                                || (curLine.IsPointOn(pointIntersection, 0.001)
                                                && !MathEx.FloatEQ(0, canshu2, 1e-8)
                                                && !MathEx.FloatEQ(1, canshu2, 1e-8)))
                                                && !(ells.IsPointOn(curLine.End, 0.001)
                                                && !MathEx.FloatEQ(0, canshu1, 1e-8)//多线段线段
                                                && !MathEx.FloatEQ(1, canshu1, 1e-8))
                                                && !(ells.IsPointOn(curLine.Start, 0.001)
                                                && !MathEx.FloatEQ(0, canshu1, 1e-8)
                                                && !MathEx.FloatEQ(1, canshu1, 1e-8))
                                                && !(curLine.IsPointOn(ells.End, 0.001)
                                                && !MathEx.FloatEQ(0, canshu2, 1e-8)
                                                && !MathEx.FloatEQ(1, canshu2, 1e-8))
                                                && !(curLine.IsPointOn(ells.Start, 0.001)
                                                && !MathEx.FloatEQ(0, canshu2, 1e-8)
                                                && !MathEx.FloatEQ(1, canshu2, 1e-8)))
                                            {
                                                // This line is reached only for a proper crossing:
                                                // the point is strictly inside one of the lines, and
                                                // no end of either line rests on the other while the
                                                // point is inside that other line. An end touching
                                                // an edge therefore does not block the push.
                                                return false;
                                            }
                                        }
                                    }
                                }
                                else if (osp is Arc3d)
                                {
                                    // For an arc edge, the point of the line nearest the centre is
                                    // found. When its distance d is at most the radius r, the
                                    // points at ±sqrt(r² - d²) along the line are where the full
                                    // circle meets the line; for r = 5 and d = 3 they lie 4 on
                                    // either side.
                                    var c = (osp as Arc3d).Center.Clone();
                                    Vector3 middlePoint = curLine.ClosestPointToPoint(c, false);
                                    var dis = middlePoint.DistanceTo(c);
                                    var twodirection = (curLine.End - curLine.Start).Normalize();

                                    if (dis <= (osp as Arc3d).Radius)
                                    {
                                        var twoplength = Math.Pow((osp as Arc3d).Radius, 2);
                                        var twor = Math.Pow(dis, 2);
                                        var sqr = Math.Sqrt(Math.Abs(twoplength - twor));
                                        var xiao = middlePoint.Clone().AddScaledVector(twodirection, sqr);
                                        var da = middlePoint.Clone().AddScaledVector(-twodirection, sqr);
                                        // The push is refused when either point lies on the arc
                                        // itself within 0.001 and neither point is an end of the
                                        // arc or of the line.
                                        if ((osp as Arc3d).IsPointOn(xiao, 0.001) ||
                                            (osp as Arc3d).IsPointOn(da, 0.001))
                                        {
                                            if (!xiao.Equals((osp as Arc3d).Start) && !xiao.Equals((osp as Arc3d).End) && !xiao.Equals(curLine.Start) && !xiao.Equals(curLine.End)
                                          && !da.Equals((osp as Arc3d).Start) && !da.Equals((osp as Arc3d).End) && !da.Equals(curLine.Start) && !da.Equals(curLine.End))
                                            {
                                                return false;
                                            }
                                        }

                                    }

                                }

                            }
                        }
                    }
                }
            }
            // No tested line crossed any other face's outer loop.
            return true;
        }

        /// <summary>
        /// 获取更新后的推拉面轮廓
        /// </summary>
        /// <param name="curves"></param>
        /// <param name="workSurfaceNormal"></param>
        /// <returns></returns>
        private List<Curve3d> GetNewWorkSurfaceProfile(List<Curve3d> curves, Vector3 workSurfaceNormal)
        {
            // Each curve is cloned, and the clone is translated by normal * length. With normal
            // (0,0,1) and length 2.5, every curve moves up 2.5 in z.
            var wslines = new List<Curve3d>();
            for (int i = 0; i < curves.Count; i++)
            {
                var currentCurve = curves[i].Clone();
                currentCurve.Translate(workSurfaceNormal * length);
                wslines.Add(currentCurve);
            }
            return wslines;
        }
        /// <summary>
        /// 改变工作面的轮廓值
        /// </summary>
        private void AdjustWorkSurfaceProfile(ref Vector3 workSurfaceNormal)
        {
            // New lists replace the outer loop and each hole, so anything built from the old lists
            // keeps the unmoved curves.
            workSurface.Profiles[0].OuterLoop = GetNewWorkSurfaceProfile(workSurface.Profiles[0].OuterLoop, workSurfaceNormal);

            for (int i = 0; i < workSurface.Profiles[0].InnerLoops.Count; i++)
            {
                workSurface.Profiles[0].InnerLoops[i] = GetNewWorkSurfaceProfile(workSurface.Profiles[0].InnerLoops[i], workSurfaceNormal);
            }
        }

        /// <summary>
        /// 按拉伸后的位置重建相接面的外轮廓
        /// </summary>
        private void RecreateSurface(Curve3d interCurve, Curve3d releatedCurve, int index, ref Surface3d interFace, ref List<Surface3d> surfaces, ref Vector3 workSurfaceNormal)
        {
            // interCurve is the neighbour edge, and releatedCurve is the shorter work edge lying
            // on it with one shared end. The ends of interCurve get parameters 0 and 1, and each
            // work edge end strictly inside gets its own parameter, so sorting by parameter orders
            // the points along the edge.
            var points = new List<Tuple<Vector3, double>>();
            points.Add(new Tuple<Vector3, double>(interCurve.Start, 0));
            points.Add(new Tuple<Vector3, double>(interCurve.End, 1));
            if (interCurve is Line3d interLine)
            {
                var startParam = interLine.ClosestPointToPointParameter(releatedCurve.Start, true);
                var endParam = interLine.ClosestPointToPointParameter(releatedCurve.End, true);
                if (!startParam.Equals(0) && !startParam.Equals(1))
                {
                    points.Add(new Tuple<Vector3, double>(releatedCurve.Start, startParam));
                }
                else
                {
                    // An end at parameter 0 or 1 is an existing vertex. Instead of a split being
                    // added, the neighbour edges meeting at that vertex are moved to the shifted
                    // point.
                    DistancePoint1(releatedCurve.Start.Clone().AddScaledVector(workSurfaceNormal, length), releatedCurve.Start, interFace);
                }
                if (!endParam.Equals(0) && !endParam.Equals(1))
                {
                    points.Add(new Tuple<Vector3, double>(releatedCurve.End, endParam));
                }
                else
                {
                    DistancePoint1(releatedCurve.End.Clone().AddScaledVector(workSurfaceNormal, length), releatedCurve.End, interFace);
                }
                // Example: neighbour edge (0,0,0)-(10,0,0), work edge (0,0,0)-(4,0,0), normal
                // (0,0,1), length 2. The sorted points are (0,0,0), (4,0,0), (10,0,0). The first
                // piece matches the work edge and is lifted to (0,0,2)-(4,0,2), a connector
                // (4,0,2)-(4,0,0) follows, and (4,0,0)-(10,0,0) is kept as it is.
                var sortedPoints = points.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();
                var newCurves = new List<Curve3d>();
                var removedCurves = new List<Curve3d>();
                bool isSplit = false;
                for (int j = 0; j < sortedPoints.Count - 1; j++)
                {
                    var line = new Line3d(sortedPoints[j].Clone(), sortedPoints[j + 1].Clone());
                    if (line.Equals(releatedCurve) || line.Equals(releatedCurve.Clone().Reverse()))
                    {
                        line.Translate(workSurfaceNormal * length);
                        // A piece after the first needs a connector from its unmoved start up to
                        // the lifted start.
                        if (j >= 1)
                        {
                            newCurves.Add(new Line3d(sortedPoints[j].Clone(), line.Start.Clone()));
                        }
                        bool isCrossed = false;
                        var crossedCurves = new List<Tuple<Curve3d, List<Tuple<double, Vector3>>>>();
                        var crossParams = new List<Tuple<double, Vector3>>();
                        // The lifted piece is checked against the neighbour's line edges. Each end
                        // of it that lies strictly inside one of those edges records that edge and
                        // the crossing parameter.
                        foreach (var curve in interFace.Profiles[0].OuterLoop)
                        {
                            double? startParamOnCurve = (curve as Line3d)?.ClosestPointToPointParameter(line.Start, true);
                            double? endParamOnCurve = (curve as Line3d)?.ClosestPointToPointParameter(line.End, true);
                            // Only line edges are tested. For an arc edge the parameter is null,
                            // and the edge is skipped.
                            if (startParamOnCurve.HasValue && !double.IsNaN(startParamOnCurve.Value) && !MathEx.FloatEQ(0, startParamOnCurve.Value, 1e-8) && !MathEx.FloatEQ(1, startParamOnCurve.Value, 1e-8) && curve.IsPointOn(line.Start, 0.001))
                            {
                                isCrossed = true;
                                crossParams.Add(new Tuple<double, Vector3>(startParamOnCurve.Value, line.Start));
                            }
                            if (startParamOnCurve.HasValue && endParamOnCurve.HasValue && !double.IsNaN(startParamOnCurve.Value) && !MathEx.FloatEQ(0, endParamOnCurve.Value, 1e-8) && !MathEx.FloatEQ(1, endParamOnCurve.Value, 1e-8) && curve.IsPointOn(line.End, 0.001))
                            {
                                isCrossed = true;
                                crossParams.Add(new Tuple<double, Vector3>(endParamOnCurve.Value, line.End));
                            }
                            if (isCrossed)
                            {
                                isCrossed = false;
                                crossedCurves.Add(new Tuple<Curve3d, List<Tuple<double, Vector3>>>(curve, crossParams));
                                crossParams = new List<Tuple<double, Vector3>>();
                            }
                        }
                        // With no crossing, the lifted piece is added as it is. Otherwise each
                        // crossed edge is split at its crossing points, and the split piece that
                        // equals the lifted line is left out.
                        if (crossedCurves.Count() == 0)
                        {
                            newCurves.Add(line);
                        }
                        else
                        {
                            foreach (var crossed in crossedCurves)
                            {
                                var crossedCurve = crossed.Item1;
                                var curveParams = crossed.Item2;
                                curveParams.Add(new Tuple<double, Vector3>(0, crossedCurve.Start));
                                curveParams.Add(new Tuple<double, Vector3>(1, crossedCurve.End));
                                var sortedCurvePoints = curveParams.OrderBy(x => x.Item1).Select(x => x.Item2).ToList();
                                for (int s = 0; s < sortedCurvePoints.Count - 1; s++)
                                {
                                    var splitLine = new Line3d(sortedCurvePoints[s].Clone(), sortedCurvePoints[s + 1].Clone());
                                    if (!line.Equals(splitLine) && !line.Equals(splitLine.Clone().Reverse()))
                                    {
                                        newCurves.Add(splitLine);
                                    }
                                }
                                removedCurves.Add(crossedCurve);
                                // Four parameters (0, 1 and two crossings) mean the lifted line
                                // cut that edge at both of its ends. isSplit then enables the
                                // loop-break check below.
                                if (curveParams.Count >= 4)
                                {
                                    isSplit = true;
                                }
                            }
                        }
                        // A connector from the lifted end back down to the next sorted point is
                        // added unless this is the last piece.
                        if (j + 2 < sortedPoints.Count)
                        {
                            newCurves.Add(new Line3d(line.End, sortedPoints[j + 1]));
                        }
                    }
                    else
                    {
                        newCurves.Add(line);
                    }
                }
                // Edges whose Dir equals the zero vector are dropped before the new pieces are
                // spliced in.
                foreach (var zeroCurve in interFace.Profiles[0].OuterLoop.Where(x => x is Line3d l && l.Dir.Equals(new Vector3(0, 0, 0))).ToList())
                {
                    interFace.Profiles[0].OuterLoop.Remove(zeroCurve);
                }
                foreach (var removedCurve in removedCurves)
                {
                    interFace.Profiles[0].OuterLoop.Remove(removedCurve);
                }
                // Without a split, the new pieces are chained straight into the neighbour's loop
                // by their touching ends.
                if (!isSplit)
                {
                    RemoveSameCurve(newCurves, ref interFace.Profiles[0].OuterLoop);
                    return;
                }
                // With a split, the pieces are spliced into a copy of the loop, which is scanned
                // for the first edge whose start is not the previous edge's end. The edges before
                // it become a new planar face on the neighbour's plane, appended to surfaces, and
                // the rest stay as the neighbour's loop. When no break is found, breakIndex stays
                // 0 and no face is added.
                var outerLoop = interFace.Profiles[0].OuterLoop.Clone();
                RemoveSameCurve(newCurves, ref outerLoop);
                int breakIndex = 0;
                for (int i = 1; i < outerLoop.Count; i++)
                {
                    var prevEnd = outerLoop[i - 1].End;
                    if (!outerLoop[i].Start.Equals(prevEnd))
                    {
                        breakIndex = i;
                        break;
                    }
                }
                if (breakIndex - 1 >= 0)
                {
                    var firstLoop = outerLoop.Take(breakIndex).ToList();
                    var secondLoop = outerLoop.Skip(breakIndex).ToList();
                    var newSurface = new PlanarSurface3d((interFace as PlanarSurface3d).Plane, firstLoop);
                    surfaces.Add(newSurface);
                    interFace.Profiles[0].OuterLoop = secondLoop;
                }
            }
        }

        /// <summary>
        /// Moves each end of curve that equals one of the original points to the matching new
        /// point, and reports whether anything moved. The new point objects are assigned directly,
        /// so curves moved this way share them with each other.
        /// </summary>
        internal static bool AdjustCurPoint(Curve3d curve, Vector3 oriSP, Vector3 oriEP, Vector3 newSp, Vector3 newEp)
        {
            bool moved = false;
            if (curve.GetStartPoint().Equals(oriSP))
            {
                curve.Start = newSp;
                moved = true;
            }
            if (curve.GetStartPoint().Equals(oriEP))
            {
                curve.Start = newEp;
                moved = true;
            }
            if (curve.GetEndPoint().Equals(oriEP))
            {
                curve.End = newEp;
                moved = true;
            }
            if (curve.GetEndPoint().Equals(oriSP))
            {
                curve.End = newSp;
                moved = true;
            }
            return moved;
        }

        /// <summary>
        /// Drops each new edge that runs along the push direction and for which cur.IsSEEquals
        /// holds, so a stretched loop edge is not doubled by a new one. Every entry is read as a
        /// Line3d.
        /// </summary>
        internal static void RemoveSameCurve(List<Curve3d> newCurves, Vector3 workSurfaceNormal, Curve3d cur)
        {
            for (int i = 0; i < newCurves.Count; i++)
            {
                if ((MathEx.FloatEQ(Math.Abs((newCurves[i] as Line3d).Dir.Dot(workSurfaceNormal)), 1, 1e-8))
                        && cur.IsSEEquals(newCurves[i]))
                {
                    // Stepping i back after RemoveAt keeps the next entry from being skipped.
                    newCurves.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Splices each curve in after the loop curve whose end touches it, reversing it when
        /// needed so the directions line up. The method calls itself while curves are still being
        /// placed. A curve that never touches the loop is left out.
        /// </summary>
        internal static void RemoveSameCurve(List<Curve3d> releatCurs, ref List<Curve3d> outerLoops)
        {
            // startCount tells whether this pass placed anything. Each curve attaches after the
            // first loop edge, in loop order, whose end equals either of its ends, and a curve
            // placed in one pass can give the next pass an end to attach to. A pass that places
            // nothing ends the recursion, so curves that never touch stay in releatCurs.
            int startCount = releatCurs.Count;
            for (int i = 0; i < releatCurs.Count; i++)
            {
                var sameCur = releatCurs[i];
                Vector3 sp = sameCur.Start;
                Vector3 ep = sameCur.End;
                var curve = outerLoops.Where(x => x.End.Equals(sp) || x.End.Equals(ep)).FirstOrDefault();
                if (curve != null)
                {
                    if (releatCurs.Contains(sameCur))
                    {
                        releatCurs.Remove(sameCur);
                        // i is stepped back because the placed curve was removed from the list
                        // being walked.
                        i--;
                    }
                    var ii = outerLoops.IndexOf(curve);
                    if (curve.End.Equals(ep))
                    {
                        sameCur.Reverse();
                    }
                    outerLoops.Insert(ii + 1, sameCur);
                }
            }
            if (releatCurs.Count != 0 && releatCurs.Count < startCount)
            {
                RemoveSameCurve(releatCurs, ref outerLoops);
                return;
            }
        }

        /// <summary>
        /// Returns [start, end, shifted start, shifted end], with the shift being normal * length.
        /// The first two are the curve's own Start and End objects when those are set; only a null
        /// Start or End falls back to the first or last point of GetPoints(1). The shifted points
        /// are new clones.
        /// </summary>
        internal static Vector3[] GetDrawingPoints(Curve3d interCurve, Vector3 workSurfaceNormal, double length)
        {
            var interCurve_sp = interCurve.Start ?? interCurve.GetPoints(1).FirstOrDefault();
            var interCurve_ep = interCurve.End ?? interCurve.GetPoints(1).LastOrDefault();

            var pushPullPlane_sp = interCurve_sp.Clone().AddScaledVector(workSurfaceNormal, length);
            var pushPullPlane_ep = interCurve_ep.Clone().AddScaledVector(workSurfaceNormal, length);
            return new Vector3[] { interCurve_sp, interCurve_ep, pushPullPlane_sp, pushPullPlane_ep };
        }

        /// <summary>
        /// Returns the faces of an Extrude3d built from the work surface along its normal by
        /// length, with the remaining constructor arguments passed as they stand.
        /// </summary>
        internal static ListEx<Surface3d> GetSurface(PlanarSurface3d workSurface, double length)
        {
            var extrude3D = new Extrude3d(workSurface, workSurface.Normal, length, 1, 1, 12);

            return extrude3D.CreateTopoModel().Surfaces;
        }
        /// <summary>
        /// 获取推拉的另一个面
        /// </summary>
        /// <param name="interCurve"></param>
        /// <param name="workSurfaceNormal"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private Surface3d GetCorrespondingSurface(Curve3d interCurve, Vector3 workSurfaceNormal, double length)
        {
            // A line edge gives a planar quad sp → ep → shifted ep → shifted sp, on the plane
            // through three of those points. For example, (0,0,0)-(4,0,0) pushed by (0,0,2) gives
            // corners (0,0,0), (4,0,0), (4,0,2), (0,0,2). An arc edge gives a
            // CylindricalSurface3d, and any other curve type gives null.
            Surface3d surface = null;
            if (interCurve is Line3d)
            {
                Vector3[] vs1 = GetDrawingPoints(interCurve, workSurfaceNormal, length);
                var interCurve_sp = vs1[0];
                var interCurve_ep = vs1[1];
                var pushPullPlane_sp = vs1[2];
                var pushPullPlane_ep = vs1[3];
                Line3d SL_1 = new Line3d(interCurve_sp, interCurve_ep);
                Line3d SL_2 = new Line3d(interCurve_ep, pushPullPlane_ep);
                Line3d SL_3 = new Line3d(pushPullPlane_ep, pushPullPlane_sp);
                Line3d SL_4 = new Line3d(pushPullPlane_sp, interCurve_sp);
                var outloop = new List<Curve3d>() { SL_1, SL_2, SL_3, SL_4 };
                surface = new PlanarSurface3d(new Plane().SetFromCoplanarPoints(interCurve_sp, pushPullPlane_ep, pushPullPlane_sp), outloop);
            }
            else if (interCurve is Arc3d)
            {
                var ea1 = interCurve;
                // ea1 is the arc edge object itself, and only the far arc is a moved clone.
                var ea2 = interCurve.Clone().Translate(workSurfaceNormal * length);
                ea2.Clone().Reverse();
                surface = new CylindricalSurface3d(ea1 as Arc3d, ea2 as Arc3d, false);
            }
            return surface;
        }

        /// <summary>
        /// 判断两条线是否包含
        /// </summary>
        /// <param name="interCurve"></param>
        /// <param name="releatedCurve"></param>
        internal static bool IsSEEquals(Curve3d interCurve, Curve3d releatedCurve)
        {
            // A curve whose Start is null gets its Start and End set from GetPoints(1), which
            // writes to releatedCurve.
            if (releatedCurve.Start == null)
            {
                var points = releatedCurve.GetPoints(1);
                releatedCurve.Start = points.FirstOrDefault();
                releatedCurve.End = points.LastOrDefault();
            }
            // True when both ends of releatedCurve lie on interCurve within 0.001 and exactly one
            // of them coincides with an end of interCurve. For interCurve (0,0,0)-(10,0,0), the
            // curve (0,0,0)-(4,0,0) gives true, (0,0,0)-(10,0,0) in either direction gives false,
            // and (2,0,0)-(4,0,0) gives false.
            if (interCurve.IsPointOn(releatedCurve.Start, 0.001)
                && interCurve.IsPointOn(releatedCurve.End, 0.001)
                && ((releatedCurve.Start.Equals(interCurve.Start) && !releatedCurve.End.Equals(interCurve.End))
                || (releatedCurve.End.Equals(interCurve.Start) && !releatedCurve.Start.Equals(interCurve.End))
                || (releatedCurve.Start.Equals(interCurve.End) && !releatedCurve.End.Equals(interCurve.Start))
                || (releatedCurve.End.Equals(interCurve.End) && !releatedCurve.Start.Equals(interCurve.Start))))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 终点与起点相连的两条线是同一条，由于进行了平移
        /// 导致他们不相同所以需要进行更正
        /// </summary>
        /// <param name="p"></param>
        /// <param name="matchP"></param>
        /// <param name="interFace"></param>
        internal static void DistancePoint1(Vector3 p, Vector3 matchP, Surface3d interFace)
        {
            // Moves each outer-loop edge that ends or starts at matchP to p. The end is checked
            // first, so each edge changes at most one end. Arc ends are set from GetPoints(1)
            // before the test.
            foreach (var curve in interFace.Profiles[0].OuterLoop)
            {
                if (curve is Arc3d)
                {
                    (curve as Arc3d).Start = (curve as Arc3d).GetPoints(1).FirstOrDefault();
                    (curve as Arc3d).End = (curve as Arc3d).GetPoints(1).LastOrDefault();
                }
                if (curve.End.Equals(matchP))
                {
                    curve.End = p;
                }
                else if (curve.Start.Equals(matchP))
                {
                    curve.Start = p;
                }
            }
        }
    }
}
