/*
 * Parameterises a polyline, arc or line as a chain of segments driven by relative angles and
 * lengths. Start moves the whole curve first. Each entry in Curves is then applied to the segment
 * with the same index. Each segment is moved to begin where the previous one ends, then turned,
 * resized or re-swept relative to the previous segment's end tangent. Evaluation errors are
 * collected in one list and thrown as a single exception. ParamPLineCurve and its two subclasses
 * hold the per-segment expressions and their dictionary form, tagged by Type.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Core
{
    public class ParamPolyLineCArr : ParamCurve, IParamPolyline
    {
        /// <summary>
        /// When true, Execute closes an open polyline after its segments are applied, and sets a
        /// bare arc's end angle to its start angle.
        /// </summary>
        public bool IsClosed { get; set; }

        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("起点")]
        [PropertyOrder(1)]
        [Description("参数化曲线的起点")]
        public ParamVector Start { get; set; } = new ParamVector();

        [TypeConverter(typeof(ExpandableObjectConverter))]
        public List<ParamPLineCurve> Curves = new List<ParamPLineCurve>();

        public ParamPolyLineCArr()
        {
            Type = ParamCurveType.PolyLineCArr;
        }

        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            // 获取曲线末尾的切线方向角度。
            double GetEndTargentAng(Curve2d preCurve)
            {
                double t = 0;
                if (preCurve is Line2d l)
                {
                    t = l.Angle;
                }
                else if (preCurve is Arc2d endArc)
                {
                    t = endArc.GetEndTangent().Angle();
                }
                return t;
            }

            bool changed = false;
            // Shared by the local functions. ExecuteLine and ExecuteArc throw as soon as the list
            // is non-empty, and this includes errors left by ExecuteStart.
            List<string> errors = new List<string>();
            // Moves the whole curve o by the offset between the evaluated start and the current
            // start. For example, a start of (0,0) evaluated to (5,2) translates every segment by
            // (5,2). Returns true only when the point changed.
            bool ExecuteStart(Vector2 start, Curve2d o, ParamVector startParam)
            {
                Vector2 s = executor.ExecuteVector2(start, startParam, "起点", errors);
                if (s != null && s != start)
                {
                    Vector2 o2 = s - start;
                    o.Translate(o2);
                    return true;
                }
                return false;
            }

            bool ExecuteLine(Line2d line, ParamPLineLine paramPLine, Curve2d preCurve, int u)
            {
                // The previous segment's last sampled point becomes this line's start. This chains
                // segments end to start even after earlier ones were reshaped. The first segment
                // keeps its own start.
                Vector2 start = preCurve?.GetPoints(1, 1)?.Last() ?? line.Start;
                line.Translate(start - line.Start);

                // With neither expression set, the line is only translated and is not reported as
                // changed.
                if (paramPLine.Angle is null && paramPLine.Length is null) return false;
                bool c = false;
                double tAngle = GetEndTargentAng(preCurve);
                // rAngle is the line's heading relative to the previous end tangent and serves as
                // the default for the angle expression. For example, a previous heading of π/2 and
                // a line heading of 2π/3 give π/6.
                double rAngle = line.Angle - tAngle;
                double angle = executor.EvaluateAngleToRadian(rAngle, paramPLine.Angle, $"直线{u}+旋转角度", errors);
                double length = executor.EvaluateDouble(line.Length, paramPLine.Length, $"直线{u} +步进长度", errors);
                if (errors.Count > 0)
                    throw new Exception(string.Join("\n", errors));
                // The line is rebuilt only when the angle or length differs by more than 1e-08.
                // The end is first placed at start plus (length, 0), then rotated about the start
                // by the absolute heading tAngle + angle. For example, a length of 3 from (1,1)
                // first puts the end at (4,1) before the rotation.
                if (!MathEx.FloatEQ(angle, rAngle, 1e-08) || !MathEx.FloatEQ(length, line.Length, 1e-08))
                {
                    line.End.Copy(line.Start).Add(length, 0);
                    line.Rotate(line.Start, tAngle + angle);
                }
                return c;
            }

            bool ExecuteArc(Arc2d arc, ParamPLineArc paramArc, Curve2d preCurve, int u)
            {
                // The arc's start is the previous segment's last sampled point, or its own first
                // sampled point when it is the first segment. The arc is then translated so its
                // start lands there.
                Vector2 start = preCurve?.GetPoints(1, 1)?.Last() ?? arc.GetPoints(1, 1).First();
                arc.Translate(start - arc.GetPoints(1, 1).First()); // 平移起点

                if (paramArc is null)
                    return false; // 无需参数化，只进行了平移

                // The expression evaluates the start tangent relative to the previous end tangent
                // t; adding t back gives the absolute start tangent angle.
                double t = GetEndTargentAng(preCurve);
                double curStart = arc.GetStartTangent().Angle();
                double angle = executor.EvaluateAngleToRadian(curStart - t, paramArc.Angle, $"圆弧{u}+旋转角度", errors);//旋转角度
                angle += t;
                double r = executor.EvaluateDouble(arc.Radius, paramArc.Radius, $"圆弧{u}+圆弧半径", errors);//圆弧半径
                // rarc is the central angle measured in the arc's own direction, lifted once by 2π
                // if negative. For example, counterclockwise from 3π/2 to π/2 gives -π, which
                // becomes π.
                double rarc = arc.EndAngle - arc.StartAngle;
                if (arc.IsClockwise) rarc = arc.StartAngle - arc.EndAngle;
                if (rarc < 0)
                    rarc += Math.PI * 2;
                double arcAngle = executor.EvaluateAngleToRadian(rarc, paramArc.ArcAngle, $"圆弧{u}+圆弧角度", errors);//圆心角

                // Clockwise is applied as stored rather than evaluated.
                bool clockwise = paramArc.Clockwise;
                // A direction flip is written at once and recorded in the outer changed flag. Midp
                // is then recomputed for the new direction.
                if (paramArc.Clockwise != arc.IsClockwise)
                {
                    arc.IsClockwise = paramArc.Clockwise;
                    arc.Midp = arc.GetMidPoint(arc.IsClockwise);
                    changed = true;
                }

                // These are exact comparisons; any difference rebuilds the arc from its start
                // point, absolute tangent, radius and central angle.
                if (curStart != angle ||
                    r != arc.Radius ||
                    arcAngle != rarc ||
                    clockwise != arc.IsClockwise)
                {
                    // sweep is the start point's angle around the centre: the tangent turned by
                    // +π/2 when clockwise, or -π/2 when counterclockwise. The centre lies r from
                    // the start, opposite that angle. For example, counterclockwise with tangent 0
                    // from (0,0) and r = 2 gives sweep -π/2 and centre (0,2). An arcAngle of π
                    // then gives endAngle π/2.
                    double sweep = clockwise ? angle + Math.PI / 2 : angle - Math.PI / 2;
                    double endAngle = clockwise ? sweep + Math.PI * 2 - arcAngle : sweep + arcAngle;
                    // In C#, % keeps the sign of the dividend, so this removes whole turns but
                    // leaves negative angles negative.
                    sweep = sweep % (Math.PI * 2);
                    endAngle = endAngle % (Math.PI * 2);
                    double apX = -Math.Cos(sweep);
                    double apY = -Math.Sin(sweep);

                    Vector2 centerpoint = start.Clone().Add(apX * r, apY * r);
                    arc.Center = centerpoint;
                    arc.StartAngle = sweep;
                    arc.EndAngle = endAngle;
                    arc.Radius = r;
                    arc.IsClockwise = clockwise;
                    arc.Midp = arc.GetMidPoint(arc.IsClockwise);
                }
                if (errors.Count > 0)
                    throw new Exception(string.Join("\n", errors));
                // Returns the shared outer flag, which inside this function only the direction
                // flip sets.
                return changed;
            }

            Vector2 startPoint = new Vector2();
            if (curve2d is Polyline2d)
            {
                Polyline2d p2d = curve2d as Polyline2d;
                bool wasClosed = p2d.IsClosed;
                List<Curve2d> curve2ds = p2d.Curve2ds;
                // The polyline's start is its first segment's start: a line's Start, or the point
                // at an arc's StartAngle on its circle.
                if (curve2ds[0] is Line2d l0) startPoint = l0.Start;
                else if (curve2ds[0] is Arc2d arc0) startPoint = Arc2d.GetArcPoint(arc0.Center, arc0.StartAngle, arc0.Radius);
                // Start is applied before the segment loop, so the chain is rebuilt from the
                // already translated first segment.
                changed |= ExecuteStart(startPoint, curve2d, Start);

                Curve2d preCurve = null;
                // preCurve is updated after each segment, so each segment is placed from the
                // already updated previous one.
                for (int i = 0; i < curve2ds.Count; i++)
                {
                    if (curve2ds[i] is Line2d line2d)
                        changed |= ExecuteLine(line2d, Curves[i] as ParamPLineLine, preCurve, i);
                    else if (curve2ds[i] is Arc2d arc2d)
                        changed |= ExecuteArc(arc2d, Curves[i] as ParamPLineArc, preCurve, i);
                    preCurve = curve2ds[i];
                }

                // Closure is added only when it is requested and the polyline is still open, by
                // handing the segment list to MakeClose.
                if (IsClosed && !p2d.IsClosed)
                {
                    Polyline2d.MakeClose(p2d.Curve2ds);
                    changed = true;
                }
                // wasClosed was captured before any change. A polyline that started closed must
                // still have its first start equal to its last end, otherwise the whole result is
                // rejected.
                if (wasClosed && !isClose(p2d))
                    throw new Exception("原多段线为闭合多段线，而参数化后的多段线不闭合，因此参数化无效。");
            }
            else if (curve2d is Arc2d arc2d)
            {
                // A bare arc uses Curves[0] with no previous curve, so its angle expression is
                // measured from 0.
                startPoint = arc2d.Startp;
                changed |= ExecuteStart(startPoint, curve2d, Start);
                changed |= ExecuteArc(arc2d, Curves[0] as ParamPLineArc, null, 0);
                if (IsClosed)
                {
                    arc2d.EndAngle = arc2d.StartAngle;
                    changed = true;
                }
            }
            else if (curve2d is Line2d line2d)
            {
                // A bare line likewise uses Curves[0] with no previous curve.
                startPoint = line2d.Start;
                changed |= ExecuteStart(startPoint, curve2d, Start);
                changed |= ExecuteLine(line2d, Curves[0] as ParamPLineLine, null, 0);
            }
            else
            {
                // Other curve types are left untouched and reported as unchanged.
                return false;
            }
            return changed;
        }

        private bool isClose(Polyline2d polyline)
        {
            // Takes the first segment's start and the last segment's end. object.Equals defers to
            // Vector2's own equality, so closure depends on how Vector2 defines it.
            Vector2 end1 = LcPolyLine.GetStart(polyline.Curve2ds[0]);
            Vector2 end2 = LcPolyLine.GetEnd(polyline.Curve2ds[polyline.Curve2ds.Count - 1]);
            if (object.Equals(end1, end2))
                return true;
            return false;
        }

        public override ParamCurve Clone()
        {
            return new ParamPolyLineCArr
            {
                BasePoint = BasePoint.Clone(),
                Start = Start.Clone(),
                Curves = Curves.Clone(),
                IsClosed = IsClosed
            };
        }

        public override bool Equals(ParamCurve other)
        {
            bool changed = true;
            ParamPolyLineCArr ot = other as ParamPolyLineCArr;
            bool isEqual = false;
            for (int i = 0; i < ot.Curves.Count; i++)
            {
                if (!Curves[i].EQ(ot.Curves[i])) return true;
            }
            if (!ParamVector.EQ(Start, ot.Start)) isEqual |= changed;
            if (IsClosed != ot.IsClosed) isEqual |= changed;
            return isEqual;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // These key names must match the strings FromDictionary reads: Start, IsClosed and
            // Curves.
            dict = base.ToDictionary(dict);
            dict.Add("Start", Start);
            dict.Add(nameof(IsClosed), IsClosed);
            dict.Add("Curves", Curves);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Start = props.GetObject<ParamVector>("Start");
            IsClosed = props.GetBool("IsClosed");
            Curves = props.GetParamPLineCurveArray<List<ParamPLineCurve>>("Curves");
        }
    }

    /// <summary>
    /// Base for per-segment expressions. Type tags the subclass so the dictionary form can be read
    /// back. The base EQ returns false, so equality only holds through a subclass override.
    /// </summary>
    public class ParamPLineCurve : IConvertDictionary
    {
        public PLineItemType Type { get; set; }

        internal virtual bool EQ(ParamPLineCurve b)
        {
            return false;
        }

        public virtual Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            // Stored as the enum's name, which FromDictionary parses back with ParseEnum.
            dict.Add("Type", Type.ToString());
            return dict;
        }

        public virtual void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Type = FrameworkCompatibility.ParseEnum<PLineItemType>(props.GetString(nameof(Type)));
        }
    }

    public class ParamPLineLine : ParamPLineCurve
    {
        /// <summary>
        /// Angle is the heading relative to the previous segment's end tangent, and Length is the
        /// line's length; both are expression strings evaluated by ExecuteLine.
        /// </summary>
        [Category("基本")]
        [DisplayName("旋转角度")]
        [PropertyOrder(1)]
        public string Angle { get; set; }

        [Category("基本")]
        [DisplayName("步进长度")]
        [PropertyOrder(2)]
        public string Length { get; set; }

        public ParamPLineLine()
        {
            Type = PLineItemType.Line;
        }

        internal override bool EQ(ParamPLineCurve pLineCurve)
        {
            ParamPLineLine a = this;
            ParamPLineLine b = pLineCurve as ParamPLineLine;
            //if same object
            if (object.ReferenceEquals(a, b))
                return true;
            //if either are null
            if ((a == null && b != null) || (a != null && b == null))
                return false;
            // Strings are compared by value, so a null expression and an empty one are not equal.
            return a.Angle == b.Angle && a.Length == b.Length;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Angle), Angle);
            dict.Add(nameof(Length), Length);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Angle = props.GetString(nameof(Angle));
            Length = props.GetString(nameof(Length));
        }
    }

    public class ParamPLineArc : ParamPLineCurve
    {
        /// <summary>
        /// Angle is the start tangent relative to the previous segment's end tangent, Radius is the
        /// arc radius and ArcAngle is the central angle; ExecuteArc evaluates all three.
        /// </summary>
        [Category("基本")]
        [DisplayName("旋转角度")]
        [PropertyOrder(1)]
        public string Angle { get; set; }

        [Category("基本")]
        [DisplayName("圆弧半径")]
        [PropertyOrder(2)]
        public string Radius { get; set; }

        [Category("基本")]
        [DisplayName("圆弧角度")]
        [PropertyOrder(3)]
        public string ArcAngle { get; set; }

        [Category("基本")]
        [DisplayName("圆弧顺时针")]
        [PropertyOrder(4)]
        public bool Clockwise { get; set; }

        public ParamPLineArc()
        {
            Type = PLineItemType.Arc;
        }

        internal override bool EQ(ParamPLineCurve pLineCurve)
        {
            ParamPLineArc a = this;
            ParamPLineArc b = pLineCurve as ParamPLineArc;
            //if same object
            if (object.ReferenceEquals(a, b))
                return true;
            //if either are null
            if ((a == null && b != null) || (a != null && b == null))
                return false;
            // All four settings must match, including the direction flag.
            return a.Angle == b.Angle && a.Radius == b.Radius &&
                a.ArcAngle == b.ArcAngle && a.Clockwise == b.Clockwise;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Angle", Angle);
            dict.Add("Radius", Radius);
            dict.Add("ArcAngle", ArcAngle);
            // Clockwise is stored as a bool; the other three are stored as expression strings.
            dict.Add("Clockwise", Clockwise);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Angle = props.GetString("Angle");
            Radius = props.GetString("Radius");
            ArcAngle = props.GetString("ArcAngle");
            Clockwise = props.GetBool("Clockwise");
        }
    }
}
