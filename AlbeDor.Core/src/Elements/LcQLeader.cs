/*
 * Stores a quick leader as a list of segments plus arrow points, and keeps only the first
 * segment's start and the last segment's end in Start and End. Bounding boxes and box hit tests
 * use just that straight Start–End line. Start and End serialize with the short JSON names "S" and
 * "E", and the element and each segment convert to and from property dictionaries with matching
 * keys.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlbeDor.Core.Elements
{
    public class LcQLeader : LcElement
    {
        [JsonInclude, JsonPropertyName("S"), JsonConverter(typeof(Vector2dConverter))]
        public Vector2 Start;

        [JsonInclude, JsonPropertyName("E"), JsonConverter(typeof(Vector2dConverter))]
        public Vector2 End;

        public List<QleaderSegment> Segments;
        public List<Vector2> ArrowPoints;

        public LcQLeader()
        {
            Type = BuiltinElementType.QLeader;
        }

        /// <summary>
        /// Start and End come from the first and last segments; an empty list makes FirstOrDefault
        /// return null, and reading Start from it throws.
        /// </summary>
        public LcQLeader(List<QleaderSegment> Segments, List<Vector2> ArrowPoints) : this()
        {
            this.Segments = Segments;
            this.ArrowPoints = ArrowPoints;

            Start = this.Segments.FirstOrDefault().Start;
            End = this.Segments.LastOrDefault().End;
        }

        /// <summary>
        /// Only Start and End count, so segments lying between them do not widen the box.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            return new Box2(null, null).SetFromPoints(new Vector2[] { Start, End });
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            return new Box2(null, null).SetFromPoints(new Vector2[] { matrix.MultiplyPoint(Start), matrix.MultiplyPoint(End) });
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Quick rejection: boxes that do not overlap mean no hit.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // Hit when the Start–End line crosses the polygon's edges or lies inside it.
            return Intersect2d.IsPolygonWithLine(testPoly.Points, Start, End) || Polygon2d.ContainLine(testPoly.Points, Start, End);

        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            return Polygon2d.ContainLine(testPoly.Points, Start, End);
        }

        public override LcElement Clone()
        {
            // Unlike the polyline, this works without a document, and the clone is initialized
            // only when a document exists.
            var clone = Document != null ? Document.CreateObject<LcQLeader>() : new LcQLeader();
            clone.Copy(this);
            if (Document != null)
                clone.Initilize(Document);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var qleader = (LcQLeader)src;
            // The lists and points are assigned by reference, so the copy shares them with the
            // source.
            Segments = qleader.Segments;
            ArrowPoints = qleader.ArrowPoints;
            Start = qleader.Start;
            End = qleader.End;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add(nameof(Start), Start);
            dict.Add(nameof(End), End);
            dict.Add(nameof(ArrowPoints), ArrowPoints);
            dict.Add(nameof(Segments), Segments);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            Start = props.GetVector2(nameof(Start));
            End = props.GetVector2(nameof(End));
            ArrowPoints = props.GetVector2Array<List<Vector2>>(nameof(ArrowPoints));
            Segments = props.GetObjects<List<QleaderSegment>, QleaderSegment>(nameof(Segments));
        }

        /// <summary>
        /// A segment record that converts itself to and from a property dictionary, so GetObjects
        /// can rebuild the Segments list.
        /// </summary>
        public class QleaderSegment : IConvertDictionary
        {
            public Vector2 Start;
            public Vector2 End;
            public double StartAngle;
            public double EndAngle;

            public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
            {
                dict = dict ?? new Dictionary<string, PropertyObject>();

                dict.Add(nameof(Start), Start);
                dict.Add(nameof(End), End);
                dict.Add(nameof(StartAngle), StartAngle);
                dict.Add(nameof(EndAngle), EndAngle);

                return dict;
            }

            public void FromDictionary(Dictionary<string, PropertyObject> props)
            {
                Start = props.GetVector2(nameof(Start));
                End = props.GetVector2(nameof(End));
                StartAngle = props.GetDouble(nameof(StartAngle));
                EndAngle = props.GetDouble(nameof(EndAngle));
            }
        }
    }
}
