/*
 * Stores a circle dimension as a centre, radius and angle, with a letter defaulting to "D" and a
 * distance defaulting to 300. Clone goes through Copy, which takes all five values, and the
 * dictionary pair writes and reads the same five keys.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core.Elements
{
    public class LcDimCircle3 : LcDimension3
    {
        public Vector2 Center { get; set; }
        public double Radius { get; set; }
        public double Angle { get; set; }
        public string Letter { get; set; } = "D";
        public double Distance { get; set; } = 300;
        public LcDimCircle3()
        {
            Type = BuiltinElementType.DimCircleObject3;
        }
        /// <summary>
        /// Angle becomes 45 only through this constructor's default; the parameterless constructor
        /// leaves it at 0, and Distance stays 300 in both.
        /// </summary>
        public LcDimCircle3(Vector2 center, double radius, double angle = 45) : this()
        {
            Center = center;
            Radius = radius;
            Angle = angle;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // Copy expects an LcDimCircle3; any other source makes element null, so the next line
            // throws.
            LcDimCircle3 element = src as LcDimCircle3;
            Center = element.Center;
            Letter = element.Letter;
            Radius = element.Radius;
            Distance = element.Distance;
            Angle = element.Angle;
        }
        public override LcElement Clone()
        {
            var result = new LcDimCircle3();
            result.Copy(this);
            return result;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Center", Center);
            dict.Add("Angle", Angle);
            dict.Add("Radius", Radius);
            dict.Add("Distance", Distance);
            dict.Add("Letter", Letter);
            return dict;
        }

        /// <summary>
        /// Letter and Distance are overwritten from the dictionary, so their initialiser defaults
        /// do not carry through a load.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Center = props.GetVector2(nameof(Center));
            Angle = props.GetDouble(nameof(Angle));
            Radius = props.GetDouble(nameof(Radius));
            Distance = props.GetDouble(nameof(Distance));
            Letter = props.GetString(nameof(Letter));
        }
    }
}
