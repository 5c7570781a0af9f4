/*
 * Mesh object whose geometry can be built from flat 2D shapes. Each shape is triangulated, laid in
 * the z 0 plane with +Z normals, and given its own draw range and material index. The mesh
 * converts to a Mesh or gets a slot in a MeshPool like the other light objects.
 */
using AlbeDor.MathLib;
using System;
using System.Buffers;

namespace ThreeJs4Net
{
    public class LightMesh : LightObject3D
    {
        public LightMesh(LightGeometry geometry = null, params Material[] materials) : base(geometry, materials)
        {
            Type = LightObjType.Mesh;
        }

        public LightMesh(Shape[] shapes, params Material[] materials) : this(GetGeo(shapes), materials)
        {
        }

        public LightMesh(Shape shape, params Material[] materials) : this(GetGeo(new[] { shape }), materials)
        {
        }

        static LightGeometry GetGeo(params Shape[] shapes)
        {
            void fill(ListEx<double> ai, double[] a)
            {
                for (int i = 0; i < ai.Length; i++)
                {
                    a[i] = ai[i];
                }
            }
            ListEx<int> indices = new ListEx<int>();
            ListEx<double> vertices = new ListEx<double>();
            ListEx<double> normals = new ListEx<double>();
            // Temporary range array with one entry per shape. It is returned to the pool after its
            // contents are copied into the result.
            GeoGrpItem[] groups = ArrayPool<GeoGrpItem>.Shared.Rent(shapes.Length);
            int start = 0;
            int groupCount = 0;

            void addShape(Shape shape)
            {
                // Vertices already written belong to earlier shapes, so this shape's face indices
                // are offset by their count.
                int indexOffset = vertices.Length / 3;
                var shapePoints = shape.extractPoints(12);
                ListEx<Vector2> v = shapePoints.shape;
                ListEx<ListEx<Vector2>> holes = shapePoints.holes;

                // Winding is normalised before triangulation: the outline is reversed unless it
                // tests clockwise, and each hole is reversed if it does.
                if (ShapeUtils.isClockWise(v) == false)
                {
                    v.Reverse();
                }

                for (int h = 0, hl = holes.Length; h < hl; h++)
                {
                    ListEx<Vector2> hole = holes[h];
                    if (ShapeUtils.isClockWise(hole))
                    {
                        hole.Reverse();
                        holes[h] = hole;
                    }
                }

                var faces = ShapeUtils.triangulateShape(v, holes);

                for (int h = 0; h < holes.Length; h++)
                {
                    ListEx<Vector2> hole = holes[h];

                    // Hole points are appended after the outline in hole order, which matches the
                    // vertex numbering that the face indices use.
                    v = v.Concat(new[] { hole });
                }

                for (int i = 0; i < v.Length; i++)
                {
                    Vector2 vert = v[i];
                    vertices.Push(new double[] { vert.X, vert.Y, 0 });
                    normals.Push(new double[] { 0.0, 0.0, 1.0 });
                }

                for (int i = 0; i < faces.Length; i++)
                {
                    ListEx<int> face = faces[i];

                    int a = face[0] + indexOffset;
                    int b = face[1] + indexOffset;
                    int c = face[2] + indexOffset;

                    indices.Push(new int[] { a, b, c });

                    // Counts index entries, three per triangle, for this shape's draw range.
                    groupCount = groupCount + 3;
                }
            }

            for (int i = 0; i < shapes.Length; i++)
            {
                addShape(shapes[i]);
                // For example, a first shape of 2 triangles gets Start 0, Count 6, material 0, and
                // a second shape of 3 triangles gets Start 6, Count 9, material 1.
                groups[i] = new GeoGrpItem { Start = start, Count = groupCount, MaterialIndex = i };
                start += groupCount;
                groupCount = 0;
            }

            // Sizes the pooled geometry from the gathered counts, with normals and one draw range
            // per shape.
            var ret = new LightGeometry(indices.Length, shapes.Length, vertices.Length / 3, true, false);

            fill(vertices, ret.Position);
            fill(normals, ret.Normal);
            Array.Copy(groups, ret.DrawRanges, ret.DrawRangesLength);
            ArrayPool<GeoGrpItem>.Shared.Return(groups);
            for (int i = 0; i < indices.Length; i++)
            {
                ret.Index[i] = indices[i];
            }

            return ret;
        }

        protected override Object3D ToObject3DNoChild()
        {
            var mesh = new Mesh(geometry.ToBufferGeo(), materials);
            CopyTransToObject3D(mesh);
            return mesh;
        }

        internal override PoolItem AcquirePoolItem(Object3D objPool, out AcquireState state)
        {
            return (objPool as MeshPool).Acquire(this, out state);
        }

        internal override Object3D NewOjbPool()
        {
            // The pool gets the first material, plus flags for whether this geometry has colors or
            // uvs.
            return new MeshPool(materials[0], true, geometry.ColorLength > 0, geometry.UvLength > 0, true, geometry.PositionLength);
        }
    }
}
