/*
 * Builds a prism-like solid by sweeping a path along a direction for a given length. Each instance
 * adds itself to the owning GeometryMaker's face list as soon as it is constructed. generate reads
 * the path's points and calls genExt once for the outer profile and once for each hole of a GmLoop
 * to build the side walls. For closed paths it then adds a start cap, an end cap or both, using
 * GmPlane and the flags set through close. The cap winding is chosen from the first side quad and
 * the first three profile points, so the side walls must be built before the caps.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    //拉伸体
    public class GmExtrude : GmFace
    {
        /// <summary>
        /// When true, generate adds a cap over the unshifted profile; when false, that end stays
        /// open.
        /// </summary>
        public bool fromFace;
        /// <summary>
        /// When true, generate adds a cap over the profile after it is shifted by dir times length.
        /// </summary>
        public bool toFace;
        public IGmPath path;
        /// <summary>
        /// dir is multiplied by length to give the sweep offset and is not normalized here, so its
        /// own magnitude also scales the extrusion.
        /// </summary>
        public Vector3 dir;
        public double length;
        //构造拉伸体
        public GmExtrude(GeometryMaker gm, string id): base(){
            this.gm = gm;
            this.id = id;
            // Adding the instance to faces here means it takes part in
            // GmGeometry.getBufferGeometry with no further call.
            this.gm.geometry.faces.Add(this);
        }
        public GmExtrude(GeometryMaker gm,string id, IGmPath path, Vector3 dir, double length): base()
        {
            this.gm = gm;
            this.id = id;
            this.path = path;
            this.dir = dir;
            this.length = length;
            this.gm.geometry.faces.Add(this);
        }
        public GmExtrude(GeometryMaker gm, string id, IGmPath path, double dirX, double dirY, double dirZ, double length) : base()
        {
            this.gm = gm;
            this.id = id;
            this.path = path;
            this.dir = new Vector3(dirX, dirY, dirZ);
            this.length = length;
            this.gm.geometry.faces.Add(this);
        }
        //设置是否封口面
        public GmExtrude close(bool from, bool to)
        {
            // close returns the same instance so the call can be chained after construction.
            this.fromFace = from;
            this.toFace = to;
            return this;
        }
        //生成拉伸圆柱面属性
        GmAttribute genExt(ListEx<Vector3> points,Vector3 ofs,bool isHole)
        {
            // genExt builds one side wall by pairing every profile point with a copy shifted by
            // ofs, so each neighbouring pair and its two copies form a quad of two triangles. On a
            // closed path the last quad wraps from the last point back to the first, so n points
            // give n quads; an open path gives n − 1. For example, a closed square of 4 points
            // adds 16 vertices and 8 triangles.
            GmAttribute attribute = new GmAttribute();
            ListEx<Vector3> exPoints = new ListEx<Vector3>();
            points.ForEach((p) => {
                // Clone leaves the original profile points unchanged when the offset is added.
                exPoints.Add(p.Clone().Add(ofs));
            });
            applyTransform(points);
            applyTransform(exPoints);
            bool hasCurve = false;
            // Circle and ellipse profiles are flagged here so that no vertical edge lines are
            // emitted for them below.
            if (this.path is GmCircle || this.path is GmEllipse) hasCurve = true;
            for (int i = 0; i < points.Length; ++i)
            {
                Vector3 p0 = points[i];
                Vector3 p1 = i + 1 >= points.Length ? points[0] : points[i + 1];
                Vector3 p01 = exPoints[i];
                Vector3 p11 = (i + 1) >= exPoints.Length ? exPoints[0] : exPoints[i + 1];
                // On an open path the last point has no following neighbour to form a quad, so
                // only the shifted outline is recorded before the loop ends.
                if (!path.isClosed && i == (points.Length - 1))
                {
                    attribute.addLinePoints(exPoints.ToArray());
                    break;
                }
                // Holes use the reverse winding of the outer wall, so their triangles face the
                // opposite way.
                if (isHole)
                {
                    attribute.addIndics(new int[] { 2, 1, 0, 3, 2, 0 });
                }
                else
                {
                    attribute.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                }
                // The indices 0 to 3 set just above refer to these four points in this order: p0,
                // p1, the shifted p1 and the shifted p0.
                attribute.addPoints(new Vector3[] { p0, p1, p11, p01 });
                if(!hasCurve)attribute.addLinePoints(new Vector3[] { p0, p01 });
                // The base outline is added once, on the first pass, and the shifted outline once,
                // on the last pass.
                if (i == 0) attribute.addLinePoints(points.ToArray());
                if (i == points.Length - 1) attribute.addLinePoints(exPoints.ToArray());
            }
            return attribute;
        }
        public override GmAttribute generate(GmSetting setting = null)
        {
            // When sideTurned is set the points are reversed, which flips the winding of the side
            // walls built below.
            ListEx<Vector3> points = path.toPoints();
            if (this.sideTurned)
            {
                points.Reverse();
            }
            ListEx<Vector2> point2ds = new ListEx<Vector2>();
            points.ForEach((o) => {
                point2ds.Push(new Vector2[] { new Vector2(o.X, o.Y) });
            });
            // The orientation test looks only at the XY projection. Its result later stops reverse
            // from being set for the caps.
            bool isHole = GmUtility.isRevese(point2ds);
            // For example, dir (0,0,1) with length 5 gives ofs (0,0,5), the shift from the base to
            // the top.
            Vector3 ofs = new Vector3().Copy(this.dir).MulScalar(this.length);
            GmAttribute attribute = new GmAttribute();
            // ext is kept in its own variable because its first vertices are read again below to
            // choose the cap winding.
            GmAttribute ext = genExt(points, ofs, false);
            attribute.merge(ext);
            ListEx<ListEx<Vector3>> holes = null;
            // Only GmLoop paths carry holes. Each hole gets its own side wall with reversed
            // winding and is also stored for the caps.
            if (path is GmLoop && (path as GmLoop).holes.Count > 0)
            {
                holes = new ListEx<ListEx<Vector3>>();
                foreach (GmLoop hole in (path as GmLoop).holes)
                {
                    ListEx<Vector3> pts = hole.toPoints();
                    if (this.sideTurned)
                    {
                        pts.Reverse();
                    }
                    holes.Push(pts);
                    GmAttribute extend = genExt(pts, ofs, true);
                    attribute.merge(extend);
                }
            }
            // The smooth scope is added after all side walls are merged and before any cap is
            // merged.
            if ((path is GmCircle || path is GmEllipse))
            {
                attribute.addSmoothScope();
            }
            if (path.isClosed)
            {
                bool reverse = false;
                // position is a flat x,y,z array. Offset 0 is the first vertex (p0 of the first
                // quad) and offset 9 is the fourth vertex (its shifted copy), so dir is the sweep
                // direction as it is after the transform.
                Vector3 normal = new Vector3(0, 0, 0).FromArray(ext.position.ToArray(), 0);
                Vector3 dir = new Vector3(0, 0, 0).FromArray(ext.position.ToArray(), 9)
                    .Clone().Sub(normal).Normalize();
                if (0 < points.Count)
                {
                    Vector3 v0 =points[0];
                    Vector3 v1 = points[1];
                    Vector3 v2 = points[2];
                    Vector3 v01 = v1.Clone().Sub(v0).Normalize();
                    Vector3 v12 = v2.Clone().Sub(v1).Normalize();
                    // t is the normal of the plane through the first three profile points. A
                    // positive dot product with the sweep direction, on a profile not flagged by
                    // the orientation test, sets reverse. reverse turns the start cap and leaves
                    // the end cap unturned.
                    Vector3 t = v01.Cross(v12).Normalize();
                    if (dir.Clone().Dot(t) > 0 && !isHole)
                    {
                        reverse = true;
                    }
                }
                // The profile is read again from the path before the cap polygon is built.
                points = path.toPoints();
                
                GmPolygon plg = new GmPolygon(points);
                if (holes != null)
                {
                    foreach (GmLoop hole in (path as GmLoop).holes)
                    {
                        ListEx<Vector3> pts = hole.toPoints();
                        // Each hole of the loop is cut out of the cap polygon.
                        plg.hole(new GmPolygon(pts));
                    }
                }
                if (fromFace)
                {
                    // Each cap gets its own clone of the polygon, so the two caps never share one.
                    GmAttribute greatFront = new GmPlane(plg.clone())
                    {
                        transform = this.transform,
                        sideTurned = reverse
                    }.generate();
                    attribute.merge(greatFront);
                    if ((path is GmCircle)) attribute.addPlaneScope();
                }
                if (toFace)
                {
                    GmPlane plane = new GmPlane(plg.clone());
                    // The end cap takes the side opposite to the start cap, so the two ends of the
                    // solid face opposite ways.
                    plane.sideTurned = !reverse;
                    // The shift is applied before this extrude's transform is appended. This
                    // matches the side walls, where the points are shifted first and transformed
                    // afterwards.
                    plane.offset(ofs);
                    if (this.transform != null) plane.transform.addTransform(this.transform);
                    GmAttribute greatBack = plane.generate();

                    attribute.merge(greatBack);
                    if ((path is GmCircle)) attribute.addPlaneScope();
                }
            }
            return attribute;
        }
    }
}
