/*
 * One segment of a chained dimension, holding its measured value, text placement, leader end, and
 * prefix and suffix text; the owning dimension formats the displayed value. It converts to and
 * from a property dictionary. Reading applies only the keys present, so a partial dictionary
 * leaves every other field as it was. Writing skips null text and position fields but always
 * includes IsLocked, Origin and Value.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 标注的子段
    /// </summary>
    public sealed class LcDimensionSegement : IConvertDictionary
    {
        /// <summary>
        /// Must be set before ValueString is read, because ValueString calls
        /// Dimension.GetValueString. It is not part of the dictionary.
        /// </summary>
        public LcDimension3 Dimension { get; set; }
        public string Above { get; set; }
        public string Below { get; set; }
        public bool IsLocked { get; set; }
        public Vector3 LeaderEndPosition { get; set; }
        //相对refarray起点的原点
        public Vector3 Origin { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        /// <summary>
        /// 文本显示位置
        /// </summary>
        public Vector3 TextPosition { get; set; }
        /// <summary>
        /// LcLinearDimension3.SetParamValue compares this with a requested value to work out how
        /// far the following references move, then overwrites it with the new value.
        /// </summary>
        public double Value { get; set; }
        public string ValueOverride { get; set; }
        /// <summary>
        /// 获取带前缀、后缀的数字字面值
        /// 参考：https://help.autodesk.com/view/ACDLT/2023/CHS/?guid=GUID-1F77A5FB-2AA7-4F25-9A2B-44F095FD4DEE
        /// </summary>
        public string ValueString => Dimension.GetValueString(Value);
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Each key is optional, and a missing key keeps the field's current value.
            if(props.ContainsKey("Above"))
            {
                Above = props.GetString("Above");
            }
            if(props.ContainsKey("Below"))
            {
                Below = props.GetString("Below");
            }
            if(props.ContainsKey("IsLocked"))
            {
                IsLocked = props.GetBool("IsLocked");
            }
            if(props.ContainsKey("LeaderEndPosition"))
            {
                LeaderEndPosition = props.GetVector3("LeaderEndPosition");
            }
            if(props.ContainsKey("TextPosition"))
            {
                TextPosition = props.GetVector3("TextPosition");
            }
            if(props.ContainsKey("Origin"))
            {
                Origin = props.GetVector3("Origin");
            }
            if(props.ContainsKey("Prefix"))
            {
                Prefix = props.GetString("Prefix");
            }
            if(props.ContainsKey("Suffix"))
            {
                Suffix = props.GetString("Suffix");
            }
            if(props.ContainsKey("Value"))
            {
                Value = props.GetDouble("Value");
            }
            if(props.ContainsKey("ValueOverride"))
            {
                ValueOverride = props.GetString("ValueOverride");
            }
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // A dictionary supplied by the caller is filled in place, and Add throws if it already
            // holds one of these keys.
            dict = dict ?? new Dictionary<string, PropertyObject>();
            if(Above != null)
            {
                dict.Add("Above", Above);
            }
            if(Below != null)
            {
                dict.Add("Below", Below);
            }
            // Always written, so a dictionary produced here carries IsLocked even when it is
            // false.
            dict.Add("IsLocked", IsLocked);
            if(LeaderEndPosition != null)
            {
                dict.Add("LeaderEndPosition", LeaderEndPosition);
            }
            if(TextPosition != null)
            {
                dict.Add("TextPosition", TextPosition);
            }
            dict.Add("Origin", Origin);
            if(Prefix != null)
            {
                dict.Add("Prefix", Prefix);
            }
            if(Suffix != null)
            {
                dict.Add("Suffix", Suffix);
            }
            if(Value != null)
            {
                dict.Add("Value", Value);
            }
            if(ValueOverride != null)
            {
                dict.Add("ValueOverride", ValueOverride);
            }
            return dict;
        }
    }
}
