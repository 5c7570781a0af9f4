/*
 * Stores and reads per-polygon flags and data in each Polygon's Ext bag under fixed string keys,
 * with getters returning false, null or -1 when a key is absent. It builds 2D shapes from
 * projected points and clips them against another shape. The resulting pieces are turned into
 * polygons that copy the source's data and link back to its root polygon through From.
 * GetIntersect reads poly.shape, so a shape must exist first, for example one built by GetShapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public static class PolygonMathExt
    {


        public static bool IsSectionPoly(this Polygon polygon)
        {
            // The key check comes first, so an absent flag reads as false instead of being
            // indexed.
            return polygon.Ext.ContainsKey("isSectionPoly") && (bool)polygon.Ext["isSectionPoly"];
        }
        public static void SetIsSectionPoly(this Polygon polygon, bool isSectionPoly) { polygon.Ext["isSectionPoly"] = isSectionPoly; }
        public static bool HasArea(this Polygon polygon,double errVal=100)
        {
            // errVal is passed unchanged to IsHaveArea as its threshold.
            return polygon.PrjPoints.Cast<Vector2>().ToListEx().IsHaveArea(errVal);
        }
        public static void SetSectionPoly(this Polygon polygon)
        {
            // Same effect as SetIsSectionPoly(true).
            polygon.Ext["isSectionPoly"] = true;
        }
        public static void RemoveSectionPoly(this Polygon polygon)
        {
            if (polygon.Ext.ContainsKey("isSectionPoly"))
            {
                // After removal IsSectionPoly returns false, the same as an explicit false flag.
                polygon.Ext.remove("isSectionPoly");
            }
        }
        public static List<ShapeObject> GetShapes(this List<Polygon> npolys)
        {
            var npts = new ListEx<ShapeObject>();
            for (int nl = 0; nl < npolys.Count; nl++)
            {
                var poly = npolys[nl];
                // Shapes are built once and cached on the polygon, so later calls reuse them.
                if (poly.shape==null)
                {
                    var pr_pts = new ListEx<Vector23D>();

                    // Needs at least three projected points, and only the first three decide the
                    // winding.
                    var pp1 = poly.PrjPoints[0];
                    var pp2 = poly.PrjPoints[1];
                    var pp3 = poly.PrjPoints[2];
                    var v1 = new Vector3(pp2.X - pp1.X,pp2.Y - pp1.Y,0);
                    var v2 = new Vector3(pp3.X - pp1.X, pp3.Y - pp1.Y, 0);
                    // The Z value of the cross product is the signed winding of the first three
                    // points. For (0,0), (1,0) and (0,1) it gives Z = 1 and the order is kept. If
                    // the last two points are swapped it gives Z = -1 and the points are reversed.
                    var pv = v1.Clone().Cross(v2);
                    pr_pts.AddRange(poly.PrjPoints);
                    if(pv.Z < 0)
                    {
                        pr_pts.Reverse();
                    }
                    poly.shape =new ShapeObject(pr_pts, null);
                }
                npts.Push(poly.shape);

            }
            return npts;

        }

        public static ListEx<Polygon> GetIntersect(this Polygon poly, WorkPlane prjPlane, ShapeObject intersecShape)
        {
            var prjs = poly.shape;
            var cc = new ClipperWrapper();
            // The polygon's cached shape is the subject and intersecShape is the clip, each passed
            // as one ring of 2D points.
            cc.Set(new List<List<Vector2>>(1) {  prjs.Points.ToVector2()});
            cc.SetClips(new List<List<Vector2>>(1) {  intersecShape.Points.ToVector2() });
            cc.Intersect();
            return cc.GetShapes().Select(s =>
            {
                // 这里需要保存依赖的平面的系统，以后转换为世界坐标使用
                return poly.PolygonClone(s.ToShapeObj(), prjPlane);
            }).ToListEx();
        }
        public static Polygon PolygonClone(this Polygon polygon,ShapeObject shape, WorkPlane prjPlane)
        {
            // The new polygon takes the clipped piece's points. projectToWorld then uses prjPlane
            // to place it in world space.
            var newPolygon = new Polygon(null,shape.Points)
            {
                shape = shape,
            };
            newPolygon.projectToWorld(prjPlane);
            newPolygon.geo = polygon.geo;
            // Ext is cloned so that flags set on a piece do not change the source. From points at
            // the root polygon, not the direct source, which keeps lineage chains one step deep.
            newPolygon.Ext = polygon.Ext.clone();
            newPolygon.Type = polygon.Type;
            newPolygon.From = GetTopFrom(polygon);

            return newPolygon;
        }
        public static Polygon PolygonClone(this Polygon polygon, Polygon newPolygon)
        {
            newPolygon.geo = polygon.geo;
            newPolygon.Ext = polygon.Ext.clone();
            newPolygon.Type = polygon.Type;
            newPolygon.From = GetTopFrom(polygon);

            return newPolygon;
        }
        public static Plane GetPolyLocalPlane(this Polygon polygon,Vector3 center)
        {
            // Uses the root polygon's first three points, each offset by center, so every piece
            // cut from the same root yields the same plane.
            polygon = GetTopFrom(polygon);
            var v1 = polygon.Points[0].Clone().Sub(center);
            var v2 = polygon.Points[1].Clone().Sub(center);
            var v3 = polygon.Points[2].Clone().Sub(center);
            return new Plane().SetFromCoplanarPoints(v1, v2, v3);
        }
        public static Polygon GetTopFrom(this Polygon polygon)
        {
            Polygon from = polygon;
            // Follows From links up to a polygon whose From is null or points to itself, which
            // counts as the root.
            while (from.From != null&&from.From != from)
            {
                from = from.From;
            }
            return from;
        }

        public static void RecordSectionFace(this Polygon polygon,ShapeObject shape)
        {
            polygon.Ext["SecFace"] = shape;
        }

        /// <summary>
        /// 两个墙体截面之间的面
        /// </summary>
        /// <param name="polygon"></param>
        /// <returns></returns>
        public static ShapeObject GetSectionFace(this Polygon polygon)
        {
            if (polygon.Ext.ContainsKey("SecFace"))
			{
                return polygon.Ext["SecFace"]as ShapeObject;
            }
            return null;
		}

        // 这个多面体的截面图元的索引
        public static void SetFaceIndex(this Polygon polygon,int faceIndex)
        {
            polygon.Ext["faceIndex"] = faceIndex;
        }
        public static int GetFaceIndex(this Polygon polygon)
        {
            if (polygon.Ext.ContainsKey("faceIndex"))
            {
                return (int)polygon.Ext["faceIndex"];
            }
            // -1 marks a polygon with no recorded face index.
            return -1;
        }

        public static void SetClipPlane(this Polygon polygon, Plane clipPlane)
        {
            polygon.Ext["ClipPlane"] = clipPlane;
        }
        public static Plane GetClipPlane(this Polygon polygon)
        {
            if (polygon.Ext.ContainsKey("ClipPlane"))
            {
                return polygon.Ext["ClipPlane"] as Plane;
            }
            return null;
        }

        public static void SetCoordPlane(this ShapeObject shape, WorkPlane coordPlane)
        {
            shape.ExtProps["CoordPlane"] = coordPlane;
        }
       
        public static WorkPlane GetCoordPlane(this ShapeObject shape)
        {
            if (shape.ExtProps.ContainsKey("CoordPlane"))
            {
                return shape.ExtProps["CoordPlane"] as WorkPlane;
            }
            return null;
        }

        public static void SetGeo(this Polygon polygon,GeometryData geoData)
        {
            polygon.Ext["GeoData"] = geoData;
        }
        public static GeometryData GetGeo(this Polygon polygon)
        {
            if (polygon.Ext.ContainsKey("GeoData"))
            {
                return polygon.Ext["GeoData"] as GeometryData;
            }
            return null;
        }

    }  
}
