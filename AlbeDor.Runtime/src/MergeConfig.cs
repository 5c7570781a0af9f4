/*
 * Reads one category's merge settings from a JSON object. The settings are major codes, hatch
 * scales, merge conditions and an optional property list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace AlbeDor.Runtime
{/// <summary>
 /// 单一类别的合并条件配置
 /// </summary>
    public class MergeConfig:Config
    {
        /// <summary>
        /// 专业代号
        /// </summary>
        public List<string> DrawingMajorCodes { get; set; }

        /// <summary>
        /// 图案缩放
        /// </summary>
        public List<int> HatchScales { get; set; }

        public List<string> Properties { get; set; }
        

        /// <summary>
        /// 合并条件
        /// </summary>
        public List<MergeCondition> MegerConditions { get; set; }

        public void ParseConfig(JsonNode jt)
        {
            var objJt = jt.AsObject();
            DrawingMajorCodes = objJt["DrawingMajorCodes"].AsArray()
                    .Select(currJt => currJt.GetValue<string>()).ToList();
            
            // Each scale is parsed from the element's text, so a non-integer entry throws.
            HatchScales = objJt["HatchScales"].AsArray()
                    .Select(currJt => int.Parse(currJt.ToString())).ToList();

            // Each integer is a key into the static ProjectionConfig.MergeConditionEnums, which
            // must be filled before this runs, and an unknown key throws.
            // ProjectionConfig.ParseConfig keeps this order by reading MergeConditionEnum before
            // ViewConfigs.
            MegerConditions = objJt["MegerConditions"].AsArray()
                .Select(currJt => ProjectionConfig.MergeConditionEnums[int.Parse(currJt.ToString())]).ToList();

            // Properties is optional and defaults to an empty list, so it is never left null after
            // parsing.
            if (objJt.ContainsKey("Properties"))
                Properties = objJt["Properties"].AsArray()
                    .Select(currJt => currJt.GetValue<string>()).ToList();
            else
                Properties = new List<string> { };
        }
    }
}
