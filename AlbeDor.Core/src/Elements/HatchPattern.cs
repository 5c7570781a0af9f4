/*
 * Holds a hatch pattern: its line families in pattern units, where it is placed in the drawing
 * (origin, angle, scale), and its type, style and fill settings. A pattern is built from library
 * data by ParseHatchPattern, or restored by FromDictionary, which reads back the keys ToDictionary
 * writes. RemoveScaleAndRotation changes a pattern's lines in place, turning drawing-unit values
 * into pattern units. Clone builds a new line list by passing each line through the
 * HatchPatternLine(line) constructor.
 */
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 填充图案: the line families of a pattern (in pattern units) and how they are placed in the
    /// drawing (origin, angle in radians, scale), with its type, style and fill kind.
    /// </summary>
    public class HatchPattern : IConvertDictionary
    {
        public string Name { get; set; }
        public string Description { get; set; } = string.Empty;
        public HatchType Type { get; set; } = HatchType.Predefined;
        public HatchStyle Style { get; set; } = HatchStyle.Normal;
        public HatchFillType Fill { get; set; } = HatchFillType.PatternFill;
        public Vector2 Origin { get; set; } = new Vector2();
        public double Angle { get; set; }
        public double Scale { get; set; } = 1;
        public List<HatchPatternLine> LineDefinitions { get; set; } = new List<HatchPatternLine>();

        public HatchPattern()
        {
        }

        public HatchPattern(string name, List<HatchPatternLine> lines, string description = "")
        {
            Name = name;
            // A null list becomes empty, because Clone, ToDictionary and RemoveScaleAndRotation
            // all enumerate LineDefinitions.
            LineDefinitions = lines ?? new List<HatchPatternLine>();
            Description = description ?? string.Empty;
        }

        /// <summary>A pattern from a library definition (lines copied), placed at the origin, unscaled.</summary>
        public static HatchPattern ParseHatchPattern(HatchPatternData data)
        {
            // Null PatternLines gives a pattern with no lines rather than a null list.
            var lines = data.PatternLines?.Select(l => new HatchPatternLine(l)).ToList() ?? new List<HatchPatternLine>();
            return new HatchPattern(data.PatternName, lines, data.PatternDescription);
        }

        /// <summary>
        /// Turns line families given in drawing units (already scaled by scale and turned by angle
        /// about origin) back into pattern units, so placing the pattern does not apply them twice.
        /// </summary>
        public static void RemoveScaleAndRotation(HatchPattern pattern, double scale, double angle, Vector2 origin)
        {
            // A zero scale returns with nothing changed, since every value below is divided by it;
            // a null pattern or line list is also skipped.
            if (pattern?.LineDefinitions == null || scale == 0)
                return;
            origin = origin ?? new Vector2();
            // Rotating by -angle undoes a rotation by angle. Example: angle π/2, scale 2, a base
            // point (0, 2) from origin gives cos 0 and sin -1, so x = (0·0 − 2·(−1))/2 = 1 and y =
            // (0·(−1) + 2·0)/2 = 0, which is (1, 0).
            double cos = Math.Cos(-angle), sin = Math.Sin(-angle);
            foreach (var line in pattern.LineDefinitions)
            {
                // The base point is a position, so origin is subtracted before rotating; the
                // offset below is a vector and is only rotated and scaled.
                double bx = line.BasePoint_X - origin.X, by = line.BasePoint_Y - origin.Y;
                line.BasePoint_X = (bx * cos - by * sin) / scale;
                line.BasePoint_Y = (bx * sin + by * cos) / scale;
                double ox = line.PatternOffset_X, oy = line.PatternOffset_Y;
                line.PatternOffset_X = (ox * cos - oy * sin) / scale;
                line.PatternOffset_Y = (ox * sin + oy * cos) / scale;
                // The angle is not wrapped to any range, so the result can go negative.
                line.LineAngle -= angle;
                // Every dash value is divided by scale, and its sign is kept.
                line.Dashes = line.Dashes.Select(d => d / scale).ToList();
            }
        }

        public HatchPattern Clone()
        {
            // Origin is copied through Clone when present, so the copy does not share the same
            // Vector2 object.
            return new HatchPattern(Name, LineDefinitions.Select(l => new HatchPatternLine(l)).ToList(), Description)
            {
                Type = Type,
                Style = Style,
                Fill = Fill,
                Origin = Origin?.Clone(),
                Angle = Angle,
                Scale = Scale,
            };
        }

        /// <summary>
        /// Keys are added with Dictionary.Add, so a passed-in dictionary that already holds any of
        /// these keys makes it throw. Enums are stored as ints.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("Name", Name);
            // An empty Description is left out; FromDictionary turns a missing key back into an
            // empty string.
            if (!string.IsNullOrEmpty(Description))
                dict.Add("Description", Description);
            dict.Add("Type", (int)Type);
            dict.Add("Style", (int)Style);
            dict.Add("Fill", (int)Fill);
            dict.Add("Origin", Origin ?? new Vector2());
            dict.Add("Angle", Angle);
            dict.Add("Scale", Scale);
            // Each line becomes a nested dictionary under the key names that FromDictionary reads
            // back.
            dict.Add("LineDefinitions", LineDefinitions.Select(l => new Dictionary<string, PropertyObject>
            {
                { "LineAngle", l.LineAngle.ToPropertyObject() },
                { "BasePoint_X", l.BasePoint_X.ToPropertyObject() },
                { "BasePoint_Y", l.BasePoint_Y.ToPropertyObject() },
                { "PatternOffset_X", l.PatternOffset_X.ToPropertyObject() },
                { "PatternOffset_Y", l.PatternOffset_Y.ToPropertyObject() },
                { "Dashes", l.Dashes.ToPropertyObject() },
            }).ToList());
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Name = props.GetString("Name");
            Description = props.ContainsKey("Description") ? props.GetString("Description") : string.Empty;
            Type = (HatchType)props.GetInt("Type");
            Style = (HatchStyle)props.GetInt("Style");
            Fill = (HatchFillType)props.GetInt("Fill");
            Origin = props.GetVector2("Origin") ?? new Vector2();
            Angle = props.GetDouble("Angle");
            // Only Description and Scale are checked for presence; a missing Scale falls back to
            // 1, the same as the property default.
            Scale = props.ContainsKey("Scale") ? props.GetDouble("Scale") : 1;
            LineDefinitions = props.GetList("LineDefinitions", p =>
            {
                // Each list element's Value is expected to be one of the nested line dictionaries
                // written by ToDictionary; a missing Dashes list becomes an empty one.
                var line = p?.Value as Dictionary<string, PropertyObject>;
                return new HatchPatternLine(
                    line.GetDouble("LineAngle"),
                    line.GetDouble("BasePoint_X"),
                    line.GetDouble("BasePoint_Y"),
                    line.GetDouble("PatternOffset_X"),
                    line.GetDouble("PatternOffset_Y"),
                    line.GetDoubleArray<List<double>>("Dashes") ?? new List<double>());
            }) ?? new List<HatchPatternLine>();
        }
    }
}
