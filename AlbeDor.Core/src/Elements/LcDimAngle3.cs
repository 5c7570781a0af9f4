/*
 * Stores an angle dimension as a centre, radius, start angle and angle value, plus a letter and
 * flags for the start and end lines. The parameterless constructor sets the element type, and the
 * other constructor chains to it so every instance gets that type. Clone makes a fresh instance
 * and fills it through Copy. ToDictionary and FromDictionary write and read the same seven keys
 * after the base class has handled its own.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core.Elements
{
    public class LcDimAngle3 : LcDimension3
    {
        public Vector2 Center { get; set; }
        public double AngleValue { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public string Letter { get; set; } = "A";
        public bool HasStartLine { get; set; } = true;
        public bool HasEndLine { get; set; } = true;
        public LcDimAngle3()
        {
            Type = BuiltinElementType.DimAngleObject3;
        }
        /// <summary>
        /// Letter and both line flags keep their defaults ("A", true, true) here; only the geometry
        /// comes from the arguments.
        /// </summary>
        public LcDimAngle3(double angleValue, Vector2 center, double radius, double startAngle) : this()
        {
            AngleValue = angleValue;
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // src must be an LcDimAngle3: any other type makes element null, so the next line
            // throws after base.Copy has already run.
            LcDimAngle3 element = src as LcDimAngle3;
            Center = element.Center;
            AngleValue = element.AngleValue;
            Radius = element.Radius;
            StartAngle = element.StartAngle;
            HasStartLine = element.HasStartLine;
            HasEndLine = element.HasEndLine;
            Letter = element.Letter;
        }
        public override LcElement Clone()
        {
            var result = new LcDimAngle3();
            result.Copy(this);
            return result;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Letter", Letter);
            dict.Add("Center", Center);
            dict.Add("AngleValue", AngleValue);
            dict.Add("Radius", Radius);
            dict.Add("HasStartLine", HasStartLine);
            dict.Add("HasEndLine", HasEndLine);
            dict.Add("StartAngle", StartAngle);
            return dict;
        }

        /// <summary>
        /// Keys are read by nameof, so each must equal the literal string ToDictionary wrote, or
        /// the saved value will not be found on load.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Center = props.GetVector2(nameof(Center));
            AngleValue = props.GetDouble(nameof(AngleValue));
            Radius = props.GetDouble(nameof(Radius));
            StartAngle = props.GetDouble(nameof(StartAngle));
            Letter = props.GetString(nameof(Letter));
            HasStartLine = props.GetBool(nameof(HasStartLine));
            HasEndLine = props.GetBool(nameof(HasEndLine));
        }
    }
}
