/*
 * Writes an LcDocument and parts of it to JSON files and streams, and keeps a snapshot of the
 * serialization issues from the latest full-document write. Save opens the file, optionally
 * wrapping it in GZip, and calls ToJsonStream. ToJsonStream runs WriteDocumentJson inside a
 * SerializationSafetyContext and then publishes that context's issues for LastSerializationIssues
 * to read. WriteDocumentJson emits a fixed sequence of top-level properties, and it changes the
 * document on the way by refreshing used types, rebinding component instances to the document's
 * own definitions and normalizing the drive graph store. SaveAxis and SaveCom write smaller
 * subsets with their own option sets.
 */
using Brotli;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading.Tasks;


namespace AlbeDor.Core
{
    /// <summary>
    /// Static entry point for saving; the only shared mutable state is the issue snapshot guarded
    /// by _lastSerializationIssuesLock.
    /// </summary>
    public static class SaveManager
    {
        /// <summary>
        /// Guards reads and swaps of _lastSerializationIssues, which the static getter and setter
        /// below can reach from more than one thread.
        /// </summary>
        private static readonly object _lastSerializationIssuesLock = new object();
        /// <summary>
        /// Starts as an empty list, and SetLastSerializationIssues turns null into an empty list,
        /// so readers never receive null.
        /// </summary>
        private static IReadOnlyList<SerializationIssue> _lastSerializationIssues = Array.Empty<SerializationIssue>();

        /// <summary>
        /// 获取最近一次项目文档序列化时收集到的问题快照。
        /// </summary>
        public static IReadOnlyList<SerializationIssue> LastSerializationIssues
        {
            get
            {
                lock (_lastSerializationIssuesLock)
                {
                    return _lastSerializationIssues;
                }
            }
        }

        public static readonly JsonWriterOptions Options = new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        };

