/*
 * Parameterises a polyline by its vertex list. Execute walks the line segments in order, first
 * moving each one to start where the previous line ends. It then evaluates Points[i] for the
 * segment's start and Points[i+1] for its end, or Points[0] for the last segment of a closed
 * polyline. An evaluation error stops the walk with one combined exception. Clone, Equals and the
 * dictionary methods copy, compare and serialise the points and the IsClosed flag.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Core
{
    [TypeConverter(typeof(PropertySorter))]
    [Description("采用顶点集合参数化多段线。")]
    public class ParamPolyLinePArr : ParamCurve, IParamPolyline
    {
        [PropertyOrder(1)]
        [Description("参数化曲线的顶点集合")]
        public List<ParamVector> Points { get; set; } = new List<ParamVector>();

        [PropertyOrder(2)]
        [Description("是否闭合")]
        public bool IsClosed { get; set; }

        public ParamPolyLinePArr()
        {
            Type = ParamCurveType.PolyLinePArr;
        }

        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            bool changed = false;
            Polyline2d polyline = curve2d as Polyline2d;
            List<Curve2d> curve2ds = polyline.Curve2ds;
            // The target's own closed state, captured before the loop, decides which point ends
            // the last segment; the IsClosed property is only used after the loop.
            bool isClosed = polyline.IsClosed;
            List<string> errors = new List<string>();
            Curve2d preCurve = null;
            for (int i = 0; i < curve2ds.Count; i++)
            {
                // Only line segments are evaluated. An arc is skipped and never becomes preCurve,
                // so the next line chains from the last line instead.
                if (curve2ds[i] is Line2d line2d)
                {
                    Vector2 start = preCurve?.GetPoints(1, 1)?.Last() ?? line2d.Start;
                    line2d.Translate(start - line2d.Start);

                    // Each endpoint is evaluated with the segment's current point as its default.
                    Vector2 s = executor.ExecuteVector2(line2d.Start, Points[i], $"点{i}", errors);
                    Vector2 e = new Vector2();
                    if (isClosed && i == curve2ds.Count - 1)
                    {
                        e = executor.ExecuteVector2(line2d.End, Points[0], $"点{(i + 1)}", errors); //闭合多段线，最后一段线的终点是第0段前面的start
                    }
                    else
                    {
                        e = executor.ExecuteVector2(line2d.End, Points[i + 1], $"点{(i + 1)}", errors);
                    }
                    // The check runs per segment, so lines before a failing one keep their new
                    // coordinates.
                    if (errors.Count > 0)
                        throw new Exception(string.Join("\n", errors));

                    // Endpoints are assigned directly, and these assignments do not set changed.
                    if (s != null && s != line2d.Start)
                    {
                        line2d.Start = s;
                    }
                    if (e != null && e != line2d.End)
                    {
                        line2d.End = e;
                    }

                    preCurve = line2d;
                }
            }

            // When IsClosed is set, an open target has its last line's end snapped to the first
            // segment's first sampled point. changed is then true whether or not anything moved.
            if (IsClosed)
            {
                if (!polyline.IsClosed)
                {
                    if (polyline.Curve2ds.Last() is Line2d l2d) //因为创建多段线的时候第0段前面的start做了闭合处理，所以 为保证IsClosed为true的坐标合理性最后一段线终点是第0段起点
                    {
                        l2d.End = polyline.Curve2ds.First().GetPoints(1, 1).First();
                    }
                }
                changed = true;
            }
            return changed;
        }

        public override ParamCurve Clone()
        {
            return new ParamPolyLinePArr
            {
                BasePoint = BasePoint.Clone(),
                Points = Points.Clone(),
                IsClosed = IsClosed
            };
        }

        public override bool Equals(ParamCurve other)
        {
            ParamPolyLinePArr ot = other as ParamPolyLinePArr;
            // Runs over the other list's count once both counts match.
            if (Points.Count != ot.Points.Count) return false;
            for (int i = 0; i < ot.Points.Count; i++)
            {
                if (!ParamVector.EQ(Points[i], ot.Points[i])) return false;
            }
            if (IsClosed != ot.IsClosed) return false;
            return true;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Keys match those FromDictionary reads: Points and IsClosed.
            dict = base.ToDictionary(dict);
            dict.Add("Points", Points);
            dict.Add(nameof(IsClosed), IsClosed);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Points = props.GetObjects<List<ParamVector>, ParamVector>(nameof(Points));
            IsClosed = props.GetBool(nameof(IsClosed));
        }

    }
}
