/*
 * Represents a planar section outline as an outer loop of line and arc segments plus any number of
 * inner loops held in InnerSegments. Lines contribute their endpoints, and arcs are sampled into
 * points or chords using the count from GetArcDiv. Those samples drive both the extent and the
 * window selection tests. ResetSegments caches the extent in min and max from the outer loop only,
 * and GetBoundingBox recomputes it on every call so it follows translations. Serialization writes
 * the two segment lists by name and reads them back, and LcSectionCollection indexes sections by
 * Uuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlbeDor.Core.Elements;

using static AlbeDor.MathLib.VectorExt;

namespace AlbeDor.Core.Elements
{
    public class LcSection : LcCurve2d
    {
        public String Uuid { get; set; }
        public String Name { get; set; }
        public List<MathLib.Curve2d> Segments { get; set; } = new List<MathLib.Curve2d>();
        /// <summary>
        /// Each inner list is one inner loop; translation, copying, hit tests and serialization
        /// walk every loop, but the extent computed by ResetSegments ignores them.
        /// </summary>
        public List<List<MathLib.Curve2d>> InnerSegments { get; set; } = new List<List<MathLib.Curve2d>>();

        /// <summary>
        /// Extent cache written only by ResetSegments; it stays at the default vectors until a
        /// non-empty outer loop has been measured.
        /// </summary>
        private MathLib.Vector2 min = new MathLib.Vector2();
        private MathLib.Vector2 max = new MathLib.Vector2();

        public LcSection() : base()
        {
            Type = BuiltinElementType.Section;
            // The base Curve is a zero-length line at the origin; the section's geometry is kept
            // in Segments and InnerSegments instead.
            Curve = new MathLib.Line2d(new MathLib.Vector2(), new MathLib.Vector2());
        }

        /// <summary>
        /// IsClosed is not stored; the given segments become the outer loop and ResetSegments
        /// computes the extent from them.
        /// </summary>
        public LcSection(bool IsClosed, List<MathLib.Curve2d> _segments) : this()
        {
            Segments = _segments;
            ResetSegments();
        }

        /// <summary>
        /// Moves every outer and inner segment in place; min and max are not updated here, but
        /// GetBoundingBox recomputes them.
        /// </summary>
        public override void Translate(MathLib.Vector2 vector)
        {
            foreach (var n in Segments) n.Translate(vector);
            foreach (var n in InnerSegments) foreach (var m in n) m.Translate(vector);
        }
        public override void Translate(double dx, double dy) 
        {
            foreach (var n in Segments) n.Translate(dx, dy);
            foreach (var n in InnerSegments) foreach (var m in n) m.Translate(dx, dy);
        }
        /// <summary>
        /// Gathers all outer-loop points (line endpoints plus sampled arc points) and takes
        /// component-wise minima and maxima. An empty outer loop returns early and keeps the
        /// previous extent. Any segment that is not a Line2d is handled as an Arc2d.
        /// </summary>
        public void ResetSegments()
        {
            if (Segments.Count == 0) return;
            var points = Segments.SelectMany(n =>
            {
                if(n is MathLib.Line2d line2d)
                    return new List<MathLib.Vector2>() { line2d.Start, line2d.End };
                else 
                {
                    var arc2d = n as MathLib.Arc2d;
                    return arc2d.GetPoints(GetArcDiv(arc2d)).ToList();
                }
            }).ToList();
            min = new MathLib.Vector2(points.Min(n => n.X), points.Min(n => n.Y));
            max = new MathLib.Vector2(points.Max(n => n.X), points.Max(n => n.Y));
        }
        private int GetArcDiv(MathLib.Arc2d arc)
        {
            // The sample count grows with arc length: the sweep in radians, measured in the arc's
            // own direction, times the radius, divided by 10 and rounded up. For example, radius
            // 1000 with sweep π gives ceil(314.16) = 315, while radius 100 with sweep π/2 gives
            // 16, which is raised to the minimum of 32.
            var div = (int)Math.Ceiling(normalize(arc.IsClockwise ? arc.StartAngle - arc.EndAngle : arc.EndAngle - arc.StartAngle) * arc.Radius / 10);
            div = div < 32 ? 32 : div;
            return div;
        }
        /// <summary>
        /// Wraps an angle into 0 to 2π by whole turns. Exactly 2π stays 2π, so a full-turn sweep
        /// does not collapse to zero. For example, a clockwise arc from 0 to π/2 gives 0 − π/2 =
        /// −π/2, which becomes 3π/2.
        /// </summary>
        private double normalize(double angle)
        {
            while (angle < 0) angle += 2 * Math.PI;
            while (angle > 2 * Math.PI) angle -= 2 * Math.PI;
            return angle;
        }
        public override LcElement Clone()
        {
            // Copy deep-copies the segments into the new section, and Initilize binds it to this
            // element's document.
            var newLine = new LcSection();
            newLine.Copy(this);
            newLine.Initilize(this.Document);
            return newLine;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcSection = (LcSection)src;
            // Segments are cloned one by one, so the copy can be moved or edited without changing
            // the source section.
            Segments = srcSection.Segments.Select(n => n.Clone()).ToList();
            InnerSegments = srcSection.InnerSegments.Select(n => n.Select(m => m.Clone()).ToList()).ToList();
        }
        public override MathLib.Box2 GetBoundingBox()
        {
            // The extent is recomputed on each call rather than read from the cache, so the box
            // reflects any earlier Translate.
            ResetSegments();
            return new MathLib.Box2(min, max);
        }
        public override MathLib.Box2 GetBoundingBox(MathLib.Matrix3 matrix)
        {
            // All four corners are transformed, so under a rotation the box still encloses the
            // shape.
            return GetBoundingBox().ToPolygon(matrix).BoundingBox;
        }
        public override bool IntersectWithBox(MathLib.Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // A cheap rejection on the cached BoundingBox runs before any segment test. After
            // that, the method returns true at the first outer segment, inner segment or arc chord
            // that meets the window polygon.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;
            for (int i = 0; i < Segments.Count; i++)
            {
                var c = Segments[i];
                if(c is MathLib.Line2d line2d)
                {
                    // Straight outer segments use PolygonWithLine and count any non-null result as
                    // a hit; arcs and inner segments use the boolean IsPolygonWithLine instead.
                    if (MathLib.Intersect2d.PolygonWithLine(testPoly.Points, line2d.Start, line2d.End) != null)
                        return true;
                }
                else
                {
                    var arc2d = c as MathLib.Arc2d;
                    // The arc is replaced by its sampled polyline, and each consecutive pair of
                    // points is tested as a chord.
                    var arcPoints = arc2d.GetPoints(GetArcDiv(arc2d));
                    for (int ii = 1; ii < arcPoints.Count(); ++ii)
                    {
                        if (MathLib.Intersect2d.IsPolygonWithLine(testPoly.Points, arcPoints[ii - 1], arcPoints[ii]))
                            return true;
                    }
                }

            }
            // Inner loops are tested the same way, so a window touching only an inner loop still
            // selects the section.
            for (int i = 0; i < InnerSegments.Count; i++)
            {
                foreach(var c in InnerSegments[i])
                {
                    if (c is MathLib.Line2d line2d)
                    {
                        if (!MathLib.Intersect2d.IsPolygonWithLine(testPoly.Points, line2d.Start, line2d.End))
                            continue;
                        return true;
                    }
                    else
                    {
                        var arc2d = c as MathLib.Arc2d;
                        var arcPoints = arc2d.GetPoints(GetArcDiv(arc2d));
                        for (int ii = 1; ii < arcPoints.Count(); ++ii)
                        {
                            if (MathLib.Intersect2d.IsPolygonWithLine(testPoly.Points, arcPoints[ii - 1], arcPoints[ii]))
                                return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The element counts as inside only if every segment or arc chord of the outer loop and
        /// the holes lies within the window.
        /// </summary>
        public override bool IncludedByBox(MathLib.Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // A section whose box misses the window's box cannot lie inside it, so false is
            // returned before any containment check.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;
            for (int i = 0; i < Segments.Count; i++)
            {
                var c = Segments[i];
                if (c is MathLib.Line2d line2d)
                {
                    if (!MathLib.Polygon2d.ContainLine(testPoly.Points, line2d.Start, line2d.End))
                        return false;
                }
                else
                {
                    var arc2d = c as MathLib.Arc2d;
                    var arcPoints = arc2d.GetPoints(GetArcDiv(arc2d));
                    for (int ii = 1; ii < arcPoints.Count(); ++ii)
                    {
                        if (!MathLib.Polygon2d.ContainLine(testPoly.Points, arcPoints[ii - 1], arcPoints[ii]))
                            return false;
                    }
                }
            }
            for (int i = 0; i < InnerSegments.Count; i++)
            {
                foreach (var c in InnerSegments[i])
                {
                    if (c is MathLib.Line2d line2d)
                    {
                        if (MathLib.Polygon2d.ContainLine(testPoly.Points, line2d.Start, line2d.End))
                            continue;
                        return false;
                    }
                    else
                    {
                        var arc2d = c as MathLib.Arc2d;
                        var arcPoints = arc2d.GetPoints(GetArcDiv(arc2d));
                        for (int ii = 1; ii < arcPoints.Count(); ++ii)
                        {
                            if (!MathLib.Polygon2d.ContainLine(testPoly.Points, arcPoints[ii - 1], arcPoints[ii]))
                                return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Writes the two segment lists under fixed keys that FromDictionary reads back.
        /// </summary>
        public override Dictionary<String, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Uuid", Uuid);
            dict.Add("Name", Name);
            dict.Add("Segments", Segments);
            dict.Add("InnerSegments", InnerSegments);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Uuid = props.GetString("Uuid");
            Name = props.GetString("Name");
            Segments = props.GetCurve2dArray<List<MathLib.Curve2d>>("Segments");
            // Each stored inner entry becomes one list of curves via ToCurve2d, and an entry whose
            // value is not a non-empty list becomes an empty loop. Loops are appended to the
            // current InnerSegments, and a missing key leaves it as it is.
            if (props.ContainsKey("InnerSegments"))
            {
                List<PropertyObject> propsList = props.GetValue<List<PropertyObject>>("InnerSegments");
                if (propsList != null && propsList.Count > 0)
                {
                    foreach (PropertyObject prop in propsList)
                    {
                        List<MathLib.Curve2d> innerSegments = new List<MathLib.Curve2d>();
                        List<PropertyObject> curve2dProps = prop.Value as List<PropertyObject>;
                        if (curve2dProps != null && curve2dProps.Count > 0)
                        {
                            foreach (PropertyObject curveProp in curve2dProps)
                            {
                                var curve = curveProp.ToCurve2d();
                                innerSegments.Add(curve);
                            }
                        }
                        InnerSegments.Add(innerSegments);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Sections are looked up by Uuid; inserting a second section with the same Uuid throws
    /// ArgumentException, as KeyedCollection does for duplicate keys.
    /// </summary>
    public class LcSectionCollection : System.Collections.ObjectModel.KeyedCollection<string, LcSection>
    {
        protected override string GetKeyForItem(LcSection item)
        {
            return item.Uuid;
        }
    }
}
