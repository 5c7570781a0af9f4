using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// The geometry of JOIN: which objects it takes and how the collected objects become one.
    /// Collinear lines become one line, arcs on one circle one arc, and otherwise the objects whose
    /// ends meet the source's ends are chained into one polyline. "L" closes an arc into a circle
    /// and an elliptical arc into a full ellipse.
    /// </summary>
    public static class JoinActionManager
    {
        private const double Tolerance = 1e-6;

        /// <summary>
        /// JOIN takes lines, arcs, elliptical arcs and open polylines.
        /// </summary>
        public static bool JoinElements(LcElement element)
        {
            if (element is LcLine || element is LcArc)
            {
                return true;
            }
            if (element is LcEllipse ellipse)
            {
                return !IsFullTurn(ellipse.StartAngle, ellipse.EndAngle);
            }
            if (element is LcPolyLine polyLine)
            {
                return !polyLine.IsClosed;
            }
            return false;
        }

        /// <summary>
        /// Returns the joined objects; removed gets the objects they replace. No temporary objects
        /// are made, so temporary comes back empty.
        /// </summary>
        public static List<LcElement> MergeNearestEle(List<LcElement> mergeEles, IEnumerable<LcElement> spaceElements, string cmd,
            LcElement source, DocumentRuntime docRt, out List<LcElement> removed, out List<LcElement> temporary)
        {
            removed = new List<LcElement>();
            temporary = new List<LcElement>();
            var result = new List<LcElement>();
            var doc = docRt.Document;
            source = source ?? mergeEles.FirstOrDefault();
            if (source == null)
            {
                return result;
            }

            if (cmd == "L")
            {
                if (source is LcArc arc)
                {
                    var circle = doc.CreateObject<LcCircle>();
                    circle.Curve = new Circle2d(arc.Center.Clone(), arc.Radius);
                    CopyStyle(source, circle);
                    result.Add(circle);
                    removed.Add(source);
                }
                else if (source is LcEllipse ellipse && !IsFullTurn(ellipse.StartAngle, ellipse.EndAngle))
                {
                    var full = (LcEllipse)ellipse.Clone();
                    full.StartAngle = 0;
                    full.EndAngle = Math.PI * 2;
                    result.Add(full);
                    removed.Add(source);
                }
                return result;
            }

            var others = mergeEles.Where(e => e != source && spaceElements.Contains(e)).ToList();
            if (others.Count == 0)
            {
                return result;
            }

            if (source is LcLine srcLine && others.All(e => e is LcLine l && IsCollinear(srcLine, l)))
            {
                var dir = (srcLine.End - srcLine.Start).Normalize();
                var points = others.Cast<LcLine>().SelectMany(l => new[] { l.Start, l.End }).Concat(new[] { srcLine.Start, srcLine.End }).ToList();
                var min = points.OrderBy(p => Vector2.Dot(p - srcLine.Start, dir)).First();
                var max = points.OrderBy(p => Vector2.Dot(p - srcLine.Start, dir)).Last();
                var line = doc.CreateObject<LcLine>();
                line.Curve = new Line2d(min.Clone(), max.Clone());
                CopyStyle(source, line);
                result.Add(line);
                removed.Add(source);
                removed.AddRange(others);
                return result;
            }

            if (source is LcArc srcArc && others.All(e => e is LcArc a && IsCocircular(srcArc, a)))
            {
                var (start, _) = CounterClockwise(srcArc.Arc);
                double reach = 0;
                foreach (var a in others.Cast<LcArc>().Concat(new[] { srcArc }))
                {
                    var (s, e) = CounterClockwise(a.Arc);
                    reach = Math.Max(reach, Normalize(s - start) + Normalize(e - s));
                }
                LcElement joined;
                if (reach >= Math.PI * 2 - Tolerance)
                {
                    var circle = doc.CreateObject<LcCircle>();
                    circle.Curve = new Circle2d(srcArc.Center.Clone(), srcArc.Radius);
                    joined = circle;
                }
                else
                {
                    var arc = doc.CreateObject<LcArc>();
                    arc.Curve = new Arc2d(start, start + reach, srcArc.Center.Clone(), srcArc.Radius, false);
                    joined = arc;
                }
                CopyStyle(source, joined);
                result.Add(joined);
                removed.Add(source);
                removed.AddRange(others);
                return result;
            }

            // Chain: the source's curves, then any object whose end meets either end of the chain,
            // until no more attach.
            var chain = Segments(source);
            if (chain == null)
            {
                return result;
            }
            var pending = others.Where(e => Segments(e) != null).ToList();
            var attached = new List<LcElement>();
            bool grown = true;
            while (grown && pending.Count > 0)
            {
                grown = false;
                foreach (var ele in pending.ToList())
                {
                    var segs = Segments(ele);
                    var chainStart = StartOf(chain[0]);
                    var chainEnd = EndOf(chain[chain.Count - 1]);
                    var segStart = StartOf(segs[0]);
                    var segEnd = EndOf(segs[segs.Count - 1]);
                    if (Near(chainEnd, segStart))
                    {
                        chain.AddRange(segs);
                    }
                    else if (Near(chainEnd, segEnd))
                    {
                        chain.AddRange(Reversed(segs));
                    }
                    else if (Near(chainStart, segEnd))
                    {
                        chain.InsertRange(0, segs);
                    }
                    else if (Near(chainStart, segStart))
                    {
                        chain.InsertRange(0, Reversed(segs));
                    }
                    else
                    {
                        continue;
                    }
                    pending.Remove(ele);
                    attached.Add(ele);
                    grown = true;
                }
            }
            if (attached.Count == 0)
            {
                return result;
            }

            var polyline2d = new Polyline2d { Curve2ds = chain, LineWidths = chain.Select(_ => (0.0, 0.0)).ToList() };
            polyline2d.IsClosed = Near(StartOf(chain[0]), EndOf(chain[chain.Count - 1]));
            var polyLine = doc.CreateObject<LcPolyLine>();
            polyLine.Curve = polyline2d;
            CopyStyle(source, polyLine);
            result.Add(polyLine);
            removed.Add(source);
            removed.AddRange(attached);
            return result;
        }

        private static void CopyStyle(LcElement from, LcElement to)
        {
            to.Layer = from.Layer;
            to.Color = from.Color;
            to.LineType = from.LineType;
            to.LineWeight = from.LineWeight;
        }

        /// <summary>
        /// The line and arc segments of an object, cloned; null when the object has others.
        /// </summary>
        private static List<Curve2d> Segments(LcElement element)
        {
            List<Curve2d> segs = null;
            if (element is LcLine line)
            {
                segs = new List<Curve2d> { new Line2d(line.Start.Clone(), line.End.Clone()) };
            }
            else if (element is LcArc arc)
            {
                segs = new List<Curve2d> { arc.Arc.Clone() };
            }
            else if (element is LcPolyLine polyLine && !polyLine.IsClosed)
            {
                segs = polyLine.PolyLine.Curve2ds.Select(c => c.Clone()).ToList();
            }
            if (segs == null || segs.Count == 0 || segs.Any(c => !(c is Line2d) && !(c is Arc2d)))
            {
                return null;
            }
            return segs;
        }

        private static List<Curve2d> Reversed(List<Curve2d> segs)
        {
            var list = segs.Select(c => c.Reverse()).ToList();
            list.Reverse();
            return list;
        }

        private static Vector2 StartOf(Curve2d c) => c is Line2d l ? l.Start : ((Arc2d)c).Startp;

        private static Vector2 EndOf(Curve2d c) => c is Line2d l ? l.End : ((Arc2d)c).Endp;

        private static bool Near(Vector2 a, Vector2 b) => Vector2.Distance(a, b) <= Tolerance;

        private static bool IsCollinear(LcLine a, LcLine b)
        {
            var dir = (a.End - a.Start).Normalize();
            double Off(Vector2 p)
            {
                var v = p - a.Start;
                return Math.Abs(v.X * dir.Y - v.Y * dir.X);
            }
            return Off(b.Start) <= Tolerance && Off(b.End) <= Tolerance;
        }

        private static bool IsCocircular(LcArc a, LcArc b) =>
            Near(a.Center, b.Center) && Math.Abs(a.Radius - b.Radius) <= Tolerance;

        /// <summary>
        /// Start and end angle of the arc read counter-clockwise.
        /// </summary>
        private static (double Start, double End) CounterClockwise(Arc2d arc) =>
            arc.IsClockwise ? (arc.EndAngle, arc.StartAngle) : (arc.StartAngle, arc.EndAngle);

        private static double Normalize(double angle)
        {
            var twoPi = Math.PI * 2;
            angle %= twoPi;
            return angle < 0 ? angle + twoPi : angle;
        }

        private static bool IsFullTurn(double start, double end) => Math.Abs(Math.Abs(end - start) - Math.PI * 2) <= Tolerance;
    }
}
