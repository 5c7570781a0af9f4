/*
 * Holds lofted-geometry records and triangulates a planar polygon face. LoftFace.Trianglate closes
 * the outer loop and each hole into chains of straight segments and builds one planar surface on
 * Plane. It attaches the holes to that surface's first profile, returns the surface's
 * triangulation and reports every outer edge to the caller. FaceSegment only stores identifiers
 * and a triangle list.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    public class FaceSegment
    {
        //面片条段，此段用几何面表达，记录对应的截面和对应的路径
        
        public int PathId;
        public int Profile;
        public int LoopId;
        public bool IsInnerLoop;
        public List<Triangle> Triangles;
    }

    public class LoftFace {
        public Plane Plane;
        public ListEx<Vector3> OutLoop = new ListEx<Vector3>();
        public List<LoftFaceHole> Holes = new List<LoftFaceHole>();

        public TrianglateResult Trianglate(ref ListEx<Vector3> edgePoints, ModelLOD lod)
        {
            TrianglateResult trianglateResult = new TrianglateResult();
            // An empty or null outer loop returns an empty result and leaves edgePoints untouched.
            if (OutLoop == null || OutLoop.Count == 0)
            {
                return trianglateResult;
            }
            List<Curve3d> outLoop = new List<Curve3d>();
            for (int i0 = 0, n = OutLoop.Count; i0 < n; i0++)
            {
                // The modulo wraps the last point back to the first, which closes the loop. For 4
                // points the edges are 0-1, 1-2, 2-3 and 3-0, and edgePoints grows by 8 points.
                int i1 = (i0 + 1) % n;
                Vector3 p0 = OutLoop[i0];
                Vector3 p1 = OutLoop[i1];
                outLoop.Add(new Line3d(p0, p1));
                edgePoints.Push(new Vector3[] { p0, p1 });
            }

            PlanarSurface3d surface = new PlanarSurface3d(Plane, outLoop);
            //分支孔洞
            if (Holes != null && Holes.Count > 0)
            {
                foreach (var hole in Holes)
                {
                    var holeLoop = new List<Curve3d>();
                    for (int i0 = 0, n = hole.HolePoints.Count; i0 < n; i0++)
                    {
                        int i1 = (i0 + 1) % n;
                        Vector3 p0 = hole.HolePoints[i0];
                        Vector3 p1 = hole.HolePoints[i1];
                        holeLoop.Add(new Line3d(p0, p1));
                    }

                    // A hole with no points yields no segments and is skipped.
                    if (holeLoop.Count > 0)
                    {
                        surface.Profiles[0].InnerLoops.Add(holeLoop);
                    }
                }
            }

            trianglateResult = surface.Trianglate(lod);

            return trianglateResult;
        }
    }

    public class LoftFaceHole {
        public ListEx<Vector3> HolePoints = new ListEx<Vector3>();
    }
}
