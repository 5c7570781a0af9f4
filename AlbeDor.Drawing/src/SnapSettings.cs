/*
 * Holds the snapping, grid, polar tracking and dynamic prompt options, and keeps one stored copy
 * of them as JSON in the file at ConfigPathManager.FilePath_SnapSetting. Current reads that file
 * under a static lock on every access and builds a fresh instance through ReadJson. When the file
 * is absent, Current writes the defaults there first. UpdateCurrent and ToJsonFile overwrite the
 * file through WriteJson. WriteJson and ReadJson are a hand-written pair: each value is written as
 * its ToString text and parsed back by property name, so a property added to one must also be
 * added to the other. The static display sizes and integer snapping values are shared by all
 * instances and are never saved or copied here.
 */
using AlbeDor.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlbeDor.MathLib;
namespace AlbeDor.Drawing
{
    /// <summary>
    /// 捕捉和追踪参数
    /// </summary>
    public class SnapSettings
    {
        /// <summary>
        /// 捕捉和跟踪
        /// </summary>
        public bool Enabled { get; set; } = true;

        public bool SpacingOn { get; set; }

        /// <summary>
        /// 获取设置捕捉间距
        /// </summary>
        public double SpacingX { get; set; } = 10;

        public double SpacingY { get; set; } = 10;

        /// <summary>
        /// This flag is only stored, copied and saved here; nothing in this class keeps SpacingX
        /// and SpacingY equal when it is true, and GridSpaceEqual is likewise only stored.
        /// </summary>
        public bool SpacingXYEqual { get; set; } = true;

        /// <summary>
        /// 设置网格标记
        /// </summary>
        public bool GridOn { get; set; }

        public double GridSpaceX { get; set; } = 10;

        public double GridSpaceY { get; set; } = 10;

        public double GridUnitCount { get; set; } = 5;

        public bool GridSpaceEqual { get; set; } = true;

        public bool GridOnModelSpace { get; set; }

        public bool GridOnBlockEditor { get; set; }

        public bool GridOnPaperSpace { get; set; }


        /// <summary>
        /// 最大追踪距离，以像素为单位
        /// </summary>
        static public float MaxDistance = 20;

        /// <summary>
        /// 参考点显示大小，以像素为单位
        /// </summary>
        static public float RefPointSize = 15;

        /// <summary>
        /// 捕捉点显示大小，以像素为单位
        /// </summary>
        static public float SnapPointSize = 30;

        /// <summary>
        /// 设置极轴追踪
        /// </summary>
        public bool PolarTracing { get; set; }

        /// <summary>
        /// 极轴角设置
        /// </summary>
        public double PolarAngle { get; set; } = 90;

        /// <summary>
        /// These are the default polar increments. Copy takes the list returned by ListExt.Clone,
        /// and ReadJson replaces it with a new list built from the saved array, so an empty saved
        /// array loads as an empty list.
        /// </summary>
        public List<double> PolarFreqAngles { get; set; } = new List<double>() {30,45,60,90 };

        /// <summary>
        /// 绝对角度测量
        /// </summary>
        public bool PolarAngleMeasureAbsolute { get; set; } = true;

        /// <summary>
        /// 对象捕捉追踪设置
        /// </summary>
        public bool ObjectSnapTracking { get; set; }

        /// <summary>
        /// 动态提示模式
        /// </summary>
        public bool DynamicPrompts { get; set; }
        /// <summary>
        /// 动态提示模式扩展模式
        /// </summary>
        public bool DynamicPromptsExt { get; set; }

        /// <summary>
        /// 捕捉长度
        /// </summary>
        static public double SnapIntLength = 10;

        /// <summary>
        /// 是否捕捉整数
        /// </summary>
        static public bool SnapInt = true;

