/*
 * Holds one set of view-generation settings: profession, projection, view types, layer, line type,
 * component categories, tag and material ids, with DisplayName captions for property grids. Copy
 * fills this instance from another, and Equals compares the settings field by field and list by
 * list. ToDictionary stores ProjectionType by name, and FromDictionary parses it and the view
 * types back. Static fields point at configuration JSON files beside the running assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 生成平面视图时自动使用的视图生成设置
    /// </summary>
    public class ViewConfig : IConvertDictionary
    {
        #region  属性

        [DisplayName("专业")]
        public string Major { get; set; }

        [DisplayName("投影类型")]
        public ProjectionType ProjectionType { get; set; }

        [DisplayName("视图类型")]
        public List<ViewType> ViewTypes { get; set; } = new List<ViewType>();

        [DisplayName("图层名称")]
        public string LayerName { get; set; }

        [DisplayName("线型")]
        public string LineType { get; set; }

        [DisplayName("构件类别")]
        public List<string> ComponentTypes { get; set; } = new List<string>();

        [DisplayName("标签")]
        public string UseType { get; set; }

        [DisplayName("材质")]
        public List<string> MaterialIds { get; set; } = new List<string>();

        #endregion

        public ViewConfig() { }

        public List<string> GetStringViewTypes()
        {
            // Each view type becomes its Description text, or its enum name when it has none, in
            // list order.
            List<string> strs = new List<string>();
            foreach (var item in ViewTypes)
            {
                string value = EnumExtend<ViewType>.GetDescriptionByEnum(item);
                strs.Add(value);
            }
            return strs;
        }

        /// <summary>
        /// Overwrites every property of this instance from other and returns this, so calls can be
        /// chained.
        /// </summary>
        public ViewConfig Copy(ViewConfig other)
        {
            this.Major = other.Major;
            this.ViewTypes = other.ViewTypes.Clone();
            this.ComponentTypes = other.ComponentTypes.Clone();
            this.MaterialIds = other.MaterialIds.Clone();
            this.ProjectionType = other.ProjectionType;
            this.LayerName = other.LayerName;
            this.UseType = other.UseType;
            this.LineType = other.LineType;
            return this;
        }
        public ViewConfig Clone(ViewConfig other)
        {
            // No new object is made: this instance is filled from other and returned.
            return this.Copy(other);
        }

        public override bool Equals(object obj)
        {
            // A non-ViewConfig argument gives null, and the method then returns false. GetHashCode is
            // not overridden alongside this.
            ViewConfig otherViewConfig = obj as ViewConfig;
            if (otherViewConfig == null)
                return false;
            // UseType is left out of this comparison, so two configs that differ only in tag
            // compare equal.
            bool result = otherViewConfig.Major == this.Major
                       && otherViewConfig.ProjectionType == this.ProjectionType
                       && otherViewConfig.LayerName == this.LayerName
                       && otherViewConfig.LineType == this.LineType;

            // Equal counts are required first, so the index loops below stay within the other
            // list.
            if (this.ViewTypes?.Count != otherViewConfig.ViewTypes?.Count)
                return false;
            if (this.ComponentTypes?.Count != otherViewConfig.ComponentTypes?.Count)
                return false;
            if (this.MaterialIds?.Count != otherViewConfig.MaterialIds?.Count)
                return false;
            // Elements are compared by position, so the same items in another order give false:
            // [A, B] against [B, A] fails at index 0.
            for (int i = 0; i < this.ViewTypes.Count; i++)
            {
                if (!otherViewConfig.ViewTypes[i].Equals(this.ViewTypes[i]))
                    return false;
            }
            for (int i = 0; i < this.ComponentTypes.Count; i++)
            {
                if (!otherViewConfig.ComponentTypes[i].Equals(this.ComponentTypes[i]))
                    return false;
            }
            for (int i = 0; i < this.MaterialIds.Count; i++)
            {
                if (!otherViewConfig.MaterialIds[i].Equals(this.MaterialIds[i]))
                    return false;
            }
            return result;
        }
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("Major", Major);
            dict.Add(nameof(ViewTypes), ViewTypes);
            dict.Add(nameof(ComponentTypes), ComponentTypes);
            dict.Add(nameof(MaterialIds), MaterialIds);
            // The projection is stored by enum name, which FromDictionary parses back with
            // Enum.Parse.
            dict.Add(nameof(ProjectionType), ProjectionType.ToString());
            dict.Add(nameof(LayerName), LayerName);
            dict.Add(nameof(UseType), UseType);
            dict.Add(nameof(LineType), LineType);
            return dict;
        }

        //读取
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Major = props.GetString(nameof(Major));
            // Enum.Parse throws when the stored name is missing or not a member, and it matches
            // case-sensitively.
            ProjectionType = (ProjectionType)Enum.Parse(typeof(ProjectionType), props.GetString(nameof(ProjectionType)));
            LayerName = props.GetString(nameof(LayerName));
            ComponentTypes = props.GetList<string>(nameof(ComponentTypes));
            MaterialIds = props.GetList<string>(nameof(MaterialIds));
            UseType = props.GetString(nameof(UseType));
            // A missing line type reads as an empty string rather than null.
            LineType = props.GetString(nameof(LineType)) ?? "";
            // ViewTypes is replaced with the stored entries. A missing key makes the foreach throw.
            var strs = props.GetValue<List<PropertyObject>>(nameof(ViewTypes));
            ViewTypes = new List<ViewType>();
            foreach (var item in strs)
            {
                // Each stored element's Value text is parsed as JSON, and with default options an
                // enum is read from its numeric form.
                ViewType viewType = JsonSerializer.Deserialize<ViewType>(item?.Value.ToString());
                ViewTypes.Add(viewType);
            }
        }

        //存储平面图的配置文件路径
        private static string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Both paths are fixed when the type is first used and join the assembly folder with
        /// backslash separators.
        /// </summary>
        public static string FilePath = path + "\\MaterialInfor2d\\ConfigureDiagramLayer.Json";
        public static string ConfigureDiagramLayerPath = path + "\\MaterialInfor2d\\ConfigureDiagramLayer_Self.Json";
        public static string PropertyName = "ConfigureDiagramLayer";

    }

}
