/*
 * A chained length dimension that keeps its points as a plain list of 2D vectors, together with a
 * label letter and an offset distance. Copy and the dictionary methods carry these alongside the
 * base dimension state.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcDimLineArray3 : LcDimension3
    {
        public List<Vector2> Vectors { get; set; }

        public string Letter { get; set; } = "L";

        public double Distance { get; set; } = 120;
        public LcDimLineArray3()
        {
            Type = BuiltinElementType.DimLineArrayObject3;
        }

        public LcDimLineArray3(List<Vector2> vectors) : this()
        {
            // The list passed in is stored by reference, not duplicated.
            Vectors = vectors;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var p = (LcDimLineArray3)src;
            // The list is copied from the source, so each element keeps its own vectors.
            Vectors = p.Vectors == null ? null : new List<Vector2>(p.Vectors);
            Distance = p.Distance;
            Letter = p.Letter;
        }
        public override LcElement Clone()
        {
            var ele = new LcDimLineArray3();
            ele.Copy(this);
            return ele;
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Distance", Distance);
            // Written under the key that FromDictionary reads back with GetList<Vector2>.
            dict.Add("Vectors", Vectors);
            dict.Add("Letter", Letter);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Vectors = props.GetList<Vector2>("Vectors");
            Distance = props.GetDouble("Distance");
            Letter = props.GetString("Letter");
        }
    }
}