        /// <summary>
        /// 当前 UCS 中的对象捕捉模式
        /// </summary>
        public SnapPointType PointType { get; set; } = SnapPointType.Endpoint | SnapPointType.Midpoint | SnapPointType.Center | SnapPointType.Intersection | SnapPointType.Nearest | SnapPointType.GridLine
            | SnapPointType.GridPoint | SnapPointType.APParentIntersect;

        /// <summary>
        /// 对象捕捉
        /// </summary>
        public bool ObjectOn { get; set; }

        /// <summary>
        /// 对象捕捉 3D
        /// </summary>
        public bool Object3dOn { get; set; }

        /// <summary>
        /// 获取一个值，该值指示UCS中的3D捕捉模式。
        /// </summary>
        public Snap3dPointType Point3dType { get; set; }

        /// <summary>
        /// 状态栏是否打开捕捉，为了3d实现不影响到捕捉设置
        /// </summary>
        public bool TempEnabled { get; set; } = true;

        /// <summary>
        /// Snapping counts as on only when both the saved Enabled switch and TempEnabled are true;
        /// for example, Enabled = true with TempEnabled = false gives false.
        /// </summary>
        public bool CheckEnabled()
        {
            return TempEnabled && Enabled;
        }

        /// <summary>
        /// Overwrites every saved instance property from ss except TempEnabled and Record, which
        /// keep the receiver's values. ss is dereferenced at once, so it must not be null.
        /// </summary>
        public void Copy(SnapSettings ss) 
        {
            this.Enabled = ss.Enabled;
            this.SpacingOn = ss.SpacingOn;
            this.SpacingX = ss.SpacingX;
            this.SpacingY = ss.SpacingY;
            this.SpacingXYEqual = ss.SpacingXYEqual;
            this.GridOn = ss.GridOn;
            this.GridSpaceX = ss.GridSpaceX;
            this.GridSpaceY = ss.GridSpaceY;
            this.GridUnitCount = ss.GridUnitCount;
            this.GridSpaceEqual = ss.GridSpaceEqual;
            this.GridOnModelSpace = ss.GridOnModelSpace;
            this.GridOnPaperSpace = ss.GridOnPaperSpace;
            this.GridOnBlockEditor = ss.GridOnBlockEditor;
            this.DynamicPrompts = ss.DynamicPrompts;
            this.DynamicPromptsExt = ss.DynamicPromptsExt;
            this.PolarTracing = ss.PolarTracing;
            this.PolarAngle = ss.PolarAngle;
            this.PolarAngleMeasureAbsolute = ss.PolarAngleMeasureAbsolute;
            // The list goes through ListExt.Clone instead of being assigned directly like the
            // scalar members above.
            this.PolarFreqAngles = ListExt.Clone(ss.PolarFreqAngles);
            this.ObjectOn = ss.ObjectOn;
            this.ObjectSnapTracking = ss.ObjectSnapTracking;
            this.PointType = ss.PointType;
            this.Object3dOn = ss.Object3dOn;
            this.Point3dType = ss.Point3dType;
        }

        /// <summary>
        /// Starts from a default-constructed instance and copies into it, so TempEnabled and Record
        /// in the result are their defaults (true) rather than this instance's values.
        /// </summary>
        public SnapSettings Clone()
        {
            SnapSettings ss = new SnapSettings();
            ss.Copy(this);
            return ss;
        }

