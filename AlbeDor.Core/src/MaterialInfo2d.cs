/*
 * Describes a 2D material as an id, a name and a list of scale, hatch and layer string triples,
 * each of which converts to and from PropertyObject dictionaries. Reading accepts two stored
 * layouts: a ScaleInfos list of three-string JSON tuples, or a ScaleHatchInfos list of
 * ScaleHatchInfo objects. Writing always produces the second layout. Static fields give the JSON
 * file location beside the running assembly.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace AlbeDor.Core
{
    public class ScaleHatchInfo : IConvertDictionary
    {
        public string Scale;
        public string Hatch;
        public string Layer;
        public ScaleHatchInfo() { }
        public ScaleHatchInfo(string scale, string hatch, string layer)
        {
            this.Scale = scale;
            this.Hatch = hatch;
            this.Layer = layer;
        }
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Scale = props.GetString(nameof(Scale));
            Hatch = props.GetString(nameof(Hatch));
            Layer = props.GetString(nameof(Layer));
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // If a passed-in dict already holds one of these keys, Add throws.
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add(nameof(Scale), Scale);
            dict.Add(nameof(Hatch), Hatch);
            dict.Add(nameof(Layer), Layer);
            return dict;
        }
    }
    public class MaterialInfo2d : IConvertDictionary
    {
        public string Uuid { get; set; }
        public string MaterialName { get; set; }
        /// <summary>
        /// 比例（"1:100"，"1:100"，"1:200"），材质填充（ "fill1" ， "fill2"），填充图层（）。
        /// </summary>
        public List<ScaleHatchInfo> ScaleHatchInfos { get; set; } = new List<ScaleHatchInfo>();
        public MaterialInfo2d() { }
        public override string ToString()
        {
            // Anything that formats the object as text shows the material name.
            return MaterialName;
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add(nameof(Uuid), Uuid);
            dict.Add(nameof(MaterialName), MaterialName);
            dict.Add(nameof(ScaleHatchInfos), ScaleHatchInfos);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            this.MaterialName = props.GetString(nameof(MaterialName));
            this.Uuid = props.GetString(nameof(Uuid));
            // The ScaleInfos key takes precedence when both keys are present.
            if (props.ContainsKey("ScaleInfos"))
            {
                this.ScaleHatchInfos = props.GetObjectList<ScaleHatchInfo>("ScaleInfos", (prop) =>
                {
                    // Each element's text is read as a three-string tuple whose items map in order
                    // to Scale, Hatch and Layer.
                    var t = JsonSerializer.Deserialize<Tuple<string, string, string>>(prop.ToString());
                    return new ScaleHatchInfo() { Scale = t.Item1, Hatch = t.Item2, Layer = t.Item3 };
                });
            }
            else
            {
                this.ScaleHatchInfos = props.GetObjects<List<ScaleHatchInfo>, ScaleHatchInfo>(nameof(ScaleHatchInfos));
            }
        }
        /// <summary>
        /// Computed once when the type is first used, from the directory of the running assembly;
        /// the file path joins it with backslashes.
        /// </summary>
        private static string Path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string FilePath = Path + "\\MaterialInfor2d\\MaterialInfo2d.Json";
        public static string PropertyName = "MaterialInfo2d";
    }
}
