/*
 * Holds a polygon as world points with the plane through its first three, and optionally as points
 * projected onto a work plane, with 2D and 3D bounding boxes built lazily and cached. Reset and
 * Reset2 replace the two point sets and clear the matching cache, while ProjectToPlane and
 * projectToWorld rebuild one set from the other. IsBack and SplitTriangle test a view direction or
 * another triangle against the stored plane. Every instance takes a sequential Id from a counter
 * shared across threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class Polygon
    {
        /// <summary>
        /// Shared counter, read and incremented only under lockObj in the private constructor, so
        /// concurrent constructions never receive the same Id.
        /// </summary>
        private static int IdIndex { get; set; } = 1;
        public  static object lockObj = new object();
        public int Id;
        public ListEx<Vector3> Points;
        public ListEx<Vector23D> PrjPoints;
        public Plane Plane;
        Box2 _box2 = null;
        Box3 _box3 = null;
        public Box2 Box2
        {
            get
            {
                // Built once from PrjPoints and reused; changing PrjPoints in place leaves it
                // stale until UpdateBox2 or Reset2 clears it.
                if (_box2 == null)
                    _box2 = new Box2().SetFromPoints(PrjPoints.ToArray());
                return _box2;
            }
        }
        public Box3 Box3
        {
            get
            {
                // Cached like Box2, but only Reset clears it.
                if (_box3 == null)
                    _box3 = new Box3().SetFromPoints(Points);
                return _box3;
            }
        }
        public WorkPlane PrjPlane;//Project Plane
        public JsObj<object> Ext;

        public Polygon From;
        public ShapeObject shape;
        public object geo; //ShapeObject对应的基本几何,可能是Box2
        public PolygonType Type;
        public bool GenWipeOutRegion;
        public bool HaveArea = true; //小面积平面防止大法向量面，那样不稳定
        /// <summary>
        /// Math.PI / 1800 radians is 0.1 degree, the default tolerance for IsBack.
        /// </summary>
        const double BackEps = Math.PI / 1800;//0.1度的背对弧度值
        /// <summary>
        /// Every public constructor chains here, so each polygon gets an Id and an empty Ext.
        /// </summary>
        private Polygon()
        {
            lock (lockObj)//线程锁
            {
                Id = IdIndex++;
            }
            Ext = new JsObj<object>();
        }
        public Polygon(ListEx<Vector3> points):this()
        {
            // A null or empty list leaves Points and Plane null, and IsBack then returns false.
            if (points != null && points.Count > 0)
                Reset(points);
        }
        public Polygon(ListEx<Vector3> points,ListEx<Vector23D> prjPoints) : this()
        {
            if (points != null && points.Count > 0)
                Reset(points);
            Reset2(prjPoints);
        }
        /// <summary>
        /// A polygon known only by its projected points; projectToWorld gives it world points.
        /// </summary>
        public Polygon(ListEx<Vector23D> points) : this(null, points)
        {
        }
        public Polygon(Vector3 p0, Vector3 p1, Vector3 p2) : this(new ListEx<Vector3>() { p0, p1, p2 })
        {

        }
        public void UpdateBox2()
        {
            _box2 = null;
        }
        public void Reset(ListEx<Vector3> points)
        {
            Points = points; 
            // Needs at least three points; the plane comes from the first three only.
            var p0 = Points[0];
            var p1 = Points[1];
            var p2 = Points[2];
            Plane = new Plane().SetFromCoplanarPoints(p0, p1, p2);
            var dir = Plane.Normal;
            // Flags the polygon as degenerate when any two of the first three points are closer
            // than 0.001, or the plane has a zero normal and zero constant; Plane is still
            // assigned.
            if(p0.DistanceTo(p1)<0.001 || p1.DistanceTo(p2) < 0.001 || p2.DistanceTo(p0) < 0.001
                || (dir.X == 0 && dir.Y == 0 && dir.Z == 0 && Plane.Constant == 0)
                )
            {
                HaveArea = false;
            }

            _box3 = null;
        }
        public void Reset2(ListEx<Vector23D> prjPoints)
        {
            PrjPoints = prjPoints;
            _box2 = null;
        }
        public bool IsBack(Vector3 cdir, double backEps = BackEps)
        {
            if (Plane == null)
            {
                return false;
            }
            // For example, cdir equal to the normal gives angle 0 and counts as back, as does a
            // NaN angle; an angle up to π/2 plus backEps also counts as back.
            var angle = cdir.AngleTo(Plane.Normal);
            return double.IsNaN(angle) || angle.FloatLE(Math.PI / 2, backEps);
        }
        public Polygon SplitTriangle(Polygon triPoly, out TriCoverState state)
        {
            var triVecs = triPoly.Points;
            // Back is also the result when triPoly has no points.
            state = TriCoverState.Back;
            if (triVecs == null) return null;


            JsObj<object> ext = new JsObj<object>();
            // The same ext carries the eps in and receives the "type" result from
            // PlaneSplitTriangle.
            ext["eps"] = 0.01;
            var result = GeoUtil.PlaneSplitTriangle(this.Plane, triVecs[0], triVecs[1], triVecs[2], ext, 0.2);
            switch (ext["type"].ToString())
            {
                case "front":
                    state = TriCoverState.Front;break;
                case "split":
                    state = TriCoverState.Splite; break;
                case "coin":
                    state = TriCoverState.Coplanar; break;
                default:
                    state = TriCoverState.Back;break;
            }
            // The switch never yields Undefine, so only "split" and "coin" build a polygon from
            // result[0]; front and back return null.
            if (state == TriCoverState.Undefine || 
                state == TriCoverState.Splite ||
                state == TriCoverState.Coplanar)
            {
                if (result[0] != null)
                {
                    Polygon poly = null;
                    // If building the piece throws, for example when Reset indexes too few points,
                    // the error is logged and null is returned.
                    try {  poly = new Polygon(result[0]); }
                    catch (Exception ex) { console.error(ex); }
                   
                    return poly;
                }
            }
            return null;
        }
        public List<Vector2> ToPoint2d()
        {
            return Points.Select(p => p.ToVector2()).ToList();
        }

        public void ProjectToPlane(WorkPlane workPlane)
        {
            PrjPoints = new ListEx<Vector23D>();
            // Assigning _box2 directly makes the Box2 getter return it without SetFromPoints, so
            // the loop fills it point by point. PrjPlane is not set here.
            _box2 = new Box2();
            for (int i = 0; i < Points.Length; i++)
            {
                var p = workPlane.PointFromWorld(Points[i]);
                PrjPoints.Push(new Vector23D(p));
                Box2.ExpandByPoint(p.X, p.Y);
            }
        }
        public void projectToWorld(WorkPlane planeCoord)
        {
            Points = new ListEx<Vector3>();
            for (int i = 0; i < PrjPoints.Length; i++)
            {
                // Passing false keeps each projected Z. Points are replaced without Reset, so
                // Plane and the cached Box3 keep their old values.
                var p = planeCoord.PointToWorld(PrjPoints[i], false);
                Points.Push(p);
            }
            PrjPlane = planeCoord;
        }

        public ListEx<Vector3> GetWorldPoints(WorkPlane planeCoord, bool ignoreZValue = false)
        {
            // Unlike projectToWorld, this leaves Points and PrjPlane unchanged.
            var rst = new ListEx<Vector3>();
            for (int i = 0; i < PrjPoints.Length; i++)
            {
                var p = planeCoord.PointToWorld(PrjPoints[i], ignoreZValue);
                rst.Push(p);
            }
            return rst;
        }

        //判断两个多边形是否相交
        public bool intersects2(Polygon poly)
        {
            // Only the first three projected points of each polygon are tested, as triangles.
            var tri1 = new Triangle(this.PrjPoints[0].ToVector3(), this.PrjPoints[1].ToVector3(), this.PrjPoints[2].ToVector3());
            var tri2 = new Triangle(poly.PrjPoints[0].ToVector3(), poly.PrjPoints[1].ToVector3(), poly.PrjPoints[2].ToVector3());
            return GeoUtil.IsTriangleIntersect(tri1, tri2);
        }
    }
}
