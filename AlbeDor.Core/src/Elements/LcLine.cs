/*
 * A two-point line element that wraps a Line2d curve and keeps dimension points bound to it in
 * step with its ends. The Start, End and Mid setters pass a property id and value to SetProps, and
 * SetProp here applies the change. It moves the curve's ends, repositions each bound dimension
 * point, marks that dimension changed, calls the before and after change handlers, and then resets
 * the bounding box. Stretch and SetIntEger change the line only through these setters, so they
 * follow the same path. GetProp, the bounding boxes and GetStartPEndP read the ends back from the
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcLine : LcCurve2d
    {
        /// <summary>
        /// Property ids for the three editable points; SetProp and GetProp switch on them, and the
        /// setters below pass them to SetProps.
        /// </summary>
        public const int PN_Start = 10101;
        public const int PN_End = 10102;
        public const int PN_Mid = 10103;

        /// <summary>
        /// Typed view of Curve; the as-cast yields null when Curve is not a Line2d.
        /// </summary>
        public Line2d Line { get { return Curve as Line2d; } }

        public Vector2 Start
        {
            get { return Line.Start; }
            set
            {
                SetProps((PN_Start, value));
            }
        }

        public Vector2 End
        {
            get { return Line.End; }
            set
            {
                SetProps((PN_End, value));
            }
        }

        public Vector2 Mid
        {
            get { return Line.Mid; }
            set
            {
                SetProps((PN_Mid, value));
            }
        }

        /// <summary>
        /// Creates the Line2d curve and points it back at this element before any point is set.
        /// </summary>
        public LcLine() : base()
        {
            Type = BuiltinElementType.Line;
            Curve = new Line2d();
            Curve.ParentElement = this;
        }

        /// <summary>
        /// Start and End are each set through SetProp in turn. Setting Mid last moves both ends by
        /// the gap between the given average and the curve's current Mid, so it shifts nothing when
        /// Line.Mid already equals that average.
        /// </summary>
        public LcLine(Vector2 start, Vector2 end) : this()
        {
            Start = start;
            End = end;
            Mid = (start + end) / 2.0;
        }

        public LcLine(double startX, double startY, double endX, double endY)
            : this(new Vector2(startX, startY), new Vector2(endX, endY))
        {

        }

        public double Length
        {
            get { return Line.Length; }
        }

        /// <summary>
        /// Angle, DeltaX and DeltaY are worked out from the two ends on every read and carry
        /// JsonIgnore, so they are not written as separate values; Angle uses the End minus Start
        /// direction.
        /// </summary>
        [JsonIgnore]
        public double Angle
        {
            get { return (End - Start).Angle(); }
        }

        [JsonIgnore]
        public double DeltaX
        {
            get
            {
                return End.X - Start.X;
            }
        }

        [JsonIgnore]
        public double DeltaY
        {
            get { return End.Y - Start.Y; }
        }

        /// <summary>
        /// The new line comes from Document.CreateObject rather than a constructor, and Copy then
        /// fills it from this one.
        /// </summary>
        public override LcElement Clone()
        {
            LcLine line = Document.CreateObject<LcLine>();
            line.Copy(this);
            return line;
        }

        /// <summary>
        /// Each end inside the selection box moves by translate: both inside moves the whole line,
        /// one inside stretches it, and none leaves it unchanged. Start moves first, so the End
        /// step sees the line after the Start update.
        /// </summary>
        public override void Stretch(Vector2 translate, Box2 selectBox)
        {
            if (selectBox.ContainsPoint(Start))
            {
                Start += translate;
            }

            if (selectBox.ContainsPoint(End))
            {
                End += translate;
            }
        }

        /// <summary>
        /// Each coordinate is snapped to a multiple of integer with Convert.ToInt32, which rounds
        /// halves to even: with integer 5, X 12.4 gives 2.48, then 2, then 10, and X 12.5 gives
        /// 2.5, then 2, then 10. An integer of 0 makes the quotient infinite or NaN, and
        /// Convert.ToInt32 throws OverflowException.
        /// </summary>
        public override bool SetIntEger(int integer)
        {
            int startX = System.Convert.ToInt32(Start.X / integer) * integer;
            int startY = System.Convert.ToInt32(Start.Y / integer) * integer;
            int endX = System.Convert.ToInt32(End.X / integer) * integer;
            int endY = System.Convert.ToInt32(End.Y / integer) * integer;
            Start = new Vector2(startX, startY);
            End = new Vector2(endX, endY);

            return true;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // A curve change is reported as handled even if the base returns false. Any other id
            // goes to the base first and reaches the switch below only when the base does not
            // handle it.
            if (propId == PN_Curve)
            {
                base.SetProp(propId, propVal);
                return true;
            }
            else if (base.SetProp(propId, propVal))
                return true;

            // Length is read before the point changes, so the rates below divide by the old
            // length.
            double length = Length;
            switch (propId)
            {
                case PN_Start:
                    OnPropertyChangedBefore("Start", this.Start, propVal);
                    var oldStart = Start;
                    Line.Start = propVal as Vector2;

                    //调整直线相关的标注
                    foreach (var pair in BingDimensionPoints)
                    {
                        foreach (var item in pair.Value)
                        {
                            // Each bound point keeps its share of the line measured from the fixed
                            // End. With old ends (0,0) and (10,0) and a point at (4,0), rate is
                            // 6/10 = 0.6, and LerpVectors places the point between End and the new
                            // Start using that rate.
                            double rate = item.DistanceTo(End) / length;
                            item.LerpVectors(End, Start, rate);
                        }

                        // The owning dimension is flagged as changed once, after all of its points
                        // have moved.
                        pair.Key.DirtyType = DirtyType.Change;
                    }

                    OnPropertyChangedAfter("Start", oldStart, Start);
                    break;
                case PN_End:
                    {
                        var end = propVal as Vector2;
                        OnPropertyChangedBefore("End", this.End, end);
                        var oldEnd = End;
                        Line.End = end;

                        //调整直线相关的标注
                        foreach (var pair in BingDimensionPoints)
                        {
                            foreach (var item in pair.Value)
                            {
                                // This mirrors the Start case: the rate is measured from Start,
                                // which stays fixed while End moves.
                                double rate = item.DistanceTo(Start) / length;
                                item.LerpVectors(Start, End, rate);
                            }

                            pair.Key.DirtyType = DirtyType.Change;
                        }

                        OnPropertyChangedAfter("End", oldEnd, End);
                        break;
                    }
                case PN_Mid:
                    {
                        OnPropertyChangedBefore("Mid", this.Mid, propVal);
                        Vector2 oldMid = Mid;
                        // Moving Mid translates the whole line: both ends and every bound point
                        // shift by the same delta, so the length does not change.
                        var delta = (propVal as Vector2) - Mid;
                        Line.Start += delta;
                        Line.End += delta;

                        //调整直线相关的标注
                        foreach (var pair in BingDimensionPoints)
                        {
                            foreach (var item in pair.Value)
                            {
                                item.ApplyMatrix3(new Matrix3().MakeTranslation(delta.X, delta.Y));
                            }

                            pair.Key.DirtyType = DirtyType.Change;
                        }

                        OnPropertyChangedAfter("Mid", oldMid, Mid);
                        break;
                    }
                default:
                    // An unknown id returns false without resetting the bounding box.
                    return false;
            }

            // This is reached only after one of the three point cases, so the box is reset only
            // once the ends have moved.
            ResetBoundingBox();
            return true;
        }

        protected override object GetProp(int propId)
        {
            // A non-null value from the base takes priority; the switch below is used only when
            // the base returns null.
            object val = base.GetProp(propId);
            if (val != null)
                return val;

            switch (propId)
            {
                case PN_Start:
                    return Start;
                case PN_End:
                    return End;
                case PN_Mid:
                    return Mid;
            }

            return null;
        }

        public override Box2 GetBoundingBox()
        {
            // The box spans just the two endpoints, since a straight segment never leaves the
            // rectangle they define.
            Box2 box = new Box2(null, null);
            box.SetFromPoints(new Vector2[2] { Start, End });
            return box;
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            Box2 box = new Box2(null, null);
            // The endpoints are transformed before the box is built. For an affine matrix the
            // image of the segment is the segment between the transformed ends, so this box fits
            // it exactly.
            box.SetFromPoints(new Vector2[2] { matrix.MultiplyPoint(Start), matrix.MultiplyPoint(End) });
            return box;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // No line-specific keys are added or read here; both directions rely entirely on the
            // base class.
            dict = base.ToDictionary(dict);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
        }

        public override List<Vector2> GetStartPEndP()
        {
            // Returns a new two-item list, Start then End, read at the time of the call.
            var swa = new List<Vector2>();
            var line = this;
            swa.Add(line.Start);
            swa.Add(line.End);
            return swa;
        }
    }
}
