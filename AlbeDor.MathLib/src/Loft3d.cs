using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 放样(扫掠)3d实体: a planar profile swept along a 3D path. The profile's center rides on the
    /// path; at the start the profile plane is turned to face along the path, and from then on it
    /// turns with the path (each step by the rotation between the two tangents).
    /// </summary>
    public class Loft3d : Solid3d
    {
        //截面
        private PlanarSurface3d profile;
        public PlanarSurface3d Profile => profile;

        //扫掠路径
        private List<Curve3d> path;
        public List<Curve3d> Path => path;

        //三维路径(优先于Path)
        private Path3d path3d;
        public Path3d Path3d => path3d;

        //截面上沿路径移动的点
        private Vector3 profileCenter;
        public Vector3 ProfileCenter => profileCenter;

        //两头是否不封闭
        private bool open;
        public bool Open => open;

        public Loft3d()
        {
            Type = "Loft";
        }

        /// <summary>
        /// Sweeps along a 3D path; a null center means the world origin. With open the two ends
        /// are left without caps.
        /// </summary>
        public Loft3d SetProperty(PlanarSurface3d profile, Path3d path3d, Vector3 profileCenter, bool open)
        {
            this.profile = profile;
            this.path3d = path3d;
            this.path = null;
            this.profileCenter = profileCenter;
            this.open = open;
            return this;
        }

        /// <summary>
        /// Sweeps along the curves in order; a null center means the world origin. With open the
        /// two ends are left without caps.
        /// </summary>
        public Loft3d SetProperty(PlanarSurface3d profile, List<Curve3d> path, Vector3 profileCenter, bool open)
        {
            this.profile = profile;
            this.path = path;
            this.path3d = null;
            this.profileCenter = profileCenter;
            this.open = open;
            return this;
        }

        /// <summary>
        /// The path as one run of points: each curve sampled at the level of detail, the repeated
        /// joint points dropped.
        /// </summary>
        private List<Vector3> GetPathPoints(ModelLOD lod)
        {
            var points = new List<Vector3>();
            void AddPoints(IEnumerable<Vector3> pts)
            {
                foreach (var p in pts)
                {
                    if (points.Count == 0 || points[points.Count - 1].DistanceTo(p) > 1e-9)
                        points.Add(p);
                }
            }
            if (path3d != null)
            {
                foreach (var segment in path3d.Segments)
                {
                    foreach (var curve in segment.Curves)
                    {
                        var pts = curve.GetPoints(lod);
                        AddPoints(pts.Select(p => segment.DatumPlane != null
                            ? segment.DatumPlane.PointToWorld(p, 0)
                            : new Vector3(p.X, p.Y, 0)));
                    }
                }
            }
            else if (path != null)
            {
                foreach (var curve in path)
                    AddPoints(curve.GetPoints(lod));
            }
            return points;
        }

        /// <summary>Each loop of the profile as points (the closing point not repeated).</summary>
        private static List<List<Vector3>> GetLoopPoints(PlanarSurface3d profile, ModelLOD lod)
        {
            var loops = new List<List<Vector3>>();
            foreach (var p in profile.Profiles)
            {
                foreach (var loop in new[] { p.OuterLoop }.Concat(p.InnerLoops))
                {
                    var pts = new List<Vector3>();
                    foreach (var curve in loop)
                    {
                        foreach (var pt in curve.GetPoints(lod))
                        {
                            if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(pt) > 1e-9)
                                pts.Add(pt);
                        }
                    }
                    if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-9)
                        pts.RemoveAt(pts.Count - 1);
                    if (pts.Count > 1)
                        loops.Add(pts);
                }
            }
            return loops;
        }

        /// <summary>
        /// Returns this unchanged (no geometry) without a profile or with a path of fewer than two
        /// distinct points.
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            if (profile == null)
                return this;
            var pathPoints = GetPathPoints(lod);
            if (pathPoints.Count < 2)
                return this;

            var center = profileCenter ?? new Vector3();
            int n = pathPoints.Count;

            // Tangent at each path point: along the segment at the ends, the mean of the two
            // neighbouring segments at the joints.
            var tangents = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                var before = i > 0 ? pathPoints[i].Clone().Sub(pathPoints[i - 1]).Normalize() : null;
                var after = i < n - 1 ? pathPoints[i + 1].Clone().Sub(pathPoints[i]).Normalize() : null;
                var t = before == null ? after : after == null ? before : before.Clone().Add(after);
                if (t.LengthSq() < 1e-18) t = after;
                tangents[i] = t.Normalize();
            }

            // Frame i moves the profile center to path point i and turns the profile normal to the
            // tangent there.
            var frames = new Matrix4[n];
            var turn = new Matrix4().MakeRotationFromQuaternion(new Quaternion().SetFromUnitVectors(profile.Normal.Clone().Normalize(), tangents[0]));
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                    turn = new Matrix4().MakeRotationFromQuaternion(new Quaternion().SetFromUnitVectors(tangents[i - 1], tangents[i])).Multiply(turn);
                var toOrigin = new Matrix4().MakeTranslation(-center.X, -center.Y, -center.Z);
                var toPath = new Matrix4().MakeTranslation(pathPoints[i].X, pathPoints[i].Y, pathPoints[i].Z);
                frames[i] = toPath.Multiply(turn.Clone()).Multiply(toOrigin);
            }

            var points = new ListEx<Vector3>();
            var indices = new ListEx<int>();
            var edgePoints = new ListEx<Vector3>();
            var edgeIndices = new ListEx<int>();

            // Side walls: a quad between the two rings of each loop at every path step.
            foreach (var loop in GetLoopPoints(profile, lod))
            {
                int m = loop.Count;
                var rings = frames.Select(f => loop.Select(p => p.Clone().ApplyMatrix4(f)).ToList()).ToList();
                for (int i = 0; i < n - 1; i++)
                {
                    for (int k = 0; k < m; k++)
                    {
                        int k1 = (k + 1) % m;
                        int start = points.Count;
                        points.Push(new[] { rings[i][k], rings[i][k1], rings[i + 1][k1], rings[i + 1][k] });
                        indices.Push(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                    }
                }
                // Edges: the loop at both ends and the lines along the path through its corners.
                foreach (var ring in new[] { rings[0], rings[n - 1] })
                {
                    int start = edgePoints.Count;
                    edgePoints.Push(ring.ToArray());
                    for (int k = 0; k < m; k++)
                        edgeIndices.Push(new[] { start + k, start + (k + 1) % m });
                }
                for (int k = 0; k < m; k++)
                {
                    int start = edgePoints.Count;
                    edgePoints.Push(rings.Select(r => r[k]).ToArray());
                    for (int i = 0; i < n - 1; i++)
                        edgeIndices.Push(new[] { start + i, start + i + 1 });
                }
            }

            if (!open)
            {
                // End caps: the profile's own triangulation placed at the first and last frames.
                var cap = profile.Trianglate(lod);
                foreach (var frame in new[] { frames[0], frames[n - 1] })
                {
                    int start = points.Count;
                    for (int i = 0; i + 2 < cap.Position.Length; i += 3)
                        points.Add(new Vector3(cap.Position[i], cap.Position[i + 1], cap.Position[i + 2]).ApplyMatrix4(frame));
                    indices.AddRange(cap.Indices.Select(idx => idx + start));
                }
            }

            this.Geometry = new GeometryData();
            this.Geometry.Verteics = GeoUtil.GenerateVertexArr(points);
            this.Geometry.Indics = indices.ToArray();
            this.Geometry.Groups = new GeometryGroup[1]
            {
                new GeometryGroup() { Name = "Geometry", Start = 0, Count = this.Geometry.Indics.Length, MaterialIndex = 0 }
            };

            this.Edge = new GeometryData();
            this.Edge.Verteics = GeoUtil.GenerateVertexArr(edgePoints);
            this.Edge.Indics = edgeIndices.ToArray();
            return this;
        }
    }
}
