/*
 * Three arc parameter sets each hold expression strings that a ParamExecutor evaluates against an
 * existing Arc2d. One set uses center, radius and start and end angles. One uses start point,
 * sweep angle, arc length, radius and direction. One uses start and end points, radius and
 * direction. Each Execute takes the arc's current values as defaults and applies the changed
 * parameters one after another to a working arc, so later steps see earlier results. It gathers
 * every evaluation message, throws them together, and only then copies the working arc's fields
 * back into the passed curve. Clone, Equals and the dictionary pair copy, compare and persist the
 * raw expression strings, never evaluated numbers.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    /// <summary>
    /// Describes an arc by center, radius, start angle and end angle; the three numeric fields are
    /// expression strings with no initializer, so they are null until set.
    /// </summary>
    public class ParamArcCRAA : ParamCurve, IParamArc
    {
        /// <summary>
        /// Property-grid attributes let the center expand into its own fields; it starts as a fresh
        /// ParamVector rather than null.
        /// </summary>
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("圆心")]
        [PropertyOrder(1)]
        [Description("参数化圆弧的圆心")]
        public ParamVector Center { get; set; } = new ParamVector();
        public string Radius { get; set; }
        public string StartAngle { get; set; }
        public string EndAngle { get; set; }

        /// <summary>
        /// Setting Type here is what lets ToDictionary write the discriminator that
        /// ParamCurveUtils.CreateParamCurve maps back to this class.
        /// </summary>
        public ParamArcCRAA() 
        {
            Type = ParamCurveType.ArcCRAA;
        }

        /// <summary>
        /// Assumes curve2d is an Arc2d. The old radius and angles are captured before any step
        /// runs, so each comparison below is against the original arc, while each step builds from
        /// the working arc left by the step before.
        /// </summary>
        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            Arc2d arc = curve2d as Arc2d;
            List<string> msgList = new List<string>();
            double oldRadius = arc.Radius;
            double oldStartAngle = arc.StartAngle;
            double oldEndAngle = arc.EndAngle;
            // msgList goes to every evaluation and is examined only after all four, so problems in
            // several expressions are reported in one exception.
            Vector2 newCenter = executor.ExecuteVector2(arc.Center, Center, "弧心", msgList);
            // A null result or an unchanged center skips the move entirely.
            if (newCenter != null && newCenter != arc.Center)
            {
                Vector2 movement = newCenter - arc.Center;
                // The move is made on arc.Clone(), translated by the offset from old to new
                // center, and the result replaces the working arc.
                arc = arc.Clone().Translate(movement) as Arc2d;
                changed = true;
            }
            double newRadius = executor.EvaluateDouble(oldRadius, Radius, "半径", msgList);
            // FloatEQ absorbs rounding noise, so a radius expression that evaluates to the current
            // value does not rebuild the arc.
            if (!MathEx.FloatEQ(newRadius, oldRadius))
            {
                // The center and both angles are kept, and new endpoints are taken at the old
                // angles on the new radius; CreatePCE then rebuilds the arc from start, center and
                // end.
                var startp = Arc2d.GetArcPoint(arc.Center, arc.StartAngle, newRadius);
                var endp = Arc2d.GetArcPoint(arc.Center, arc.EndAngle, newRadius);
                arc = Arc2d.CreatePCE(startp, arc.Center, endp);
                changed = true;
            }
            // The angle expression is converted to radians before comparing, matching the unit of
            // the arc's stored angles.
            double newStartAngle = executor.EvaluateAngleToRadian(oldStartAngle, StartAngle, "起始角度", msgList);
            if (!MathEx.FloatEQ(newStartAngle, oldStartAngle))
            {
                // Only the start point moves; the working arc's end point is passed through
                // unchanged.
                var startp = Arc2d.GetArcPoint(arc.Center, newStartAngle, arc.Radius);
                arc = Arc2d.CreatePCE(startp, arc.Center, arc.Endp);
                changed = true;
            }
            double newEndAngle = executor.EvaluateAngleToRadian(oldEndAngle, EndAngle, "终止角度", msgList);
            if (!MathEx.FloatEQ(newEndAngle, oldEndAngle))
            {
                // Rebuilt with the working arc's current start point, so a start angle changed
                // just above survives when the end angle changes too.
                var endp = Arc2d.GetArcPoint(arc.Center, newEndAngle, arc.Radius);
                arc = Arc2d.CreatePCE(arc.Startp, arc.Center, endp);
                changed = true;
            }
            // This throw comes after all evaluations and before the copy-back, so no field of
            // curve2d is assigned when any expression failed.
            if (msgList.Count > 0)
            {
                throw new Exception(string.Join("\n", msgList));
            }
            // The fields are assigned onto the caller's object rather than replacing it, so every
            // holder of that reference sees the new geometry.
            if (changed)
            {
                (curve2d as Arc2d).Center = arc.Center;
                (curve2d as Arc2d).Radius = arc.Radius;
                (curve2d as Arc2d).Startp = arc.Startp;
                (curve2d as Arc2d).Endp = arc.Endp;
                (curve2d as Arc2d).StartAngle = arc.StartAngle;
                (curve2d as Arc2d).EndAngle = arc.EndAngle;
                (curve2d as Arc2d).Midp = arc.Midp;
                (curve2d as Arc2d).IsClockwise = arc.IsClockwise;
            }
            return changed;
        }

        /// <summary>
        /// Clone followed by ToString yields the same text, and the null-conditional operators keep
        /// a null expression null.
        /// </summary>
        public override ParamCurve Clone()
        {
            var pa = new ParamArcCRAA()
            {
                BasePoint = BasePoint.Clone(),
                Center = Center.Clone(),
                Radius = Radius?.Clone()?.ToString(),
                StartAngle = StartAngle?.Clone()?.ToString(),
                EndAngle = EndAngle?.Clone()?.ToString()
            };
            return pa;
        }

        /// <summary>
        /// Reached through ParamCurve.Equals(object), which has already checked the runtime type
        /// and BasePoint. Expressions compare as exact text, so "2" and "2.0" count as different.
        /// </summary>
        public override bool Equals(ParamCurve other)
        {
            var para = other as ParamArcCRAA;
            return ParamVector.EQ(Center, para.Center)
                && Radius == para.Radius
                && StartAngle == para.StartAngle
                && EndAngle == para.EndAngle;
        }

        /// <summary>
        /// base adds Type and BasePoint first; the keys added here must match the names read back
        /// in FromDictionary.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Center", Center);
            dict.Add("Radius", Radius);
            dict.Add("StartAngle", StartAngle);
            dict.Add("EndAngle", EndAngle);
            return dict;
        }

        /// <summary>
        /// base runs first to restore BasePoint and Type before the arc-specific fields are read.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Center = props.GetObject<ParamVector>("Center");
            Radius = props.GetString("Radius");
            StartAngle = props.GetString("StartAngle");
            EndAngle = props.GetString("EndAngle");
        }
    }
    /// <summary>
    /// Describes an arc by start point, sweep angle, arc length, radius and direction; Clockwise is
    /// a plain bool, not an expression.
    /// </summary>
    public class ParamArcPALRC : ParamCurve, IParamArc
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("起点")]
        [PropertyOrder(1)]
        [Description("参数化圆弧的起点")]
        public ParamVector Start { get; set; } = new ParamVector();
        public string Angle { get; set; }
        public string Length { get; set; }
        public string Radius { get; set; }
        public bool Clockwise { get; set; }

        public ParamArcPALRC() 
        {
            Type = ParamCurveType.ArcPALRC;
        }

        /// <summary>
        /// Steps run in the order start, radius, angle, length, direction, and each one works on
        /// the arc produced by the step before.
        /// </summary>
        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            Arc2d arc = curve2d as Arc2d;
            List<string> msgList = new List<string>();
            double oldRadius = arc.Radius;
            double oldLength = arc.Length;
            // The sweep is the end angle minus the start angle, wrapped to a positive value. For
            // example, start 3π/2 and end π/2 give -π, and adding 2π gives π.
            double oldAngle = arc.EndAngle - arc.StartAngle;
            if (oldAngle < 0) { oldAngle += Math.PI * 2; }
            bool oldClockwise = arc.IsClockwise;

            Vector2 newStart = executor.ExecuteVector2(arc.Startp, Start, "起点", msgList);
            if (newStart != null && newStart != arc.Startp)
            {
                // The new start is fitted through the old mid and end points, so the arc keeps
                // passing through them.
                arc = Arc2d.CreateARC(newStart, arc.Midp, arc.Endp);
                changed = true;
            }

            double newRadius = executor.EvaluateDouble(oldRadius, Radius, "半径", msgList);
            if (!MathEx.FloatEQ(newRadius, oldRadius))
            {
                // Keeps the center and both angles and moves the endpoints onto the new radius.
                var startp = Arc2d.GetArcPoint(arc.Center, arc.StartAngle, newRadius);
                var endp = Arc2d.GetArcPoint(arc.Center, arc.EndAngle, newRadius);
                arc = Arc2d.CreatePCE(startp, arc.Center, endp);
                changed = true;
            }
            double newAngle = executor.EvaluateAngleToRadian(oldAngle, Angle, "夹角", msgList);
            if (!MathEx.FloatEQ(newAngle, oldAngle))
            {
                // The end point is the start point rotated about the center by the new sweep;
                // CreatePER then builds the arc from the start, that point and the current radius.
                var p1 = Matrix3.RotateInRadian(newAngle, arc.Center).MultiplyPoint(arc.Startp.Clone());
                arc = Arc2d.CreatePER(arc.Startp, p1, arc.Radius);
                changed = true;
            }
            double newLength = executor.EvaluateDouble(oldLength, Length, "弧长", msgList);
            if (!MathEx.FloatEQ(newLength, oldLength))
            {
                // A length equal to or above the full circumference is skipped without a message;
                // with radius 10, only lengths below about 62.83 take effect.
                double totalLength2PI = 2 * Math.PI * arc.Radius;
                if (newLength < totalLength2PI)
                {
                    // Converts length to a sweep in radians, which reduces to newLength / radius.
                    // With radius 10 and length 5π, 180·5π/(10π) gives 90 degrees, and times π/180
                    // gives π/2.
                    var newAngle2 = 180 * newLength / (Math.PI * arc.Radius) * Math.PI / 180;
                    var p2 = Matrix3.RotateInRadian(newAngle2, arc.Center).MultiplyPoint(arc.Startp.Clone());
                    arc = Arc2d.CreatePER(arc.Startp, p2, arc.Radius);
                    changed = true;
                }
            }
            // Direction is checked on every call, not only when an expression changed. A mismatch
            // swaps start and end and rebuilds the arc, and this step alone can make Execute
            // report a change.
            if (arc.IsClockwise != Clockwise)
            {
                arc = Arc2d.CreatePCE(arc.Endp, arc.Center, arc.Startp);
                changed = true;
            }

            // Thrown before the copy-back, so curve2d keeps its fields when any expression failed.
            if (msgList.Count > 0)
            {
                throw new Exception(string.Join("\n", msgList));
            }
            if (changed)
            {
                (curve2d as Arc2d).Center = arc.Center;
                (curve2d as Arc2d).Radius = arc.Radius;
                (curve2d as Arc2d).Startp = arc.Startp;
                (curve2d as Arc2d).Endp = arc.Endp;
                (curve2d as Arc2d).StartAngle = arc.StartAngle;
                (curve2d as Arc2d).EndAngle = arc.EndAngle;
                (curve2d as Arc2d).Midp = arc.Midp;
                (curve2d as Arc2d).IsClockwise = arc.IsClockwise;
            }
            return changed;
        }

        /// <summary>
        /// The strings are shared directly; .NET strings are immutable, so this behaves like the
        /// Clone-and-ToString copies in the other arc classes.
        /// </summary>
        public override ParamCurve Clone()
        {
            var pa = new ParamArcPALRC()
            {
                BasePoint = BasePoint.Clone(),
                Start = Start.Clone(),
                Angle = Angle,
                Length = Length,
                Radius = Radius,
                Clockwise = Clockwise,
            };
            return pa;
        }

        /// <summary>
        /// Besides the text of each expression, the direction flag must also match.
        /// </summary>
        public override bool Equals(ParamCurve other)
        {
            var pa = other as ParamArcPALRC;
            return ParamVector.EQ(Start, pa.Start)
                && Angle == pa.Angle
                && Length == pa.Length
                && Radius == pa.Radius
                && Clockwise == pa.Clockwise;
        }

        /// <summary>
        /// Clockwise is stored as a bool and read back with GetBool in FromDictionary.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Start", Start);
            dict.Add("Angle", Angle);
            dict.Add("Length", Length);
            dict.Add("Radius", Radius);
            dict.Add("Clockwise", Clockwise);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Start = props.GetObject<ParamVector>("Start");
            Angle = props.GetString("Angle");
            Length = props.GetString("Length");
            Radius = props.GetString("Radius");
            Clockwise = props.GetBool("Clockwise");
        }
    }
    /// <summary>
    /// Describes an arc by start point, end point, radius and direction; Radius is the only
    /// expression string.
    /// </summary>
    public class ParamArcPPRC : ParamCurve, IParamArc
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("起点")]
        [PropertyOrder(1)]
        [Description("参数化圆弧的起点")]
        public ParamVector Start { get; set; } = new ParamVector();

        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("端点")]
        [PropertyOrder(2)]
        [Description("参数化圆弧的端点")]
        public ParamVector End { get; set; } = new ParamVector();
        public string Radius { get; set; }
        public bool Clockwise { get; set; }

        public ParamArcPPRC() 
        {
            Type = ParamCurveType.ArcPPRC;
        }

        /// <summary>
        /// Steps run in the order start, end, radius, direction, so the end step sees an arc
        /// already refitted to the new start.
        /// </summary>
        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            Arc2d arc = curve2d as Arc2d;
            List<string> msgList = new List<string>();
            double oldRadius = arc.Radius;

            Vector2 newStart = executor.ExecuteVector2(arc.Startp, Start, "起点", msgList);
            if (newStart != null && newStart != arc.Startp)
            {
                // Refits the arc through the new start and the old mid and end points.
                arc = Arc2d.CreateARC(newStart, arc.Midp, arc.Endp);
                changed = true;
            }

            Vector2 newEnd = executor.ExecuteVector2(arc.Endp, End, "终点", msgList);
            if (newEnd != null && newEnd != arc.Endp)
            {
                // Uses the working arc's start, which may be the one just set, along with its
                // current mid point.
                arc = Arc2d.CreateARC(arc.Startp, arc.Midp, newEnd);
                changed = true;
            }
            double newRadius = executor.EvaluateDouble(oldRadius, Radius, "半径", msgList);
            if (!MathEx.FloatEQ(newRadius, oldRadius))
            {
                // Keeps the center and angles and moves both endpoints onto the new radius.
                var startp = Arc2d.GetArcPoint(arc.Center, arc.StartAngle, newRadius);
                var endp = Arc2d.GetArcPoint(arc.Center, arc.EndAngle, newRadius);
                arc = Arc2d.CreatePCE(startp, arc.Center, endp);
                changed = true;
            }

            // As in ParamArcPALRC, a direction mismatch swaps the endpoints on every call, whether
            // or not any expression changed.
            if (arc.IsClockwise != Clockwise)
            {
                arc = Arc2d.CreatePCE(arc.Endp, arc.Center, arc.Startp);
                changed = true;
            }

            // All messages from both points and the radius are thrown together before curve2d is
            // written.
            if (msgList.Count > 0)
            {
                throw new Exception(string.Join("\n", msgList));
            }
            if (changed)
            {
                (curve2d as Arc2d).Center = arc.Center;
                (curve2d as Arc2d).Radius = arc.Radius;
                (curve2d as Arc2d).Startp = arc.Startp;
                (curve2d as Arc2d).Endp = arc.Endp;
                (curve2d as Arc2d).StartAngle = arc.StartAngle;
                (curve2d as Arc2d).EndAngle = arc.EndAngle;
                (curve2d as Arc2d).Midp = arc.Midp;
                (curve2d as Arc2d).IsClockwise = arc.IsClockwise;
            }
            return changed;
        }

        public override ParamCurve Clone()
        {
            var pa = new ParamArcPPRC()
            {
                BasePoint = BasePoint.Clone(),
                Start = Start.Clone(),
                End = End.Clone(),
                Radius = Radius?.Clone()?.ToString(),
                Clockwise = Clockwise,
            };
            return pa;
        }

        /// <summary>
        /// Both points must match through ParamVector.EQ, the radius by exact text, and the
        /// direction flag by value.
        /// </summary>
        public override bool Equals(ParamCurve other)
        {
            var pa = other as ParamArcPPRC;
            return ParamVector.EQ(Start, pa.Start)
                && ParamVector.EQ(End, pa.End)
                && Radius == pa.Radius
                && Clockwise == pa.Clockwise;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Start", Start);
            dict.Add("End", End);
            dict.Add("Radius", Radius);
            dict.Add("Clockwise", Clockwise);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Start = props.GetObject<ParamVector>("Start");
            End = props.GetObject<ParamVector>("End");
            Radius = props.GetString("Radius");
            Clockwise = props.GetBool("Clockwise");
        }
    }
}
