/*
 * Holds a face's color, map and opacity as strings, labelled with Chinese display names for those
 * three. It supports copy, clone, value equality and a dictionary round-trip under the keys Color,
 * Map and Opacity.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Params
{
    public class ParamFaceMaterial:IConvertDictionary
    {
        [System.ComponentModel.DisplayName("颜色")]
        public string Color { get; set; } = "";

        [System.ComponentModel.DisplayName("贴图")]
        public string Map { get; set; } = "";

        [System.ComponentModel.DisplayName("不透明度")]
        public string Opacity { get; set; } = "";

        public ParamFaceMaterial Clone()
        {
            // Clone reuses Copy, so both follow the same field list.
            return new ParamFaceMaterial().Copy(this);
        }

        public override bool Equals(object obj)
        {
            // A null or a non-ParamFaceMaterial gives null here; the ?. calls then pass null to
            // string.Equals, which returns false.
            var fMaterial = obj as ParamFaceMaterial;
            if (this.Color.Equals(fMaterial?.Color)) 
            { 
                if(this.Map.Equals(fMaterial?.Map))
                    return this.Opacity.Equals(fMaterial?.Opacity);
            }
            return false;
        }

        /// <summary>
        /// Overwrites this instance and returns it, which lets Clone chain the call.
        /// </summary>
        public ParamFaceMaterial Copy(ParamFaceMaterial src)
        {
            this.Color = src.Color;
            this.Map = src.Map;
            this.Opacity = src.Opacity;
            return this;
        }

        /// <summary>
        /// Dictionary.Add throws if a passed-in dictionary already has any of these keys.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("Color", this.Color);
            dict.Add("Map", this.Map);
            dict.Add("Opacity", this.Opacity);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            this.Color = props.GetString("Color");
            this.Map = props.GetString("Map");
            this.Opacity = props.GetString("Opacity");
        }
    }
}
