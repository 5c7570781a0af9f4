/*
 * Turns RevitParameterType and StorageType values into Chinese display text and sorts parameter
 * types into categories. A fixed table answers most name lookups. A type missing from that table
 * goes through a prefix strip and a word-by-word English-to-Chinese substitution on its enum name.
 * The category comes only from the integer value, in bands of 100, so it depends on the enum's
 * numbering and not on the table's headings. The listing methods build new dictionaries and lists
 * on each call, so callers may change what they receive.
 */
using System;
using System.Collections.Generic;
using AlbeDor.Core;

namespace AlbeDor.Core
{
    /// <summary>
    /// 参数类型中英文转换工具类
    /// 用于将 RevitParameterType 枚举值转换为中文显示
    /// </summary>
    public static class ParameterTypeChineseConverter
    {
        /// <summary>
        /// 参数类型中文映射表
        /// </summary>
        private static readonly Dictionary<RevitParameterType, string> ChineseNameMap = new()
        {
            // 无效
            [RevitParameterType.Invalid] = "无效类型",
            
            // ========== 公共 (1-99) ==========
            [RevitParameterType.Text] = "文字",
            [RevitParameterType.MultilineText] = "多行文字",
            [RevitParameterType.Integer] = "整数",
            [RevitParameterType.Number] = "数值",
            [RevitParameterType.Length] = "长度",
            [RevitParameterType.Area] = "面积",
            [RevitParameterType.Volume] = "体积",
            [RevitParameterType.Angle] = "角度",
            [RevitParameterType.Slope] = "坡度",
            [RevitParameterType.Currency] = "货币",
            [RevitParameterType.URL] = "URL链接",
            [RevitParameterType.Material] = "材质",
            [RevitParameterType.Image] = "图像",
            [RevitParameterType.YesNo] = "是/否",
            [RevitParameterType.FamilyType] = "族类型",

            // ========== 结构 (100-199) ==========
            [RevitParameterType.Force] = "力",
            [RevitParameterType.Moment] = "弯矩",
            [RevitParameterType.Stress] = "应力",
            [RevitParameterType.UnitWeight] = "单位重量",
            [RevitParameterType.MassDensity] = "质量密度",
            [RevitParameterType.ReinforcementVolume] = "钢筋体积",
            [RevitParameterType.ReinforcementLength] = "钢筋长度",
            [RevitParameterType.ReinforcementArea] = "钢筋面积",

            // ========== HVAC (200-299) ==========
            [RevitParameterType.HVACAirflow] = "风量",
            [RevitParameterType.HVACPower] = "功率",
            [RevitParameterType.HVACPressure] = "压力",
            [RevitParameterType.HVACTemperature] = "温度",
            [RevitParameterType.HVACRoughness] = "粗糙度",
            [RevitParameterType.HVACCoefficientOfHeatTransfer] = "传热系数",
            [RevitParameterType.HVACThermalResistance] = "热阻",
            [RevitParameterType.HVACViscosity] = "黏度",
            [RevitParameterType.HVACHeatGain] = "得热量",
            [RevitParameterType.HVACDuctSize] = "风管尺寸",
            [RevitParameterType.HVACCrossSection] = "截面",
            [RevitParameterType.HVACThermalConductivity] = "热传导率",
            [RevitParameterType.HVACSpecificHeat] = "比热",
            [RevitParameterType.HVACPermeability] = "渗透率",
            [RevitParameterType.HVACElectricalResistivity] = "电阻率",

            // ========== 电气 (300-399) ==========
            [RevitParameterType.ElectricalPower] = "功率",
            [RevitParameterType.ElectricalCurrent] = "电流",
            [RevitParameterType.ElectricalVoltage] = "电压",
            [RevitParameterType.ElectricalFrequency] = "频率",
            [RevitParameterType.ElectricalIlluminance] = "照度",
            [RevitParameterType.ElectricalLuminousFlux] = "光通量",
            [RevitParameterType.ElectricalWattage] = "功率",
            [RevitParameterType.ElectricalApparentPower] = "视在功率",
            [RevitParameterType.ElectricalPowerDensity] = "功率密度",

            // ========== 管道 (400-499) ==========
            [RevitParameterType.PipingFlow] = "流量",
            [RevitParameterType.PipingPressure] = "压力",
            [RevitParameterType.PipingTemperature] = "温度",
            [RevitParameterType.PipingSize] = "管径",
            [RevitParameterType.PipingVelocity] = "流速",
            [RevitParameterType.PipingInsulationThickness] = "保温层厚度",
            [RevitParameterType.PipingDensity] = "密度",
            [RevitParameterType.PipingViscosity] = "黏度",

            // ========== 能量 (500-599) ==========
            [RevitParameterType.Energy] = "能量",
            [RevitParameterType.ThermalConductivity] = "热传导率",
            [RevitParameterType.SpecificHeat] = "比热",
            [RevitParameterType.ThermalResistance] = "热阻",
            [RevitParameterType.Permeability] = "渗透率",

            // ========== 其他 (600-699) ==========
            [RevitParameterType.NumberOfPoles] = "极数",
            [RevitParameterType.NumberOfPhases] = "相数",
            [RevitParameterType.LoadClassification] = "荷载分类",

            // ========== 文字 (700-799) ==========
            [RevitParameterType.ModelText] = "模型文字",
            [RevitParameterType.Label] = "标签",
            [RevitParameterType.SheetName] = "图纸名称",
            [RevitParameterType.SheetNumber] = "图纸编号"
        };

