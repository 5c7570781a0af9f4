/*
 * Models a dimension made of two rows of anchor points, side 1 and side 2, where each anchor can
 * draw a leader line that ends in a labeled circular bubble held as a DimTextIndex child element.
 * Entry i of every side-1 and side-2 list describes the same axis, so inserts and copies touch all
 * ten lists together. Bubble positions are derived: ResetIndexLocation recomputes them from
 * anchor, leader direction, leader length, radius, scale and offset, then drops the cached curves.
 * Property writes go through SetProps and SetProp, which raise change events and clear the cache
 * that GetCurves refills lazily. Translate, Rotate and Mirror move the bubbles themselves;
 * ApplyMatrix, Scale and the Update methods recompute them instead.
 */
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Loops index every per-axis list of both sides by the count of DimPoints1 or Indexs1, so all
    /// ten must have equal length. Many members call First or Last on these lists, and those throw
    /// on an empty list, so most geometry needs at least one axis.
    /// </summary>
    public class DimAxis : LcElement
    {
        #region 属性

        #region 局部属性

        /// <summary>
        /// Multiplier from stored lengths to drawing units: leader lengths and the bubble radius
        /// are multiplied by it. With the default 100 and a leader length of 40, a leader is drawn
        /// 4000 units long.
        /// </summary>
        private double dimScale;
        /// <summary>
        /// 标注比例
        /// </summary>
        public const int PN_DimScale = 10301;

        /// <summary>
        /// Side-1 anchor points in row order. The first and last entries give DimPointDir, which
        /// both sides use. The first entry is the origin of DimLineDir1, so replacing it changes
        /// the leader direction unless DimLineDirPoint1 moves with it.
        /// </summary>
        private List<Vector2> dimPoints1;
        /// <summary>
        /// 标注点位集合
        /// </summary>
        public const int PN_DimPoints1 = 10302;

        /// <summary>
        /// Only its direction from DimPoints1[0] is used. The methods that move the first side-1
        /// anchor also shift this point by the same amount, so DimLineDir1 stays as it was.
        /// </summary>
        private Vector2 dimLineDirPoint1;
        /// <summary>
        /// 定位点位
        /// </summary>
        public const int PN_DimLineDirPoint1 = 10303;

        /// <summary>
        /// Default leader length in unscaled units. New axes copy it, and UpdateLeaderLineLength
        /// writes it together with every per-axis entry.
        /// </summary>
        private double leaderLineLength1;
        /// <summary>
        /// 引线长度
        /// </summary>
        public const int PN_LeaderLineLength1 = 10304;

        /// <summary>
        /// Per-axis leader lengths in unscaled units. ResetIndexLocation, GetCurves and Stretch
        /// read these, not the default above.
        /// </summary>
        private List<double> leaderLineLengths1;
        /// <summary>
        /// 引线长度集合
        /// </summary>
        public const int PN_LeaderLineLengths1 = 10305;

        /// <summary>
        /// Bubble child elements, one per axis. ResetIndexLocation overwrites their Location, so a
        /// position set on them directly lasts only until the next reset.
        /// </summary>
        private List<DimTextIndex> indexs1;
        /// <summary>
        /// 轴尾集合
        /// </summary>
        public const int PN_Indexs1 = 10306;

        /// <summary>
        /// Per-axis visibility. A false entry removes the leader and bubble from GetCurves and from
        /// IntersectWithBox. The bubble is still positioned and still counts in GetBoundingBox.
        /// </summary>
        private List<bool> isShowAxis1;
        /// <summary>
        /// 轴线显示集合
        /// </summary>
        public const int PN_IsShowAxis1 = 10307;

        /// <summary>
        /// Per-axis sideways shift of the bubble along DimPointDir. "无" means no shift and "左"
        /// shifts against DimPointDir. Any other string, such as "右" written by
        /// UpdateIndexLocation, shifts along DimPointDir by one scaled radius.
        /// </summary>
        private List<string> axisNumOffset1;
        /// <summary>
        /// 轴尾偏移
        /// </summary>
        public const int PN_AxisNumOffset1 = 10308;

        /// <summary>
        /// The side-2 fields below match the side-1 fields above entry for entry and follow the
        /// same length rules. Side 2 has its own leader direction but shares DimPointDir, which is
        /// taken from side 1.
        /// </summary>
        private List<Vector2> dimPoints2;
        /// <summary>
        /// 标注点位集合
        /// </summary>
        public const int PN_DimPoints2 = 10309;

        private Vector2 dimLineDirPoint2;
        /// <summary>
        /// 定位点位
        /// </summary>
        public const int PN_DimLineDirPoint2 = 10310;

        private double leaderLineLength2;
        /// <summary>
        /// 引线长度
        /// </summary>
        public const int PN_LeaderLineLength2 = 10311;

        private List<double> leaderLineLengths2;
        /// <summary>
        /// 引线长度集合
        /// </summary>
        public const int PN_LeaderLineLengths2 = 10312;

        private List<DimTextIndex> indexs2;
        /// <summary>
        /// 轴尾集合
        /// </summary>
        public const int PN_Indexs2 = 10313;

        private List<bool> isShowAxis2;
        /// <summary>
        /// 轴线显示集合
        /// </summary>
        public const int PN_IsShowAxis2 = 10314;

        private List<string> axisNumOffset2;
        /// <summary>
        /// 轴尾偏移
        /// </summary>
        public const int PN_AxisNumOffset2 = 10315;

        /// <summary>
        /// 标注比例
        /// </summary>
        public double DimScale
        {
            get => dimScale;
            // SetProps runs first so that ResetIndexLocation reads the new scale. Each bubble also
            // receives the value before the reset.
            set
            {
                SetProps((PN_DimScale, value));

                foreach (var index in Indexs1)
                {
                    index.DimScale = value;
                }

                foreach (var index in Indexs2)
                {
                    index.DimScale = value;
                }

                ResetIndexLocation();
            }
        }

        /// <summary>
        /// 标注点位集合
        /// </summary>
        public List<Vector2> DimPoints1
        {
            get => dimPoints1;
            set => SetProps((PN_DimPoints1, value));
        }

        /// <summary>
        /// 定位点位
        /// </summary>
        public Vector2 DimLineDirPoint1
        {
            get => dimLineDirPoint1;
            set => SetProps((PN_DimLineDirPoint1, value));
        }

        /// <summary>
        /// Unit vector from the first side-1 anchor toward DimLineDirPoint1, recomputed on every
        /// read. Example: an anchor at (1000, 0) and a DirPoint at (1000, 10) give (0, 1). It
        /// throws when DimPoints1 is empty.
        /// </summary>
        public Vector2 DimLineDir1
        {
            get => (DimLineDirPoint1 - DimPoints1.First()).Normalize();
        }

        /// <summary>
        /// 引线长度
        /// </summary>
        public double LeaderLineLength1
        {
            get => leaderLineLength1;
            set => SetProps((PN_LeaderLineLength1, value));
        }

        /// <summary>
        /// 引线长度集合
        /// </summary>
        public List<double> LeaderLineLengths1
        {
            get => leaderLineLengths1;
            set => SetProps((PN_LeaderLineLengths1, value));
        }

        /// <summary>
        /// 轴尾集合
        /// </summary>
        public List<DimTextIndex> Indexs1
        {
            get => indexs1;
            set => SetProps((PN_Indexs1, value));
        }

        /// <summary>
        /// 轴线显示集合
        /// </summary>
        public List<bool> IsShowAxis1
        {
            get => isShowAxis1;
            set => SetProps((PN_IsShowAxis1, value));
        }

        /// <summary>
        /// 轴尾偏移
        /// </summary>
        public List<string> AxisNumOffset1
        {
            get => axisNumOffset1;
            set => SetProps((PN_AxisNumOffset1, value));
        }


        /// <summary>
        /// 标注点位集合
        /// </summary>
        public List<Vector2> DimPoints2
        {
            get => dimPoints2;
            set => SetProps((PN_DimPoints2, value));
        }

        /// <summary>
        /// 定位点位
        /// </summary>
        public Vector2 DimLineDirPoint2
        {
            get => dimLineDirPoint2;
            set => SetProps((PN_DimLineDirPoint2, value));
        }

        /// <summary>
        /// Same rule as DimLineDir1, measured from the first side-2 anchor.
        /// </summary>
        public Vector2 DimLineDir2
        {
            get => (DimLineDirPoint2 - DimPoints2.First()).Normalize();
        }

        /// <summary>
        /// 引线长度
        /// </summary>
        public double LeaderLineLength2
        {
            get => leaderLineLength2;
            set => SetProps((PN_LeaderLineLength2, value));
        }

        /// <summary>
        /// 引线长度集合
        /// </summary>
        public List<double> LeaderLineLengths2
        {
            get => leaderLineLengths2;
            set => SetProps((PN_LeaderLineLengths2, value));
        }

        /// <summary>
        /// 轴尾集合
        /// </summary>
        public List<DimTextIndex> Indexs2
        {
            get => indexs2;
            set => SetProps((PN_Indexs2, value));
        }

        /// <summary>
        /// 轴线显示集合
        /// </summary>
        public List<bool> IsShowAxis2
        {
            get => isShowAxis2;
            set => SetProps((PN_IsShowAxis2, value));
        }

        /// <summary>
        /// 轴尾偏移
        /// </summary>
        public List<string> AxisNumOffset2
        {
            get => axisNumOffset2;
            set => SetProps((PN_AxisNumOffset2, value));
        }

        /// <summary>
        /// 文字样式
        /// </summary>
        public string TextStyle
        {
            // Reads the first side-1 bubble as the value for all. The setter writes every bubble
            // on both sides but does not reposition them, because the text style is not part of
            // the location formula.
            get => Indexs1.First().IndexTextStyle;
            set
            {
                foreach (var axis in Indexs1)
                {
                    axis.IndexTextStyle = value;
                }

                foreach (var axis in Indexs2)
                {
                    axis.IndexTextStyle = value;
                }
            }
        }

        /// <summary>
        /// 轴号半径
        /// </summary>
        public double Radius
        {
            // Reads the first side-1 bubble's radius as the value shared by all. The setter writes
            // every bubble and then repositions them, because the radius sets both the gap between
            // leader and bubble and the sideways offset.
            get => Indexs1.First().Radius;
            set
            {
                foreach (var axis in Indexs1)
                {
                    axis.Radius = value;
                }

                foreach (var axis in Indexs2)
                {
                    axis.Radius = value;
                }

                ResetIndexLocation();
            }
        }

        /// <summary>
        /// 文字高度比例
        /// </summary>
        public double TextHeightScale
        {
            // Uses the same read-first, write-all pattern as TextStyle; no reposition follows.
            get => Indexs1.First().TextHeightScale;
            set
            {
                foreach (var axis in Indexs1)
                {
                    axis.TextHeightScale = value;
                }

                foreach (var axis in Indexs2)
                {
                    axis.TextHeightScale = value;
                }
            }
        }

        /// <summary>
        /// 是否隐藏文字
        /// </summary>
        public bool IsHideText
        {
            // Uses the same read-first, write-all pattern; no reposition follows.
            get => Indexs1.First().IsHideText;
            set
            {
                foreach (var axis in Indexs1)
                {
                    axis.IsHideText = value;
                }

                foreach (var axis in Indexs2)
                {
                    axis.IsHideText = value;
                }
            }
        }

        /// <summary>
        /// Row direction, from the first to the last side-1 anchor, used for sideways offsets and
        /// projections on both sides. With a single axis the first and last anchors coincide, so
        /// the difference is the zero vector.
        /// </summary>
        public Vector2 DimPointDir
        {
            get => (DimPoints1.Last() - DimPoints1.First()).Normalize();
        }
        #endregion

        #region 公共属性
        /// <summary>
        /// One curve group per axis index, filled by GetCurves only when it rebuilds the cache. An
        /// axis with both sides hidden still gets an empty group, so DrawCurves[i] stays aligned
        /// with axis i.
        /// </summary>
        public List<List<Curve2d>> DrawCurves = new List<List<Curve2d>>();
        #endregion

        #endregion

        #region 构造函数

        /// <summary>
        /// Starts with every list empty, a scale of 100 and default leader lengths of 40 on both
        /// sides.
        /// </summary>
        public DimAxis() : base()
        {
            Type = BuiltinElementType.DimAxis;
            dimScale = 100;
            dimPoints1 = new List<Vector2>();
            indexs1 = new List<DimTextIndex>();
            leaderLineLengths1 = new List<double>();
            isShowAxis1 = new List<bool>();
            axisNumOffset1 = new List<string>();
            leaderLineLength1 = 40;

            dimPoints2 = new List<Vector2>();
            indexs2 = new List<DimTextIndex>();
            leaderLineLengths2 = new List<double>();
            isShowAxis2 = new List<bool>();
            axisNumOffset2 = new List<string>();
            leaderLineLength2 = 40;

            Layer = "AD-AXIS-CRCL";
        }

        /// <summary>
        /// Builds one axis per tuple in dimPoints: Item1 goes to side 1 and Item2 to side 2.
        /// isShowAxis and axisNums are read at the same index, so each needs at least
        /// dimPoints.Count entries. Both sides start with default lengths and no offset.
        /// </summary>
        public DimAxis(List<(Vector2, Vector2)> dimPoints, List<(bool, bool)> isShowAxis, List<string> axisNums, Vector2 dimLineDirPoint1, Vector2 dimLineDirPoint2, double radius) : this()
        {
            this.dimLineDirPoint1 = dimLineDirPoint1;
            this.dimLineDirPoint2 = dimLineDirPoint2;
            for (var i = 0; i < dimPoints.Count; i++)
            {
                var (start1, start2) = dimPoints[i];

                // The anchor must be added before DimLineDir1 is read, because that getter calls
                // First on DimPoints1; every direction is then measured from the first tuple's
                // anchor. Example: start1 (0, 0), a DirPoint at (0, 10), radius 4, leader 40 and
                // scale 100 put the bubble at (0, 4400).
                dimPoints1.Add(start1);
                DimTextIndex LocationIndex1 = new DimTextIndex(start1 + DimLineDir1 * (LeaderLineLength1 + radius) * DimScale, axisNums[i], "")
                {
                    TextColor = "ByLayer",
                    Radius = radius,
                    Layer = "AD-AXIS-CRCL",
                };
                indexs1.Add(LocationIndex1);
                leaderLineLengths1.Add(LeaderLineLength1);
                isShowAxis1.Add(isShowAxis[i].Item1);
                axisNumOffset1.Add("无");

                dimPoints2.Add(start2);
                DimTextIndex LocationIndex2 = new DimTextIndex(start2 + DimLineDir2 * (LeaderLineLength2 + radius) * DimScale, axisNums[i], "")
                {
                    TextColor = "ByLayer",
                    Radius = radius,
                    Layer = "AD-AXIS-CRCL",
                };
                indexs2.Add(LocationIndex2);
                leaderLineLengths2.Add(LeaderLineLength2);
                isShowAxis2.Add(isShowAxis[i].Item2);
                axisNumOffset2.Add("无");
            }

            // These setters loop over all bubbles, so they run after the loop has created every
            // one.
            TextStyle = "_FY_AXIS";
            TextHeightScale = 0.7;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Places each bubble at anchor + leaderDir × (leaderLength + Radius) × DimScale. If an
        /// offset is set, the bubble then moves by Radius × DimScale along or against DimPointDir.
        /// Example: anchor (0, 0), leader direction (0, 1), length 40, Radius 4 and scale 100 give
        /// (0, 4400). With "左" and row direction (1, 0), the bubble moves to (-400, 4400). The loop
        /// uses the side-1 count for side 2 as well.
        /// </summary>
        private void ResetIndexLocation()
        {
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                var point1 = DimPoints1[i];

                if (AxisNumOffset1[i] == "无")
                {
                    Indexs1[i].Location = point1 + DimLineDir1 * (LeaderLineLengths1[i] + Radius) * DimScale;
                }
                else if (AxisNumOffset1[i] == "左")
                {
                    Indexs1[i].Location = point1 + DimLineDir1 * (LeaderLineLengths1[i] + Radius) * DimScale - DimPointDir * Radius * DimScale;
                }
                else
                {
                    // Any value other than the two tested strings lands here and shifts the bubble
                    // along DimPointDir.
                    Indexs1[i].Location = point1 + DimLineDir1 * (LeaderLineLengths1[i] + Radius) * DimScale + DimPointDir * Radius * DimScale;
                }

                var point2 = DimPoints2[i];

                if (AxisNumOffset2[i] == "无")
                {
                    Indexs2[i].Location = point2 + DimLineDir2 * (LeaderLineLengths2[i] + Radius) * DimScale;
                }
                else if (AxisNumOffset2[i] == "左")
                {
                    Indexs2[i].Location = point2 + DimLineDir2 * (LeaderLineLengths2[i] + Radius) * DimScale - DimPointDir * Radius * DimScale;
                }
                else
                {
                    Indexs2[i].Location = point2 + DimLineDir2 * (LeaderLineLengths2[i] + Radius) * DimScale + DimPointDir * Radius * DimScale;
                }
            }

            // The bubbles have moved or changed size, so this element's curves and box are built
            // again from them.
            curves = null;
            ResetBoundingBox();
        }

        #endregion

        #region 公共方法
        /// <summary>
        /// Initializes the base element first, then each bubble with the same document, and
        /// registers each bubble as a child of this element.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);

            foreach (var c in Indexs1)
            {
                c.Initilize(document);
                SetSonElement(c);
            }

            foreach (var c in Indexs2)
            {
                c.Initilize(document);
                SetSonElement(c);
            }
        }

        /// <summary>
        /// Builds a fresh element and fills it through Copy. It then initializes the copy against
        /// this element's document, so the copied bubbles are registered as its children.
        /// </summary>
        public override LcElement Clone()
        {
            DimAxis dimAxis = new DimAxis();
            dimAxis.Copy(this);
            dimAxis.Initilize(Document);
            return dimAxis;
        }

        /// <summary>
        /// Appends to the target's lists instead of replacing them, so the target must be freshly
        /// constructed with empty lists, as Clone provides. Anchors and bubbles are cloned per
        /// entry, and the loop count comes from the source's DimPoints1.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            DimAxis dimAxis = src as DimAxis;
            for (var i = 0; i < dimAxis.DimPoints1.Count; i++)
            {
                dimPoints1.Add(dimAxis.DimPoints1[i].Clone());
                leaderLineLengths1.Add(dimAxis.LeaderLineLengths1[i]);
                indexs1.Add((dimAxis.Indexs1[i].Clone() as DimTextIndex));
                isShowAxis1.Add(dimAxis.IsShowAxis1[i]);
                axisNumOffset1.Add(dimAxis.AxisNumOffset1[i]);

                dimPoints2.Add(dimAxis.DimPoints2[i].Clone());
                leaderLineLengths2.Add(dimAxis.LeaderLineLengths2[i]);
                indexs2.Add((dimAxis.Indexs2[i].Clone() as DimTextIndex));
                isShowAxis2.Add(dimAxis.IsShowAxis2[i]);
                axisNumOffset2.Add(dimAxis.AxisNumOffset2[i]);
            }
            dimLineDirPoint1 = dimAxis.DimLineDirPoint1.Clone();
            leaderLineLength1 = dimAxis.LeaderLineLength1;

            dimLineDirPoint2 = dimAxis.DimLineDirPoint2.Clone();
            leaderLineLength2 = dimAxis.LeaderLineLength2;

            // Assigned to the field, not through DimScale, so no event fires and the bubbles keep
            // the scale their own clones carried.
            dimScale = dimAxis.DimScale;
        }

        /// <summary>
        /// Cached curve list. Every SetProp case and ResetIndexLocation clear it, so geometry is
        /// rebuilt only after a property change or a bubble reset. Other changes made directly on
        /// child bubbles do not clear it.
        /// </summary>
        List<Curve2d> curves;
        /// <summary>
        /// Builds and caches the drawing curves. For each shown side of each axis it adds a leader
        /// from the anchor to the leader end and the bubble's curves. If the bubble is offset, it
        /// also adds a connector from the leader end to the bubble's circle.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            // On a cache hit the method returns a new array over the same cached curve objects.
            if (curves != null) return curves.ToArray();

            curves = new List<Curve2d>();
            // DrawCurves is rebuilt in the same pass, so it reflects the state at the last cache
            // miss.
            DrawCurves.Clear();
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                List<Curve2d> curve2Ds = new List<Curve2d>();
                DrawCurves.Add(curve2Ds);

                if (IsShowAxis1[i])
                {
                    var point = DimPoints1[i];
                    // The leader end leaves out the radius term. An unshifted bubble is centred
                    // one scaled radius further on, with a circle of that scaled radius, so its
                    // circle meets this end point.
                    var point1 = point + DimLineDir1 * LeaderLineLengths1[i] * DimScale;

                    var line = new Line2d(point, point1);
                    curves.Add(line);

                    var curvs = Indexs1[i].GetCurves();

                    curves.AddRange(curvs);

                    curve2Ds.Add(line);
                    curve2Ds.AddRange(curvs);

                    // A shifted bubble no longer sits on the leader. A second segment therefore
                    // runs from the leader end toward the bubble centre and stops at the first
                    // point Intersect2d returns on a circle of radius Radius × DimScale around
                    // that centre.
                    if(AxisNumOffset1[i] != "无")
                    {
                        var pt = Intersect2d.LineWithCircle(new Line2d(point1, Indexs1[i].Location), new Circle2d(Indexs1[i].Location, Radius * DimScale));
                        var line1 = new Line2d(point1, pt[0]);

                        curves.Add(line1);

                        curve2Ds.Add(line1);
                    }
                }

                if (IsShowAxis2[i])
                {
                    var point = DimPoints2[i];
                    var point1 = point + DimLineDir2 * LeaderLineLengths2[i] * DimScale;

                    var line = new Line2d(point, point1);
                    curves.Add(line);

                    var curvs = Indexs2[i].GetCurves();

                    curves.AddRange(curvs);

                    curve2Ds.Add(line);
                    curve2Ds.AddRange(curvs);

                    if (AxisNumOffset2[i] != "无")
                    {
                        var pt = Intersect2d.LineWithCircle(new Line2d(point1, Indexs2[i].Location), new Circle2d(Indexs2[i].Location, Radius * DimScale));
                        var line1 = new Line2d(point1, pt[0]);

                        curves.Add(line1);

                        curve2Ds.Add(line1);
                    }
                }
            }

            return curves.ToArray();
        }

        /// <summary>
        /// Unions the boxes of the first and last bubbles on each side, whether shown or not;
        /// anchors and leaders do not enter the box. A null bubble adds Box2.Empty, but First and
        /// Last still throw on empty lists.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            var box2 = new Box2(null, null);

            box2.Union(Indexs1.First()?.GetBoundingBox() ?? Box2.Empty);
            box2.Union(Indexs2.First()?.GetBoundingBox() ?? Box2.Empty);
            box2.Union(Indexs1.Last()?.GetBoundingBox() ?? Box2.Empty);
            box2.Union(Indexs2.Last()?.GetBoundingBox() ?? Box2.Empty);

            return box2;
        }

        /// <summary>
        /// Returns false at once when the bounding boxes do not meet. Otherwise it tests the
        /// polygon against the cached curves, then asks each shown bubble to run its own test,
        /// passing intersectChildren through.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // This call rebuilds the cache if a change has cleared it.
            var curves = GetCurves();
            var a = Intersect2d.IsPolygonWithCurves(testPoly.Points, curves.ToList());

            if (a)
            {
                return true;
            }

            // Indexs1.Count also drives the side-2 checks, which depend on the lists having equal
            // lengths.
            for (var i = 0; i < Indexs1.Count; i++)
            {
                if (IsShowAxis1[i])
                {
                    if (Indexs1[i].IntersectWithBox(testPoly, intersectChildren))
                    {
                        return true;
                    }
                }
                if (IsShowAxis2[i])
                {
                    if (Indexs2[i].IntersectWithBox(testPoly, intersectChildren))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Transforms cloned anchors and direction points so the old lists stay unmodified, then
        /// assigns them through the properties so change events fire. Bubbles are not transformed
        /// here. ResetIndexLocation places them from the transformed geometry and the rescaled
        /// DimScale.
        /// </summary>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            var dimPoints1 = new List<Vector2>();
            var dimPoints2 = new List<Vector2>();
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                dimPoints1.Add(DimPoints1[i].Clone().ApplyMatrix3(matrix));
                dimPoints2.Add(DimPoints2[i].Clone().ApplyMatrix3(matrix));
            }

            DimPoints1 = dimPoints1;
            DimPoints2 = dimPoints2;

            DimLineDirPoint1 = DimLineDirPoint1.Clone().ApplyMatrix3(matrix);
            DimLineDirPoint2 = DimLineDirPoint2.Clone().ApplyMatrix3(matrix);

            matrix.GetScale(out var xscale, out var yscale);

            // The larger absolute axis scale is used, so a mirror with a negative scale does not
            // flip the sign. Example: xscale -2 and yscale 1.5 give 2, which turns a scale of 100
            // into 200.
            var scale = Math.Max(Math.Abs(xscale), Math.Abs(yscale));

            // The DimScale setter updates every bubble's scale and already repositions the bubbles
            // once.
            DimScale *= scale;

            ResetIndexLocation();

            return this;
        }

        /// <summary>
        /// Shifts anchors and direction points by (dx, dy) and moves each bubble with its own
        /// Translate instead of recomputing it. Offsets, lengths and scale stay the same.
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            var dimPoints1 = new List<Vector2>();
            var dimPoints2 = new List<Vector2>();

            for (var i = 0; i < DimPoints1.Count; i++)
            {
                dimPoints1.Add(DimPoints1[i].Clone().Add(dx, dy));
                dimPoints2.Add(DimPoints2[i].Clone().Add(dx, dy));

                Indexs1[i].Translate(dx, dy);
                Indexs2[i].Translate(dx, dy);
            }

            DimPoints1 = dimPoints1;
            DimPoints2 = dimPoints2;

            // Moving the direction points along with the anchors keeps DimLineDir1 and DimLineDir2
            // unchanged.
            DimLineDirPoint1 += new Vector2(dx, dy);
            DimLineDirPoint2 += new Vector2(dx, dy);
        }

        /// <summary>
        /// A factor of 1 returns at once. Otherwise anchors and direction points go through
        /// matrix3, and DimScale is multiplied by scaleFactor. Stored leader lengths and radius
        /// keep their values while their drawn size changes; a factor of 0.5 turns a scale of 100
        /// into 50.
        /// </summary>
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor == 1) return;
            var dimPoints1 = new List<Vector2>();
            var dimPoints2 = new List<Vector2>();
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                dimPoints1.Add(DimPoints1[i].Clone().ApplyMatrix3(matrix3));
                dimPoints2.Add(DimPoints2[i].Clone().ApplyMatrix3(matrix3));
            }

            DimPoints1 = dimPoints1;
            DimPoints2 = dimPoints2;
            DimLineDirPoint1 = DimLineDirPoint1.Clone().ApplyMatrix3(matrix3);
            DimLineDirPoint2 = DimLineDirPoint2.Clone().ApplyMatrix3(matrix3);

            DimScale *= scaleFactor;

            ResetIndexLocation();
        }

        /// <summary>
        /// A zero angle returns at once. Anchors and direction points are rotated about basePoint
        /// by a matrix built from the angle in radians. Each bubble is rotated by its own Rotate
        /// with the same arguments, and leader lengths, offsets and scale are kept.
        /// </summary>
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            if (rotateAngle == 0) return;
            var matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            var dimPoints1 = new List<Vector2>();
            var dimPoints2 = new List<Vector2>();
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                dimPoints1.Add(DimPoints1[i].Clone().ApplyMatrix3(matrix3));
                dimPoints2.Add(DimPoints2[i].Clone().ApplyMatrix3(matrix3));

                Indexs1[i].Rotate(basePoint, rotateAngle);
                Indexs2[i].Rotate(basePoint, rotateAngle);
            }

            DimPoints1 = dimPoints1;
            DimPoints2 = dimPoints2;

            DimLineDirPoint1 = DimLineDirPoint1.Clone().ApplyMatrix3(matrix3);
            DimLineDirPoint2 = DimLineDirPoint2.Clone().ApplyMatrix3(matrix3);
        }

        /// <summary>
        /// Anchors and direction points are reflected across the line through axisStart and
        /// axisEnd, and each bubble is mirrored by its own Mirror.
        /// </summary>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            var dimPoints1 = new List<Vector2>();
            var dimPoints2 = new List<Vector2>();
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                dimPoints1.Add(DimPoints1[i].Clone().ApplyMatrix3(matrix3));
                dimPoints2.Add(DimPoints2[i].Clone().ApplyMatrix3(matrix3));

                Indexs1[i].Mirror(axisStart, axisEnd);
                Indexs2[i].Mirror(axisStart, axisEnd);
            }

            DimPoints1 = dimPoints1;
            DimPoints2 = dimPoints2;

            DimLineDirPoint1 = DimLineDirPoint1.Clone().ApplyMatrix3(matrix3);
            DimLineDirPoint2 = DimLineDirPoint2.Clone().ApplyMatrix3(matrix3);
        }

        /// <summary>
        /// Handles a window stretch in four cases: anchors of both sides selected, side-1 anchors
        /// only, side-2 anchors only, or a leader end inside the box. Moving anchors keeps the rows
        /// aligned and recomputes the bubbles. A leader end inside the box changes the common
        /// leader length of its side.
        /// </summary>
        public override void Stretch(Vector2 translate, Box2 selectBox)
        {
            #region 先判断是不是全部选中轴
            // With anchors of both sides in the box, the method changes nothing.
            if (DimPoints1.Any(p => selectBox.ContainsPoint(p)) && DimPoints2.Any(p => selectBox.ContainsPoint(p)))
            {
                return;
            }
            #endregion

            // first1 takes precedence; first2 counts only when no side-1 anchor is in the box.
            var first1 = DimPoints1.Any(p => selectBox.ContainsPoint(p));
            var first2 = DimPoints2.Any(p => selectBox.ContainsPoint(p));
            if (first1)
            {
                var dimPoints1 = new List<Vector2>();
                var dimPoints2 = new List<Vector2>();


                var point = DimPoints1[0] + translate;
                // point1 is the part of translate along the row direction, found by projecting the
                // moved first anchor back onto the row through the old first anchor. Example: row
                // direction (1, 0) and translate (30, 50) move side 1 by (30, 50) and side 2 by
                // (30, 0).
                var point1 = Line2d.FindFoot(DimPoints1.First(), DimPoints1.First() + DimPointDir * 10, point) - DimPoints1[0];

                for (var i = 0; i < DimPoints1.Count; i++)
                {
                    dimPoints1.Add(DimPoints1[i] + translate);
                    dimPoints2.Add(DimPoints2[i] + point1);
                }

                DimPoints1 = dimPoints1;
                DimPoints2 = dimPoints2;

                DimLineDirPoint1 += translate;
                DimLineDirPoint2 += point1;

                ResetIndexLocation();
                return;
            }
            else if (first2)
            {
                var dimPoints1 = new List<Vector2>();
                var dimPoints2 = new List<Vector2>();

                var point = DimPoints1[0] + translate;
                // Projects the moved side-1 first anchor onto the side-2 row and measures it from
                // the side-2 first anchor. When the two first anchors lie on a line square to the
                // row, this equals the along-row part of translate, and side 1 follows by that
                // amount.
                var point1 = Line2d.FindFoot(DimPoints2.First(), DimPoints2.First() + DimPointDir * 10, point) - DimPoints2[0];

                for (var i = 0; i < DimPoints1.Count; i++)
                {
                    dimPoints1.Add(DimPoints1[i] + point1);
                    dimPoints2.Add(DimPoints2[i] + translate);
                }

                DimPoints1 = dimPoints1;
                DimPoints2 = dimPoints2;

                DimLineDirPoint2 += translate;
                DimLineDirPoint1 += point1;

                ResetIndexLocation();
                return;
            }

            // With no anchor selected, the loop looks for the first leader end inside the box,
            // checking side 1 before side 2 at each index. The first hit stops the search, so only
            // one side can change.
            var leaderLines1 = false;
            var leaderLines2 = false;
            //再判断引线点位
            for (var i = 0; i < DimPoints1.Count; i++)
            {
                var pt1 = DimPoints1[i] + DimLineDir1 * LeaderLineLengths1[i] * DimScale;

                if (selectBox.ContainsPoint(pt1))
                {
                    leaderLines1 = true;
                    break;
                }

                var pt2 = DimPoints2[i] + DimLineDir2 * LeaderLineLengths2[i] * DimScale;

                if (selectBox.ContainsPoint(pt2))
                {
                    leaderLines2 = true;
                    break;
                }
            }

            if (leaderLines1)
            {
                // Builds a reference point at the first leader end, shifted against the row by one
                // scaled radius, plus translate. UpdateLeaderLineLengthPoint keeps only its
                // component along the leader; when the row is square to the leaders, the radius
                // shift drops out and only the along-leader part of translate changes the length
                // of every axis on that side.
                var point = DimPoints1[0] + DimLineDir1 * LeaderLineLengths1[0] * DimScale - Radius * DimScale * DimPointDir + translate;

                UpdateLeaderLineLengthPoint("LeaderLineLength1", point);

                return;
            }

            if (leaderLines2)
            {
                var point = DimPoints2[0] + DimLineDir2 * LeaderLineLengths2[0] * DimScale - Radius * DimScale * DimPointDir + translate;

                UpdateLeaderLineLengthPoint("LeaderLineLength2", point);
            }
        }

        /// <summary>
        /// The base element's properties come first, and a non-null base result is returned at
        /// once. Otherwise the id is matched here, and unknown ids return the base's null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);

            if (val != null) return val;

            switch (propId)
            {
                case PN_DimScale:
                    return DimScale;
                case PN_DimPoints1:
                    return DimPoints1;
                case PN_DimLineDirPoint1:
                    return DimLineDirPoint1;
                case PN_LeaderLineLength1:
                    return LeaderLineLength1;
                case PN_LeaderLineLengths1:
                    return LeaderLineLengths1;
                case PN_Indexs1:
                    return Indexs1;
                case PN_IsShowAxis1:
                    return IsShowAxis1;
                case PN_AxisNumOffset1:
                    return AxisNumOffset1;
                case PN_DimPoints2:
                    return DimPoints2;
                case PN_DimLineDirPoint2:
                    return DimLineDirPoint2;
                case PN_LeaderLineLength2:
                    return LeaderLineLength2;
                case PN_LeaderLineLengths2:
                    return LeaderLineLengths2;
                case PN_Indexs2:
                    return Indexs2;
                case PN_IsShowAxis2:
                    return IsShowAxis2;
                case PN_AxisNumOffset2:
                    return AxisNumOffset2;

                default:
                    return val;

            }
        }

        /// <summary>
        /// The base element handles its own ids first. Each case here raises the before event with
        /// the current and new value, stores the field, raises the after event with the old and
        /// stored value, and clears the curve cache. Every case except the two visibility lists
        /// also resets the bounding box; visibility does not enter GetBoundingBox.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal)) return true;

            switch (propId)
            {
                case PN_DimScale:
                    OnPropertyChangedBefore(nameof(DimScale), DimScale, propVal);
                    var _0 = DimScale;
                    // The unboxing cast throws if propVal is not a boxed double, for example a
                    // boxed int.
                    dimScale = (double)propVal;
                    OnPropertyChangedAfter(nameof(DimScale), _0, DimScale);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_DimPoints1:
                    OnPropertyChangedBefore(nameof(DimPoints1), DimPoints1, propVal);
                    var _1 = DimPoints1;
                    dimPoints1 = (List<Vector2>)propVal;
                    OnPropertyChangedAfter(nameof(DimPoints1), _1, DimPoints1);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_DimLineDirPoint1:
                    OnPropertyChangedBefore(nameof(DimLineDirPoint1), DimLineDirPoint1, propVal);
                    var _2 = DimLineDirPoint1;
                    dimLineDirPoint1 = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(DimLineDirPoint1), _2, DimLineDirPoint1);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_LeaderLineLength1:
                    OnPropertyChangedBefore(nameof(LeaderLineLength1), LeaderLineLength1, propVal);
                    var _3 = LeaderLineLength1;
                    leaderLineLength1 = (double)propVal;
                    OnPropertyChangedAfter(nameof(LeaderLineLength1), _3, LeaderLineLength1);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_LeaderLineLengths1:
                    OnPropertyChangedBefore(nameof(LeaderLineLengths1), LeaderLineLengths1, propVal);
                    var _4 = LeaderLineLengths1;
                    leaderLineLengths1 = (List<double>)propVal;
                    OnPropertyChangedAfter(nameof(LeaderLineLengths1), _4, LeaderLineLengths1);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_Indexs1:
                    OnPropertyChangedBefore(nameof(Indexs1), Indexs1, propVal);
                    var _5 = Indexs1;
                    indexs1 = (List<DimTextIndex>)propVal;
                    OnPropertyChangedAfter(nameof(Indexs1), _5, Indexs1);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_IsShowAxis1:
                    OnPropertyChangedBefore(nameof(IsShowAxis1), IsShowAxis1, propVal);
                    var _6 = IsShowAxis1;
                    isShowAxis1 = (List<bool>)propVal;
                    OnPropertyChangedAfter(nameof(IsShowAxis1), _6, IsShowAxis1);
                    curves = null;
                    return true;
                case PN_AxisNumOffset1:
                    OnPropertyChangedBefore(nameof(AxisNumOffset1), AxisNumOffset1, propVal);
                    var _7 = AxisNumOffset1;
                    axisNumOffset1 = (List<string>)propVal;
                    OnPropertyChangedAfter(nameof(AxisNumOffset1), _7, AxisNumOffset1);
                    curves = null;
                    ResetBoundingBox();
                    return true;
                case PN_DimPoints2:
                    OnPropertyChangedBefore(nameof(DimPoints2), DimPoints2, propVal);
                    var _8 = DimPoints2;
                    dimPoints2 = (List<Vector2>)propVal;
                    OnPropertyChangedAfter(nameof(DimPoints2), _8, DimPoints2);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_DimLineDirPoint2:
                    OnPropertyChangedBefore(nameof(DimLineDirPoint2), DimLineDirPoint2, propVal);
                    var _9 = DimLineDirPoint2;
                    dimLineDirPoint2 = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(DimLineDirPoint2), _9, DimLineDirPoint2);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_LeaderLineLength2:
                    OnPropertyChangedBefore(nameof(LeaderLineLength2), LeaderLineLength2, propVal);
                    var _10 = LeaderLineLength2;
                    leaderLineLength2 = (double)propVal;
                    OnPropertyChangedAfter(nameof(LeaderLineLength2), _10, LeaderLineLength2);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_LeaderLineLengths2:
                    OnPropertyChangedBefore(nameof(LeaderLineLengths2), LeaderLineLengths2, propVal);
                    var _11 = LeaderLineLengths2;
                    leaderLineLengths2 = (List<double>)propVal;
                    OnPropertyChangedAfter(nameof(LeaderLineLengths2), _11, LeaderLineLengths2);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_Indexs2:
                    OnPropertyChangedBefore(nameof(Indexs2), Indexs2, propVal);
                    var _12 = Indexs2;
                    indexs2 = (List<DimTextIndex>)propVal;
                    OnPropertyChangedAfter(nameof(Indexs2), _12, Indexs2);
                    ResetBoundingBox();
                    curves = null;
                    return true;
                case PN_IsShowAxis2:
                    OnPropertyChangedBefore(nameof(IsShowAxis2), IsShowAxis2, propVal);
                    var _13 = IsShowAxis2;
                    isShowAxis2 = (List<bool>)propVal;
                    OnPropertyChangedAfter(nameof(IsShowAxis2), _13, IsShowAxis2);
                    curves = null;
                    return true;
                case PN_AxisNumOffset2:
                    OnPropertyChangedBefore(nameof(AxisNumOffset2), AxisNumOffset2, propVal);
                    var _14 = AxisNumOffset2;
                    axisNumOffset2 = (List<string>)propVal;
                    OnPropertyChangedAfter(nameof(AxisNumOffset2), _14, AxisNumOffset2);
                    curves = null;
                    ResetBoundingBox();
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds every side-1 and side-2 property under its nameof key after the base entries.
        /// Dictionary.Add throws if the base has already used one of these keys.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add(nameof(DimScale), DimScale);
            dict.Add(nameof(DimPoints1), DimPoints1);
            dict.Add(nameof(DimLineDirPoint1), DimLineDirPoint1);
            dict.Add(nameof(LeaderLineLength1), LeaderLineLength1);
            dict.Add(nameof(LeaderLineLengths1), LeaderLineLengths1);
            dict.Add(nameof(Indexs1), Indexs1);
            dict.Add(nameof(IsShowAxis1), IsShowAxis1);
            dict.Add(nameof(AxisNumOffset1), AxisNumOffset1);

            dict.Add(nameof(DimPoints2), DimPoints2);
            dict.Add(nameof(DimLineDirPoint2), DimLineDirPoint2);
            dict.Add(nameof(LeaderLineLength2), LeaderLineLength2);
            dict.Add(nameof(LeaderLineLengths2), LeaderLineLengths2);
            dict.Add(nameof(Indexs2), Indexs2);
            dict.Add(nameof(IsShowAxis2), IsShowAxis2);
            dict.Add(nameof(AxisNumOffset2), AxisNumOffset2);
            return dict;
        }

        /// <summary>
        /// Writes the fields directly, reading them under the same nameof keys ToDictionary writes.
        /// No change events fire, the scale is not pushed to the bubbles, and the bubbles are not
        /// repositioned.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            dimScale = props.GetDouble(nameof(DimScale));
            dimPoints1 = props.GetVector2Array<List<Vector2>>(nameof(DimPoints1));
            dimLineDirPoint1 = props.GetVector2(nameof(DimLineDirPoint1));
            leaderLineLength1 = props.GetDouble(nameof(LeaderLineLength1));
            leaderLineLengths1 = props.GetList<double>(nameof(LeaderLineLengths1));
            // Bubbles are rebuilt as elements, with this element's Document and this element
            // passed in.
            indexs1 = props.GetElements<List<DimTextIndex>, DimTextIndex>(nameof(Indexs1), Document, this);
            isShowAxis1 = props.GetList<bool>(nameof(IsShowAxis1));
            axisNumOffset1 = props.GetList<string>(nameof(AxisNumOffset1));

            dimPoints2 = props.GetVector2Array<List<Vector2>>(nameof(DimPoints2));
            dimLineDirPoint2 = props.GetVector2(nameof(DimLineDirPoint2));
            leaderLineLength2 = props.GetDouble(nameof(LeaderLineLength2));
            leaderLineLengths2 = props.GetList<double>(nameof(LeaderLineLengths2));
            indexs2 = props.GetElements<List<DimTextIndex>, DimTextIndex>(nameof(Indexs2), Document, this);
            isShowAxis2 = props.GetList<bool>(nameof(IsShowAxis2));
            axisNumOffset2 = props.GetList<string>(nameof(AxisNumOffset2));
        }

        /// <summary>
        /// 获取指定位置的轴线Index
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public int GetIndex(Vector2 point)
        {
            // Projects the query point onto the row line through the first side-1 bubble. It
            // returns the first shown axis whose side-1 bubble box contains that foot point, or
            // -1. Only side 1 is searched, and the point's distance from the row does not matter.
            var index1 = Indexs1[0].Location;

            var footPoint1 = Line2d.FindFoot(index1, index1 + DimPointDir * 10, point);

            for(var i = 0; i < Indexs1.Count; i++)
            {
                if (IsShowAxis1[i] && Indexs1[i].BoundingBox.ContainsPoint(footPoint1))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 在指定位置添加轴线标注
        /// </summary>
        /// <param name="point"></param>
        public int AddDimPoint(Vector2 point, string dimStyle = "双侧显示", bool isReAxisNo = true, bool isAppendAxisNo = false)
        {
            // Projects the picked point onto each side's row line. The nearer row sets the
            // orientation, which only the one-sided styles use.
            var point1 = DimPoints1[0];
            var footPoint1 = Line2d.FindFoot(point1, point1 + DimPointDir * 10, point);
            var dot1 = point.DistanceTo(footPoint1);

            var point2 = DimPoints2[0];
            var footPoint2 = Line2d.FindFoot(point2, point2 + DimPointDir * 10, point);
            var dot2 = point.DistanceTo(footPoint2);

            // A tie goes to side 1.
            var orientation = dot1 <= dot2 ? 1 : 2;

            // If the side-1 foot point matches an existing anchor under Similarity with tolerance
            // 1, nothing is added and the method returns -1.
            foreach (var p in DimPoints1)
            {
                if (footPoint1.Similarity(p, 1)) return -1;
            }

            var insertIndex = -1;

            // If the foot point does not lie in DimPointDir's direction from the first anchor, the
            // new axis goes to index 0. Otherwise it goes before the first anchor farther from
            // DimPoints1[0] than the foot point. Example: anchors at distances 0, 3000 and 6000
            // with a foot at 4000 give index 2. A foot beyond 6000 gives 3, which appends the
            // axis.
            if (!((footPoint1 - point1).Normalize().Similarity(DimPointDir, 1e-5)))
            {
                insertIndex = 0;
            }
            else
            {
                var dot = point1.DistanceTo(footPoint1);

                var i = 1;

                for (; i < DimPoints1.Count; i++)
                {
                    var dimPoint = DimPoints1[i];

                    var dimDot = DimPoints1[0].DistanceTo(dimPoint);

                    if (dimDot > dot)
                    {
                        break;
                    }
                }

                insertIndex = i;
            }

            // New bubbles start at a provisional position with an empty label. ResetIndexLocation
            // sets their final position, and the label is filled in below.
            var LocationIndex1 = new DimTextIndex(footPoint1 + DimLineDir1 * (LeaderLineLength1 + Radius) * DimScale, "", "")
            {
                TextColor = "ByLayer",
                Radius = Radius,
                Layer = "AD-AXIS-CRCL",
                DimScale = DimScale,
                IndexTextStyle = "_FY_AXIS",
            };

            var LocationIndex2 = new DimTextIndex(footPoint2 + DimLineDir2 * (LeaderLineLength1 + Radius) * DimScale, "", "")
            {
                TextColor = "ByLayer",
                Radius = Radius,
                Layer = "AD-AXIS-CRCL",
                DimScale = DimScale,
                IndexTextStyle = "_FY_AXIS",
            };


            // Edits the lists returned by Clone and assigns them back through the properties at
            // the end, which raises the change events.
            var dimPoints1 = DimPoints1.Clone();
            var dimPoints2 = DimPoints2.Clone();

            var indexs1 = Indexs1.Clone();
            var indexs2 = Indexs2.Clone();

            var isShowAxis1 = IsShowAxis1.Clone();
            var isShowAxis2 = IsShowAxis2.Clone();

            var leaderLineLengths1 = LeaderLineLengths1.Clone();
            var leaderLineLengths2 = LeaderLineLengths2.Clone();

            var axisNumOffset1 = AxisNumOffset1.Clone();
            var axisNumOffset2 = AxisNumOffset2.Clone();

            dimPoints1.Insert(insertIndex, footPoint1);
            dimPoints2.Insert(insertIndex, footPoint2);

            indexs1.Insert(insertIndex, LocationIndex1);
            indexs2.Insert(insertIndex, LocationIndex2);

            leaderLineLengths1.Insert(insertIndex, LeaderLineLength1);
            leaderLineLengths2.Insert(insertIndex, LeaderLineLength2);

            axisNumOffset1.Insert(insertIndex, "无");
            axisNumOffset2.Insert(insertIndex, "无");

            // "双侧显示" shows the new axis on both sides. "单侧显示" shows it only on the side nearer the
            // picked point. Any other style shows it only on the farther side.
            if (dimStyle == "双侧显示")
            {
                isShowAxis1.Insert(insertIndex, true);
                isShowAxis2.Insert(insertIndex, true);
            }
            else if (dimStyle == "单侧显示")
            {
                if (orientation == 1)
                {
                    isShowAxis1.Insert(insertIndex, true);
                    isShowAxis2.Insert(insertIndex, false);
                }
                else
                {
                    isShowAxis1.Insert(insertIndex, false);
                    isShowAxis2.Insert(insertIndex, true);
                }
            }
            else
            {
                if (orientation == 1)
                {
                    isShowAxis1.Insert(insertIndex, false);
                    isShowAxis2.Insert(insertIndex, true);
                }
                else
                {
                    isShowAxis1.Insert(insertIndex, true);
                    isShowAxis2.Insert(insertIndex, false);
                }
            }

            var axisNum = "";

            // Indexs1 still holds the old list at this point. Appending takes the label after the
            // last one from CreateAxisNums, and inserting takes the label currently at
            // insertIndex. Example: appending to labels 1, 2, 3 gives 4, and inserting at index 1
            // gives the new axis 2.
            if (insertIndex == Indexs1.Count)
            {
                axisNum = CreateAxisNums(Indexs1.Last().IndexTextString, 2).LastOrDefault();
            }
            else
            {
                axisNum = Indexs1[insertIndex].IndexTextString;
            }

            LocationIndex1.IndexTextString = axisNum;
            LocationIndex2.IndexTextString = axisNum;

            // Renumbers the new axis and every later axis from its label, on both sides.
            // Continuing the example, indexes 1 to 3 of the new list get 2, 3 and 4, so the labels
            // read 1, 2, 3, 4. With isReAxisNo false, later axes keep their labels and two axes
            // share one label.
            if (isReAxisNo && insertIndex != Indexs1.Count)
            {
                var count = indexs1.Count - insertIndex;

                var axisNums = CreateAxisNums(axisNum, count);

                for (var i = insertIndex; i < indexs1.Count; i++)
                {
                    axisNum = axisNums[i - insertIndex];
                    indexs1[i].IndexTextString = axisNum;
                    indexs2[i].IndexTextString = axisNum;
                }
            }

            // Inserting at the front changes the first anchor that the leader directions are
            // measured from. Both direction points are therefore placed 10 units along the current
            // directions from the new first anchors, and those directions are read before the
            // anchor lists are replaced.
            if (insertIndex == 0)
            {
                DimLineDirPoint1 = dimPoints1[0] + DimLineDir1 * 10;
                DimLineDirPoint2 = dimPoints2[0] + DimLineDir2 * 10;
            }

            // The new bubbles are initialized and registered as children before the lists that
            // hold them are assigned.
            LocationIndex1.Initilize(Document);
            LocationIndex2.Initilize(Document);

            SetSonElement(LocationIndex1);
            SetSonElement(LocationIndex2);

            DimPoints1 = dimPoints1;
            DimPoints2 = dimPoints2;

            Indexs1 = indexs1;
            Indexs2 = indexs2;

            IsShowAxis1 = isShowAxis1;
            IsShowAxis2 = isShowAxis2;

            LeaderLineLengths1 = leaderLineLengths1;
            LeaderLineLengths2 = leaderLineLengths2;

            AxisNumOffset1 = axisNumOffset1;
            AxisNumOffset2 = axisNumOffset2;

            // Places every bubble, including the two new ones, and clears the curve cache.
            ResetIndexLocation();

            return insertIndex;
        }

        /// <summary>
        /// Moves one anchor to point while keeping the rows aligned. The dragged anchor goes
        /// exactly to point, and its partner on the other side follows only along the row. All
        /// other anchors on the dragged side follow only along the leader direction. Unknown point
        /// names only trigger a reposition.
        /// </summary>
        public void UpdateDimPoint(string pointName, int index, Vector2 point)
        {
            if (pointName == "DimPoints1")
            {
                var point1 = this.dimPoints1[index];

                // With the anchors on one row, footPoint1 is the along-row part of the drag and
                // footPoint2 its along-leader part, both as offsets from the old anchor. Example:
                // row (1, 0), leader (0, 1) and an anchor at (6000, 0) dragged to (6500, 200) give
                // (500, 0) and (0, 200).
                var footPoint1 = Line2d.FindFoot(DimPoints1.First(), DimPoints1.First() + DimPointDir * 10, point) - point1;
                var footPoint2 = Line2d.FindFoot(point1, point1 + DimLineDir1 * 10, point) - point1;

                var dimPoints1 = new List<Vector2>();
                var dimPoints2 = new List<Vector2>();
                for (var i = 0; i < DimPoints1.Count; i++)
                {
                    if (i == index)
                    {
                        dimPoints1.Add(point);
                        dimPoints2.Add(DimPoints2[i] + footPoint1);
                    }
                    else
                    {
                        dimPoints1.Add(DimPoints1[i] + footPoint2);
                        dimPoints2.Add(DimPoints2[i]);
                    }
                }
                DimPoints1 = dimPoints1;
                DimPoints2 = dimPoints2;

                // Direction points move with each side's first anchor, so both leader directions
                // are kept. If the first anchor was dragged, its direction point moves by the full
                // drag; otherwise it moves by the along-leader part. The other side's direction
                // point moves only when its first anchor followed along the row.
                if (index == 0)
                {
                    DimLineDirPoint1 += point - point1;
                    DimLineDirPoint2 += footPoint1;
                }
                else
                {
                    DimLineDirPoint1 += footPoint2;
                }
            }

            if (pointName == "DimPoints2")
            {
                var point1 = this.dimPoints2[index];

                var footPoint1 = Line2d.FindFoot(DimPoints2.First(), DimPoints2.First() + DimPointDir * 10, point) - point1;
                var footPoint2 = Line2d.FindFoot(point1, point1 + DimLineDir2 * 10, point) - point1;

                var dimPoints1 = new List<Vector2>();
                var dimPoints2 = new List<Vector2>();
                for (var i = 0; i < DimPoints2.Count; i++)
                {
                    if (i == index)
                    {
                        dimPoints2.Add(point);
                        dimPoints1.Add(DimPoints1[i] + footPoint1);
                    }
                    else
                    {
                        dimPoints2.Add(DimPoints2[i] + footPoint2);
                        dimPoints1.Add(DimPoints1[i]);
                    }
                }
                DimPoints1 = dimPoints1;
                DimPoints2 = dimPoints2;

                if (index == 0)
                {
                    DimLineDirPoint1 += footPoint1;
                    DimLineDirPoint2 += point - point1;
                }
                else
                {
                    DimLineDirPoint2 += footPoint2;
                }
            }

            ResetIndexLocation();
        }

        /// <summary>
        /// Sets one axis's leader length from a dragged point. The point is projected onto that
        /// axis's leader line, and the distance is divided by DimScale and rounded. Only the named
        /// side changes, and the default length is left alone.
        /// </summary>
        public void UpdateLeaderLineLengthPoints(string pointName, int index, Vector2 point)
        {
            if (pointName == "LeaderLineLengths1")
            {
                var point1 = dimPoints1[index];

                var footPoint = Line2d.FindFoot(point1, point1 + DimLineDir1 * 10, point);
                // Math.Round rounds halves to even: with a scale of 100, a foot 3520 units away
                // gives 35 and one 4250 away gives 42.
                var length = Math.Round(footPoint.DistanceTo(point1) / DimScale);

                // The direction test uses != on vectors, so any direction other than the leader
                // direction makes the length negative.
                if ((footPoint - point1).Normalize() != DimLineDir1) length = -length;

                var leaderLinelengths1 = leaderLineLengths1.Clone();
                leaderLinelengths1[index] = length;

                LeaderLineLengths1 = leaderLinelengths1;
            }

            if (pointName == "LeaderLineLengths2")
            {
                var point1 = dimPoints2[index];

                var footPoint = Line2d.FindFoot(point1, point1 + DimLineDir2 * 10, point);
                var length = Math.Round(footPoint.DistanceTo(point1) / DimScale);

                if ((footPoint - point1).Normalize() != DimLineDir2) length = -length;

                var leaderLinelengths2 = leaderLineLengths2.Clone();
                leaderLinelengths2[index] = length;

                LeaderLineLengths2 = leaderLinelengths2;
            }
            ResetIndexLocation();
        }

        /// <summary>
        /// Turns a dragged bubble position into an offset setting for one axis. The point is
        /// projected onto the row line through that axis's anchor, and the distance from the anchor
        /// decides the offset.
        /// </summary>
        public void UpdateIndexLocation(string pointName, int index, Vector2 point)
        {
            if (pointName == "IndexLocations1")
            {
                var point1 = DimPoints1[index];

                var footPoint1 = Line2d.FindFoot(point1, point1 + DimPointDir * 10, point);

                // Below one scaled radius the offset is cleared. Otherwise it is "右" if the foot
                // lies along DimPointDir and "左" if it does not. Example: Radius 4 and scale 100
                // give a threshold of 400, so 300 along the row clears the offset and 500 along it
                // sets "右".
                var dot = footPoint1.DistanceTo(point1);

                var axisNumOffset1 = new List<string>();
                axisNumOffset1.AddRange(AxisNumOffset1.Select(p => p));

                //判断是否达到轴尾偏移所需最小长度
                if (dot < Radius * DimScale)
                {
                    //未达到 则清空
                    axisNumOffset1[index] = "无";
                }
                else if ((footPoint1 - point1).Normalize() == DimPointDir)
                {
                    //已达到最小长度，判断是向左还是向右
                    axisNumOffset1[index] = "右";
                }
                else
                {
                    axisNumOffset1[index] = "左";
                }

                // The new list is assigned and the bubbles repositioned only when some entry
                // differs, so a drag that leaves the offset unchanged raises no events.
                var unchanged = true;

                for (var i = 0; i < axisNumOffset1.Count; i++)
                {
                    if (!axisNumOffset1[i].Equals(AxisNumOffset1[i]))
                    {
                        unchanged = false;
                        break;
                    }
                }

                if (!unchanged)
                {
                    AxisNumOffset1 = axisNumOffset1;
                    ResetIndexLocation();
                }
            }

            // Side 2 uses the same rule against its own anchor and the shared DimPointDir.
            if (pointName == "IndexLocations2")
            {
                var point1 = DimPoints2[index];

                var footPoint1 = Line2d.FindFoot(point1, point1 + DimPointDir * 10, point);

                //计算落脚点和轴线底部的距离
                var dot = footPoint1.DistanceTo(point1);

                var axisNumOffset2 = new List<string>();
                axisNumOffset2.AddRange(AxisNumOffset2.Select(p => p));

                //判断是否达到轴尾偏移所需最小长度
                if (dot < Radius * DimScale)
                {
                    //未达到 则清空
                    axisNumOffset2[index] = "无";
                }
                else if ((footPoint1 - point1).Normalize() == DimPointDir)
                {
                    //已达到最小长度，判断是向左还是向右
                    axisNumOffset2[index] = "右";
                }
                else
                {
                    axisNumOffset2[index] = "左";
                }

                var unchanged = true;

                for (var i = 0; i < axisNumOffset2.Count; i++)
                {
                    if (!axisNumOffset2[i].Equals(AxisNumOffset2[i]))
                    {
                        unchanged = false;
                        break;
                    }
                }

                if (!unchanged)
                {
                    AxisNumOffset2 = axisNumOffset2;
                    ResetIndexLocation();
                }
            }
        }

        /// <summary>
        /// Turns a point from a whole-row drag into a new common leader length. The point's
        /// along-leader distance from the first axis's leader end is divided by DimScale and
        /// rounded. That value is added to the default length and written to every axis of the
        /// side.
        /// </summary>
        public void UpdateLeaderLineLengthPoint(string pointName, Vector2 point)
        {
            if (pointName == "LeaderLineLength1")
            {
                //第一个引线结束位置
                var leaderLineEndPoint1 = DimPoints1[0] + DimLineDir1 * LeaderLineLengths1[0] * DimScale;

                //第一个引线结束位置到平移以后点位的距离
                var footPoint = Line2d.FindFoot(leaderLineEndPoint1, leaderLineEndPoint1 + DimLineDir1 * 10, point);
                var length = Math.Round(footPoint.DistanceTo(leaderLineEndPoint1) / DimScale);

                // Rounding and sign follow UpdateLeaderLineLengthPoints. Example: with every
                // leader at the default 40 and scale 100, a point 1500 units further along the
                // leader gives 15, so every leader becomes 55.
                if ((footPoint - leaderLineEndPoint1).Normalize() != DimLineDir1) length = -length;

                //平移操作未生效，需要加上初始长度
                length += LeaderLineLength1;

                UpdateLeaderLineLength(pointName, length);
            }

            if (pointName == "LeaderLineLength2")
            {
                //第一个引线结束位置
                var leaderLineEndPoint1 = DimPoints2[0] + DimLineDir2 * LeaderLineLengths2[0] * DimScale;

                //第一个引线结束位置到平移以后点位的距离
                var footPoint = Line2d.FindFoot(leaderLineEndPoint1, leaderLineEndPoint1 + DimLineDir2 * 10, point);
                var length = Math.Round(footPoint.DistanceTo(leaderLineEndPoint1) / DimScale);

                if ((footPoint - leaderLineEndPoint1).Normalize() != DimLineDir2) length = -length;

                //平移操作未生效，需要加上初始长度
                length += LeaderLineLength2;

                UpdateLeaderLineLength(pointName, length);
            }
        }

        /// <summary>
        /// Sets the default and every per-axis length of the named side to the same value, then
        /// repositions the bubbles. Other names only reposition.
        /// </summary>
        public void UpdateLeaderLineLength(string lengthName, double length)
        {
            var leaderLineLengths = new List<double>();

            if (lengthName == "LeaderLineLength1")
            {
                for (var i = 0; i < LeaderLineLengths1.Count; i++)
                {
                    leaderLineLengths.Add(length);
                }

                LeaderLineLength1 = length;
                LeaderLineLengths1 = leaderLineLengths;
            }

            if (lengthName == "LeaderLineLength2")
            {
                for (var i = 0; i < LeaderLineLengths2.Count; i++)
                {
                    leaderLineLengths.Add(length);
                }

                LeaderLineLength2 = length;
                LeaderLineLengths2 = leaderLineLengths;
            }
            ResetIndexLocation();
        }
        #endregion

        #region 静态方法

        /// <summary>
        /// 创建轴号文字样式
        /// </summary>
        /// <param name="document"></param>
        public static void Create_FY_AXIS(LcDocument document)
        {
            // Registers the "_FY_AXIS" text style that the constructors and AddDimPoint assign to
            // bubbles. The style is initialized before it is added to the document's styles.
            LcTextStyle lcTextStyle = new LcTextStyle();

            lcTextStyle.StyleName = "_FY_AXIS";
            lcTextStyle.FontFileName = "complex.shx";
            lcTextStyle.BigFontFileName = "gbcbig.shx";
            lcTextStyle.IsUsingBigFont = true;
            lcTextStyle.TextSize = 0.0;
            lcTextStyle.WidthFactor = 1.0;

            lcTextStyle.Initilize(document);

            document.TextStyles.Add(lcTextStyle);
        }

        /// <summary>
        /// Generates count labels that continue from startAxisNum. Integers count up, single
        /// characters step through the letters, and other strings give the start label followed by
        /// blanks. For integers and single characters, a count of zero gives an empty list.
        /// </summary>
        public static List<string> CreateAxisNums(string startAxisNum, int count)
        {
            var axisNums = new List<string>();

            // Integer labels count up by one: "7" with count 3 gives 7, 8, 9.
            if (int.TryParse(startAxisNum, out var a))
            {
                for (var i = 0; i < count; i++)
                {
                    axisNums.Add(a.ToString());
                    a++;
                }
            }
            else if (char.TryParse(startAxisNum, out var b))
            {
                // baseChar stays '\0' until the letters run past Z or z. From then on, labels get
                // a prefix: first the start character itself, then the next character each time
                // the letters wrap again.
                char? baseChar = '\0';
                char lastChar = b;

                for (var i = 0; i < count; i++)
                {
                    // I, O and Z and their lowercase forms are skipped by stepping one past them.
                    // Example: "H" with count 3 gives H, J, K.
                    switch (lastChar)
                    {
                        case 'I':
                        case 'O':
                        case 'Z':
                        case 'i':
                        case 'o':
                        case 'z':
                            lastChar++;
                            break;
                    }

                    // Past Z or z the letters restart at uppercase A with a prefix. Example: "X"
                    // with count 4 gives X and Y; Z is skipped, and the wrap then gives XA and XB.
                    if ((lastChar > 'Z' && lastChar < 'a') || lastChar > 'z')
                    {
                        lastChar = 'A';
                        if (baseChar == '\0')
                        {
                            baseChar = b;
                        }
                        else
                        {
                            baseChar++;
                        }
                    }

                    axisNums.Add(baseChar == '\0' ? string.Format("{0}", lastChar) : string.Format("{0}{1}", baseChar, lastChar));

                    lastChar++;
                }
            }
            else
            {
                // A two-character start label that is not an integer gives an empty list. Any
                // other length gives the label itself followed by count - 1 empty strings.
                if (startAxisNum.Length != 2)
                {
                    axisNums.Add(startAxisNum);
                    for (var i = 1; i < count; i++)
                    {
                        axisNums.Add("");
                    }
                }
            }

            return axisNums;
        }
        #endregion
    }
}
