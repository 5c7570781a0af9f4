/*
 * Converts JSON into the document model and back. SaveList writes a list under one named property
 * of a root object, and the Read* extensions pull typed values, geometry, elements, blocks,
 * materials, definitions and associations out of JsonElement properties. Most collection readers
 * share one shape: a missing or null property yields an empty result, and each array item is
 * flattened by ConvertToDictionaryObject into a PropertyObject tree. Empty or non-object items are
 * skipped, and each remaining item is built through FromDictionary. Per-item work is wrapped in
 * TryLoadItem, which hands failures to ReportLoadIssue, and the ambient SerializationSafetyContext
 * decides whether loading goes on. Elements are created by ReadElement and the CreateElement
 * overloads, which match a TypeName against LcDocument.ElementTypes.
 */
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Threading.Tasks;
using AlbeDor.Core.Elements;
using System.Collections.ObjectModel;

namespace AlbeDor.Core
{
    /// <summary>
    /// JSON扩展方法
    /// JSON extension methods
    /// </summary>
    public static class JsonReaderExt
    {
        #region 集合保存
        /// <summary>
        /// 保存列表到Json文件
        /// Save list to Json file
        /// </summary>
        /// <param name="materialInfo2ds">列表 / The list</param>
        /// <param name="propertyName">属性名 / Property name</param>
        /// <param name="filePath">文件路径 / File path</param>
        /// <typeparam name="T">类型参数 / Type parameter</typeparam>
        public static void SaveList<T>(IEnumerable<T> materialInfo2ds, string propertyName, string filePath)
        {
            // GetDirectoryName returns an empty string for a bare file name such as "list.json",
            // so the check skips directory creation when the file goes in the current directory.
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create truncates an existing file, so each call rewrites the whole list.
            // FileShare.None keeps other handles out while writing.
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // These writer options govern the surrounding object and the property name; the
                // serializer options below are handed to JsonWriterExt.WriteCollectionProperty
                // together with the items.
                var options = new JsonWriterOptions
                {
                    Indented = true, // 是否美化JSON格式 / Whether to indent JSON
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
                };

                // Null members are omitted and public fields are included alongside properties;
                // UnsafeRelaxedJsonEscaping leaves non-ASCII text and HTML-sensitive characters
                // unescaped in item values.
                var serializerOptions = new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    WriteIndented = true,
                    IncludeFields = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                using (Utf8JsonWriter writer = new Utf8JsonWriter(fs, options))
                {
                    // The output has the shape {"propertyName": [ ... ]}, the same shape
                    // LoadDefaultConfig reads back when given the same property name.
                    writer.WriteStartObject();
                    
                    // 写入集合属性 / Write collection property
                    JsonWriterExt.WriteCollectionProperty(writer, propertyName, materialInfo2ds, serializerOptions, null);
                    
                    writer.WriteEndObject();
                    // Flush pushes buffered bytes into the FileStream before the nested using
                    // blocks dispose the writer and then the stream.
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// 加载默认配置文件
        /// Load default configuration file
        /// </summary>
        /// <typeparam name="T">类型参数 / Type parameter</typeparam>
        /// <param name="propertyName">属性名 / Property name</param>
        /// <param name="filePath">文件路径 / File path</param>
        /// <returns>列表 / The list</returns>
        public static List<T> LoadDefaultConfig<T>(string propertyName, string filePath)
            where T : IConvertDictionary, new()
        {
            // A missing file and a zero-length file both give an empty list rather than an error;
            // malformed JSON still throws from JsonDocument.Parse.
            if (!File.Exists(filePath))
            {
                return new List<T>();
            }

            using(FileStream fileStraem = File.OpenRead(filePath))
            {
                if (fileStraem.Length == 0)
                {
                    return new List<T>();
                }

                // The JsonDocument is disposed on leaving this block, so every item is fully built
                // into a T object before returning and no JsonElement is handed out.
                using (var jdc = JsonDocument.Parse(fileStraem))
                {
                    // RootElement is copied into a local because ReadCollectionProperty is a ref
                    // extension and needs a variable, which a property result is not.
                    var jele = jdc.RootElement;
                    return jele.ReadCollectionProperty<T>(propertyName);
                }
            }
        }

        /// <summary>
        /// 读取集合属性
        /// Read collection property
        /// </summary>
        /// <typeparam name="T">类型参数 / Type parameter</typeparam>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>集合 / Collection</returns>
        public static List<T> ReadCollectionProperty<T>(this ref JsonElement jele, string name)
            where T : IConvertDictionary, new()
        {
            // A missing property or a JSON null both yield an empty list; any other non-array
            // value makes EnumerateArray throw, and nothing in this method catches it.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return new List<T>();
            }

            var arrays = cele.EnumerateArray();
            List<T> materialInfo2ds = new List<T>();
            foreach (var obj in arrays)
            {
                // Non-object items give null and empty objects give a zero-count dictionary; both
                // are skipped, so [{}, 5, {"A":1}] yields a single item.
                var dic = ConvertToDictionaryObject(obj);
                if (dic != null && dic.Count != 0)
                {
                    T info = new T();
                    info.FromDictionary(dic);
                    materialInfo2ds.Add(info);
                }
            }

            return materialInfo2ds;
        }

        /// <summary>
        /// 检查是否为空或未定义
        /// Check if null or undefined
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <returns>是否为空或未定义 / Whether null or undefined</returns>
        public static bool NullOrUndefined(this ref JsonElement jele)
        {
            // Undefined is also the kind of the default JsonElement that TryGetProperty puts in
            // its out value when the property is absent.
            return jele.ValueKind == JsonValueKind.Null || jele.ValueKind == JsonValueKind.Undefined;
        }

        /// <summary>
        /// 读取字符串属性
        /// Read string property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="required">是否必需 / Whether required</param>
        /// <returns>字符串值 / String value</returns>
        public static string ReadStringProperty(this ref JsonElement jele, string name, bool required = false)
        {
            // Three outcomes: required and absent throws, absent or JSON null returns null,
            // otherwise GetString, which throws for numbers or other non-string values.
            bool bl = jele.TryGetProperty(name, out JsonElement cele);
            if (required && !bl)
            {
                // 抛出异常 / Throw exception
                throw new Exception("errorformat");
            }
            if (!bl || cele.NullOrUndefined())
            {
                return null;
            }
            return cele.GetString();
        }

        /// <summary>
        /// 读取布尔属性
        /// Read boolean property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>布尔值或null / Boolean value or null</returns>
        public static bool? ReadBoolProperty(this ref JsonElement jele, string name)
        {
            // The nullable return keeps "absent" distinct from false; a string such as "true" is
            // not accepted, since GetBoolean only takes JSON true or false.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            return cele.GetBoolean();
        }

        /// <summary>
        /// 读取整数属性
        /// Read integer property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>整数值 / Integer value</returns>
        public static int ReadIntProperty(this ref JsonElement jele, string name)
        {
            // Missing and null both return 0, so callers cannot tell them from a stored 0;
            // GetInt32 throws for values such as 1.5 or ones outside the Int32 range.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return 0;
            }
            return cele.GetInt32();
        }
        
