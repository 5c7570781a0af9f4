/*
 * Stores a color as three string channels that can be cloned, compared and round-tripped through a
 * PropertyObject dictionary under the keys R, G and B.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Params
{
    public class ParamColor : IConvertDictionary
    {
        /// <summary>
        /// PropertyOrder numbers run opposite to declaration order, giving B, G, R the orders 0, 1,
        /// 2.
        /// </summary>
        [PropertyOrder(2)]
        public string R { get; set; } = "0";

        [PropertyOrder(1)]
        public string G { get; set; } = "0";

        [PropertyOrder(0)]
        public string B { get; set; } = "0";

        public ParamColor() { }

        internal ParamColor Clone()
        {
            return new ParamColor() { R = this.R, G = this.G, B = this.B };
        }

        public ParamColor(object r, object g, object b, object a)
        {
            this.R = Convert.ToString(r);
            this.G = Convert.ToString(g);
            this.B = Convert.ToString(b);
        }

        /// <summary>
        /// The reference check covers both the same instance and both null, and exactly one null
        /// gives false. Otherwise the channels compare as text, so "0" and "0.0" differ.
        /// </summary>
        internal static bool EQ(ParamColor a,ParamColor b)
        {
            if (a == b) return true;
            if (a == null && b != null
                 || a != null && b == null)
            {
                return false;
            }
            return a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            // Add throws if the dictionary passed in already holds any of these keys.
            dict.Add("R", this.R);
            dict.Add("G", this.G);
            dict.Add("B", this.B);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            this.R = props.GetString("R");
            this.G = props.GetString("G");
            this.B = props.GetString("B");
        }
    }
}