        /// <summary>
        /// 存储类型中文映射表
        /// </summary>
        private static readonly Dictionary<StorageType, string> StorageTypeChineseMap = new()
        {
            [StorageType.None] = "无类型",
            [StorageType.String] = "文本型",
            [StorageType.Int] = "整数型",
            [StorageType.Double] = "数值型",
            [StorageType.ElementId] = "元素引用型"
        };

        /// <summary>
        /// 获取参数类型的中文名称
        /// </summary>
        /// <param name="parameterType">参数类型枚举值</param>
        /// <returns>中文名称</returns>
        public static string GetChineseName(RevitParameterType parameterType)
        {
            // A table hit returns the fixed text. A miss passes the enum's name through
            // GenerateChineseNameFromEnglish, so a newly added member still gets a partly or fully
            // translated label instead of failing.
            return ChineseNameMap.TryGetValue(parameterType, out var chineseName)
                ? chineseName
                : GenerateChineseNameFromEnglish(parameterType.ToString());
        }

        /// <summary>
        /// 获取参数类型的中文名称（带分类前缀）
        /// </summary>
        /// <param name="parameterType">参数类型枚举值</param>
        /// <returns>带分类的中文名称，如"公共 - 文字"</returns>
        public static string GetChineseNameWithCategory(RevitParameterType parameterType)
        {
            // GetParameterCategory returns a non-empty label on every path, so the result takes
            // the form "category - name". For example, a type whose value is 150 yields "结构 - "
            // followed by its name.
            string category = GetParameterCategory(parameterType);
            string name = GetChineseName(parameterType);
            return string.IsNullOrEmpty(category) ? name : $"{category} - {name}";
        }

        /// <summary>
        /// 获取存储类型的中文名称
        /// </summary>
        /// <param name="storageType">存储类型枚举值</param>
        /// <returns>中文名称</returns>
        public static string GetChineseName(StorageType storageType)
        {
            // Unlisted storage types fall back to the enum's own name, not to a Chinese label.
            return StorageTypeChineseMap.TryGetValue(storageType, out var chineseName)
                ? chineseName
                : storageType.ToString();
        }

