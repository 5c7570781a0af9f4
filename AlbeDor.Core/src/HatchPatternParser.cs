/*
 * Reads PAT hatch files into HatchPatternData objects. LoadFromDir scans a folder for .pat files.
 * LoadFromFile and ParseFile read a single file line by line, collecting the definition lines
 * under each header that starts with '*' and turning them into patterns through ParsePattrernName
 * and ParsePatternLine. Files are decoded as gb2312, and blank and ';' comment lines are skipped.
 * A failure in one file is logged in ErrRecords, and the scan moves on to the next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.Core {
    public class HatchPatternParser {
        /// <summary>
        /// 加载pat文件中所有图案
        /// </summary>
        /// <param name="file">标准PAT文件路径</param>
        /// <returns></returns>
        public List<HatchPatternData> LoadFromFile(string file) {
            // ParseFile keeps only local state, so parsing with a fresh instance gives the same
            // result as parsing with this one.
            HatchPatternParser parser = new HatchPatternParser();
            return parser.ParseFile(file);
        }
        /// <summary>
        /// 文件夹pat加载
        /// </summary>
        /// <param name="path">pat文件夹</param>
        /// <returns></returns>
        public Dictionary<string, List<HatchPatternData>> LoadFromDir(string path) {
            // Keyed by the bare file name, without the directory. Files that yield no patterns are
            // left out.
            Dictionary<string, List<HatchPatternData>> files = new Dictionary<string, List<HatchPatternData>>();
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Exists) {
                Console.WriteLine("pat file dir not exist");
                return files;
            }
            foreach (var item in dir.GetFiles()) {
                // ToUpper makes the extension test case-insensitive, so .pat, .Pat and .PAT all
                // pass.
                if (item.Extension.ToUpper() == ".PAT") {
                    try {
                        var result = LoadFromFile(item.FullName);
                        if (result.Count>0) {
                            files.Add(item.Name, result);
                        }
                    } catch (Exception ex) {
                        // Any exception is recorded as path, message and stack trace, and the loop
                        // continues, so one bad file does not stop the others.
                        ErrRecords.Add((item.FullName, ex.Message, ex.StackTrace));
                    }
                }
            }
            return files;
        }
        /// <summary>
        /// Gets one entry for each file that threw during LoadFromDir. Nothing in this class clears
        /// it, so repeated scans on one instance add to the same list.
        /// </summary>
        public List<(string file,string errMsg,string errCaller)> ErrRecords = new List<(string file,string errMsg,string errCaller )>();

        /// <summary>
        /// Encodes str to gb2312 bytes and decodes those bytes as UTF-8.
        /// </summary>
        public static string DecFileName(string str)
        {
            byte[] code = Encoding.GetEncoding("gb2312").GetBytes(str);
            return Encoding.UTF8.GetString(code);
        }


        /// <summary>
        /// 解析pat文件中的定义参数行
        /// </summary>
        /// <param name="line"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool ParsePatternLine(string line, out HatchPatternLine result) {
            // Commas and spaces both separate fields, and empty pieces are dropped. For example,
            // "45, 0,0, 0,.125" splits into exactly five numbers.
            var split = line.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A line needs angle, base x, base y, offset x and offset y; shorter lines return
            // false. A malformed number throws FormatException instead.
            if (split.Length < 5) {
                result = null;
                return false;
            }
            double angle = double.Parse(split[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            double baseXOffset = double.Parse(split[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            double baseYOffset = double.Parse(split[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            double offsetx = double.Parse(split[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            double offsety = double.Parse(split[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            List<double> dashes = new List<double>();
            // Any fields after the fifth are dash lengths. With no such fields, dashes stays an
            // empty list.
            for (int i = 5; i < split.Length; i++) {
                dashes.Add(double.Parse(split[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));
            }
            // PAT angles are given in degrees and are converted to radians; for example, 45
            // becomes about 0.785.
            angle = (angle / 180.0) * Math.PI;
            result = new HatchPatternLine(angle, baseXOffset, baseYOffset, offsetx, offsety, dashes);
            return true;
        }
        /// <summary>
        /// 解析名称行
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        KeyValuePair<string, string> ParsePattrernName(string line) {
            // Example: "*ANSI31, ANSI Iron" gives the name "ANSI31" and the description "ANSI
            // Iron". Only the description is trimmed, and a bare "*" gives an empty name.
            string name = string.Empty, description = string.Empty;
            int idx = line.IndexOf(',');
            if (idx < 0) {
                // Without a comma, the rest of the line after '*' is the name and the description
                // stays empty.
                idx = line.Length;
            } else {
                description = line.Substring(idx + 1, line.Length - idx - 1);
            }
            name = line.Substring(1, idx - 1);

            description = description.Trim();

            return new KeyValuePair<string, string>(name, description);
        }
        /// <summary>
        /// 解析单个pat文件内容
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public List<HatchPatternData> ParseFile(string file) {
            List<HatchPatternData> hatchPatterns = new List<HatchPatternData>();
            // FileShare.ReadWrite lets a file that is open elsewhere still be read. gb2312 is the
            // default encoding, and the true flag lets a byte order mark override it.
            using (StreamReader reader = new StreamReader(File.Open(file, FileMode.Open, FileAccess.Read,FileShare.ReadWrite), Encoding.GetEncoding("gb2312"), true)) {
                // linesSample buffers the raw definition lines of the pattern whose header was
                // read last; patternName and description belong to that same header.
                List<string> linesSample = new List<string>();
                string patternName = "";
                string description = "";
                while (!reader.EndOfStream) {
                    string line = reader.ReadLine();
                    if (line == null) {
                        throw new FileLoadException("Unknown error reading pat file.", file);
                    }
                    line = line.Trim();
                    // The skip is suppressed at end of stream so that the last iteration still
                    // reaches the flush below.
                    if (string.IsNullOrEmpty(line) && !reader.EndOfStream)
                        continue;

                    //this is a comment line in the PAT file, which must begin in the first column with (;).
                    if (line.StartsWith(";", StringComparison.Ordinal) && !reader.EndOfStream)
                        continue;

                    // A new header closes the pattern collected so far. At end of stream the last
                    // line, unless blank or a comment, is added first, so the final pattern is not lost.
                    if (line.StartsWith("*", StringComparison.Ordinal) || reader.EndOfStream) {
                        if (reader.EndOfStream && line.Length > 0 && !line.StartsWith(";", StringComparison.Ordinal)) {
                            linesSample.Add(line);
                        }
                        // Lines that come before any header, or under a header with an empty name,
                        // are dropped. A header with no definition lines produces no pattern.
                        if (linesSample.Count > 0 && (!string.IsNullOrEmpty(patternName))) {
                            List<HatchPatternLine> lines = new List<HatchPatternLine>();
                            foreach (var item in linesSample) {
                                // Lines with fewer than five fields are skipped without notice, so
                                // a pattern can end up with fewer lines than the file had, or with
                                // none.
                                if (ParsePatternLine(item, out var patternLine)) {
                                    if (patternLine != null) {
                                        lines.Add(patternLine);
                                    }
                                }
                            }
                            hatchPatterns.Add(new HatchPatternData(patternName, lines, description, HatchPatternData.hatchReadType.Pat));
                        }
                        // The new header's name and description take over only after the previous
                        // pattern has been stored.
                        if (line.StartsWith("*", StringComparison.Ordinal)) {
                            var kv = ParsePattrernName(line);
                            patternName = kv.Key;
                            description = kv.Value;
                        }
                        // The buffer is cleared at every header and at the end, so definition
                        // lines never carry over into the next pattern.
                        linesSample.Clear();
                        continue;
                    }
                    linesSample.Add(line);
                }
            }
            return hatchPatterns;
        }
    }
}
