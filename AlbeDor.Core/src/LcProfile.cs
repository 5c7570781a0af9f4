/*
 * Builds closed 2D profiles from loose drawing elements and stores their outer and inner loops.
 * ConvertToLcProfilePolyline chains lines, polylines, arcs and circles end to end into closed
 * LcProfilePolyline rings, and ChangeLineToPolyLine performs each single attachment. CheckLoops
 * passes the profile polylines in Elements to CalculateInnerOrOuter, which groups them by
 * containment. It fills OutLoops, InnerLoops and the two material maps, using one shared generated
 * key for each outer loop. Copy, ToDictionary and FromDictionary carry those four maps, and
 * BoundingBox caches the extents of the outer loops until ResetBoundingBox clears the cache.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AlbeDor.Core
{
    /// <summary>
    /// 轮廓线
    /// </summary>
    public class LcProfile : LcBlock
    {
        /// <summary>
        /// Cached extents that BoundingBox fills lazily. A null value means they still need to be
        /// computed.
        /// </summary>
        private Box2 boundingBox;

        /// <summary>
        /// 计算轮廓线外环与内环
        /// </summary>
        public bool CheckLoops(out string msg)
        {

            msg = "";
            // Only elements that are LcProfilePolyline take part. msg is left empty, and the
            // method returns true once the loops have been rebuilt.
            var lcPlines = this.Elements.OfType<LcProfilePolyline>().ToList();

            //计算内环外环
            CalculateInnerOrOuter(lcPlines);

            return true;
        }

        //将原本所有的线转化为原先存储的方式
        public List<LcProfilePolyline> ConvertToLcProfilePolyline(List<LcElement> eles)
        {
            List<LcProfilePolyline> lcPolylines = new List<LcProfilePolyline>();

            // The body reads the filtered list only; a joined element is removed from both lists,
            // so the caller's eles list loses it too.
            var profileEles = eles.ToListEx().Where(n => n.Type == BuiltinElementType.Line || n.Type == BuiltinElementType.PloyLine || n.Type == BuiltinElementType.Arc || n.Type == BuiltinElementType.Circle).ToList();

            // The current element i is never removed, because joined elements come only from
            // indexes above i, so i keeps pointing at the next unconsumed element.
            for (var i = 0; i < profileEles.Count; i++)
            {
                // A fresh chain starts at each remaining element. Only chains that close are added
                // to the result, so open chains are dropped.
                LcProfilePolyline resultPolyline = new LcProfilePolyline();
                resultPolyline.Curve = new Polyline2d();
                //当前元素
                var curEle = profileEles[i];

                //将另外一条曲线加入到当前曲线中
                ChangeLineToPolyLine(resultPolyline, curEle);

                //如果是圆的话，就没必要判断了
                if (profileEles[i] is LcCircle)
                {
                    resultPolyline.IsClosed = true;
                    lcPolylines.Add(resultPolyline);
                    continue;
                }

                //终点和起点相同
                var start = resultPolyline.Curve2ds.First().GetPoints(1).First();
                var end = resultPolyline.Curve2ds.Last().GetPoints(1).Last();
                // A single element whose start and end meet within 0.01, such as a closed
                // polyline, counts as a ring by itself and needs no joining.
                if (start.Similarity(end, 0.01))
                {
                    resultPolyline.IsClosed = true;
                    lcPolylines.Add(resultPolyline);
                    continue;
                }
                // Each j pass tries to attach one more element to the chain's end, scanning from
                // the back of the list. The pass count is bounded by the elements after i.
                // Example: with L1 (0,0)-(1,0), L2 (1,1)-(1,0) and L3 (1,1)-(0,0), the first pass
                // reverses and appends L2, the second appends L3, and the end (0,0) meets the
                // start, so the chain closes.
                bool isRing = false;
                for (var j = profileEles.Count - 1; j > i; j--)
                {
                    for (var k = profileEles.Count - 1; k > i; k--)
                    {
                        //尝试连接到当前曲线末端
                        var addEle = profileEles[k];
                        // A successful attach has already changed the element's curve, for example
                        // by reversing it, and has added that curve to the chain.
                        if (ChangeLineToPolyLine(resultPolyline, addEle))
                        {
                            //remove指定的编号
                            profileEles.Remove(addEle);
                            eles.Remove(addEle);
                            break;
                        }
                    }

                    //首尾相连则闭合
                    if (resultPolyline.Curve2ds.Count > 1)
                    {
                        // Closure is checked only after at least two segments exist, so a lone
                        // open segment is not tested here again.
                        var startp = resultPolyline.Curve2ds.First().GetPoints(1).First();
                        var endp = resultPolyline.Curve2ds.Last().GetPoints(1).Last();

                        if (startp.Similarity(endp, 0.01))
                        {
                            isRing = true;
                            break;
                        }
                    }
                }

                if (isRing)
                {
                    resultPolyline.IsClosed = true;
                    lcPolylines.Add(resultPolyline);
                    continue;
                }
            }
            // The returned polylines are new objects that are not yet in any element collection.
            return lcPolylines;
        }

        public new LcProfile Clone()
        {
            return CloneCore() as LcProfile;
        }
        protected override LcObject CloneCore()
        {
            var clone = new LcProfile();
            clone.Copy(this);
            return clone;
        }
        public void Copy(LcProfile src)
        {
            // Elements are cloned one by one. The map copies are new dictionaries and lists, but
            // the Polyline2d values in them are the same instances as in src.
            base.Copy(src);

            foreach (var element in src.Elements)
            {
                Elements.Add(element.Clone());
            }

            Material2ds = new Dictionary<string, string>(src.Material2ds);
            Material3ds = new Dictionary<string, string>(src.Material3ds);
            OutLoops = new Dictionary<string, Polyline2d>(src.OutLoops);
            InnerLoops = src.InnerLoops.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        }

        /// <summary>
        /// 计算外环与内环
        /// </summary>
        /// <param name="polys"></param>
        private void CalculateInnerOrOuter(List<LcProfilePolyline> polys)
        {
            // All four maps are replaced rather than merged, so calling this again discards keys
            // from an earlier run.
            Material2ds = new Dictionary<string, string>();
            Material3ds = new Dictionary<string, string>();
            OutLoops = new Dictionary<string, Polyline2d>();
            InnerLoops = new Dictionary<string, List<Polyline2d>>();

            // Each node returned by ConstructContainNodes yields one outer loop together with the
            // inner loops it contains.
            foreach (var node in LcGeoUtils.ConstructContainNodes(polys.Cast<AlbeDor.Core.Elements.LcPolyLine>().ToList()))
            {
                var profilrInfo = node.GetProfile();
                // One GUID per node ties together the entries in OutLoops, InnerLoops, Material2ds
                // and Material3ds.
                var id = Guid.NewGuid().ToString();
                OutLoops.Add(id, NormalizeLoop(profilrInfo.OutLoop));
                InnerLoops.Add(id, profilrInfo.InnerLoops.Select(l => NormalizeLoop(l)).ToList());

                // The source polyline is matched by its PolyLine being equal to the node's
                // Polyline2. First throws if none matches.
                var findPoly = polys.First(n => n.PolyLine == node.Polyline2);
                var materialId2d = findPoly.GetMaterial2d(LcProfilePolyline.SolidName);
                var materialId3d = findPoly.GetMaterial3d(LcProfilePolyline.SolidName);
                // A material entry is written only when one is set, so the material maps can have
                // fewer keys than OutLoops.
                if (!string.IsNullOrEmpty(materialId2d))
                {
                    Material2ds.Add(id, materialId2d);
                }
                if (!string.IsNullOrEmpty(materialId3d))
                {
                    Material3ds.Add(id, materialId3d);
                }
            }
        }

        public Box2 BoundingBox
        {
            get
            {
                // The value is computed once and kept until ResetBoundingBox. Code that changes
                // OutLoops must reset it, or stale extents are returned.
                if (boundingBox == null)
                {
                    boundingBox = GetBoundingBox();
                }
                return boundingBox;
            }
        }
        public void ResetBoundingBox()
        {
            boundingBox = null;
        }
        public virtual Box2 GetBoundingBox()
        {
            // Only outer loop points count, because inner loops lie inside their outer loop and
            // cannot widen the box.
            var ponits = OutLoops.SelectMany(n => n.Value.GetPoints()).ToArray();
            return new Box2().SetFromPoints(ponits);
        }

        /// <summary>
        /// 判断是否有相交曲线
        /// </summary>
        private bool CheckIntersectUnStartOrEnd(Polyline2d lcPoly)
        {
            //1先判断是否和start或者end点相交，不然要出bug，另外跳过0和1，假设subCurves有两条线的话
            for (int i = 0; i < lcPoly.Curve2ds.Count; i++)
            {
                //当前曲线
                Curve2d curve = lcPoly.Curve2ds[i];
                // Every unordered pair of segments is tested once.
                for (int j = i + 1; j < lcPoly.Curve2ds.Count; j++)
                {
                    Curve2d lcCurve1 = lcPoly.Curve2ds[j];
                    List<Vector2> points = new List<Vector2>();

                    if (curve is Line2d line1 && lcCurve1 is Line2d line2)
                    {
                        Vector2 state = Intersect2d.LineWithLine(line1, line2);
                        if (state != null)
                        {
                            points.Add(state);
                        }
                    }
                    else
                    {
                        points = Intersect2d.CurveWithCurve(curve, lcCurve1);
                    }

                    // Adjacent segments (j = i + 1) and the first and last segment share
                    // endpoints, so intersections between them are ignored. Any other pair that
                    // meets makes the loop self-intersecting.
                    if (points != null && points.Count != 0 && (i != 0 || j != lcPoly.Curve2ds.Count - 1) && i != j - 1 && points.Count > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 将对象转化为轮廓线
        /// </summary>
        private bool ChangeLineToPolyLine(LcProfilePolyline lcPoly, LcElement element)
        {
            // Returns true when the element was added to lcPoly. It can start an empty chain, or
            // be appended to the chain's end, reversed if its end is what touches.
            if (element.Type == BuiltinElementType.Line)
            {

                LcLine lcLine = element as LcLine;

                // The first line is added as a new Line2d built from cloned points. Later lines
                // add the element's own Curve object.
                var startp = lcLine.Start.Clone();
                var endp = lcLine.End.Clone();


                //如果是第一个的话，直接加上
                if (lcPoly.Curve2ds.Count == 0)
                {
                    lcPoly.Curve2ds.Add(new Line2d(startp, endp));
                    return true;
                }
                else
                {
                    var lastPninPoly = lcPoly.Curve2ds.Last().GetPoints(1).Last();

                    // Lines are matched with tolerance 0, while polylines and arcs are matched
                    // within 0.01.
                    if (lastPninPoly.Similarity(startp, 0))
                    {
                        lcPoly.Curve2ds.Add(lcLine.Curve);
                        return true;
                    }
                    else if (lastPninPoly.Similarity(endp, 0))
                    {
                        // The element's own curve is reversed before it is appended, so its start
                        // now meets the chain's last point.
                        lcLine.Curve.Reverse();
                        lcPoly.Curve2ds.Add(lcLine.Curve);
                        return true;
                    }
                }
            }
            else if (element.Type == BuiltinElementType.PloyLine)
            {
                // Solid materials from a source profile polyline replace those on the chain, but
                // only when they are non-empty.
                var polyProfile = element as LcProfilePolyline;
                if (polyProfile != null)
                {
                    if (polyProfile.SolidMaterial2ds?.Count > 0)
                    {
                        lcPoly.SolidMaterial2ds = polyProfile.SolidMaterial2ds;
                    }
                    if (polyProfile.SolidMaterial3ds?.Count > 0)
                    {
                        lcPoly.SolidMaterial3ds = polyProfile.SolidMaterial3ds;
                    }
                }
                LcPolyLine polyLine = element as LcPolyLine;
                if (lcPoly.Curve2ds.Count == 0)
                {
                    lcPoly.Curve2ds.AddRange(polyLine.Curve2ds.ToList());
                    return true;

                }
                else
                {
                    // A chain already marked closed accepts no further polylines.
                    if (lcPoly.IsClosed) return false;

                    var points = polyLine.PolyLine.GetPoints(1);
                    var startp = points.First();
                    var end = points.Last();

                    var lastPninPoly = lcPoly.Curve2ds.Last().GetPoints(1).Last();

                    // Only the chain's last point is compared, so elements are only ever appended
                    // at the end, never at the front.
                    if (lastPninPoly.Similarity(startp, 0.01))
                    {
                        lcPoly.Curve2ds.AddRange(polyLine.PolyLine.Curve2ds);
                        return true;

                    }
                    else if (lastPninPoly.Similarity(end, 0.01))
                    {
                        polyLine.PolyLine.Reverse();
                        lcPoly.Curve2ds.AddRange(polyLine.PolyLine.Curve2ds);
                        return true;
                    }
                }

            }
            else if (element.Type == BuiltinElementType.Arc)
            {
                var lcArc = element as LcArc;
                if (lcPoly.Curve2ds.Count == 0)
                {
                    lcPoly.Curve2ds.Add(lcArc.Curve);
                    return true;

                }
                else
                {
                    var points = lcArc.Curve.GetPoints(1);
                    var startp = points.First();
                    var end = points.Last();

                    var lastPninPoly = lcPoly.Curve2ds.Last().GetPoints(1).Last();
                    if (lastPninPoly.Similarity( startp,0.01))
                    {
                        lcPoly.Curve2ds.Add(lcArc.Curve);
                        return true;

                    }
                    else if (lastPninPoly.Similarity( end,0.01))
                    {
                        lcArc.Curve.Reverse();
                        lcPoly.Curve2ds.Add(lcArc.Curve);
                        return true;
                    }
                }
            }
            else if (element.Type == BuiltinElementType.Circle)
            {
                var lcCircle = element as LcCircle;
                // A circle is accepted only into an empty chain. Otherwise the method falls
                // through to return false.
                if (lcPoly.Curve2ds.Count == 0)
                {
                    // The circle is split into two half arcs, 0 to π and π to 2π. A single full
                    // circle would start and end at the same point, and NormalizeLoop would drop
                    // it as a degenerate segment.
                    var lcArc1 = new Arc2d();
                    lcArc1.StartAngle = 0;
                    lcArc1.EndAngle = Math.PI;
                    lcArc1.Center = lcCircle.Center.Clone();
                    lcArc1.Radius = lcCircle.Radius;
                    // GetPoints(2) is indexed at 0, 1 and 2, giving start, mid and end.
                    var points = lcArc1.GetPoints(2);
                    lcArc1.Startp = points[0];
                    lcArc1.Endp = points[2];
                    lcArc1.Midp = points[1];

                    var lcArc2 = new Arc2d();
                    lcArc2.StartAngle = Math.PI;
                    lcArc2.EndAngle = Math.PI * 2;
                    lcArc2.Center = lcCircle.Center.Clone();
                    lcArc2.Radius = lcCircle.Radius;
                    var points2 = lcArc2.GetPoints(2);
                    lcArc2.Startp = points2[0];
                    lcArc2.Endp = points2[2];
                    lcArc2.Midp = points2[1];

                    lcPoly.Curve2ds.Add(lcArc1);
                    lcPoly.Curve2ds.Add(lcArc2);
                    return true;

                }
            }
            // Reached for unsupported types, for a first circle into a non-empty chain, or when no
            // endpoint touches.
            return false;
        }

        /// <summary>
        /// 转成字典
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // These keys are added to whatever the base produced, and Dictionary.Add throws if the
            // base already used one of them.
            dict.Add("OutLoops", OutLoops);
            dict.Add("InnerLoops", InnerLoops);
            dict.Add("Material2ds", Material2ds);
            dict.Add("Material3ds", Material3ds);
            return dict;
        }
        /// <summary>
        /// 从字典初始化
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Entries are appended to the existing maps without clearing them first. OutLoops and
            // InnerLoops are read without a null check, while the material maps may be absent.
            foreach (var outLoop in props.GetDictionary("OutLoops"))
            {
                OutLoops.Add(outLoop.Key, (outLoop.Value as PropertyObject).ToCurve2d() as Polyline2d);
            }

            foreach (var innerLoop in props.GetDictionary("InnerLoops"))
            {
                // Each inner loop value is read as a list of property objects, and each of those
                // is converted to a Polyline2d.
                InnerLoops.Add(innerLoop.Key, ((innerLoop.Value as PropertyObject).Value as List<PropertyObject>).Select(n => n.ToCurve2d() as Polyline2d).ToList());
            }

            var material2ds = props.GetDictionary("Material2ds");
            if (material2ds != null)
            {
                foreach (var material2d in material2ds)
                {
                    Material2ds.Add(material2d.Key, material2d.Value.ToString());
                }
            }

            var material3ds = props.GetDictionary("Material3ds");
            if (material3ds != null)
            {
                foreach (var material3d in material3ds)
                {
                    Material3ds.Add(material3d.Key, material3d.Value.ToString());
                }
            }
        }

        /// <summary>
        /// These maps are keyed by the same generated ids as OutLoops. A material is stored only
        /// where one was set.
        /// </summary>
        public Dictionary<string, string> Material2ds = new Dictionary<string, string>();
        public Dictionary<string, string> Material3ds = new Dictionary<string, string>();

        /// <summary>
        /// Each key maps one outer loop to the inner loops it contains in InnerLoops.
        /// </summary>
        public Dictionary<string, Polyline2d> OutLoops = new Dictionary<string, Polyline2d>();
        public Dictionary<string, List<Polyline2d>> InnerLoops = new Dictionary<string, List<Polyline2d>>();

        internal static Polyline2d NormalizeLoop(Polyline2d source)
        {

            // Segments whose start and end coincide within POINT_TOLERANCE are removed. The source
            // polyline is changed in place and then returned.
            source.Curve2ds = source.Curve2ds.Where(c =>
            {
                var pnt = c.GetPoints();
                var sp = pnt.FirstOrDefault();
                var ep = pnt.LastOrDefault();
                //有半个圆可以封闭的，不能过滤
                return !GeoUtil.Vec2EQ(sp, ep, Precision.POINT_TOLERANCE);
            }).ToList();
            //统一为逆时针
            var points = source.Curve2ds.SelectMany(n => n.GetPoints(4)).ToListEx();
            // Orientation is judged from points sampled with GetPoints(4) along every segment. A
            // clockwise loop is reversed, so stored loops run counterclockwise.
            if (ShapeUtils.isClockWise(points))
            {
                source.Reverse();
            }
            return source;
        }
    }
}
