/*
 * Parses one view type's merge configurations from the MergeConfigs array, keeping array order as
 * the index order.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 单一视图类别配置
    /// </summary>
    public class ViewConfig:Config
    {

        /// <summary>
        /// 各个类别的合并配置（按照index顺序）
        /// </summary>
        public List<MergeConfig> MergeConfigs { get; private set; }

        public void ParseConfig(JsonNode jt)
        {
            // MergeConfigs is required, and each entry depends on
            // ProjectionConfig.MergeConditionEnums already being filled.
            JsonArray mergeConfigsJt = jt.AsObject()["MergeConfigs"].AsArray();
            MergeConfigs = new List<MergeConfig>();
            for (int i = 0; i < mergeConfigsJt.Count; ++i)
            {
                JsonNode currMergeJt = mergeConfigsJt[i];
                MergeConfig cfg = new MergeConfig();
                cfg.ParseConfig(currMergeJt);
                MergeConfigs.Add(cfg);
            }
        }
        
        
    }
}
