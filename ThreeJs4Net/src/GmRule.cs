/*
 * Builds a ruled surface between a bottom path and a top outline and returns its triangles and
 * edge lines as a GmAttribute. generate chooses one of three ways to get the top: pull the bottom
 * points toward an apex, resample topPath with bottomPath's division counts, or divide both paths
 * by divUnitLength. genSection then joins the bottom and top points that share an index. Each
 * constructor adds the face to the owning geometry.
 */
using System;
using System.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmRule : GmFace
    {
        bool fromFace;
        bool toFace;

        double height;

        /// <summary>
        /// Set only by the coordinate constructor and null otherwise; generate uses this to choose
        /// apex mode.
        /// </summary>
        Vector3 point;

        IGmPath topPath;
        IGmPath bottomPath;
        bool sameShape;
        double divUnitLength;

        public GmRule(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
            this.gm.geometry.faces.Add(this);
        }
        public GmRule(GeometryMaker gm, string id, IGmPath topPath, double topHeight, IGmPath bottomPath, bool sameShape, double divUnitLength)
        {
            this.gm = gm;
            this.id = id;
            this.topPath = topPath;
            this.height = topHeight;
            this.bottomPath = bottomPath;
            this.sameShape = sameShape;
            this.divUnitLength = divUnitLength;
            this.gm.geometry.faces.Add(this);
        }
        public GmRule(GeometryMaker gm, string id, double pointX, double pointY, double pointZ, double height, IGmPath bottomPath)
        {
            this.gm = gm;
            this.id = id;
            this.bottomPath = bottomPath;
            this.point = new Vector3(pointX, pointY, pointZ);
            this.height = height;
            this.gm.geometry.faces.Add(this);
        }
        public GmRule close(bool from, bool to)
        {
            this.fromFace = from;
            this.toFace = to;
            return this;
        }

        public override GmAttribute generate(GmSetting setting = null)
        {

            var faceShape = new ListEx<ListEx<Vector3>>();
            var bottomPoints = new ListEx<Vector3>();
            var topPoints = new ListEx<Vector3>();
            if (this.point != null)
            {
                bottomPoints = bottomPath.toPoints();
                topPoints = new ListEx<Vector3>();
                // The fraction of the way from each bottom point to the apex, capped at 1. For
                // example, apex Z 100 with height 40 gives 0.4, so bottom (0,0,0) with apex
                // (10,0,100) gets top (4,0,40).
                var bottomIncreaseAngle = this.height / this.point.Z;
                if (bottomIncreaseAngle > 1)
                    bottomIncreaseAngle = 1;
                for (var i = 0; i < bottomPoints.Length; i++)
                {
                    var bouttomPoint = bottomPoints[i];
                    var bouttomNewPoint = new Vector3().SubVectors(point, bouttomPoint);
                    var distanceBottomToTop = bouttomNewPoint.Length();

                    //(point - bouttom).normalize();
                    var xyIncMid = (bouttomNewPoint.DivScalar(distanceBottomToTop));
                    var xyInc = xyIncMid.MulScalar(distanceBottomToTop * bottomIncreaseAngle);
                    var topPoint = new Vector3().AddVectors(bouttomPoint, xyInc);
                    topPoints.Push(topPoint);
                }
            }
            else if (sameShape)//是同形情况 高度处理
            {
                bottomPoints = bottomPath.toPoints();
                // topPath takes bottomPath's division counts so both yield matching point counts,
                // which genSection needs because it pairs points by index.
                int[] divL = bottomPath.getDivCount();
                topPath.setDivCount(divL);
                topPoints = topPath.toPoints();
                topPoints.ForEach(p => p.Z = this.height);
            }
            else//不同形 需要topPath转换 先处理上方topPath 達到与bottomPath相同数量面数
            {
                bottomPoints = bottomPath.toDivPoints(this.divUnitLength);
                int[] divL = bottomPath.getDivCount();
                topPath.setDivCount(divL);
                topPoints = topPath.toDivPoints(this.divUnitLength);
                topPoints.ForEach(p => p.Z = this.height);

            }
            var geo = new GmAttribute();
            var sectionGeo = this.genSection(bottomPoints, topPoints);
            geo.merge(sectionGeo);
            // Caps are added only when the bottom path is closed: the bottom cap uses bottomPoints
            // and the top cap uses topPoints.
            if (bottomPath.isClosed)
            {
                if (this.fromFace || this.toFace)
                {
                    if (fromFace)
                    {
                        var fromFaceGeo = new GmPlane(new GmPolygon(bottomPoints)).generate();
                        geo.merge(fromFaceGeo);
                    }
                    if (toFace)
                    {
                        // The top cap is flipped so it faces away from the bottom cap. Its points
                        // already sit at the top of the side surface.
                        var toFaceGeo = new GmPlane(new GmPolygon(topPoints)).turnSide().generate();
                        geo.merge(toFaceGeo);
                    }
                }
            }
            // Flat positions are unpacked into vectors so applyTransform can run on them, then
            // packed back as x,y,z triples; line positions are handled the same way.
            var simplePoints = new ListEx<Vector3>();
            for (int i = 0; i < geo.position.Length; i += 3)
            {
                var v = new Vector3(geo.position[i], geo.position[i + 1], geo.position[i + 2]);
                simplePoints.Push(v);
            }
            var simpleLinePoints = new ListEx<Vector3>();
            for (int i = 0; i < geo.linePoistions.Length; i += 3)
            {
                var v = new Vector3(geo.linePoistions[i], geo.linePoistions[i + 1], geo.linePoistions[i + 2]);
                simpleLinePoints.Push(v);
            }
            applyTransform(simplePoints);
            applyTransform(simpleLinePoints);
            geo.position = new ListEx<double>();
            for (int i = 0; i < simplePoints.Count; i++)
            {
                var v = simplePoints[i];
                geo.position.Push(new double[] { v.X, v.Y, v.Z });
            }
            geo.linePoistions = new ListEx<double>();
            for (int i = 0; i < simpleLinePoints.Count; i++)
            {
                var v = simpleLinePoints[i];
                geo.linePoistions.Push(new double[] { v.X, v.Y, v.Z });
            }
            return geo;
        }
        /// <summary>
        /// For each i it forms q = bottom[i], p = bottom[i+1], r = top[i+1], s = top[i], with the
        /// last index wrapping to 0. parr1 needs at least as many points as parr0.
        /// </summary>
        private GmAttribute genSection(ListEx<Vector3> parr0, ListEx<Vector3> parr1)
        {
            var geo = new GmAttribute();
            //获取第二排多边形的点 和当前称q
            var pL = parr0.Length;
            for (int i = 0; i < pL; i++)
            {
                var faceParr0p0 = parr0[i];//q
                var faceParr1p0 = parr1[i];//s
                Vector3 faceParr0p1;
                Vector3 faceParr1p1;
                if (i == pL - 1)
                {
                    faceParr0p1 = parr0[0];//p
                    faceParr1p1 = parr1[0];//r
                }
                else
                {
                    faceParr0p1 = parr0[i + 1];//p
                    faceParr1p1 = parr1[i + 1];//r
                }

                // For an open path the wrap-around quad is dropped and the loop ends at the last
                // index.
                if (bottomPath.isClosed == false)
                {
                    if (i == parr0.Length - 1) //若去掉之后曲线不是封闭的，那么去掉).
                    {
                        break;
                    }
                }
                //去重 q p/ s r为同一个点
                if (faceParr0p0.Equals(faceParr1p0) && faceParr0p1.Equals(faceParr1p1))
                {
                    continue;
                }
                //q s p为共面点 2被前3次要添加
                if (faceParr0p0.Equals(faceParr1p0))
                {
                    if (sideTurned)
                    {
                        geo.addIndics(new int[] { 0, 2, 1 });
                    }
                    else
                    {
                        geo.addIndics(new int[] { 0, 1, 2 });
                    }
                }
                else if (faceParr0p1.Equals(faceParr1p1))
                {
                    if (sideTurned)
                    {
                        geo.addIndics(new int[] { 0, 3, 1 });
                    }
                    else
                    {
                        geo.addIndics(new int[] { 0, 1, 3 });
                    }
                }
                else
                {
                    if (sideTurned)
                    {
                        geo.addIndics(new int[] { 0, 2, 1, 0, 3, 2 });
                    }
                    else
                    {
                        geo.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                    }
                }
                geo.addPoints(new Vector3[] { faceParr0p0, faceParr0p1, faceParr1p1, faceParr1p0 });
                // Each segment adds its vertical edge q-s; the first pass also adds the whole
                // bottom outline and the last pass the whole top outline.
                geo.addLinePoints(new Vector3[] { faceParr0p0, faceParr1p0 });
                if (i == 0)
                {
                    geo.addLinePoints(parr0.ToArray());
                }
                if (i == pL - 1)
                {
                    geo.addLinePoints(parr1.ToArray());
                }
            }
            return geo;
        }
    }
}
