/*
 * Stores an arc dimension as a centre, radius, start angle and angle value, with separate letters
 * for the radius and the angle that default to "R" and "A". The parameterless constructor sets the
 * element type, and the geometry constructor chains to it. Clone copies into a new instance, and
 * the dictionary pair extends what the base class writes and reads.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core.Elements
{
    public class LcDimArc3 : LcDimension3
    {
        public Vector2 Center { get; set; }
        public double AngleValue { get; set; }
        public double Radius { get; set; }
        public string LetterRadius { get; set; } = "R";
        public string LetterAngle { get; set; } = "A";
        public double StartAngle { get; set; }
        public LcDimArc3()
        {
            Type = BuiltinElementType.DimArcObject3;
        }
        public LcDimArc3(double angleValue, Vector2 center, double radius, double startAngle) : this()
        {
            AngleValue = angleValue;
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // A source of another type leaves element null, so the following assignment throws
            // after the base fields have been copied.
            LcDimArc3 element = src as LcDimArc3;
            Center = element.Center;
            AngleValue = element.AngleValue;
            Radius = element.Radius;
            StartAngle = element.StartAngle;
            LetterAngle = element.LetterAngle;
            LetterRadius = element.LetterRadius;
        }
        public override LcElement Clone()
        {
            var result = new LcDimArc3();
            result.Copy(this);
            return result;
        }
        /// <summary>
        /// The six keys are literals that match the nameof names FromDictionary reads; renaming a
        /// property without changing its key here breaks loading.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Center", Center);
            dict.Add("AngleValue", AngleValue);
            dict.Add("Radius", Radius);
            dict.Add("StartAngle", StartAngle);
            dict.Add("LetterRadius", LetterRadius);
            dict.Add("LetterAngle", LetterAngle);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Center = props.GetVector2(nameof(Center));
            AngleValue = props.GetDouble(nameof(AngleValue));
            Radius = props.GetDouble(nameof(Radius));
            StartAngle = props.GetDouble(nameof(StartAngle));
            LetterRadius = props.GetString(nameof(LetterRadius));
            LetterAngle = props.GetString(nameof(LetterAngle));
        }
    }
}
