/*
 * Builds a bounding volume hierarchy over a triangle mesh and answers spatial queries against it:
 * raycasts, box, sphere and geometry overlap, closest point and closest distance, pairwise casts
 * against another tree, refitting and serialization. Node data lives in one or more root byte
 * buffers, each read through 32-bit, 16-bit and 64-bit views, and every traversal starts at node 0
 * of each buffer. A leaf names a contiguous range of primitive slots. A slot becomes a triangle
 * number through ResolvePrimitiveIndex, which is either an indirect-buffer lookup or the identity,
 * and the triangle number becomes three vertex indices through the geometry index, or consecutive
 * vertices when there is no index. Overlap and distance queries go through Shapecast, with
 * callbacks that share mutable state in closures and use pooled ExtendedTriangle scratch objects,
 * each handed back to the pool in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// A bounds tree for mesh geometry primitives.
    /// </summary>
    public class MeshBVH : GeometryBVH
    {
        #region Properties

        /// <summary>Triangle positions array from geometry.</summary>
        public double[] Positions
        {
            // Read from Geometry on every access, so a replaced position attribute is seen at
            // once.
            get
            {
                var posAttr = Geometry.attributes.position;
                return posAttr.array;
            }
        }

        /// <summary>Triangle indices array from geometry.</summary>
        public int[] Index
        {
            get
            {
                var idxAttr = Geometry.index;
                // Null when the geometry has no index. TriangleCount and GetTriangleVertexIndices
                // read null as non-indexed vertices.
                return idxAttr?.intArray;
            }
        }

        /// <summary>Number of triangles in the mesh.</summary>
        public int TriangleCount
        {
            get
            {
                // Without an index, each triangle uses nine consecutive position values, so 36
                // values give 4 triangles. With an index, every three entries form one triangle,
                // so 12 indices also give 4. Integer division drops a trailing partial triangle.
                if (Index == null)
                    return Positions.Length / 9; // 3 vertices * 3 components per triangle
                return Index.Length / 3;
            }
        }

        /// <summary>Primitive stride is 3 (3 vertices per triangle).</summary>
        public override int PrimitiveStride => 3;

        /// <summary>Function to resolve triangle index from primitive index.</summary>
        public Func<int, int> ResolveTriangleIndex => ResolvePrimitiveIndex;

        #endregion

        #region Static Methods

        /// <summary>
        /// Serialize a MeshBVH instance.
        /// </summary>
        public static MeshBVHSerializedData Serialize(MeshBVH bvh, SerializeOptions options = null)
        {
            // A null options argument is replaced by a freshly built SerializeOptions before
            // CloneBuffers is read.
            options = options ?? new SerializeOptions();
            var geometry = bvh.Geometry;
            // Both branches below read the live node buffers and the indirect buffer of the BVH
            // directly.
            var roots = bvh._roots;
            var indirectBuffer = bvh._indirectBuffer;
            var indexAttr = geometry.index;

            // Version is written as 1. Deserialize rewrites node offsets only for version 0, so
            // data produced here is installed unchanged.
            var serialized = new MeshBVHSerializedData
            {
                Version = 1,
                Roots = null,
                Index = null,
                IndirectBuffer = null
            };

            // With CloneBuffers set, each root byte buffer and the index array are copied with
            // Array.Clone, so later refits or index edits on the live BVH do not reach the
            // serialized roots or index.
            if (options.CloneBuffers)
            {
                // Deep copy
                serialized.Roots = new byte[roots.Length][];
                for (int i = 0; i < roots.Length; i++)
                {
                    serialized.Roots[i] = (byte[])roots[i].Clone();
                }
                serialized.Index = indexAttr != null ? (int[])indexAttr.intArray.Clone() : null;
                serialized.IndirectBuffer = indirectBuffer?.Clone();
            }
            else
            {
                // Reference the same buffers
                serialized.Roots = roots;
                // Sharing branch: the result refers to the same arrays the BVH uses. A later Refit
                // therefore writes straight into the serialized roots, and edits to the serialized
                // arrays reach the BVH.
                serialized.Index = indexAttr != null ? indexAttr.intArray : null;
                serialized.IndirectBuffer = indirectBuffer;
            }

            return serialized;
        }

        /// <summary>
        /// Deserialize data to create a MeshBVH.
        /// </summary>
        public static MeshBVH Deserialize(MeshBVHSerializedData data, BufferGeometry geometry, DeserializeOptions options = null)
        {
            // The defaults restore the index and choose indirect mode exactly when the data
            // carries an indirect buffer. A caller-supplied options object is used as is, so its
            // Indirect flag need not match the data.
            if (options == null)
            {
                options = new DeserializeOptions
                {
                    SetIndex = true,
                    Indirect = data.IndirectBuffer != null
                };
            }

            var roots = data.Roots;
            var indexArray = data.Index;
            var indirectBuffer = data.IndirectBuffer;

            // Handle version fixup
            if (data.Version == 0)
            {
                // Version 0 roots are rewritten in place, so the arrays in data.Roots change as
                // well and are then installed as the new BVH's roots.
                FixupVersion(roots);
            }

            // Create skeleton instance without generation
            var bvh = new MeshBVH(geometry, new BvhBuildOptions
            {
                SkipGeneration = true,
                Indirect = options.Indirect
            });

            // SkipGeneration leaves the new instance without a built tree, so the serialized roots
            // and indirect buffer can be attached directly without a rebuild from the geometry.
            bvh._roots = roots;
            bvh._indirectBuffer = indirectBuffer;
            // The resolver maps a leaf slot to a triangle number. With an indirect buffer, slot i
            // reads entry i; without one, the slot is the triangle number. AssignTriangle,
            // TryIntersectPrimitive and the indirect iterator all read through this delegate.
            bvh.ResolvePrimitiveIndex = indirectBuffer != null
                ? (Func<int, int>)((i) => (int)indirectBuffer[i])
                : (i) => i;

            // Version fixup for old formats
            void FixupVersion(byte[][] array)
            {
                // Each root buffer is viewed as 32-bit and 16-bit words over the same bytes and
                // cut into 56-byte records of 14 words each. Trailing bytes short of a full record
                // are ignored.
                foreach (var buffer in array)
                {
                    var uint32Array = new Uint32Array(buffer);
                    var uint16Array = new Uint16Array(buffer);
                    int totalBytes = buffer.Length;
                    const int BYTES_PER_NODE = 56; // 14 * 4
                    int nodeCount = totalBytes / BYTES_PER_NODE;

                    for (int n = 0; n < nodeCount; n++)
                    {
                        int nodeIndex32 = 14 * n;
                        bool isLeaf = NodeBufferUtils.IsLeaf(2 * nodeIndex32, uint16Array);
                        if (!isLeaf)
                        {
                            // For inner nodes, word 6 of the record is rewritten from a word
                            // position to a node count relative to this node. For example, node n
                            // = 2 with a stored 70 becomes 70 / 14 - 2 = 3. Leaves keep word 6
                            // unchanged.
                            uint offset = uint32Array[nodeIndex32 + 6];
                            uint newOffset = (offset / 14) - (uint)n;
                            uint32Array[nodeIndex32 + 6] = newOffset;
                        }
                    }
                }
            }

            // Restore index if needed
            if (options.SetIndex)
            {
                // An existing index is overwritten element by element from the serialized array,
                // and needsUpdate is raised so the change is picked up. Array.Copy throws if the
                // geometry's array is shorter. When both refer to the same array, or the data has
                // no index, nothing is copied.
                var indexAttr = geometry.index;
                if (indexAttr != null)
                {
                    if (indexAttr.intArray != indexArray && indexArray != null)
                    {
                        Array.Copy(indexArray, indexAttr.intArray, indexArray.Length);
                        indexAttr.needsUpdate = true;
                    }
                }
                else if (indexArray != null)
                {
                    // When the geometry has no index, the serialized array itself is wrapped as a
                    // single-component attribute, so the geometry and the data share it.
                    var newIndexAttr = new BufferAttribute(indexArray, 1, false);
                    geometry.index = newIndexAttr;
                }
            }

            return bvh;
        }

        #endregion

        #region Core Methods

        /// <summary>
        /// Compute bounds for triangle primitives.
        /// </summary>
        public override void ComputePrimitiveBounds(int offset, int count, PrimitiveBoundsArray targetBuffer)
        {
            var geometry = Geometry;
            var indirectBuffer = _indirectBuffer;
            var posAttr = geometry.attributes.position;
            var index = geometry.index?.intArray;
            var normalized = posAttr.normalized;

            // The target holds six values per triangle and is addressed relative to
            // targetBuffer.Offset. A request is rejected when its last triangle would fall past
            // the end. For example, offset 10, count 5, Offset 10 and 30 data values (room for 5
            // triangles) pass because 5 is not above 5, while count 6 throws.
            if (offset < 0 || count + offset - targetBuffer.Offset > targetBuffer.Data.Length / 6)
            {
                throw new ArgumentException("MeshBVH: compute triangle bounds range is invalid.");
            }

            var posArray = posAttr.array;
            int stride = 3;
            int startOffset = 0;
            // Interleaved positions are read using the shared buffer's stride and the attribute's
            // offset inside each record. Plain attributes use stride 3 and start 0.
            if (posAttr is InterleavedBufferAttribute interleavedAttr)
            {
                stride = interleavedAttr.data.stride;
                startOffset = interleavedAttr.offset;
            }

            int bOffset = targetBuffer.Offset;
            for (int tri = offset, l = offset + count; tri < l; tri++)
            {
                // The slot is first resolved through the indirect buffer when one exists, then
                // multiplied by 3. The result is where the triangle's first entry sits in the
                // index, or in the vertex sequence.
                int tri2 = ((int?)indirectBuffer?[tri] ?? tri) * 3;
                // Output is relative to the buffer's Offset, so triangle Offset + k writes its six
                // values starting at k * 6.
                int bIndex = (tri - bOffset) * 6;
                int ai = tri2, bi = tri2 + 1, ci = tri2 + 2;

                // Indexed geometry turns the three sequence positions into vertex numbers.
                // Non-indexed geometry uses them as vertex numbers directly.
                if (index != null)
                {
                    ai = index[ai];
                    bi = index[bi];
                    ci = index[ci];
                }

                // Apply start offset and stride for non-normalized attributes
                if (!normalized)
                {
                    // Only the raw-array path needs array positions: vertex v starts at v * stride
                    // + startOffset, so vertex 5 with stride 8 and offset 3 starts at 43.
                    // Normalized attributes keep plain vertex numbers because GetPositionComponent
                    // reads them through getX, getY and getZ.
                    ai = ai * stride + startOffset;
                    bi = bi * stride + startOffset;
                    ci = ci * stride + startOffset;
                }

                for (int d = 0; d < 3; d++)
                {
                    double a, b, c;

                    if (normalized)
                    {
                        a = GetPositionComponent(posAttr, ai, d);
                        b = GetPositionComponent(posAttr, bi, d);
                        c = GetPositionComponent(posAttr, ci, d);
                    }
                    else
                    {
                        a = posArray[ai + d];
                        b = posArray[bi + d];
                        c = posArray[ci + d];
                    }

                    double min = a;
                    if (b < min) min = b;
                    if (c < min) min = c;

                    double max = a;
                    if (b > max) max = b;
                    if (c > max) max = c;

                    // Setting an epsilon so small floating point error doesn't result in missed hits
                    double halfExtents = (max - min) / 2.0;
                    // Each axis writes two values, center then padded half-extent, at bIndex + 2d.
                    // One triangle's six values therefore run x-center, x-half, y-center, y-half,
                    // z-center, z-half.
                    int bufferIndex = bIndex + d * 2;
                    targetBuffer[bufferIndex] = min + halfExtents;
                    // The half-extent grows by a tiny fraction of |min| + halfExtents. For
                    // example, min 2 and max 4 give center 3 and half-extent 1 + 3 × 1.1920929E-7,
                    // so boxes far from the origin are widened more.
                    targetBuffer[bufferIndex + 1] = halfExtents + (Math.Abs(min) + halfExtents) * 1.1920929E-7;
                }
            }
        }

        /// <summary>
        /// Raycast intersection with object.
        /// </summary>
        public override List<Raycaster.Intersection> RaycastObject3D(
            Object3D obj,
            Raycaster raycaster,
            List<Raycaster.Intersection> intersects = null)
        {
            if (intersects == null)
                intersects = new List<Raycaster.Intersection>();

            // Objects that cannot report materials produce no hits, and the caller's list comes
            // back unchanged.
            if (!(obj is IMaterialObject materialObj))
                return intersects;

            object material = null;
            var materials = materialObj.getMaterials();
            var groups = Geometry.groups;

            // The whole material array is passed on when the object is multi-material or the
            // geometry has groups. This routes per-triangle work to the group-aware paths;
            // otherwise one material is used and only its side matters.
            if (materials != null && materials.Length > 0 &&
                (materialObj.isMultiMaterial() || (groups != null && groups.Length > 0)))
            {
                material = materials;
            }
            else
            {
                material = materialObj.getMaterial();
            }

            // Without a material the query ends with no hits added.
            if (material == null)
                return intersects;

            // Get ray in local space
            var inverse = new Matrix4().Copy(obj.matrixWorld).Invert();
            // Traversal and triangle tests run in the mesh's local space. Each hit is later handed
            // to ConvertRaycastIntersect together with the object and the raycaster.
            var localRay = new Ray().Copy(raycaster.ray).ApplyMatrix4(inverse);

            var worldScale = new Vector3().SetFromMatrixScale(obj.matrixWorld);
            // The local direction, multiplied by the world scale, gives the length used to rescale
            // near and far. For example, localLength 2 and raycaster.far 10 give far 5. A zero
            // length leaves both values unchanged.
            var localDir = new Vector3().Copy(localRay.Direction).Mul(worldScale);
            var localLength = localDir.Length();

            double near = localLength > 0 ? raycaster.near / localLength : raycaster.near;
            // An infinite far is kept as is, with no division.
            double far = (double.IsPositiveInfinity(raycaster.far) || localLength <= 0)
                ? raycaster.far
                : raycaster.far / localLength;

            // firstHitOnly uses the ordered single-hit search; otherwise every hit is collected.
            // In both branches ConvertRaycastIntersect may return null, and such hits are dropped.
            if (raycaster.firstHitOnly)
            {
                var hit = RaycastFirst(localRay, material, near, far);
                if (hit.HasValue)
                {
                    var isec = ToIntersection(hit.Value);
                    isec = GeometryRayIntersectUtilities.ConvertRaycastIntersect(isec, obj, raycaster);
                    if (isec != null)
                        intersects.Add(isec);
                }
            }
            else
            {
                // Hits are appended in traversal order, not sorted by distance.
                var hits = Raycast(localRay, material, near, far);
                for (int i = 0; i < hits.Count; i++)
                {
                    var isec = ToIntersection(hits[i]);
                    isec = GeometryRayIntersectUtilities.ConvertRaycastIntersect(isec, obj, raycaster);
                    if (isec != null)
                        intersects.Add(isec);
                }
            }

            return intersects;
        }

        /// <summary>
        /// Update the stored bounds of the BVH.
        /// </summary>
        public void Refit(int[] nodeIndices = null)
        {
            // Without built roots there is nothing to refit.
            if (_roots == null)
                return;

            // Convert to HashSet for fast lookup
            HashSet<int> nodeIndexSet = null;
            // A null or empty list means a full refit, and RefitNode then visits every node. A
            // non-empty list becomes a set of global node numbers that each inner node checks for
            // its children.
            if (nodeIndices != null && nodeIndices.Length > 0)
            {
                nodeIndexSet = new HashSet<int>(nodeIndices);
            }

            // Node numbers continue across roots, since each buffer adds its node count (bytes /
            // 56). With a first root of 9 nodes, the second root's node 0 is numbered 9.
            int nodeIndexOffset = 0;
            foreach (var buffer in _roots)
            {
                var uint32Array = new Uint32Array(buffer);
                var uint16Array = new Uint16Array(buffer);
                var float64Array = new Float64Array(buffer);

                // Each root is refit from word 0, its top node. Recursion fixes the leaves first
                // and then widens or shrinks their parents on the way back up.
                RefitNode(0, nodeIndexOffset, false, uint32Array, uint16Array, float64Array, nodeIndexSet);
                nodeIndexOffset += buffer.Length / 56;
            }
        }

        /// <summary>
        /// Shapecast traversal.
        /// </summary>
        public override bool Shapecast(ShapeCastCallbacks callbacks)
        {
            // One pooled triangle serves as scratch for every leaf visited during this cast. It
            // goes back to the pool even if a callback throws.
            var triangle = ExtendedTrianglePool.GetPrimitive();
            try
            {
                // A triangle-specific callback takes precedence over the generic primitive
                // callback. The iterator chosen by Indirect decides whether leaf slots are
                // resolved before each triangle is loaded.
                var wrappedCallbacks = new ShapeCastCallbacks
                {
                    BoundsTraverseOrder = callbacks.BoundsTraverseOrder,
                    IntersectsBounds = callbacks.IntersectsBounds,
                    IntersectsRange = callbacks.IntersectsRange,
                    IntersectsPrimitive = callbacks.IntersectsTriangle ?? callbacks.IntersectsPrimitive,
                    ScratchPrimitive = triangle,
                    Iterate = Indirect ? (Func<int, int, BVH, object, bool, int, object, bool>)IterateOverTrianglesIndirect : IterateOverTriangles
                };

                return base.Shapecast(wrappedCallbacks);
            }
            finally
            {
                ExtendedTrianglePool.ReleasePrimitive(triangle);
            }
        }

        /// <summary>
        /// Check if BVH intersects with a Box3 (oriented bounding box).
        /// </summary>
        public bool IntersectsBox(Box3 box, Matrix4 boxToMesh = null)
        {
            // The box is placed into mesh space by boxToMesh, or by a fresh Matrix4 when none is
            // given, and becomes an oriented box. It is tested first against node bounds and then
            // against each leaf triangle.
            var obb = new OrientedBox();
            obb.Set(box.Min, box.Max, boxToMesh ?? new Matrix4());
            obb.NeedsUpdate = true;

            var triangle = ExtendedTrianglePool.GetPrimitive();
            try
            {
                // Node boxes are kept (1) or skipped (0) by the oriented-box test. A leaf range
                // loops only until the first overlapping triangle and returns true at once.
                return Shapecast(new ShapeCastCallbacks
                {
                    IntersectsBounds = (Box3 bounds, bool isLeaf, double score, int depth, int nodeIndex) =>
                    {
                        var boundsArray = BoxToBoundsArray(bounds);
                        return obb.IntersectsBox(boundsArray) ? 1 : 0;
                    },
                    IntersectsRange = (offset, count, contained, depth, nodeIndex, bounds) =>
                    {
                        for (int i = offset, l = offset + count; i < l; i++)
                        {
                            // AssignTriangle resolves the slot through the indirect mapping.
                            // NeedsUpdate followed by Update recomputes the triangle's derived
                            // data before the overlap test.
                            AssignTriangle(this, triangle, i);
                            triangle.NeedsUpdate = true;
                            triangle.Update();
                            if (obb.IntersectsTriangle(triangle))
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                });
            }
            finally
            {
                ExtendedTrianglePool.ReleasePrimitive(triangle);
            }
        }

        /// <summary>
        /// Check if BVH intersects with a sphere.
        /// </summary>
        public bool IntersectsSphere(Sphere sphere)
        {
            var triangle = ExtendedTrianglePool.GetPrimitive();
            try
            {
                // Same scheme as IntersectsBox: the sphere prunes node boxes, and leaf triangles
                // are tested one by one until the first overlap.
                return Shapecast(new ShapeCastCallbacks
                {
                    IntersectsBounds = (Box3 box, bool isLeaf, double score, int depth, int nodeIndex) =>
                    {
                        return sphere.IntersectsBox(box) ? 1 : 0;
                    },
                    IntersectsRange = (offset, count, contained, depth, nodeIndex, bounds) =>
                    {
                        for (int i = offset, l = offset + count; i < l; i++)
                        {
                            AssignTriangle(this, triangle, i);
                            triangle.NeedsUpdate = true;
                            triangle.Update();
                            if (triangle.IntersectsSphere(sphere))
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                });
            }
            finally
            {
                ExtendedTrianglePool.ReleasePrimitive(triangle);
            }
        }

        /// <summary>
        /// Check if BVH intersects with another geometry.
        /// </summary>
        public bool IntersectsGeometry(BufferGeometry otherGeometry, Matrix4 geomToMesh)
        {
            // A missing position attribute, a bounding box that cannot be computed, or zero
            // triangles on either side all answer false before any traversal.
            var otherPositionAttribute = otherGeometry.getAttribute("position");
            if (otherPositionAttribute == null)
                return false;

            // A missing box is computed on the other geometry; if it is still null afterwards, the
            // query gives up.
            if (otherGeometry.boundingBox == null)
                otherGeometry.computeBoundingBox();

            if (otherGeometry.boundingBox == null)
                return false;

            int otherTriangleCount = GeometryUtils.GetTriCount(otherGeometry);
            if (otherTriangleCount <= 0 || TriangleCount <= 0)
                return false;

            var otherIndexAttribute = otherGeometry.getIndex();
            // The other geometry's tree is used only when its primitives are triangles (stride 3).
            // Any other tree is ignored, and the brute-force path below runs instead.
            GeometryBVH otherBoundsTree = otherGeometry.BoundsTree;
            if (otherBoundsTree != null && otherBoundsTree.PrimitiveStride != 3)
                otherBoundsTree = null;

            // geomToMesh maps the other geometry into this mesh's space, and its inverse maps
            // back. currentLeafObb therefore holds a leaf box of this mesh as seen from the other
            // geometry.
            var inverseMatrix = new Matrix4().Copy(geomToMesh).Invert();

            // The other geometry's bounding box, placed in this mesh's space, culls nodes of this
            // tree before any triangle work.
            var otherObb = new OrientedBox().Set(
                otherGeometry.boundingBox.Min,
                otherGeometry.boundingBox.Max,
                geomToMesh);

            var currentLeafObb = new OrientedBox();
            currentLeafObb.Matrix.Copy(inverseMatrix);
            currentLeafObb.NeedsUpdate = true;

            // These reused six-value buffers keep the bounds callbacks from allocating per node.
            var currentBoundsArray = new double[6];
            var otherBoundsArray = new double[6];

            var currentTriangle = ExtendedTrianglePool.GetPrimitive();
            var otherTriangle = ExtendedTrianglePool.GetPrimitive();

            try
            {
                return Shapecast(new ShapeCastCallbacks
                {
                    IntersectsBounds = (Box3 box, bool isLeaf, double score, int depth, int nodeIndex) =>
                    {
                        var boxArray = BoxToBoundsArray(box, currentBoundsArray);
                        return otherObb.IntersectsBox(boxArray) ? 1 : 0;
                    },
                    IntersectsRange = (offset, count, contained, depth, nodeIndex, box) =>
                    {
                        // With a tree on both sides, each leaf of this tree starts a cast over the
                        // other tree, pruned by this leaf's box. Triangle pairs are compared in
                        // this mesh's space.
                        if (otherBoundsTree != null)
                        {
                            currentLeafObb.Min.Copy(box.Min);
                            currentLeafObb.Max.Copy(box.Max);
                            currentLeafObb.NeedsUpdate = true;

                            return otherBoundsTree.Shapecast(new ShapeCastCallbacks
                            {
                                IntersectsBounds = (Box3 otherBox, bool otherIsLeaf, double otherScore, int otherDepth, int otherNodeIndex) =>
                                {
                                    var otherBoxArray = BoxToBoundsArray(otherBox, otherBoundsArray);
                                    return currentLeafObb.IntersectsBox(otherBoxArray) ? 1 : 0;
                                },
                                IntersectsRange = (otherOffset, otherCount, otherContained, otherDepth, otherNodeIndex, otherBox) =>
                                {
                                    for (int i = otherOffset, l = otherOffset + otherCount; i < l; i++)
                                    {
                                        AssignTriangle(otherBoundsTree, otherTriangle, i);
                                        // The other triangle is moved into this mesh's space once,
                                        // then reused against every triangle of the current leaf.
                                        otherTriangle.A.ApplyMatrix4(geomToMesh);
                                        otherTriangle.B.ApplyMatrix4(geomToMesh);
                                        otherTriangle.C.ApplyMatrix4(geomToMesh);
                                        otherTriangle.NeedsUpdate = true;
                                        otherTriangle.Update();

                                        // The first overlapping pair returns true, which ends the
                                        // nested cast and the leaf callback of the outer cast.
                                        for (int j = offset, l2 = offset + count; j < l2; j++)
                                        {
                                            AssignTriangle(this, currentTriangle, j);
                                            currentTriangle.NeedsUpdate = true;
                                            currentTriangle.Update();
                                            if (currentTriangle.IntersectsTriangle(otherTriangle, null, true))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                    return false;
                                }
                            });
                        }
                        else
                        {
                            // Without a usable other tree, each leaf triangle of this mesh is
                            // moved into the other geometry's space and compared with every other
                            // triangle. That costs count × otherTriangleCount tests per leaf.
                            for (int i = offset, l = offset + count; i < l; i++)
                            {
                                AssignTriangle(this, currentTriangle, i);
                                currentTriangle.A.ApplyMatrix4(inverseMatrix);
                                currentTriangle.B.ApplyMatrix4(inverseMatrix);
                                currentTriangle.C.ApplyMatrix4(inverseMatrix);
                                currentTriangle.NeedsUpdate = true;
                                currentTriangle.Update();

                                for (int t = 0; t < otherTriangleCount; t++)
                                {
                                    // t * 3 is where triangle t starts in the other geometry's
                                    // index or vertex sequence.
                                    TriangleUtilities.SetTriangle(otherTriangle, t * 3, otherIndexAttribute, otherPositionAttribute);
                                    otherTriangle.NeedsUpdate = true;
                                    otherTriangle.Update();

                                    if (currentTriangle.IntersectsTriangle(otherTriangle, null, true))
                                    {
                                        return true;
                                    }
                                }
                            }
                            return false;
                        }
                    }
                });
            }
            finally
            {
                ExtendedTrianglePool.ReleasePrimitive(currentTriangle);
                ExtendedTrianglePool.ReleasePrimitive(otherTriangle);
            }
        }

        /// <summary>
        /// Compute the closest distance to another geometry.
        /// </summary>
        public double ClosestPointToGeometry(BufferGeometry otherGeometry, Matrix4 geometryToBvh, double minThreshold = 0, double maxThreshold = double.PositiveInfinity)
        {
            // Early exits return maxThreshold, the same value reported when no distance is found.
            var otherPositionAttribute = otherGeometry.getAttribute("position");
            if (otherPositionAttribute == null)
                return maxThreshold;

            if (otherGeometry.boundingBox == null)
                otherGeometry.computeBoundingBox();


            if (otherGeometry.boundingBox == null)
                return maxThreshold;


            int otherTriangleCount = GeometryUtils.GetTriCount(otherGeometry);
            if (otherTriangleCount <= 0 || TriangleCount <= 0)
                return maxThreshold;

            var otherIndexAttribute = otherGeometry.getIndex();
            GeometryBVH otherBoundsTree = otherGeometry.BoundsTree;
            if (otherBoundsTree != null && otherBoundsTree.PrimitiveStride != 3)
                otherBoundsTree = null;

            var inverseMatrix = new Matrix4().Copy(geometryToBvh).Invert();

            var otherObb = new OrientedBox()
                .Set(otherGeometry.boundingBox.Min, otherGeometry.boundingBox.Max, geometryToBvh);

            var currentLeafObb = new OrientedBox();
            currentLeafObb.Matrix.Copy(inverseMatrix);
            currentLeafObb.NeedsUpdate = true;

            var currentBoundsArray = new double[6];
            var otherBoundsArray = new double[6];

            var currentTriangle = ExtendedTrianglePool.GetPrimitive();
            var otherTriangle = ExtendedTrianglePool.GetPrimitive();
            // closestDistance is shared by every callback below, including those of the nested
            // cast. Each improvement tightens the pruning of boxes visited afterwards.
            double closestDistance = double.PositiveInfinity;

            try
            {
                Shapecast(new ShapeCastCallbacks
                {
                    BoundsTraverseOrder = (Box3 box) =>
                    {
                        // A node's score is the distance from the other geometry's oriented box to
                        // the node box. It is handed to IntersectsBounds as score.
                        return otherObb.DistanceToBox(BoxToBoundsArray(box, currentBoundsArray));
                    },
                    IntersectsBounds = (Box3 box, bool isLeaf, double score, int depth, int nodeIndex) =>
                    {
                        // A node is entered only if its score is below both the best distance so
                        // far and maxThreshold. For example, with best 0.8 and threshold 2, a node
                        // scored 1.1 is skipped.
                        if (score < closestDistance && score < maxThreshold)
                            return 1;
                        return 0;
                    },
                    IntersectsRange = (offset, count, contained, depth, nodeIndex, box) =>
                    {
                        // This leaf's box, viewed in the other geometry's space through the
                        // inverse matrix, is what prunes the other tree's nodes.
                        currentLeafObb.Min.Copy(box.Min);
                        currentLeafObb.Max.Copy(box.Max);
                        currentLeafObb.NeedsUpdate = true;

                        if (otherBoundsTree != null)
                        {
                            return otherBoundsTree.Shapecast(new ShapeCastCallbacks
                            {
                                BoundsTraverseOrder = (Box3 otherBox) =>
                                {
                                    return currentLeafObb.DistanceToBox(BoxToBoundsArray(otherBox, otherBoundsArray));
                                },
                                IntersectsBounds = (otherBox, otherIsLeaf, otherScore, otherDepth, otherNodeIndex) =>
                                {
                                    if (otherScore < closestDistance && otherScore < maxThreshold)
                                        return 1;
                                    return 0;
                                },
                                IntersectsRange = (otherOffset, otherCount, otherContained, otherDepth, otherNodeIndex, otherBox) =>
                                {
                                    for (int i = otherOffset, l = otherOffset + otherCount; i < l; i++)
                                    {
                                        AssignTriangle(otherBoundsTree, otherTriangle, i);
                                        otherTriangle.A.ApplyMatrix4(geometryToBvh);
                                        otherTriangle.B.ApplyMatrix4(geometryToBvh);
                                        otherTriangle.C.ApplyMatrix4(geometryToBvh);
                                        otherTriangle.NeedsUpdate = true;
                                        otherTriangle.Update();

                                        for (int j = offset, l2 = offset + count; j < l2; j++)
                                        {
                                            AssignTriangle(this, currentTriangle, j);
                                            currentTriangle.NeedsUpdate = true;
                                            currentTriangle.Update();

                                            // Both triangles are in this mesh's space here, so the
                                            // distance is measured in that space.
                                            double dist = currentTriangle.DistanceToTriangle(otherTriangle, null, null);
                                            if (dist < closestDistance)
                                            {
                                                closestDistance = dist;
                                            }

                                            // A pair closer than minThreshold is taken as good
                                            // enough and stops the search with true, keeping the
                                            // best distance found so far.
                                            if (dist < minThreshold)
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                    return false;
                                }
                            });
                        }
                        else
                        {
                            // Brute-force path: each other triangle is moved into this mesh's
                            // space and compared with every triangle of the current leaf.
                            for (int t = 0; t < otherTriangleCount; t++)
                            {
                                TriangleUtilities.SetTriangle(otherTriangle, t * 3, otherIndexAttribute, otherPositionAttribute);
                                otherTriangle.A.ApplyMatrix4(geometryToBvh);
                                otherTriangle.B.ApplyMatrix4(geometryToBvh);
                                otherTriangle.C.ApplyMatrix4(geometryToBvh);
                                otherTriangle.NeedsUpdate = true;
                                otherTriangle.Update();

                                for (int j = offset, l2 = offset + count; j < l2; j++)
                                {
                                    AssignTriangle(this, currentTriangle, j);
                                    currentTriangle.NeedsUpdate = true;
                                    currentTriangle.Update();

                                    double dist = currentTriangle.DistanceToTriangle(otherTriangle, null, null);
                                    if (dist < closestDistance)
                                    {
                                        closestDistance = dist;
                                    }

                                    if (dist < minThreshold)
                                    {
                                        return true;
                                    }
                                }
                            }
                            return false;
                        }
                    }
                });
            }
            finally
            {
                ExtendedTrianglePool.ReleasePrimitive(currentTriangle);
                ExtendedTrianglePool.ReleasePrimitive(otherTriangle);
            }

            // Check if we found a distance
            if (!double.IsPositiveInfinity(closestDistance))
            {
                // A found distance is returned as is. Only boxes are filtered by maxThreshold, so
                // a triangle pair inside an accepted box can yield a value above it.
                return closestDistance;
            }

            return maxThreshold;
        }

        /// <summary>
        /// Cast BVH against another BVH (optionally with a transform applied to the other BVH).
        /// </summary>
        public bool Bvhcast(MeshBVH otherBvh, Matrix4 matrixToLocal, object callbacks)
        {
            // Handle direct callback signature
            if (callbacks is Func<int, int, int, int, int, int, int, int, bool> directCallbacks)
            {
                // The callbacks argument is matched by runtime type in this order: a bare
                // eight-argument range delegate, MeshBvhcastCallbacks, then BvhcastCallbacks.
                // Anything else throws ArgumentException.
                return base.Bvhcast(otherBvh, matrixToLocal, directCallbacks);
            }

            // Handle MeshBvhcastCallbacks
            if (callbacks is MeshBvhcastCallbacks meshCallbacks)
            {
                var intersectsRanges = meshCallbacks.IntersectsRanges;
                var intersectsTriangles = meshCallbacks.IntersectsTriangles;

                if (intersectsTriangles != null)
                {
                    // Triangle callbacks are wrapped into a range callback that loads both
                    // triangles for each pair. These two pooled triangles are scratch for the
                    // whole cast and go back to the pool afterwards.
                    var tri1 = ExtendedTrianglePool.GetPrimitive();
                    var tri2 = ExtendedTrianglePool.GetPrimitive();

                    try
                    {
                        intersectsRanges = WrapIntersectsTriangles(
                            otherBvh, matrixToLocal, intersectsRanges, intersectsTriangles, tri1, tri2);

                        if (intersectsRanges == null)
                        {
                            throw new ArgumentException("MeshBVH.Bvhcast callbacks must provide IntersectsRanges or IntersectsTriangles.",
                                nameof(callbacks));
                        }

                        var result = base.Bvhcast(otherBvh, matrixToLocal,
                            new BvhcastCallbacks { IntersectsRanges = intersectsRanges });

                        return result;
                    }
                    finally
                    {
                        ExtendedTrianglePool.ReleasePrimitive(tri1);
                        ExtendedTrianglePool.ReleasePrimitive(tri2);
                    }
                }
                else if (intersectsRanges != null)
                {
                    // With only a range callback, no triangles are loaded; it is passed straight
                    // to the base cast.
                    return base.Bvhcast(otherBvh, matrixToLocal,
                        new BvhcastCallbacks { IntersectsRanges = intersectsRanges });
                }
                else
                {
                    throw new ArgumentException("MeshBVH.Bvhcast callbacks must provide IntersectsRanges or IntersectsTriangles.",
                        nameof(callbacks));
                }
            }

            // Handle standard BvhcastCallbacks
            if (callbacks is BvhcastCallbacks bvhcastCallbacks)
            {
                return base.Bvhcast(otherBvh, matrixToLocal, bvhcastCallbacks);
            }

            throw new ArgumentException("MeshBVH.Bvhcast callbacks must be a range callback or MeshBvhcastCallbacks.",
                nameof(callbacks));
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Options pass through HandleDeprecatedOptions before the base constructor builds the
        /// tree, or skips building it.
        /// </summary>
        public MeshBVH(BufferGeometry geometry, BvhBuildOptions options = null)
            : base(geometry, HandleDeprecatedOptions(options))
        {
        }

        private static BvhBuildOptions HandleDeprecatedOptions(BvhBuildOptions options)
        {
            if (options == null)
                return null;

            // MaxLeafTris is moved onto MaxLeafSize in a clone, so the caller's object is
            // untouched. MaxLeafTris 5 becomes MaxLeafSize 5 with MaxLeafTris cleared, and null
            // options stay null.
            if (options.MaxLeafTris.HasValue)
            {
                var newOptions = options.Clone();
                newOptions.MaxLeafSize = options.MaxLeafTris;
                newOptions.MaxLeafTris = null;
                return newOptions;
            }
            return options;
        }

        #endregion

        #region Public Helper Methods

        /// <summary>
        /// Shift all triangle offsets in the leaf nodes by the specified amount.
        /// </summary>
        public void ShiftTriangleOffsets(int offset)
        {
            // For meshes a primitive is a triangle, so shifting triangle offsets is the base
            // primitive shift.
            ShiftPrimitiveOffsets(offset);
        }

        /// <summary>
        /// Get root ranges as triangle ranges.
        /// </summary>
        public override PrimitiveRange[] GetRootRanges((int, int)? range = null)
        {
            return base.GetRootRanges(range);
        }

        /// <summary>
        /// Write primitive bounds for a triangle.
        /// </summary>
        public override void WritePrimitiveBounds(int triIndex, double[] target, int baseIndex)
        {
            // Unlike ComputePrimitiveBounds, this writes plain corners with no epsilon padding:
            // minX, minY, minZ at baseIndex to baseIndex + 2 and maxX, maxY, maxZ at baseIndex + 3
            // to baseIndex + 5.
            var geometry = Geometry;
            var indirectBuffer = _indirectBuffer;
            var posAttr = geometry.attributes.position;

            // The slot is resolved through the indirect buffer only when one exists.
            int actualTriIndex = (int?)indirectBuffer?[triIndex] ?? triIndex;
            GetTriangleVertexIndices(actualTriIndex, out int ai, out int bi, out int ci);

            for (int i = 0; i < 3; i++)
            {
                double a = GetPositionComponent(posAttr, ai, i);
                double b = GetPositionComponent(posAttr, bi, i);
                double c = GetPositionComponent(posAttr, ci, i);

                double min = a;
                if (b < min) min = b;
                if (c < min) min = c;

                double max = a;
                if (b > max) max = b;
                if (c > max) max = c;

                target[baseIndex + i] = min;
                target[baseIndex + i + 3] = max;
            }
        }

        /// <summary>
        /// Convert a primitive index to triangle vertex indices.
        /// </summary>
        private void GetTriangleVertexIndices(int triIndex, out int ai, out int bi, out int ci)
        {
            // Triangle 4 starts at sequence position 12. Indexed geometry reads index[12] to
            // index[14]; non-indexed geometry uses vertices 12, 13 and 14.
            int baseIndex = triIndex * 3;
            var idx = Index;
            if (idx != null)
            {
                ai = idx[baseIndex];
                bi = idx[baseIndex + 1];
                ci = idx[baseIndex + 2];
            }
            else
            {
                ai = baseIndex;
                bi = baseIndex + 1;
                ci = baseIndex + 2;
            }
        }

        /// <summary>
        /// Get the three vertices of a triangle by primitive index.
        /// </summary>
        public void GetTriangle(int triIndex, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            // Only Indirect trees run the resolver. The three vertices come back as new Vector3
            // objects, so callers may keep or modify them.
            int actualTriIndex = Indirect ? ResolvePrimitiveIndex(triIndex) : triIndex;
            GetTriangleVertexIndices(actualTriIndex, out int ai, out int bi, out int ci);

            var posAttr = Geometry.attributes.position;
            a = new Vector3(
                GetPositionComponent(posAttr, ai, 0),
                GetPositionComponent(posAttr, ai, 1),
                GetPositionComponent(posAttr, ai, 2));

            b = new Vector3(
                GetPositionComponent(posAttr, bi, 0),
                GetPositionComponent(posAttr, bi, 1),
                GetPositionComponent(posAttr, bi, 2));

            c = new Vector3(
                GetPositionComponent(posAttr, ci, 0),
                GetPositionComponent(posAttr, ci, 1),
                GetPositionComponent(posAttr, ci, 2));
        }

        /// <summary>
        /// Raycast against this BVH, returning all hits.
        /// </summary>
        public List<RaycastHit> Raycast(Ray ray, double near = 0, double far = double.PositiveInfinity, int side = 0)
        {
            // The side is boxed so both overloads share the object-based traversal, where
            // ResolveMaterialSide unboxes it.
            return Raycast(ray, (object)side, near, far);
        }

        public List<RaycastHit> Raycast(Ray ray, object materialOrSide, double near = 0, double far = double.PositiveInfinity)
        {
            var hits = new List<RaycastHit>();

            if (_roots == null)
                return hits;

            // Each root is traversed separately from its node 0, and all hits go into one list in
            // root order.
            foreach (var buffer in _roots)
            {
                var uint32Array = new Uint32Array(buffer);
                var uint16Array = new Uint16Array(buffer);
                var float64Array = new Float64Array(buffer);
                RaycastNode(0, uint32Array, uint16Array, float64Array, ray, materialOrSide, hits, near, far);
            }

            return hits;
        }

        /// <summary>
        /// Raycast against this BVH, returning the first hit.
        /// </summary>
        public RaycastHit? RaycastFirst(Ray ray, double near = 0, double far = double.PositiveInfinity, int side = 0)
        {
            return RaycastFirst(ray, (object)side, near, far);
        }

        public RaycastHit? RaycastFirst(Ray ray, object materialOrSide, double near = 0, double far = double.PositiveInfinity)
        {
            if (_roots == null)
                return null;

            RaycastHit? first = null;
            foreach (var buffer in _roots)
            {
                var uint32Array = new Uint32Array(buffer);
                var uint16Array = new Uint16Array(buffer);
                var float64Array = new Float64Array(buffer);
                var hit = RaycastFirstNode(0, uint32Array, uint16Array, float64Array, ray, materialOrSide, near, far);
                if (hit == null)
                    continue;

                // Across roots the nearest hit wins, and equal distances keep the earlier root's
                // hit.
                if (first == null || hit.Value.Distance < first.Value.Distance)
                {
                    first = hit;
                }
            }

            return first;
        }

        #endregion

        #region Raycasting Traversal

        /// <summary>
        /// Internal recursive raycast traversal with callback processing.
        /// </summary>
        private void RaycastNode(
            int nodeIndex32,
            Uint32Array uint32Array,
            Uint16Array uint16Array,
            Float64Array float64Array,
            Ray ray,
            object materialOrSide,
            List<RaycastHit> hits,
            double near,
            double far)
        {
            // The 16-bit word position is twice the 32-bit one. NodeBufferUtils reads leaf flags
            // and counts from the 16-bit view and offsets from the 32-bit view.
            int nodeIndex16 = nodeIndex32 * 2;
            bool isLeaf = NodeBufferUtils.IsLeaf(nodeIndex16, uint16Array);

            if (isLeaf)
            {
                // A leaf names a range of primitive slots: offset is the first slot and count is
                // how many.
                int offset = (int)NodeBufferUtils.GetOffset(nodeIndex32, uint32Array);
                int count = NodeBufferUtils.GetCount(nodeIndex16, uint16Array);
                IntersectTriangles(offset, count, ray, near, far, materialOrSide, hits);
            }
            else
            {
                // Each child is entered only if the ray crosses its box within near to far. Both
                // may be entered, which is how every hit gets collected.
                int leftIndex = NodeBufferUtils.LeftNode(nodeIndex32);
                if (IntersectRay(leftIndex, float64Array, ray, near, far))
                {
                    RaycastNode(leftIndex, uint32Array, uint16Array, float64Array, ray, materialOrSide, hits, near, far);
                }

                int rightIndex = NodeBufferUtils.RightNode(nodeIndex32, uint32Array);
                if (IntersectRay(rightIndex, float64Array, ray, near, far))
                {
                    RaycastNode(rightIndex, uint32Array, uint16Array, float64Array, ray, materialOrSide, hits, near, far);
                }
            }
        }

        private RaycastHit? RaycastFirstNode(
            int nodeIndex32,
            Uint32Array uint32Array,
            Uint16Array uint16Array,
            Float64Array float64Array,
            Ray ray,
            object materialOrSide,
            double near,
            double far)
        {
            int nodeIndex16 = nodeIndex32 * 2;
            bool isLeaf = NodeBufferUtils.IsLeaf(nodeIndex16, uint16Array);

            if (isLeaf)
            {
                int offset = (int)NodeBufferUtils.GetOffset(nodeIndex32, uint32Array);
                int count = NodeBufferUtils.GetCount(nodeIndex16, uint16Array);
                // At a leaf, only the nearest hit among its triangles is passed up.
                return IntersectClosestTriangle(offset, count, ray, near, far, materialOrSide);
            }

            // The child on the near side along the split axis is searched first. A non-negative
            // direction component visits left then right; a negative one visits right then left.
            int splitAxisIndex = (int)NodeBufferUtils.SplitAxis(nodeIndex32, uint32Array);
            double rayDir = GetVectorComponent(ray.Direction, splitAxisIndex);
            bool goLeft = rayDir >= 0;
            int firstIndex = goLeft ? NodeBufferUtils.LeftNode(nodeIndex32) : NodeBufferUtils.RightNode(nodeIndex32, uint32Array);
            int secondIndex = goLeft ? NodeBufferUtils.RightNode(nodeIndex32, uint32Array) : NodeBufferUtils.LeftNode(nodeIndex32);

            RaycastHit? firstHit = null;
            if (IntersectRay(firstIndex, float64Array, ray, near, far))
            {
                firstHit = RaycastFirstNode(firstIndex, uint32Array, uint16Array, float64Array, ray, materialOrSide, near, far);
            }

            if (firstHit != null)
            {
                // If the first hit lies at or before the second child's entry plane on the split
                // axis, nothing in the second child can be nearer, so it is skipped. For example,
                // going left on x, a hit at x = 3 with second-child minX = 5 returns at once; with
                // minX = 2 the second child is still searched.
                int secondBoundsOffset = secondIndex >> 1;
                double point = GetVectorComponent(firstHit.Value.Point, splitAxisIndex);
                bool beforeSecond = goLeft
                    ? point <= float64Array[secondBoundsOffset + splitAxisIndex]
                    : point >= float64Array[secondBoundsOffset + splitAxisIndex + 3];

                if (beforeSecond)
                {
                    return firstHit;
                }
            }

            RaycastHit? secondHit = null;
            if (IntersectRay(secondIndex, float64Array, ray, near, far))
            {
                secondHit = RaycastFirstNode(secondIndex, uint32Array, uint16Array, float64Array, ray, materialOrSide, near, far);
            }

            if (firstHit != null && secondHit != null)
            {
                // When both children hit, the nearer hit wins, and ties favor the child searched
                // first.
                return firstHit.Value.Distance <= secondHit.Value.Distance ? firstHit : secondHit;
            }

            return firstHit ?? secondHit;
        }

        /// <summary>
        /// Process triangle intersections for a leaf node.
        /// </summary>
        private void IntersectTriangles(int offset, int count, Ray ray, double near, double far, object materialOrSide, List<RaycastHit> hits)
        {
            for (int i = offset, end = offset + count; i < end; i++)
            {
                // Every slot in the leaf is tested, and each matching material group can add its
                // own hit.
                AddPrimitiveIntersections(i, ray, near, far, materialOrSide, hits);
            }
        }

        private RaycastHit? IntersectClosestTriangle(int offset, int count, Ray ray, double near, double far, object materialOrSide)
        {
            RaycastHit? closest = null;
            double bestDistance = double.PositiveInfinity;

            for (int i = offset, end = offset + count; i < end; i++)
            {
                var hit = GetClosestPrimitiveIntersection(i, ray, near, far, materialOrSide);
                // Only strictly nearer hits replace the current best, so among equal distances the
                // lowest slot is kept.
                if (hit == null || hit.Value.Distance >= bestDistance)
                    continue;

                bestDistance = hit.Value.Distance;
                closest = hit;
            }

            return closest;
        }

        /// <summary>
        /// Resolve material side for an indirect primitive (triangle index) and add all material/group hits.
        /// </summary>
        private void AddPrimitiveIntersections(int primitiveIndex, Ray ray, double near, double far, object materialOrSide, List<RaycastHit> hits)
        {
            // Handle materials array or single side value
            if (materialOrSide is ListEx<Material> materials)
            {
                // A material list routes through group matching. Anything else is reduced to one
                // side value and reported with material index 0.
                AddPrimitiveIntersectionsForMaterials(primitiveIndex, ray, near, far, materials, hits);
                return;
            }

            // Single side value
            int side = ResolveMaterialSide(materialOrSide);
            if (TryIntersectPrimitive(primitiveIndex, ray, near, far, side, 0, out var hit))
            {
                hits.Add(hit);
            }
        }

        private RaycastHit? GetClosestPrimitiveIntersection(int primitiveIndex, Ray ray, double near, double far, object materialOrSide)
        {
            if (materialOrSide is ListEx<Material> materials)
            {
                return GetClosestPrimitiveIntersectionForMaterials(primitiveIndex, ray, near, far, materials);
            }

            int side = ResolveMaterialSide(materialOrSide);
            return TryIntersectPrimitive(primitiveIndex, ray, near, far, side, 0, out var hit)
                ? hit
                : (RaycastHit?)null;
        }

        private void AddPrimitiveIntersectionsForMaterials(int primitiveIndex, Ray ray, double near, double far, ListEx<Material> materials, List<RaycastHit> hits)
        {
            var groups = Geometry.groups;
            // Group Start and Count are in index-sequence units, so the triangle number is
            // multiplied by 3 before comparing. For example, triangle 7 becomes 21, which lies in
            // a group with Start 18 and Count 6 (positions 18 to 23).
            int actualPrimIndex = ResolveTriangleIndex(primitiveIndex) * 3;

            if (groups != null && groups.Length > 0)
            {
                // Every group containing the triangle is tested. Overlapping groups can therefore
                // yield several hits for one triangle, each with its own side and material index.
                for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
                {
                    var group = groups[groupIndex];
                    if (actualPrimIndex < group.Start || actualPrimIndex >= group.Start + group.Count)
                        continue;

                    // A material index past the end of the list falls back to the last material. A
                    // null entry skips the group.
                    var material = materials.Length > group.MaterialIndex
                        ? materials[group.MaterialIndex]
                        : materials.LastOrDefault();

                    if (material == null)
                        continue;

                    if (TryIntersectPrimitive(primitiveIndex, ray, near, far,
                        material.side, group.MaterialIndex, out var hit))
                    {
                        hits.Add(hit);
                    }
                }
            }
            else
            {
                // Without groups only the first material's side applies, and an empty list yields
                // no hit.
                var singleMaterial = materials.Length > 0 ? materials[0] : null;
                if (singleMaterial == null)
                    return;

                if (TryIntersectPrimitive(primitiveIndex, ray, near, far,
                    singleMaterial.side, 0, out var hit))
                {
                    hits.Add(hit);
                }
            }
        }

        private RaycastHit? GetClosestPrimitiveIntersectionForMaterials(int primitiveIndex, Ray ray, double near, double far, ListEx<Material> materials)
        {
            RaycastHit? closest = null;
            var groups = Geometry.groups;
            int actualPrimIndex = ResolveTriangleIndex(primitiveIndex) * 3;

            if (groups != null && groups.Length > 0)
            {
                for (int groupIndex = 0; groupIndex < groups.Length; groupIndex++)
                {
                    var group = groups[groupIndex];
                    if (actualPrimIndex < group.Start || actualPrimIndex >= group.Start + group.Count)
                        continue;

                    var material = materials.Length > group.MaterialIndex
                        ? materials[group.MaterialIndex]
                        : materials.LastOrDefault();
                    if (material == null)
                        continue;

                    // Unlike the collecting variant, only the nearest hit across matching groups
                    // is kept, and ties keep the earlier group.
                    if (!TryIntersectPrimitive(primitiveIndex, ray, near, far, material.side, group.MaterialIndex, out var hit))
                        continue;

                    if (closest == null || hit.Distance < closest.Value.Distance)
                    {
                        closest = hit;
                    }
                }

                return closest;
            }

            var singleMaterial = materials.Length > 0 ? materials[0] : null;
            if (singleMaterial == null)
                return null;

            return TryIntersectPrimitive(primitiveIndex, ray, near, far, singleMaterial.side, 0, out var singleHit)
                ? singleHit
                : (RaycastHit?)null;
        }

        private bool TryIntersectPrimitive(int primitiveIndex, Ray ray, double near, double far, int side, int materialIndex, out RaycastHit hit)
        {
            // The resolved triangle number is what gets reported and what finds the vertex indices
            // for attribute lookups. GetTriangle does its own resolving from the slot.
            int actualTriIndex = ResolveTriangleIndex(primitiveIndex);
            GetTriangle(primitiveIndex, out var vA, out var vB, out var vC);

            if (RayIntersectsTriangle(ray, vA, vB, vC, near, far, side, out double dist, out var point))
            {
                // Vertex indices are fetched only after a hit, so misses skip all attribute reads.
                GetTriangleVertexIndices(actualTriIndex, out int vi0, out int vi1, out int vi2);

                var normalAttr = Geometry.attributes.normal;
                var uv = Geometry.attributes.uv;
                var uv2 = Geometry.attributes["uv2"];

                Vector2 hitUv = null, hitUv2 = null;
                Vector3 hitNormal = null;
                // The face normal follows the winding of the positions and does not depend on any
                // stored normal attribute.
                Vector3 faceNormal = AlbeDor.MathLib.Triangle.GetNormal(vA, vB, vC, new Vector3());

                if (uv != null)
                {
                    // UVs are interpolated at the hit point from the three vertex values using the
                    // point's barycentric weights in triangle vA, vB, vC.
                    var uvA = Vector2Ext.FromBufferAttribute(new Vector2(), uv, vi0);
                    var uvB = Vector2Ext.FromBufferAttribute(new Vector2(), uv, vi1);
                    var uvC = Vector2Ext.FromBufferAttribute(new Vector2(), uv, vi2);
                    hitUv = AlbeDor.MathLib.Triangle.GetInterpolation(point, vA, vB, vC, uvA, uvB, uvC, new Vector2());
                }

                if (uv2 != null)
                {
                    var uv2A = Vector2Ext.FromBufferAttribute(new Vector2(), uv2, vi0);
                    var uv2B = Vector2Ext.FromBufferAttribute(new Vector2(), uv2, vi1);
                    var uv2C = Vector2Ext.FromBufferAttribute(new Vector2(), uv2, vi2);
                    hitUv2 = AlbeDor.MathLib.Triangle.GetInterpolation(point, vA, vB, vC, uv2A, uv2B, uv2C, new Vector2());
                }

                if (normalAttr != null)
                {
                    var nA = Vector3Ext.FromBufferAttribute(new Vector3(), normalAttr, vi0);
                    var nB = Vector3Ext.FromBufferAttribute(new Vector3(), normalAttr, vi1);
                    var nC = Vector3Ext.FromBufferAttribute(new Vector3(), normalAttr, vi2);
                    hitNormal = AlbeDor.MathLib.Triangle.GetInterpolation(point, vA, vB, vC, nA, nB, nC, new Vector3());
                    // The interpolated normal is negated when it points along the ray, so the
                    // reported normal faces back against the ray direction.
                    if (hitNormal.Dot(ray.Direction) > 0)
                    {
                        hitNormal.MulScalar(-1);
                    }
                }

                // VertexIndices and TriangleIndex hold resolved numbers, not BVH slots. Barycoord
                // is not set here.
                hit = new RaycastHit
                {
                    Distance = dist,
                    Point = point,
                    TriangleIndex = actualTriIndex,
                    MaterialIndex = materialIndex,
                    VertexIndices = new[] { vi0, vi1, vi2 },
                    Uv = hitUv,
                    Uv2 = hitUv2,
                    Normal = hitNormal,
                    FaceNormal = faceNormal
                };
                return true;
            }

            // On a miss, hit is the default value and the false result tells callers not to use
            // it.
            hit = default(RaycastHit);
            return false;
        }

        /// <summary>
        /// Find the closest point in the BVH to the queried point.
        /// </summary>
        public double ClosestPointToPoint(Vector3 point, out Vector3 closestPoint, double maxThreshold = double.PositiveInfinity)
        {
            // With minThreshold 0, the search runs until no box can hold a nearer point.
            return ClosestPointToPoint(point, out closestPoint, 0, maxThreshold);
        }

        public double ClosestPointToPoint(Vector3 point, out Vector3 closestPoint, double minThreshold, double maxThreshold)
        {
            // Thresholds are squared so every comparison stays in squared distance, and the square
            // root is taken once at the end. For example, maxThreshold 3 prunes boxes whose
            // squared distance is 9 or more.
            double minThresholdSq = minThreshold * minThreshold;
            double maxThresholdSq = maxThreshold * maxThreshold;
            double closestDistanceSq = double.PositiveInfinity;
            var best = new Vector3();
            var triangle = ExtendedTrianglePool.GetPrimitive();
            var tempClosestPoint = new Vector3();

            try
            {
                Shapecast(new ShapeCastCallbacks
                {
                    BoundsTraverseOrder = (Box3 box) =>
                    {
                        // The squared gap from the point to the box is the score that
                        // IntersectsBounds compares against the best squared distance.
                        return PointToBoxDistSq(point, box);
                    },
                    IntersectsBounds = (Box3 box, bool isLeaf, double score, int depth, int nodeIndex) =>
                    {
                        if (score < closestDistanceSq && score < maxThresholdSq)
                            return 1;
                        return 0;
                    },
                    IntersectsRange = (offset, count, contained, depth, nodeIndex, bounds) =>
                    {
                        for (int i = offset, l = offset + count; i < l; i++)
                        {
                            AssignTriangle(this, triangle, i);
                            triangle.NeedsUpdate = true;
                            triangle.Update();
                            triangle.ClosestPointToPoint(point, tempClosestPoint);

                            // best copies the candidate because tempClosestPoint is overwritten by
                            // the next triangle.
                            double dist = point.DistanceToSquared(tempClosestPoint);
                            if (dist < closestDistanceSq)
                            {
                                closestDistanceSq = dist;
                                best.Copy(tempClosestPoint);
                            }

                            // A triangle within minThreshold ends the search early, keeping the
                            // current best.
                            if (dist < minThresholdSq)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                });
            }
            finally
            {
                ExtendedTrianglePool.ReleasePrimitive(triangle);
            }

            // If no triangle was reached, for instance because every box was beyond maxThreshold,
            // closestPoint is a fresh Vector3 and maxThreshold is returned.
            if (double.IsPositiveInfinity(closestDistanceSq))
            {
                closestPoint = new Vector3();
                return maxThreshold;
            }

            // The result is cloned so the caller's vector is independent of the working copy
            // captured by the closures.
            closestPoint = best.Clone();
            return Math.Sqrt(closestDistanceSq);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Ray-triangle intersection limited to the near/far range.
        /// </summary>
        private static bool RayIntersectsTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c,
                                                   double near, double far, int side,
                                                   out double t, out Vector3 point)
        {
            point = Vector3.Origin;
            t = 0;

            bool backfaceCulling;
            // Side 0 culls back faces. Side 1 swaps a and c to reverse the winding, so only back
            // faces of the original triangle can be hit. Any other value tests both faces.
            switch (side)
            {
                case 0: // front side
                    backfaceCulling = true;
                    break;
                case 1: // back side
                    var tmp = a; a = c; c = tmp;
                    backfaceCulling = true;
                    break;
                default:
                    backfaceCulling = false;
                    break;
            }

            var intersectionPoint = ray.IntersectTriangle(a, b, c, backfaceCulling, new Vector3());
            if (intersectionPoint == null)
                return false;

            // t is the Euclidean distance from the ray origin to the hit, not a ray parameter; the
            // two agree only for a unit-length direction. near and far are compared against this
            // distance.
            t = intersectionPoint.DistanceTo(ray.Origin);
            if (t < near || t > far)
                return false;

            point = intersectionPoint;
            return true;
        }

        /// <summary>
        /// Get position component by vertex index and component (0=X, 1=Y, 2=Z).
        /// </summary>
        private static double GetPositionComponent(BufferAttribute posAttr, int vertexIndex, int component)
        {
            // Any component other than 0 or 1 reads Z.
            switch (component)
            {
                case 0: return posAttr.getX(vertexIndex);
                case 1: return posAttr.getY(vertexIndex);
                default: return posAttr.getZ(vertexIndex);
            }
        }

        private static Raycaster.Intersection ToIntersection(RaycastHit hit)
        {
            // index and faceIndex both carry the resolved triangle number. The point and the
            // vector fields are cloned so the intersection shares no objects with the hit.
            var isec = new Raycaster.Intersection
            {
                distance = hit.Distance,
                point = hit.Point.Clone(),
                index = hit.TriangleIndex,
                faceIndex = hit.TriangleIndex
            };

            if (hit.VertexIndices != null)
            {
                // face records the three vertex indices, the face normal and the material index. A
                // hit with no vertex indices but with a face normal gets a face with zero indices.
                isec.face = new Face3(
                    hit.VertexIndices[0],
                    hit.VertexIndices[1],
                    hit.VertexIndices[2],
                    hit.FaceNormal?.Clone(),
                    hit.MaterialIndex);
            }
            else if (hit.FaceNormal != null)
            {
                isec.face = new Face3(0, 0, 0, hit.FaceNormal.Clone(), hit.MaterialIndex);
            }

            if (hit.Uv != null)
                isec.uv = hit.Uv.Clone();

            if (hit.Uv2 != null)
                isec.uv2 = hit.Uv2.Clone();

            if (hit.Normal != null)
                isec.normal = hit.Normal.Clone();

            if (hit.Barycoord != null)
                isec.barycoord = hit.Barycoord.Clone();

            return isec;
        }

        private static double PointToBoxDistSq(Vector3 p, Box3 box)
        {
            // Per axis, the gap is how far the point lies outside the box, or zero inside. For
            // example, x = 7 against [2, 5] gives 2, y inside gives 0, and z = -1 against [0, 4]
            // gives 1, so the result is 4 + 0 + 1 = 5.
            double dx = Math.Max(0, Math.Max(box.Min.X - p.X, p.X - box.Max.X));
            double dy = Math.Max(0, Math.Max(box.Min.Y - p.Y, p.Y - box.Max.Y));
            double dz = Math.Max(0, Math.Max(box.Min.Z - p.Z, p.Z - box.Max.Z));
            return dx * dx + dy * dy + dz * dz;
        }


        /// <summary>
        /// Slab test against a node box: per axis, the ray parameters where it enters and leaves
        /// the planes are intersected across x, y and z. The box counts as hit if the combined
        /// interval overlaps near to far.
        /// </summary>
        private static bool IntersectRay(int nodeIndex32, Float64Array array, Ray ray, double near, double far)
        {
            // Precompute inverse direction
            double invDirX = 1.0 / ray.Direction.X;
            // A zero direction component gives an infinite reciprocal under IEEE arithmetic. Its
            // sign, including that of negative zero, decides which plane is entry and which is
            // exit.
            double invDirY = 1.0 / ray.Direction.Y;
            double invDirZ = 1.0 / ray.Direction.Z;
            double originX = ray.Origin.X;
            double originY = ray.Origin.Y;
            double originZ = ray.Origin.Z;

            // Bounds are read from the 64-bit view at half the 32-bit word position, laid out as
            // min x, y, z followed by max x, y, z.
            int node = nodeIndex32 >> 1;

            // Read node bounds
            double minX = array[node];
            double maxX = array[node + 3];
            double minY = array[node + 1];
            double maxY = array[node + 4];
            double minZ = array[node + 2];
            double maxZ = array[node + 5];

            // X axis
            double t1x, t2x;
            if (invDirX >= 0)
            {
                t1x = (minX - originX) * invDirX;
                t2x = (maxX - originX) * invDirX;
            }
            else
            {
                t1x = (maxX - originX) * invDirX;
                t2x = (minX - originX) * invDirX;
            }

            // Y axis
            double t1y, t2y;
            if (invDirY >= 0)
            {
                t1y = (minY - originY) * invDirY;
                t2y = (maxY - originY) * invDirY;
            }
            else
            {
                t1y = (maxY - originY) * invDirY;
                t2y = (minY - originY) * invDirY;
            }

            // Disjoint x and y intervals mean the ray misses the box.
            if (t1x > t2y || t1y > t2x)
                return false;

            // Combine X/Y
            if (t1y > t1x || double.IsNaN(t1x))
                t1x = t1y;
            // NaN comes from 0 × infinity when the origin sits exactly on a plane and the
            // direction component is zero. The other axis's value replaces it, here and in the z
            // combination below.
            if (t2y < t2x || double.IsNaN(t2x))
                t2x = t2y;

            // Z axis
            double t1z, t2z;
            if (invDirZ >= 0)
            {
                t1z = (minZ - originZ) * invDirZ;
                t2z = (maxZ - originZ) * invDirZ;
            }
            else
            {
                t1z = (maxZ - originZ) * invDirZ;
                t2z = (minZ - originZ) * invDirZ;
            }

            // Disjoint with the z interval means a miss.
            if (t1x > t2z || t1z > t2x)
                return false;

            // Final combination
            if (t1z > t1x || double.IsNaN(t1x))
                t1x = t1z;
            if (t2z < t2x || double.IsNaN(t2x))
                t2x = t2z;

            double t1 = t1x;
            double t2 = t2x;

            // Entry must come no later than far, and exit no earlier than near. For example,
            // interval [4, 9] with near 0 and far 3 fails because 4 > 3.
            return t1 <= far && t2 >= near;
        }

        private static int ResolveMaterialSide(object materialOrSide)
        {
            // A Material gives its side, a boxed int is used as the side, and anything else, null
            // included, means side 0.
            if (materialOrSide is Material material)
                return material.side;
            if (materialOrSide is int side)
                return side;
            return 0;
        }

        private static double GetVectorComponent(Vector3 vector, int axis)
        {
            // Axis values other than 0 and 1 read Z, matching GetPositionComponent.
            switch (axis)
            {
                case 0: return vector.X;
                case 1: return vector.Y;
                default: return vector.Z;
            }
        }

        private static double[] BoxToBoundsArray(Box3 box, double[] target = null)
        {
            // Without a target a new six-element array is allocated. Callbacks that run per node
            // pass a reused one instead.
            if (target == null)
                target = new double[6];

            target[0] = box.Min.X;
            target[1] = box.Min.Y;
            target[2] = box.Min.Z;
            target[3] = box.Max.X;
            target[4] = box.Max.Y;
            target[5] = box.Max.Z;
            return target;
        }


        private static bool IterateOverTriangles(int offset, int count, BVH bvh,
            object intersectsTriangleFunc, bool contained, int depth, object triangleObj)
        {
            // Both iterators visit nothing and return false when given a tree that is not a
            // MeshBVH or scratch that is not an ExtendedTriangle.
            var meshBvh = bvh as MeshBVH;
            if (meshBvh == null)
                return false;

            var triangle = triangleObj as ExtendedTriangle;
            if (triangle == null)
                return false;

            var geometry = meshBvh.Geometry;
            var index = geometry.index;
            var pos = geometry.attributes.position;

            for (int i = offset, l = offset + count; i < l; i++)
            {
                // Direct mode: the slot is the triangle number itself, and primIndex * 3 is its
                // start in the index or vertex sequence.
                int primIndex = i;
                TriangleUtilities.SetTriangle(triangle, primIndex * 3, index, pos);
                triangle.NeedsUpdate = true;
                // The first callback returning true stops the range and is returned upward.
                if (BVH.InvokePrimitiveCallback(intersectsTriangleFunc, triangle, primIndex, contained, depth))
                    return true;
            }
            return false;
        }

        private static bool IterateOverTrianglesIndirect(int offset, int count, BVH bvh,
            object intersectsTriangleFunc, bool contained, int depth, object triangleObj)
        {
            var meshBvh = bvh as MeshBVH;
            if (meshBvh == null)
                return false;

            var triangle = triangleObj as ExtendedTriangle;
            if (triangle == null)
                return false;

            var geometry = meshBvh.Geometry;
            var index = geometry.index;
            var pos = geometry.attributes.position;

            for (int i = offset, l = offset + count; i < l; i++)
            {
                // Indirect mode: the slot goes through the resolver, and the callback receives the
                // resolved triangle number.
                int primIndex = meshBvh.ResolveTriangleIndex(i);
                TriangleUtilities.SetTriangle(triangle, primIndex * 3, index, pos);
                triangle.NeedsUpdate = true;
                if (BVH.InvokePrimitiveCallback(intersectsTriangleFunc, triangle, primIndex, contained, depth))
                    return true;
            }
            return false;
        }

        private static Vector3 ClosestPointOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Voronoi-region search: dot products classify where p falls relative to the triangle.
            // Vertex regions return a corner, edge regions return a point on AB, AC or BC, and
            // otherwise barycentric weights v and w give the interior point.
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            double d1 = ab.Dot(ap);
            double d2 = ac.Dot(ap);
            // p lies behind both edges from a, so a is closest. For example, with a at the origin,
            // b = (1, 0, 0), c = (0, 1, 0) and p = (-1, -1, 0), d1 = -1 and d2 = -1.
            if (d1 <= 0 && d2 <= 0) return a;

            var bp = p - b;
            double d3 = ab.Dot(bp);
            double d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return b;

            var cp = p - c;
            double d5 = ab.Dot(cp);
            double d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return c;

            double vc = d1 * d4 - d3 * d2;
            // Edge AB, with v the fraction along AB. With the triangle above and p = (0.5, -1, 0):
            // d1 = 0.5, d3 = -0.5 and vc = -1, so v = 0.5 and the result is (0.5, 0, 0).
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double v = d1 / (d1 - d3);
                return a + (ab * v);
            }

            double vb = d5 * d2 - d1 * d6;
            // Edge AC, with w the fraction along AC.
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double w = d2 / (d2 - d6);
                return a + (ac * w);
            }

            double va = d3 * d6 - d5 * d4;
            // Edge BC, with w the fraction from b toward c.
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return b + (c - b) * w;
            }

            // Interior: va, vb and vc are unnormalized barycentric weights, divided here by their
            // sum.
            double denom = 1 / (va + vb + vc);
            double v2 = vb * denom;
            double w2 = vc * denom;
            return a + (ab * v2) + (ac * w2);
        }

        /// <summary>
        /// Returns whether this node's stored bounds changed. Leaves recompute the bounds of their
        /// triangles; inner nodes recurse into the chosen children and rebuild their own box from
        /// both children only when a child changed.
        /// </summary>
        private bool RefitNode(int nodeIndex32, int nodeIndexOffset, bool force,
            Uint32Array uint32Array, Uint16Array uint16Array, Float64Array float64Array,
            HashSet<int> nodeIndexSet)
        {
            int nodeIndex16 = nodeIndex32 * 2;
            bool isLeaf = NodeBufferUtils.IsLeaf(nodeIndex16, uint16Array);

            if (isLeaf)
            {
                int offset = (int)NodeBufferUtils.GetOffset(nodeIndex32, uint32Array);
                int count = NodeBufferUtils.GetCount(nodeIndex16, uint16Array);
                var bounds = new double[6];
                // The recomputed bounds are compared slot by slot with the node's six stored
                // values, and only differing slots are written.
                WritePrimitiveRangeBounds(offset, count, bounds, 0);
                int childOffset = nodeIndex32 >> 1;
                bool changed = false;
                for (int i = 0; i < 6; i++)
                {
                    if (float64Array[childOffset + i] != bounds[i])
                    {
                        float64Array[childOffset + i] = bounds[i];
                        changed = true;
                    }
                }
                // Reporting a change only when a value differs lets unchanged subtrees leave their
                // ancestors untouched.
                return changed;
            }
            else
            {
                int left = NodeBufferUtils.LeftNode(nodeIndex32);
                int right = NodeBufferUtils.RightNode(nodeIndex32, uint32Array);
                // A child's word position divided by 14 gives its node number inside this root.
                // Adding the root's offset matches the global numbers callers pass to Refit.
                int rightIndexOffset = nodeIndexOffset + right / 14;

                bool forceChildren = force;
                bool leftIntersects = false;
                bool rightIntersects = false;
                // With a node set, a marked child is refit. If neither child is marked, both are
                // refit with force set, so everything below is visited without further lookups.
                // Without a set, every inner node refits both children.
                if (nodeIndexSet != null)
                {
                    if (!forceChildren)
                    {
                        int leftIndexOffset = nodeIndexOffset + left / 14;
                        leftIntersects = nodeIndexSet.Contains(leftIndexOffset);
                        rightIntersects = nodeIndexSet.Contains(rightIndexOffset);
                        forceChildren = !leftIntersects && !rightIntersects;
                    }
                }
                else
                {
                    leftIntersects = true;
                    rightIntersects = true;
                }

                bool leftChange = leftIntersects || forceChildren;
                bool rightChange = rightIntersects || forceChildren;
                bool leftResult = false;

                if (leftChange)
                {
                    leftResult = RefitNode(left, nodeIndexOffset, forceChildren, uint32Array, uint16Array, float64Array, nodeIndexSet);
                }

                bool rightResult = false;
                if (rightChange)
                {
                    rightResult = RefitNode(right, nodeIndexOffset, forceChildren, uint32Array, uint16Array, float64Array, nodeIndexSet);
                }

                bool changed = leftResult || rightResult;

                // Parent bounds are rebuilt from the children's stored boxes only when something
                // below changed, and the change is then reported upward. For example, left x in
                // [0, 2] and right x in [1, 5] give the parent [0, 5].
                if (changed)
                {
                    int leftOffset = left >> 1;
                    int rightOffset = right >> 1;
                    int nodeOffset = nodeIndex32 >> 1;

                    for (int i = 0; i < 3; i++)
                    {
                        double leftMin = float64Array[leftOffset + i];
                        double leftMax = float64Array[leftOffset + i + 3];
                        double rightMin = float64Array[rightOffset + i];
                        double rightMax = float64Array[rightOffset + i + 3];

                        float64Array[nodeOffset + i] = Math.Min(leftMin, rightMin);
                        float64Array[nodeOffset + i + 3] = Math.Max(leftMax, rightMax);
                    }
                }

                return changed;
            }
        }
        #endregion

        #region Bvhcast Helpers

        private Func<int, int, int, int, int, int, int, int, bool> WrapIntersectsTriangles(
            MeshBVH otherBvh,
            Matrix4 matrixToLocal,
            Func<int, int, int, int, int, int, int, int, bool> intersectsRanges,
            Func<ExtendedTriangle, ExtendedTriangle, int, int, int, int, int, int, bool> intersectsTriangles,
            ExtendedTriangle triangle1,
            ExtendedTriangle triangle2)
        {
            // The wrapper first lets the plain range callback end the cast. Then every pair from
            // the two ranges is tested: the other tree's triangle is moved into local space once
            // per outer step, and this tree's triangle is reloaded for each pair.
            // intersectsTriangles receives slots, not resolved triangle numbers, and its first
            // true stops the cast.
            return (offset1, count1, offset2, count2, depth1, nodeIndex1, depth2, nodeIndex2) =>
            {
                // First check intersectsRanges if provided
                if (intersectsRanges != null &&
                    intersectsRanges(offset1, count1, offset2, count2, depth1, nodeIndex1, depth2, nodeIndex2))
                {
                    return true;
                }

                // Process triangles
                for (int i2 = offset2, l2 = offset2 + count2; i2 < l2; i2++)
                {
                    // triangle2 is reloaded from the geometry before its points are transformed in
                    // place, so transforms never stack across iterations.
                    AssignTriangle(otherBvh, triangle2, i2);
                    triangle2.Points[0].ApplyMatrix4(matrixToLocal);
                    triangle2.Points[1].ApplyMatrix4(matrixToLocal);
                    triangle2.Points[2].ApplyMatrix4(matrixToLocal);
                    triangle2.NeedsUpdate = true;
                    triangle2.Update();

                    for (int i1 = offset1, l1 = offset1 + count1; i1 < l1; i1++)
                    {
                        AssignTriangle(this, triangle1, i1);
                        triangle1.NeedsUpdate = true;
                        triangle1.Update();
                        if (intersectsTriangles(triangle1, triangle2, i1, i2, depth1, nodeIndex1, depth2, nodeIndex2))
                        {
                            return true;
                        }
                    }
                }
                return false;
            };
        }

        private static void AssignTriangle(GeometryBVH bvh, ExtendedTriangle triangle, int primitiveIndex)
        {
            // A null resolver falls back to the slot itself. The resolved number times 3 is where
            // that triangle starts in the index or vertex sequence handed to SetTriangle.
            int triIndex = bvh.ResolvePrimitiveIndex != null ? bvh.ResolvePrimitiveIndex(primitiveIndex) : primitiveIndex;
            TriangleUtilities.SetTriangle(triangle, triIndex * 3, bvh.Geometry.index, bvh.Geometry.attributes.position);
        }

        #endregion
    }
}