        /// <summary>
        /// 读取大整数属性
        /// Read double property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>大整数值 / Double value</returns>
        public static double ReadDoubleProperty(this ref JsonElement jele, string name)
        {
            // Same defaulting as the integer readers: absent or null gives 0.0, and any JSON
            // number is accepted.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return 0;
            }
            return cele.GetDouble();
        }

        /// <summary>
        /// 读取长整数属性
        /// Read long property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>长整数值 / Long value</returns>
        public static long ReadLongProperty(this ref JsonElement jele, string name)
        {
            // Absent or null gives 0; GetInt64 rejects fractional numbers such as 2.5.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return 0;
            }
            return cele.GetInt64();
        }

        /// <summary>
        /// 读取ID属性
        /// Read ID property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>ID值 / ID value</returns>
        public static long ReadIdProperty(this ref JsonElement jele, string name)
        {
            // Reads exactly as ReadLongProperty does, so an absent or null Id comes back as 0.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return 0;
            }
            return cele.GetInt64();
        }

        /// <summary>
        /// 读取3x3矩阵属性
        /// Read 3x3 matrix property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>3x3矩阵 / 3x3 matrix</returns>
        public static Matrix3 ReadMatrix3dProperty(this ref JsonElement jele, string name)
        {
            // Absent or null returns null, so callers must handle a missing matrix themselves.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            // The buffer is sized for nine entries and filled in array order; a shorter JSON array
            // leaves the trailing entries at 0, e.g. [1,2,3] gives 1,2,3 followed by six zeros.
            double[] items = new double[9];
            JsonElement[] mateles = cele.EnumerateArray().ToArray();
            for (int i = 0; i < mateles.Length; i++)
            {
                items[i] = mateles[i].GetDouble();
            }
            return new Matrix3().FromArray(items);
        }

        /// <summary>
        /// 读取4x4矩阵属性
        /// Read 4x4 matrix property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>4x4矩阵 / 4x4 matrix</returns>
        public static Matrix4 ReadMatrix4dProperty(this ref JsonElement jele, string name)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            // The buffer holds sixteen entries filled in array order; a shorter array leaves the
            // rest at 0 before FromArray builds the matrix.
            double[] items = new double[16];
            JsonElement[] mateles = cele.EnumerateArray().ToArray();
            for (int i = 0; i < mateles.Length; i++)
            {
                items[i] = mateles[i].GetDouble();
            }
            return new Matrix4().FromArray(items);
        }

        /// <summary>
        /// 读取3D变换属性
        /// Read 3D transform property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>3D变换 / 3D transform</returns>
        public static Transform3d ReadTransform3dProperty(this ref JsonElement jele, string name)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            // The transform starts empty, and each part is filled by Copy from a sub-property of
            // the transform object: Origin, Position and Scales as number arrays, Euler as [x, y,
            // z, order].
            Transform3d transform3D = new Transform3d(null, null, null, null);
            transform3D.Origin.Copy(cele.ReadVector3dProperty("Origin"));
            transform3D.Position.Copy(cele.ReadVector3dProperty("Position"));
            transform3D.Euler.Copy(cele.ReadEulerProperty("Euler"));
            transform3D.Scales.Copy(cele.ReadVector3dProperty("Scales"));
            return transform3D;
        }

        /// <summary>
        /// 读取对象属性
        /// Read object property
        /// </summary>
        /// <typeparam name="T">类型参数 / Type parameter</typeparam>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>对象 / The object</returns>
        public static T ReadObjectProperty<T>(this ref JsonElement jele, string name)
        {
            // Absent or null yields default(T), which is null for reference types and zero for
            // value types.
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return default;
            }
            // Deserialize runs with default serializer options, so property names match
            // case-sensitively and fields are not read.
            return JsonSerializer.Deserialize<T>(cele);
        }

        /// <summary>
        /// 读取2D向量属性
        /// Read 2D vector property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>2D向量 / 2D vector</returns>
        public static Vector2 ReadVector2dProperty(this ref JsonElement jele, string name)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            // Needs at least two numbers; extra entries are ignored, so [1, 2, 3] reads as (1, 2).
            JsonElement[] vals = cele.EnumerateArray().ToArray();
            double x = vals[0].GetDouble();
            double y = vals[1].GetDouble();
            return new Vector2(x, y);
        }

        /// <summary>
        /// 读取2D向量对象
        /// Read 2D vector object
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <returns>2D向量 / 2D vector</returns>
        public static Vector2 ReadVector2dObject(this ref JsonElement jele)
        {
            // Unlike ReadVector2dProperty this reads the element itself, so the caller passes the
            // array directly and there is no null check.
            JsonElement[] vals = jele.EnumerateArray().ToArray();
            double x = vals[0].GetDouble();
            double y = vals[1].GetDouble();
            return new Vector2(x, y);
        }

        /// <summary>
        /// 读取3D向量属性
        /// Read 3D vector property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>3D向量 / 3D vector</returns>
        public static Vector3 ReadVector3dProperty(this ref JsonElement jele, string name)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            // Needs at least three numbers; extra entries are ignored, so [1, 2, 3, 4] reads as
            // (1, 2, 3).
            JsonElement[] vals = cele.EnumerateArray().ToArray();
            double x = vals[0].GetDouble();
            double y = vals[1].GetDouble();
            double z = vals[2].GetDouble();
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// 读取欧拉角属性
        /// Read Euler angle property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>欧拉角 / Euler angle</returns>
        public static Euler ReadEulerProperty(this ref JsonElement jele, string name)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            // The array layout is [x, y, z, order], with the fourth value an integer cast straight
            // to RotationOrders; an integer with no matching member still casts without error.
            JsonElement[] vals = cele.EnumerateArray().ToArray();
            double x = vals[0].GetDouble();
            double y = vals[1].GetDouble();
            double z = vals[2].GetDouble();
            Euler.RotationOrders order = (Euler.RotationOrders)(vals[3].GetInt32());
            return new Euler(x, y, z, order);
        }

        /// <summary>
        /// 读取四元数属性
        /// Read quaternion property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>四元数 / Quaternion</returns>
        public static Quaternion ReadQuaternionProperty(this ref JsonElement jele, string name)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return null;
            }
            
            // Components are read in x, y, z, w order, so a four-element array is required and the
            // w value comes last.
            JsonElement[] vals = cele.EnumerateArray().ToArray();
            double x = vals[0].GetDouble();
            double y = vals[1].GetDouble();
            double z = vals[2].GetDouble();
            double w = vals[3].GetDouble();
            return new Quaternion(x, y, z, w);
        }

        /// <summary>
        /// 读取集合基础属性
        /// Read collection base property
        /// </summary>
        /// <typeparam name="K">集合类型 / Collection type</typeparam>
        /// <typeparam name="T">元素类型 / Element type</typeparam>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <param name="creader">创建器 / Creator</param>
        /// <returns>集合 / Collection</returns>
        public static K ReadCollectionPropertyBase<K, T>(this ref JsonElement jele, string name, LcDocument doc, Func<JsonElement, T> creader = null)
            where K : ICollection<T>, new()
            where T : class
        {
            // Missing or null gives a new empty K.
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new K();
            }

            // The branch for every item is chosen from T alone, not from the item's content; ktype
            // holds the element type T.
            Type ktype = typeof(T);
            Type eleType = typeof(ElementType);
            Type xrefType = typeof(LcXref);
            Type objType = typeof(LcObject);

            var tobj = new K();
            int itemIndex = 0;
            foreach (JsonElement element in obj.EnumerateArray())
            {
                // index and itemValue are per-iteration copies; itemValue is needed because a
                // foreach variable is read-only and cannot be passed by ref to ReadXrefObject.
                int index = itemIndex;
                JsonElement itemValue = element;
                // The lambda runs at once inside TryLoadItem, so a failing item is reported with
                // its index and, if the context tolerates it, skipped while the loop goes on.
                TryLoadItem(name, index, typeof(T), null, () =>
                {
                    // A supplied creader overrides every type-based branch below.
                    if (creader != null)
                    {
                        tobj.Add(creader(itemValue));
                    }
                    else if (ktype.Equals(eleType))//ElementType
                    {
                        T item = JsonSerializer.Deserialize<T>(itemValue);
                        tobj.Add(item);
                    }
                    else if (ktype.Equals(xrefType))
                    {
                        // Xrefs are not deserialized; ReadXrefObject opens the referenced file and
                        // applies only the path, Id and flags from the JSON.
                        LcXref item = ReadXrefObject(ref itemValue, doc);
                        item.DirtyType = DirtyType.Add;
                        tobj.Add(item as T);
                    }
                    else if (ktype.IsSubclassOf(objType))
                    {
                        // The exact ElementType and LcXref tests come first, so those types never
                        // reach this subclass branch; a T that matches none of the branches is
                        // silently not added.
                        T item = JsonSerializer.Deserialize<T>(itemValue);
                        (item as LcObject).Document = doc;
                        (item as LcObject).DirtyType = DirtyType.Add;
                        tobj.Add(item);
                    }
                });
                // Incremented outside the lambda, so a failed item still advances the index
                // reported for the next one.
                itemIndex++;
            }
            return tobj;
        }
        
        /// <summary>
        /// 读取块集合属性
        /// Read block collection property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>块集合 / Block collection</returns>
        public static LcBlockCollection ReadBlockCollection(this ref JsonElement jele, string name, LcDocument doc = null)
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new LcBlockCollection();
            }
            var arrays = obj.EnumerateArray();

            LcBlockCollection blocks = new LcBlockCollection();
            int itemIndex = 0;
            // Each array item is flattened to a dictionary and passed to LoadBlk; empty or
            // non-object items are skipped without any report.
            foreach(var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(LcBlock), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;
                    var block = LoadBlk(dict, doc);
                    blocks.Add(block);
                });
                itemIndex++;
            }

            return blocks;
        }
       
        /// <summary>
        /// 加载块
        /// Load block
        /// </summary>
        /// <param name="dict">字典 / Dictionary</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>块 / Block</returns>
        public static LcBlock LoadBlk(Dictionary<string, PropertyObject> dict, LcDocument doc)
        {
            LcBlock block = null;
            // A "ViewTypeName" entry selects a view-definition block built by
            // LcViewDef.ConvertToLcViewDef from that name; without it a plain LcBlock is made.
            if (dict.ContainsKey("ViewTypeName"))
            {
                block = LcViewDef.ConvertToLcViewDef(dict["ViewTypeName"].Value.ToString());
            }
            else
            {
                block = new LcBlock();
            }

            // Document and DirtyType are set before FromDictionary, so the stored values are
            // applied to a block already attached to doc.
            block.Document = doc;
            block.DirtyType = DirtyType.Add;
            block.FromDictionary(dict);
            
            return block;
        }
        
        /// <summary>
        /// 读取集合属性
        /// Read collection property
        /// </summary>
        /// <typeparam name="K">集合类型 / Collection type</typeparam>
        /// <typeparam name="T">元素类型 / Element type</typeparam>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>集合 / Collection</returns>
        public static K ReadCollectionProperty<K, T>(this ref JsonElement jele, string name, LcDocument doc = null)
            where K : ICollection<T>, new()
            where T : IConvertDictionary, new()
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new K();
            }
            var arrays = obj.EnumerateArray();

            var eles = new K();
            int itemIndex = 0;
            foreach (var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(T), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;

                    // Only LcObject instances get the document and the Add state, and they get
                    // them before FromDictionary; other IConvertDictionary types are filled as
                    // they are.
                    T info = new T();
                    if (info is LcObject lcObject)
                    {
                        lcObject.Document = doc;
                        lcObject.DirtyType = DirtyType.Add;
                    }

                    info.FromDictionary(dict);
                    eles.Add(info);
                });
                itemIndex++;
            }

            return eles;
        }


        /// <summary>
        /// 读取材料信息集合
        /// Read material info collection
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>材料信息集合 / Material info collection</returns>
        public static MaterialInfoCollection ReadMaterialInfoCollection(this JsonElement jele, string name)
        {
            // Takes the element by value, unlike most readers here, so it can be called on a
            // non-variable such as a property result.
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new MaterialInfoCollection();
            }
            var arrays = obj.EnumerateArray();

            var eles = new MaterialInfoCollection();
            int itemIndex = 0;
            foreach (var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(MaterialInfo), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;
                    // The item is filled through JsonUtils.FromDictionary rather than an instance
                    // method on MaterialInfo.
                    MaterialInfo info = new MaterialInfo();
                    JsonUtils.FromDictionary(info, dict);
                    eles.Add(info);
                });
                itemIndex++;
            }

            return eles;
        }

        public static FaceMaterialInfoCollection ReadFaceMaterialInfoCollection(this JsonElement element, string propertyName)
        {
            // Anything but an array, including null and a missing property, gives an empty
            // collection.
            if (!element.TryGetProperty(propertyName, out JsonElement collection) || collection.ValueKind != JsonValueKind.Array)
            {
                return new FaceMaterialInfoCollection();
            }

            // Items are first collected flat and grouped afterwards, so an item's group depends
            // only on its Name.
            var tmp = new List<MaterialInfo>();
            int itemIndex = 0;
            foreach (var item in collection.EnumerateArray())
            {
                TryLoadItem(propertyName, itemIndex, typeof(MaterialInfo), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;
                    tmp.Add(JsonUtils.FromDictionary(new MaterialInfo(), dict));
                });
                itemIndex++;
            }
            
            // 按Name分组
            var grouped = tmp.GroupBy(m => m.Name ?? string.Empty);
            
            // 构建结果集合，每个Name对应一个List
            var result = new FaceMaterialInfoCollection();
            // GroupBy keeps the order in which names first appear and the item order inside each
            // group; names A, B, A yield [[A1, A2], [B]], and a null Name is grouped under the
            // empty string.
            foreach (var group in grouped)
                result.Add(group.ToList());
                
            return result;
        }

        public static Dictionary<string, ParameterSetDefinition> ReadProjectParams(this ref JsonElement jele, string name, LcDocument doc = null)
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new Dictionary<string, ParameterSetDefinition>();
            }
            var arrays = obj.EnumerateArray();

           var projectParams = new Dictionary<string, ParameterSetDefinition>();
            int itemIndex = 0;
            foreach (var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(ParameterSetDefinition), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;

                    // Each item must be an object with "Key" and a list-valued "Value"; a missing
                    // entry throws KeyNotFoundException, and a "Value" that is not a list leaves
                    // valueList null so the loop throws, both reported through TryLoadItem.
                    string key = dict["Key"].ToString();
                    var valueList = dict["Value"].Value as List<PropertyObject>;
                    ParameterSetDefinition set = new ParameterSetDefinition();

                    foreach (var item1 in valueList)
                    {
                        ParameterDefinition pd = new ParameterDefinition();

                        // Each list entry is expected to wrap a dictionary that fills one
                        // ParameterDefinition.
                        pd.FromDictionary(item1.Value as Dictionary<string, PropertyObject>);

                        set.Add(pd);
                    }
                    // Dictionary.Add throws on a repeated key, so a duplicate Key makes that item
                    // fail and be reported rather than replace the earlier set.
                    projectParams.Add(key, set);
                });
                itemIndex++;
            }

            return projectParams;
        }

        public static Dictionary<string, LayerCollection> ReadDictionaryXrefLayersProperty(this ref JsonElement jele,
            string name, LcDocument doc = null)
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new Dictionary<string, LayerCollection>();
            }
            var arrays = obj.EnumerateArray();

            var xrefLayers = new Dictionary<string, LayerCollection>();
            int itemIndex = 0;
            foreach (var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(LayerCollection), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;

                    // Here the xref name comes from "Name" and the layer list from "Key".
                    string key = dict["Name"].ToString();
                    var valueList = dict["Key"].Value as List<PropertyObject>;
                    // doc must be non-null here; layers are kept only for an xref found in
                    // doc.Xrefs whose status is Resolved, and other items are skipped without a
                    // report.
                    LcXref xref = doc.Xrefs[key];
                    if (xref == null) return;
                    if(xref.xrefStatus != XrefStatus.Resolved)return;
                    LayerCollection set = new LayerCollection();

                    foreach (var item1 in valueList)
                    {
                        LcLayer layer = new LcLayer();

                        // Initilize binds the layer to doc before FromDictionary applies the
                        // stored values.
                        layer.Initilize(doc);

                        layer.FromDictionary(item1.Value as Dictionary<string, PropertyObject>);

                        set.Add(layer);
                    }

                    xrefLayers.Add(key, set);
                });
                itemIndex++;
            }

            return xrefLayers;
        }

        public static Dictionary<string, string> ReadDictionaryExtData(this ref JsonElement jele, string name, LcDocument doc = null)
        {
            if (!jele.TryGetProperty(name, out JsonElement cele) || cele.NullOrUndefined())
            {
                return new Dictionary<string, string>();
            }

            var props = new Dictionary<string, string>();
            if (jele.ValueKind != JsonValueKind.Object) return null;
            // Each value is converted to a PropertyObject and stored as its ToString result; JSON
            // nulls convert to null and are left out, so {"a":"x","b":null} keeps only a.
            var objele = cele.EnumerateObject();
            foreach (var p1 in objele)
            {
                PropertyObject p1Value = ConvertToPropertyObject(p1.Value);
                if (p1Value == null) continue;
                // Add throws on a repeated name, and JsonElement enumeration does expose duplicate
                // property names, so such input fails here.
                props.Add(p1.Name, p1Value.ToString());
            }

            return props;
        }

        /// <summary>
        /// 读取构件定义集合
        /// Read document component definitions
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <returns>文档构件定义集合 / Document component definition collection</returns>
        public static DocComDefCollection ReadDocComDefs(this ref JsonElement jele, string name)
        {
            // Loads sequentially with no progress: empty stage, zero base and total, one degree of
            // parallelism and no callback.
            return ReadDocComDefs(ref jele, name, string.Empty, 0, 0, 1, null);
        }

        /// <summary>
        /// Gives each named section its array length, or 0 when the section is missing, null or not
        /// an array; repeated section names just overwrite the same entry through the indexer.
        /// </summary>
        internal static Dictionary<string, int> CountDocComDefSections(this ref JsonElement jele, IEnumerable<string> sectionNames)
        {
            var result = new Dictionary<string, int>();
            foreach (string sectionName in sectionNames)
            {
                if (!jele.TryGetProperty(sectionName, out JsonElement collection) ||
                    collection.NullOrUndefined() ||
                    collection.ValueKind != JsonValueKind.Array)
                {
                    result[sectionName] = 0;
                    continue;
                }

                result[sectionName] = collection.GetArrayLength();
            }

            return result;
        }

        internal static DocComDefCollection ReadDocComDefs(this ref JsonElement jele, string name, string stage, int currentBase, int total, int maxDegreeOfParallelism, Action<DocumentLoadProgress> reportProgress, string serializationVersion = null)
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new DocComDefCollection();
            }

            // GetArrayLength throws for non-array values; an empty array returns before any work
            // is done.
            int count = obj.GetArrayLength();
            if (count == 0)
            {
                return new DocComDefCollection();
            }

            // Results are written by index into a fixed array, so the final order follows the JSON
            // order even when items load in parallel.
            var defs = new LcComponentDefinition[count];
            // Parallel loading is used only when more than one degree is allowed and there is more
            // than one item.
            if (maxDegreeOfParallelism <= 1 || count == 1)
            {
                int sequentialProcessed = 0;
                foreach (var item in obj.EnumerateArray())
                {
                    defs[sequentialProcessed] = LoadDocComDef(item, sequentialProcessed);
                    // Current counts up from currentBase, so with currentBase 10 and three items
                    // the reports read 11, 12 and 13 against the caller's total.
                    reportProgress?.Invoke(new DocumentLoadProgress
                    {
                        Stage = stage,
                        SectionName = name,
                        Current = currentBase + sequentialProcessed + 1,
                        Total = total
                    });
                    sequentialProcessed++;
                }
            }
            else
            {
                // The array is materialized so that worker threads can pick items by index.
                var items = obj.EnumerateArray().ToArray();
                int completed = 0;
                Parallel.ForEach(Enumerable.Range(0, items.Length), new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism
                }, index =>
                {
                    defs[index] = LoadDocComDef(items[index], index);
                    // Interlocked.Increment gives each finished item a distinct count, so the
                    // Current values are all distinct but may arrive out of order; reportProgress
                    // is invoked on worker threads and may run concurrently.
                    int processed = System.Threading.Interlocked.Increment(ref completed);
                    reportProgress?.Invoke(new DocumentLoadProgress
                    {
                        Stage = stage,
                        SectionName = name,
                        Current = currentBase + processed,
                        Total = total
                    });
                });
            }

            var comdefs = new DocComDefCollection();
            // Null slots, from empty items or tolerated failures, are dropped; registration with
            // ComponentDefinitionManager happens here on the calling thread, after all loading, in
            // JSON order.
            foreach (var comdef in defs)
            {
                if (comdef != null)
                {
                    ComponentDefinitionManager.SetLcComDef(comdef);
                    comdefs.Add(comdef);
                }
            }
            return comdefs;

            // Uses the captured name and serializationVersion; index is used only for reporting.
            LcComponentDefinition LoadDocComDef(JsonElement item, int index)
            {
                LcComponentDefinition comdef = null;
                try
                {
                    // When the manager already holds a definition with this Uuid, a clone of it is
                    // returned instead of parsing the item again.
                    if (item.TryGetProperty("Uuid", out JsonElement uuidele) &&
                        ComponentDefinitionManager.CheckIsLoadLcComDef(uuidele.GetString(), out comdef))
                    {
                        // 模型树共享基础定义时，临时视图仍需要拥有独立对象，避免后续属性修改
                        // 泄漏到磁盘上的共享构件库或引用该库的其他文档实例。
                        return comdef.Clone();
                    }

                    var dict = ConvertToDictionaryObject(item);
                    // Empty or non-object items give null, which the collection step drops.
                    return dict?.Count > 0 ? ComponentDefinitionManager.Load(dict, serializationVersion) : null;
                }
                catch (Exception ex)
                {
                    // comdef is passed so that a failure after the cache lookup is reported with
                    // that definition's Uuid and name; an exception the context does not accept
                    // propagates, in the parallel path as an AggregateException from
                    // Parallel.ForEach.
                    if (!ReportLoadIssue(name, index, typeof(LcComponentDefinition), comdef, ex))
                    {
                        throw;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// 读取线型集合属性
        /// Read line type collection property
        /// </summary>
        /// <typeparam name="K">集合类型 / Collection type</typeparam>
        /// <typeparam name="T">元素类型 / Element type</typeparam>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="lcDocument">Loading document / Loading document</param>
        /// <returns>线型集合 / Line type collection</returns>
        public static K ReadLineTypeCollectionProperty<K, T>(this ref JsonElement jele, string name, LcDocument lcDocument) where K : LcLineTypeCollection, new() where T : LcLineType, new()
        {
            // A missing property returns a fresh, unattached K, while the normal path returns the
            // document's own LineTypes.
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new K();
            }
            var arrays = obj.EnumerateArray();

            int itemIndex = 0;
            foreach (var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(T), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;
                    var info = new T();
                    info.FromDictionary(dict);
                    // Line types go straight into lcDocument.LineTypes through AddLoadLineType
                    // rather than into a local collection, so lcDocument must be non-null.
                    lcDocument.LineTypes.AddLoadLineType(info);
                });
                itemIndex++;
            }

            return lcDocument.LineTypes as K;
        }

        /// <summary>
        /// 读取文本样式集合属性
        /// Read text style collection property
        /// </summary>
        /// <typeparam name="K">集合类型 / Collection type</typeparam>
        /// <typeparam name="T">元素类型 / Element type</typeparam>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="lcDocument">Loading document / Loading document</param>
        /// <returns>文本样式集合 / Text style collection</returns>
        public static K ReadTextStylesCollectionProperty<K, T>(this ref JsonElement jele, string name, LcDocument lcDocument) where K : TextStyleCollection, new() where T : LcTextStyle, new()
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new K();
            }
            var arrays = obj.EnumerateArray();

            // A new collection is built and cleared before filling, so only the stored styles end
            // up in it.
            var textStyles = new TextStyleCollection();
            textStyles.Clear();//删除自建的
            int itemIndex = 0;
            foreach (var item in arrays)
            {
                TryLoadItem(name, itemIndex, typeof(T), null, () =>
                {
                    var dict = ConvertToDictionaryObject(item);
                    if (dict == null || dict.Count == 0) return;
                    var info = new T();
                    info.FromDictionary(dict);
                    // Each style is marked Add after FromDictionary has applied its values.
                    info.DirtyType = DirtyType.Add;
                    textStyles.Add(info);
                });
                itemIndex++;
            }

            return textStyles as K;
        }

        /// <summary>
        /// 读取元素对象
        /// Read element object
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>元素 / Element</returns>
        public static LcElement ReadElementObject(this ref JsonElement jele, LcDocument doc = null)
        {
            // Flattens the element to a dictionary and hands it to the dictionary overload.
            return ReadElementObject(ConvertToDictionaryObject(jele), doc);
        }

        public static LcElement ReadElementObject(this Dictionary<string, PropertyObject> dictObj, LcDocument doc = null)
        {
            // Creation and property loading are two steps: ReadElement picks and constructs the
            // type, then AttachElementProperty applies the whole dictionary with FromDictionary.
            LcElement ele = dictObj.ReadElement(doc);

            if (ele != null)
            {
                ele = dictObj.AttachElementProperty(ele);
            }
            return ele;
        }

        public static LcElement AttachElementProperty(
            this Dictionary<string, PropertyObject> dictObj, LcElement ele)
        {
            ele.FromDictionary(dictObj);
            return ele;
        }

        public static void PasteIComponentInstance(this Dictionary<string, PropertyObject> dictObj, LcDocument doc, DocComDefCollection defs)
        {
            // Only component-instance entries matter here; the definition found by ComponentId in
            // defs is added to doc.UsedComponentDefinitions once, and SingleOrDefault throws if
            // defs holds two definitions with that Uuid.
            string baseType = dictObj.GetString("BaseType") ?? "LcElement";

            if (baseType == "LcComponentInstance" || baseType == "DirectComponent")
            {
                var comId = dictObj.GetString("ComponentId");
                var comdef = defs.SingleOrDefault(x => x.Uuid == comId);
                if (comdef != null && !doc.UsedComponentDefinitions.Contains(comdef))
                {
                    doc.UsedComponentDefinitions.Add(comdef);
                }
            }
        }

        public static LcElement ReadElement(this Dictionary<string, PropertyObject> dictObj, LcDocument doc = null)
        {
            string typeName = dictObj.GetString("TypeName");
            // A missing BaseType counts as "LcElement", which sends the entry down the generic
            // CreateElement path.
            string baseType = dictObj.GetString("BaseType") ?? "LcElement";

            LcElement ele;
            // A "HandRail" entry becomes a polyline: every dictionary entry is copied into one
            // extension property group, and the 2D path comes from the 3D "RailPath" curve; this
            // branch needs a non-null doc and returns before DirtyType and Initilize are applied.
            if (typeName == "HandRail")
            {
                var hr = doc.CreateObject<AlbeDor.Core.Elements.LcPolyLine>();

                var prpg = new LcPropertyGroup();
                prpg.Definition = new LcPropertyGroupDefinition() { Name = "栏杆" };
                prpg.Properties = new PropertyCollection();

                foreach (var d in dictObj)
                {
                    prpg.Properties.Add(new LcProperty() { Name = d.Key, Value = d.Value });
                }

                var cur = dictObj.GetCurve3d<Polyline3d>("RailPath");

                hr.PolyLine = cur.ToCurve2d() as Polyline2d;
                hr.ExtPropGroups = new LcPropertyGroupCollection() { prpg };

                return hr;

            }
            else if (baseType == "LcComponentInstance" || baseType == "DirectComponent")
            {
                var comId = dictObj.GetString("ComponentId");

                // The definition is resolved only through doc.UsedComponentDefinitions; when doc
                // is null or that list is empty, def stays null and the exception below is thrown.
                LcComponentDefinition def = null;
                if (doc != null)
                {
                    if (doc.UsedComponentDefinitions?.Count > 0)
                    {
                        // A definition not yet in the document's list is fetched from
                        // ComponentDefinitionManager and appended, so later instances of it find
                        // it directly.
                        if (!doc.UsedComponentDefinitions.Any(m => m.Uuid == comId))
                        {
                            var tmpcomdef = ComponentDefinitionManager.Get(comId);
                            if (tmpcomdef != null)
                            {
                                doc.UsedComponentDefinitions.Add(tmpcomdef);
                            }
                        }

                        // SingleOrDefault throws if the list holds the same Uuid twice.
                        def = doc.UsedComponentDefinitions.SingleOrDefault(x => x.Uuid == comId);
                    }
                }

                if (def == null)
                {
                    throw new Exception("未找到构件定义" + comId);
                }
                // The definition is passed as the argument of the params overload, which uses it
                // for construction.
                ele = CreateElement(typeName, baseType, doc, def);
            }
            else
            {
                ele = CreateElement(typeName, baseType, doc);
            }

            // A null element, which a DirectComponent can produce, skips setup and is returned as
            // null.
            if (ele != null)
            {
                // New elements are marked Add and, when a document is given, initialized against
                // it before the caller applies their properties.
                ele.DirtyType = DirtyType.Add;
                if (doc != null)
                {
                    ele.Initilize(doc);
                }
            }

            return ele;
        }

        public static ElementCollection ReadElementSetProperty(this ref JsonElement jele, string name, LcDocument doc)
        {
            try
            {
                if (name.Equals("VirtualElements"))
                {
                    // 虚拟元素不注册到 ModelSpace，但仍需通过同一批次增量读取、
                    // 清理和重建路径，否则会回退到旧的一次性递归加载。
                    return ElementLoadPipeline.LoadFromJsonProperty(ref jele, name, doc, parent: null);
                }

                // Other element sets go under doc.ModelSpace, which is created on demand so a
                // fresh document can load.
                if (doc.ModelSpace == null) doc.ModelSpace = new LcModelSpace(doc);
                return ElementLoadPipeline.LoadFromJsonProperty(ref jele, name, doc, doc.ModelSpace);
            }
            catch (Exception ex)
            {
                // The -1 index becomes a null Index in CreateIssue, marking a whole-section
                // failure; a tolerated failure returns null, not an empty collection.
                if (!ReportLoadIssue(name, -1, typeof(ElementCollection), null, ex))
                {
                    throw;
                }

                return null;
            }
        }

        internal static bool ReportLoadIssue(string section, int index, Type objectType, object item, Exception exception)
        {
            // Without a current SerializationSafetyContext this returns false, so every caller
            // rethrows; with one, the result of the context's Report decides whether the error is
            // swallowed.
            var context = SerializationSafetyContext.Current;
            return context != null && context.Report(CreateIssue(SerializationIssuePhase.Load, section, index, objectType, item, exception), exception);
        }

        /// <summary>
        /// Exceptions from loadItem are rethrown with a bare throw, which keeps the original stack,
        /// unless ReportLoadIssue accepts them.
        /// </summary>
        internal static void TryLoadItem(string section, int index, Type objectType, object item, Action loadItem)
        {
            try
            {
                loadItem();
            }
            catch (Exception ex)
            {
                if (!ReportLoadIssue(section, index, objectType, item, ex))
                {
                    throw;
                }
            }
        }

        private static SerializationIssue CreateIssue(SerializationIssuePhase phase, string section, int index, Type objectType, object item, Exception exception)
        {
            // ObjectType prefers the runtime type of the failing item and falls back to the
            // declared type, so a null item with typeof(MaterialInfo) reports that type's full
            // name.
            var issue = new SerializationIssue
            {
                Phase = phase,
                Section = section,
                Index = index < 0 ? (int?)null : index,
                ObjectType = item?.GetType().FullName ?? objectType?.FullName
            };
            // Id, Uuid and name are filled only when item has a matching type; the TryLoadItem
            // calls in this class all pass null as item.
            if (item is LcObject obj)
            {
                issue.ObjectId = obj.Id;
            }
            if (item is LcComponentDefinition comDef)
            {
                issue.ObjectUuid = comDef.Uuid;
                issue.ObjectName = comDef.Name;
            }
            return issue;
        }

        public static LcElement CreateElement(string typeName, string baseType, LcDocument doc = null)
        {
            // The first ElementTypes entry whose Name equals typeName wins, and its class is
            // created through the parameterless constructor.
            foreach (var type in LcDocument.ElementTypes)
            {
                if (type.Name == typeName)
                {
                    LcElement ele = (LcElement)Activator.CreateInstance(type.ClassType);
                    ele.Document = doc;
                    return ele;
                }
            }

            // 自定义构件处理
            if (baseType == "DirectComponent")
            {
                // An unknown DirectComponent type yields null instead of failing; an unknown
                // LcComponentInstance falls back to the generic instance class; any other unknown
                // type throws below.
                return null;
            }
            else if (baseType == "LcComponentInstance")
            {
                return new LcComponentInstance() { Document = doc };
            }

            throw new Exception("Can't create element type." + typeName);
        }

        /// <summary>
        /// Used when arguments are given; a call with only type name, base type and document binds
        /// to the overload above instead, because the non-params form is preferred.
        /// </summary>
        public static LcElement CreateElement(string typeName, string baseType, LcDocument doc = null, params object[] args)
        {
            LcElement ele = null;

            // "LStairUnit" is mapped to "RotationStair" before the lookup, so both names create
            // the same type.
            if (typeName == "LStairUnit")
            {
                typeName = "RotationStair";
            }

            foreach (var type in LcDocument.ElementTypes)
            {
                if (type.Name == typeName)
                {
                    // For this display name, a definition whose Major is "S" skips this type and
                    // lets the search continue with later entries; reading args[0] here requires
                    // at least one argument.
                    if (type.DispalyName == "站台柱") 
                    {
                        var taStru = args[0] as LcComponentDefinition;
                        if (taStru != null)
                        {
                            if(taStru.Major == "S")//去掉辅助线
                            {
                                continue;
                            } 
                        }
                    }
                    
                    if (type == BuiltinElementType.GeneralComponentInstance)
                    {
                        // For the general component type the definition builds its own instance;
                        // if args[0] is not a definition or yields no LcElement, the type is
                        // created from args below.
                        if (args[0] is LcComponentDefinition comDef)
                        {
                            ele = comDef.CreateInstance() as LcElement;
                            if (ele != null)
                            {
                                ele.Document = doc;
                                return ele;
                            }
                        }
                    }

                    // Activator picks the constructor that matches args, e.g. one taking an
                    // LcComponentDefinition when a definition is passed.
                    ele = (LcElement)Activator.CreateInstance(type.ClassType, args);
                    ele.Document = doc;
                    return ele;
                }
            }

            // 自定义构件处理
            if (baseType == "DirectComponent" || baseType == "LcComponentInstance")
            {
                // Component base types with no matching ElementTypes entry are built by the
                // definition; if args[0] is not a definition the result stays null.
                if (args[0] is LcComponentDefinition definition)
                {
                    ele = definition.CreateInstance() as LcElement;
                }
            }
            else
            {
                throw new Exception("Can't create element type." + typeName);
            }
            
            if (ele != null)
            {
                ele.Document = doc;
            }
            return ele;
        }

        public static LcElement CreateNewElement(LcElement sourceEle, LcDocument doc = null)
        {
            // The new element is created from the source's type name and base type only, and no
            // property values are copied here; component instances pass their definition so the
            // new element uses the same one.
            string typeName = sourceEle.Type.Name;
            string baseType = sourceEle.GetBaseType();

            if (sourceEle is IComponentInstance componentInstance)
            {
                var def = componentInstance.Definition;
                return CreateElement(typeName, baseType, doc, def);
            }
            else
            {
                return CreateElement(typeName, baseType, doc);
            }
        }

        /// <summary>
        /// 读取关联对象
        /// Read association object
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>关联 / Association</returns>
        public static Association ReadAssociationObject(this ref JsonElement jele, LcDocument doc)
        {
            // TypeName selects the association class through doc.CreateAssociation; a missing
            // TypeName passes null.
            var typeName = jele.ReadStringProperty("TypeName");
           var association = doc.CreateAssociation(typeName);

            // 检查完整性
            var data = jele.ConvertToDictionaryObject();
            // Embedded associations check the flattened data first and return null when the check
            // fails, and ReadAssociationSetProperty then drops that entry.
            if(association is EmbedAssociation embed)
            {
                if (!embed.CheckDictionaryValidity(data))
                    return null;
            }

            association.FromDictionary(data);
            return association;
        }

        /// <summary>
        /// 读取元素集合属性
        /// Read association collection property
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="name">属性名 / Property name</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>元素集合 / Element collection</returns>
        public static ListEx<Association> ReadAssociationSetProperty(this ref JsonElement jele, string name, LcDocument doc)
        {
            if (!jele.TryGetProperty(name, out JsonElement obj) || obj.NullOrUndefined())
            {
                return new ListEx<Association>();
            }

            var assos = new ListEx<Association>();
            foreach (var a in obj.EnumerateArray())
            {
                // item is a local copy because ReadAssociationObject is a ref extension and the
                // foreach variable is read-only.
                var item = a;
                // Associations are read without TryLoadItem, so one failing item stops the whole
                // set.
                var asso = item.ReadAssociationObject(doc);
                if (asso != null)
                    assos.Add(asso);
            }
            return assos;
        }

        /// <summary>
        /// 读取外部引用对象
        /// Read external reference object
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <param name="doc">文档对象 / Document object</param>
        /// <returns>外部引用 / External reference</returns>
        public static LcXref ReadXrefObject(this ref JsonElement jele, LcDocument doc)
        {
            string filePath = jele.ReadStringProperty("SaveFilePath");
            // The xref is created from the path stored under SaveFilePath; Id and the two flags
            // are applied afterwards, and an absent flag keeps whatever CreateFromFile set.
            var refLayer = LcXref.CreateFromFile(doc, filePath, true);

            refLayer.Id = jele.ReadIdProperty("Id");
            if (jele.TryGetProperty("IsRelativePath", out JsonElement rele))
            {
               // GetBoolean throws if the flag is stored as anything but true or false.
               refLayer.IsRelativePath = rele.GetBoolean();
            }
            if (jele.TryGetProperty("IsOverlay", out JsonElement oele))
            {
                refLayer.IsOverlay = oele.GetBoolean();
            }
            // Initilize comes last, after the Id and flags are set.
            refLayer.Initilize(doc);

            return refLayer;
        }

        /// <summary>
        /// 转换为属性对象
        /// Convert to property object
        /// </summary>
        /// <param name="jele">JSON元素 / JSON element</param>
        /// <returns>属性对象 / Property object</returns>
        public static PropertyObject ConvertToPropertyObject(this JsonElement jele)
        {
            // Numbers always become doubles, so 3 is stored as 3.0; JSON null falls to the default
            // case and returns null, which the container converters use to drop that entry.
            var kind = jele.ValueKind;
            switch (kind)
            {
                case JsonValueKind.Object:
                    // Objects and arrays recurse, so a nested document becomes a tree of
                    // PropertyObjects.
                    var dict = ConvertToDictionaryObject(jele);
                    return new PropertyObject(PropertyObjectType.Dictionary, dict);
                case JsonValueKind.Array:
                    var list = ConvertToListObject(jele);
                    return new PropertyObject(PropertyObjectType.List, list);
                case JsonValueKind.String:
                    var str = jele.GetString();
                    return new PropertyObject(PropertyObjectType.String, str);
                case JsonValueKind.Number:
                    var dou = jele.GetDouble();
                    return new PropertyObject(PropertyObjectType.Double, dou);
                case JsonValueKind.False:
                case JsonValueKind.True:
                    bool tv = jele.GetBoolean();
                    return new PropertyObject(PropertyObjectType.Bool, tv);
                default:
                    return null;
            }
        }
        
        public static Dictionary<string, PropertyObject> ConvertToDictionaryObject(this JsonElement jele)
        {
            // Non-objects give null while {} gives an empty dictionary; the readers above treat
            // both as nothing to load.
            if (jele.ValueKind != JsonValueKind.Object) return null;
            Dictionary<string, PropertyObject> dict = new Dictionary<string, PropertyObject>();
            var props = jele.EnumerateObject();
            foreach (var prop in props)
            {
                PropertyObject obj = ConvertToPropertyObject(prop.Value);
                if (obj != null)
                {
                    // Add throws on a repeated property name within one object.
                    dict.Add(prop.Name, obj);
                }
            }
            return dict;
        }

        public static List<PropertyObject> ConvertToListObject(this JsonElement jele)
        {
            // Null items are removed, so [1, null, "a"] becomes a two-element list and the later
            // indexes shift down.
            if (jele.ValueKind != JsonValueKind.Array) return null;
            List<PropertyObject> list = new List<PropertyObject>();
            var items = jele.EnumerateArray();
            foreach (var item in items)
            {
                PropertyObject obj = ConvertToPropertyObject(item);
                if (obj != null) list.Add(obj);
            }
            return list;
        }
        #endregion
    }
}
