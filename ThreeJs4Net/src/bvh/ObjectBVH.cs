/*
 * Builds a BVH whose primitives are the Mesh, Line and Points objects found under a root object or
 * array. When IncludeInstances is set, each instance of an InstancedMesh is a separate primitive.
 * Each primitive is a composite id in PrimitiveBuffer: the low IdBits bits are the index into
 * Objects and the higher bits are the instance index. Bounds are written in the space given by the
 * inverse of MatrixWorld. Raycast moves the ray into that space for traversal, then raycasts each
 * reached object with the original world-space raycaster.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    public class ObjectBVH : BVH
    {
        public List<Object3D> Objects { get; private set; }
        public int IdBits { get; private set; }
        public int IdMask { get; private set; }
        public Uint32Array PrimitiveBuffer { get; private set; }

        public bool Precise { get; set; }
        public bool IncludeInstances { get; set; }
        public Matrix4 MatrixWorld { get; set; }
        public int PrimitiveBufferStride { get; private set; } = 1;

        /// <summary>
        /// The object list, id layout and filled primitive buffer are all set before Init runs. A
        /// leaf size of 1 is used unless the options give one. An array root uses a new Matrix4 as
        /// its frame; a single root uses its own matrixWorld.
        /// </summary>
        public ObjectBVH(object root, ObjectBVHOptions options = null)
        {
            options ??= new ObjectBVHOptions();
            options.MaxLeafSize ??= 1;
            Precise = options.Precise;
            IncludeInstances = options.IncludeInstances;
            MatrixWorld = options.MatrixWorld ?? ((root is Object3D[]) ? new Matrix4() : ((Object3D)root).matrixWorld);

            var objectSet = new HashSet<Object3D>();
            CollectObjects(root, objectSet);
            Objects = new List<Object3D>(objectSet);
            // For example, 5 objects give log2(5) ≈ 2.32, so 3 bits and mask 7. A single object
            // gives 0 bits, so every id is a pure instance index.
            IdBits = (int)Math.Ceiling(AlbeDor.Compatibility.FrameworkCompatibility.Log2(Objects.Count));
            IdMask = ConstructIdMask(IdBits);
            PrimitiveBuffer = new Uint32Array(CountPrimitives(Objects));
            FillPrimitiveBuffer(Objects, IdBits, PrimitiveBuffer);

            Init(options);
        }

        public Object3D GetObjectFromId(int compositeId)
        {
            int objId = GetObjectId(compositeId, IdMask);
            return Objects[objId];
        }

        public int GetInstanceFromId(int compositeId)
        {
            return GetInstanceId(compositeId, IdBits, IdMask);
        }

        /// <summary>
        /// This hides the base Init and only forwards to it.
        /// </summary>
        new private void Init(BvhBuildOptions options)
        {
            base.Init(options);
        }

        /// <summary>
        /// Writes min xyz, then max xyz, as six doubles at writeOffset for the primitive stored in
        /// slot i. The inverse of MatrixWorld is recomputed on each call.
        /// </summary>
        public override void  WritePrimitiveBounds(int i, double[] targetBuffer, int writeOffset)
        {
            var invMatWorld = new Matrix4();
            var boxTarget = new Box3(null,null);
            invMatWorld.Copy(MatrixWorld).Invert();
            GetPrimitiveBoundingBox((int)PrimitiveBuffer[i], invMatWorld, boxTarget);
            targetBuffer[writeOffset    ] = boxTarget.Min.X;
            targetBuffer[writeOffset + 1] = boxTarget.Min.Y;
            targetBuffer[writeOffset + 2] = boxTarget.Min.Z;
            targetBuffer[writeOffset + 3] = boxTarget.Max.X;
            targetBuffer[writeOffset + 4] = boxTarget.Max.Y;
            targetBuffer[writeOffset + 5] = boxTarget.Max.Z;
        }

        /// <summary>
        /// The range argument is ignored: one root always spans the whole primitive buffer.
        /// </summary>
        public override PrimitiveRange[] GetRootRanges((int, int)? range = null)
        {
            return new[] { PrimitiveRange.Create(0, PrimitiveBuffer.Length)  };
        }

        /// <summary>
        /// The caller's bounds callbacks are reused unchanged. The object callback is also exposed
        /// as an untyped primitive callback, and leaf iteration goes through IterateOverObjects,
        /// which decodes composite ids into objects.
        /// </summary>
        public override bool Shapecast(ShapeCastCallbacks callbacks)
        {
            var objectCallbacks = new ShapeCastCallbacks
            {
                BoundsTraverseOrder = callbacks.BoundsTraverseOrder,
                IntersectsBounds = callbacks.IntersectsBounds,
                IntersectsObject = callbacks.IntersectsObject,
                IntersectsPrimitive = callbacks.IntersectsObject == null ? null : (o, i, c, d) => callbacks.IntersectsObject((Object3D)o, i, c, d),
                ScratchPrimitive = null,
                Iterate = IterateOverObjects
            };
            return base.Shapecast(objectCallbacks);
        }

        /// <summary>
        /// 射线拾取（对应 three.js ObjectBVH.raycast）。
        /// 把射线变换到本坐标系做 shapecast，对命中的 Object3D 子网格在世界空间精确求交。
        /// </summary>
        public List<Raycaster.Intersection> Raycast(Raycaster raycaster, List<Raycaster.Intersection> intersects = null)
        {
            if (intersects == null) intersects = new List<Raycaster.Intersection>();
            bool firstHitOnly = raycaster.firstHitOnly;

            var localIntersects = new ListEx<Raycaster.Intersection>();
            var inverseMatrixWorld = new Matrix4();
            var ray = new Ray(null, null);
            var vec = new Vector3();
            var mesh = new Mesh(null, null);

            // 射线变换到本坐标系
            inverseMatrixWorld.Copy(MatrixWorld).Invert();
            // Bounds live in the inverse-MatrixWorld space, so box tests must use a ray
            // transformed into that space.
            ray.Copy(raycaster.ray).ApplyMatrix4(inverseMatrixWorld);

            double closestDistance = Double.PositiveInfinity;
            Raycaster.Intersection closestHit = null;

            Shapecast(new ShapeCastCallbacks
            {
                BoundsTraverseOrder = (box) => box.DistanceToPoint(ray.Origin),
                IntersectsBounds = (box, isLeaf, score, depth, nodeIndex) =>
                {
                    // With firstHitOnly, a box is accepted only if its local entry point, mapped
                    // back to world space, is nearer than the best hit so far. Later boxes are
                    // therefore pruned against closestDistance.
                    if (firstHitOnly)
                    {
                        if (ray.IntersectBox(box, vec) == null) return 0;
                        vec.ApplyMatrix4(MatrixWorld);
                        return raycaster.ray.Origin.DistanceTo(vec) < closestDistance ? 1 : 0;
                    }
                    return ray.IntersectsBox(box) ? 1 : 0;
                },
                IntersectsObject = (obj, instanceId, contained, depth) =>
                {
                    // Invisible objects add no hits. localIntersects is reused, so it is cleared
                    // for each object.
                    if (!obj.visible) return;
                    localIntersects.Clear();
                    if (obj is InstancedMesh im && IncludeInstances)
                    {
                        // A scratch mesh stands in for one instance, with world matrix
                        // im.matrixWorld × instance matrix. Its hits are then retargeted to the
                        // InstancedMesh with the instance id, and its material is cleared
                        // afterwards.
                        mesh.geometry = im.geometry;
                        mesh.material = im.material;
                        im.getMatrixAt(instanceId, mesh.matrixWorld);
                        mesh.matrixWorld.Premultiply(im.matrixWorld);
                        mesh.Raycast(raycaster, localIntersects);
                        foreach (var hit in localIntersects)
                        {
                            hit.target = im;
                            hit.instanceId = instanceId;
                        }
                        mesh.material = null;
                    }
                    else
                    {
                        // The object raycasts itself with the world-space raycaster, not the local
                        // ray.
                        obj.Raycast(raycaster, localIntersects);
                    }
                    if (firstHitOnly)
                    {
                        foreach (var hit in localIntersects)
                        {
                            if (hit.distance < closestDistance)
                            {
                                closestDistance = hit.distance;
                                closestHit = hit;
                            }
                        }
                    }
                    else
                    {
                        // Without firstHitOnly, hits are appended in callback order and are not
                        // sorted by distance.
                        intersects.AddRange(localIntersects);
                    }
                }
            });

            if (firstHitOnly && closestHit != null)
            {
                intersects.Add(closestHit);
            }
            return intersects;
        }

        /// <summary>
        /// Chooses one of three strategies. When instances are not split out, an InstancedMesh gets
        /// one box from its geometry under im.matrixWorld. Precise mode uses exact per-vertex or
        /// per-object bounds. Otherwise the transformed geometry box is clipped by its transformed
        /// bounding sphere.
        /// </summary>
        private void GetPrimitiveBoundingBox(int compositeId, Matrix4 inverseMatrixWorld, Box3 target)
        {
            var matrix = new Matrix4();
            var sphere = new Sphere(null, -1);
            int objId = GetObjectId(compositeId,IdMask);
            int instanceId = GetInstanceId(compositeId, IdBits, IdMask);
            Object3D obj = Objects[objId];
            if (!IncludeInstances && obj is InstancedMesh im)
            {
                im.geometry.computeBoundingBox();
                im.geometry.computeBoundingSphere();
                matrix.Copy(im.matrixWorld).Premultiply(inverseMatrixWorld);
                sphere.Copy(im.geometry.boundingSphere).ApplyMatrix4(matrix);
                target.Copy(im.geometry.boundingBox).ApplyMatrix4(matrix);
                ShrinkToSphere(target, sphere);
            }
            else
            {
                if (Precise)
                {
                    if (obj is InstancedMesh im3)
                    {
                        im3.getMatrixAt(instanceId, matrix);
                        matrix.Premultiply(im3.matrixWorld).Premultiply(inverseMatrixWorld);
                        GetPreciseBounds(im3.geometry, matrix, target);
                    }
                    else
                    {
                        matrix.Copy(obj.matrixWorld).Premultiply(inverseMatrixWorld);
                        target.SetFromObject(obj, true).ApplyMatrix4(inverseMatrixWorld);
                    }
                }
                else
                {
                    if (obj is InstancedMesh im2)
                    {
                        im2.geometry.computeBoundingBox();
                        im2.geometry.computeBoundingSphere();
                        im2.getMatrixAt(instanceId, matrix);
                        matrix.Premultiply(im2.matrixWorld).Premultiply(inverseMatrixWorld);
                        sphere.Copy(im2.geometry.boundingSphere).ApplyMatrix4(matrix);
                        target.Copy(im2.geometry.boundingBox).ApplyMatrix4(matrix);
                        ShrinkToSphere(target, sphere);
                    }
                    else
                    {
                        target.SetFromObject(obj, false).ApplyMatrix4(inverseMatrixWorld);
                    }
                }
            }
        }

        /// <summary>
        /// Counts one primitive per object, or im.count for an InstancedMesh when IncludeInstances
        /// is set. For example, a Mesh plus an InstancedMesh with 3 instances gives 4.
        /// </summary>
        private int CountPrimitives(IEnumerable<Object3D> objects)
        {
            int total = 0;
            foreach (var obj in objects)
                total += (!(obj is InstancedMesh im)) || !IncludeInstances ? 1 : im.count;
            return total;
        }

        /// <summary>
        /// Must walk the same objects with the same rule as CountPrimitives so that ptr never
        /// passes the buffer length. For example, with idBits = 1, instance 2 of object 1 gives (2
        /// &lt;&lt; 1) | 1 = 5.
        /// </summary>
        private void FillPrimitiveBuffer(IEnumerable<Object3D> objects, int idBits, Uint32Array target)
        {
            int ptr = 0;
            int objId = 0;
            foreach (var obj in objects)
            {
                if (obj is InstancedMesh im && IncludeInstances)
                {
                    int count = im.count;
                    for (int instanceId = 0; instanceId < count; instanceId++)
                        target[ptr++] = (uint)((instanceId << idBits) | objId);
                }
                else
                {
                    target[ptr++] = (uint)objId;
                }
                objId++;
            }
        }

        /// <summary>
        /// Sets the low idBits bits; for example, 3 bits give 7.
        /// </summary>
        private static int ConstructIdMask(int idBits)
        {
            int result = 0;
            for (int i = 0; i < idBits; i++)
                result = (result << 1) | 1;
            return result;
        }

        private static int GetObjectId(int id, int idMask)
        {
            return id & idMask;
        }

        /// <summary>
        /// Clears the object bits and shifts the rest down. For example, 5 with 1 bit gives (5
        /// &amp; ~1) &gt;&gt; 1 = 2.
        /// </summary>
        private static int GetInstanceId(int id, int idBits, int idMask)
        {
            return (id & ~idMask) >> idBits;
        }

        /// <summary>
        /// Arrays are walked element by element. Each Object3D is traversed, including itself. The
        /// set drops objects reached more than once, and anything that is not an Object3D is
        /// ignored.
        /// </summary>
        private static void CollectObjects(object root, HashSet<Object3D> objectSet)
        {
            if (root is Object3D[] meshes)
            {
                foreach (var child in meshes) CollectObjects(child, objectSet);
                return;
            }
            if (!(root is Object3D obj)) return;
            obj.traverse(child =>
            {
                if (child is Mesh || child is Line || child is Points)
                    objectSet.Add(child);
            });
        }

        /// <summary>
        /// Starts from an empty box and expands it by each transformed vertex in the draw range, so
        /// a geometry with zero vertices leaves it empty.
        /// </summary>
        private static void GetPreciseBounds(BufferGeometry geometry, Matrix4 matrix, Box3 target)
        {
            target.MakeEmpty();

            var drawRange = geometry.drawRange;
            var index = geometry.index;
            var posBuf = geometry.attributes["position"] as Float32BufferAttribute;
            int vertCount = index != null ? index.count : posBuf.count;
            int start = drawRange.start;
            // Clamps the range to the available vertices. For example, 100 vertices, start 10 and
            // count 1000 give end 90, so i runs from 10 to 99.
            int end = Math.Min(vertCount - start, drawRange.count);

            var vertex = new Vector3();
            for (int i = start, l = start + end; i < l; i++)
            {
                int vertIndex = i;
                if (index != null)
                    vertIndex = index.getIntX(vertIndex);
                vertex.FromBufferAttribute(posBuf, vertIndex).ApplyMatrix4(matrix);
                target.ExpandByPoint(vertex);
            }
        }

#pragma warning disable RCS1163 // Unused parameter.
        /// <summary>
        /// Decodes each composite id in [offset, offset + count) and passes its object and instance
        /// id to the callback when it has the Action&lt;object, int, bool, int&gt; type. It returns
        /// false in every case.
        /// </summary>
        private static bool IterateOverObjects(int offset, int count, BVH bvh, object callback, bool contained, int depth, object scratch)
        {
            var objBvh = bvh as ObjectBVH;
            var primitiveBuffer = objBvh.PrimitiveBuffer;
            var objects = objBvh.Objects;
            int idMask = objBvh.IdMask;
            int idBits = objBvh.IdBits;
            var cb = callback as Action<object, int, bool, int>;
            for (int i = offset, e = count + offset; i < e; i++)
            {
                uint compositeId = primitiveBuffer[i];
                int objId = GetObjectId((int)compositeId, idMask);
                int instanceId = GetInstanceId((int)compositeId, idBits, idMask);
                Object3D obj = objects[objId];
                if (cb != null) cb(obj, instanceId, contained, depth);
            }
            return false;
        }
#pragma warning restore RCS1163 // Unused parameter.

        /// <summary>
        /// Clamps the box to the cube around the sphere, because the axis-aligned box of a rotated
        /// box can be looser than the sphere. For example, a sphere at the origin with radius 1
        /// pulls a min of -1.4 up to -1.
        /// </summary>
        private static void ShrinkToSphere(Box3 box, Sphere sphere)
        {
            var temp = new Vector3();
            temp.Copy(sphere.Center).AddScalar(-sphere.Radius);
            box.Min.Max(temp);
            temp.Copy(sphere.Center).AddScalar(sphere.Radius);
            box.Max.Min(temp);
        }
    }

    public class ObjectBVHOptions : BvhBuildOptions
    {
        public bool Precise { get; set; }
        /// <summary>
        /// Instances are split into separate primitives unless this is turned off; Precise defaults
        /// to false.
        /// </summary>
        public bool IncludeInstances { get; set; } = true;
        public Matrix4 MatrixWorld { get; set; }
    }

    /// <summary>
    /// An array of arbitrary items used as a primitive buffer with a stride of 1. The array
    /// constructor keeps the caller's array, while the list constructor copies the list into a new
    /// array.
    /// </summary>
    public sealed class ObjectPrimitiveBuffer<T> : IPrimitiveBuffer
    {
        public readonly T[] Data;

        public int Stride => 1;

        public int Length => Data.Length;

        public ObjectPrimitiveBuffer(T[] data) { Data = data; }
        public ObjectPrimitiveBuffer(List<T> list) { Data = list.ToArray(); }

        public void Swap(int leftIndex, int rightIndex)
        {
            T temp = Data[leftIndex];
            Data[leftIndex] = Data[rightIndex];
            Data[rightIndex] = temp;
        }

        public T Get(int index) => Data[index];

        public void Set(int index, T value) => Data[index] = value;
    }
}
