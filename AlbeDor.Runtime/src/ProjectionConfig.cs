/*
 * Loads the projection settings once from the ProjectionConfig section of config/appsetting.json,
 * located beside the executing assembly, and caches them in a lock-guarded static. Parsing fills
 * debug, cover, merge-condition, per-view and precision settings in a fixed order. The
 * merge-condition table is static and shared, because every MergeConfig parsed later resolves its
 * condition indices through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 投影生成的配置文件
    /// </summary>
    public class ProjectionConfig:Config
    {

        public bool IsDebugRoom { get; private set; }

        /// <summary>
        /// Static, so each ParseConfig call replaces the table for all instances.
        /// </summary>
        public static Dictionary<int, MergeCondition> MergeConditionEnums { get; private set; }
        /// <summary>
        /// cover覆盖配置
        /// </summary>
        public CoverConfig CoverConfig { get; set; }
        /// <summary>
        /// 不同视图中的配置
        /// </summary>
        public Dictionary<string, ViewConfig> ViewConfigs { get; set; }
        
        public PrecisionControl PrecisionControl { get; set; }


        private static ProjectionConfig CurrProjectionConfig;
        public static object lockObj { get; private set; } = new object();
        /// <summary>
        /// Lazy singleton: the first caller parses the file under lockObj, and later callers get
        /// the cached instance. If parsing throws, nothing is cached and the next call tries again.
        /// </summary>
        public static ProjectionConfig GetProjectionConfig()
        {
            lock (lockObj)
            {
                if (CurrProjectionConfig == null)
                {
                    ProjectionConfig config = new ProjectionConfig();
                    config.ParseConfigPath();
                    CurrProjectionConfig = config;
                    return config;
                }else
                {
                    return CurrProjectionConfig;
                }
            }
            
        }
        private void ParseConfigPath()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            string rootPath = Path.GetDirectoryName(path);
            // Example: an assembly in C:\app\bin gives C:\app\bin\config\appsetting.json.
            string jsonPath = Path.Combine(Path.Combine(rootPath, "config"), "appsetting.json");
            JsonNode jt = JsonNode.Parse(File.ReadAllText(jsonPath))["ProjectionConfig"];
            ParseConfig(jt);
        }
        
        public void ParseConfig(JsonNode jt)
        {
            var tObj = jt.AsObject();
            // IsDebugRoom is optional and defaults to false, while every other section read below
            // is required.
            if (tObj.ContainsKey("IsDebugRoom"))
            {
                IsDebugRoom = tObj["IsDebugRoom"].GetValue<bool>();
            }
            else
            {
                IsDebugRoom = false;
            }
            
            JsonNode coverCfgJt = tObj["CoverConfig"];
            CoverConfig = new CoverConfig();
            CoverConfig.ParseConfig(coverCfgJt);
            
            //遍历合并条件
            JsonObject mergeConditionJt = tObj["MergeConditionEnum"].AsObject();
            MergeConditionEnums = new Dictionary<int, MergeCondition>();
            foreach (KeyValuePair<string, JsonNode> item in mergeConditionJt)
            {
                // Keys must be integer strings, and a duplicate numeric key overwrites the earlier
                // entry.
                int key = int.Parse(item.Key.ToString());
                MergeCondition condition;
                // The TryParse result is ignored, so an unrecognised name stores the default
                // MergeCondition value under its key.
                System.Enum.TryParse(item.Value.ToString(), out condition);
                MergeConditionEnums[key] = condition;
            }
            
            //遍历不同视图的配置
            JsonObject viewConfigsJt = tObj["ViewConfigs"].AsObject();
            ViewConfigs = new Dictionary<string, ViewConfig>();
            foreach (KeyValuePair<string, JsonNode> item in viewConfigsJt)
            {
                //单一视图类型名称（平面剖面立面、结构与布局）
                string viewType = item.Key.ToString();
                var viewTypeJt = item.Value;
                ViewConfig viewConfig = new ViewConfig();
                viewConfig.ParseConfig(viewTypeJt);
                ViewConfigs[viewType] = viewConfig;
            }

            PrecisionControl = new PrecisionControl();
            PrecisionControl.ParseConfig(tObj["PrecisionControl"]);


        }
        
        
        
        
    }

    /// <summary>
    /// 精度控制配置
    /// </summary>
    public class PrecisionControl : Config
    {
        /// <summary>
        /// 轮廓曲线平面化投影精度 默认值是 100000
        /// </summary>
        public int DefaultPrecision { get; private set; } = 100000;

        /// <summary>
        /// These initial values last only until ParseConfig runs, since it overwrites all three
        /// from required keys.
        /// </summary>
        public int FixedPrecisionValue { get; private set; } = 100000;
        
        /// <summary>
        /// 是否使用固定精度
        /// </summary>
        public bool IsFixedPrecision { get; private set; }

        public void ParseConfig(JsonNode jt)
        {
            // Indexes the node directly without AsObject, so a non-object node throws when it is
            // indexed.
            var objJt = jt;
            DefaultPrecision = objJt["DefaultPrecision"].GetValue<int>();
            IsFixedPrecision = objJt["IsFixedPrecision"].GetValue<bool>();
            FixedPrecisionValue = objJt["FixedPrecisionValue"].GetValue<int>();
        }
    }
}
