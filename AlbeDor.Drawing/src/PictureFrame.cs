/*
 * Drawing frame definitions, each with a name, width and height, stored as a JSON array. Loading
 * reads the default config path or a given one; a missing file is created containing an empty
 * array, and an empty list is returned. ReadJson walks the reader token by token. ToJsonFile
 * writes every frame through WriteJson into a string and then to disk.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlbeDor.Drawing
{
    public class PictureFrame
    {
        /// <summary>
        /// 高度
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 宽度
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 图框名称
        /// </summary>
        public string PictureFrameName { get; set; }

        #region 加载本地化信息
        /// <summary>
        /// 加载图框配置
        /// </summary>
        /// <returns></returns>
        public static List<PictureFrame> LoadPicture()
        {
            return LoadPicture(Runtime.ConfigPathManager.FilePath_PictureFrame);
        }


        /// <summary>
        /// 加载图框配置
        /// </summary>
        /// <returns></returns>
        public static List<PictureFrame> LoadPicture(string configFilePath)
        {
            //判断是否存在图框配置文件
            if (!File.Exists(configFilePath))
            {
                //如果没有则创建一个
                File.AppendAllText(configFilePath, "[]");
                return new List<PictureFrame>();
            }
            using (StreamReader sr = File.OpenText(configFilePath))
            {
                using (JsonTextReader jr = new JsonTextReader(sr))
                {
                    return ReadJson(jr);
                }
            }
        }
        #endregion

        #region 保存本地化信息
        public static void ToJsonFile(List<PictureFrame> dfsFiles)
        {
            //保存
            ToJsonFile(dfsFiles, Runtime.ConfigPathManager.FilePath_PictureFrame);
        }

        public static void ToJsonFile(List<PictureFrame> dfsFiles, string jsonFilePath)
        {
            //转Json
            using (StringWriter swc = new StringWriter())
            {
                using (JsonWriter jw = new JsonTextWriter(swc))
                {
                    jw.WriteStartArray();
                    foreach (var item in dfsFiles)
                    {
                        item.WriteJson(jw);
                    }
                    jw.WriteEndArray();
                    // Flushes the writer so all JSON is in the StringWriter before its buffer is
                    // read.
                    jw.Flush();
                    string jsonStr = swc.GetStringBuilder().ToString();
                    // Replaces the whole file with UTF-8 bytes and no byte-order mark.
                    File.WriteAllBytes(jsonFilePath, Encoding.UTF8.GetBytes(jsonStr));
                }
            }
        }
        #endregion


        #region 读Json
        private static List<PictureFrame> ReadJson(JsonTextReader jr)
        {
            jr.Read();
            // A file that does not start with an array yields null, not an empty list; callers
            // receive whichever is returned.
            if (jr.TokenType != JsonToken.StartArray)
                return null;
            List<PictureFrame> dfsFiles = new List<PictureFrame>();
            while (true)
            {
                jr.Read();
                // Objects are read until the first token that is not an object start, normally the
                // closing bracket of the array.
                if (jr.TokenType != JsonToken.StartObject)
                    break;

                var dfsfile = new PictureFrame();
                while (true)
                {
                    jr.Read();
                    if (jr.TokenType == JsonToken.PropertyName)
                    {
                        // Unrecognised property names fall through, and their value tokens are
                        // skipped by the inner loop.
                        switch (jr.Value.ToString())
                        {
                            //图框名称
                            case "PictureFrameName":
                                jr.Read();
                                dfsfile.PictureFrameName = jr.Value.ToString();
                                break;

                            //宽度
                            case "Width":
                                jr.Read();
                                // A JSON null becomes 0. Any other value is converted to text and
                                // parsed with the current culture, which matches how WriteJson
                                // formats it.
                                dfsfile.Width = jr.Value != null ? double.Parse(jr.Value.ToString()) : 0;
                                break;

                            //高度
                            case "Height":
                                jr.Read();
                                dfsfile.Height = jr.Value != null ? double.Parse(jr.Value.ToString()) : 0;
                                break;
                        }
                    }
                    else if (jr.TokenType == JsonToken.EndObject)
                        break;
                }
                dfsFiles.Add(dfsfile);
            }
            return dfsFiles;
        }
        #endregion

        #region 写Json
        private void WriteJson(JsonWriter jw)
        {
            jw.WriteStartObject();

            jw.WritePropertyName("PictureFrameName");
            jw.WriteValue(PictureFrameName.ToString());

            jw.WritePropertyName("Height");
            // Numbers are written as strings in the current culture; ReadJson accepts them through
            // double.Parse.
            jw.WriteValue(Height.ToString());

            jw.WritePropertyName("Width");
            jw.WriteValue(Width.ToString());

            jw.WriteEndObject();
        }
        #endregion
    }
}
