/*
 * Loads drawing documents into LcDocument instances. A .dwg path goes to the replaceable DWG
 * reader. Any other file is opened, checked for gzip, parsed as JSON, version-checked and filled.
 * The JSON-element route (FromJsonString, FromJsonDocument) runs PopulateDocument, which reads
 * settings, styles, component definitions, model space and associations in a fixed order, then
 * rebuilds the id counter, object relations and the drive graph. LoadCom merges another file's
 * model space into an existing document by remapping ids, and LoadAxis builds a reduced document.
 * Issues collected while parsing a stream or string are published through a lock-guarded static
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public static class LoadManager
    {
        /// <summary>
        /// Load sends every path with a .dwg extension through this reader, so assigning another
        /// IDWGReader here changes DWG import for all later loads.
        /// </summary>
        public static IDWGReader DWGReader = new PesudoDWGReader();
        private static readonly object _lastSerializationIssuesLock = new object();
        /// <summary>
        /// Holds the issues from the most recent FromJsonStream or FromJsonString call; it starts
        /// empty and SetLastSerializationIssues never stores null.
        /// </summary>
        private static IReadOnlyList<SerializationIssue> _lastSerializationIssues = Array.Empty<SerializationIssue>();
        /// <summary>
        /// Optional timer: Load calls Start only on the non-DWG route and OutPut after either
        /// route; when null, no timing is done.
        /// </summary>
        public static TimeSpanStatics TimeSpanStatics;

        /// <summary>
        /// Returns the list reference last stored; each load replaces the whole reference, so with
        /// overlapping loads only the last one to finish is visible. DWG loads and direct
        /// FromJsonDocument calls do not update it.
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

        /// <summary>
        /// 从文件，打开文档
        /// </summary>
        public static LcDocument Load(string filePath, bool asBlock = false,bool isShowDialogTip = true)
        {
            // Same as the progress overload with no progress callback.
            return Load(filePath, null, asBlock, isShowDialogTip);
        }

        public static LcDocument Load(string filePath, Action<DocumentLoadProgress> reportProgress, bool asBlock = false, bool isShowDialogTip = true)
        {
            try
            {
                LcDocument doc = null;
                // The extension is lowered before comparison, so "A.DWG" also goes to the DWG
                // reader; every other extension is treated as JSON, gzipped or plain.
                if (Path.GetExtension(filePath).ToLower() == ".dwg")
                {
                    doc = DWGReader.ReadFile(filePath, isShowDialogTip);
                }
                else
                {
                    reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在打开文件..." });
                    DateTime now0 = System.DateTime.Now;
                    TimeSpanStatics?.Start();
                    using (var srcStream = File.OpenRead(filePath))
                    {
                        // The choice between gzip and plain JSON comes from the stream contents,
                        // not from the file extension.
                        if (JsonCompressUtil.IsGZipCompressed(srcStream))
                        {
                            reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在解析文件信息..." });
                            using (var gzStream = new GZipStream(srcStream, CompressionMode.Decompress))
                            {
                                doc = FromJsonStream(gzStream, reportProgress);
                            }
                        }
                        else
                        {
                            reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在读取文件信息..." });
                            doc = FromJsonStream(srcStream, reportProgress);
                        }
                        // Overwrites any path stored inside the file content with the location the
                        // file was actually opened from; the DWG route leaves FilePath to the
                        // reader.
                        doc.FilePath = filePath;
                    }
                }
                // LastSaveTime comes from the file system modification time on both routes, not
                // from anything stored in the file.
                doc.LastSaveTime = File.GetLastWriteTime(filePath);
                TimeSpanStatics?.OutPut();
                return doc;
            }
            catch (Exception e)
            {
                // Any failure, including the InvalidDataException for an unsupported
                // SerializationVersion, is recorded with the file path as remark, and the caller
                // receives null instead of an exception.
                PunchRecordException exception = new PunchRecordException(e, "打开文件失败", "AlbeDor.Core.LoadManager.Load");
                exception.OtherRemark = filePath;
                exception.RecordPunch();
                return null;
            }
        }

        internal static LcDocument FromJsonStream(Stream stream)
        {
            return FromJsonStream(stream, null);
        }

        /// <summary>
        /// A fresh SerializationSafetyContext is entered for the whole parse and fill, so issues
        /// raised anywhere inside collect into it. The version is checked before a document is
        /// created, so an incompatible file throws before any LcDocument exists. This route fills
        /// the document through LcDocument.FromDictionary, not PopulateDocument.
        /// </summary>
        internal static LcDocument FromJsonStream(Stream stream, Action<DocumentLoadProgress> reportProgress)
        {
            var issues = new SerializationSafetyContext();
            try
            {
                using (SerializationSafetyContext.Enter(issues))
                {
                    // 解析json
                    var dict = ComponentDefinitionManager.ParseJsonDictionaryFromStream(stream);
                    // Yields "0.0" when the file has no version and "1.0" when it matches; any
                    // other value throws here.
                    string serializationVersion = ValidateSerializationVersion(dict);

                    LcDocument doc = LcDocument.Create();
                    reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在解析文件信息..." });

                    doc.FromDictionary(dict, serializationVersion, reportProgress);

                    return doc;
                }
            }
            finally
            {
                // Runs on success and on failure, so issues gathered before an exception are still
                // published.
                SetLastSerializationIssues(issues.Issues);
            }
        }

        internal static LcDocument FromJsonString(string json)
        {
            return FromJsonString(json, null);
        }

        /// <summary>
        /// Follows the same context-and-publish pattern as FromJsonStream, but parses into a
        /// JsonDocument that is disposed once FromJsonDocument returns; version checking and
        /// filling happen there.
        /// </summary>
        internal static LcDocument FromJsonString(string json, Action<DocumentLoadProgress> reportProgress)
        {
            var issues = new SerializationSafetyContext();
            try
            {
                using (SerializationSafetyContext.Enter(issues))
                {
                    using (JsonDocument jsonDoc = JsonDocument.Parse(json))
                    {
                        return FromJsonDocument(jsonDoc, reportProgress);
                    }
                }
            }
            finally
            {
                SetLastSerializationIssues(issues.Issues);
            }
        }

        internal static void SetLastSerializationIssues(IReadOnlyList<SerializationIssue> issues)
        {
            lock (_lastSerializationIssuesLock)
            {
                // A null list is stored as an empty array, which keeps LastSerializationIssues
                // non-null.
                _lastSerializationIssues = issues ?? Array.Empty<SerializationIssue>();
            }
        }

        /// <summary>
        /// Neither overload enters a SerializationSafetyContext or publishes issues; FromJsonString
        /// wraps them when that is needed.
        /// </summary>
        internal static LcDocument FromJsonDocument(JsonDocument jsonDoc)
        {
            return FromJsonDocument(jsonDoc, null);
        }

        internal static LcDocument FromJsonDocument(JsonDocument jsonDoc, Action<DocumentLoadProgress> reportProgress)
        {
            string serializationVersion = ValidateSerializationVersion(jsonDoc.RootElement);
            LcDocument doc = LcDocument.Create();
            PopulateDocument(doc, jsonDoc.RootElement, reportProgress, serializationVersion);
            return doc;
        }

        /// <summary>
        /// A non-string value is returned as its text, so "SerializationVersion": 1.0 as a JSON
        /// number yields "1.0" and passes validation, while 1 yields "1" and fails. An absent
        /// property or one that NullOrUndefined reports as empty returns null.
        /// </summary>
        internal static string ReadSerializationVersion(JsonElement root)
        {
            if (root.TryGetProperty("SerializationVersion", out JsonElement versionEle) && !versionEle.NullOrUndefined())
            {
                if (versionEle.ValueKind != JsonValueKind.String)
                {
                    return versionEle.ToString();
                }

                return versionEle.GetString();
            }

            return null;
        }

        /// <summary>
        /// Only the exact ordinal text "1.0" is accepted; a missing or blank version is treated as
        /// "0.0", and values such as "1.00" or " 1.0" throw InvalidDataException.
        /// </summary>
        internal static string ValidateSerializationVersion(JsonElement root)
        {
            string fileVersion = ReadSerializationVersion(root);
            if (string.IsNullOrWhiteSpace(fileVersion))
            {
                return "0.0";
            }
            if (!string.Equals(fileVersion, "1.0", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"文件版本不兼容：当前程序支持 1.0，文件版本为 {fileVersion}");
            }

            return fileVersion;
        }

        /// <summary>
        /// The dictionary variant relies on PropertyObject.ToString for the version text, and a
        /// null root, missing key or null value all yield null.
        /// </summary>
        internal static string ReadSerializationVersion(Dictionary<string, PropertyObject> root)
        {
            if (root == null || !root.TryGetValue("SerializationVersion", out PropertyObject versionObject) || versionObject == null)
            {
                return null;
            }

            return versionObject.ToString();
        }

        /// <summary>
        /// Applies the same acceptance rules as the JsonElement variant to the dictionary form.
        /// </summary>
        internal static string ValidateSerializationVersion(Dictionary<string, PropertyObject> root)
        {
            string fileVersion = ReadSerializationVersion(root);
            if (string.IsNullOrWhiteSpace(fileVersion))
            {
                return "0.0";
            }
            if (!string.Equals(fileVersion, "1.0", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"文件版本不兼容：当前程序支持 1.0，文件版本为 {fileVersion}");
            }

            return fileVersion;
        }

        /// <summary>
        /// These overloads pass the version read from the element without validating it, so an
        /// unsupported version does not throw here, and a missing one arrives downstream as null
        /// rather than "0.0".
        /// </summary>
        internal static void PopulateDocument(LcDocument doc, JsonElement docEle)
        {
            PopulateDocument(doc, docEle, null, ReadSerializationVersion(docEle));
        }

        internal static void PopulateDocument(LcDocument doc, JsonElement docEle, Action<DocumentLoadProgress> reportProgress)
        {
            PopulateDocument(doc, docEle, reportProgress, ReadSerializationVersion(docEle));
        }

        /// <summary>
        /// Collections are replaced only when the file provides them, otherwise the defaults
        /// already on the document stay. Order matters: styles, layers, line types and component
        /// definitions are read before blocks and model space, and all objects are gathered at the
        /// end so associations, the id counter and object relations see the complete set.
        /// </summary>
        internal static void PopulateDocument(LcDocument doc, JsonElement docEle, Action<DocumentLoadProgress> reportProgress, string serializationVersion)
        {
            doc.IsLoading = true;

            // Seeds the id counter from the stored ObjectIdIndex before any collection is read; it
            // is set again near the end from the largest id actually loaded.
            if (docEle.TryGetProperty(nameof(IdCreator.ObjectIdIndex), out JsonElement ObjectIdIndexEle))
            {
                doc.IdCreator.RestObjectIdMax(ObjectIdIndexEle.GetInt64());
            }

            doc.Uuid = docEle.ReadStringProperty(nameof(doc.Uuid), false);
            doc.FilePath = docEle.ReadStringProperty(nameof(doc.FilePath), false);

            doc.Info = docEle.ReadObjectProperty<LcDocumentInfo>(nameof(doc.Info));
            doc.ProjectInfo = docEle.ReadObjectProperty<LcProjectInfo>(nameof(doc.ProjectInfo));
            doc.InsertPoint = docEle.ReadVector2dProperty(nameof(doc.InsertPoint));
            doc.ActiveColor = docEle.ReadStringProperty(nameof(doc.ActiveColor), false);
            doc.ActiveTransparency = docEle.ReadStringProperty(nameof(doc.ActiveTransparency), false);
            doc.MaterialInfos = docEle.ReadMaterialInfoCollection(nameof(doc.MaterialInfos));
            doc.FaceMaterialInfos = docEle.ReadFaceMaterialInfoCollection(nameof(doc.FaceMaterialInfos));

            // 用过的类型
            ElementTypeCollection typeCollection = docEle.ReadCollectionPropertyBase<ElementTypeCollection, ElementType>("UsedTypes", null);
            if (typeCollection != null)
            {
                doc.UsedTypes = typeCollection;
            }

            UCSCollection ucss = docEle.ReadCollectionProperty<UCSCollection, LcUCS>("UCSs", doc);
            // The null-lifted comparison is false for null, so an absent or empty UCS collection
            // keeps the document's existing UCSs; viewports below follow the same rule.
            if (ucss?.Count > 0)
            {
                doc.UCSs = ucss;
            }
            doc.ActiveUcsId = docEle.ReadLongProperty(nameof(doc.ActiveUcsId));

            ViewportCollection viewports = docEle.ReadCollectionProperty<ViewportCollection, LcViewport>("Viewports", doc);
            if (viewports?.Count > 0)
            {
                doc.Viewports = viewports;
            }
            doc.ActiveViewportId = docEle.ReadLongProperty(nameof(doc.ActiveViewportId));

            // 文字样式
            TextStyleCollection texts = docEle.ReadTextStylesCollectionProperty<TextStyleCollection, LcTextStyle>(nameof(doc.TextStyles),null);
            if (texts != null)
            {
                doc.TextStyles = texts;
                string activeTextStyle = docEle.ReadStringProperty(nameof(doc.ActiveTextStyle), false);
                if (string.IsNullOrEmpty(activeTextStyle))
                {
                    // When no active style name is stored, the first style in the loaded
                    // collection becomes active; dimension styles, layers and line types below use
                    // the same fallback.
                    activeTextStyle = texts.FirstOrDefault().StyleName;
                }
                doc.ActiveTextStyle = doc.TextStyles[activeTextStyle];
                // 清除加载时创建的文件的脏状态
                foreach (var text in doc.TextStyles)
                {
                    // Marks the freshly loaded styles as clean so they are not treated as new
                    // edits.
                    text.DirtyType = DirtyType.None;
                }
            }

            // 标注样式
            var dimStyles = docEle.ReadCollectionProperty<DimStyleCollection, LcDimStyle>("DimStyles", doc);
            if (dimStyles != null)
            {
                doc.DimStyles = dimStyles;
                string activeDimStyle = docEle.ReadStringProperty(nameof(doc.ActiveDimStyle), false);
                if (string.IsNullOrEmpty(activeDimStyle))
                {
                    activeDimStyle = dimStyles.FirstOrDefault().Name;
                }
                doc.ActiveDimStyle = doc.DimStyles.GetByName(activeDimStyle);
            }

            // 图层
            var layers = docEle.ReadCollectionProperty<LayerCollection, LcLayer>("Layers", doc);
            if (layers != null)
            {
                doc.Layers = layers;
                string activeLayer = docEle.ReadStringProperty(nameof(doc.ActiveLayer), false);
                if (string.IsNullOrEmpty(activeLayer))
                {
                    activeLayer = layers.FirstOrDefault().Name;
                }
                doc.ActiveLayer = doc.Layers.GetByName(activeLayer);
                // 清除加载时创建的文件的脏状态
                foreach (var layer in layers) 
                {
                    layer.DirtyType = DirtyType.None;
                }
            }

            // 线型
            var lineTypes = docEle.ReadLineTypeCollectionProperty<LcLineTypeCollection, LcLineType>("LineTypes",doc);
            if (lineTypes != null)
            {
                doc.LineTypes = lineTypes;
                string activeLineType = docEle.ReadStringProperty(nameof(doc.ActiveLineType), false);
                if (string.IsNullOrEmpty(activeLineType))
                {
                    activeLineType = lineTypes.FirstOrDefault().Name;
                }
                doc.ActiveLineType = doc.LineTypes[activeLineType];
            }

            reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在解析构件定义..." });
            string[] comDefSections = new string[] { nameof(doc.UsedComponentDefinitions) };
            // Definitions are counted per section before reading so progress can report a
            // document-wide total.
            var comDefSectionTotals = docEle.CountDocComDefSections(comDefSections);
            int totalComDefs = comDefSectionTotals.Values.Sum();
            // This degree of parallelism is passed to ReadDocComDefs for reading the definitions.
            int maxDegreeOfParallelism = 4;
            int currentBase = 0;

            // Captures currentBase and advances it by the section's count after reading, so each
            // later section's progress continues from where the previous one ended; with sections
            // of 30 and 20 definitions the second would report from 30 of 50. Progress is
            // forwarded only when a callback exists, with a default stage text when the reader
            // gives none.
            DocComDefCollection ReadComDefSection(string sectionName, string stage)
            {
                var value = docEle.ReadDocComDefs(sectionName, stage, currentBase, totalComDefs, maxDegreeOfParallelism, progress =>
                {
                    if (reportProgress == null)
                    {
                        return;
                    }

                    reportProgress(new DocumentLoadProgress
                    {
                        Stage = string.IsNullOrWhiteSpace(progress.Stage) ? "正在加载构件..." : progress.Stage,
                        SectionName = progress.SectionName,
                        Current = progress.Current,
                        Total = progress.Total
                    });
                }, serializationVersion);
                currentBase += comDefSectionTotals.TryGetValue(sectionName, out int sectionTotal) ? sectionTotal : 0;
                return value;
            }
            // 使用过的构件定义
            var usedComDefs = ReadComDefSection(nameof(doc.UsedComponentDefinitions), "正在加载构件...");
            doc.UsedComponentDefinitions = usedComDefs;
            // A missing PipeWidthOn value defaults to false.
            doc.PipeWidthOn = docEle.ReadBoolProperty(nameof(doc.PipeWidthOn)) ?? false;

            // 异型断面轮廓
            var profiles = docEle.ReadCollectionProperty<LcProfileCollection, LcProfile>("Profiles", doc);
            if (profiles != null)
            {
                doc.Profiles = profiles;
                // Profiles are also registered with SectionManager in addition to being stored on
                // the document.
                SectionManager.AddProfiles(profiles);
            }

            // 外部参照
            var xrefs = docEle.ReadCollectionPropertyBase<XrefCollection, LcXref>(nameof(doc.Xrefs), doc, null);
            if (xrefs != null)
            {
                doc.Xrefs = xrefs;
            }

            // 外部参照专用图层集合
            var xrefDict = docEle.ReadDictionaryXrefLayersProperty("XrefLayers", doc);
            if (xrefDict != null)
            {
                doc.XrefLayers = xrefDict;
            }
            // Runs whether or not any xrefs or xref layers were read.
            doc.EnsureXrefLayers();

            var blocks = docEle.ReadBlockCollection(nameof(doc.Blocks), doc);
            if (blocks != null)
            {
                doc.Blocks = blocks;
            }

            // ExtData is assigned unconditionally, so whatever the reader returns replaces the
            // previous value.
            var extData = docEle.ReadDictionaryExtData("ExtData",doc);
            doc.ExtData = extData;

            var stairs = docEle.ReadCollectionProperty<LcStairCollection, LcStair>("Stairs", doc);
            if (stairs != null)
            {
                doc.Stairs = stairs;
            }

            var buildings = docEle.ReadCollectionProperty<BuildingCollection, LcBuilding>("Buildings", doc);
            if (buildings != null)
            {
                doc.Buildings = buildings;
            }

            var drawingFrames = docEle.ReadCollectionProperty<LcDrawingFrameCollection, LcDrawingFrame>("DrawingFrames", doc);
            if (drawingFrames != null)
            {
                doc.DrawingFrames = drawingFrames;
            }

            // 文档参数
            var globalDef = docEle.ReadCollectionProperty<ParameterSetDefinition, ParameterDefinition>(nameof(doc.GlobalDef),doc);
            // Loaded definitions are merged into the document's parameter set rather than
            // replacing it; an empty set is created first when none exists so the merge always has
            // a target.
            if (doc.GlobalDef == null)
            {
                doc.GlobalDef = new ParameterSetDefinition(); // 外部数据加载请确保参数集是空的, 才能实现参数定义的自动合并
            }
            if (globalDef != null)
            {
                doc.GlobalDef.Merge(globalDef);
            }
            var projParams = docEle.ReadProjectParams(nameof(doc.ProjectParams), doc);
            if (projParams != null)
            {
                doc.ProjectParams = projParams;
            }
            var componentCustomStyles = docEle.ReadCollectionProperty<LcComponentCustomStyleCollection, LcComponentCustomStyle>("ComponentCustomStyles", doc);
            // Custom styles, like 3D views below, replace the defaults only when the file holds at
            // least one entry.
            if (componentCustomStyles != null && componentCustomStyles.Count > 0)
            {
                doc.ComponentCustomStyles = componentCustomStyles;
            }
            var driveGraphTemplates = docEle.ReadCollectionProperty<DriveGraphTemplateCollection, DriveGraphTemplate>("DriveGraphTemplates", doc);
            if (driveGraphTemplates != null)
            {
                doc.DriveGraphTemplates = driveGraphTemplates;
            }
            DocumentDriveGraphStore driveGraphStore = docEle.ReadObjectProperty<DocumentDriveGraphStore>("DriveGraphStore");
            // Normalizes a stored graph store or falls back to an empty one, so DriveGraphStore is
            // never null when the graph is checked at the end.
            doc.DriveGraphStore = driveGraphStore?.Normalize() ?? new DocumentDriveGraphStore();
            var driveModel = docEle.ReadObjectProperty<AlbeDor.Core.DriveEngine.DriveModel>("DriveModel");
            doc.DriveModel = driveModel;
            var view3Ds = docEle.ReadCollectionProperty<View3DtCollection, LcView3D>(nameof(doc.View3Ds), doc);
            if (view3Ds != null && view3Ds.Count > 0)
            {
                doc.View3Ds = view3Ds;
            }

            // 当前视图3D
            if (docEle.TryGetProperty(nameof(doc.CurrentView3D), out JsonElement view3DEle))
            {
                // The current 3D view is rebuilt from the element converted to a dictionary
                // whenever the property exists.
                var view3D = new LcView3D();
                view3D.FromDictionary(view3DEle.ConvertToDictionaryObject());
                doc.CurrentView3D = view3D;
            }
            // 模型空间
            LoadModelSpace(doc, docEle);
            // Virtual elements and associations are read after the model space; associations are
            // only resolved against objects once every collection has been loaded.
            var virtualElements = docEle.ReadElementSetProperty("VirtualElements", doc);
            var associations = docEle.ReadAssociationSetProperty("Associations", doc);
            if (virtualElements != null)
            {
                doc.VirtualElements = virtualElements;
            }

            // Collects every loaded object that carries an id: styles, layers, xrefs, line types,
            // UCSs, xref layers, building levels, buildings, custom styles, block and model space
            // elements, and virtual elements. The list serves association lookups, the id counter
            // and the relation reset.
            List<LcObject> objs = new List<LcObject>();
            objs.AddRange(doc.DimStyles);
            objs.AddRange(doc.TextStyles);
            objs.AddRange(doc.Layers);
            objs.AddRange(doc.Xrefs);
            objs.AddRange(doc.LineTypes);
            objs.AddRange(doc.UCSs);
            // XrefLayers maps to lists of layers, which are flattened into one sequence.
            objs.AddRange(doc.XrefLayers.Values.SelectMany(l => l));
            objs.AddRange(doc.Buildings.SelectMany(b=>b.Levels));
            objs.AddRange(doc.Buildings);
            objs.AddRange(doc.ComponentCustomStyles);

            foreach (var block in doc.Blocks)
            {
                foreach (var element in block.GetElements(true))
                {
                    objs.Add(element);
                }
            }
            objs.AddRange(doc.ModelSpace.GetElements(true));
            if (virtualElements != null)
            {
                objs.AddRange(virtualElements);
            }
            // 准备关联
            foreach (var association in associations)
            {
                association.ReadObjectRefs(objs);
            }
            objs.AddRange(associations);
            if (objs.Count > 0)
            {
                // The counter is reset to one past the largest loaded id, so loaded ids 1 to 57
                // give 58; with no objects the stored ObjectIdIndex value stands.
                long maxId = objs.Max(o => o.Id);
                doc.IdCreator.RestObjectIdMax(maxId+1);
            }
            LcDocument.ResetObjectRelation(objs);
            // Buildings resolve their references against the model space's Elements collection
            // only.
            foreach(var building in doc.Buildings)
            {
                building.ReadObjectRefs(doc.ModelSpace.Elements);
            }

            GraphMutator graphMutator = new GraphMutator(doc);
            // A stored graph with no entity nodes, DOF nodes, relations or components is rebuilt
            // from the loaded document; a non-empty one is kept and only its dangling references
            // are repaired.
            if (doc.DriveGraphStore.EntityNodes.Count == 0 &&
                doc.DriveGraphStore.DofNodes.Count == 0 &&
                doc.DriveGraphStore.Relations.Count == 0 &&
                doc.DriveGraphStore.Components.Count == 0)
            {
                graphMutator.RebuildFromDocumentState();
            }
            else
            {
                graphMutator.RepairDanglingReferences();
            }

            // 加载完成后，重置文档的脏状态
            doc.DirtyType = DirtyType.None;
            // IsLoading is cleared only after the dirty state reset, at the very end of
            // population.
            doc.IsLoading = false;
        }

        /// <summary>
        /// Merges another file into an existing document. The file is parsed as plain JSON without
        /// a gzip check or version check, failures are recorded with the path, and nothing is
        /// reported back to the caller.
        /// </summary>
        public static void LoadCom(LcDocument doc, string filePath)
        {
            try
            {
                DateTime now0 = System.DateTime.Now;
                using (var srcStream = File.OpenRead(filePath))
                {
                    FromJsonStreamCom(doc, srcStream);
                }
            }
            catch (Exception e)
            {
                PunchRecordException exception = new PunchRecordException(e, "合并文件失败", "AlbeDor.Core.LoadManager.LoadCom");
                exception.OtherRemark = filePath;
                exception.RecordPunch();
            }
        }

        /// <summary>
        /// Builds a reduced document from identity, info, insert point, blocks, buildings, drawing
        /// frames and model space only. The document comes from new plus Initialize rather than
        /// LcDocument.Create, no version is checked, and exceptions propagate to the caller instead
        /// of being recorded.
        /// </summary>
        public static LcDocument LoadAxis(string axisPath)
        {
            JsonDocument jsonDocument = JsonDocument.Parse(File.OpenRead(axisPath));

            LcDocument doc = new LcDocument();
            doc.Initialize();
            var docEle = jsonDocument.RootElement;

            doc.Uuid = docEle.ReadStringProperty(nameof(doc.Uuid), false);
            doc.FilePath = docEle.ReadStringProperty(nameof(doc.FilePath), false);

            doc.Info = docEle.ReadObjectProperty<LcDocumentInfo>(nameof(doc.Info));
            doc.ProjectInfo = docEle.ReadObjectProperty<LcProjectInfo>(nameof(doc.ProjectInfo));
            doc.InsertPoint = docEle.ReadVector2dProperty(nameof(doc.InsertPoint));

            var blocks = docEle.ReadBlockCollection(nameof(doc.Blocks), doc);
            if (blocks != null)
            {
                doc.Blocks = blocks;
            }

            var buildings = docEle.ReadCollectionProperty<BuildingCollection, LcBuilding>("Buildings", doc);
            if (buildings != null)
            {
                doc.Buildings = buildings;
            }

            var drawingFrames = docEle.ReadCollectionProperty<LcDrawingFrameCollection, LcDrawingFrame>("DrawingFrames", doc);
            if (drawingFrames != null)
            {
                doc.DrawingFrames = drawingFrames;
            }

            var ms = docEle.ReadElementSetProperty("ModelSpace", doc);
            List<LcObject> objs = new List<LcObject>();
            objs.AddRange(doc.Buildings.SelectMany(b => b.Levels));
            objs.AddRange(doc.Buildings);
            objs.AddRange(ms);

            // Uses the same one-past-the-largest-id rule as PopulateDocument.
            if (objs.Count > 0)
            {
                long maxId = objs.Max(o => o.Id);
                doc.IdCreator.RestObjectIdMax(maxId + 1);
            }
            LcDocument.ResetObjectRelation(objs);
            return doc;
        }

        /// <summary>
        /// Merging must give every incoming object a fresh id in the target document and then
        /// rewrite every cross-reference from old ids to new ones. Axis lines, drawings and base
        /// points from the merged file's model space are left out.
        /// </summary>
        internal static LcDocument FromJsonStreamCom(LcDocument doc, Stream stream)
        {
            JsonElement docEle = JsonDocument.Parse(stream).RootElement;

            var ms = docEle.ReadElementSetProperty("ModelSpace", doc).Where(e=>!(e is LcAxisLine) && !(e is LcDrawing) && !(e is LcBasePoint));
            var virtualElements = docEle.ReadElementSetProperty("VirtualElements", doc);

            var associations = docEle.ReadAssociationSetProperty("Associations", doc);

            List<LcObject> objs = new List<LcObject>();
            objs.AddRange(ms);

            objs.AddRange(virtualElements);
            // Maps old ids from the merged file to new ids in the target; associations, elements
            // and connectors share this one map, and Dictionary.Add throws if an old id appears
            // twice among them.
            Dictionary<long, long> ids = new Dictionary<long, long>();
            foreach (Association association in associations)
            {
                long id = association.Id;
                // Initilize gives the association a new id in the target document, so the old id
                // is captured first.
                association.Initilize(doc);
                ids.Add(id, association.Id);
            }

            foreach (var obj in objs)
            {
                // Connector ids are captured in order before Initilize, so afterwards the i-th old
                // id maps to the i-th connector's new id.
                List<long> connectorIds = new List<long>();
                if (obj is IConnect iConnect)
                {
                    connectorIds = iConnect.Connectors.Select(c => c.Id).ToList();
                }

                long id = obj.Id;
                obj.Initilize(doc);
                ids.Add(id, obj.Id);

                if (obj is IConnect iConnect2)
                {
                    for (int i = 0; i < iConnect2.Connectors.Count; i++)
                    {
                        ids.Add(connectorIds[i], iConnect2.Connectors[i].Id);
                    }
                    // All associations were mapped in the first loop, so these lookups succeed
                    // only when every referenced association id came from the merged file; an
                    // unknown id throws KeyNotFoundException.
                    foreach (ConnectAssociation ca in iConnect2.FromAssociations)
                    {
                        ca.Id = ids[ca.Id];
                    }
                    foreach (ConnectAssociation ca in iConnect2.ToAssociations)
                    {
                        ca.Id = ids[ca.Id];
                    }
                }
                if (obj is IConnectWithInternal iConnectWith)
                {
                    foreach (ConnectRoad cr in iConnectWith.InternalConnects)
                    {
                        foreach (ConnectAssociation ca in cr.Road)
                        {
                            ca.Id = ids[ca.Id];
                        }
                    }
                    foreach (ConnectRoad cr in iConnectWith.LibInternalConnects)
                    {
                        foreach (ConnectAssociation ca in cr.Road)
                        {
                            ca.Id = ids[ca.Id];
                        }
                    }
                }
                if (obj is IEmbed iEmbed)
                {
                    foreach (EmbedAssociation ea in iEmbed.EmbedAssociations)
                    {
                        ea.Id = ids[ea.Id];
                    }
                }
            }

            // Runs only after every object and connector has been mapped, because user ids,
            // from/to ends and host, embed and attach ids point at elements; an old id of 12
            // remapped to 305 is rewritten to 305 in each of them.
            foreach (Association association in associations)
            {
                List<long> userIds = association.UserIds.Select(i => ids[i]).ToList();
                association.UserIds = userIds;

                if (association is ConnectAssociation connectAsso)
                {
                    connectAsso.From.Id = ids[connectAsso.From.Id];
                    connectAsso.To.Id = ids[connectAsso.To.Id];
                }
                if (association is EmbedAssociation embedAsso)
                {
                    embedAsso.hostId = ids[embedAsso.hostId];
                    embedAsso.embedId = ids[embedAsso.embedId];
                }
                if (association is AttachAssociation attachAsso)
                {
                    attachAsso.hostId = ids[attachAsso.hostId];
                    attachAsso.attachId = ids[attachAsso.attachId];
                }
            }

            // Connector host ids are rewritten in a separate final pass, after every element has
            // its new id in the map.
            foreach (LcObject obj in objs)
            {
                if (obj is IConnect iConnect)
                {
                    foreach (Connector connector in iConnect.Connectors)
                    {
                        connector.hostId = ids[connector.hostId];
                    }
                }
            }
            // With all ids rewritten, associations resolve their references and relations are
            // reset before the elements are inserted into the target model space and virtual
            // elements.
            foreach (var association in associations)
            {
                association.ReadObjectRefs(objs);
            }
            objs.AddRange(associations);
            LcDocument.ResetObjectRelation(objs);
            doc.ModelSpace.InsertElements(ms);
            foreach (LcElement element in virtualElements)
            {
                doc.VirtualElements.Add(element);
            }
            return doc;
        }

        /// <summary>
        /// Accepts two shapes: an object, which fills (or first creates) the document's model space
        /// from a dictionary and returns early without reading the marking collections, and an
        /// array, read as an element set. An absent or null ModelSpace leaves the document
        /// unchanged.
        /// </summary>
        private static void LoadModelSpace(LcDocument doc, JsonElement docEle)
        {
            const string key = "ModelSpace";
            if (!docEle.TryGetProperty(key, out JsonElement msEle) || msEle.NullOrUndefined())
            {
                return;
            }
            if (msEle.ValueKind != JsonValueKind.Array)
            {
                doc.ModelSpace ??= new LcModelSpace(doc);
                doc.ModelSpace.FromDictionary(msEle.ConvertToDictionaryObject());
                doc.ModelSpace.DirtyType = DirtyType.Add;
                return;
            }

            var ms = docEle.ReadElementSetProperty(key, doc);
            if (ms != null && ms.Count > 0)
            {
                // A non-empty model space is flagged as added.
                doc.ModelSpace.DirtyType = DirtyType.Add;
            }

            // 组合集合
            var combinationSets = docEle.ReadCollectionProperty<CombinationSetCollection, LcCombinationSet>("CombinationSets", null);
            if (combinationSets != null)
            {
                doc.ModelSpace.CombinationSets = combinationSets;
            }

            // 融合标记
            var fusionMarkings = docEle.ReadCollectionProperty<FusionMarkingCollection, LcFusionMarking>("FusionMarkings", null);
            if (fusionMarkings != null)
            {
                doc.ModelSpace.FusionMarkings = fusionMarkings;
            }

            // 遮挡标记
            var occlusionMarkings = docEle.ReadCollectionProperty<OcclusionMarkingCollection, LcOcclusionMarking>("OcclusionMarkings", null);
            if (occlusionMarkings != null)
            {
                doc.ModelSpace.OcclusionMarkings = occlusionMarkings;
            }

            // 柱墙管理标记
            var hostManagerMarkings = docEle.ReadCollectionProperty<HostManagerMarkingCollection, LcHostManagerMarking>("HostManagerMarkings", null);
            if (hostManagerMarkings != null)
            {
                doc.ModelSpace.HostManagerMarkings = hostManagerMarkings;
            }

            if (ms != null && ms.Count > 0)
            {
                doc.ModelSpace.DirtyType = DirtyType.Add;
            }
        }
    }
}