        /// <summary>
        /// 配置文件锁
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Every get touches the disk and returns a new instance, so changes to the returned object
        /// are not seen by other callers until it is passed to UpdateCurrent. The result is null
        /// when the file does not begin with a JSON object.
        /// </summary>
        public static SnapSettings Current
        {
            get
            {
                string configFilePath = ConfigPathManager.FilePath_SnapSetting;
                lock (locker)
                {
                    // An existing file is always parsed, even when it is empty or damaged; only a
                    // missing file leads to the defaults.
                    if (File.Exists(configFilePath))
                    {
                        return LoadSetting(configFilePath);
                    }
                    else
                    {
                        SnapSettings settings = new SnapSettings();
                        // ToJsonFile takes locker again while this thread already holds it; C#
                        // locks are reentrant for the owning thread, so this nested lock does not
                        // block.
                        ToJsonFile(settings);
                        return settings;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the file's text reader in a Json.NET token reader and hands it to ReadJson; both
        /// readers are disposed when parsing returns or throws.
        /// </summary>
        private static SnapSettings LoadSetting(string configFilePath)
        {
            using (StreamReader sr = System.IO.File.OpenText(configFilePath))
            using (JsonTextReader jsonTextReader = new JsonTextReader(sr))
            {
                return ReadJson(jsonTextReader);
            }
        }

        /// <summary>
        /// Later reads of Current see these settings because Current rereads the file on each
        /// access.
        /// </summary>
        public static void UpdateCurrent(SnapSettings settings)
        {
            ToJsonFile(settings);
        }

        public static void ToJsonFile(SnapSettings dfsFile)
        {
            ToJsonFile(dfsFile, ConfigPathManager.FilePath_SnapSetting);
        }

        /// <summary>
        /// Serializes into memory first and only then writes the whole text to jsonFilePath as
        /// UTF-8 bytes without a byte order mark, replacing any old content. Holding locker keeps
        /// this write from interleaving with Current's read in the same process.
        /// </summary>
        public static void ToJsonFile(SnapSettings dfsFile, string jsonFilePath)
        {
            lock (locker)
            {
                StringWriter sw = new StringWriter();
                JsonWriter jsonWriter = new JsonTextWriter(sw);

                dfsFile.WriteJson(jsonWriter);
                // Makes sure everything written through jsonWriter has reached sw before the text
                // is taken out.
                jsonWriter.Flush();

                string txt = sw.GetStringBuilder().ToString();
                File.WriteAllBytes(jsonFilePath, Encoding.UTF8.GetBytes(txt));
            }
        }

        /// <summary>
        /// Reads one object token by token. The first token must be StartObject, otherwise null is
        /// returned; an empty reader also gives null, since its token type is then None. Properties
        /// may come in any order. Each known name reads its value into the matching member, unknown
        /// names are skipped together with their values, and members whose names are absent keep
        /// their constructor defaults.
        /// </summary>
        public static SnapSettings ReadJson(JsonTextReader jr)
        {
            jr.Read();//{
            if (jr.TokenType != JsonToken.StartObject)
            {
                return null;
            }

            SnapSettings item = new SnapSettings();

            while (true)
            {
                jr.Read();//PropertyName
                // Reaching the outer object's EndObject ends parsing; other non-name tokens are
                // passed over by the next Read.
                if (jr.TokenType == JsonToken.EndObject)
                {
                    break;
                }
                else if (jr.TokenType == JsonToken.PropertyName)
                {
                    switch (jr.Value.ToString())
                    {

                        case "PointType":
                            jr.Read();//PropertyValue
                            // Enum.Parse accepts both a comma-separated list of names and a plain
                            // number, either of which Enum.ToString may produce for a combined
                            // value. A null value clears every mode to None, and a name the enum
                            // does not define throws.
                            item.PointType = jr.Value == null ? SnapPointType.None : (SnapPointType)Enum.Parse(typeof(SnapPointType), jr.Value.ToString());
                            break;
                        case "DynamicPrompts":
                            jr.Read();//PropertyValue
                            // Booleans are written as "True"/"False" text. bool.Parse reads them
                            // in either case, a null value becomes false, and any other text
                            // throws.
                            item.DynamicPrompts = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "DynamicPromptsExt":
                            jr.Read();//PropertyValue
                            item.DynamicPromptsExt = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "Enabled":
                            jr.Read();//PropertyValue
                            item.Enabled = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "GridOn":
                            jr.Read();//PropertyValue
                            item.GridOn = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "GridOnBlockEditor":
                            jr.Read();//PropertyValue
                            item.GridOnBlockEditor = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "GridOnModelSpace":
                            jr.Read();//PropertyValue
                            item.GridOnModelSpace = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "GridOnPaperSpace":
                            jr.Read();//PropertyValue
                            item.GridOnPaperSpace = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "GridSpaceEqual":
                            jr.Read();//PropertyValue
                            item.GridSpaceEqual = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "GridSpaceX":
                            jr.Read();//PropertyValue
                            // TryParse's result is ignored, so text that does not parse as a
                            // number stores 0 in GridSpaceX; the same holds for the other numeric
                            // entries.
                            double.TryParse(jr.Value.ToString(), out double gsx);
                            item.GridSpaceX = gsx;
                            break;
                        case "GridSpaceY":
                            jr.Read();//PropertyValue
                            double.TryParse(jr.Value.ToString(), out double gsy);
                            item.GridSpaceY = gsy;
                            break;
                        case "GridUnitCount":
                            jr.Read();//PropertyValue
                            double.TryParse(jr.Value.ToString(), out double guc);
                            item.GridUnitCount = guc;
                            break;
                        case "Object3dOn":
                            jr.Read();//PropertyValue
                            item.Object3dOn = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "ObjectOn":
                            jr.Read();//PropertyValue
                            // Unlike the other switches, a null ObjectOn value loads as true,
                            // while a missing ObjectOn property leaves the default false.
                            item.ObjectOn = jr.Value == null || bool.Parse(jr.Value.ToString());
                            break;
                        case "ObjectSnapTracking":
                            jr.Read();//PropertyValue
                            item.ObjectSnapTracking = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "Point3dType":
                            jr.Read();//PropertyValue
                            // A null value gives Snap3dPointType.None, which mirrors the PointType
                            // handling above.
                            item.Point3dType = jr.Value == null ? Snap3dPointType.None : (Snap3dPointType)Enum.Parse(typeof(Snap3dPointType), jr.Value.ToString());
                            break;
                        case "PolarAngle":
                            jr.Read();//PropertyValue
                            double.TryParse(jr.Value.ToString(), out double pa);
                            item.PolarAngle = pa;
                            break;
                        case "PolarAngleMeasureAbsolute":
                            jr.Read();//PropertyValue
                            item.PolarAngleMeasureAbsolute = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "PolarFreqAngles":
                            // This Read consumes StartArray. Each following token up to EndArray
                            // is parsed as a number, and an entry that does not parse adds 0; for
                            // example, ["30","45"] gives the list 30, 45.
                            jr.Read();//Start Array
                            List<double> list = new List<double>();
                            while (true)
                            {
                                jr.Read();//PropertyValue or EndArray
                                if (jr.TokenType == JsonToken.EndArray)
                                {
                                    break;
                                }
                                double.TryParse(jr.Value.ToString(),out double v);
                                list.Add(v);
                            }
                            item.PolarFreqAngles = list;
                            break;
                        case "PolarTracing":
                            jr.Read();//PropertyValue
                            item.PolarTracing = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "SpacingOn":
                            jr.Read();//PropertyValue
                            item.SpacingOn = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "SpacingX":
                            jr.Read();//PropertyValue
                            double.TryParse(jr.Value.ToString(),out double sx);
                            item.SpacingX = sx;
                            break;
                        case "SpacingY":
                            jr.Read();//PropertyValue
                            double.TryParse(jr.Value.ToString(), out double sy);
                            item.SpacingY = sy;
                            break;
                        case "SpacingXYEqual":
                            jr.Read();//PropertyValue
                            item.SpacingXYEqual = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        case "TempEnabled":
                            jr.Read();//PropertyValue
                            item.TempEnabled = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        // Record is read like the other switches even though Copy does not carry
                        // it.
                        case "Record":
                            jr.Read();//PropertyValue
                            item.Record = jr.Value != null && bool.Parse(jr.Value.ToString());
                            break;
                        default:
                            // On a PropertyName token, Skip moves past that property's whole
                            // value, including nested objects or arrays, so the loop continues at
                            // the next name.
                            jr.Skip();//PropertyValue
                            break;
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Writes each member that ReadJson recognises as a JSON string produced by ToString, with
        /// the angle list written as an array of strings. For example, SpacingX = 10 is written as
        /// "SpacingX": "10" and read back through double.TryParse. ReadJson matches by name, so the
        /// order here is free.
        /// </summary>
        private void WriteJson(JsonWriter jw)
        {
            jw.WriteStartObject();

            jw.WritePropertyName("PointType");
            jw.WriteValue(this.PointType.ToString());

            jw.WritePropertyName("DynamicPrompts");
            jw.WriteValue(this.DynamicPrompts.ToString());

            jw.WritePropertyName("DynamicPromptsExt");
            jw.WriteValue(this.DynamicPromptsExt.ToString());

            jw.WritePropertyName("Enabled");
            jw.WriteValue(this.Enabled.ToString());

            jw.WritePropertyName("GridOn");
            jw.WriteValue(this.GridOn.ToString());

            jw.WritePropertyName("GridOnBlockEditor");
            jw.WriteValue(this.GridOnBlockEditor.ToString());

            jw.WritePropertyName("GridOnModelSpace");
            jw.WriteValue(this.GridOnModelSpace.ToString());

            jw.WritePropertyName("GridOnPaperSpace");
            jw.WriteValue(this.GridOnPaperSpace.ToString());

            jw.WritePropertyName("GridSpaceEqual");
            jw.WriteValue(this.GridSpaceEqual.ToString());

            jw.WritePropertyName("GridSpaceX");
            jw.WriteValue(this.GridSpaceX.ToString());

            jw.WritePropertyName("GridSpaceY");
            jw.WriteValue(this.GridSpaceY.ToString());

            jw.WritePropertyName("GridUnitCount");
            jw.WriteValue(this.GridUnitCount.ToString());

            jw.WritePropertyName("Object3dOn");
            jw.WriteValue(this.Object3dOn.ToString());

            jw.WritePropertyName("ObjectOn");
            jw.WriteValue(this.ObjectOn.ToString());

            jw.WritePropertyName("ObjectSnapTracking");
            jw.WriteValue(this.ObjectSnapTracking.ToString());

            jw.WritePropertyName("Point3dType");
            jw.WriteValue(this.Point3dType.ToString());

            jw.WritePropertyName("PolarAngle");
            jw.WriteValue(this.PolarAngle.ToString());

            jw.WritePropertyName("PolarAngleMeasureAbsolute");
            jw.WriteValue(this.PolarAngleMeasureAbsolute.ToString());

            jw.WritePropertyName("PolarFreqAngles");
            // The angles are written in list order, and ReadJson rebuilds the list in the same
            // order.
            jw.WriteStartArray();
            foreach (double angle in PolarFreqAngles)
            {
                jw.WriteValue(angle.ToString());
            }
            jw.WriteEndArray();

            jw.WritePropertyName("PolarTracing");
            jw.WriteValue(this.PolarTracing.ToString());

            jw.WritePropertyName("SpacingOn");
            jw.WriteValue(this.SpacingOn.ToString());

            jw.WritePropertyName("SpacingX");
            jw.WriteValue(this.SpacingX.ToString());

            jw.WritePropertyName("SpacingY");
            jw.WriteValue(this.SpacingY.ToString());

            jw.WritePropertyName("SpacingXYEqual");
            jw.WriteValue(this.SpacingXYEqual.ToString());

            // TempEnabled and Record are saved and loaded, although Copy and Clone do not carry
            // them between instances.
            jw.WritePropertyName("TempEnabled");
            jw.WriteValue(this.TempEnabled.ToString());

            jw.WritePropertyName("Record");
            jw.WriteValue(this.Record.ToString());

            jw.WriteEndObject();
        }


        /// <summary>
        /// 启示状态栏是否记录，为了3d实现不影响到状态栏设置
        /// </summary>
        public bool Record { get; set; } = true;
    }
}
