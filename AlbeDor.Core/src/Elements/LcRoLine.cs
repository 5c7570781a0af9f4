/*
 * Stores an element as a list of segments, each holding a Start, an End and a Second point, and
 * carries that list through cloning and serialization. Copy makes new segments with copied points,
 * and Clone works with or without a Document. The nested segment type writes and reads its three
 * points under their own names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcRoLine : LcElement
    {
        /// <summary>
        /// May be null; Copy keeps a null list as null.
        /// </summary>
        public List<RolineSegment> Segments;

        public LcRoLine() : base()
        {
            Type = BuiltinElementType.RoLine;
        }

        public LcRoLine(List<RolineSegment> Segments) : this()
        {
            this.Segments = Segments;
        }

        public override LcElement Clone()
        {
            // Without a Document the copy is made with new and is not initialised.
            var clone = Document != null ? Document.CreateObject<LcRoLine>() : new LcRoLine();
            clone.Copy(this);
            if (Document != null)
                clone.Initilize(Document);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var source = (LcRoLine)src;
            // The segments and their points are copied, so changing the segments of one element
            // leaves the other as it is.
            Segments = source.Segments?.Select(s => new RolineSegment { Start = s.Start?.Clone(), End = s.End?.Clone(), Second = s.Second?.Clone() }).ToList();
        }

        public override Box2 GetBoundingBox()
        {
            // The box spans only the first segment's Start and the last segment's End, so other
            // points, Second included, do not widen it. At least one segment is needed: with an
            // empty list FirstOrDefault returns null and reading Start throws.
            return new Box2().SetFromPoints(Segments.FirstOrDefault().Start, Segments.LastOrDefault().End);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Segments), Segments);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Segments = props.GetObjects<List<RolineSegment>, LcRoLine.RolineSegment>(nameof(Segments));
        }

        public class RolineSegment : IConvertDictionary
        {
            public Vector2 Start;
            public Vector2 End;
            public Vector2 Second;

            public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
            {
                // Creates a dictionary when none is given; with a given dictionary, Add throws if
                // one of these keys is already present.
                dict = dict ?? new Dictionary<string, PropertyObject>();
                dict.Add(nameof(Start), Start);
                dict.Add(nameof(End), End);
                dict.Add(nameof(Second), Second);
                return dict;
            }

            public void FromDictionary(Dictionary<string, PropertyObject> props)
            {
                Start = props.GetVector2(nameof(Start));
                End = props.GetVector2(nameof(End));
                Second = props.GetVector2(nameof(Second));
            }
        }
    }
}