        /// <summary>
        /// Serializer options shared by full saves: properties that are null are omitted, and
        /// public fields are serialized along with properties.
        /// </summary>
        public static readonly JsonSerializerOptions Soptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            IncludeFields = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        };

        /// <summary>
        /// 保存当前项目
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="filePath"></param>
        /// <param name="compress"></param>
        public static bool Save(LcDocument doc, string filePath, bool compress = true)
        {
            // Any exception from the events, file opening or serialization lands in the catch
            // below, so callers get false rather than an exception.
            try
            {
                // 触发保存前事件
                doc.OnSaveBefore(new DocumentSavingArgs(filePath, DateTime.Now));

                // FileMode.Create replaces an existing file. The using declarations are scoped to
                // each branch, so the GZip stream and file are closed before the file's last-write
                // time is read below.
                if (compress)
                {
                    // 使用压缩流直接写入文件
                    using FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    using GZipStream gzipStream = new GZipStream(fileStream, CompressionLevel.Optimal);

                    // ToJsonStream also updates LastSerializationIssues for this save.
                    ToJsonStream(doc, gzipStream);
                }
                else
                {
                    // 不压缩保存
                    using FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    ToJsonStream(doc, fileStream);
                }

                // Cleared only after the stream has been disposed without error; a failed save
                // leaves the dirty state as it was.
                doc.DirtyType = DirtyType.None;

                // 触发保存后事件
                DateTime saveTime = File.GetLastWriteTime(filePath);
                // The reported time is the file system's last-write time, not the time passed to
                // OnSaveBefore.
                doc.OnSaveAfter(new DocumentSavedArgs(filePath, true, saveTime));

                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged with the target path attached as OtherRemark.
                var pu = new PunchRecordException(ex, "保存文件失败", "AlbeDor.Core.SaveManager.Save");
                pu.OtherRemark = filePath;
                pu.RecordPunch();
                // 保存失败也触发事件，通知监听器
                doc.OnSaveAfter(new DocumentSavedArgs(filePath, false, DateTime.Now));
                // Listeners have already been told of the failure with success set to false and
                // the current time.
                return false;
            }
        }

        //------------------------------------------------------------------
        //                              轴网
        //------------------------------------------------------------------
        /// <summary>
        /// 保存轴网
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="filePath"></param>
        public static bool SaveAxis(LcDocument doc, string filePath)
        {
            //查找所有轴线
            var axis = doc.ModelSpace.Elements.Where(x => x.Type == BuiltinElementType.AxisLine).ToList();
            // Drawing elements are kept separate because each must have a building base point
            // before anything is written.
            var modelSpaceElements = doc.ModelSpace.Elements.Where(x => x.Type == BuiltinElementType.Drawing).ToList();
            List<Task> allTasks = new List<Task>();
            // If any drawing lacks a base point, the method returns false before the file is
            // created, so an existing file at filePath is left untouched. Each Drawing-type
            // element is cast to LcDrawing.
            foreach (var e in modelSpaceElements)
            {
                if (((LcDrawing)e).BuildingBasePoint == null)
                {
                    return false;
                }
            }
            // Unlike Options and Soptions, these local options set no encoder, so non-ASCII text
            // is escaped. Exceptions are not caught here and reach the caller.
            var options = new JsonWriterOptions() { Indented = true };
            var soptions = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = true,
                IncludeFields = true
            };
            // The writer and stream are disposed when the method returns, after the explicit
            // flush.
            using var stream = new FileStream(
                filePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None
            );
            // 使用Utf8JsonWriter流式写入
            using var writer = new Utf8JsonWriter(stream, options);
            // 手动构建顶层结构：
            writer.WriteStartObject();

            // Only these library collections are written, a much smaller set than
            // WriteDocumentJson writes.
            writer.WriteCollectionProperty("Profiles", doc.Profiles, soptions);
            writer.WriteCollectionProperty("Stairs", doc.Stairs, soptions);

            writer.WriteCollectionProperty("Blocks", doc.Blocks, soptions);
            // Drawings come before axis lines in the ModelSpace array because of the Concat order.
            writer.WriteCollectionProperty("Buildings", doc.Buildings, soptions);
            // Only Drawing and axis line elements are written under ModelSpace here, not the full model space.
            writer.WriteCollectionProperty("ModelSpace", modelSpaceElements.Concat(axis).ToList(), soptions);

            // Closes the single top-level object started above.
            writer.WriteEndObject();
            // Pushes buffered JSON to the file before returning true.
            writer.Flush();

            return true;
        }

        //row data flow
        public static void ToJsonStream(LcDocument doc, Stream stream)
        {
            // Uses the shared static options, so output matches Save.
            JsonWriterOptions options = SaveManager.Options;
            JsonSerializerOptions soptions = SaveManager.Soptions;
            // A fresh context for each call, so the published issues belong to this write only and
            // never pile up across saves.
            var safetyContext = new SerializationSafetyContext();

            // The writer is disposed inside the try, so its final flush happens before the issues
            // are published.
            try
            {
                // Entering the context before writing lets nested writers report into it for the
                // whole document.
                using (SerializationSafetyContext.Enter(safetyContext))
                using (var writer = new Utf8JsonWriter(stream, options))
                {
                    WriteDocumentJson(writer, doc, soptions);
                }
            }
            finally
            {
                // Runs even if writing throws, so the snapshot then holds whatever issues were
                // gathered before the failure.
                SetLastSerializationIssues(safetyContext.Issues);
            }
        }

        /// <summary>
        /// 缓存最近一次文档序列化问题，供上层提示或日志查看。
        /// </summary>
        /// <param name="issues">本次序列化收集到的问题。</param>
        internal static void SetLastSerializationIssues(IReadOnlyList<SerializationIssue> issues)
        {
            // Swaps the reference under the lock; the list published is the context's own Issues
            // object.
            lock (_lastSerializationIssuesLock)
            {
                _lastSerializationIssues = issues ?? Array.Empty<SerializationIssue>();
            }
        }

        /// <summary>
        /// Properties are written in a fixed order, and the steps that change the document must
        /// come before the properties that depend on them. ActiveTextStyle, ActiveLineType and
        /// ActiveLayer are dereferenced directly and must be non-null, whereas ActiveDimStyle may
        /// be null.
        /// </summary>
        public static void WriteDocumentJson(Utf8JsonWriter writer, LcDocument doc, JsonSerializerOptions soptions)
        {
            // Expects the writer to be positioned where a value may start, since the whole
            // document is one object.
            writer.WriteStartObject();
            writer.WriteStringProperty("SerializationVersion", "1.0");
            writer.WriteLongProperty("ObjectIdIndex", doc.IdCreator.ObjectIdIndex);
            writer.WriteStringProperty("Uuid", doc.Uuid);
            writer.WriteStringProperty("FilePath", doc.FilePath);
            writer.WriteObjectProperty("Info", doc.Info, soptions);
            writer.WriteObjectProperty("ProjectInfo", doc.ProjectInfo, soptions);
            // A null insert point is saved as a default Vector2 rather than omitted.
            writer.WriteVector2dProperty("InsertPoint", doc.InsertPoint ?? new Vector2());
            // Recomputed just before UsedTypes is written so the list matches the current
            // document.
            doc.RefreshUsedTypes();
            writer.WriteCollectionProperty("UsedTypes", doc.UsedTypes, soptions);
            writer.WriteIdProperty("ActiveUcsId", doc.ActiveUcsId);
            writer.WriteCollectionProperty("UCSs", doc.UCSs, soptions);
            writer.WriteIdProperty("ActiveViewportId", doc.ActiveViewportId);
            writer.WriteStringProperty("ActiveColor", doc.ActiveColor);
            writer.WriteStringProperty("ActiveTransparency", doc.ActiveTransparency);
            writer.WriteStringProperty("ActiveTextStyle", doc.ActiveTextStyle.StyleName);
            writer.WriteStringProperty("ActiveDimStyle", doc.ActiveDimStyle?.Name);
            writer.WriteStringProperty("ActiveLineType", doc.ActiveLineType.Name);
            writer.WriteStringProperty("ActiveLayer", doc.ActiveLayer.Name);
            writer.WriteBoolProperty("PipeWidthOn", doc.PipeWidthOn);

            writer.WriteCollectionProperty("Viewports", doc.Viewports, soptions);
            writer.WriteCollectionProperty("Layouts", doc.Layouts, soptions);
            writer.WriteCollectionProperty("Blocks", doc.Blocks, soptions);
            writer.WriteCollectionProperty("Xrefs", doc.Xrefs, soptions);
            // Xref layers and extended data use dictionary-specific writers instead of
            // WriteCollectionProperty.
            writer.WriteDictionaryXrefLayersProperty("XrefLayers", doc.XrefLayers, soptions);

            writer.WriteDictionaryExtDataProperty("ExtData", doc.ExtData, soptions);
            writer.WriteCollectionProperty("Profiles", doc.Profiles, soptions);
            writer.WriteCollectionProperty("Stairs", doc.Stairs, soptions);
            writer.WriteCollectionProperty("Layers", doc.Layers, soptions);
            writer.WriteCollectionProperty("LineTypes", doc.LineTypes.ToList(), soptions);

            writer.WriteCollectionProperty("Buildings", doc.Buildings, soptions);
            writer.WriteCollectionProperty("DrawingFrames", doc.DrawingFrames, soptions);
            writer.WriteCollectionProperty("GlobalDef", doc.GlobalDef, soptions);
            // Must run before UsedComponentDefinitions and before the model space is written,
            // because it may repoint instances to the document's copies.
            EnsureUsedComponentDefinitions(doc);
            writer.WriteCollectionProperty("UsedComponentDefinitions", doc.UsedComponentDefinitions, soptions);
            writer.WriteCollectionProperty("ComponentCustomStyles", doc.ComponentCustomStyles, soptions);
            writer.WriteCollectionProperty("DriveGraphTemplates", doc.DriveGraphTemplates, soptions);
            // DriveGraphStore, DriveModel and CurrentView3D are left out entirely when null.
            if (doc.DriveGraphStore != null)
            {
                // Normalizing changes the stored graph itself, not only the JSON.
                doc.DriveGraphStore.Normalize();
                writer.WriteObjectProperty("DriveGraphStore", doc.DriveGraphStore, soptions);
            }
            if (doc.DriveModel != null)
            {
                writer.WriteObjectProperty("DriveModel", doc.DriveModel, soptions);
            }

            //写入模型空间
            SaveModelSpace(writer, doc, soptions);
            writer.WriteElementSetProperty("VirtualElements", doc.VirtualElements, soptions);

            writer.WriteCollectionProperty("Associations", doc.Associations.Values, soptions);

            writer.WriteCollectionProperty("TextStyles", doc.TextStyles, soptions);
            writer.WriteCollectionProperty("DimStyles", doc.DimStyles, soptions);

            //三维视图
            writer.WriteCollectionProperty("View3Ds", doc.View3Ds, soptions);
            // The view list is always written, but the current view only when one is set.
            if (doc.CurrentView3D != null)
            {
                writer.WriteObjectProperty("CurrentView3D", doc.CurrentView3D, soptions);
            }

            //土建库
            writer.WriteCollectionProperty("ArchBeamDefinitions", doc.ArchBeamDefinitions, soptions);
            writer.WriteCollectionProperty("ArchColumnDefinitions", doc.ArchColumnDefinitions, soptions);
            writer.WriteCollectionProperty("ArchSlabDefinitions", doc.ArchSlabDefinitions, soptions);
            writer.WriteCollectionProperty("ArchWallDefinitions", doc.ArchWallDefinitions, soptions);
            writer.WriteCollectionProperty("ArchBraceDefinitions", doc.ArchBraceDefinitions, soptions);
            writer.WriteCollectionProperty("ArchFoundationDefinitions", doc.ArchFoundationDefinitions, soptions);
            writer.WriteCollectionProperty("ArchFoundationBeamDefinitions", doc.ArchFoundationBeamDefinitions, soptions);
            writer.WriteCollectionProperty("ArchPileCapDefinitions", doc.ArchPileCapDefinitions, soptions);
            writer.WriteCollectionProperty("ArchPileDefinitions", doc.ArchPileDefinitions, soptions);
            writer.WriteCollectionProperty("ArchRaftYDefinitions", doc.ArchRaftYDefinitions, soptions);
            writer.WriteCollectionProperty("FaceMaterialInfos", doc.FaceMaterialInfos, soptions);
            // Material infos go through a dictionary conversion instead of the generic collection
            // writer.
            writer.WriteMaterialInfoCollection("MaterialInfos", doc.MaterialInfos, soptions);
            writer.WriteCollectionProperty("ProjectParams", doc.ProjectParams, soptions);

            writer.WriteEndObject();
            // Flushes to the underlying stream so callers passing their own writer see the data
            // even without disposing it.
            writer.Flush();
        }
        /// <summary>
        /// Extension method writing one array whose entries are property maps built by
        /// JsonUtils.ToDictionary.
        /// </summary>
        public static void WriteMaterialInfoCollection(this Utf8JsonWriter writer, string name, MaterialInfoCollection materialInfos, JsonSerializerOptions soptions)
        {
            // A null or empty collection writes nothing, not even the property name, so the key is
            // absent rather than an empty array.
            if (materialInfos == null || materialInfos.Count == 0)
            {
                return;
            }

            writer.WritePropertyName(name);
            writer.WriteStartArray();
            // Counts every item, including those that produce no output, so the index passed to
            // TrySaveItem is the item's position in the source. For example, with three items
            // where the second yields no dictionary, the array holds two objects while indices 0
            // and 2 still identify them.
            int itemIndex = 0;
            foreach (var materialInfo in materialInfos)
            {
                JsonWriterExt.TrySaveItem(name, itemIndex, materialInfo, () =>
                {
                    var dict = JsonUtils.ToDictionary(materialInfo);
                    // An item with no dictionary is skipped silently inside the array.
                    if (dict == null)
                    {
                        return;
                    }

                    JsonWriterExt.TryWriteBufferedValue(writer, bufferWriter =>
                    {
                        bufferWriter.WriteStartObject();
                        foreach (var kv in dict)
                        {
                            // Each dictionary entry becomes one property of the object, written
                            // with the shared serializer options.
                            bufferWriter.WritePropertyObject(kv.Key, kv.Value, soptions);
                        }
                        bufferWriter.WriteEndObject();
                    });
                });
                itemIndex++;
            }
            writer.WriteEndArray();
        }
        /// <summary>
        /// Writes any value as indented JSON through Brotli or GZip compression; it uses the
        /// serializer's default options, not Soptions.
        /// </summary>
        public static void WriteCompressedJson<T>(T data, string outputFilePath, bool useBrotli = true)
        {

            // When Brotli is chosen, the native decoder version is checked first, and a version
            // below this threshold throws before the output file is created.
            if (useBrotli && Brolib.BrotliDecoderVersion() < 16785409)
                throw new NotSupportedException("Brotli 1.2.1 or newer is required for the .NET Framework runtime.");

            // Disposal unwinds inner to outer: the JSON writer, then the compressor that finishes
            // the compressed data, then the file.
            using (var fileStream = File.Create(outputFilePath))
            {
                // 创建流式压缩器
                using (Stream compressedStream = useBrotli
                    ? new BrotliStream(fileStream, System.IO.Compression.CompressionMode.Compress)
                    : new GZipStream(fileStream, CompressionLevel.Optimal))
                {
                    // 美化输出格式（生产环境可设 Indented=false 减少体积）
                    var writerOptions = new JsonWriterOptions { Indented = true };
                    using (var jsonWriter = new Utf8JsonWriter(compressedStream, writerOptions))
                    {
                        // Serializing straight into the writer streams the output without building
                        // the whole JSON string in memory.
                        JsonSerializer.Serialize(jsonWriter, data);
                    }
                }
            }
        }

        /// <summary>
        /// Only called from WriteDocumentJson, where these five properties sit between the drive
        /// data and VirtualElements.
        /// </summary>
        private static void SaveModelSpace(Utf8JsonWriter writer, LcDocument doc, JsonSerializerOptions soptions)
        {
            writer.WriteElementSetProperty("ModelSpace", doc.ModelSpace.Elements, soptions);
            writer.WriteCollectionProperty("CombinationSets", doc.ModelSpace.CombinationSets, soptions);
            writer.WriteCollectionProperty("FusionMarkings", doc.ModelSpace.FusionMarkings, soptions);
            writer.WriteCollectionProperty("OcclusionMarkings", doc.ModelSpace.OcclusionMarkings, soptions);
            writer.WriteCollectionProperty("HostManagerMarkings", doc.ModelSpace.HostManagerMarkings, soptions);
        }

        /// <summary>
        /// 保存前补齐文档用到的构件定义，确保只保存文档内真正使用的定义副本。
        /// </summary>
        /// <param name="doc">当前要保存的文档。</param>
        private static void EnsureUsedComponentDefinitions(LcDocument doc)
        {
            // A null document makes this a no-op.
            if (doc == null)
            {
                return;
            }

            // Creates the collection on first use so definitions can be added.
            doc.UsedComponentDefinitions ??= new DocComDefCollection();

            // Walks instances lazily while adding to UsedComponentDefinitions; the enumeration
            // reads elements only, so adding definitions does not disturb it.
            foreach (var instance in EnumerateComponentInstances(doc))
            {
                var definition = instance.Definition;
                // Instances without a definition or with a blank Uuid are left as they are.
                if (definition == null || string.IsNullOrWhiteSpace(definition.Uuid))
                {
                    continue;
                }

                // Matching is by Uuid first and by Key only as a fallback, so instances whose
                // definitions match an existing entry reuse it instead of adding another.
                var usedDefinition = doc.UsedComponentDefinitions.FirstOrDefault(item => item != null && item.Uuid == definition.Uuid);
                if (usedDefinition == null && !string.IsNullOrWhiteSpace(definition.Key) && doc.UsedComponentDefinitions.Contains(definition.Key))
                {
                    usedDefinition = doc.UsedComponentDefinitions[definition.Key];
                }
                if (usedDefinition == null)
                {
                    // Definitions from the document are stored as-is, while any other origin is
                    // cloned, so the document keeps its own copy. For example, a Document-origin
                    // definition not yet listed is added, and the reference check below then finds
                    // nothing to change.
                    usedDefinition = definition.FromType == FromType.Document ? definition : definition.Clone();
                    if (usedDefinition == null)
                    {
                        // A null clone leaves the instance pointing at its original definition.
                        continue;
                    }
                    doc.UsedComponentDefinitions.Add(usedDefinition);
                }

                // Repoints the instance only when it does not already hold the stored definition,
                // so saving can change which definition object an instance refers to.
                if (!object.ReferenceEquals(instance.Definition, usedDefinition))
                {
                    instance.Definition = usedDefinition;
                }
            }
        }

        /// <summary>
        /// 枚举文档中的所有构件实例，包含块、布局、模型空间和临时元素中的构件。
        /// </summary>
        /// <param name="doc">当前文档。</param>
        /// <returns>文档内的构件实例。</returns>
        private static IEnumerable<IComponentInstance> EnumerateComponentInstances(LcDocument doc)
        {
            // Order is model space, then blocks, then layouts, then virtual elements; an instance
            // reachable from more than one place is yielded each time.
            foreach (var instance in EnumerateComponentInstances(doc.ModelSpace))
            {
                yield return instance;
            }

            foreach (var block in doc.Blocks)
            {
                foreach (var instance in EnumerateComponentInstances(block))
                {
                    yield return instance;
                }
            }

            foreach (var layout in doc.Layouts)
            {
                foreach (var instance in EnumerateComponentInstances(layout))
                {
                    yield return instance;
                }
            }

            // Each virtual element goes through the single-element overload, which expands element
            // sets.
            foreach (var element in doc.VirtualElements)
            {
                foreach (var instance in EnumerateComponentInstances(element))
                {
                    yield return instance;
                }
            }
        }

        /// <summary>
        /// 枚举元素集合内递归包含的构件实例。
        /// </summary>
        /// <param name="elementSet">元素集合。</param>
        /// <returns>构件实例。</returns>
        private static IEnumerable<IComponentInstance> EnumerateComponentInstances(IElementSet elementSet)
        {
            // A null set or a null element list yields nothing instead of throwing.
            if (elementSet?.Elements == null)
            {
                yield break;
            }

            // Only elements that implement IComponentInstance are yielded; all others are skipped.
            foreach (var element in elementSet.GetElements(true))
            {
                if (element is IComponentInstance instance)
                {
                    yield return instance;
                }
            }
        }

        /// <summary>
        /// 枚举单个元素及其递归包含构件。
        /// </summary>
        /// <param name="element">要检查的元素。</param>
        /// <returns>构件实例。</returns>
        private static IEnumerable<IComponentInstance> EnumerateComponentInstances(LcElement element)
        {
            // An element that is a set is handled only as a set and is never yielded itself, even
            // if it is also a component instance.
            if (element is IElementSet elementSet)
            {
                foreach (var instance in EnumerateComponentInstances(elementSet))
                {
                    yield return instance;
                }
                yield break;
            }

            if (element is IComponentInstance instanceElement)
            {
                yield return instanceElement;
            }
        }

        /// <summary>
        /// Writes the reduced component JSON, uncompressed and indented. It raises no save events
        /// and leaves DirtyType unchanged.
        /// </summary>
        public static bool SaveCom(LcDocument doc, string filePath) //row com flow
        {
            // The return inside the using still disposes the stream inside the try, so errors
            // raised while closing are also caught and turn into false.
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    ToComJsonStream(doc, fileStream, true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged in the same way as in Save, but no listener is notified.
                var pu = new PunchRecordException(ex, "保存文件失败", "AlbeDor.Core.SaveManager.SaveCom");
                pu.OtherRemark = filePath;
                pu.RecordPunch();
                return false;
            }
        }

        /// <summary>
        /// Writes only the model space elements, virtual elements and associations. It enters no
        /// safety context, so LastSerializationIssues is not updated.
        /// </summary>
        public static void ToComJsonStream(LcDocument doc, Stream stream, bool indented = false) //流式写入模型空间
        {
            // Options are built for each call so the indentation follows the argument; the encoder
            // and null handling match the shared options.
            JsonWriterOptions options = new JsonWriterOptions
            {
                Indented = indented,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            };

            JsonSerializerOptions soptions = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = indented,
                IncludeFields = true,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            };

            using (var writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();

                //写入模型空间
                writer.WriteElementSetProperty("ModelSpace", doc.ModelSpace.Elements, soptions);
                writer.WriteElementSetProperty("VirtualElements", doc.VirtualElements, soptions);
                // Only the values of the association dictionary are written, not its keys.
                writer.WriteCollectionProperty("Associations", doc.Associations.Values, soptions);

                writer.WriteEndObject();
                // The flush is followed by disposing the writer; the caller's stream stays open.
                writer.Flush();
            }
        }

    }
}
