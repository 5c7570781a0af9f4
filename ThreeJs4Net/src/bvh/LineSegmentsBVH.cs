/*
 * Builds and queries a bounding volume hierarchy over the line segments of a BufferGeometry, where
 * each segment takes two consecutive slots of the index, or of the position attribute when there
 * is no index. WritePrimitiveBounds gives the base class an axis-aligned box for each segment
 * while the tree is built. Shapecast wraps the base traversal so that IterateOverLines loads each
 * leaf segment's endpoints into a pooled Line3d before passing it to the caller's IntersectsLine.
 * RaycastObject3D moves the world ray into object space, widens boxes by the line threshold and
 * reports hits in world space, keeping only the nearest one when firstHitOnly is set.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;
using ThreeJs4Net.math;
using ThreeJs4Net.objects;


namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// 线段 BVH 类
    /// </summary>
    public class LineSegmentsBVH : GeometryBVH
    {
        /// <summary>
        /// 每条线段在端点缓冲区中占用的步幅
        /// </summary>
        public override int PrimitiveStride => 2;

        /// <summary>
        /// 线段 BVH 类构造函数
        /// </summary>
        /// <param name="geometry">几何体</param>
        /// <param name="options">BVH 构建选项</param>
        public LineSegmentsBVH(BufferGeometry geometry, BvhBuildOptions options = null)
            : base(geometry, options)
        {
        }

        /// <summary>
        /// 写入指定索引的线段包围盒数据
        /// </summary>
        /// <param name="i">线段索引</param>
        /// <param name="targetBuffer">目标缓冲区</param>
        /// <param name="baseIndex">缓冲区基础索引</param>
        public override void WritePrimitiveBounds(int i, double[] targetBuffer, int baseIndex)
        {
            // 获取线段端点索引、位置属性及步幅
            var indirectBuffer = this._indirectBuffer;
            var geometry = this.Geometry;
            int stride = PrimitiveStride;
            var pos = geometry.attributes["position"] as Float32BufferAttribute;
            var index = geometry.index;
            // The wrap-around count is the index length for indexed geometry and the vertex count
            // otherwise.
            int _posCount = index != null ? index.count : pos.count;
            // When the indirect buffer exists it maps BVH slot i to the segment it holds;
            // otherwise i is the segment itself. With stride 2, segment 3 starts at slot 6 and its
            // second endpoint is slot 7.
            int posIndex = ((int?)indirectBuffer?[i] ?? i) * stride;
            // The modulo wraps the slot past the end back to 0; with 5 slots, segment 2 gives
            // posIndex 4 and nextIndex 0.
            int nextIndex = (posIndex + 1) % _posCount;
            if (index != null)
            {
                // 获取线段端点
                posIndex = index.getIntX(posIndex);
                // For indexed geometry, slots are turned into vertex indices before positions are
                // read.
                nextIndex = index.getIntX(nextIndex);
            }
            // 计算线段包围盒
            for (int d = 0; d < 3; d++)
            {
                // d selects the X, Y or Z component of both endpoints.
                double start = d == 0 ? pos.getX(posIndex) : d == 1 ? pos.getY(posIndex) : pos.getZ(posIndex);
                double end = d == 0 ? pos.getX(nextIndex) : d == 1 ? pos.getY(nextIndex) : pos.getZ(nextIndex);
                double min = start < end ? start : end;
                double max = start > end ? start : end;
                // 写入包围盒
                targetBuffer[baseIndex + d] = min;
                // Box layout is the three minima at baseIndex to baseIndex+2, then the three
                // maxima at baseIndex+3 to baseIndex+5.
                targetBuffer[baseIndex + d + 3] = max;
            }
        }

        // BVH 遍历回调相关
        private static readonly string[] _getters = new[] { "getX", "getY", "getZ" };
        /// <summary>
        /// The pool is static, so every instance shares it.
        /// </summary>
        private static readonly PrimitivePool<Line3d> _linePool = new PrimitivePool<Line3d>(() => new Line3d());

        /// <summary>
        /// 形状投射
        /// </summary>
        /// <param name="callbacks">线段形状投射回调</param>
        public bool Shapecast(LineCastCallbacks callbacks)
        {
            // One scratch line serves the whole traversal; IterateOverLines overwrites its
            // endpoints for each segment, so callbacks must copy any values they keep.
            var scratchLine = _linePool.GetPrimitive();
            bool result = base.Shapecast(new ShapeCastCallbacks()
            {
                BoundsTraverseOrder = callbacks.BoundsTraverseOrder,
                IntersectsBounds = callbacks.IntersectsBounds,
                Iterate = IterateOverLines,
                IntersectsPrimitive = (lineObj, index, contained, depth) =>
                {
                    // index is the BVH slot from iteration, not yet resolved; RaycastObject3D
                    // resolves it itself.
                    callbacks.IntersectsLine(lineObj as Line3d, index);
                },
                ScratchPrimitive = scratchLine
            });
            _linePool.ReleasePrimitive(scratchLine);
            return result;
        }

        /// <summary>
        /// 执行射线投射
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="raycaster">射线投射器</param>
        /// <param name="intersects">相交数组</param>
        public override List<Raycaster.Intersection> RaycastObject3D(Object3D obj, Raycaster raycaster, List<Raycaster.Intersection> intersects = null)
        {
            if (intersects == null)
            {
                intersects = new List<Raycaster.Intersection>();
            }
            Matrix4 matrixWorld = obj.matrixWorld;
            bool firstHitOnly = raycaster.firstHitOnly;
            // 获取逆变换
            var inverseMatrix = new Matrix4();
            inverseMatrix.Copy(matrixWorld).Invert();
            var ray = new Ray();
            ray.Copy(raycaster.ray).ApplyMatrix4(inverseMatrix);
            double threshold = raycaster._params.Line["threshold"];
            // The world threshold becomes local by dividing by the mean scale: threshold 1 with
            // scale (2,2,2) gives 0.5, squared 0.25.
            double localThreshold = threshold / ((obj.scale.X + obj.scale.Y + obj.scale.Z) / 3);
            double localThresholdSq = localThreshold * localThreshold;
            var tmpIntersect = new Vector3();
            var tmpIntersect2 = new Vector3();
            var box = new Box3();
            Raycaster.Intersection closestHit = null;
            double closestDistance = double.PositiveInfinity;
            // Boxes nearer the local ray origin are visited first.
            Shapecast(new LineCastCallbacks()
            {
                // 沿着射线遍历
                BoundsTraverseOrder = (boxParam) => boxParam.DistanceToPoint(ray.Origin),
                // 测试边界盒是否与射线相交
                IntersectsBounds = (boxParam, _, _, _, _) =>
                {
                    // Boxes are grown by the threshold so segments that pass near the ray, but
                    // outside their tight box, are still tested.
                    box.Copy(boxParam).ExpandByScalar(Math.Abs(localThreshold));
                    return ray.IntersectsBox(box) ? 1 : 0;
                },

                // 测试射线是否与直线相交
                IntersectsLine = (line, index) =>
                {
                    // tmpIntersect receives the point on the ray and tmpIntersect2 the point on
                    // the segment.
                    var distSq = ray.DistanceSqToSegment(line.Start, line.End, tmpIntersect, tmpIntersect2);
                    if (distSq > localThresholdSq) return;
                    tmpIntersect.ApplyMatrix4(obj.matrixWorld);
                    // Distance is measured in world space, from the world ray origin to the ray
                    // point, so near and far keep world units.
                    double distance = raycaster.ray.Origin.DistanceTo(tmpIntersect);
                    if (distance < raycaster.near || distance > raycaster.far) return;
                    // In first-hit mode, any hit no closer than the best so far is dropped.
                    if (firstHitOnly && distance >= closestDistance) return;
                    closestDistance = distance;
                    // index is resolved before scaling, so the reported index is the segment's
                    // first slot.
                    int segmentIndex = ResolvePrimitiveIndex(index);
                    if (firstHitOnly)
                    {
                        // Replaced on each nearer hit and added to the list only once traversal
                        // ends.
                        closestHit = new Raycaster.Intersection()
                        {
                            distance = distance,
                            point = tmpIntersect2.Clone().ApplyMatrix4(matrixWorld),
                            index = segmentIndex * PrimitiveStride,
                            face = null,
                            faceIndex = null,
                            barycoord = null,
                            target = obj
                        };
                    }
                    else
                    {
                        intersects.Add(new Raycaster.Intersection()
                        {
                            distance = distance,
                            point = tmpIntersect2.Clone().ApplyMatrix4(matrixWorld),
                            index = segmentIndex * PrimitiveStride,
                            face = null,
                            faceIndex = null,
                            barycoord = null,
                            target = obj
                        });
                    }


                }
            });

            if (firstHitOnly && closestHit != null)
            {
                intersects.Add(closestHit);
            }
            return intersects;
        }

        // 迭代线段
        static bool IterateOverLines(int offset, int count, BVH bvhObj, object intersectsPointFunc,
            bool contained, int depth, object scratchPrimitive)
        {
            // The BVH passed in must be a GeometryBVH, because its geometry and stride are read.
            var bvh = bvhObj as GeometryBVH;
            var line = scratchPrimitive as Line3d;
            var geom = bvh.Geometry;
            int stride = bvh.PrimitiveStride;
            var index = geom.index;
            var pos = geom.attributes["position"] as Float32BufferAttribute;
            int _posCount = index != null ? index.count : pos.count;

            for (int i = offset, l = count + offset; i < l; i++)
            {
                // Same slot arithmetic as WritePrimitiveBounds, with the slot resolved through
                // ResolvePrimitiveIndex.
                int posIndex = bvh.ResolvePrimitiveIndex(i) * stride;
                int nextIndex = (posIndex + 1) % _posCount;
                if (index != null)
                {
                    posIndex = index.getIntX(posIndex);
                    nextIndex = index.getIntX(nextIndex);
                }
                line.Start.FromBufferAttribute(pos, posIndex);
                line.End.FromBufferAttribute(pos, nextIndex);

                // A true return from the callback stops this leaf at once; false is returned only
                // after all count segments are tested.
                if (BVH.InvokePrimitiveCallback(intersectsPointFunc, line, i, contained, depth))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
