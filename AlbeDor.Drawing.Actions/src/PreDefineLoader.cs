/*
 * Builds a dictionary of parsed hatch patterns from two built-in pattern data sets. Each set is
 * given its own name prefix, and keys take the form prefix|PatternName.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib.Hatch;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 预定义图案加载器
    /// </summary>
    class PreDefineLoader
    {
        /// <summary>
        /// 图案字典
        /// </summary>
        public Dictionary<string, HatchPattern> HatchPatternDict = new Dictionary<string, HatchPattern>();

        /// <summary>
        /// 构造函数，加载预制的两种方式
        /// </summary>
        public PreDefineLoader()
        {
            //使用Acad提供的原始图案
            AddDef("预设", new List<HatchPatternData>(HatchPatternData.AcadIsoPat)); 

            //使用自定义的简化预制方式
            AddDef("预设-墙体填充", new List<HatchPatternData>(HatchPatternData.PreDefineWall));
        }

        /// <summary>
        /// 添加定义
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="p"></param>
        private void AddDef(string prefix, List<HatchPatternData> p)
        {
            // Every pattern is parsed now, when the loader is built, and not when it is first
            // looked up.
            foreach (HatchPatternData data in p)
            {
                string key = prefix + "|" + data.PatternName;
                if (HatchPatternDict.ContainsKey(key))
                {
                    // A repeated key gets one "$" appended, and only once: under prefix P, the
                    // names X, X, X give "P|X", then "P|X$", then "P|X$" again, and the Add
                    // throws.
                    key = key + "$";
                }
                HatchPatternDict.Add(key, HatchPattern.ParseHatchPattern(data));
            }
        }
    }
}