        /// <summary>
        /// 获取参数类型的分类
        /// </summary>
        public static string GetParameterCategory(RevitParameterType parameterType)
        {
            // Only the numeric value decides the band, checked from the lowest up. Examples: -1
            // gives 无效, 0 gives 其他, 99 gives 公共, 100 gives 结构, 650 gives 其他, and anything from 800
            // upward gives 其他. Zero, 600–699 and values of 800 or more all share the 其他 label.
            int typeValue = (int)parameterType;

            if (typeValue < 0) return "无效";
            if (typeValue == 0) return "其他";
            if (typeValue < 100) return "公共";
            if (typeValue < 200) return "结构";
            if (typeValue < 300) return "HVAC";
            if (typeValue < 400) return "电气";
            if (typeValue < 500) return "管道";
            if (typeValue < 600) return "能量";
            if (typeValue < 700) return "其他";
            if (typeValue < 800) return "文字";
            return "其他";
        }

        /// <summary>
        /// 从英文名称生成中文名称
        /// </summary>
        private static string GenerateChineseNameFromEnglish(string englishName)
        {
            // Example trace for the input "PipingFlow": the "Piping" prefix is cut, leaving
            // "Flow". The "Flow" entry then replaces it with "流量", which is returned. For
            // "HVACAirflow" the result is "Airflow", because Replace is case-sensitive and "flow"
            // does not match "Flow".
            string name = englishName;

            // 移除常见前缀
            string[] prefixes = { "HVAC", "Electrical", "Piping", "Reinforcement" };
            // The break removes at most one prefix, the first in array order that matches.
            foreach (var prefix in prefixes)
            {
                if (name.StartsWith(prefix))
                {
                    name = name.Substring(prefix.Length);
                    break;
                }
            }

            // 常见翻译替换
            var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Text"] = "文本",
                ["Integer"] = "整数",
                ["Number"] = "数值",
                ["Length"] = "长度",
                ["Area"] = "面积",
                ["Volume"] = "体积",
                ["Angle"] = "角度",
                ["Slope"] = "坡度",
                ["Flow"] = "流量",
                ["Power"] = "功率",
                ["Pressure"] = "压力",
                ["Temperature"] = "温度",
                ["Current"] = "电流",
                ["Voltage"] = "电压",
                ["Frequency"] = "频率",
                ["Density"] = "密度",
                ["Viscosity"] = "黏度",
                ["Conductivity"] = "传导率",
                ["Specific"] = "比",
                ["Heat"] = "热",
                ["Energy"] = "能量",
                ["Mass"] = "质量",
                ["Force"] = "力",
                ["Moment"] = "弯矩",
                ["Stress"] = "应力",
                ["Weight"] = "重量",
                ["Coefficient"] = "系数",
                ["Resistance"] = "阻力",
                ["Gain"] = "增益",
                ["Size"] = "尺寸",
                ["Section"] = "截面",
                ["Permeability"] = "渗透性",
                ["Resistivity"] = "电阻率",
                ["Illuminance"] = "照度",
                ["Luminous"] = "光",
                ["Flux"] = "通量",
                ["Wattage"] = "功率",
                ["Apparent"] = "视在",
                ["Velocity"] = "速度",
                ["Insulation"] = "绝缘",
                ["Thickness"] = "厚度",
                ["NumberOf"] = "数量",
                ["Poles"] = "极",
                ["Phases"] = "相",
                ["Load"] = "荷载",
                ["Classification"] = "分类",
                ["Model"] = "模型",
                ["Label"] = "标签",
                ["Sheet"] = "图纸",
                ["Name"] = "名称",
                ["Number"] = "编号",
            };

            // Each key is replaced with String.Replace in the dictionary's enumeration order.
            // Replace compares ordinally and case-sensitively; the dictionary's OrdinalIgnoreCase
            // comparer affects only key lookups. Keys also match inside longer words, so results
            // depend on order. For "SpecificHeat", "Specific" turns it into "比Heat", and "Heat"
            // then gives "比热". When one key is part of another, whichever comes first consumes the
            // shared text.
            foreach (var pair in translations)
            {
                name = name.Replace(pair.Key, pair.Value);
            }

