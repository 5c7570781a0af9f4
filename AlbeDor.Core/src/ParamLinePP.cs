/*
 * Parameterises a two-point line. Execute evaluates the Start and End parameter vectors through
 * the executor against the line's current endpoints and writes back any result that differs.
 * Clone, Equals and the dictionary methods copy, compare and serialise these two vectors alongside
 * the base class data.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Core
{
    [TypeConverter(typeof(PropertySorter))]
    [Description("采用起点终点方式参数化直线。")]
    public class ParamLinePP : ParamCurve, IParamLine
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("起点")]
        [PropertyOrder(1)]
        [Description("参数化直线的起点")]
        public ParamVector Start { get; set; } = new ParamVector();

        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("终点")]
        [PropertyOrder(2)]
        [Description("参数化直线的终点")]
        public ParamVector End { get; set; } = new ParamVector();

        public ParamLinePP()
        {
            Type = ParamCurveType.LinePP;
        }

        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            // Execute expects the curve passed in to be a Line2d.
            Line2d line = curve2d as Line2d;
            // Both endpoint evaluations add to this list and it is only thrown afterwards, so a
            // valid endpoint is still assigned even when the other one fails.
            List<string> errors = new List<string>();
            Vector2 start = executor.ExecuteVector2(line.Start, Start, "起点", errors);
            // A null result, or one equal to the current point, leaves the endpoint as it is and
            // does not count as a change.
            if (start != null && start != line.Start)
            {
                line.Start = start;
                changed = true;
            }
            Vector2 end = executor.ExecuteVector2(line.End, End, "终点", errors);
            if (end != null && end != line.End)
            {
                line.End = end;
                changed = true;
            }
            if (errors.Count > 0)
                throw new Exception(string.Join("\n", errors));
            return changed;
        }

        public override ParamCurve Clone()
        {
            return new ParamLinePP
            {
                BasePoint = BasePoint.Clone(),
                Start = Start.Clone(),
                End = End.Clone()
            };
        }

        public override bool Equals(ParamCurve other)
        {
            ParamLinePP ot = other as ParamLinePP;
            // Only Start and End are compared; BasePoint is not part of equality.
            if (ParamVector.EQ(Start, ot.Start) &&
                ParamVector.EQ(End, ot.End))
                return true;

            return false;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The base class writes its entries first, then Start and End are added.
            // FromDictionary reads back the same key names.
            dict = base.ToDictionary(dict);
            dict.Add("Start", Start);
            dict.Add("End", End);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Start = props.GetObject<ParamVector>(nameof(Start));
            End = props.GetObject<ParamVector>(nameof(End));
        }
    }
}
