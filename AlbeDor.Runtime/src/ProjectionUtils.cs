/*
 * Helpers for projecting a building's meshes onto an elevation plane and finding overlapping
 * triangles. ProjectionUtils finds the model building for a view definition and builds a work
 * plane outside that building's box. ProPolyGridForParallel buckets projected triangle polygons
 * into 500-unit cells over a 2D box. It records each pair whose boxes and triangles intersect in
 * NearDict. RasterFuncs reads triangles out of buffer geometry and computes the 2D box that points
 * or a 3D box cover on a work plane.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using System.Runtime.InteropServices;
using AlbeDor.Compatibility;

namespace AlbeDor.Runtime
{
    internal static class ProjectionUtils
    {
        /// <summary>
        /// Finds the building whose ViewDefineIds holds this view's Id. It then matches that
        /// building by name against the sites of the first area in the document's 3D model space.
        /// It returns null when no ModelBuilding site has that name.
        /// </summary>
        internal static ModelBuilding GetViewModelGrp(LcViewDef viewDef)
        {
            LcDocument document = viewDef.Document;
            LcBuilding building = document.Buildings
                .FirstOrDefault(b => b.ViewDefineIds.Any(d => d == viewDef.Id));
            ModelBuilding modelBuilding = DocumentManager.DocumentRts
                .FirstOrDefault(d => d.Document == document)
                .ModelSpace3d.Areas.First()
                .Sites.FirstOrDefault(s => s is ModelBuilding && (s as ModelBuilding).Name == building.Name) as ModelBuilding;
            return modelBuilding;
        }
        /// <summary>
        /// Only elevation view definitions get a plane; every other kind returns null.
        /// </summary>
        internal static WorkPlane GetPrjPlane(LcViewDef viewDef)
        {
            if (viewDef is LcElevationViewDef)
            {
                return GetElelationPrjPlane(viewDef as LcElevationViewDef);
            }
            return null;
        }
        /// <summary>
        /// Places the plane 1000 units outside the building's local box, on the side chosen by
        /// CutFaceIndex. Only indexes 1 to 4 set origin and AxisX.
        /// </summary>
        internal static WorkPlane GetElelationPrjPlane(LcElevationViewDef viewDef)
        {
            Box3 localBBox = GetViewModelGrp(viewDef).LocalBBox.Clone();
            int midx = viewDef.CutFaceIndex;
            Vector3 origin = null;
            Vector3 AxisZ = new Vector3(0,0,1);
            Vector3 AxisX = null;
            int delta = 1000;
            switch (midx)
            {
                case 1:
                    origin = new Vector3(0, localBBox.Min.Y - delta, 0);
                    AxisX = new Vector3(0, -1, 0);
                    break;
                case 2:
                    origin = new Vector3(0, localBBox.Max.Y + delta, 0);
                    AxisX = new Vector3(0, 1, 0);
                    break;
                case 3:
                    origin = new Vector3(localBBox.Min.X - delta, 0, 0);
                    AxisX = new Vector3(-1, 0, 0);
                    break;
                case 4:
                    origin = new Vector3(localBBox.Max.X + delta, 0, 0);
                    AxisX = new Vector3(1, 0, 0);
                    break;
            }
            // Clone keeps AxisZ unchanged because Cross works in place. For case 1, AxisX is
            // (0,-1,0), so Z × X gives AxisY = (1,0,0).
            Vector3 AxisY = AxisZ.Clone().Cross(AxisX);
            return new WorkPlane(origin, AxisY, AxisZ, AxisX);
        }
        /// <summary>
        /// Hashes the sequence of owning nodes rather than the meshes themselves. A node is added
        /// only when it differs from the previous mesh's node. For nodes A,A,B,A the list is
        /// [hA,hB,hA], so order matters and only consecutive repeats collapse.
        /// </summary>
        public static int GetMeshesHashCode(ListEx<Mesh> meshes)
        {
            List<int> nums = new List<int>();
            ModelNode node = null;
            foreach (var item in meshes)
            {
                var temp = item.GetExtAlbElement();
                // node starts null, so the first mesh's node is always added.
                if (node != temp)
                {
                    nums.Add(temp.HashCode);
                    node = temp;
                }
            }
            // Reinterprets the int array as raw bytes, turns them into a string and takes that
            // string's hash.
            return FrameworkCompatibility.GetAsciiString(MemoryMarshal.AsBytes(nums.ToArray().AsSpan())).GetHashCode();
        }
    }

    public class ProPolyGridForParallel
    {
        /// <summary>
        /// Cell edge length in projected plane units; a width of 1200 gives ceil(1200/500) = 3
        /// columns.
        /// </summary>
        public const double GRID_SIZE = 500;
        public Box2 Box2;
        public int colCount;
        public int rowCount;
        public List<Polygon>[,] PolyGrid;
        /// <summary>
        /// Symmetric adjacency: for each polygon Id, the polygons whose projected triangles
        /// intersect it.
        /// </summary>
        public Dictionary<int, Dictionary<int, Polygon>> NearDict { get; private set; } = new Dictionary<int, Dictionary<int, Polygon>>();
        public ProPolyGridForParallel(Box2 box2)
        {
            Vector2 size = box2.GetSize();
            colCount = (int)Math.Ceiling(size.Width / GRID_SIZE);
            rowCount = (int)Math.Ceiling(size.Height / GRID_SIZE);
            // If allocation throws, PolyGrid stays null and FindNears skips filling.
            try
            {
                PolyGrid = new List<Polygon>[rowCount, colCount];
            }
            catch (Exception e)
            {

            }
            Box2 = box2;
        }
        public class ProRect
        {
            public int rowStart;
            public int rowEnd;
            public int colStart;
            public int colEnd;
        }
        /// <summary>
        /// Converts the polygon's box into an inclusive range of cells measured from the grid's min
        /// corner. With grid min X 0 and a polygon spanning X 600 to 1100, the columns are 1 to 2.
        /// Starts are clamped up to 0 and ends down to the last index.
        /// </summary>
        private ProRect getPolyGrid(Polygon poly)
        {
            int rowStart = (int)Math.Floor((poly.Box2.Min.Y - Box2.Min.Y) / GRID_SIZE);
            int rowEnd = (int)Math.Floor((poly.Box2.Max.Y - Box2.Min.Y) / GRID_SIZE);
            int colStart = (int)Math.Floor((poly.Box2.Min.X - Box2.Min.X) / GRID_SIZE);
            int colEnd = (int)Math.Floor((poly.Box2.Max.X - Box2.Min.X) / GRID_SIZE);
            if (rowStart < 0)
            {
                rowStart = 0;
            }
            if (rowEnd > rowCount - 1)
            {
                rowEnd = rowCount - 1;
            }
            if (colStart < 0)
            {
                colStart = 0;
            }
            if (colEnd > colCount - 1)
            {
                colEnd = colCount - 1;
            }
            return new ProRect() { rowStart = rowStart, rowEnd = rowEnd, colStart = colStart, colEnd = colEnd };
        }


        /// <summary>
        /// True only for overlap beyond the 0.00001 tolerance; boxes that merely touch along an
        /// edge do not count.
        /// </summary>
        public bool intersectsBox(Box2 boxA, Box2 boxB)
        {
            var epsilon = 0.00001;
            if (!MathEx.FloatLE(boxB.Max.X, boxA.Min.X, epsilon) && !MathEx.FloatGE(boxB.Min.X, boxA.Max.X, epsilon) && !MathEx.FloatLE(boxB.Max.Y, boxA.Min.Y, epsilon) && !MathEx.FloatGE(boxB.Min.Y, boxA.Max.Y, epsilon))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Requires NearDict[polyA.Id] to exist; FillPolys creates it before polyA enters any cell.
        /// Pairs already recorded are skipped, so a pair sharing several cells is added once.
        /// </summary>
        public void AddNear(Polygon polyA, Polygon polyB)
        {

            if (!NearDict[polyA.Id].ContainsKey(polyB.Id) && polyA.Box2.IntersectsBox(polyB.Box2))
            {
                var meshA = polyA.Ext["mesh"] as Mesh;
                var meshB = polyB.Ext["mesh"] as Mesh;
                if (meshA != null && meshB != null)
                {
                    var attIndex = meshA.geometry.index;
                    // An indexed mesh with at most 36 indices has at most 12 triangles. Its own
                    // triangles are not tested against each other.
                    if (meshA == meshB && attIndex != null && attIndex.intArray.Length <= 36)
                    {
                        //同一mesh的boundingbox两两相交的无需检测
                        return;
                    }
                }
                // Tests only the first three projected points, treating each polygon as a
                // triangle.
                if (GeoUtil.IsTriangleIntersect(polyA.PrjPoints[0], polyA.PrjPoints[1], polyA.PrjPoints[2], polyB.PrjPoints[0],
                   polyB.PrjPoints[1], polyB.PrjPoints[2]))
                {
                    // Records the pair in both directions so either Id finds the other.
                    NearDict[polyA.Id].Add(polyB.Id, polyB);
                    if (!NearDict.ContainsKey(polyB.Id))
                    {
                        NearDict[polyB.Id] = new Dictionary<int, Polygon>();
                    }
                    if (!NearDict[polyB.Id].ContainsKey(polyA.Id))
                    {
                        NearDict[polyB.Id].Add(polyA.Id, polyA);
                    }

                }
            }
        }
        /// <summary>
        /// Each polygon is tested against the polygons already in every cell it covers and is then
        /// added to that cell. Each pair is therefore checked with the earlier polygon as polyA.
        /// </summary>
        public void FillPolys(List<Polygon> polys)
        {
            int count = 0;
            foreach (var polygon in polys)
            {
                count++;
                if (!NearDict.ContainsKey(polygon.Id))
                {
                    NearDict[polygon.Id] = new Dictionary<int, Polygon>();
                }
                ProRect rect = getPolyGrid(polygon);
                for (int i = rect.rowStart; i <= rect.rowEnd; i++)
                {
                    for (int j = rect.colStart; j <= rect.colEnd; j++)
                    {

                        if (PolyGrid[i, j] == null)
                        {
                            PolyGrid[i, j] = new List<Polygon>();
                            PolyGrid[i, j].Add(polygon);
                        }
                        else
                        {
                            foreach (var poly in PolyGrid[i, j])
                            {
                                AddNear(poly, polygon);
                            }
                            PolyGrid[i, j].Add(polygon);
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Builds a grid over the projected bounds and fills it with every polygon.
        /// </summary>
        public static ProPolyGridForParallel FindNears(Box2 prjBox2, ListEx<Polygon> polys)
        {
            ProPolyGridForParallel grid = new ProPolyGridForParallel(prjBox2);
            if (grid.PolyGrid != null)
            {
                grid.FillPolys(polys);
            }
            return grid;
        }

    }
    public static class RasterFuncs
    {
        public static int getFaceCount(Mesh _mesh)
        {
            return getFaceCount(_mesh.geometry);
        }
        /// <summary>
        /// Without an index, three consecutive positions form a face; with one, three indices do,
        /// so 24 indices give 8 faces.
        /// </summary>
        public static int getFaceCount(BufferGeometry geo)
        {
            int faceCount = ((JsObj<BufferAttribute>)(geo.attributes))["position"].count / 3;
            if (geo.index != null)
            {
                faceCount = geo.index.count / 3;
            }
            return faceCount;
        }
        /// <summary>
        /// Reads the vertex positions of triangle triIndex, either consecutively or through the
        /// index array, and wraps them in a Polygon.
        /// </summary>
        public static Polygon getPolygon(BufferGeometry geo, int triIndex)
        {
            BufferAttribute positions = ((JsObj<BufferAttribute>)geo.attributes)["position"];
            int positionIndex0, positionIndex1, positionIndex2;
            if (geo.index == null)
            {
                positionIndex0 = triIndex * 3;
                positionIndex1 = triIndex * 3 + 1;
                positionIndex2 = triIndex * 3 + 2;
            }
            else
            {
                int[] intArray = geo.index.intArray;
                positionIndex0 = intArray[triIndex * 3];
                positionIndex1 = intArray[triIndex * 3 + 1];
                positionIndex2 = intArray[triIndex * 3 + 2];
            }
            Vector3 pA = new Vector3().FromBufferAttribute(positions, positionIndex0);
            Vector3 pB = new Vector3().FromBufferAttribute(positions, positionIndex1);
            Vector3 pC = new Vector3().FromBufferAttribute(positions, positionIndex2);
            return new Polygon(pA, pB, pC);
        }
        /// <summary>
        /// Projects each point into plane coordinates and keeps only X and Y, dropping depth. An
        /// empty list returns the untouched new Box2.
        /// </summary>
        public static Box2 SetPrjBox(ListEx<Vector3> points, WorkPlane prjPlane)
        {
            Box2 box2 = new Box2();
            for (var i = 0; i < points.Length; i++)
            {
                Vector3 prjPoint = prjPlane.PointFromWorld(points[i]);
                box2.ExpandByPoint(prjPoint.X, prjPoint.Y);
            }
            return box2;
        }
        /// <summary>
        /// Projects all eight corners, because a plane that is not axis-aligned with the box can
        /// take its extent from any corner.
        /// </summary>
        public static Box2 SetPrjBox(Box3 box, WorkPlane prjPlane)
        {
            var minX = box.Min.X;
            var minY = box.Min.Y;
            var minZ = box.Min.Z;
            var maxX = box.Max.X;
            var maxY = box.Max.Y;
            var maxZ = box.Max.Z;
            ListEx<Vector3> points = new ListEx<Vector3>();
            points.Add(new Vector3(minX, minY, minZ));
            points.Add(new Vector3(minX, minY, maxZ));
            points.Add(new Vector3(minX, maxY, minZ));
            points.Add(new Vector3(minX, maxY, maxZ));
            points.Add(new Vector3(maxX, minY, minZ));
            points.Add(new Vector3(maxX, minY, maxZ));
            points.Add(new Vector3(maxX, maxY, minZ));
            points.Add(new Vector3(maxX, maxY, maxZ));
            return SetPrjBox(points, prjPlane);
        }
        
    }
}
