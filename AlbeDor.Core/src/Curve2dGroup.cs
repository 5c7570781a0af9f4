/*
 * Holds cached 2D projection data and the 2D style it is drawn with. Curve2dGroup bundles a named
 * curve list with optional planes, hatches, elements, color, projection type and outer-loop hole
 * ranges. Curve2dGroupCollection clones a list of groups item by item. Curve2dGroup and
 * LcRenderStyle2d each write selected fields to a property dictionary with ToDictionary and read
 * them back with FromDictionary.
 */
using AlbeDor.MathLib;
using System;
using AlbeDor.Core.Elements;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace AlbeDor.Core
{
    /// <summary>
    /// 二维曲线组，用于缓存的二维投影数据
    /// </summary>
    public class Curve2dGroup:IConvertDictionary
    {
        public string Name;
        public ListEx<Curve2d> Curve2ds;
        /// <summary>
        /// 平面定义
        /// </summary>
        public List<(Plane, int, int)> Planes;
        /// <summary>
        /// 填充
        /// </summary>
        public ListEx<LcHatch> Hatchs;

        public ListEx<LcElement> Elements;

        public LcRenderStyle2d Style;

        public Color Color;
        public bool OnlyForHatch = false;
        public Dictionary<int,Range> OutLoopHoles;
        /// <summary>
        /// Builds new lists of cloned curves, hatches and elements, a new hole dictionary and a
        /// cloned color, while Style is shared with the source by reference.
        /// </summary>
        public Curve2dGroup Clone()
        {
            Curve2dGroup group = new Curve2dGroup()
            {
                Style = this.Style,
                Name = this.Name,
                ProjectionType=this.ProjectionType,
                OnlyForHatch = this.OnlyForHatch,
                PostAutoHatch = this.PostAutoHatch
            };
            group.Color = this.Color == null ? null : Color.Clone();
            group.Curve2ds = Curve2ds?.Select(c => c.Clone()).ToListEx();
            group.Hatchs = Hatchs?.Select(c => c.Clone() as LcHatch).ToListEx();
            group.Elements = Elements?.Select(c => c.Clone()).ToListEx();
            group.OutLoopHoles = OutLoopHoles?.ToDictionary(keyr => keyr.Key, keyr => keyr.Value);
            return group;
        }
        /// <summary>
        /// Default kept when FromDictionary finds no stored projection type.
        /// </summary>
        public ProjectionType ProjectionType = ProjectionType.ReadLine;
        public bool PostAutoHatch = true;
        /// <summary>
        /// Writes Name, Curve2ds and ProjectionType every time, and Style and Planes only when set.
        /// Dictionary.Add throws if a passed-in dictionary already holds one of these keys.
        /// ProjectionType is stored as the enum's description text.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict)
        {
            if (dict == null)
                dict = new Dictionary<string, PropertyObject>();
            dict.Add("Name", Name);
            if (Style != null)
                dict.Add("Style", Style);
            dict.Add("Curve2ds", Curve2ds);
            dict.Add("ProjectionType", EnumExtend<ProjectionType>.GetDescriptionByEnum(this.ProjectionType));

            if (Planes != null)
                dict.Add("Planes", Planes);
            return dict;
        }

        /// <summary>
        /// Reads back what ToDictionary writes; absent Style, Planes or ProjectionType leave the
        /// current values in place.
        /// </summary>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Name = props.GetString("Name");
            if (props.ContainsKey("Style"))
                Style = props.GetObject<LcRenderStyle2d>("Style");
            Curve2ds = props.GetCurve2dArray<ListEx<Curve2d>>("Curve2ds");
            var str = props.GetString("ProjectionType");
            if(str!=null)
                this.ProjectionType = EnumExtend<ProjectionType>.GetEnumValueByDescription(str);
            if (props.ContainsKey("Planes"))
            {
                // Each stored plane entry is parsed with System.Text.Json as Tuple<Plane, int,
                // int> using PlaneConverter, then turned into a value tuple.
                System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions();
                options.Converters.Add(new PlaneConverter());
                Planes = props.GetObjectList<(Plane, int, int)>("Planes",
                        prop => {
                            var item= System.Text.Json.JsonSerializer.Deserialize<Tuple<Plane, int, int>>(prop.ToString(),options);
                            return (item.Item1, item.Item2, item.Item3);
                        });
            }
        }
    }

    public class Curve2dGroupCollection : List<Curve2dGroup>
    {
        /// <summary>
        /// Clones every group through Curve2dGroup.Clone into a new collection.
        /// </summary>
        public Curve2dGroupCollection Clone()
        {
            Curve2dGroupCollection groups = new Curve2dGroupCollection();
            foreach (var item in this)
            {
                groups.Add(item.Clone());
            }
            return groups;
        }
    }

    /// <summary>
    /// 二维渲染样式（图形组 / 图形元素 共用）
    /// 
    /// 优先级（最终生效值）：Element.Style（局部）> 
    //  Element.Layer.Style（来自Layer引用的Style）> 
    //  Element.Layer.Style（来自Layer引用的Style）> GraphicsGroup.Style（来自图形引用的Style）> 默认
    /// </summary>
    public sealed class LcRenderStyle2d : IConvertDictionary
    {
        /// <summary>引用的图层名称（通常为数据库中受控的图层名称，如 "09"）。</summary>
        public string LayerName;
        /// <summary>引用的线型类型名称（如 "ByLayer"、"Continuous" 等）。</summary>
        public string LineTypeName;
        public Color Color;

        /// <summary>透明度（0.0 ~ 1.0，1.0 表示完全不透明）。特殊值：-1 = ByLayer，-2 = ByBlock。</summary>
        public double Transparency;

        /// <summary>
        /// Sentinel Transparency values, outside the normal 0 to 1 range.
        /// </summary>
        public const double ByLayerTransparency = -1d;
        public const double ByBlockTransparency = -2d;
        public LcRenderStyle2d Clone()
        {
            // The color is cloned; the names are strings copied as they are.
            return new LcRenderStyle2d()
            {
                LayerName = LayerName,
                LineTypeName = LineTypeName,
                Color = this.Color?.Clone(),
                Transparency = this.Transparency
            };
        }

        /// <summary>
        /// Reads all four fields without the presence checks Curve2dGroup uses.
        /// </summary>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            LayerName = props.GetString("LayerName");
            LineTypeName = props.GetString("LineTypeName");
            Color = props.GetColor("Color");
            Transparency = props.GetDouble("Transparency");
        }

        /// <summary>
        /// Writes all four fields even when null; Dictionary.Add throws on keys already present.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null)
                dict = new Dictionary<string, PropertyObject>();
            dict.Add("LayerName", LayerName);
            dict.Add("LineTypeName", LineTypeName);
            dict.Add("Color", Color);
            dict.Add("Transparency", Transparency);
            return dict;
        }
    }
}
