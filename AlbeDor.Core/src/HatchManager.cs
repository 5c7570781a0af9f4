/*
 * Keeps a process-wide list of hatch-pattern groups and answers lookups by group name or by
 * pattern name. Initilize must run first; until then every lookup sees an empty list.
 */
using AlbeDor.Compatibility;
using AlbeDor.MathLib.Hatch;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core {
    public class HatchManager {
        public static List<KeyValuePair<string, List<HatchPatternData>>> LocalHatchPatternSetup = new List<KeyValuePair<string, List<HatchPatternData>>>();
        public static void Initilize() {
            // Clearing first means calling Initilize again reloads the groups instead of
            // duplicating them.
            LocalHatchPatternSetup.Clear();
            LocalHatchPatternSetup.AddRange(new HatchLoader().LocalHatchPatternSetup);
        }
        public static List<HatchPatternData> GetHatchPatterns(string patternFileName) {
            var entry = LocalHatchPatternSetup.FirstOrDefault(kv => {
                return kv.Key == patternFileName;
            });
            // When no group matches, entry is the default KeyValuePair, so null is returned.
            return entry.Value;
        }
        public static HatchPatternData GetHatchPattern(string patternName) {
            // Groups are searched in load order, so a built-in pattern wins over a same-named one
            // from a PAT file. Returns null when no pattern matches.
            return LocalHatchPatternSetup.SelectMany(kv => kv.Value).Where(p => p.PatternName == patternName).FirstOrDefault();
        }
        public static IEnumerable<HatchPatternData> GetAllHatchPatternDatas(bool distanctName = true) {
            var query = LocalHatchPatternSetup.SelectMany(kv => kv.Value);
            if (distanctName) {
                // DistinctBy keeps the first pattern seen for each name, which again favours
                // earlier groups.
                query = query.DistinctBy(p => p.PatternName);
            }
            return query;
        }
    }
}
