/*
 * Slices a mesh with a plane and returns the cut as a line-segment BufferGeometry, with one
 * segment for each triangle that crosses the plane at two distinct points.
 * Generate(BufferGeometry) builds a MeshBVH with one triangle per leaf and hands it to
 * Generate(MeshBVH). That method shape-casts the tree, tests each bounding box against the plane,
 * and intersects each visited triangle's three edges with the plane. The scratch lines and vector
 * come from a context object kept per managed thread, so calls on different threads do not share
 * them.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net.projection
{
    public class PlanarIntersectionGenerator
    {
        private Plane _plane;

        public Plane Plane { get => _plane; set => _plane = value; }

        private static PlanarIntersectionGeneratorContext GetContext() => PlanarIntersectionGeneratorContext.GetCurrThreadContext();

        public PlanarIntersectionGenerator()
        {
            // The default plane has normal +Y and constant 0, which is the plane y = 0.
            _plane = new Plane(new Vector3(0, 1, 0), 0);
        }

        public BufferGeometry Generate(MeshBVH bvh)
        {
            var plane =_plane;
            var edgesList = new List<float>();
            // The same context instance is returned for every call on this thread, and its Line,
            // TargetLine and Vector are overwritten for each triangle edge.
            var context = GetContext();
            var line = context.Line;
            var targetLine = context.TargetLine;
            var vec = context.Vector;

            bvh.Shapecast(new ShapeCastCallbacks
            {
                IntersectsBounds = (Box3 box, bool _, double _, int _, int _) =>
                {
                    // The plane-box test is mapped to the integer result the shape-cast callback
                    // expects: 1 when the plane meets the box, 0 when it misses.
                    var intersects = plane.IntersectsBox(box);
                    return intersects ? 1 : 0;
                },
                IntersectsTriangle = (triObj, index, contained, depth) =>
                {
                    if (triObj is ExtendedTriangle triangle)
                    {
                        var points = triangle.Points;
                        var linecount = 0;
                        for (int i = 0; i < 3; i++)
                        {
                            // The index wraps around, so the edges tested are 0→1, 1→2 and 2→0.
                            var nextI = (i + 1) % 3;
                                
                            line.Start.Copy(points[i]);
                            line.End.Copy(points[nextI]);
                            // IntersectLine writes the crossing point into vec and returns null
                            // when the edge does not reach the plane.
                            var intersection = plane.IntersectLine(line, vec);

                            if (intersection != null)
                            {
                                if (linecount == 1)
                                {
                                    // A second hit at the same point as the first is skipped.
                                    // Suppose the plane passes through vertex 1: edges 0→1 and 1→2
                                    // both report that vertex, so the duplicate is ignored and
                                    // edge 2→0 can supply the distinct second endpoint.
                                    if (!(vec.DistanceTo(targetLine.Start) > 1e-16))
                                        continue;
                                    targetLine.End.Copy(vec);
                                    linecount++;
                                    break;
                                }
                                else
                                {
                                    targetLine.Start.Copy(vec);
                                    linecount++;
                                }
                            }
                        }

                        // A triangle that misses the plane, or touches it at only one point, adds
                        // nothing.
                        if (linecount == 2)
                        {
                            edgesList.Add((float)targetLine.Start.X);
                            edgesList.Add((float)targetLine.Start.Y);
                            edgesList.Add((float)targetLine.Start.Z);
                            edgesList.Add((float)targetLine.End.X);
                            edgesList.Add((float)targetLine.End.Y);
                            edgesList.Add((float)targetLine.End.Z);
                        }
                    }
                },
            });

            var g = new BufferGeometry();
            // Each segment adds six floats, which are two xyz vertices read three at a time.
            var f = new Float32BufferAttribute(edgesList.ToArray(), 3, true);
            g.setAttribute("position", f, false);
            return g;
        }

        public BufferGeometry Generate(BufferGeometry geometry)
        {
            // A new tree is built on every call, with a leaf size of 1 so that each leaf holds a
            // single triangle.
            MeshBVH bvh = new MeshBVH(geometry, new BvhBuildOptions()
            {
                MaxLeafSize = 1
            });
            return Generate(bvh);
        }
    }

    /// <summary>
    /// Holds scratch objects for the generator, with one instance per managed thread id, created on
    /// first use and kept in a static concurrent dictionary.
    /// </summary>
    public sealed class PlanarIntersectionGeneratorContext
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static PlanarIntersectionGeneratorContext GetCurrThreadContext()
        {
            var id = System.Environment.CurrentManagedThreadId;
            return Contexts.GetOrAdd(id, (_) => new PlanarIntersectionGeneratorContext());
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, PlanarIntersectionGeneratorContext> Contexts = new();


        public readonly Line3d Line = new();
        public readonly Line3d TargetLine = new();
        public readonly Vector3 Vector = new();

        public PlanarIntersectionGeneratorContext()
        {
        }
    }
}
