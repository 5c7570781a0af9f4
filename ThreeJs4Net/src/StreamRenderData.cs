/*
 * Accumulates the vertex, colour and index buffers for one streamed 2D drawing: Positions holds x,
 * y, z per vertex, IColors one packed colour per vertex, and Indexs the triangle corners into
 * those vertices. Lines and points are appended as four-vertex quads whose z packs a corner slot
 * and a perpendicular angle on top of TypeFlag, while filled shapes and glyph shapes write
 * triangulated outlines with z = 0. MergeData and Clone copy used elements between instances, the
 * Fill methods rewrite packed colours in place, ReDrawRayData rebuilds the buffers as one long
 * line from RayData, and RegionTest checks visibility against a box.
 */
using AlbeDor.MathLib;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net
{
    /// <summary>
    /// 流渲染数据
    /// </summary>
    internal sealed class StreamRenderData
    {
        public RenderByBlockEnum ByBlockState;
        /// <summary>
        /// Three floats per vertex, so Count / 3 is the vertex count and Capacity / 3 the vertex
        /// capacity used by the properties below.
        /// </summary>
        public ArrayEx<float> Positions;
        /// <summary>
        /// One packed colour per vertex; FillOpacity writes the top byte and FillColor the low 24
        /// bits.
        /// </summary>
        public ArrayEx<uint> IColors;
        /// <summary>
        /// Triangle corners, three per triangle, counted from the first vertex in Positions.
        /// </summary>
        public ArrayEx<int> Indexs;

        public int UsedVertexCount => Positions.Count / 3;
        /// <summary>
        /// Added to the z of every line and point vertex, so those values start at 100 while
        /// filled-shape vertices keep z = 0.
        /// </summary>
        private const float TypeFlag = 100;

        /// <summary>
        /// Read by ReDrawRayData, FillColor, FillOpacity and Clone; ReDrawRayData requires it to be
        /// set.
        /// </summary>
        public StreamRenderRayData RayData;//射线数据

        internal int VerticeCapacity => Positions.Capacity / 3;
        internal int IndexCapacity => Indexs.Capacity;
        /// <summary>
        /// Chooses how RegionTest walks Positions; no drawing method here changes it, and Clone
        /// copies it.
        /// </summary>
        public bool IsStroke = true;


        /// <summary>
        /// Leaves all three buffers null, so Init must run before any drawing or copying, as Clone
        /// does.
        /// </summary>
        internal StreamRenderData() { }
        /// <summary>
        /// The defaults match one DrawLine call, which adds 4 vertices and 6 indices.
        /// </summary>
        internal StreamRenderData(int vcapacity = 4/*默认一个矩形数据*/, int icapacity = 6/*默认一个矩形数据*/)
        {
            Init(vcapacity, icapacity);
        }
        /// <summary>
        /// Positions is asked for three floats per vertex, IColors one slot per vertex and Indexs
        /// icapacity slots; an existing buffer goes to Grow and a missing one is allocated, so
        /// Init(4, 6) asks for 12 floats, 4 colours and 6 indices.
        /// </summary>
        internal void Init(int vcapacity, int icapacity)
        {
            var pcount = vcapacity * 3;
            if (Positions != null)
                Positions.Grow(pcount);
            else
                Positions = new ArrayEx<float>(pcount);
            if (IColors != null)
                IColors.Grow(vcapacity);
            else
                IColors = new ArrayEx<uint>(vcapacity);
            if (Indexs != null)
                Indexs.Grow(icapacity);
            else
                Indexs = new ArrayEx<int>(icapacity);
        }

        #region 绘图

        /// <summary>
        /// Scratch vectors shared by DrawLine and ReDrawRayData; each call overwrites them, so one
        /// instance cannot draw from two threads at once.
        /// </summary>
        Vector2 tmpVec2 = new Vector2();
        Vector2 tmpVec21 = new Vector2();
        Vector2 tmpVec22 = new Vector2();

        /// <summary>
        /// Transforms both ends if asked, takes the direction angle of end minus start and appends
        /// one quad through DrawLineData; it always returns true.
        /// </summary>
        internal bool DrawLine(Vector2 start, Vector2 end, float width, uint color, Func<Vector2, Vector2> pointTrans = null)
        {
            if (pointTrans != null)
            {
                start = tmpVec21.Copy(pointTrans(start));
                end = tmpVec22.Copy(pointTrans(end));
            }

            var dir = tmpVec2.SubVectors(end, start);
            var angle = dir.Angle();

            DrawLineData(start, end, angle, width, color);

            return true;
        }
        /// <summary>
        /// Appends two vertices at start and two at end plus triangles (0,1,2) and (0,2,3) relative
        /// to the current vertex count. Each z is one of the two perpendicular angles, angle − π/2
        /// or angle + π/2 kept in [0, 2π), plus a slot offset of 0, 4π, 8π or 12π and TypeFlag.
        /// </summary>
        void DrawLineData(Vector2 start, Vector2 end, double angle, float width, uint color)
        {
            // A quarter turn, giving the directions to either side of the line.
            var gap = 1.5707963267948966;
            var ang1 = angle - gap;//四周方位角差pi
            if (ang1 < 0) ang1 += 2 * Math.PI;//修改为[0, 2pi]之间
            var ang13 = ang1;
            var ang2 = angle + gap;
            if (ang2 >= 2 * Math.PI) ang2 -= 2 * Math.PI;//修改为[0, 2pi]之间
            // For a horizontal line (angle 0), ang1 = 3π/2 ≈ 4.712 and ang2 = π/2 ≈ 1.571, so the
            // corners get z ≈ 104.712, 114.137, 126.704 and 142.411; with each base angle below
            // 2π, the 4π steps keep the four corners in separate bands.
            var ang24 = ang2 + 4 * Math.PI;
            var ang31 = ang2 + 8 * Math.PI;
            var ang33 = ang1 + 12 * Math.PI;

            // Taken before pushing so the indices point at the four new vertices; with 8 vertices
            // already present the triangles are (8,9,10) and (8,10,11).
            int vindex = UsedVertexCount;
            Positions.Push((float)start.X, (float)start.Y, (float)ang13 + TypeFlag);//以标志位为基础增加角度
            Positions.Push((float)start.X, (float)start.Y, (float)ang24 + TypeFlag);
            Positions.Push((float)end.X, (float)end.Y, (float)ang31 + TypeFlag);
            Positions.Push((float)end.X, (float)end.Y, (float)ang33 + TypeFlag);

            IColors.Push(color, color, color, color);//填充颜色

            Indexs.Push(vindex + 0, vindex + 1, vindex + 2);
            Indexs.Push(vindex + 0, vindex + 2, vindex + 3);


        }
        /// <summary>
        /// 绘制点
        /// </summary>
        /// <param name="points"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        internal bool DrawPoints(Vector2[] points, uint color, Func<Vector2, Vector2> pointTrans = null)
        {
            // Same corner encoding as DrawLineData with a fixed direction of 0, so every point
            // gets z ≈ 104.712, 114.137, 126.704 and 142.411.
            var gap = 0;
            var ang1 = gap - 1.5707963267948966;//四周方位角差pi
            if (ang1 < 0) ang1 += 2 * Math.PI;//修改为[0, 2pi]之间
            var ang13 = ang1;
            var ang2 = gap + 1.5707963267948966;
            if (ang2 >= 2 * Math.PI) ang2 -= 2 * Math.PI;//修改为[0, 2pi]之间
            var ang24 = ang2 + 4 * Math.PI;
            var ang31 = ang2 + 8 * Math.PI;
            var ang33 = ang1 + 12 * Math.PI;

            int vindex = UsedVertexCount;

            for (int i = 0; i < points.Length; i++)
            {
                var pt = points[i];
                if (pointTrans != null)
                    pt = pointTrans(pt);

                Positions.Push((float)pt.X, (float)pt.Y, (float)ang13 + TypeFlag);//以标志位为基础增加角度
                Positions.Push((float)pt.X, (float)pt.Y, (float)ang24 + TypeFlag);
                // The end corners sit 0.001 further along x, so each point becomes a very short
                // horizontal segment instead of a zero-length one.
                Positions.Push((float)(pt.X + 0.001), (float)pt.Y, (float)ang31 + TypeFlag);
                Positions.Push((float)(pt.X + 0.001), (float)pt.Y, (float)ang33 + TypeFlag);

                IColors.Push(color, color, color, color);//填充颜色

                Indexs.Push(vindex + 0, vindex + 1, vindex + 2);
                Indexs.Push(vindex + 0, vindex + 2, vindex + 3);

                // Each point uses four vertices, so the next point's indices start four further
                // on; an empty array adds nothing and still returns true.
                vindex += 4;
            }

            return true;
        }
        /// <summary>
        /// 绘制填充图形
        /// </summary>
        /// <param name="shapes"></param>
        /// <param name="pointTransform"></param>
        /// <param name="color"></param>
        internal void DrawShape(
            (Vector2[] shape, ListEx<Vector2[]>? holes)[] shapes,
            Func<Vector2, Vector2> pointTransform,
            uint color)
        {
            //初始化有效顶点数据
            int pointCount = shapes.Sum(s =>
            {
                // A shape's vertex total is its outer ring plus every hole point; the sum over all
                // shapes sizes Positions and IColors.
                var vcount = s.shape.Length;
                var holeCount = s.holes?.Sum(h => h.Length) ?? 0;
                return vcount + holeCount;
            });
            // Index capacity 0 is requested because Indexs is replaced after triangulation, once
            // the count is known.
            Init(pointCount, 0);//清空现有数据

            ListEx<int> triIndexs = new ListEx<int>();

            for (int si = 0; si < shapes.Length; si++)
            {
                var (shape, holes) = shapes[si];
                // Holes are converted to lists for triangulateShape; null holes stay null.
                var oleList = holes?.Select(h => h.ToListEx())?.ToListEx();
                var shapeList = shape.ToListEx();

                // Vertex count before this shape is pushed; adding it to the triangulation's
                // indices makes them address this shape's vertices, so after a 5-point first shape
                // the second shape's index 0 becomes 5.
                int baseIndex = UsedVertexCount;
                var indices = ShapeUtils.triangulateShape(shapeList, oleList);

                for (int n = 0; n < indices.Length; n++)
                {
                    var tris = indices[n];
                    for (int i = 0; i < tris.Length; i++)
                    {
                        triIndexs.Push(tris[i] + baseIndex);
                    }
                }

                //填充点数据
                for (int i = 0; i < shapeList.Length; i++)
                {
                    var pt = shapeList[i];
                    pt = pointTransform?.Invoke(pt) ?? pt;
                    // The outer ring is pushed first and then each hole in order, matching the
                    // per-shape count summed above.
                    Positions.Push((float)pt.X, (float)pt.Y, 0);
                }

                //孔
                if (oleList is not null && oleList.Length > 0)
                {
                    for (int k = 0; k < oleList.Length; k++)
                    {
                        var holeList = oleList![k];
                        for (int i = 0; i < holeList.Length; i++)
                        {
                            var pt = holeList[i];
                            pt = pointTransform?.Invoke(pt) ?? pt;
                            Positions.Push((float)pt.X, (float)pt.Y, 0);
                        }
                    }
                }
            }

            //像素数据填充
            IColors.RawArray.AsSpan(IColors.Count, IColors.Capacity - IColors.Count).Fill(color);
            // Every slot from the previous Count to Capacity has just received color, so Count is
            // set to Capacity.
            IColors.Count = IColors.Capacity;

            //索引数据拷贝
            this.Indexs = new ArrayEx<int>(triIndexs.Length);
            // The new buffer holds only this call's triangles, so indices from earlier draws are
            // dropped.
            var indexSpan = this.Indexs.RawArray.AsSpan();
            triIndexs.ToArray().AsSpan().CopyTo(indexSpan);
            this.Indexs.Count = this.Indexs.Capacity;

        }
        /// <summary>
        /// Works like DrawShape but takes the triangle indices stored in TextShapeInfo, so no
        /// triangulation runs and the index total is reserved in Init up front.
        /// </summary>
        internal void DrawTTFShape(
            TextShapeInfo ttfGeoInfo,
            Func<Vector2, Vector2> pointTransform,
            uint color)
        {
            //初始化有效顶点数据
            int pointCount = ttfGeoInfo.GeometryInfo.Sum(s =>
            {
                var vcount = s.shape.Length;
                var holeCount = s.holes?.Sum(h => h.Length) ?? 0;
                return vcount + holeCount;
            });
            var triLength = ttfGeoInfo.TriangleIndices.Sum(tris => tris.Length);
            Init(pointCount, triLength);//清空现有数据


            for (int si = 0; si < ttfGeoInfo.GeometryInfo.Length; si++)
            {
                var shapePoints = ttfGeoInfo.GeometryInfo[si];
                var shape = shapePoints.shape;
                var holes = shapePoints.holes;
                // TriangleIndices needs one entry for each GeometryInfo entry, at the same
                // position.
                var tris = ttfGeoInfo.TriangleIndices[si];
                int baseIndex = UsedVertexCount;
                foreach (var item in tris)
                {
                    // Indices are pushed before the points but offset by a baseIndex taken first,
                    // so they still address this shape's vertices.
                    Indexs.Push(item + baseIndex);
                }

                //填充点数据
                for (int i = 0; i < shape.Length; i++)
                {
                    var pt = shape[i];
                    pt = pointTransform?.Invoke(pt) ?? pt;
                    Positions.Push((float)pt.X, (float)pt.Y, 0);
                }

                //孔
                if (holes is not null && holes.Length > 0)
                {
                    for (int k = 0; k < holes.Length; k++)
                    {
                        var holeList = holes![k];
                        for (int i = 0; i < holeList.Length; i++)
                        {
                            var pt = holeList[i];
                            pt = pointTransform?.Invoke(pt) ?? pt;
                            Positions.Push((float)pt.X, (float)pt.Y, 0);
                        }
                    }
                }
            }
            //像素数据填充
            IColors.RawArray.AsSpan(IColors.Count, IColors.Capacity - IColors.Count).Fill(color);
            IColors.Count = IColors.Capacity;
        }

        /// <summary>
        /// 合并
        /// </summary>
        internal void MergeData(StreamRenderData data)
        {
            //前置检查
            var viCount = UsedVertexCount;
            // Each buffer gets the larger of its current capacity and the combined count, so the
            // span writes below have room; the vertex figure also weighs colour counts, which can
            // exceed the vertex count after a fill sets Count to Capacity.
            Init(Math.Max(VerticeCapacity, Math.Max(viCount + data.UsedVertexCount, IColors.Count + data.IColors.Count)),
                Math.Max(IndexCapacity, Indexs.Count + data.Indexs.Count));

            //基本数据拷贝
            CopyData(data.Positions, Positions);
            CopyData(data.IColors, IColors);

            //索引偏移加载
            var target = Indexs.RawArray.AsSpan(Indexs.Count, data.Indexs.Count);
            var src = data.Indexs.RawArray.AsSpan(0, data.Indexs.Count);
            // Incoming indices shift by this instance's vertex count from before the copy; with 4
            // vertices here, the other buffer's triangle (0,1,2) becomes (4,5,6).
            for (int i = 0; i < src.Length; i++)
                target[i] = src[i] + viCount;
            Indexs.Count += data.Indexs.Count;
        }

        /// <summary>
        /// Appends src's used elements to dest's raw array just past dest.Count and advances
        /// dest.Count; dest must already have room for both counts, or AsSpan throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void CopyData<T>(ArrayEx<T> src, ArrayEx<T> dest)
        {
            var target = dest.RawArray.AsSpan(dest.Count, src.Count);
            src.RawArray.AsSpan(0, src.Count).CopyTo(target);
            dest.Count += src.Count;
        }

        /// <summary>
        /// Doubles the vertex capacity until the used count plus addVerCount fits, and asks for
        /// twice as many index slots. With capacity 4, 3 used and 6 to add, 9 are needed, so it
        /// grows to 16 vertices and 32 indices; nothing happens when the total already fits.
        /// </summary>
        private void CheckSize(int addVerCount)
        {
            int usedVCount = UsedVertexCount + addVerCount;
            if (usedVCount > VerticeCapacity)
            {
                int newVCapacity = VerticeCapacity * 2;
                while (newVCapacity < usedVCount)
                    newVCapacity *= 2;
                Init(newVCapacity, newVCapacity * 2);
            }
        }

        #endregion

        #region 样式微调

        /// <summary>
        /// Copies only the used elements into a new instance with the same capacities, along with
        /// IsStroke and ByBlockState.
        /// </summary>
        public StreamRenderData Clone()
        {
            var clone = new StreamRenderData();
            clone.Init(VerticeCapacity, IndexCapacity);

            CopyData(Positions, clone.Positions);
            CopyData(IColors, clone.IColors);
            CopyData(Indexs, clone.Indexs);
            clone.IsStroke = IsStroke;
            // The ray data is copied, not shared, so filling the clone's colour leaves the
            // source's ray as it is.
            if (RayData != null)
                clone.RayData = new StreamRenderRayData { Start = RayData.Start, Dir = RayData.Dir, isDoubleSide = RayData.isDoubleSide, IColor = RayData.IColor };
            clone.ByBlockState = ByBlockState;
            return clone;
        }
        /// <summary>
        /// 着色
        /// </summary>
        /// <param name="icolor"></param>
        /// <returns></returns>
        public StreamRenderData FillIColor(uint icolor)
        {
            // Writes the full packed value into every raw slot, including those past Count, then
            // sets Count to Capacity; unlike FillColor it leaves RayData alone.
            IColors.RawArray.AsSpan(0).Fill(icolor);
            IColors.Count = IColors.Capacity;
            return this;
        }

        /// <summary>
        /// 填充颜色
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public StreamRenderData FillColor(uint color)
        {
            // Keeps each slot's top byte and replaces the low 24 bits, so slot 0x80112233 with
            // color 0xFFAABBCC becomes 0x80AABBCC; the masks never overlap, so + acts as a bitwise
            // or. The loop covers the whole raw array, not just Count slots.
            var color24 = color & 0x00FFFFFF;
            var icolors = IColors.RawArray.AsSpan(0);
            for (int i = 0; i < icolors.Length; i++)
            {
                ref uint icolor = ref icolors[i];
                icolor = (icolor & 0xFF000000) + color24;
            }

            //修改射线数据颜色
            if (RayData != null)
            {
                RayData.IColor = (RayData.IColor & 0xFF000000) + color24;
            }

            return this;
        }

        /// <summary>
        /// 填充透明度
        /// </summary>
        /// <param name="opacity"></param>
        /// <returns></returns>
        public StreamRenderData FillOpacity(byte opacity)
        {
            // Puts the opacity in the top byte and keeps the low 24 bits, so opacity 0x40 turns
            // 0x80112233 into 0x40112233.
            uint opacity4 = (uint)opacity << 24;
            var icolors = IColors.RawArray.AsSpan(0);
            for (int i = 0; i < icolors.Length; i++)
            {
                ref uint icolor = ref icolors[i];
                icolor = (icolor & 0x00FFFFFF) + opacity4;
            }

            //修改射线数据透明度
            if (RayData != null)
            {
                RayData.IColor = (RayData.IColor & 0x00FFFFFF) + opacity4;
            }
            return this;
        }

        #endregion

        #region 更新射线数据

        /// <summary>
        /// 射线数据
        /// </summary>
        /// <param name="currRenderScope"></param>
        internal void ReDrawRayData(Box2 currRenderScope)
        {
            // Clears the buffers and redraws RayData as one DrawLineData quad of width 0 long
            // enough to cross the given box.
            StreamRenderRayData rayData = RayData;

            Positions.Clear();
            IColors.Clear();
            Indexs.Clear();

            // Twice the larger side exceeds the box diagonal, so with a unit-length Dir the
            // segment reaches past the box from any point in it; a 100 × 40 box gives len = 200.
            double len =  2 * Math.Max(currRenderScope.Width, currRenderScope.Height);

            int vindex = UsedVertexCount;

            // Start and end are copied into scratch vectors, so moving them leaves RayData.Start
            // as it is.
            Vector2 start = tmpVec2.Copy(rayData.Start);
            Vector2 end = tmpVec21;

            var dir = rayData.Dir;
            if (currRenderScope.ContainsPoint(start))//射线起点在范围内
            {
                // From a start inside the box the ray runs len forward; a double-sided ray also
                // runs len backwards.
                end.Copy(start).AddScaledVector(dir, len);
                if (rayData.isDoubleSide)
                {
                    start.AddScaledVector(dir, -len);
                }
            }
            else//射线起点不在范围内,需求和一条边的交点
            {
                // The second line passes through the box centre along (-Dir.Y, Dir.X),
                // perpendicular to Dir, so the point found is the spot on the ray's line nearest
                // the centre; the segment then spans len both ways, whether or not the ray is
                // double-sided.
                var intersectP = Intersect2d.LineWithLineInfinite(start, dir, currRenderScope.Center, new Vector2(-dir.Y, dir.X));
                end.Copy(intersectP).AddScaledVector(dir, len);//射线起点
                start.Copy(intersectP).AddScaledVector(dir, -len);
            }

            var angle = dir.Angle();
            var color = rayData.IColor;

            // Uses the ray's own packed colour, which FillColor and FillOpacity update alongside
            // the vertex colours.
            DrawLineData(start, end, angle, 0, rayData.IColor);

        }

        #endregion

        #region 范围判断

        /// <summary>
        /// Returns true at the first tested segment that is visible in the box, and false when none
        /// is or the buffers are empty.
        /// </summary>
        internal bool RegionTest(Box2 currVisibleScope)
        {
            if (IsStroke)//线段
            {
                // Each stroke segment takes four vertices (12 floats); this steps by 12 floats and
                // compares the start vertex at i with the end vertex at i + 6.
                for (int i = 0; i < Positions.Count - 6; i += 12)
                {
                    var x1 = Positions[i + 0];
                    var y1 = Positions[i + 1];
                    var x2 = Positions[i + 6];
                    var y2 = Positions[i + 7];
                    var vr = VisibilityChecker.LineSegIsVisible(x1, y1, x2, y2, currVisibleScope);
                    if (vr)
                        return vr;
                }
            }
            else//三角形
            {
                // For fills, consecutive vertices in push order are tested as edges, following the
                // outline points rather than the triangles; each step of 3 moves one vertex.
                for (int i = 0; i < Positions.Count - 6; i += 3)
                {
                    var x1 = Positions[i + 0];
                    var y1 = Positions[i + 1];
                    var x2 = Positions[i + 3];
                    var y2 = Positions[i + 4];

                    var vr = VisibilityChecker.LineSegIsVisible(x1, y1, x2, y2, currVisibleScope);
                    if (vr)
                        return vr;
                }
            }

            return false;
        }
        #endregion
    }
}
