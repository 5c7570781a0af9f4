using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace AlbeDor.Core
{
    /// <summary>
    /// JSON写入扩展：JsonReaderExt 与 LcDocument.FromDictionary 的写出一侧。
    /// Objects are written through their IConvertDictionary form (PropertyObject trees), other
    /// values through System.Text.Json.
    /// </summary>
    public static class JsonWriterExt
    {
        public static void WriteStringProperty(this Utf8JsonWriter writer, string name, string value)
        {
            if (value == null)
                writer.WriteNull(name);
            else
                writer.WriteString(name, value);
        }

        public static void WriteLongProperty(this Utf8JsonWriter writer, string name, long value)
        {
            writer.WriteNumber(name, value);
        }

        public static void WriteBoolProperty(this Utf8JsonWriter writer, string name, bool value)
        {
            writer.WriteBoolean(name, value);
        }

        public static void WriteIdProperty(this Utf8JsonWriter writer, string name, long id)
        {
            writer.WriteNumber(name, id);
        }

        /// <summary>Written as [X, Y], the form PropertyObject.ToVector2 reads.</summary>
        public static void WriteVector2dProperty(this Utf8JsonWriter writer, string name, Vector2 value)
        {
            if (value == null)
            {
                writer.WriteNull(name);
                return;
            }
            writer.WriteStartArray(name);
            WriteDouble(writer, value.X);
            WriteDouble(writer, value.Y);
            writer.WriteEndArray();
        }

        /// <summary>Null objects are left out.</summary>
        public static void WriteObjectProperty(this Utf8JsonWriter writer, string name, object value, JsonSerializerOptions soptions)
        {
            if (value == null)
                return;
            TrySaveItem(name, -1, value, () =>
            {
                var json = BufferValue(w => WriteValue(w, value, soptions));
                writer.WritePropertyName(name);
                writer.WriteRawValue(json, true);
            });
        }

        /// <summary>
        /// Writes the items as an array (null collection: empty array). A key/value pair is
        /// written as {"Key": ..., "Value": ...}. An item that fails is reported to the current
        /// SerializationSafetyContext and left out.
        /// </summary>
        public static void WriteCollectionProperty<T>(this Utf8JsonWriter writer, string name, IEnumerable<T> items, JsonSerializerOptions soptions, Action<Utf8JsonWriter, T> writeItem = null)
        {
            writer.WriteStartArray(name);
            if (items != null)
            {
                int index = 0;
                foreach (var item in items)
                {
                    TrySaveItem(name, index, item, () =>
                        TryWriteBufferedValue(writer, w =>
                        {
                            if (writeItem != null)
                                writeItem(w, item);
                            else
                                WriteValue(w, item, soptions);
                        }));
                    index++;
                }
            }
            writer.WriteEndArray();
        }

        /// <summary>Writes one element as a JSON object in its dictionary form (TypeName, BaseType, ...).</summary>
        public static void WriteElementObject(this Utf8JsonWriter writer, LcElement element, JsonSerializerOptions soptions)
        {
            WriteValue(writer, element, soptions);
        }

        /// <summary>Elements are written in their dictionary form (TypeName, BaseType, ...).</summary>
        public static void WriteElementSetProperty(this Utf8JsonWriter writer, string name, IEnumerable<LcElement> elements, JsonSerializerOptions soptions)
        {
            writer.WriteCollectionProperty(name, elements, soptions);
        }

        /// <summary>Written as [{"Name": xref name, "Key": [layers]}], as ReadXrefLayers reads.</summary>
        public static void WriteDictionaryXrefLayersProperty(this Utf8JsonWriter writer, string name, Dictionary<string, LayerCollection> xrefLayers, JsonSerializerOptions soptions)
        {
            writer.WriteStartArray(name);
            if (xrefLayers != null)
            {
                int index = 0;
                foreach (var kv in xrefLayers)
                {
                    TrySaveItem(name, index, kv.Value, () =>
                        TryWriteBufferedValue(writer, w =>
                        {
                            w.WriteStartObject();
                            w.WriteString("Name", kv.Key);
                            w.WriteCollectionProperty("Key", kv.Value, soptions);
                            w.WriteEndObject();
                        }));
                    index++;
                }
            }
            writer.WriteEndArray();
        }

        /// <summary>Written as a JSON object of strings.</summary>
        public static void WriteDictionaryExtDataProperty(this Utf8JsonWriter writer, string name, Dictionary<string, string> extData, JsonSerializerOptions soptions)
        {
            if (extData == null)
                return;
            writer.WriteStartObject(name);
            foreach (var kv in extData)
                writer.WriteStringProperty(kv.Key, kv.Value);
            writer.WriteEndObject();
        }

        public static void WritePropertyObject(this Utf8JsonWriter writer, string name, PropertyObject value, JsonSerializerOptions soptions)
        {
            writer.WritePropertyName(name);
            WritePropertyObject(writer, value, soptions);
        }

        /// <summary>Writes a PropertyObject tree as plain JSON (the reader gives numbers back as Double).</summary>
        public static void WritePropertyObject(Utf8JsonWriter writer, PropertyObject value, JsonSerializerOptions soptions)
        {
            if (value == null || value.Value == null)
            {
                writer.WriteNullValue();
                return;
            }
            switch (value.Type)
            {
                case PropertyObjectType.String:
                    writer.WriteStringValue(Convert.ToString(value.Value, CultureInfo.InvariantCulture));
                    break;
                case PropertyObjectType.Bool:
                    writer.WriteBooleanValue(Convert.ToBoolean(value.Value));
                    break;
                case PropertyObjectType.UInt:
                case PropertyObjectType.Int:
                case PropertyObjectType.Long:
                    writer.WriteNumberValue(Convert.ToInt64(value.Value, CultureInfo.InvariantCulture));
                    break;
                case PropertyObjectType.Float:
                case PropertyObjectType.Double:
                    WriteDouble(writer, Convert.ToDouble(value.Value, CultureInfo.InvariantCulture));
                    break;
                case PropertyObjectType.DateTime:
                    writer.WriteStringValue(((DateTime)value.Value).ToString("o", CultureInfo.InvariantCulture));
                    break;
                default:
                    WriteValue(writer, value.Value, soptions);
                    break;
            }
        }

        /// <summary>
        /// Writes {propertyName: [items]} to a settings file; false when it cannot be written.
        /// </summary>
        public static bool ToDefaultConfigJson<T>(string filePath, string propertyName, IEnumerable<T> items)
        {
            try
            {
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) }))
                {
                    writer.WriteStartObject();
                    writer.WriteCollectionProperty(propertyName, items, SaveManager.Soptions);
                    writer.WriteEndObject();
                    writer.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                new PunchRecordException(ex, "保存配置失败", "AlbeDor.Core.JsonWriterExt.ToDefaultConfigJson") { OtherRemark = filePath }.RecordPunch();
                return false;
            }
        }

        /// <summary>
        /// Runs the write of one item; a failure is reported to the current
        /// SerializationSafetyContext and swallowed, or rethrown when no context takes it.
        /// </summary>
        public static void TrySaveItem(string section, int index, object item, Action saveItem)
        {
            try
            {
                saveItem();
            }
            catch (Exception ex)
            {
                var context = SerializationSafetyContext.Current;
                var issue = new SerializationIssue
                {
                    Phase = SerializationIssuePhase.Save,
                    Section = section,
                    Index = index < 0 ? (int?)null : index,
                    ObjectType = item?.GetType().FullName
                };
                if (item is LcObject obj)
                    issue.ObjectId = obj.Id;
                if (item is LcComponentDefinition comDef)
                {
                    issue.ObjectUuid = comDef.Uuid;
                    issue.ObjectName = comDef.Name;
                }
                if (context == null || !context.Report(issue, ex))
                    throw;
            }
        }

        /// <summary>
        /// Writes the value into a buffer first and copies it to the writer only when complete,
        /// so an exception part way leaves the writer's output well formed.
        /// </summary>
        public static void TryWriteBufferedValue(Utf8JsonWriter writer, Action<Utf8JsonWriter> write)
        {
            var json = BufferValue(write);
            if (json.Length > 0)
                writer.WriteRawValue(json, true);
        }

        private static byte[] BufferValue(Action<Utf8JsonWriter> write)
        {
            using (var buffer = new MemoryStream())
            {
                using (var bufferWriter = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) }))
                {
                    write(bufferWriter);
                    bufferWriter.Flush();
                }
                return buffer.ToArray();
            }
        }

        private static void WriteDouble(Utf8JsonWriter writer, double value)
        {
            // JSON has no NaN or infinity; they are kept as text, which Convert.ToDouble reads back.
            if (double.IsNaN(value) || double.IsInfinity(value))
                writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
            else
                writer.WriteNumberValue(value);
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, JsonSerializerOptions soptions)
        {
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    return;
                case PropertyObject pObj:
                    WritePropertyObject(writer, pObj, soptions);
                    return;
                case Dictionary<string, PropertyObject> dict:
                    writer.WriteStartObject();
                    foreach (var kv in dict)
                        writer.WritePropertyObject(kv.Key, kv.Value, soptions);
                    writer.WriteEndObject();
                    return;
                case List<PropertyObject> list:
                    writer.WriteStartArray();
                    foreach (var item in list)
                        WritePropertyObject(writer, item, soptions);
                    writer.WriteEndArray();
                    return;
                case IConvertDictionary convert:
                    WriteValue(writer, convert.ToDictionary(), soptions);
                    return;
            }

            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Key");
                WriteValue(writer, type.GetProperty("Key").GetValue(value), soptions);
                writer.WritePropertyName("Value");
                WriteValue(writer, type.GetProperty("Value").GetValue(value), soptions);
                writer.WriteEndObject();
                return;
            }

            var converted = value.ToPropertyObject();
            // ToPropertyObject ends in a JSON text for types it does not know; such values are
            // written as JSON objects instead, so a reader gets the structure back.
            if (converted != null && converted.Type == PropertyObjectType.String && !(value is string))
            {
                JsonSerializer.Serialize(writer, value, value.GetType(), soptions);
                return;
            }
            WritePropertyObject(writer, converted, soptions);
        }
    }
}
