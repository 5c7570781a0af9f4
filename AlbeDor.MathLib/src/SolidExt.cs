/*
 * Converts between the CSG polygon model and GeometryData, and samples curves into points at a
 * chosen level of detail. ToGeoData gives every polygon vertex its own slot and the polygon's
 * plane normal, so adjacent faces share no vertices. It triangulates polygons with more than three
 * vertices in a 2D projection onto their own plane and records one GeometryGroup per polygon. In
 * the other direction, a Solid3d becomes a CsgSolid either from its topology surfaces, each
 * triangulated at Middle detail, or from its mesh, creating one first if needed. Triangles whose
 * corners coincide are skipped. The GetPoints overloads pick a segment count for each curve type.
 */
using AlbeDor.MathLib.Csg;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public static class SolidExt
    {
        public static GeometryData ToGeoData(this CsgSolid csgSolid, GeometryData geoData)
        {
            geoData ??= new GeometryData();
            // Each polygon vertex gets its own slot. For example, a quad plus a triangle gives 7
            // vertices, that is 21 position doubles, 21 normal doubles and 14 UV doubles.
            double[] pos = new double[csgSolid.Polygons.Sum(p => p.Vertices.Count * 3)];
            double[] normal = new double[pos.Length];
            double[] uv = new double[pos.Length / 3 * 2];
            ListEx<int> idxs = new ListEx<int>();
            List<GeometryGroup> geoGroups = new List<GeometryGroup>();
            Dictionary<string, Matrix4> wpMat = new Dictionary<string, Matrix4>();

            // Returns a matrix that maps world points into a frame whose z axis is the given
            // normal, so the polygon lies in the xy plane and can be triangulated in 2D. A normal
            // already at +Z gets the identity. Other normals are cached under their ToString text,
            // so polygons sharing a normal reuse one matrix.
            Matrix4 GetToWpMat(Vector3 normal)
            {
                if (MathEx.FloatEQ(normal.Z, 1, 0.0001))
                {
                    return new Matrix4().Identity();
                }
                else
                {
                    string key = normal.ToString();
                    if (wpMat.ContainsKey(key))
                    {
                        return wpMat[key];
                    }
                    else
                    {
                        Vector3 axis;
                        // The helper axis must not be parallel to the normal. Z is used when the
                        // normal is nearly horizontal and X otherwise. Crossing it with the normal
                        // gives v, and normal × v gives w. MakeBasis(v, w, normal) maps plane
                        // coordinates to world, so its inverse maps world points into the plane.
                        if (MathEx.FloatEQ(normal.Z, 0, 0.001))
                        {
                            axis = Vector3.ZAxis;
                        }
                        else
                        {
                            axis = Vector3.XAxis;
                        }
                        Vector3 v = axis.Cross(normal);
                        Vector3 w = normal.Clone().Cross(v);
                        Matrix4 ret = new Matrix4().MakeBasis(v, w, normal).Invert();
                        wpMat[key] = ret;
                        return ret;
                    }
                }
            }

            int i = 0;
            for (int j = 0; j < csgSolid.Polygons.Count; j++)
            {
                var poly = csgSolid.Polygons[j];
                Vector3 polyNomal = poly.Plane.Normal.ToVec3();
                // idx1 is the global number of this polygon's first vertex. Local indices from
                // triangulation are offset by it.
                int idx1 = i;
                var wPos = new Vector2[poly.Vertices.Count];
                var wPos3 = new Vector2[poly.Vertices.Count];

                var toWpMat = GetToWpMat(polyNomal);
                GeometryGroup group = new GeometryGroup()
                {
                    Start = idxs.Count,
                };

                for (int k = 0; k < poly.Vertices.Count; k++)
                {
                    var ver = poly.Vertices[k];
                    pos[i * 3] = ver.Pos.X;
                    pos[i * 3 + 1] = ver.Pos.Y;
                    pos[i * 3 + 2] = ver.Pos.Z;

                    polyNomal.ToArray(normal, i * 3);

                    uv[i * 2] = ver.Tex.X;
                    uv[i * 2 + 1] = ver.Tex.Y;

                    wPos[k] = ver.Tex.ToVec2();
                    // Dropping z after the transform projects the vertex onto the polygon's own
                    // plane. The triangulator works on these 2D points.
                    wPos3[k] = ver.Pos.ToVec3().ApplyMatrix4(toWpMat).ToVector2();
                    i++;
                }

                // Triangles are pushed in vertex order. Larger polygons are triangulated from
                // their projected outline with an empty hole list, and each face's local indices
                // are shifted by idx1.
                if (poly.Vertices.Count == 3)
                {//三角形面
                    idxs.Push(idx1, idx1 + 1, idx1 + 2);
                }
                else
                {
                    var faces = ShapeUtils.triangulateShape(wPos3.ToListEx(), new ListEx<ListEx<Vector2>>());
                    for (int k = 0; k < faces.Length; k++)
                    {
                        var face = faces[k];
                        for (int m = 0; m < face.Length; m++)
                        {
                            idxs.Push(face[m] + idx1);
                        }
                    }
                }

                // Each group covers exactly the indices pushed for one polygon. Its MaterialIndex
                // is left at its default.
                group.Count = idxs.Count - group.Start;
                geoGroups.Add(group);
            }

            // Positions, UVs, normals, indices and groups are overwritten. FaceRanges and IsMesh
            // on the given object are kept. A null geoData is replaced by a new one.
            geoData.Verteics = pos;
            geoData.Uvs = uv;
            geoData.Normals = normal;
            geoData.Indics = idxs.ToArray();
            geoData.Groups = geoGroups.ToArray();
            return geoData;
        }

        public static Vector3 ToVec3(this CsgVec3 csgV3)
        {
            return new Vector3(csgV3.X, csgV3.Y, csgV3.Z);
        }

        public static Vector2 ToVec2(this Vector2D csgV2)
        {
            return new Vector2(csgV2.X, csgV2.Y);
        }

        public static CsgSolid ToCsgSolid(this Solid3d solid)
        {
            // Topology takes priority: each surface is triangulated at Middle detail and the
            // triangles from all surfaces are gathered into one solid. Only without topology is
            // the mesh used, and it is created at Middle detail if it does not exist yet.
            if (solid.TopoFaceModel != null)
            {
                var polygons = new List<CsgPolygon>();
                for (int i = 0; i < solid.TopoFaceModel.Surfaces.Length; i++)
                {
                    Surface3d surface = solid.TopoFaceModel.Surfaces[i];
                    polygons.AddRange(surface.ToPolygons(solid, i));
                }
                return CsgSolid.FromPolygons(polygons);
            }
            else
            {
                if(solid.Geometry==null)
                {
                    solid.CreateMesh(ModelLOD.Middle);
                }
                return solid.Geometry.ToCsgSolid();
            }
        }
        public static CsgSolid ToCsgSolid(this GeometryData geoData)
        {
            return CreateCsgSolid(geoData.Verteics, geoData.Uvs, geoData.Indics);
        }
        public static CsgSolid CreateCsgSolid(double[] posArr, double[] uvArr, int[] idxs)
        {
            return CsgSolid.FromPolygons(ToPolygons(posArr, uvArr, idxs).ToList());
        }
        /// <summary>
        /// uvArr is read as two values for every vertex, so it must be at least two-thirds the
        /// length of posArr. A null uvArr throws when the first vertex is read. idxs is read as
        /// whole triples.
        /// </summary>
        public static CsgPolygon[] ToPolygons(double[] posArr, double[] uvArr, int[] idxs)
        {
            CsgVertex[] vers = new CsgVertex[posArr.Length / 3];

            for (int i = 0; i < posArr.Length / 3; i++)
            {
                CsgVec3 pos = new CsgVec3
                {
                    X = posArr[i * 3],
                    Y = posArr[i * 3 + 1],
                    Z = posArr[i * 3 + 2],
                };
                Vector2D uv = new Vector2D
                {
                    X = uvArr[i * 2],
                    Y = uvArr[i * 2 + 1],
                };
                vers[i] = new CsgVertex(pos, uv);
            }

            var polygons = new CsgPolygon[idxs.Length / 3];
            bool hasError = false;
            for (int i = 0; i < idxs.Length / 3; i++)
            {
                var v0 = vers[idxs[i * 3]];
                var v1 = vers[idxs[i * 3 + 1]];
                var v2 = vers[idxs[i * 3 + 2]];
                // A triangle with two equal corners, as judged by CsgVertex.EQ, leaves its slot
                // null. The nulls are filtered out only when at least one was skipped. For
                // example, 4 triangles with one degenerate give 3 polygons.
                if (CsgVertex.EQ(v0, v1) || CsgVertex.EQ(v0, v2) || CsgVertex.EQ(v2, v1))
                {
                    hasError = true;
                    continue;
                }
                var poly = new CsgPolygon(new CsgVertex[] {
                    vers[idxs[i * 3  ] ],
                    vers[idxs[i * 3+1] ],
                    vers[idxs[i * 3+2] ],
                });
                polygons[i] = poly;
            }
            if (hasError)
            {
                polygons = polygons.Where(x=>x!=null).ToArray();
            }
            return polygons;
        }
        public static CsgPolygon[] ToPolygons(this Surface3d surface, Solid3d solid, int faceIdx)
        {
            var tResult = surface.Trianglate(ModelLOD.Middle);
            return ToPolygons(tResult.Position, tResult.Uvs, tResult.Indices);
        }

        /// <summary>
        /// Lines use one segment. Arcs and circles get their count from radius and swept angle.
        /// Ellipses use the larger radius. Splines use control-point count and degree, and a spline
        /// with no control points gives an empty list. Polylines join their children's samples. Any
        /// other curve type uses its own parameterless GetPoints.
        /// </summary>
        public static List<Vector3> GetPoints(this Curve3d curve, ModelLOD lod)
        {
            int divs = 12;
            if (curve is Line3d)
            {
                divs = 1;
            }
            else if (curve is Arc3d arc3d)
            {
                divs = MathEx.GetArcDivs(arc3d.Radius, arc3d.GetThetaLength(), lod);
            }
            else if (curve is Circle3d circle3d)
            {
                divs = MathEx.GetArcDivs(circle3d.Radius, Math.PI * 2, lod);
            }
            else if (curve is Ellipse3d ellipse3d)
            {
                var radius = Math.Max(ellipse3d.RadiusX, ellipse3d.RadiusY);
                // The sweep is measured in the curve's direction: start minus end when clockwise,
                // end minus start otherwise, then normalized before it sets the segment count.
                double curveLength = MathEx.NormalizeAngle(ellipse3d.IsClockwise ?
                    ellipse3d.StartAngle - ellipse3d.EndAngle : ellipse3d.EndAngle - ellipse3d.StartAngle);

                divs = MathEx.GetArcDivs(radius, curveLength, lod);
            }
            else if (curve is NurbSpline3d nurbSpline3d)
            {
                if (nurbSpline3d.NumControlPoints == 0)
                {
                    return new List<Vector3>();
                }
                divs = MathEx.GetNurbsDivs(nurbSpline3d.NumControlPoints, nurbSpline3d.Degree, lod);
            }
            else if (curve is Polyline3d polyline3d)
            {
                List<Vector3> points = new List<Vector3>();
                bool first = true;
                foreach (var crv in polyline3d.Curve3ds)
                {
                    if (first)
                    {
                        points.AddRange(crv.GetPoints(lod));
                        first = false;
                    }
                    else
                    {
                        // Every child after the first drops its first point, because it repeats
                        // the previous child's last point at the joint.
                        points.AddRange(crv.GetPoints(lod).Skip(1));
                    }
                }
                return points;
            }
            else
            {
                return curve.GetPoints();
            }

            return curve.GetPoints(divs);
        }

        /// <summary>
        /// Follows the same scheme as the 3D overload. Arc2d uses MoveAngle as its sweep, there is
        /// no spline branch, and polylines are returned as an array.
        /// </summary>
        public static Vector2[] GetPoints(this Curve2d curve, ModelLOD lod)
        {
            int divs = 12;
            if (curve is Line2d)
            {
                divs = 1;
            }
            else if (curve is Arc2d arc2d)
            {
                divs = MathEx.GetArcDivs(arc2d.Radius, arc2d.MoveAngle, lod);
            }
            else if (curve is Circle2d circle2d)
            {
                divs = MathEx.GetArcDivs(circle2d.Radius, Math.PI * 2, lod);
            }
            else if (curve is Ellipse2d ellipse2d)
            {
                var radius = Math.Max(ellipse2d.RadiusX, ellipse2d.RadiusY);
                double curveLength = MathEx.NormalizeAngle(ellipse2d.IsClockwise ?
                    ellipse2d.StartAngle - ellipse2d.EndAngle : ellipse2d.EndAngle - ellipse2d.StartAngle);

                divs = MathEx.GetArcDivs(radius, curveLength, lod);
            }
            else if (curve is Polyline2d polyline2d)
            {
                List<Vector2> points = new List<Vector2>();
                bool first = true;
                foreach (var crv in polyline2d.Curve2ds)
                {
                    if (first)
                    {
                        points.AddRange(crv.GetPoints(lod));
                        first = false;
                    }
                    else
                    {
                        points.AddRange(crv.GetPoints(lod).Skip(1));
                    }
                }
                return points.ToArray();
            }
            else
            {
                return curve.GetPoints();
            }

            return curve.GetPoints(divs);
        }
    }
}