            // The result is name whenever the prefix or translation steps changed anything.
            // Otherwise name already equals englishName, so the input comes back unchanged.
            return ContainsChinese(name) || name != englishName ? name : englishName;
        }

        private static bool ContainsChinese(string text)
        {
            foreach (char c in text)
            {
                // The range U+4E00–U+9FFF is the basic CJK Unified Ideographs block. Full-width
                // punctuation and extension-block characters do not count.
                if (c >= '\u4E00' && c <= '\u9FFF') return true;
            }
            return false;
        }

        /// <summary>
        /// 获取所有参数类型的中英文对照表
        /// </summary>
        public static Dictionary<RevitParameterType, string> GetAllParameterTypeNames()
        {
            var result = new Dictionary<RevitParameterType, string>();
            
            // The indexer assignment means two members that share one underlying value overwrite
            // each other instead of throwing. Invalid is skipped, so it never appears in this
            // result or in the category grouping built from it.
            foreach (RevitParameterType type in Enum.GetValues(typeof(RevitParameterType)))
            {
                if (type != RevitParameterType.Invalid)
                {
                    result[type] = GetChineseName(type);
                }
            }
            
            return result;
        }

        /// <summary>
        /// 按分类获取参数类型列表
        /// </summary>
        public static Dictionary<string, List<KeyValuePair<RevitParameterType, string>>> GetParameterTypesByCategory()
        {
            // All eight buckets are created up front, so buckets with no types still appear with
            // empty lists. Within each bucket, entries keep the order of GetAllParameterTypeNames.
            var result = new Dictionary<string, List<KeyValuePair<RevitParameterType, string>>>
            {
                ["公共"] = new(),
                ["结构"] = new(),
                ["HVAC"] = new(),
                ["电气"] = new(),
                ["管道"] = new(),
                ["能量"] = new(),
                ["其他"] = new(),
                ["文字"] = new()
            };

            foreach (var pair in GetAllParameterTypeNames())
            {
                var type = pair.Key;
                var name = pair.Value;
                var category = GetParameterCategory(type);
                // A type with a negative value other than Invalid gets the label 无效, which has no
                // bucket, so this check moves it into 其他 instead of throwing KeyNotFoundException.
                if (!result.ContainsKey(category))
                    category = "其他";
                
                result[category].Add(new KeyValuePair<RevitParameterType, string>(type, name));
            }

            return result;
        }

        /// <summary>
        /// 获取常用参数类型列表（中英文对照）
        /// </summary>
        public static List<KeyValuePair<RevitParameterType, string>> GetCommonParameterTypes()
        {
            // The list order is the display order. Labels come from GetChineseName, so HVACPower
            // and ElectricalPower both read "功率". Only the enum key in each pair tells them apart.
            var commonTypes = new List<RevitParameterType>
            {
                RevitParameterType.Text,
                RevitParameterType.Integer,
                RevitParameterType.Number,
                RevitParameterType.Length,
                RevitParameterType.Area,
                RevitParameterType.Volume,
                RevitParameterType.Angle,
                RevitParameterType.Material,
                RevitParameterType.YesNo,
                RevitParameterType.FamilyType,
                RevitParameterType.HVACAirflow,
                RevitParameterType.HVACPower,
                RevitParameterType.ElectricalPower,
                RevitParameterType.ElectricalCurrent,
                RevitParameterType.PipingFlow,
                RevitParameterType.PipingSize
            };

            var result = new List<KeyValuePair<RevitParameterType, string>>();
            foreach (var type in commonTypes)
            {
                result.Add(new KeyValuePair<RevitParameterType, string>(type, GetChineseName(type)));
            }
            return result;
        }
    }
}
