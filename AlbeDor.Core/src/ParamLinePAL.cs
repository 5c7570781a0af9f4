/*
 * A line's parameter set gives it by start point, angle and length. Execute evaluates the three
 * expressions against an existing Line2d and recomputes its end point. Clone, Equals and the
 * dictionary pair handle the raw expressions.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace AlbeDor.Core
{
    [TypeConverter(typeof(PropertySorter))]
    public class ParamLinePAL : ParamCurve, IParamLine
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("起点")]
        [PropertyOrder(1)]
        public ParamVector Start { get; set; } = new ParamVector();
        [DisplayName("角度")]
        [PropertyOrder(2)]
        public string Angle { get; set; }
        [DisplayName("长度")]
        [PropertyOrder(3)]
        public string Length { get; set; }

        public ParamLinePAL() 
        {
            Type = ParamCurveType.LinePAL;
        }
        /// <summary>
        /// Assumes curve2d is a Line2d; its current Start, Angle and Length serve as the defaults
        /// for evaluation.
        /// </summary>
        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            var line = curve2d as Line2d;
            List<string> msgList = new List<string>();
            Vector2 newStart = executor.ExecuteVector2(line.Start, Start, "起点", msgList);
            // The start is written to the line here, before angle and length are evaluated, and
            // the end below is measured from this new start.
            if (newStart != null && newStart != line.Start)
            {
                line.Start = newStart;
                changed = true;
            }

            double newAngle = executor.EvaluateAngleToRadian(line.Angle, Angle, "角度", msgList);
            double newLength = executor.EvaluateDouble(line.Length, Length, "长度", msgList);

            // Whenever there are no messages, the end is recomputed and changed is set. A
            // successful call therefore reports a change even when the end lands where it already
            // was.
            if(msgList.Count == 0)
            {
                Vector2 newEnd = new Vector2();
                // The end is the start plus length times (cos, sin) of the angle; start (1,1),
                // angle π/2 and length 2 give about (1,3).
                newEnd.X = line.Start.X + newLength * Math.Cos(newAngle);
                newEnd.Y = line.Start.Y + newLength * Math.Sin(newAngle);
                line.End = newEnd;
                
                changed = true;
            }
            if (msgList.Count > 0)
            {
                throw new Exception(string.Join("\n", msgList));
            }
            return changed;
        }

        public override ParamCurve Clone()
        {
            return new ParamLinePAL()
            {
                BasePoint = BasePoint.Clone(),
                Start = Start.Clone(),
                Angle = Angle,
                Length = Length
            };
        }

        /// <summary>
        /// Reached after ParamCurve.Equals(object) has checked type and base point; the start is
        /// compared with ParamVector.EQ and the expressions as exact text.
        /// </summary>
        public override bool Equals(ParamCurve other)
        {
            var lf = other as ParamLinePAL;
            return ParamVector.EQ(Start, lf.Start)
                && Angle == lf.Angle
                && Length == lf.Length;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Start", Start);
            dict.Add("Angle", Angle);
            dict.Add("Length", Length);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Start = props.GetObject<ParamVector>("Start");
            Angle = props.GetString("Angle");
            Length = props.GetString("Length");
        }
    }
}
