/*
 * Builds a BVH over a BufferGeometry, and subclasses choose how many index entries make up one
 * primitive through PrimitiveStride. The constructor rejects a null geometry or an interleaved
 * index, clears the indirect state and calls Init unless SkipGeneration is set. Init either lists
 * the selected primitive numbers in an indirect buffer and resolves indices through it, or makes
 * sure the geometry has an index and resolves each index to itself. The base build runs only after
 * that. PrimitiveBuffer exposes whichever array backs the primitives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net;
using ThreeJs4Net.cores;
using ThreeJs4Net.math;
using ThreeJs4Net.objects;
using static ThreeJs4Net.bvh.ThreeMeshBVH;


namespace ThreeJs4Net.bvh
{
    public class GeometryBVH : BVH
    {
        /// <summary>
        /// An optional function for transforming indices, which is needed when using indirect BVHs.
        /// </summary>
        public Func<int, int> ResolvePrimitiveIndex { get; protected set; }

        /// <summary>
        /// The BufferGeometry being used to construct the BVH.
        /// </summary>
        public BufferGeometry Geometry { get; private set; }

        /// <summary>
        /// Whether the geometry uses indirect primitive lookup.
        /// </summary>
        public bool Indirect => _indirectBuffer != null;

        /// <summary>
        /// Zero here; subclasses override it, for example with 1 when each vertex is one primitive.
        /// </summary>
        public virtual int PrimitiveStride => 0;

        public override int PrimitiveBufferStride
        {
            get
            {
                // An indirect buffer holds one primitive number per entry, so its stride is 1
                // whatever PrimitiveStride is.
                return Indirect ? 1 : PrimitiveStride;
            }
            set { }
        }

        // 缓存 PrimitiveBuffer 避免反复创建
        private IPrimitiveBuffer _primitiveBufferCache;

        public override IPrimitiveBuffer PrimitiveBuffer
        {
            get
            {
                // Built on first access and reused afterwards; if neither source exists the
                // property returns null and tries again on the next read.
                if (_primitiveBufferCache == null)
                {
                    if (Indirect)
                    {
                        if (_indirectBuffer != null)
                            _primitiveBufferCache = new Uint32ArrayPrimitiveBuffer(_indirectBuffer, 1);
                    }
                    else
                    {
                        if (Geometry.index != null && Geometry.index.intArray != null)
                        {
                            // Wraps the geometry's own index array, so stride-sized blocks of that
                            // array describe primitives in place.
                            _primitiveBufferCache = new IntPrimitiveBuffer(Geometry.index.intArray, PrimitiveStride);
                        }
                    }
                }

                return _primitiveBufferCache;
            }
            set { }
        }


        /// <summary>
        /// Creates an Uint32Array from ranges, which are objects containing an `Offset` and `Count` property.
        /// </summary>
        /// <param name="ranges"></param>
        /// <param name="useSharedArrayBuffer"></param>
        /// <returns></returns>
        public static Uint32Array GenerateIndirectBuffer(IEnumerable<PrimitiveRange> ranges, bool useSharedArrayBuffer)
        {
            // convert to array so we can get the list length multiple times
            var rangesArray = ranges as IList<PrimitiveRange> ?? ranges.ToList();

            if (rangesArray.Count == 0)
            {
                return new Uint32Array(0);
            }

            // The output length is the sum of the counts: ranges (Offset 2, Count 3) and (Offset
            // 10, Count 2) give [2, 3, 4, 10, 11], each range written right after the previous
            // one.
            int totalLength = rangesArray.Sum(r => r.Count);
            var result = new Uint32Array(totalLength);

            int index = 0;
            foreach (var range in rangesArray)
            {
                for (int i = 0; i < range.Count; i++)
                {
                    result[index + i] = (uint)(range.Offset + i);
                }
                index += range.Count;
            }

            return result;
        }

        public GeometryBVH(BufferGeometry geometry, BvhBuildOptions options = null)
        {
            if (geometry == null)
                throw new ArgumentNullException(nameof(geometry));

            if (geometry.index != null && geometry.index is InterleavedBufferAttribute)
            {
                throw new Exception("BVH: InterleavedBufferAttribute is not supported for the index attribute.");
            }

            // Indirect is derived from _indirectBuffer, so that buffer and ResolvePrimitiveIndex
            // are reset before Init decides which mode applies.
            this.Geometry = geometry;
            ResolvePrimitiveIndex = null;
            _indirectBuffer = null;

            if (options == null)
                options = new BvhBuildOptions();
          
                
            if (!options.SkipGeneration)
                Init(options);
        }

        public override void Init(BvhBuildOptions options)
        {
            BufferGeometry geo = Geometry;
            int stride = PrimitiveStride;

            if (options != null && options.Indirect)
            {
                var ranges = GeometryUtils.GetRootPrimitiveRanges(geo, options.Range, stride);
                var primitiveBuffer = GenerateIndirectBuffer(ranges, options.UseSharedArrayBuffer);
                this._indirectBuffer = primitiveBuffer;
                // The lambda captures the local buffer and maps a position in BVH order to the
                // geometry primitive it stands for.
                ResolvePrimitiveIndex = i => (int)primitiveBuffer[i];
            }
            else
            {
                // A geometry without an index gets a sequential one, so the non-indirect path has
                // an index array to read primitives from.
                GeometryUtils.EnsureIndex(geo, options);
                ResolvePrimitiveIndex = i => i;
            }

            // The base build runs only once the resolver and, when used, the indirect buffer are
            // in place.
            base.Init(options);

            if (options != null && options.SetBoundingBox && geo.boundingBox == null)
            {
                // Fills in only a missing bounding box; an existing one is left as it is.
                geo.boundingBox = GetBoundingBox(new Box3(null,null));
            }
        }

        /// <summary>
        /// get bvh root tree primitive ranges
        /// </summary>
        /// <param name="range"></param>
        /// <returns></returns>
        public override PrimitiveRange[] GetRootRanges(ValueTuple<int,int>? range = null)
        {
            if (Indirect)
            {
                // The indirect buffer already holds just the selected primitives, so one range
                // covering all of it is returned and the range argument is not used.
                return new PrimitiveRange[] { PrimitiveRange.Create(0, _indirectBuffer.Length) };
            }
            else
            {
                return GeometryUtils.GetRootPrimitiveRanges(Geometry, range, PrimitiveStride);
            }
        }

        /// <summary>
        /// Implementation of raycast for geometry objects. Not yet implemented.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="raycaster"></param>
        /// <param name="intersects"></param>
        /// <exception cref="NotImplementedException"></exception>
        public virtual List<Raycaster.Intersection> RaycastObject3D(Object3D obj ,Raycaster raycaster, List<Raycaster.Intersection> intersects = null)
        {
            throw new NotImplementedException("BVH: raycastObject3D() not implemented");
        }

        public override void WritePrimitiveBounds(int i, double[] target, int baseIndex)
        {
            throw new NotImplementedException();
        }
    }
}
