/*
 * Maps ParameterGroupEnum values to display names in simplified Chinese, traditional Chinese or
 * English through one shared, lazily created instance. A lookup picks one of three static tables
 * by a lower-cased culture name. It falls back to the enum member's own name when the chosen table
 * has no entry. GetAllDisplayNames walks every enum value and always asks for simplified Chinese,
 * so its list is in that language whatever the caller's culture. The instance holds no state of
 * its own; all text lives in the static tables, which are filled once when the type initializes.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 参数组显示名称本地化
    /// 将 ParameterGroupEnum 枚举值映射为 UI 下拉菜单的显示文本（多语言）
    /// </summary>
    public sealed class ParameterGroupLocalization
    {
        /// <summary>
        /// Lazy&lt;T&gt; built this way uses thread-safe execution, so the factory runs at most
        /// once even if Instance is first read from several threads at the same time. The factory
        /// only builds an empty object. The tables are static and are read only inside instance
        /// methods, so their position after this field does not matter.
        /// </summary>
        private static readonly Lazy<ParameterGroupLocalization> _instance =
            new(() => new ParameterGroupLocalization());

        public static ParameterGroupLocalization Instance => _instance.Value;

        /// <summary>
        /// The private constructor makes Instance the only way to obtain an object.
        /// </summary>
        private ParameterGroupLocalization() { }

        /// <summary>获取参数组的显示名称（简体中文）</summary>
        public string GetDisplayName(ParameterGroupEnum group)
            => GetDisplayName(group, "zh");

        /// <summary>获取指定语言环境的参数组显示名称</summary>
        public string GetDisplayName(ParameterGroupEnum group, string cultureName)
        {
            // Lower-casing with the invariant culture lets "ZH-CN" match "zh-cn". A null
            // cultureName throws before any table is read. Any culture not listed falls to the
            // English table, including other Chinese tags such as "zh-sg" and plain "zh-hant".
            // Example: (PG_IFC, "zh-TW") becomes "zh-tw", selects the traditional table and
            // returns "IFC 參數". A value missing from the chosen table returns group.ToString():
            // the member name, or the number for an undefined value.
            return cultureName.ToLowerInvariant() switch
            {
                "zh-cn" or "zh" => _zhCN.TryGetValue(group, out var n) ? n : group.ToString(),
                "zh-tw" or "zh-hk" => _zhTW.TryGetValue(group, out var n) ? n : group.ToString(),
                _ => _enUS.TryGetValue(group, out var n) ? n : group.ToString()
            };
        }

        /// <summary>返回所有参数组的显示名称列表（用于 UI 下拉菜单）</summary>
        public IReadOnlyList<string> GetAllDisplayNames()
        {
            // The capacity is taken from a separate Enum.GetValues call, so the list never has to
            // grow while it is filled.
            var list = new List<string>(Enum.GetValues(typeof(ParameterGroupEnum)).Length);
            // Enum.GetValues returns members ordered by their underlying values, not in table
            // order. A list position therefore lines up with the enum's value order, and a caller
            // can map a selected index back to a member only by enumerating in the same way.
            foreach (ParameterGroupEnum g in Enum.GetValues(typeof(ParameterGroupEnum)))
                list.Add(GetDisplayName(g));
            return list;
        }

        // ========== 简体中文 ==========
        private static readonly Dictionary<ParameterGroupEnum, string> _zhCN = new()
        {
            { ParameterGroupEnum.PG_IDENTITY_DATA,      "标识数据" },
            { ParameterGroupEnum.PG_GEOMETRY,             "尺寸标注" },
            { ParameterGroupEnum.PG_CONSTRAINTS,          "限制条件" },
            { ParameterGroupEnum.PG_PHASING,              "阶段化" },
            { ParameterGroupEnum.PG_MECHANICAL,           "机械" },
            { ParameterGroupEnum.PG_STRUCTURAL,           "结构" },
            { ParameterGroupEnum.PG_ELECTRICAL,           "电气" },
            { ParameterGroupEnum.PG_MATERIALS,            "材质和装饰" },
            { ParameterGroupEnum.PG_CONSTRUCTION,         "构造" },
            { ParameterGroupEnum.PG_AELECTRICAL,          "电气－分析" },
            { ParameterGroupEnum.PG_FIRE_PROTECTION,      "消防" },
            { ParameterGroupEnum.PG_GREEN_BUILDING,        "绿色建筑" },
            { ParameterGroupEnum.PG_GENERAL,              "常规" },
            { ParameterGroupEnum.PG_IFC,                  "IFC 参数" },
            { ParameterGroupEnum.PG_TITLE,                "标题" },
            { ParameterGroupEnum.PG_VISIBILITY,            "可见性/图形替换" },
            { ParameterGroupEnum.PG_REBAR_SYSTEM_LAYERS,  "钢筋层" },
            { ParameterGroupEnum.PG_SEGMENTS_FITTINGS,    "管段和配件" },
            { ParameterGroupEnum.PG_ENERGY_ANALYSIS,      "能量分析" },
            { ParameterGroupEnum.PG_ANALYTICAL_MODEL,     "分析模型" },
        };

        // ========== 繁体中文 ==========
        private static readonly Dictionary<ParameterGroupEnum, string> _zhTW = new()
        {
            { ParameterGroupEnum.PG_IDENTITY_DATA,      "識別資料" },
            { ParameterGroupEnum.PG_GEOMETRY,             "幾何" },
            { ParameterGroupEnum.PG_CONSTRAINTS,          "約束" },
            { ParameterGroupEnum.PG_PHASING,              "階段" },
            { ParameterGroupEnum.PG_MECHANICAL,           "機械" },
            { ParameterGroupEnum.PG_STRUCTURAL,           "結構" },
            { ParameterGroupEnum.PG_ELECTRICAL,           "電氣" },
            { ParameterGroupEnum.PG_MATERIALS,            "材料與飾面" },
            { ParameterGroupEnum.PG_CONSTRUCTION,         "營造" },
            { ParameterGroupEnum.PG_AELECTRICAL,          "電氣－分析" },
            { ParameterGroupEnum.PG_FIRE_PROTECTION,      "消防" },
            { ParameterGroupEnum.PG_GREEN_BUILDING,          "綠建築" },
            { ParameterGroupEnum.PG_GENERAL,              "一般" },
            { ParameterGroupEnum.PG_IFC,                  "IFC 參數" },
            { ParameterGroupEnum.PG_TITLE,                "標題" },
            { ParameterGroupEnum.PG_VISIBILITY,            "可見性/圖形取代" },
            { ParameterGroupEnum.PG_REBAR_SYSTEM_LAYERS,  "鋼筋層" },
            { ParameterGroupEnum.PG_SEGMENTS_FITTINGS,    "管段和配件" },
            { ParameterGroupEnum.PG_ENERGY_ANALYSIS,      "能源分析" },
            { ParameterGroupEnum.PG_ANALYTICAL_MODEL,     "分析模型" },
        };

        // ========== 英语 ==========
        private static readonly Dictionary<ParameterGroupEnum, string> _enUS = new()
        {
            { ParameterGroupEnum.PG_IDENTITY_DATA,      "Identity Data" },
            { ParameterGroupEnum.PG_GEOMETRY,             "Dimensions" },
            { ParameterGroupEnum.PG_CONSTRAINTS,          "Constraints" },
            { ParameterGroupEnum.PG_PHASING,              "Phasing" },
            { ParameterGroupEnum.PG_MECHANICAL,           "Mechanical" },
            { ParameterGroupEnum.PG_STRUCTURAL,           "Structural" },
            { ParameterGroupEnum.PG_ELECTRICAL,           "Electrical" },
            { ParameterGroupEnum.PG_MATERIALS,            "Materials and Finishes" },
            { ParameterGroupEnum.PG_CONSTRUCTION,         "Construction" },
            { ParameterGroupEnum.PG_AELECTRICAL,          "Electrical – Analysis" },
            { ParameterGroupEnum.PG_FIRE_PROTECTION,      "Fire Protection" },
            { ParameterGroupEnum.PG_GREEN_BUILDING,        "Green Building Properties" },
            { ParameterGroupEnum.PG_GENERAL,              "General" },
            { ParameterGroupEnum.PG_IFC,                  "IFC Parameters" },
            { ParameterGroupEnum.PG_TITLE,                "Title" },
            { ParameterGroupEnum.PG_VISIBILITY,            "Visibility/Graphics Overrides" },
            { ParameterGroupEnum.PG_REBAR_SYSTEM_LAYERS,  "Rebar System Layers" },
            { ParameterGroupEnum.PG_SEGMENTS_FITTINGS,    "Segments and Fittings" },
            { ParameterGroupEnum.PG_ENERGY_ANALYSIS,      "Energy Analysis" },
            { ParameterGroupEnum.PG_ANALYTICAL_MODEL,     "Analytical Model" },
        };
    }
}
