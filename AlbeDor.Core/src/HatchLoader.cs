/*
 * Builds the list of named hatch-pattern groups: two built-in groups first, then one group for
 * each PAT file found in a PAT folder beside the running assembly.
 */
using AlbeDor.MathLib.Hatch;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AlbeDor.Core {
    public class HatchLoader {
        public static string PatDirPath {
            get {
                // The path is resolved from the executing assembly's location, so the folder moves
                // with the installed binaries.
                var localPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                return Path.Combine(localPath, "PAT");
            }
        }
        public List<KeyValuePair<string, List<HatchPatternData>>> LocalHatchPatternSetup = new List<KeyValuePair<string, List<HatchPatternData>>>();
        public HatchLoader() {
            //加载本地pat文件
            var patFilePath = PatDirPath;
            // The folder is created when missing, so the scan below always has a directory to
            // read.
            if (!Directory.Exists(patFilePath)) {
                Directory.CreateDirectory(patFilePath);
            }
            var parser = new HatchPatternParser();
            var patFiles = parser.LoadFromDir(patFilePath);
            //预设
            LocalHatchPatternSetup.Add(new KeyValuePair<string, List<HatchPatternData>>("预设", new List<HatchPatternData>(HatchPatternData.AcadIsoPat)));
            LocalHatchPatternSetup.Add(new KeyValuePair<string, List<HatchPatternData>>("预设-墙体填充", new List<HatchPatternData>(HatchPatternData.PreDefineWall)));
            // Each file's group is keyed by its file name and follows the built-in groups. That
            // order matters to HatchManager, whose lookups return the first match.
            foreach (var patFile in patFiles) {
                LocalHatchPatternSetup.Add(patFile);
            }
        }
    }
}
