/*
 * Holds three priority lists (material, category and major code), each read from one
 * comma-separated JSON string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 覆盖配置
    /// </summary>
    public class CoverConfig:Config
    {
        /// <summary>
        /// 材质优先级
        /// </summary>
        public List<string> MaterialPriority { get; set; }
        /// <summary>
        /// 分类优先级
        /// </summary>
        public List<string> CategoryPriority { get; set; }
        /// <summary>
        /// 专业代号优先级
        /// </summary>
        public List<string> MajorCodePriority { get; set; }

        public void ParseConfig(JsonNode jt)
        {
            var objJt = jt.AsObject();
            // All three keys are required, since a missing key gives null and GetValue then
            // throws. Splitting does not trim, so "a, b" yields "a" and " b".
            MaterialPriority = objJt["MaterialPriority"].GetValue<string>().Split(',').ToList();
            CategoryPriority = objJt["CategoryPriority"].GetValue<string>().Split(',').ToList();
            MajorCodePriority = objJt["MajorCodePriority"].GetValue<string>().Split(',').ToList();
        }
    }
}
