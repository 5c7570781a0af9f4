/*
 * Holds a jogged radial dimension as public point fields and keeps only a plain DimData, with no
 * typed data object behind the points. Bounds and hit tests treat CenterPosition, BendingPoint1,
 * BendingPoint2 and FarChordPoint as a three-segment path. When ArcPoints is filled, they also
 * test an arc through ChordPoint. Set assigns Start, Second, End and Three, optionally raising
 * before/after change notifications. FromDictionary and ToDictionary carry the geometry points and
 * ArcPoints under matching keys.
 */
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 曲折线性标注
    /// </summary>
    public class DimRadialLarge : LcDim
    {
        /// <summary>
        /// 角度
        /// </summary>
        public Vector2 P;
        /// <summary>
        /// 单独的位置，整个构件的起点
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("S")]
        [JsonConverter(typeof(Vector2dConverter))]
        public Vector2 Start;
        /// <summary>
        /// 单独的位置，整个构件的终点
        /// </summary>
        [JsonInclude]
        [JsonPropertyName("E")]
        [JsonConverter(typeof(Vector2dConverter))]
        public Vector2 End;
        /// <summary>
        /// 传入
        /// </summary>
        public Vector2 Second;
        /// <summary>
        /// 弯折点
        /// </summary>
        public Vector2 Three;
        /// <summary>
        /// 弦点
        /// </summary>
        public Vector2 ChordPoint;
        /// <summary>
        /// 远段弦点
        /// </summary>
        public Vector2 FarChordPoint;
        /// <summary>
        /// 中心点
        /// </summary>
        public Vector2 CenterPosition;
        /// <summary>
        /// 指定弯折点
        /// </summary>
        public Vector2 BendingPosition;
        /// <summary>
        /// 弯折点1
        /// </summary>
        public Vector2 BendingPoint1;
        /// <summary>
        /// 弯折点2
        /// </summary>
        public Vector2 BendingPoint2;
        /// <summary>
        /// 孤线2个转折点
        /// </summary>
        public List<Vector2> ArcPoints = new List<Vector2>();

        public DimRadialLarge()
        {
            // The type is DimJogged and the data is a plain DimData, so none of the geometry
            // points live inside DimData.
            Type = BuiltinElementType.DimJogged;
            DimData = new DimData();
        }
        public override LcElement Clone()
        {
            // Only Copy is applied to the new instance; no Initilize call follows.
            var instance = new DimRadialLarge();
            instance.Copy(this);
            return instance;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // The direct cast throws InvalidCastException when src is not a DimRadialLarge.
            var source = (DimRadialLarge)src;
            // The points are cloned so the copy does not share point objects with the source.
            P = source.P?.Clone(); Start = source.Start?.Clone(); End = source.End?.Clone();
            Second = source.Second?.Clone(); Three = source.Three?.Clone();
            ChordPoint = source.ChordPoint?.Clone(); FarChordPoint = source.FarChordPoint?.Clone();
            CenterPosition = source.CenterPosition?.Clone(); BendingPosition = source.BendingPosition?.Clone();
            BendingPoint1 = source.BendingPoint1?.Clone(); BendingPoint2 = source.BendingPoint2?.Clone();
            // Every element is cloned, so ArcPoints must not contain null entries.
            ArcPoints = source.ArcPoints.Select(point => point.Clone()).ToList();
        }

        public override Box2 GetBoundingBox()
        {
            // The box spans the four path points; ChordPoint and ArcPoints are not included.
            return new Box2().SetFromPoints(CenterPosition, FarChordPoint, BendingPoint1, BendingPoint2);
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            //上下标识线
            if (ArcPoints.Count > 0 && !Intersect2d.IsPolygonWithArc(new Vector2[] { FarChordPoint }, Arc2d.CreatePCE(ArcPoints[0], ChordPoint, ArcPoints[1], false)))
            {
                // This runs only when ArcPoints is non-empty and the one-point test of
                // FarChordPoint against the arc through ArcPoints[0], ChordPoint and ArcPoints[1]
                // fails, so ArcPoints needs two entries. It then picks the arc point nearer
                // FarChordPoint; for example, distances 3 and 5 pick ArcPoints[0], and a tie also
                // picks ArcPoints[0].
                if (FarChordPoint.DistanceTo(ArcPoints[0]) <= FarChordPoint.DistanceTo(ArcPoints[1]))
                {
                    // A hit on the arc from FarChordPoint through ChordPoint to the nearer arc
                    // point returns true at once; otherwise the segment tests below still run.
                    var arc = Arc2d.CreatePCE(FarChordPoint, ChordPoint, ArcPoints[0], false);
                    if (Intersect2d.IsPolygonWithArc(testPoly.Points, arc))
                    {
                        return true;
                    }
                }
                else
                {
                    var arc = Arc2d.CreatePCE(FarChordPoint, ChordPoint, ArcPoints[1], false);
                    if (Intersect2d.IsPolygonWithArc(testPoly.Points, arc))
                    {
                        return true;
                    }
                }
            }

            // Tests the leader path CenterPosition → BendingPoint1 → BendingPoint2 →
            // FarChordPoint; any segment counts if it crosses the polygon or lies inside it.
            return Intersect2d.IsPolygonWithLine(testPoly.Points, CenterPosition, BendingPoint1) ||
                Polygon2d.ContainLine(testPoly.Points, CenterPosition, BendingPoint1) ||
                Intersect2d.IsPolygonWithLine(testPoly.Points, BendingPoint1, BendingPoint2) ||
                Polygon2d.ContainLine(testPoly.Points, BendingPoint1, BendingPoint2) ||
                Intersect2d.IsPolygonWithLine(testPoly.Points, BendingPoint2, FarChordPoint) ||
                Polygon2d.ContainLine(testPoly.Points, BendingPoint2, FarChordPoint);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // BoundingBox is read once and used for both the rejection test and the corner points.
            var bbox = BoundingBox;
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            var points = new Vector2[] { bbox.LeftTop, bbox.LeftBottom, bbox.RightBottom, bbox.RightTop };
            // Counts as included only when all four corners of the bounding box lie inside the
            // polygon, so the test is made on the box rather than on the segments.
            return Polygon2d.ContainPolygon(testPoly.Points, points);
        }

        public void Set(Vector2 start = default, Vector2 second = default, Vector2 end = default, Vector2 three = default, bool fireChangedEvent = true)
        {
            // Silent mode: every non-null argument is assigned without comparison and without
            // notifications.
            if (!fireChangedEvent)
            {
                if (start != null)
                {
                    Start = start;
                }
                if (second != null)
                {
                    Second = second;
                }
                if (end != null)
                {
                    End = end;
                }
                if (three != null)
                {
                    Three = three;
                }
            }
            else
            {
                // Each point is handled on its own. A null argument (the default) is skipped, and
                // so is one that equals the current value under !=, so only actual changes raise
                // notifications.
                if (start != null && start != Start)
                {
                    OnPropertyChangedBefore(nameof(start),
                        Start, start);
                    // The old value is held before the assignment so that the after-notification
                    // can report both the old and the new value.
                    var oldStart = Start;
                    Start = start;
                    OnPropertyChangedAfter(nameof(start),
                        oldStart, Start);
                }
                if (second != null && second != Second)
                {
                    OnPropertyChangedBefore(nameof(second),
                        Second, second);
                    var oldSecond = Second;
                    Second = second;
                    OnPropertyChangedAfter(nameof(second),
                        oldSecond, Second);
                }
                if (end != null && end != End)
                {
                    OnPropertyChangedBefore(nameof(end),
                        End, end);
                    var oldEnd = End;
                    End = end;
                    OnPropertyChangedAfter(nameof(end),
                        oldEnd, End);
                }
                if (three != null && three != Three)
                {
                    OnPropertyChangedBefore(nameof(three),
                        Three, three);
                    var oldEnd = Three;
                    Three = three;
                    OnPropertyChangedAfter(nameof(three),
                        oldEnd, Three);
                }
            }
        }

        public override void Translate(double dx, double dy)
        {

        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            CenterPosition = props.GetVector2("CenterPosition");
            FarChordPoint = props.GetVector2("FarChordPoint");
            ChordPoint = props.GetVector2("ChordPoint");
            BendingPosition = props.GetVector2("BendingPosition");
            BendingPoint1 = props.GetVector2("BendingPoint1");
            BendingPoint2 = props.GetVector2("BendingPoint2");
            // Falls back to an empty list, so the ArcPoints.Count check in IntersectWithBox never
            // meets null.
            ArcPoints = props.GetVector2Array<List<Vector2>>("ArcPoints") ?? new List<Vector2>();
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // These keys mirror FromDictionary; Add throws if base.ToDictionary already used one
            // of them.
            dict.Add("CenterPosition", CenterPosition);
            dict.Add("FarChordPoint", FarChordPoint);
            dict.Add("ChordPoint", ChordPoint);
            dict.Add("BendingPosition", BendingPosition);
            dict.Add("BendingPoint1", BendingPoint1);
            dict.Add("BendingPoint2", BendingPoint2);
            dict.Add("ArcPoints", ArcPoints);
            return dict;
        }
    }
}
