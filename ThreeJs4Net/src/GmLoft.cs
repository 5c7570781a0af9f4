/*
 * Sweeps a 2D outline, with its holes, along a path of curves and returns the wall triangles,
 * vertices and edge lines as a GmAttribute. generate splits the path into curves and uses
 * getConnectPoints to compute a joint section between each pair of adjacent curves. It then lofts
 * every curve between its two joint sections with loftCurve, so neighbouring curves share their
 * boundary sections. genSection stitches consecutive sections into walls, and for an open path
 * over a closed outline, close lets the first and last sections be capped. getPoint places points
 * so the path stays in the XY plane and the outline's X becomes height.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using Color = AlbeDor.MathLib.Color;

namespace ThreeJs4Net
{

    public class GmLoft : GmFace
    {
        /// <summary>
        /// Joint point found by intersect at non-line joints; curIndex and nextIndex tell loftCurve
        /// which interior samples of the curves before and after the joint lie past the crossing
        /// and must collapse onto this point, with -1 meaning none.
        /// </summary>
        private class InspVector3 : Vector3
        {
            public int curIndex;
            public int nextIndex;
        }

        /// <summary>
        /// Sections of one path curve in order along it, each a point list parallel to the outline
        /// points; isArc records whether the curve was a GmArc.
        /// </summary>
        private class PointArrExt
        {
            public bool isArc;
            public ListEx<ListEx<Vector3>> pointArr;
            public PointArrExt(bool _isArc, ListEx<ListEx<Vector3>> _pointArr)
            {
                isArc = _isArc;
                pointArr = _pointArr;
            }
        }

        /// <summary>
        /// Cap flags read by generate and set together through close.
        /// </summary>
        public bool fromFace = false;
        public bool toFace = false;

        public IGmPath outline;
        public GmPath path;
        /// <summary>
        /// Outline points are shifted by origin before lofting, so the outline point equal to
        /// origin is the one that lands on the path.
        /// </summary>
        public Vector3 origin;

        /// <summary>
        /// Leaves outline, path and origin unset, so they must be assigned before generate; every
        /// constructor registers the loft in gm.geometry.faces.
        /// </summary>
        public GmLoft(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            gm.geometry.faces.Add(this);
        }

        public GmLoft(GeometryMaker gm, string id, IGmPath outline, GmPath path, Vector3 origin)
        {
            this.gm = gm;
            this.id = id;
            this.outline = outline;
            this.path = path;
            this.origin = origin;
            gm.geometry.faces.Add(this);
        }

        /// <summary>
        /// Parses pathStr into a new GmPath under a random GUID id and puts origin at (originX,
        /// originY, 0).
        /// </summary>
        public GmLoft(GeometryMaker gm, string id, GmLoop outline, string pathStr, double originX, double originY)
        {
            this.gm = gm;
            this.id = id;
            this.outline = outline;
            var _pathId = System.Guid.NewGuid().ToString();
            path = new GmPath(gm,_pathId).parse(pathStr);
            origin = new Vector3(originX, originY, 0);
            gm.geometry.faces.Add(this);
        }

        /// <summary>
        /// Returns this for chaining; caps are built only when the outline is closed and the path
        /// is open.
        /// </summary>
        public GmLoft close(bool from, bool to)
        {
            fromFace = from;
            toFace = to;
            return this;
        }
        public override GmAttribute generate(GmSetting setting = null)
        {
            var points = new GmAttribute();
            //对每个点转换起始点坐标
            var ol_points = outline.toPoints();
            // Sub is applied to each outline point so origin becomes (0,0); getPoint then puts
            // that point exactly on the path.
            ol_points.ForEach(p => p.Sub(origin));
            var olCenter = outline.getCenter();

            //相同参数打断生成的多个外框线上的新重新排序
            var holesParr = new ListEx<List<PointArrExt>>();
            // Holes are read through a cast, so outline must be a GmLoop for generate to run.
            var holeArr = ((GmLoop)outline).holes;
            var pline = new List<PointArrExt>();
            var curves = path.genCurves().curves;
            // A single curve has no joints, so each of its sample points simply gets its own
            // section.
            if (curves.Length == 1)
            {
                var cur = curves[0];
                var isArc = cur is GmArc;
                var pt = loftCurve(ol_points, cur);
                pline.Add(new PointArrExt(isArc, pt));
                for (var j = 0; j < holeArr.Count; j++)
                {
                    var ps = holeArr[j].toPoints();
                    var pt2 = loftCurve(ps, curves[0]);
                    // Each hole gets a one-element list, which matches holesParr[h][curves.Length
                    // - 1] used by the end cap when curves.Length is 1.
                    holesParr.Push(new List<PointArrExt>() { new PointArrExt(isArc, pt2) });
                }
            }
            else
            {
                // J[i] is the joint section between curve i and the curve after it. A closed path
                // wraps the last curve to the first, giving curves.Length joints; an open path has
                // curves.Length - 1, e.g. three curves give J[0] and J[1].
                var J = new ListEx<ListEx<Vector3>>();
                // Joint sections per hole, keyed by hole index and filled in the same order as J.
                var holesJ = new Dictionary<int, ListEx<ListEx<Vector3>>>();
                ListEx<Vector3> preConnPoints, curConnPoints;
                for (var i = 0; i < curves.Length; i++)
                {
                    var cur = curves[i];
                    GmCurve next = null;
                    if (path.isClosed)
                    {
                        if (i == curves.Length - 1)
                        {
                            next = curves[0];
                        }
                        else
                        {
                            next = curves[i + 1];
                        }
                    }
                    else
                    {
                        if (i < curves.Length - 1)
                        {
                            next = curves[i + 1];
                        }
                    }
                    if (next != null)
                    {
                        var s = getConnectPoints(ol_points, cur, next, olCenter);
                        J.Push(s);
                        for (var j = 0; j < holeArr.Count; j++)
                        {
                            var ps = holeArr[j].toPoints();
                            var s2 = getConnectPoints(ps, cur, next, olCenter);
                            if (!holesJ.ContainsKey(j))
                            {
                                holesJ.Add(j, new ListEx<ListEx<Vector3>>());
                            }
                            holesJ[j].Push(s2);
                        }
                    }
                }
                preConnPoints = curConnPoints = null;
                // Each curve is lofted between the joint before it and the joint after it, so
                // adjacent curves end and start on the same section. On a closed path curve 0
                // starts at the last joint; on an open path the first curve has no start joint and
                // the last none at its end, and loftCurve builds those sections itself.
                for (var i = 0; i < curves.Length; i++)
                {
                    var cur = curves[i];
                    var isArc = cur is GmArc;
                    if (path.isClosed)
                    {
                        curConnPoints = J[i];
                        if (i == 0)
                        {
                            preConnPoints = J[J.Length - 1];
                        }
                        else
                        {
                            preConnPoints = J[i - 1];
                        }
                    }
                    else
                    {
                        // With three curves on an open path, curve 0 gets (null, J[0]), curve 1
                        // gets (J[0], J[1]) and curve 2 gets (J[1], null).
                        preConnPoints = i == 0 ? null : J[i - 1];
                        curConnPoints = i == curves.Length - 1 ? null : J[i];
                    }

                    var pt = loftCurve(ol_points, cur, preConnPoints, curConnPoints);
                    pline.Add(new PointArrExt(isArc, pt));
                }

                //处理hole
                if (holesJ.Count > 0)
                {
                    // Same pairing of joints as for the outline, applied to each hole's own joint
                    // sections.
                    foreach (var hole in holesJ)
                    {
                        var points2 = new List<PointArrExt>();
                        var ol_points2 = holeArr[hole.Key].toPoints();
                        var J2 = hole.Value;
                        for (var i = 0; i < curves.Length; i++)
                        {
                            var cur = curves[i];
                            var isArc = cur is GmArc;
                            if (path.isClosed)
                            {
                                curConnPoints = J2[i];
                                if (i == 0)
                                {
                                    preConnPoints = J2[J2.Length - 1];
                                }
                                else
                                {
                                    preConnPoints = J2[i - 1];
                                }
                            }
                            else
                            {
                                preConnPoints = i == 0 ? null : J2[i - 1];
                                curConnPoints = i == curves.Length - 1 ? null : J2[i];
                            }

                            var pt = loftCurve(ol_points2, cur, preConnPoints, curConnPoints);
                            points2.Add(new PointArrExt(isArc, pt));
                        }

                        holesParr.Push(points2);
                    }
                }
            }


            // Circles leave out the lengthwise edge lines in genSection.
            var isCicle = outline is GmCircle;
            // Each pair of consecutive sections becomes one band of wall. Outline lines are added
            // only for the first section of the first curve and the last section of the last
            // curve, so the two ends of the sweep are outlined once.
            for (var i = 0; i < pline.Count; i++)
            {
                ListEx<ListEx<Vector3>> ps = pline[i].pointArr;
                for (var j = 0; j < ps.Length - 1; j++)
                {
                    ListEx<Vector3> parr0 = ps[j];
                    ListEx<Vector3> parr1 = ps[j + 1];
                    GmAttribute points0 = genSection(parr0, parr1, false, isCicle);
                    if (i == 0 && j == 0)
                    {
                        points0.addLinePoints(parr0.ToArray());
                    }
                    // j + 1 == ps.Length - 1 marks the last pair in this curve, so parr1 is its
                    // final section.
                    if (i == pline.Count - 1 && j + 1 == ps.Length - 1)
                    {
                        points0.addLinePoints(parr1.ToArray());
                    }

                    points.merge(points0);
                }
            }
            for (var h = 0; h < holesParr.Count; h++)
            {
                var es = holesParr[h];
                for (var i = 0; i < es.Count; i++)
                {
                    var ps = es[i].pointArr;
                    for (var j = 0; j < ps.Length - 1; j++)
                    {
                        var parr0 = ps[j];
                        var parr1 = ps[j + 1];
                        // Hole walls pass isHole so their triangles are wound opposite to the
                        // outer walls.
                        var points0 = genSection(parr0, parr1, true, isCicle);
                        if (i == 0 && j == 0)
                        {
                            points0.addLinePoints(parr0.ToArray());
                        }
                        if (i == es.Count - 1 && j + 1 == ps.Length - 1)
                        {
                            points0.addLinePoints(parr1.ToArray());
                        }

                        points.merge(points0);
                    }
                }
            }
  

            //底盖和面盖
            if (outline.isClosed && ! path.isClosed)//保证原始图形封闭,垂直方向未封闭
            {
                if (fromFace || toFace)
                {
                    // The outline and its holes are triangulated once as a flat polygon and
                    // plane.index serves both caps, so each cap's vertex list must follow the same
                    // order: outline points first, then each hole in turn.
                    var polygon = new GmPolygon(ol_points);
                    for (var h = 0; h < holeArr.Count; h++)
                    {
                        var ol_points2 = holeArr[h].toPoints();
                        polygon.hole(new GmPolygon(ol_points2));
                    }
                    var plane = new GmPlane(polygon).generate(null);

                    if (fromFace)
                    {
                        var points0 = new ListEx<Vector3>();
                        // Start cap vertices: first section of the first curve, then the first
                        // section of each hole.
                        points0.AddRange(pline[0].pointArr[0]);
                        for (var h = 0; h < holeArr.Count; h++)
                        {
                            var pls = holesParr[h][0].pointArr;
                            points0.AddRange(pls[0]);
                        }
                        // The start and end caps pass opposite flags to genPlane.
                        points.merge(genPlane(plane.index, points0, false));
                    }
                    if (toFace)
                    {
                        var points0 = new ListEx<Vector3>();
                        var ps = pline[pline.Count - 1];
                        var pssq = ps.pointArr;
                        points0.AddRange(pssq[pssq.Count - 1]);
                        for (var h = 0; h < holeArr.Count; h++)
                        {
                            // Index curves.Length - 1 is the hole's last curve, and its last
                            // section is the hole's end ring.
                            var pls = holesParr[h][curves.Length - 1].pointArr;
                            points0.AddRange(pls[pls.Length - 1]);
                        }
                        points.merge(genPlane(plane.index, points0, true));
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// The outline's Y moves the point along the path normal and its X becomes Z; the Z of both
        /// the normal and the path point is not used. For outline (2, 3) at path point (10, 0, 0)
        /// with normal (0, 1, 0) the result is (10, 3, 2).
        /// </summary>
        private Vector3 getPoint(Vector3 outlinePoint, Vector3 pathPoint, Vector3 pathPointNormal)
        {
            return new Vector3(pathPoint.X + pathPointNormal.X * outlinePoint.Y, pathPoint.Y + pathPointNormal.Y * outlinePoint.Y
                , outlinePoint.X);
        }

        /// <summary>
        /// Builds a frame whose first axis is world Z (0,0,1) whatever preDir is passed, second
        /// axis Z cross the normalized direction, third axis that direction, positioned at pos. A
        /// pdir parallel to Z gives a zero cross product and so no usable side axis.
        /// </summary>
        public Matrix4 getMatrix(Vector3 pdir, Vector3 preDir, Vector3 pos)
        {
            preDir = new Vector3(0, 0, 1);
            var dir0 = pdir.Normalize().Clone();
            var left = preDir.Clone().Cross(dir0).Normalize();
            var mt = new Matrix4();
            mt.MakeBasis(preDir, left, dir0);
            mt.SetPosition(pos);
            return mt;
        }

        /// <summary>
        /// Works on a clone of the outline point; gm.util.getMatrix supplies the frame when preDir
        /// is null, otherwise getMatrix does.
        /// </summary>
        private Vector3 getNewPoint(Vector3 outlinePoint, Vector3 pathPoint, Vector3 pathDir, Vector3 preDir)
        {
            var relativelyPoint = outlinePoint.Clone();
            Matrix4 matrix = null;
            if (preDir == null)
            {
                matrix = gm.util.getMatrix(pathDir, pathPoint);
            }
            else
            {
                matrix = getMatrix(pathDir, preDir, pathPoint);
            }

            relativelyPoint.ApplyMatrix4(matrix);
            return relativelyPoint;
        }

        /// <summary>
        /// Applies getNewPoint to every outline point in order, keeping the result parallel to
        /// outlinePoints.
        /// </summary>
        private ListEx<Vector3> getNewPointsByPointNormal(ListEx<Vector3> outlinePoints, Vector3 pathPoint, Vector3 pdir, Vector3 preDir = null)
        {
            var points = new ListEx<Vector3>();
            for (var i = 0; i < outlinePoints.Count; i++)
            {
                var op = outlinePoints[i];
                var p = getNewPoint(op, pathPoint, pdir, preDir);
                points.Push(p);
            }

            return points;
        }

        /// <summary>
        /// Section at one path point: getPoint applied to each outline point in turn, so index k of
        /// the result matches outline point k, which genSection and the cap code rely on.
        /// </summary>
        private ListEx<Vector3> getPointsByPointNormal(ListEx<Vector3> outlinePoints, Vector3 pp, Vector3 pnor)
        {
            var points = new ListEx<Vector3>();
            for (var i = 0; i < outlinePoints.Count; i++)
            {
                var op = outlinePoints[i];
                points.Push(getPoint(op, pp, pnor));
            }

            return points;
        }

        /// <summary>
        /// 放样单条曲线
        /// </summary>
        /// <param name="outlinePoints"></param>
        /// <param name="pathCurve"></param>
        private ListEx<ListEx<Vector3>> loftCurve(ListEx<Vector3> outlinePoints, GmCurve pathCurve)
        {
            // Samples and normals are read at the same index, so both lists must have the same
            // length.
            var curvePoints = pathCurve.toPoints(gm, true);
            var normals = pathCurve.toNormals(gm, true);
            var l = new ListEx<ListEx<Vector3>>();
            for (var i = 0; i < curvePoints.Count; i++)
            {
                var p = curvePoints[i];
                var pn = normals[i];
                var pline = getPointsByPointNormal(outlinePoints, p, pn);
                l.Push(pline);
            }

            return l;
        }

        /// <summary>
        /// 原始点集内部所有点为放样配置点
        /// </summary>
        /// <param name="outlinePoints"></param>
        /// <param name="pathCurve"></param>
        /// <param name="preConnPoints"></param>
        /// <param name="curConnPoints"></param>
        /// <returns></returns>
        private ListEx<ListEx<Vector3>> loftCurve(ListEx<Vector3> outlinePoints, GmCurve pathCurve
            , ListEx<Vector3> preConnPoints, ListEx<Vector3> curConnPoints)
        {
            var pline = new ListEx<ListEx<Vector3>>();
            var curvePoints = pathCurve.toPoints(gm, true);
            var normals = pathCurve.toNormals(gm, true);
            //简单曲线
            var leg = curvePoints.Length;
            // A straight line needs only its two end sections: the joint sections when given, else
            // sections built at its first and last points.
            if (pathCurve is GmLine)
            {
                var dir0 = curvePoints[1].Clone().Sub(curvePoints[0]).Normalize();
                if (preConnPoints == null)
                {
                    preConnPoints = getPointsByPointNormal(outlinePoints, curvePoints[0], normals[0]);
                }
                if (curConnPoints == null)
                {
                    curConnPoints = getPointsByPointNormal(outlinePoints, curvePoints[leg - 1], normals[leg - 1]);
                }
                pline.Push(preConnPoints, curConnPoints);
            }
            else
            {
                if (preConnPoints == null)
                {
                    preConnPoints = getPointsByPointNormal(outlinePoints, curvePoints[0], normals[0]);
                }
                if (curConnPoints == null)
                {
                    curConnPoints = getPointsByPointNormal(outlinePoints, curvePoints[leg - 1], normals[leg - 1]);
                }
                pline.Push(preConnPoints);

                // Only joints from intersect hold InspVector3 points; smooth joints and line-line
                // mitres hold plain vectors and leave interior sections untouched. The first entry
                // decides for the whole section.
                var pcArr = preConnPoints[0] is InspVector3;
                var ccArr = curConnPoints[0] is InspVector3;
                // Interior samples only, indices 1 to length - 2, since both end sections come
                // from the joints.
                for (var i = 1; i < curvePoints.Length - 1; i++)
                {
                    var c = curvePoints[i];
                    var n = normals[i];
                    var pl = getPointsByPointNormal(outlinePoints, c, n);
                    //求自动配置的过渡点
                    if (pcArr)
                    {
                        for (var p = 0; p < preConnPoints.Length; p++)
                        {
                            var pre = preConnPoints[p] as InspVector3;
                            // pre.nextIndex counts this curve's samples that lie before the mitre
                            // point; nextIndex 2, for example, collapses samples 1 and 2 onto the
                            // joint point for that outline index, so the wall does not fold back
                            // past the corner.
                            if (pre != null && pre.nextIndex >= 0 && i <= pre.nextIndex)
                            {
                                pl[p].Copy(pre);
                            }
                        }
                    }

                    if (ccArr)
                    {
                        for (var p = 0; p < preConnPoints.Length; p++)
                        {
                            var cur = curConnPoints[p] as InspVector3;
                            // Trailing sections from curIndex on are overwritten with the
                            // incoming mitre point. A null entry here, from a failed intersect,
                            // would throw.
                            if (cur.curIndex > 0 && i >= cur.curIndex)
                            {
                                pl[p].Copy(cur);
                            }
                        }
                    }
                    // Interior sections sit between the start and end sections, giving one section
                    // per curve sample.
                    pline.Push(pl);
                }

                pline.Push(curConnPoints);
            }

            return pline;
        }

        /// <summary>
        /// 延伸到某一点
        /// </summary>
        /// <param name="start">起始点</param>
        /// <param name="end">结束点</param>
        /// <param name="length">长度</param>
        /// <returns></returns>
        public Vector3 extend(Vector3 start, Vector3 end, double length = 1000)
        {
            // Returns the point length units beyond end along the start-to-end direction; start
            // (0,0,0), end (1,0,0) and the default 1000 give (1001,0,0).
            var dic = new Vector3().SubVectors(end, start).Normalize();
            return end.Add(dic.MulScalar(length));
        }

        /// <summary>
        /// 生成衔接区域
        /// </summary>
        /// <param name="outlinePoints"></param>
        /// <param name="cur"></param>
        /// <param name="next"></param>
        /// <param name="outLineCenter"></param>
        /// <returns></returns>
        private ListEx<Vector3> getConnectPoints(ListEx<Vector3> outlinePoints, GmCurve cur, GmCurve next, Vector3 outLineCenter)
        {
            ListEx<Vector3> points = null;
            var curPoints = cur.toPoints(gm, true);
            var curNormals = cur.toNormals(gm, true);

            var nextPoints = next.toPoints(gm, true);
            var nextNormals = next.toNormals(gm, true);

            var spoint = curPoints[0];
            var epoint = curPoints[curPoints.Length - 1];
            var enor = curNormals[curPoints.Length - 1];

            var spoint1 = nextPoints[0];
            var epoint1 = nextPoints[nextPoints.Length - 1];
            var enor1 = nextNormals[0];

            var dir0 = epoint.Clone().Sub(spoint).Normalize();
            var dir1 = epoint1.Clone().Sub(spoint1).Normalize();
            //平滑链接
            if (GeoUtil.Vec3EQ(enor, enor1))
            {
                // Equal normals at the joint mean the curves meet smoothly, so the plain section
                // at the end of cur serves as the joint.
                return getPointsByPointNormal(outlinePoints, epoint, enor);
            }
            else
            {
                //默认使用直线求交的方式
                if (cur is GmLine && next is GmLine)
                {
                    points = new ListEx<Vector3>();
                    foreach (var op in outlinePoints)
                    {
                        var o0 = getPoint(op, spoint, enor);
                        var o1 = getPoint(op, epoint, enor);
                        var o2 = getPoint(op, spoint1, enor1);
                        var o3 = getPoint(op, epoint1, enor1);
                        var l1 = extend(o3, o2);
                        var l0 = extend(o0, o1);
                        // For each outline point both lines are offset by op.Y along their own
                        // normals and the two infinite lines are intersected in XY, giving the
                        // mitre corner, with height op.X as in getPoint.
                        gm.util.lineIntersecLine(o0.X, o0.Y, o1.X, o1.Y, o2.X, o2.Y, o3.X, o3.Y, out double cx, out double cy);
                        points.Push(new Vector3(cx, cy, op.X));
                    }
                }
                else//所有自定义
                {
                    // For any other pair, each outline point's offset polyline is sampled along
                    // both curves and searched for a crossing. drawLines and addSphere only add
                    // markers when gm.scene is set.
                    drawLines(curPoints, 0x00FF00);
                    drawLines(nextPoints, 0x00FF00);
                    var curLine = new ListEx<ListEx<Vector3>>();
                    var nextLine = new ListEx<ListEx<Vector3>>();
                    foreach (var op in outlinePoints)
                    {
                        var lis0 = new ListEx<Vector3>();
                        for (var i = 0; i < curPoints.Length; i++)
                        {
                            spoint = curPoints[i];
                            enor = curNormals[i];
                            var o0 = getPoint(op, spoint, enor);
                            lis0.Push(o0);
                            addSphere(o0, 0x00ff00, 1);
                        }
                        // The current polyline is extended 1000 units past its last sample, so a
                        // crossing just beyond the end of the curve is still found.
                        var last0 = extend(lis0[lis0.Length - 2], lis0[lis0.Length - 1].Clone(), 1000);
                        lis0.Push(last0);
                        curLine.Push(lis0);
                        drawLines(lis0);

                        var lis1 = new ListEx<Vector3>();
                        for (var i = 0; i < nextPoints.Length; i++)
                        {
                            spoint1 = nextPoints[i];
                            enor1 = nextNormals[i];
                            var o0 = getPoint(op, spoint1, enor1);
                            lis1.Push(o0);
                            addSphere(o0, 0x00ff00, 1);
                        }
                        //极值上的生成的点需要光滑的继承下去
                        var last1 = extend(lis1[1], lis1[0].Clone(), 1000);
                        // The next polyline is extended 1000 units before its first sample;
                        // inserting at index 0 shifts its samples by one, which intersect allows
                        // for when it reports nextIndex.
                        lis1.Insert(0, last1);
                        nextLine.Push(lis1);
                        drawLines(lis1);
                    }
                    points = new ListEx<Vector3>();
                    var leg1 = curLine.Length;
                    for (var i = 0; i < leg1; i++)
                    {
                        // An entry stays null when no crossing is found; otherwise it is an
                        // InspVector3 carrying the indices that loftCurve uses.
                        var ip = intersect(curLine[i], nextLine[i], out int curIndex, out int nextIndex);
                        if (ip != null)
                        {
                            addSphere(ip, 0xff0000, 1);
                        }
                        points.Push(ip);
                    }
                    //并不需要布尔运算求交集，直接链接起来补充几何面
                }
            }

            return points;
        }

        /// <summary>
        /// Marker only: adds a small sphere to gm.scene when a scene is attached and does nothing
        /// otherwise, so it never changes the returned geometry.
        /// </summary>
        private void addSphere(Vector3 v, int color = 0xff0000, double size = 2)
        {
            if (gm.scene != null)
            {
                var uvseg = 6;
                var mesh = new Mesh(new SphereGeometry(size, uvseg, uvseg), new MeshBasicMaterial { color = new Color(color) });
                mesh.position.Copy(v);
                gm.scene.Add(mesh);
            }
        }

        /// <summary>
        /// Marker only: adds the polyline to gm.scene when a scene is attached, without touching
        /// the returned geometry.
        /// </summary>
        private void drawLines(ListEx<Vector3> points, int color = 0xff0000)
        {
            if (gm.scene != null)
            {
                var geometry = new BufferGeometry();
                geometry.setFromPoints(points);
                LineSegments line = new LineSegments(geometry, new Material[]
                {
                    new LineBasicMaterial(){color=new Color(color)}
                });
                gm.scene.Add(line);
            }
        }

        /// <summary>
        /// 两段线求交
        /// </summary>
        /// <param name="pline1"></param>
        /// <param name="pline2"></param>
        /// <returns></returns>
        private InspVector3 intersect(ListEx<Vector3> pline1, ListEx<Vector3> pline2, out int curIndex, out int nextIndex)
        {
            // Segments of pline1 are scanned backwards from its extended end and segments of
            // pline2 forwards from its extended start, so the first hit is the crossing nearest
            // the joint.
            curIndex = nextIndex = -1;
            var leg = System.Math.Min(pline1.Length, pline2.Length);
            for (var i = pline1.Length - 1; i > 0; i--)
            {
                var cp = pline1[i];
                var np = pline1[i - 1];
                var curx = cp.X;
                var cury = cp.Y;
                var nextx = np.X;
                var nexty = np.Y;
                for (var j = 0; j < pline2.Length - 1; j++)
                {
                    var cp2 = pline2[j];
                    var np2 = pline2[j + 1];
                    var curx2 = cp2.X;
                    var cury2 = cp2.Y;
                    var nextx2 = np2.X;
                    var nexty2 = np2.Y;
                    if (gm.util.lineIntersecLine(curx2, cury2, nextx2, nexty2, curx, cury, nextx, nexty, out double x, out double y))
                    {
                        // Segment i spans pline1[i-1] to pline1[i], so current samples from i on
                        // lie past the crossing, and the extension segment gives -1. pline2[0] is
                        // the inserted extension, so segment j covers next samples j-1 to j; j = 3
                        // gives nextIndex 2, marking samples 0 to 2 as before the crossing. Z is
                        // shared by the whole polyline.
                        return new InspVector3() { X = x, Y = y, Z = cp.Z, curIndex = i == pline1.Length - 1 ? -1 : i, nextIndex = j == 0 ? -1 : j - 1 };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the wall between two equal-length sections with one quad per outline edge: p0 and
        /// p0n lie on parr0, p1 and p1n on parr1, and index k on both belongs to the same outline
        /// point.
        /// </summary>
        private GmAttribute genSection(ListEx<Vector3> parr0, ListEx<Vector3> parr1, bool isHole = false, bool isCicle = false)
        {
            var points0 = new GmAttribute();
            var leg = parr0.Length;
            for (var i = 0; i < leg; i++)
            {
                var p0 = parr0[i];
                var p1 = parr1[i];
                Vector3 p0n, p1n;
                // For a closed outline the last point pairs with point 0 to close the ring; an
                // open outline stops before this wrap.
                if (i == leg - 1)
                {
                    p0n = parr0[0];
                    p1n = parr1[0];
                }
                else
                {
                    p0n = parr0[i + 1];
                    p1n = parr1[i + 1];
                }

                if (!outline.isClosed && i == leg - 1)
                {
                    break;
                }
                // Points collapsed by loftCurve are copies of the same joint point, so one
                // collapsed side turns the quad into a triangle and two collapsed sides drop it.
                if (!p0.Equals(p1) || !p0n.Equals(p1n))
                {
                    // Local indices 0 to 3 stand for p0, p0n, p1n and p1 in the order addPoints
                    // receives them; with p0 equal to p1, index 3 is left out.
                    if (p0.Equals(p1))
                    {
                        if (sideTurned)
                        {
                            points0.addIndics(new int[] { 0, 2, 1 });
                        }
                        else
                        {
                            points0.addIndics(new int[] { 0, 1, 2 });
                        }
                    }
                    else if (p0n.Equals(p1n))
                    {
                        // With p0n equal to p1n, index 2 is left out instead.
                        if (sideTurned)
                        {
                            points0.addIndics(new int[] { 0, 3, 1 });
                        }
                        else
                        {
                            points0.addIndics(new int[] { 0, 1, 3 });
                        }
                    }
                    else
                    {
                        if (sideTurned)
                        {
                            // sideTurned reverses the winding of every triangle.
                            points0.addIndics(new int[] { 0, 2, 1, 0, 3, 2 });
                        }
                        else
                        {
                            points0.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                        }
                    }

                    points0.addPoints(p0, p0n, p1n, p1);
                    if (!isCicle)
                    {
                        // Lengthwise edge line along outline point i, left out for circles.
                        points0.addLinePoints(p0, p1);
                    }
                }
            }
            if (isHole)
            {
                // Swapping the first and third index of each triangle reverses its winding, so
                // hole walls face the other way; only this band's indices change, since points0 is
                // new.
                for (var i = 0; i < points0.index.Count; i += 3)
                {
                    var n = points0.index[i];
                    points0.index[i] = points0.index[i + 2];
                    points0.index[i + 2] = n;
                }
            }

            return points0;
        }
    }
}
