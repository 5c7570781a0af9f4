/*
 * Holds a set of 2D boundary loops as three parallel lists indexed by loop number: the curves of
 * each loop, the object ids each loop was built from, and an integer type per loop. Three of the
 * four appendLoop overloads extend all three lists together, supplying an empty id array when none
 * is given. The index-based getters and removeAt read or drop the same position in each list, so
 * the lists must stay aligned for one index to describe one loop. Clone deep-copies everything,
 * Translate and ApplyMatrix edit the stored curves in place, and BoundingBox, TestWithPolygon and
 * isInsideGeoVer convert or intersect every curve of every loop.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 多个边界环的数组
    /// </summary>
    public class BoundaryLoops
    {
        /// <summary>
        /// 存储被逐个使用的图元环
        /// </summary>
        private CommonArray<CommonArray<ObjectID>> m_UsedObjectIdArrays = new CommonArray<CommonArray<ObjectID>>();
        /// <summary>
        /// 存储环的数组
        /// </summary>
        private CommonArray<CommonArray<Curve2d>> m_LoopsArrays = new CommonArray<CommonArray<Curve2d>>();
        /// <summary>
        /// 存储环的属性的数组
        /// </summary>
        private CommonArray<int> m_TypeLoops = new CommonArray<int>();

        public BoundaryLoops()
        {
        }


        /// <summary>
        /// Builds an independent copy: the types are copied as values, and each curve and object id
        /// is cloned into a new inner array. Null entries are carried over as nulls rather than
        /// skipped, so every inner array keeps its length and positions and indices into the copy
        /// match the original.
        /// </summary>
        public BoundaryLoops Clone()
        {
            var rst = new BoundaryLoops();
            foreach(var item in m_TypeLoops)
            {
                rst.m_TypeLoops.AddLast(item);
            }
            foreach(var arr1 in m_LoopsArrays)
            {
                var temp = new CommonArray<Curve2d>();
                foreach(var arr2 in arr1)
                {
                    if(arr2 != null)
                        temp.AddLast(arr2.Clone());
                    else
                        temp.AddLast((Curve2d)null);
                }
                rst.m_LoopsArrays.AddLast(temp);
            }
            foreach(var arr1 in m_UsedObjectIdArrays)
            {
                var temp = new CommonArray<ObjectID>();
                foreach(var item in arr1)
                {
                    if(item != null)
                        temp.AddLast(item.Clone());
                    else
                        temp.AddLast((ObjectID)null);
                }
                rst.m_UsedObjectIdArrays.AddLast(temp);
            }
            return rst;
        }

        /// <summary>
        /// 平移变换
        /// </summary>
        /// <param name="offset">位移量</param>
        public void Translate(Vector2 offset)
        {
            // Shifts every non-null curve of every loop in place; null slots are skipped, and the
            // object ids and types are untouched.
            foreach(var arr1 in m_LoopsArrays)
            {
                foreach(var arr2 in arr1)
                {
                    if(arr2 != null)
                        arr2.Translate(offset);
                }
            }
        }
        /// <summary>
        /// 矩阵变换
        /// </summary>
        /// <param name="matrix">变换矩阵</param>
        public void ApplyMatrix(Matrix3 matrix)
        {
            // Transforms each non-null curve in place with the same matrix; as in Translate, null
            // slots are skipped and ids and types stay as they are.
            foreach(var arr1 in m_LoopsArrays)
            {
                foreach(var arr2 in arr1)
                {
                    if(arr2 != null)
                        arr2.ApplyMatrix(matrix);
                }
            }
        }

        /// <summary>
        /// 求加载的全部边界的外包矩形
        /// </summary>
        /// <returns>边界环数组的BoundingBox</returns>
        public Box2 BoundingBox()
        {
            // Starts from empty extents and unites the axis-aligned extents of each curve after
            // converting it to a region curve; with no loops the empty extents are returned, as a
            // Box2.
            var bound = new RegionExtents();
            foreach (var loop in m_LoopsArrays)
            {
                foreach(var c in loop)
                {
                    var cr = GeoToRegion.curve(c);
                    bound.unitedWith(cr.getOrthoExtents());
                }
            }
            return bound;
        }

        /// <summary>
        /// 判断所有边界与图形是否相交
        /// </summary>
        /// <param name="testp">图形边界</param>
        /// <returns>如果与图形相交，返回真</returns>
        public bool TestWithPolygon(Polygon2d testp)
        {
            // Converts every boundary curve once up front, so each polygon edge below is tested
            // against the same list.
            List<RegionCurve> curves = new List<RegionCurve>();
            foreach (var loop in m_LoopsArrays)
            {
                foreach(var c in loop)
                {
                    curves.Add(GeoToRegion.curve(c));
                }
            }
            // Each vertex i is paired with the next one, wrapping with the modulo: for a 4-point
            // polygon, i = 3 gives the closing edge from point 3 back to point 0. A polygon with
            // no points skips the loop and returns false.
            for (int i = 0; i < testp.Points.Count(); i++)
            {
                var st = testp.Points[i];
                var ed = testp.Points[(i + 1) % testp.Points.Count()];

                var segment = new RegionLineSeg(st, ed);

                //构造射线
                int crossnum = 0;
                // Even-odd test: a ray from the edge start along +X crosses the boundaries an odd
                // number of times when that vertex lies inside them, e.g. 1 crossing for a vertex
                // inside one outer loop, 2 when it also sits inside an island.
                var ray = new RegionRay(st, RegionVector2D.kXAxis());
                foreach(var c in curves)
                {
                    var ints = new RegionCurveCurveInt(c, ray, CommonTol.GTol);
                    crossnum += ints.numIntPoints();
                }
                if((crossnum & 0x1) != 0)
                {
                    return true;
                }
                // With the vertex outside, the polygon can still meet the boundaries if this edge
                // crosses any curve, so any intersection point counts as contact.
                foreach(var c in curves)
                {
                    var ints = new RegionCurveCurveInt(c, segment, CommonTol.GTol);
                    if(ints.numIntPoints() != 0)
                    {
                        return true;
                    }
                }
            }
            // Reached only when no vertex is inside and no edge touches a boundary curve.
            return false;
        }

        public void appendLoop(CommonArray<ObjectID> usedDbCurves, CommonArray<Curve2d> loop, int typeLoop)
        {
            // Appends to all three lists at the same index, so the new loop's ids, curves and type
            // stay paired.
            m_UsedObjectIdArrays.append(usedDbCurves);
            m_LoopsArrays.append(loop);
            m_TypeLoops.append(typeLoop);
        }
        /// <summary>
        /// Copies the list's curves into a new array and records an empty id array so the id list
        /// keeps the same length as the loop list.
        /// </summary>
        public void appendLoop(List<Curve2d> loop, int typeLoop)
        {
            m_UsedObjectIdArrays.append(new CommonArray<ObjectID>());
            var temp = new CommonArray<Curve2d>();
            foreach (var l in loop)
            {
                temp.append(l);
            }
            m_LoopsArrays.append(temp);
            m_TypeLoops.append(typeLoop);
        }


        public void appendLoop(CommonArray<Curve2d> loop, int typeLoop)
        {
            // The empty id array keeps the loop and id lists the same length.
            m_UsedObjectIdArrays.append(new CommonArray<ObjectID>());
            m_LoopsArrays.append(loop);
            m_TypeLoops.append(typeLoop);
        }

        /// <summary>
        /// Unlike getLoopAt, the index is not range-checked here and is left to the array indexer.
        /// </summary>
        public ListEx<Curve2d> GetLoopAt(int idx)
        {
            return m_LoopsArrays[idx].ToListEx();
        }
        public int GetLoopCount()
        {
            return m_LoopsArrays.Count;
        }
        /// <summary>
        /// Only the curve list grows; the id and type lists are left as they are, and appendType
        /// can add the type for this position.
        /// </summary>
        public void appendLoop(CommonArray<Curve2d> loop)
        {
            m_LoopsArrays.append(loop);
        }

        /// <summary>
        /// 返回位于指定环号处的图元数组和环的属性
        /// </summary>
        /// <param name="loopIndex">边界环号</param>
        /// <param name="usedDbCurves">使用的图元数组</param>
        /// <param name="loop">边界环数组</param>
        /// <param name="typeLoop">边界环属性</param>
        /// <returns>0为成功，1为失败</returns>
        public int getLoopAt(int loopIndex, ref CommonArray<ObjectID> usedDbCurves,
                             ref CommonArray<Curve2d> loop, ref int typeLoop)
        {
            // Returns 1 and leaves all ref arguments unchanged when the index is out of range. The
            // index is checked against the loop list only, and the id and type lists are then read
            // at the same position.
            int rst = 1;
            if (loopIndex >= 0 && loopIndex < m_LoopsArrays.size())
            {
                usedDbCurves = m_UsedObjectIdArrays.at(loopIndex);
                loop = m_LoopsArrays.at(loopIndex);
                typeLoop = m_TypeLoops.at(loopIndex);
                rst = 0;
            }
            return rst;
        }
        /// <summary>
        /// 返回指定环号的边界环数组
        /// </summary>
        /// <param name="loopIndex">边界环号</param>
        /// <param name="loop">输出的边界环数组</param>
        /// <returns>0：成功，非0：失败</returns>
        public int getLoopAt(int loopIndex, out CommonArray<Curve2d> loop)
        {
            // An out parameter must be assigned on every path, so a failed lookup hands back a new
            // empty array along with the code 1.
            int rst = 1;
            if (loopIndex >= 0 && loopIndex < m_LoopsArrays.size() )
            {
                loop = m_LoopsArrays.at(loopIndex);
                rst = 0;
            }
            else
            {
                loop = new CommonArray<Curve2d>();
            }
            return rst;
        }
        public List<Curve2d> getLoopListAt(int loopIndex)
        {
            // Gives a new List of the loop's curves; an out-of-range index yields an empty list
            // instead of an error code.
            var rst = new List<Curve2d>();
            if (loopIndex >= 0 && loopIndex < m_LoopsArrays.size())
            {
                foreach(var arr in m_LoopsArrays.at(loopIndex))
                {
                    rst.Add(arr);
                }
            }
            return rst;
        }
        /// <summary>
        /// 返回指定环号的组成环的2D曲线数组
        /// </summary>
        /// <param name="loopIndext">边界环号</param>
        /// <param name="loop">边界环数组</param>
        /// <returns>0：成功，非0：失败</returns>
        public int getEdgeArrayAt(int loopIndex, ref CommonArray<Curve2d> loop)
        {
            // Same lookup as the curve-only getLoopAt but through ref, so on failure the caller's
            // variable keeps its previous value.
            int rst = 1;
            if (loopIndex >= 0 && loopIndex < m_LoopsArrays.size())
            {
                loop = m_LoopsArrays.at(loopIndex);
                rst = 0;
            }
            return rst;
        }

         /// <summary>
         /// 在已创建的边界环数组中追加一个边界环属性
         /// </summary>
         /// <param name="looptype">边界环属性</param>
        public void appendType(int looptype)
        {
            // Appends only to the type list; the new type belongs to the loop at the same
            // position, such as one added by the curves-only appendLoop.
            m_TypeLoops.append(looptype);
        }
        /// <summary>
        /// 获取边界集中国索引处边界的类型
        /// </summary>
        /// <param name="loopIndex">边界的索引</param>
        /// <param name="typeLoop">类型(TypeLoop)</param>
        /// <returns>返回存取状态</returns>
        public int getTypeLoopAt(int loopIndex, ref int typeLoop)
        {
            // The index is checked against the loop count, not the type count, before the type
            // list is read.
            int rst = 1;
            if (loopIndex >= 0 && loopIndex < m_LoopsArrays.size())
            {
                typeLoop = m_TypeLoops.at(loopIndex);
                rst = 0;
            }
            return rst;
        }
        /// <summary>
        /// 返回环的数量
        /// </summary>
        ///<returns>数量</returns>
        public int numLoops()
        {
            return m_LoopsArrays.size();
        }
        /// <summary>
        /// 重置加载的边界环内容
        /// </summary>
        public void clear()
        {
            // Empties loops, ids and loop types.
            m_LoopsArrays.clear();
            m_UsedObjectIdArrays.clear();
            m_TypeLoops.clear();
        }
        /// <summary>
        /// 删掉位于指定环号处的环
        /// </summary>
        /// <param name="loopIndex">边界环号</param>
        /// <returns>0：成功，非0：失败</returns>
        public int removeAt(int loopIndex)
        {
            int rst = 1;
            // Removes from the loop and id lists after checking the index against both, and from
            // the type list when it holds an entry at that index.
            if (loopIndex >= 0 && loopIndex < m_LoopsArrays.length()
                && loopIndex < m_UsedObjectIdArrays.length())
            {
                rst = 0;
                m_LoopsArrays.removeAt(loopIndex);
                m_UsedObjectIdArrays.removeAt(loopIndex);
                if (loopIndex < m_TypeLoops.length())
                    m_TypeLoops.removeAt(loopIndex);
            }
            return rst;
        }
        /// <summary>
        /// 计算指定点是否在边界内部
        /// </summary>
        /// <param name="ucsPickPoint2d">选择点,在UCS下</param>
        /// <returns>状态(true：在内部，false：在外部)</returns>
        public bool isInsideGeoVer(ref Point2d ucsPickPoint2d)
        {
            // Even-odd test over all loops at once: crossings of a ray from the pick point with
            // every curve are summed, null intersection entries are ignored, and an odd total
            // means inside. For example, a point inside an outer loop and also inside an island
            // loop gives 1 + 1 = 2 crossings, so it is reported as outside.
            bool rst = false;
            int nCrossingCount = 0;
            var ray = new Ray2d(ucsPickPoint2d.XY);
            for (int i = 0; i < m_LoopsArrays.size(); i++)
            {
                var loop = m_LoopsArrays.at(i);
                for (int j = 0;j < loop.size(); j++)
                {
                    Curve2d g = loop.at(j);
                    int intnum = 0;
                    var pts = Intersect2d.RayWithCurve(ray, g);
                    foreach (var pt in pts)
                    {
                        if (pt != null)
                        {
                            ++intnum;
                        }
                    }
                    nCrossingCount += intnum;
                }
            }
            //交点为偶数，点在多边形外部
            if ((nCrossingCount & 1) != 0)
            {
                rst = true;
                return rst;
            }
            return rst;
        }
    }
}
