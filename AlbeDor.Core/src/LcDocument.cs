/*
 * Holds one drawing document: its model space, blocks, layouts, xrefs, styles, layers, component
 * definitions and drive-graph state, plus the current drawing settings. Scalar properties such as
 * FilePath and Buildings are written through SetProps under PN_ ids, and the SetProp override
 * raises before and after change notifications around each field write. The constructor subscribes
 * handlers to element change events and to transaction commit and rollback; removals made inside a
 * transaction are held until commit, which applies them, or rollback, which drops them. Public
 * drive-graph entry points build DriveIntentRouter requests, while the internal Core variants act
 * on the graph directly. Loading runs through FromDictionary, which sets IsLoading so those
 * handlers stay silent, reads each section in a fixed order, and ends by resolving object
 * references and then rebuilding or repairing the drive graph.
 */
using AlbeDor.Core.DriveEngine;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeDor.Core
{
    /// <summary>
    /// 文档类
    /// </summary>
    public class LcDocument : LcObject ,IConvertDictionary
    {

        #region=======属性及变量声明====

        public const string Version = "1.0";
        public const string SerializationVersion = "1.0";

        public static int Alpha = 50;
        /// <summary>
        /// Static, so every document in the process shares this list of assembly names.
        /// </summary>
        public static List<string> RegistAssemblies = new List<string>()
            { "AlbeDor.Drawing.Actions" };
        /// <summary>
        /// Static tables keyed by ElementType and shared by all documents; values are typed object,
        /// so callers cast back to whatever they stored. The setter is private, so outside code can
        /// change only the dictionaries' contents.
        /// </summary>
        public static Dictionary<ElementType, object> ElementActions { get; private set; } =
          new Dictionary<ElementType, object>();
        public static Dictionary<ElementType, object> Element3dActions { get; private set; } =
          new Dictionary<ElementType, object>();

        public static object Com2dActionDefault = null;
        public static object Com3dActionDefault = null;

        /// <summary>
        /// Static registry filled by RegistElementTypes and shared by every document.
        /// </summary>
        public static ElementTypeCollection ElementTypes = new ElementTypeCollection();
        /// <summary>
        /// Replaced on load with the collection read from the UsedTypes key, which is empty when
        /// that key is absent.
        /// </summary>
        public ElementTypeCollection UsedTypes { get; internal set; } = new ElementTypeCollection();

        /// <summary>
        /// 文档的默认参数定义
        /// </summary>
        [JsonInclude]
        public ParameterSetDefinition GlobalDef { get; set; } = new ParameterSetDefinition();
        /// <summary>
        /// 项目参数定义（按专业分类）
        /// </summary>
        public Dictionary<string, ParameterSetDefinition> ProjectParams { get; set; } = new Dictionary<string, ParameterSetDefinition>();

        public MaterialInfoCollection MaterialInfos { get; set; } = new MaterialInfoCollection();

        public FaceMaterialInfoCollection FaceMaterialInfos { get; set; } = new FaceMaterialInfoCollection();
        /// <summary>
        /// 设定参数中文字圆点发生变化,删除，重设顶目参数时调用
        /// </summary>
        public string currentStyle = "所有标注";

        public ListEx<LcDocument> LinkDocs = new ListEx<LcDocument>();

        /// <summary>
        /// 文档加载标志
        /// 设置为TRUE，是因为有些函数是需要在文档加载时添加
        /// </summary>
        public bool IsLoading { get; internal set; }

        /// <summary>
        /// Set only in OnSaveAfter, and only when the save reports success.
        /// </summary>
        public DateTime LastSaveTime { get; internal set; }

        public string Uuid { get; set; }

        /// <summary>
        /// Excluded from JSON. On load its maximum is fed through RestObjectIdMax from
        /// ObjectIdIndex and again from the largest loaded object id plus one in
        /// ResolveObjectReferences, so later ids start above the loaded ones.
        /// </summary>
        [JsonIgnore] public IdCreator IdCreator { get; private set; } = new IdCreator();

        private AlbeDor.Core.Json.FileStatus _fileStatus;
        /// <summary>
        /// Reads come straight from the backing field; writes go through SetProps under
        /// PN_FileStatues, and the SetProp override stores the value between the change
        /// notifications. FilePath, MajorName, SnapPrePoint and Buildings work the same way under
        /// their own ids.
        /// </summary>
        public AlbeDor.Core.Json.FileStatus FileStatus
        {
            get { return _fileStatus; }
            set { SetProps((PN_FileStatues, value)); }
        }
        private string _filePath;
        public string FilePath
        {
            get { return _filePath; }
            set
            {
                SetProps((PN_FilePath, value));
            }
        }

        private string _majorName;
        public string MajorName
        {
            get { return _majorName; }
            set
            {
                SetProps((PN_MajorName, value));
            }
        }

        [JsonInclude]
        public UCSCollection UCSs { get; internal set; } = new UCSCollection();

        [JsonInclude]
        public ModelSpace Model3dSpace { get; set; } = new ModelSpace();

        private Vector2 _snapPrePoint;
        public Vector2 SnapPrePoint
        {
            get
            {
                return _snapPrePoint;
            }
            set
            {
                SetProps((PN_SnapPrePoint, value));
            }
        }

        /// <summary>
        /// Read and written only through the PN_Info id in GetProp and SetProp.
        /// </summary>
        private LcDocumentInfo _info;
        /// <summary>
        /// Assigned only in SetProp's PN_Buildings case, which also binds the collection to this
        /// document.
        /// </summary>
        private BuildingCollection _buildings;

        /// <summary>
        /// 驱动/约束图模板（JSON 持久化）
        /// </summary>
        [JsonInclude]
        public DriveGraphTemplateCollection DriveGraphTemplates { get; set; } = new DriveGraphTemplateCollection();

        /// <summary>
        /// 驱动图运行时存储（ID索引 + 图元素）
        /// </summary>
        [JsonInclude]
        public DocumentDriveGraphStore DriveGraphStore { get; set; } = new DocumentDriveGraphStore();

        /// <summary>
        /// Element ids removed while a transaction is open. HandleDriveGraphElementRemoved adds
        /// them, FlushPendingDriveGraphRemovals drains them at commit, rollback clears them, and a
        /// re-insert of the same id before commit consumes its entry. Comparison ignores case,
        /// matching the cloned drive-graph dictionaries.
        /// </summary>
        private readonly HashSet<string> _pendingDriveGraphRemovedElementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Property ids owned by this class's SetProp and GetProp. The base class is asked first in
        /// both, so an id the base already handles would never reach the switches here.
        /// </summary>
        public const int PN_FileStatues = 10100;
        public const int PN_FilePath = 10101;
        public const int PN_MajorName = 10102;
        public const int PN_Info = 10103;
        public const int PN_Buildings = 10104;
        public const int PN_SnapPrePoint = 10105;
        public const int PN_DriveGraphTemplates = 10106;
        public const int PN_DriveGraphStore = 10107;

        public DocModelDataManager DocModelDataManager { get; set; } = new DocModelDataManager();
        /// <summary>
        /// 3D视口
        /// </summary>
        public View3DtCollection View3Ds { get; set; } = new View3DtCollection();

        [JsonInclude]
        public AlbeDor.Core.Text.TextStyleCollection TextStyles { get; internal set; } =
            new AlbeDor.Core.Text.TextStyleCollection();
        [JsonInclude] public Dictionary<LcTextStyle,List<LcTextElement>> UsingTextStyles { get; internal set; } = new Dictionary<LcTextStyle, List<LcTextElement>>();

        [JsonInclude] public LcSectionCollection Sections { get; internal set; } = new LcSectionCollection();
        [JsonInclude] public LcProfileCollection Profiles { get; internal set; } = new LcProfileCollection();

        [JsonInclude] public LcStairCollection Stairs { get; internal set; } = new LcStairCollection();

        [JsonInclude] public XrefCollection Xrefs { get; internal set; } = new XrefCollection();

        [JsonInclude] public LayerCollection Layers { get; internal set; } = new LayerCollection();

        [JsonInclude] public Dictionary<string, LayerCollection> XrefLayers { get; internal set; } = new Dictionary<string, LayerCollection>();

        [JsonInclude] public LcLineTypeCollection LineTypes { get; internal set; } = new LcLineTypeCollection();

        [JsonInclude] public DimStyleCollection DimStyles { get; internal set; } = new DimStyleCollection();

        [JsonInclude] public ViewportCollection Viewports { get; internal set; } = new ViewportCollection();

        [JsonInclude] public LcDrawingFrameCollection DrawingFrames { get; internal set; } = new LcDrawingFrameCollection();

        [JsonInclude] public LayoutSpaceCollection Layouts { get; internal set; } = new LayoutSpaceCollection();

        [JsonInclude] public ElementCollection VirtualElements { get; internal set; } = new ElementCollection();

        /// <summary>
        /// Keyed by association Id; on load an association with an Id already present replaces the
        /// earlier one.
        /// </summary>
        [JsonInclude] public Dictionary<long, Association> Associations { get; set; } = new Dictionary<long, Association>();

        public DocComDefCollection UsedComponentDefinitions { get; set; } = new DocComDefCollection();

        public LcComponentCustomStyleCollection ComponentCustomStyles { get; set; } = new LcComponentCustomStyleCollection();

        public double ActiveTextHeight { get; set; } = 2.5;

        public Alignment ActiveAlignment { get; set; } = Alignment.Left;


        /// <summary>
        /// 柱配平面图的构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchColumnDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 梁配平面图的构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchBeamDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 板配平面图的构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchSlabDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 墙配平面图的构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchWallDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 建筑结构撑排系统配平面图的构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchBraceDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 独立基础构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchFoundationDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 条形基础
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchFoundationBeamDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 桩承台构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchPileCapDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 桩构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchPileDefinitions { get; set; } = new DocComDefCollection();
        /// <summary>
        /// 筏板构件定义
        /// </summary>
        [JsonInclude]
        public DocComDefCollection ArchRaftYDefinitions { get; set; } = new DocComDefCollection();

        /// <summary>
        /// 钢连接
        /// </summary>
        [JsonInclude]
        public List<LcGroup> SteelConnectors { get; set; } = new List<LcGroup>();

        /// <summary>
        /// 钢节点
        /// </summary>
        [JsonInclude]
        public List<LcElement> SteelNodes { get; set; } = new List<LcElement>();

        public Dictionary<string, LcObject> ExternalObjs = new Dictionary<string, LcObject>();

        /// <summary>
        /// Buildings is assigned through its setter so the new collection is bound to this
        /// document. The handlers are subscribed here, so every document, new or loaded, reacts to
        /// element and transaction events from the start.
        /// </summary>
        public LcDocument()
        {
            IdCreator = new IdCreator();
            Buildings = new BuildingCollection();
            Document = this;
            ObjectChangedAfter += HandleDriveGraphObjectChangedAfter;
            TransactionCommitting += HandleDriveGraphTransactionCommitting;
            TransactionRollingBack += HandleDriveGraphTransactionRollingBack;
        }

        /// <summary>
        /// 文档本身的数据信息
        /// </summary>
        public LcDocumentInfo Info { get; set; }
        public LcScene Scene { get; set; }
        /// <summary>
        /// . 项目信息
        /// </summary>
        public LcProjectInfo ProjectInfo { get; set; }

        string _activeColor= "ByLayer";
        public string ActiveColor
        {
            get
            {
                return _activeColor;
            }
            set
            {
                _activeColor = value;
            }
        }

        string _activeTransparency = "ByLayer";
        public string ActiveTransparency
        {
            get
            {
                return _activeTransparency;
            }
            set
            {
                _activeTransparency = value;
            }
        }


        /// <summary>
        /// 用于插入时定义的插入位置
        /// </summary>
        public Vector2 InsertPoint { get; set; }

        /// <summary>
        /// 绘图时使用
        /// </summary>
        public Vector2 PrePoint { get; set; }

        public bool IsIsolateStatus { get; set; }

        /// <summary>
        /// Deep-copied with Clone in CopyDriveGraphFrom and read back with ReadConvertObject on
        /// load.
        /// </summary>
        [JsonInclude]
        public DriveModel DriveModel { get; set; }

        public ObjectPropertiesDefinitionMap ObjectPropertiesMap { get; internal set; }

        [JsonInclude]
        LcBlockCollection _blocks;
        /// <summary>
        /// The getter creates and binds an empty collection on first read, so callers never get
        /// null. Getter and setter both call Set with this document and the property name, so the
        /// collection always points back to its host.
        /// </summary>
        public LcBlockCollection Blocks
        {
            get
            {
                if (_blocks == null)
                {
                    _blocks = new LcBlockCollection();
                    _blocks.Set(()=> this,nameof(LcDocument.Blocks));
                }

                return _blocks;
            }
            internal set
            {
                _blocks = value;
                _blocks.Set(() => this, nameof(LcDocument.Blocks));
            }
        }

        [JsonInclude] public string LocalDimStyleName { get; set; }

        /// <summary>
        /// Zero-based position used by CurrentBuilding to pick from Buildings.
        /// </summary>
        [JsonInclude] public int CurrentBuildingIndex { get; set; }

        public BuildingCollection Buildings 
        {
            get { 
                return _buildings;
            }
            internal set
            {
                SetProps((PN_Buildings, value));
            }
        }

        /// <summary>
        /// Returns null when Buildings is null or empty. Otherwise ElementAt uses
        /// CurrentBuildingIndex, which must lie between 0 and Count-1 or ElementAt throws
        /// ArgumentOutOfRangeException. Example: three buildings and index 1 give the second one.
        /// </summary>
        public LcBuilding CurrentBuilding
        {
            get
            {
                if ((Buildings?.Count??0) == 0)
                    return null;
                return Buildings.ElementAt(CurrentBuildingIndex);
            }
        }

        [JsonInclude] public LcModelSpace ModelSpace { get; internal set;}

        public LcView3D CurrentView3D { get; set; }

        LcLayer activeLayer;
        public LcLayer ActiveLayer
        {
            get
            {
                return activeLayer;
            }
            // The field is stored first and then LcLayer.SetCurLayerState runs with this document,
            // also when InitLayers or loading sets the layer.
            set
            {
                activeLayer = value;
                LcLayer.SetCurLayerState(this, value);
            }
        }

        public LcLayoutSpace CurrentLayoutSpace { get; set; }
        public LcLayoutManager LayoutManager { get; internal set; }
        public AlbeDor.Core.Text.LcTextStyle ActiveTextStyle { get; set; }
        [JsonInclude] public AlbeDor.Core.Elements.LcDimStyle ActiveDimStyle { get; set; }
        public double ActiveTextRotation { get; set; }
        public LcLineType ActiveLineType { get; set; }


        #region ============== 驱动系统一体化接口 ==============

        /// <summary>
        /// 按参数名执行"定向传播 + 前瞻传播"以解决依赖元素未被正确刷新的问题。
        /// 推荐在用户修改某个元素的属性后调用，以让系统自动传播依赖变化。
        ///
        /// 调用示意：
        /// 1. 用户修改了 LcLevel 的某个属性（如 Height 或 Layer）；
        /// 2. 触发 ApplyDriveGraphParameter("<provider-id>.<propName>")；
        /// 3. 驱动器会自动按依赖顺序执行所有关联元素的 ApplyInternal，
        ///    确保所有派生数据（如 Buildings 的层高偏移、Xref 的细节层等）一次生效。
        /// </summary>
        public int ApplyDriveGraphParameter(string paramName)
        {
            // A new executor is built for each call, so nothing carries over between calls; the
            // result is the count ExecuteParameter returns.
            DriveGraphExecutor executor = new DriveGraphExecutor(this);
            return executor.ExecuteParameter(paramName);
        }

        /// <summary>
        /// 执行"全局参数应用"+"前瞻传播"，适合在文档加载或批量重建后调用。
        /// 该方法会按 GlobalDef 中参数的定义顺序执行所有有驱动关系的参数，
        /// 按依赖顺序保证所有派生数据（如缓存、动态块几何等）正确建立。
        /// 典型场景：
        /// - 文档打开/保存后的全量重播；
        /// - 批量创建构件后的一次性重播，避免每个元素各自重播多次。
        /// </summary>
        public int ApplyDriveGraphParameters()
        {
            // The request is tagged with this method's name and the router decides how the
            // parameters are applied.
            DriveIntentRouter router = new DriveIntentRouter(this);
            DriveSolveRequest request = router.CreateApplyParametersRequest(nameof(ApplyDriveGraphParameters));
            return router.ExecuteApplyParameters(request);
        }

        /// <summary>
        /// Walks GlobalDef in order and applies each named parameter once; names are compared
        /// ignoring case, and null or blank entries are skipped. Example: entries Height, height,
        /// null, Width run Height and Width once each, and the result is the sum of their two
        /// counts. A null or empty GlobalDef returns 0.
        /// </summary>
        internal int ApplyDriveGraphParametersCore()
        {
            if (GlobalDef == null || GlobalDef.Count == 0)
                return 0;

            int count = 0;
            HashSet<string> appliedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < GlobalDef.Count; i++)
            {
                ParameterDefinition param = GlobalDef[i];
                if (param == null || string.IsNullOrWhiteSpace(param.Name))
                    continue;
                if (!appliedNames.Add(param.Name))
                    continue;

                count += ApplyDriveGraphParameter(param.Name);
            }
            return count;
        }

        /// <summary>
        /// Callers pass copies of the drive-graph state taken before a change; this takes copies of
        /// the current state and records both property changes as one unit under
        /// PN_DriveGraphTemplates and PN_DriveGraphStore. Nothing is recorded without a DocRecord
        /// or when it is not just recording. On an exception the partial record is rolled back and
        /// the exception rethrown.
        /// </summary>
        internal void RecordDriveGraphStateChange(DriveGraphTemplateCollection oldTemplates, DocumentDriveGraphStore oldStore)
        {
            IDocumentRecord? record = DocRecord;
            if (record == null || !record.IsJustRecording())
                return;

            // Both sides are clones, so later edits to the live graph cannot alter what was
            // recorded.
            DriveGraphTemplateCollection newTemplates = CloneDriveGraphTemplates(DriveGraphTemplates);
            DocumentDriveGraphStore newStore = CloneDriveGraphStore(DriveGraphStore);
            record.StartRecordChange();
            try
            {
                record.RecordPropertyChange(this, PN_DriveGraphTemplates, oldTemplates, newTemplates);
                record.RecordPropertyChange(this, PN_DriveGraphStore, oldStore, newStore);
                record.CommitRecordChange();
            }
            catch
            {
                record.RollBackRecordChange();
                throw;
            }
        }

        /// <summary>
        /// Gives callers the copies of the current state that RecordDriveGraphStateChange expects
        /// as its old values.
        /// </summary>
        internal DriveGraphTemplateCollection CloneDriveGraphTemplatesSnapshot()
        {
            return CloneDriveGraphTemplates(DriveGraphTemplates);
        }

        internal DocumentDriveGraphStore CloneDriveGraphStoreSnapshot()
        {
            return CloneDriveGraphStore(DriveGraphStore);
        }

        /// <summary>
        /// Replaces templates, store and DriveModel with deep copies from the source; a null source
        /// changes nothing, and a source without a DriveModel leaves this document with none.
        /// </summary>
        public void CopyDriveGraphFrom(LcDocument source)
        {
            if (source == null)
                return;

            DriveGraphTemplates = CloneDriveGraphTemplates(source.DriveGraphTemplates);
            DriveGraphStore = CloneDriveGraphStore(source.DriveGraphStore);
            DriveModel = source.DriveModel?.Clone();
            // Runs after all three assignments, so the runtime graph is rebuilt from the copied
            // templates.
            new GraphMutator(this).RebuildFromTemplates();
        }

        /// <summary>
        /// 深拷贝驱动图模板集合
        /// </summary>
        private static DriveGraphTemplateCollection CloneDriveGraphTemplates(DriveGraphTemplateCollection? templates)
        {
            // A null input gives an empty collection, and null templates are dropped rather than
            // copied.
            DriveGraphTemplateCollection clone = new DriveGraphTemplateCollection();
            if (templates == null)
                return clone;

            foreach (DriveGraphTemplate template in templates.Where(item => item != null))
            {
                clone.Add(CloneDriveGraphTemplate(template));
            }

            return clone;
        }

        /// <summary>
        /// 深拷贝驱动图模板
        /// </summary>
        private static DriveGraphTemplate CloneDriveGraphTemplate(DriveGraphTemplate? template)
        {
            if (template == null)
                return null;

            // Scalar fields are assigned as they are; list fields are copied item by item with
            // null items dropped, and missing lists become empty ones, so the clone never has null
            // Nodes, Edges or Sketches.
            DriveGraphTemplate clone = new DriveGraphTemplate
            {
                GraphId = template.GraphId,
                Name = template.Name,
                Version = template.Version,
                Source = template.Source,
                Nodes = template.Nodes?.Where(item => item != null).Select(CloneDriveNodeTemplate).ToList() ?? new List<DriveNodeTemplate>(),
                Edges = (template.Edges?.Where(item => item != null).Select(CloneDriveEdgeTemplate) ?? Enumerable.Empty<DriveEdgeTemplate>()).ToList(),
                NodeMapByKey = CloneStringDictionary(template.NodeMapByKey),
                Sketches = template.Sketches?.Where(item => item != null).Select(CloneSketchTemplate).ToList() ?? new List<SketchTemplate>()
            };
            // When the copied key map is empty, because the source had none or an empty one,
            // RebuildNodeMap rebuilds it from the copied nodes so lookups by key work on the
            // clone.
            if (clone.NodeMapByKey.Count == 0)
                clone.RebuildNodeMap();
            return clone;
        }

        /// <summary>
        /// 深拷贝驱动图节点模板
        /// </summary>
        private static DriveNodeTemplate CloneDriveNodeTemplate(DriveNodeTemplate node)
        {
            // Metadata goes into a new case-insensitive dictionary; the other members are assigned
            // directly.
            return new DriveNodeTemplate
            {
                NodeId = node.NodeId,
                NodeType = node.NodeType,
                Name = node.Name,
                SourceKey = node.SourceKey,
                Metadata = CloneStringDictionary(node.Metadata)
            };
        }

        /// <summary>
        /// 深拷贝驱动图边模板
        /// </summary>
        private static DriveEdgeTemplate CloneDriveEdgeTemplate(DriveEdgeTemplate edge)
        {
            return new DriveEdgeTemplate
            {
                EdgeId = edge.EdgeId,
                FromNodeId = edge.FromNodeId,
                ToNodeId = edge.ToNodeId,
                EdgeType = edge.EdgeType,
                ForwardEnabled = edge.ForwardEnabled,
                BackwardEnabled = edge.BackwardEnabled,
                Priority = edge.Priority,
                Metadata = CloneStringDictionary(edge.Metadata)
            };
        }

        /// <summary>
        /// 深拷贝驱动图截面模板
        /// </summary>
        private static SketchTemplate CloneSketchTemplate(SketchTemplate sketch)
        {
            // The copy is returned through NormalizeSemantics, so the result is the normalized
            // form rather than a field-for-field copy.
            return new SketchTemplate
            {
                SketchId = sketch.SketchId,
                SketchPlaneKey = sketch.SketchPlaneKey,
                SketchHostKey = sketch.SketchHostKey,
                GeometryHostKey = sketch.GeometryHostKey,
                ProfileRole = sketch.ProfileRole,
                ConstraintKind = sketch.ConstraintKind,
                ValueSource = sketch.ValueSource,
                Metadata = CloneStringDictionary(sketch.Metadata)
            }.NormalizeSemantics();
        }

        /// <summary>
        /// 深拷贝驱动图运行时存储
        /// </summary>
        private static DocumentDriveGraphStore CloneDriveGraphStore(DocumentDriveGraphStore? store)
        {
            // A null store gives a fresh empty one. Every list and map is rebuilt with null items
            // dropped, and the result passes through Normalize before it is returned.
            if (store == null)
                return new DocumentDriveGraphStore();

            DocumentDriveGraphStore clone = new DocumentDriveGraphStore
            {
                StoreId = store.StoreId,
                Version = store.Version,
                EntityNodes = store.EntityNodes?.Where(item => item != null).Select(CloneDriveEntityNode).ToList() ?? new List<DriveEntityNode>(),
                DofNodes = store.DofNodes?.Where(item => item != null).Select(CloneDriveDofNode).ToList() ?? new List<DriveDofNode>(),
                Relations = store.Relations?.Where(item => item != null).Select(CloneDriveRelation).ToList() ?? new List<DriveRelation>(),
                Components = store.Components?.Where(item => item != null).Select(CloneDriveConstraintComponent).ToList() ?? new List<DriveConstraintComponent>(),
                ParameterEntityIdsByStableId = CloneStringDictionary(store.ParameterEntityIdsByStableId),
                DofIdsByElementId = CloneNestedStringListDictionary(store.DofIdsByElementId),
                ComponentIdsByDofId = CloneStringDictionary(store.ComponentIdsByDofId),
                Metadata = CloneStringDictionary(store.Metadata),
                DiagnosticsSnapshot = store.DiagnosticsSnapshot?
                    .Where(item => item != null)
                    .Select(CloneDriveDiagnosticRecord)
                    .ToList() ?? new List<DriveDiagnosticRecord>()
            };
            return clone.Normalize();
        }

        /// <summary>
        /// 深拷贝实体节点
        /// </summary>
        private static DriveEntityNode CloneDriveEntityNode(DriveEntityNode node)
        {
            // Id lists are copied with ToList, so changing the clone's lists does not touch the
            // source node.
            return new DriveEntityNode
            {
                EntityNodeId = node.EntityNodeId,
                EntityKind = node.EntityKind,
                StableId = node.StableId,
                ElementId = node.ElementId,
                SourceKey = node.SourceKey,
                Name = node.Name,
                DofIds = node.DofIds?.ToList() ?? new List<string>(),
                RelationIds = node.RelationIds?.ToList() ?? new List<string>(),
                EditableCapabilities = node.EditableCapabilities?.ToList() ?? new List<string>(),
                Metadata = CloneStringDictionary(node.Metadata)
            };
        }

        /// <summary>
        /// 深拷贝自由度节点
        /// </summary>
        private static DriveDofNode CloneDriveDofNode(DriveDofNode node)
        {
            return new DriveDofNode
            {
                DofNodeId = node.DofNodeId,
                EntityNodeId = node.EntityNodeId,
                ElementId = node.ElementId,
                DofKey = node.DofKey,
                DofKind = node.DofKind,
                ValueType = node.ValueType,
                UnitType = node.UnitType,
                CurrentValueSnapshot = node.CurrentValueSnapshot,
                Ownership = node.Ownership,
                WriterPolicy = node.WriterPolicy,
                EditableAsInput = node.EditableAsInput,
                ValidatorRefs = node.ValidatorRefs?.ToList() ?? new List<string>(),
                Metadata = CloneStringDictionary(node.Metadata)
            };
        }

        /// <summary>
        /// 深拷贝驱动关系
        /// </summary>
        private static DriveRelation CloneDriveRelation(DriveRelation relation)
        {
            return new DriveRelation
            {
                RelationId = relation.RelationId,
                RelationKind = relation.RelationKind,
                SourceEntityIds = relation.SourceEntityIds?.ToList() ?? new List<string>(),
                SourceDofIds = relation.SourceDofIds?.ToList() ?? new List<string>(),
                TargetEntityIds = relation.TargetEntityIds?.ToList() ?? new List<string>(),
                TargetDofIds = relation.TargetDofIds?.ToList() ?? new List<string>(),
                Priority = relation.Priority,
                Reversible = relation.Reversible,
                Hardness = relation.Hardness,
                EquationDescriptor = relation.EquationDescriptor,
                ConverterDescriptor = relation.ConverterDescriptor,
                Metadata = CloneStringDictionary(relation.Metadata)
            };
        }

        /// <summary>
        /// 深拷贝约束分量
        /// </summary>
        private static DriveConstraintComponent CloneDriveConstraintComponent(DriveConstraintComponent component)
        {
            // Diagnostics are cloned record by record, so the clone shares no diagnostic lists
            // with the source.
            return new DriveConstraintComponent
            {
                ComponentId = component.ComponentId,
                EntityNodeIds = component.EntityNodeIds?.ToList() ?? new List<string>(),
                DofNodeIds = component.DofNodeIds?.ToList() ?? new List<string>(),
                RelationIds = component.RelationIds?.ToList() ?? new List<string>(),
                SolveStrategy = component.SolveStrategy,
                TopoCacheVersion = component.TopoCacheVersion,
                DirtyFlags = component.DirtyFlags?.ToList() ?? new List<string>(),
                DiagnosticsSnapshot = component.DiagnosticsSnapshot?
                    .Where(item => item != null)
                    .Select(CloneDriveDiagnosticRecord)
                    .ToList() ?? new List<DriveDiagnosticRecord>()
            };
        }

        /// <summary>
        /// 深拷贝诊断记录
        /// </summary>
        private static DriveDiagnosticRecord CloneDriveDiagnosticRecord(DriveDiagnosticRecord diagnostic)
        {
            return new DriveDiagnosticRecord
            {
                DiagnosticCode = diagnostic.DiagnosticCode,
                Severity = diagnostic.Severity,
                Message = diagnostic.Message,
                RelatedNodeIds = diagnostic.RelatedNodeIds?.ToList() ?? new List<string>(),
                RelatedDofIds = diagnostic.RelatedDofIds?.ToList() ?? new List<string>(),
                Metadata = CloneStringDictionary(diagnostic.Metadata)
            };
        }

        /// <summary>
        /// 深拷贝字符串字典
        /// </summary>
        private static Dictionary<string, string> CloneStringDictionary(IDictionary<string, string>? source)
        {
            // The copy always compares keys with OrdinalIgnoreCase, whatever comparer the source
            // used, and a null source gives an empty map. A source holding keys that differ only
            // by case, such as Key and KEY, makes the Dictionary constructor throw
            // ArgumentException.
            if (source == null)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return new Dictionary<string, string>(source, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 深拷贝嵌套字符串列表字典
        /// </summary>
        private static Dictionary<string, List<string>> CloneNestedStringListDictionary(IDictionary<string, List<string>>? source)
        {
            if (source == null)
                return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // Each inner list is copied and a null list becomes empty; ToDictionary also throws
            // ArgumentException when two keys differ only by case.
            return source.ToDictionary(item => item.Key, item => item.Value?.ToList() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 从工程状态中移除指定图元素
        /// </summary>
        public bool RemoveDriveGraphElement(string elementId)
        {
            // Blank ids and calls made while loading return false without touching the graph;
            // otherwise the removal is sent as a delete request through the router.
            if (string.IsNullOrWhiteSpace(elementId) || IsLoading)
                return false;

            DriveIntentRouter router = new DriveIntentRouter(this);
            DriveSolveRequest request = router.CreateDeleteElementRequest(elementId, nameof(RemoveDriveGraphElement));
            return router.ExecuteDeleteElement(request);
        }

        internal bool RemoveDriveGraphElementCore(string elementId)
        {
            // Same guard as the public method, but the GraphMutator removes the element directly
            // with no router request.
            if (string.IsNullOrWhiteSpace(elementId) || IsLoading)
                return false;

            return new GraphMutator(this).RemoveElement(elementId);
        }

        /// <summary>
        /// 强制执行文档驱动图修复，并生成节点、关系、DOF 与约束分量
        /// </summary>
        public DocumentDriveGraphStore RepairDriveGraph()
        {
            // During loading the current store is returned unchanged.
            if (IsLoading)
                return DriveGraphStore;

            DriveIntentRouter router = new DriveIntentRouter(this);
            DriveSolveRequest request = router.CreateRepairGraphRequest(nameof(RepairDriveGraph));
            return router.ExecuteRepairGraph(request);
        }

        internal DocumentDriveGraphStore RepairDriveGraphCore()
        {
            if (IsLoading)
                return DriveGraphStore;

            // RebuildFromDocumentState rebuilds the store from the current document contents, and
            // its result is passed back.
            return new GraphMutator(this).RebuildFromDocumentState();
        }

        /// <summary>
        /// Ignores events while loading, events whose target is not an element, and elements whose
        /// Id is not above zero. Inside a move scope nothing is synced, so a move does not reach
        /// the graph as a removal followed by an insert.
        /// </summary>
        private void HandleDriveGraphObjectChangedAfter(object? sender, ObjectChangedEventArgs args)
        {
            if (IsLoading || args?.Target is not LcElement element || element.Id <= 0)
                return;
            if (_driveGraphElementMoveScopeDepth > 0)
                return;

            if (args.Type == ObjectChangeType.Remove)
            {
                HandleDriveGraphElementRemoved(element);
                return;
            }

            // An insert whose id is waiting in the pending set cancels that removal and is not
            // synced, because the element's graph data was never removed. Other inserts get their
            // bindings synced; change types other than Insert and Remove are ignored.
            if (args.Type == ObjectChangeType.Insert &&
                !ConsumePendingDriveGraphRemoval(element.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            {
                SyncDriveGraphInsertBindings(element);
            }
        }

        private void HandleDriveGraphElementRemoved(LcElement element)
        {
            // Invariant-culture digits keep this id in the same form that IsElementStillInDocument
            // compares against.
            string elementId = element.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (IsInTransaction)
            {
                // Transactions record Remove before re-adding missing elements during rollback.
                // Wait until commit so transient rollback removals do not mutate the graph.
                _pendingDriveGraphRemovedElementIds.Add(elementId);
                return;
            }

            // Outside a transaction the graph entry is removed only when no element with this id
            // remains anywhere the graph enumerates.
            if (!IsElementStillInDocument(elementId))
                RemoveDriveGraphElement(elementId);
        }

        /// <summary>
        /// Deferred removals are applied when the transaction commits.
        /// </summary>
        private void HandleDriveGraphTransactionCommitting(object? sender, TransactionCommitEventArgs args)
        {
            FlushPendingDriveGraphRemovals();
        }

        /// <summary>
        /// Deferred removals are dropped on rollback, so the graph keeps the entries for those ids.
        /// </summary>
        private void HandleDriveGraphTransactionRollingBack(object? sender, TransactionCommitEventArgs args)
        {
            _pendingDriveGraphRemovedElementIds.Clear();
        }

        /// <summary>
        /// Each deferred id is removed from the graph only if no element with that id remains at
        /// commit time. Iterating a copy lets the set change while RemoveDriveGraphElement runs,
        /// and the whole set is cleared afterwards, kept ids included.
        /// </summary>
        private void FlushPendingDriveGraphRemovals()
        {
            if (_pendingDriveGraphRemovedElementIds.Count == 0)
                return;

            foreach (string elementId in _pendingDriveGraphRemovedElementIds.ToList())
            {
                if (!IsElementStillInDocument(elementId))
                    RemoveDriveGraphElement(elementId);
            }

            _pendingDriveGraphRemovedElementIds.Clear();
        }

        /// <summary>
        /// Returns true and drops the id when it was pending; blank or unknown ids return false.
        /// </summary>
        private bool ConsumePendingDriveGraphRemoval(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId))
                return false;

            return _pendingDriveGraphRemovedElementIds.Remove(elementId);
        }

        /// <summary>
        /// Scans the element sources lazily and stops at the first match, so each call costs up to
        /// one pass over every element; blank ids return false.
        /// </summary>
        private bool IsElementStillInDocument(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId))
                return false;

            return EnumerateDriveGraphElements().Any(element =>
                element?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) == elementId);
        }

        /// <summary>
        /// 枚举文档中所有可能被图引擎引用的元素
        /// </summary>
        private IEnumerable<LcElement> EnumerateDriveGraphElements()
        {
            // Yields model space, then each block, then each layout, then VirtualElements,
            // fetching each source's list through GetElementsWithLock(true). As an iterator it
            // does nothing until enumerated, so a caller that stops early skips the later sources.
            if (ModelSpace != null)
            {
                foreach (LcElement element in ModelSpace.GetElementsWithLock<List<LcElement>>(true))
                    yield return element;
            }

            if (Blocks != null)
            {
                foreach (LcBlock block in Blocks.Where(item => item != null))
                {
                    foreach (LcElement element in block.GetElementsWithLock<List<LcElement>>(true))
                        yield return element;
                }
            }

            if (Layouts != null)
            {
                foreach (LcLayoutSpace layout in Layouts.Where(item => item != null))
                {
                    foreach (LcElement element in layout.GetElementsWithLock<List<LcElement>>(true))
                        yield return element;
                }
            }

            if (VirtualElements != null)
            {
                foreach (LcElement element in VirtualElements.Where(item => item != null))
                    yield return element;
            }
        }

        /// <summary>
        /// 根据数值型 Id 在整个文档中查找元素（Block/ModelSpace/Layout）
        /// </summary>
        public LcElement? GetElementById(long id)
        {
            // Searches model space, then blocks, then layouts, and returns the first hit;
            // VirtualElements are not searched, and null means none of these holds the id.
            if (ModelSpace != null)
            {
                var element = ModelSpace.GetElementById(id, true);
                if (element != null)
                    return element;
            }

            if (Blocks != null)
            {
                foreach (var block in Blocks.Where(item => item != null))
                {
                    var element = block.GetElementById(id, true);
                    if (element != null)
                        return element;
                }
            }

            if (Layouts != null)
            {
                foreach (var layout in Layouts.Where(item => item != null))
                {
                    var element = layout.GetElementById(id, true);
                    if (element != null)
                        return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Number of open move scopes; while it is above zero the change handler skips all
        /// drive-graph work.
        /// </summary>
        private int _driveGraphElementMoveScopeDepth;

        /// <summary>
        /// Scopes nest: two Begin calls give depth 2, disposing one leaves 1, and suppression lasts
        /// until the other is disposed too. The returned object must be disposed, usually with
        /// using, or suppression stays on.
        /// </summary>
        public IDisposable BeginDriveGraphElementMoveScope()
        {
            _driveGraphElementMoveScopeDepth++;
            return new DriveGraphElementMoveScope(this);
        }

        private void EndDriveGraphElementMoveScope()
        {
            // Keeps the depth from going below zero when ends outnumber begins.
            if (_driveGraphElementMoveScopeDepth > 0)
                _driveGraphElementMoveScopeDepth--;
        }

        /// <summary>
        /// Dispose clears the document reference after the first call, so disposing the same scope
        /// twice lowers the depth only once.
        /// </summary>
        private sealed class DriveGraphElementMoveScope : IDisposable
        {
            private LcDocument _document;

            public DriveGraphElementMoveScope(LcDocument document)
            {
                _document = document;
            }

            public void Dispose()
            {
                _document?.EndDriveGraphElementMoveScope();
                _document = null;
            }
        }

        /// <summary>
        /// 同步已插入或初始化元素的图节点/参数绑定
        /// </summary>
        public int SyncDriveGraphInsertBindings(LcElement element)
        {
            // Returns 0 while loading, for null, for an element owned by another document, and for
            // an Id not above zero.
            if (IsLoading || element == null || !ReferenceEquals(element.Document, this) || element.Id <= 0)
                return 0;

            DriveIntentRouter router = new DriveIntentRouter(this);
            string elementId = element.Id.ToString();
            // The element is sent as a one-item duplicate request, and the sync runs inside the
            // router's ExecuteMutation, which returns the count the delegate produces.
            DriveSolveRequest request = router.CreateDuplicateElementsRequest(new[] { elementId }, nameof(SyncDriveGraphInsertBindings));
            return router.ExecuteMutation(request, () =>
            {
                int count = 0;
                // A constraint element has its graph data synced and counts 1; parameter bindings
                // follow for any element type.
                if (element is AlbeDor.Core.Elements.LcConstraintElement constraintElement)
                {
                    new GraphMutator(this).SyncConstraintElement(constraintElement);
                    count++;
                }

                if (!(element.ParameterProvider is UsuallyParameterProvider provider) ||
                    provider.Params == null ||
                    provider.Params.Count == 0)
                {
                    return count;
                }

                // Each parameter with a non-blank value is bound and counted. Example: Params {A =
                // L1, B = empty} on a plain element binds only A and returns 1. Looping over a
                // copy keeps the loop valid if BindParams changes Params.
                foreach (var kv in provider.Params.ToList())
                {
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                    {
                        element.BindParams(kv.Key, kv.Value);
                        count++;
                    }
                }

                return count;
            });
        }

        /// <summary>
        /// 复制完成后，按粘贴阶段产出的元素ID映射补齐图节点、参数绑定与父子引用。
        /// </summary>
        public int SyncDriveGraphDuplicatedElements(IReadOnlyDictionary<string, string>? elementIdMap)
        {
            if (IsLoading || elementIdMap == null || elementIdMap.Count == 0)
                return 0;

            // Drops pairs with a blank key or value, then merges keys that differ only by case,
            // keeping the value that comes last. Example: {a1 to 40, A1 to 41, b2 to blank}
            // becomes {a1 to 41}, because b2 has a blank value and a1 and A1 share one group.
            Dictionary<string, string> normalizedMap = elementIdMap
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
            if (normalizedMap.Count == 0)
                return 0;

            DriveIntentRouter router = new DriveIntentRouter(this);
            // The request carries the new element ids, which are the map's values.
            DriveSolveRequest request = router.CreateDuplicateElementsRequest(normalizedMap.Values, nameof(SyncDriveGraphDuplicatedElements));
            return router.ExecuteMutation(request, () =>
            {
                // DuplicateElementSubgraphs gets the full old-to-new map, and its count is the
                // base of the result.
                int count = new GraphMutator(this).DuplicateElementSubgraphs(normalizedMap);
                foreach (KeyValuePair<string, string> item in normalizedMap)
                {
                    // Only targets with a parseable id above zero that ModelSpace holds as a
                    // constraint are handled; their referenced ids are rewritten with the map
                    // before their graph data is synced, and each adds one to the count.
                    if (long.TryParse(item.Value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out long targetId) &&
                        targetId > 0 &&
                        ModelSpace?.GetElementById(targetId, true) is AlbeDor.Core.Elements.LcConstraintElement newConstraint)
                    {
                        newConstraint.RemapElementIds(normalizedMap);
                        new GraphMutator(this).SyncConstraintElement(newConstraint);
                        count++;
                    }
                }

                return count;
            });
        }

        #endregion

        public long ActiveViewportId { get; set; }

        public LcViewport ActiveViewport
        {
            get
            {
                // Falls back to the first viewport when none has ActiveViewportId and writes the
                // found id back, so reading this property can change ActiveViewportId. Example: id
                // 7 with viewports 3 and 5 returns viewport 3 and sets the id to 3. With no
                // viewports it returns null and leaves the id unchanged.
                var vp = Viewports.FirstOrDefault(v => v.Id == ActiveViewportId)
                   ?? Viewports.FirstOrDefault();

                // ⭐ 自动对齐激活ID
                if (vp != null && vp.Id != ActiveViewportId)
                    ActiveViewportId = vp.Id;

                return vp;
            }
  
        }
        
        public ActiveSpace ActiveSpace { get; set; }

        public long ActiveUcsId { get; set; }

        public LcUCS ActiveUCS
        {
            get
            {
                // Returns null when no UCS has ActiveUcsId; unlike ActiveViewport there is no
                // fallback.
                return UCSs.FirstOrDefault(u => u.Id == ActiveUcsId);
            }
        }

        public LineWeight ActiveLineWidth { get; set; }

        public bool PipeWidthOn { get; set; } = false;

        /// <summary>
        /// 文件资源
        /// </summary>
        public ResourceCollection Resources { get; set; }

        public Dictionary<string,string> ExtData { get; set; }

        /// <summary>
        /// 图层修改事件，前期用与修改异形烟道时关闭局部坐标系在模型上的显示
        /// </summary>
        public event Action<LcLayer>? OnLayerCgBefore;
        public event Action<LcLayer>? OnLayerCgAfter;

        #endregion=======属性及变量声明====

        #region =========== 对象在文档中的状态控制 ============

        /// <summary>
        /// The base class gets the first chance, and only ids it declines reach this class. The
        /// catched flag from GetProp tells whether the id is one of this class's; otherwise the
        /// method returns false. Change args are built only when IsFireChangedEvent is set,
        /// otherwise a default value goes to both notifications.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
                return true;

            var oldVal = GetProp(propId, out var catched);
            if (catched)
            {
                PropertyChangedEventArgs args = default;
                if (IsFireChangedEvent)
                {
                    args = new PropertyChangedEventArgs()
                    {
                        RawObject = this,
                        OldValue = oldVal,
                        NewValue = propVal
                    };
                }

                // The before notification comes ahead of the field write and the after
                // notification behind it, so listeners see the old state first and the new state
                // second.
                OnPropertyChangedBefore(args);

                switch (propId)
                {
                    case PN_FileStatues:
                        _fileStatus = (AlbeDor.Core.Json.FileStatus)propVal;
                        break;
                    case PN_FilePath:
                        _filePath = (string)propVal;
                        break;
                    case PN_MajorName:
                        _majorName = (string)propVal;
                        break;
                    case PN_Info:
                        _info = (LcDocumentInfo)propVal;
                        break;
                    case PN_Buildings:
                        // Set binds the collection to this document and its return value becomes
                        // the stored collection; Host, Name and DocumentGetter are then assigned
                        // directly. The value must be a non-null BuildingCollection for these
                        // lines to run.
                        var bcs = propVal as BuildingCollection;
                        _buildings = bcs.Set(()=> this,nameof(LcDocument.Buildings)) as BuildingCollection;
                        _buildings.Host = this;
                        _buildings.Name = nameof(LcDocument.Buildings);
                        _buildings.DocumentGetter = () => this;
                        break;
                    case PN_SnapPrePoint:
                        _snapPrePoint = (Vector2)propVal;
                        break;
                    case PN_DriveGraphTemplates:
                        // Templates and store are stored as clones, so the object passed in is
                        // never shared with the live document.
                        DriveGraphTemplates = CloneDriveGraphTemplates(propVal as DriveGraphTemplateCollection);
                        break;
                    case PN_DriveGraphStore:
                        DriveGraphStore = CloneDriveGraphStore(propVal as DocumentDriveGraphStore);
                        break;
                }
                OnPropertyChangedAfter(args);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the base first and falls back to this class's ids only when the base returns null;
        /// an id neither side knows gives null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            if (val == null)
                return GetProp(propId, out bool catched);
            return val;
        }

        /// <summary>
        /// Sets catched to true for the ids this class owns and false otherwise. The drive-graph
        /// ids return fresh clones, so a caller cannot change the live graph through the returned
        /// value.
        /// </summary>
        private object GetProp(int propId, out bool catched)
        {
            catched = true;

            switch (propId)
            {
                case PN_FileStatues:
                    return _fileStatus;
                case PN_FilePath:
                    return _filePath;
                case PN_MajorName:
                    return _majorName;
                case PN_Info:
                    return _info;
                case PN_Buildings:
                    return _buildings;
                case PN_SnapPrePoint:
                    return _snapPrePoint;
                case PN_DriveGraphTemplates:
                    return CloneDriveGraphTemplates(DriveGraphTemplates);
                case PN_DriveGraphStore:
                    return CloneDriveGraphStore(DriveGraphStore);
                default:
                    catched = false;
                    return null;
            }
        }

        #endregion


        #region  ========= 公开方法============

        public void RefreshUsedTypes()
        {
        }

        /// <summary>
        /// Builds T through its public parameterless constructor and attaches it to this document
        /// with Initilize; a T without such a constructor makes Activator throw
        /// MissingMethodException.
        /// </summary>
        public T CreateObject<T>() where T : LcObject
        {
            T obj = (T)Activator.CreateInstance(typeof(T));
            obj.Initilize(this);

            return obj;
        }

        /// <summary>
        /// Activator picks the constructor that matches args; when none does it throws
        /// MissingMethodException.
        /// </summary>
        public T CreateObject<T>(params object[] args) where T : LcObject
        {
            T obj = (T)Activator.CreateInstance(typeof(T), args);
            obj.Initilize(this);

            return obj;
        }

     
        #endregion


        #region ======== 文档初始化设置==========

        public void SetActiveViewport(LcViewport viewport)
        {
            ActiveViewportId = viewport.Id;
        }

        public void SetActiveViewport(long viewportId)
        {
            ActiveViewportId = viewportId;
        }


        /// <summary>
        /// The active viewport comes from Viewports[0], which is the one just added only when the
        /// collection was empty beforehand.
        /// </summary>
        private void InitViewports()
        {
            LcViewport vp = this.CreateObject<LcViewport>();
            vp.Name = "默视口";
            vp.Scale = 0.1;
            Viewports.Add(vp);
            SetActiveViewport(Viewports[0]);
        }

        /// <summary>
        /// Relies on TextStyles already holding an entry named Standard when Initialize runs.
        /// </summary>
        private void InitTextStyles()
        {
            ActiveTextStyle = TextStyles["Standard"];
        }

        /// <summary>
        /// 线型初始化
        /// </summary>
        private void InitLineTypes()
        {
            // The collection is initialized before ByLayer is looked up, and InitLayers later
            // needs Continuous from it, so Initialize must call this before InitLayers.
            LineTypes.Initilize(this);
            ActiveLineType = LineTypes["ByLayer"];

        }

        private void InitPapers()
        {
            // A new layout manager replaces any earlier one, and both papers are created through
            // it.
            LayoutManager = new LcLayoutManager(this);
            LayoutManager.CreatePaper("布局1");
            LayoutManager.CreatePaper("布局2");
        }

        /// <summary>
        /// Gives the document a fresh Uuid, creates Info, ProjectInfo and an empty model space,
        /// then sets up viewports, papers, text styles, line types, dimension styles and layers in
        /// that order. Layers depend on line types, so keep InitLineTypes ahead of InitLayers.
        /// Create calls this on every new document.
        /// </summary>
        public void Initialize()
        {
            Uuid = Guid.NewGuid().ToString();
            Info = this.CreateObject<LcDocumentInfo>();
            ProjectInfo = this.CreateObject<LcProjectInfo>();
            PrePoint = new Vector2();

            ModelSpace = new LcModelSpace(this);

            InitViewports();
            InitPapers();
           
            InitTextStyles();
         

            InitLineTypes();
            InitDimStyle();
            InitLayers();
        }

        private List<LcLayer> UpdateXrefsDefpoints()
        {
            List<LcLayer> ret = new List<LcLayer>();

            return ret;
        }

        /// <summary>
        /// Keeps one proxy layer set per xref in XrefLayers under the xref's name, created on first
        /// use. Layer 0 is skipped, a Defpoints layer only makes sure the host has one of its own,
        /// and every other layer gets a proxy unless one with its name already exists, so repeat
        /// calls add nothing twice.
        /// </summary>
        private void ApplyXrefLayers(LcXref xref)
        {
            var xrefDoc = xref.XrefDoc;
            if (xrefDoc == null)
                return;

            if (!XrefLayers.TryGetValue(xref.Name, out var layers))
            {
                layers = new LayerCollection();
                XrefLayers.Add(xref.Name, layers);
            }

            foreach (var layer in xrefDoc.Layers)
            {
                if (layer.Name == "0")
                    continue;

                if (layer.IsDefpoints)
                {
                    // The host Defpoints layer is created only when none exists; it is added
                    // switched off but plottable, with the Continuous line type.
                    if (Layers.FirstOrDefault(o=>o.IsDefpoints) == null)
                    {
                        var newLayer = this.CreateObject<LcLayer>();
                        newLayer.Name = "Defpoints";
                        newLayer.Description = "";
                        newLayer.LineWeight = LineWeight.Default;
                        newLayer.IsPlottable = true;
                        newLayer.Transparency = 0;
                        newLayer.Color = uint.MaxValue;
                        newLayer.IsLocked = false;
                        newLayer.ViewportVisibilityDefault = true;
                        newLayer.IsOff = true;
                        newLayer.IsFrozen = false;
                        newLayer.SetLineType(LineTypes["Continuous"]);
                        Layers.Add(newLayer);
                    }
                    continue;
                }

                // Example: xref Site with layer Walls gives the proxy name Site|Walls.
                string xrefLayerName = GetXrefLayerName(xref.Name, layer.Name);
                if (layers.GetByName(xrefLayerName) != null)
                    continue;

                layers.Add(CreateXrefLayerProxy(xref, layer));
            }
        }

        private LcLayer CreateXrefLayerProxy(LcXref xref, LcLayer sourceLayer)
        {
            // CreateObject gives the proxy its own new id. The source layer's dictionary is then
            // copied over it with Id, Name and IsStatus replaced, so the proxy carries the source
            // settings under the host id and the prefixed name.
            var proxy = this.CreateObject<LcLayer>();
            long proxyId = proxy.Id;

            var dict = sourceLayer.ToDictionary();
            dict["Id"] = proxyId.ToPropertyObject();
            dict["Name"] = GetXrefLayerName(xref.Name, sourceLayer.Name).ToPropertyObject();
            dict["IsStatus"] = false.ToPropertyObject();

            proxy.FromDictionary(dict);
            return proxy;
        }

        internal static string GetXrefLayerName(string xrefName, string layerName)
        {
            // Xref name first, then a vertical bar, then the layer name.
            return $"{xrefName}|{layerName}";
        }

        /// <summary>
        /// Resolution order: null when the xref has no document or the name is empty; a Defpoints
        /// layer maps to the host's Defpoints layer, or to the xref's own when the host has none;
        /// layer 0 maps to the xref's layer 0, or its active layer when missing; then the proxy
        /// from XrefLayers; last, the xref's own layer, which is null for an unknown name.
        /// </summary>
        internal LcLayer GetEffectiveXrefLayer(LcXref xref, string layerName)
        {
            if (xref?.XrefDoc == null || string.IsNullOrEmpty(layerName))
                return null;

            var sourceLayer = xref.XrefDoc.Layers.GetByName(layerName);
            if (sourceLayer?.IsDefpoints == true)
                return Layers.FirstOrDefault(o => o.IsDefpoints) ?? sourceLayer;

            if (layerName == "0")
                return sourceLayer ?? xref.XrefDoc.ActiveLayer;

            if (XrefLayers.TryGetValue(xref.Name, out var layers))
            {
                var proxy = layers.GetByName(GetXrefLayerName(xref.Name, layerName));
                if (proxy != null)
                    return proxy;
            }

            return sourceLayer;
        }

        /// <summary>
        /// Only resolved xrefs of type MainFile or DwgFile get proxies, the same filter AttachXref
        /// applies.
        /// </summary>
        internal void EnsureXrefLayers()
        {
            foreach (var xref in Xrefs)
            {
                if (xref.xrefStatus != XrefStatus.Resolved)
                    continue;
                if (xref.xrefType != XrefType.MainFile && xref.xrefType != XrefType.DwgFile)
                    continue;

                ApplyXrefLayers(xref);
            }
        }

        /// <summary>
        /// Elements inside an xref take their layer through the xref mapping; elsewhere
        /// GetLayerValue decides.
        /// </summary>
        private LcLayer GetEffectiveLayerForRender(ElementSpace container, LcElement element)
        {
            if (container is LcXref xref)
                return GetEffectiveXrefLayer(xref, element.Layer);

            return element.GetLayerValue();
        }

        private void InitDimStyle()
        {
            // Three styles are added, and the lookup for ISO-25 runs after all of them so it finds
            // the added one.
            LocalDimStyleName = "Annotative";

            AlbeDor.Core.Elements.LcDimStyle dstyle = this.CreateObject<AlbeDor.Core.Elements.LcDimStyle>();
            dstyle.Name = "Annotative";
            DimStyles.Add(dstyle);


            dstyle = this.CreateObject<AlbeDor.Core.Elements.LcDimStyle>();
            dstyle.Name = "ISO-25";
            DimStyles.Add(dstyle);

            dstyle = this.CreateObject<AlbeDor.Core.Elements.LcDimStyle>();
            dstyle.Name = "Standard";
            DimStyles.Add(dstyle);

            ActiveDimStyle = DimStyles.GetByName("ISO-25");
        }

        private void InitFont()
        {
            var fofiles = ThreeJs4Net.FontManager.GetAllShxFont();
            foreach (var fontfile in fofiles.Values)
            {

            }
        }

        /// <summary>
        /// Creates layer 0, adds it and makes it active through the setter, which also calls
        /// SetCurLayerState; it needs the Continuous line type set up by InitLineTypes.
        /// </summary>
        private void InitLayers()
        {
            LcLayer layer = this.CreateObject<LcLayer>();
            layer.Name = "0";
            layer.Color = uint.MaxValue;
            layer.SetLineType(LineTypes["Continuous"]);
            layer.Transparency = 0;
            layer.LineWeight = LineWeight.Default;

            Layers.Add(layer);
            ActiveLayer = layer;
        }

        /// <summary>
        /// Marks the given layers Change, runs one render pass over blocks, xrefs and model space,
        /// then resets them to None, so the Change mark exists only during that pass.
        /// </summary>
        public void RefreshLayers(params LcLayer[] layers)
        {

            var layersToRefresh = new List<LcLayer>(layers);
            if (layersToRefresh.Any(o=>o.IsDefpoints))
            {
                var ls = UpdateXrefsDefpoints();
                if (ls.Count>0)
                    layersToRefresh.AddRange(ls);
            }

            foreach (var layer in layersToRefresh)
            {
                layer.DirtyType = DirtyType.Change;
            }

            ApplyLayerChangeRender();

            foreach (var layer in layersToRefresh)
            {
                layer.DirtyType = DirtyType.None;
            }
        }

        /// <summary>
        /// Same mark, pass and reset as RefreshLayers, but the pass flags only elements with a
        /// ByLayer colour, line type, line weight or transparency, and it does not visit blocks.
        /// </summary>
        public void RefershLayersByColor(params LcLayer[] layers)
        {

            var layersToRefresh = new List<LcLayer>(layers);
            if (layersToRefresh.Any(o => o.IsDefpoints))
            {
                var ls = UpdateXrefsDefpoints();
                if (ls.Count > 0)
                    layersToRefresh.AddRange(ls);
            }

            foreach (var layer in layersToRefresh)
            {
                layer.DirtyType = DirtyType.Change;
            }

            ApplyLayerChangeRenderByColor();

            foreach (var layer in layersToRefresh)
            {
                layer.DirtyType = DirtyType.None;
            }
        }

        public void RefreshAllLayers()
        {
            RefreshLayers(Layers.ToArray());
        }

        /// <summary>
        /// Xrefs are handled before model space, so an xref already flagged Change is seen when
        /// model space reaches the elements that reference it.
        /// </summary>
        public void ApplyLayerChangeRender()
        {
            foreach (LcBlock block in Blocks)
            {
                ApplyLayerChangeRender(block);
            }


            foreach (LcXref xref in Xrefs)
            {
                ApplyLayerChangeRender(xref);
            }


            ApplyLayerChangeRender(ModelSpace);
        }

        /// <summary>
        /// An element is flagged when its effective layer is marked Change; inside an xref that
        /// also flags the xref and its parent. An element whose layer is unchanged is still flagged
        /// when it references a container that is already flagged.
        /// </summary>
        private void ApplyLayerChangeRender(ElementSpace container)
        {
            foreach (LcElement elm in container.Elements)
            {
                var layer = GetEffectiveLayerForRender(container, elm);
                if (layer?.DirtyType == DirtyType.Change)
                {
                    elm.DirtyType = DirtyType.Change;

                    //这两个为了不让引用块 因图层变化时，仍使用缓存，所以加上引用块图层变化时，将引用块设置为Change
                    //如需提升性能，这里可以改的更细致些：如引用块图层变化后，它为100(BYLAYER)受影响，而如果块内有颜色使用Metalinke,则不需要变化
                    //完善这些需要根据所使用的渲染引擎而定
                    if (container is LcXref)
                    {
                        container.DirtyType = DirtyType.Change;

                        if (container.Parent != null)
                        {
                            container.Parent.DirtyType = DirtyType.Change;
                        }

                    }
                }
                else
                {
                    if (elm is IElementContainerRef elmrf)
                    {
                        if (elmrf.Container?.DirtyType == DirtyType.Change)
                            elm.DirtyType = DirtyType.Change;
                    }
                }
            }
        }

        private void ApplyLayerChangeRenderByColor()
        {

            foreach (LcXref xref in Xrefs)
            {
                ApplyLayerChangeRenderByColor(xref);
            }

            ApplyLayerChangeRenderByColor(ModelSpace);
            
        }

        private void ApplyLayerChangeRenderByColor(ElementSpace container)
        {
            // The ByLayer test compares the element's string properties with exact, case-sensitive
            // equality, and an element is flagged when any one of the four matches.
            foreach (LcElement elm in container.GetElementsWithLock<List<LcElement>>( true))
            {
                var layer = GetEffectiveLayerForRender(container, elm);
                if (layer?.DirtyType == DirtyType.Change)
                {
                    if (elm.Color == "ByLayer" || elm.LineType == "ByLayer" || elm.LineWeight == "ByLayer" || elm.Transparency == "ByLayer")
                    {
                        elm.DirtyType = DirtyType.Change;

                        //这两个为了不让引用块 因图层变化时，仍使用缓存，所以加上引用块图层变化时，将引用块设置为Change
                        //如需提升性能，这里可以改的更细致些：如引用块图层变化后，它为100(BYLAYER)受影响，而如果块内有颜色使用Metalinke,则不需要变化
                        //完善这些需要根据所使用的渲染引擎而定
                        if (container is LcXref)
                        {
                            container.DirtyType = DirtyType.Change;

                        }
                    }

                }
                else
                {
                    if (elm is IElementContainerRef elmrf)
                    {
                        if (elmrf.Container.DirtyType == DirtyType.Change)
                            elm.DirtyType = DirtyType.Change;
                    }
                }
            }
        }

        /// <summary>
        /// Marks the given styles Change, walks blocks, xrefs and model space, then resets the
        /// styles to None, so their Change mark lasts only for the walk.
        /// </summary>
        public void RefreshTextStyles(params AlbeDor.Core.Text.LcTextStyle[] txtStyles)
        {
            foreach (var txtStyle in txtStyles)
            {
                txtStyle.DirtyType = DirtyType.Change;
            }

            foreach (LcBlock block in Blocks)
            {
                ApplyTextStyleChangeRender(block);
            }


            foreach (LcXref xref in Xrefs)
            {
                ApplyTextStyleChangeRender(xref);
            }


            ApplyTextStyleChangeRender(ModelSpace);

            foreach (var txtStyle in txtStyles)
            {
                txtStyle.DirtyType = DirtyType.None;
            }


        }

        public void RefreshAllTextStyles()
        {
            RefreshTextStyles(TextStyles.ToArray());
        }

        /// <summary>
        /// Text elements decide through HasTextStyleChanged; other elements are flagged only when
        /// they reference a container already marked Change.
        /// </summary>
        private void ApplyTextStyleChangeRender(ElementSpace container)
        {
            foreach (LcElement elm in container.Elements)
            {
                if (elm is LcTextElement txtelm)
                {
                    if (txtelm.HasTextStyleChanged)
                        elm.DirtyType = DirtyType.Change;
                }
                else
                {
                    if (elm is IElementContainerRef elmrf)
                    {
                        if (elmrf.Container.DirtyType == DirtyType.Change)
                            elm.DirtyType = DirtyType.Change;
                    }
                }
            }
        }

        /// <summary>
        /// Points model space and each of its elements at this document and raises the id creator's
        /// maximum to cover each element's id.
        /// </summary>
        private void BuildStruct()
        {
            ModelSpace.Document = this;
            if (ModelSpace.Elements.Count > 0)
            {
                foreach (LcElement elm in ModelSpace.Elements)
                {
                    elm.Document = this;
                    IdCreator.RestObjectIdMax(elm.Id);
                }
            }
        }


        #endregion

        #region ========== 文档调整 ==========

        /// <summary>
        /// An xref whose Name equals the file name without extension is returned as is, whatever
        /// isOverlay says; for example a path ending in Site.ldwg matches an xref named Site.
        /// Otherwise the xref is created, initialized and added before nested xrefs are attached,
        /// so a chain A to B to A stops when the inner A is found by name. Null means creation
        /// returned nothing.
        /// </summary>
        public LcXref AttachXref(string filePath, bool isOverlay)
        {

            //如不是覆盖方式，可以判断文档是否存在，存在直接返回
            foreach (var xrefing in Xrefs)
            {
                if ( xrefing.Name == Path.GetFileNameWithoutExtension(filePath))
                {
                    return xrefing;
                }
            }

            var ret = LcXref.CreateFromFile(this, filePath, isOverlay);
            if (ret == null)
                return null;
            ret.Initilize(this);
            Xrefs.Add(ret);

            // Proxies are made only for resolved xrefs, while nested references are followed for
            // MainFile and DwgFile types even when unresolved.
            if (ret.xrefType == XrefType.MainFile ||
                ret.xrefType == XrefType.DwgFile)
            {
                if (ret.xrefStatus == XrefStatus.Resolved)
                {
                    ApplyXrefLayers(ret);
                }

                foreach (var elm in ret.Elements)
                {
                    if (elm is LcXrefRef xrefRef)
                    {
                        var subXref = xrefRef.Xref;
                        // The nested xref's overlay flag is passed inverted for DwgFile and
                        // unchanged for other types.
                        AttachXref(subXref.SaveFilePath, subXref.xrefType == XrefType.DwgFile ? !subXref.IsOverlay : subXref.IsOverlay);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Removes the xref and then its proxy layer set under the same name.
        /// </summary>
        public void DetachXref(LcXref xref)
        {
            Xrefs.Remove(xref);
            if (XrefLayers.ContainsKey(xref.Name))
                XrefLayers.Remove(xref.Name);
        }

        /// <summary>
        /// Removes the first xref with the name; breaking right after Remove stops the foreach
        /// before it moves on over the changed collection.
        /// </summary>
        public void DetachXrefByName(string name)
        {
            foreach (var xref in Xrefs)
            {
                if (xref.Name == name)
                {
                    Xrefs.Remove(xref);
                    break;
                }
            }
        }

        #endregion

        #region ======== 对象关系控制 ==========

        public delegate void PropertyChangedEvent();

        public void OnPropertyChangedBefore(PropertyChangedEventArgs args)
        {      
                OnPropertyChangedBefore(this, args);

        }

        public void OnPropertyChangedAfter(PropertyChangedEventArgs args)
        {
            OnPropertyChangedAfter(this, args);
        }

        /// <summary>
        /// 注册图元类型（此方法GcElement中的GenSupportedType属性调用，以便将图元注册到相应的插件类型中）
        /// </summary>
        /// <param name="elementTypes"></param>
        public static void RegistElementTypes(params ElementType[] elementTypes)
        {
            // Any exception from Add is reported as a repeated Guid. Types earlier in the array
            // stay registered when a later one fails, and the registry is static, so it is shared
            // by all documents.
            foreach (var et in elementTypes)
            {
                try
                {
                    ElementTypes.Add(et);
                }
                catch (Exception)
                {
                    throw new Exception("Guid of " + et.Name + " is  repeated.");
                }
            }
        }

        /// <summary>
        /// 目前四种关系：关联，附着，连接，嵌入
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public Association CreateAssociation(string typeName)
        {
            // Names must match exactly, case included; any other name returns null, which
            // ReadAssociations treats as an entry to skip.
            switch (typeName)
            {
                case "Association":
                    return new Association();
                case "AttachAssociation":
                    return new AttachAssociation();
                case "ConnectAssociation":
                    return new ConnectAssociation();
                case "EmbedAssociation":
                    return new EmbedAssociation();

            }
            return null;
        }

        public static void ResetObjectRelation<T>(ICollection<T> objs) where T : LcObject
        {
            // Each object resolves its references against the whole collection, so every object
            // must be in objs before this runs.
            foreach (var o in objs)
            {
                o.ReadObjectRefs(objs);
            }
        }

        #endregion

        #region =================== 文档保存及备份事件==============
        /// <summary>
        /// 文档保存前发生
        /// </summary>
        public event EventHandler<DocumentSavingArgs>? DocumentSaveBefore;
        /// <summary>
        /// 文档保存后发生
        /// </summary>
        public event EventHandler<DocumentSavedArgs>? DocumentSaveAfter;

        public void OnSaveBefore(DocumentSavingArgs args)
        {
            // The document is stamped on the args before handlers run, so they can reach it.
            args.Document = this;
            DocumentSaveBefore?.Invoke(this, args);
        }

        public void OnSaveAfter(DocumentSavedArgs args)
        {
            // LastSaveTime takes EndTime only on success, while the event fires in both cases.
            if (args.Success)
                LastSaveTime = args.EndTime;
            args.Document = this;
            DocumentSaveAfter?.Invoke(this, args);
        }

        #endregion


        #region ================== 文档操作记录=================
        /// <summary>
        /// Null unless assigned; RecordDriveGraphStateChange records nothing without it.
        /// </summary>
        public IDocumentRecord? DocRecord { get; set; }

        private TransactionManager? _transactionManager;
        public TransactionManager TransactionManager
        {
            get
            {
                // Created on first access, bound to this document, and kept for later calls.
                return _transactionManager ??= new TransactionManager(this);
            }

        }

        private TransactionPostProcessorRegistry? _transactionRegistry;
        public TransactionPostProcessorRegistry TransactionRegistry => _transactionRegistry ??= new TransactionPostProcessorRegistry();

        private Transaction? _currentTransaction;
        internal Transaction? CurrentTransaction => _currentTransaction;
        /// <summary>
        /// True while a current transaction is held or the manager reports one open;
        /// HandleDriveGraphElementRemoved uses it to decide whether to defer a removal.
        /// </summary>
        public bool IsInTransaction => _currentTransaction != null || TransactionManager.IsInTransaction;

        // 开启事务
        public Transaction StartTransaction()
        {
            return TransactionManager.StartTransaction();
        }
        // 结束事务
        public void EndTransaction()
        {
            TransactionManager.EndTransaction();
        }

        // 当开始
        public event EventHandler<TransactionCommitEventArgs>? TransactionStarting;

        // 当提交
        public event EventHandler<TransactionCommitEventArgs>? TransactionCommitting;
        
        // 当回滚
        public event EventHandler<TransactionCommitEventArgs>? TransactionRollingBack;

        // 事件触发方法
        protected internal virtual void OnTransactionStarting(TransactionCommitEventArgs e)
        {
            TransactionStarting?.Invoke(this, e);
        }
        /// <summary>
        /// The constructor subscribes HandleDriveGraphTransactionCommitting to this event, so
        /// deferred graph removals are applied when it fires.
        /// </summary>
        protected internal virtual void OnTransactionCommitting(TransactionCommitEventArgs e)
        {
            TransactionCommitting?.Invoke(this, e);
        }
        /// <summary>
        /// The constructor subscribes HandleDriveGraphTransactionRollingBack here, so deferred
        /// removals are discarded when it fires.
        /// </summary>
        protected internal virtual void OnTransactionRollingBack(TransactionCommitEventArgs e)
        {
            TransactionRollingBack?.Invoke(this, e);
        }


        public void OnLayerChangeBefore(LcLayer layer)
        {
            OnLayerCgBefore?.Invoke(layer);
        }

        public void OnLayerChangeAfetr(LcLayer layer)
        {
            OnLayerCgAfter?.Invoke(layer);
        }


        #endregion

        #region ================ 组件定义管理=================

        /// <summary>
        /// FromType is a flag set: with both Document and Library set, document definitions come
        /// first and then all library ones. Each returned definition has FromType overwritten on
        /// the instance itself, so the most recent call decides the value it shows.
        /// </summary>
        public List<LcComponentDefinition> GetLoadedComDefs(FromType fromType)
        {
            var ret = new List<LcComponentDefinition>();


            if ((fromType & FromType.Document) == FromType.Document)
            {
                foreach (var def in UsedComponentDefinitions)
                {
                    def.FromType = FromType.Document;
                    ret.Add(def);
                }
            }

            if ((fromType & FromType.Library) == FromType.Library)
            {
                foreach (var def in ComponentDefinitionManager.GetAll())
                {
                    def.FromType = FromType.Library;
                    ret.Add(def);
                }
            }
            return ret;
        }

        /// <summary>
        /// Document definitions match on equal category key and on equal subcategory, or on any
        /// subcategory when the given one is null or empty. Library definitions come from
        /// ComponentDefinitionManager.Get with the same key and subcategory.
        /// </summary>
        public List<LcComponentDefinition> GetLoadedComDefs(FromType fromtype, LcCategory category, string? subcategoryName)
        {
            var ret = new List<LcComponentDefinition>();

            if ((fromtype & FromType.Document) == FromType.Document)
            {

                foreach (var def in UsedComponentDefinitions)
                {
                    if (def.Category.Key == category.Key)
                    {
                        if (def.SubCategoryName == subcategoryName || string.IsNullOrEmpty(subcategoryName))
                        {
                            def.FromType = FromType.Document;
                            ret.Add(def);

                        }
                    }
                }
            }

            if ((fromtype & FromType.Library) == FromType.Library)
            {
                ComponentDefinitionManager.Get(category.Key, subcategoryName).ToList().ForEach(def =>
                {
                    def.FromType = FromType.Library;
                    ret.Add(def);
                });
            }

            return ret;
        }

        /// <summary>
        /// Looks in the document first, then the library; an empty displayName matches the first
        /// candidate. A library hit is cloned, and if the document already holds a definition with
        /// the clone's key that one is returned; otherwise the clone is added and returned. Null
        /// when neither source matches.
        /// </summary>
        public LcComponentDefinition? GetUseComDefByDisplayName(LcCategory category, string subcategory, string displayName)
        {
            LcComponentDefinition def = GetLoadedComDefs(FromType.Document, category, subcategory)?.
                   FirstOrDefault(d => d.DisplayName == displayName || string.IsNullOrEmpty(displayName));
            if (def == null)
            {
                def = GetLoadedComDefs(FromType.Library, category, subcategory)?.
                   FirstOrDefault(d => d.DisplayName == displayName || string.IsNullOrEmpty(displayName));
                if (def is not null)
                {
                    LcComponentDefinition def_clone = def.Clone();
                    if (UsedComponentDefinitions.Contains(def_clone.Key))
                        return UsedComponentDefinitions[def_clone.Key];
                    UsedComponentDefinitions.Add(def_clone);
                    return def_clone;
                }
                return null;
            }
            return def;
        }


        /// <summary>
        /// Same search as the display-name variant but by Name. The library definition's key is
        /// checked before cloning, so an existing document copy is returned without making a clone,
        /// and the clone's key is checked again before it is added.
        /// </summary>
        public LcComponentDefinition? GetUseComDef(LcCategory category, string? subcategory, string name)
        {

            //try get load component definition in this document
            LcComponentDefinition def = GetLoadedComDefs(FromType.Document, category, subcategory)?.
                   FirstOrDefault(d => d.Name == name || string.IsNullOrEmpty(name));
            if (def == null)
            {

                //if not, try get load component definition in all document
                def = GetLoadedComDefs(FromType.Library, category, subcategory)?.
                   FirstOrDefault(d => d.Name == name || string.IsNullOrEmpty(name));
                if (def is not null)
                {
                    if (UsedComponentDefinitions.Contains(def.Key))
                        return UsedComponentDefinitions[def.Key];
                    //clone a instance to this document , and add in
                    LcComponentDefinition def_clone = def.Clone();
                    if (UsedComponentDefinitions.Contains(def_clone.Key))
                        return UsedComponentDefinitions[def_clone.Key];
                    UsedComponentDefinitions.Add(def_clone);
                    return def_clone;
                }
                return null;
            }
            return def;
        }

        public LcComponentDefinition GetUseComDef(string categoryKey, string? subcategory, string name)
        {
            // The category is resolved by key first and passed on as LcCategoryManager returns it.
            return GetUseComDef(LcCategoryManager.GetCategory(categoryKey), subcategory, name);
        }

        #endregion

        public object? OtherInfo { get; set; }

        #region ========== Static Method ==============


        /// <summary>
        /// Create document only one empty model space
        /// </summary>
        /// <returns></returns>
        public static LcDocument Create()
        {
            var doc = new LcDocument();
            doc.Initialize();
            return doc;
        }

        /// <summary>
        /// 创建一个空文档(使用指定的模板)
        /// </summary>
        public static LcDocument CreateByTemplate(string? templatePath = null)
        {
            // Without a path, the template file in the Template folder beside this assembly is
            // used.
            if (string.IsNullOrEmpty(templatePath))
                templatePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Template", "LCAD ISO.ldwg");

            // The loaded template gets a fresh Uuid and no FilePath, so the new document is not
            // tied to the template file's identity or location.
            var ret = LoadManager.Load(templatePath, false, true);
            ret.Uuid = Guid.NewGuid().ToString();
            ret.FilePath = null;
            return ret;
        }

        #endregion

        /// <summary>
        /// Ignores the dict argument: the document is written as JSON to a temporary file stream,
        /// rewound, and parsed back into a new dictionary. The temporary file is deleted when the
        /// stream is disposed as the method returns.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            using var stream = CreateTempStream();
            SaveManager.ToJsonStream(this, stream);
            stream.Position = 0;
            return ComponentDefinitionManager.ParseJsonDictionaryFromStream(stream);
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Loads with no serialization version and no progress callback.
            FromDictionary(props, null, null);
        }

        internal void FromDictionary(Dictionary<string, PropertyObject> props,
            string? serializationVersion,
            Action<DocumentLoadProgress>? reportProgress)
        {
            // A null dictionary becomes an empty one, so loading still runs and each section takes
            // its missing-key path.
            props ??= new Dictionary<string, PropertyObject>();
            PopulateFromPropertyDictionary(props, serializationVersion, reportProgress);
        }

        private static FileStream CreateTempStream()
        {
            // Each call uses a new Guid in the file name, written as 32 hex digits, and CreateNew
            // throws if that file already exists. The buffer is 1 MiB, FileShare.None blocks other
            // opens, and DeleteOnClose removes the file when the stream closes.
            string path = Path.Combine(Path.GetTempPath(), $"AlbeDor_DocJson_{Guid.NewGuid():N}.tmp");
            return new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                1024 * 1024,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan);
        }

        private void PopulateFromPropertyDictionary(Dictionary<string, PropertyObject> props,
            string? serializationVersion,
            Action<DocumentLoadProgress>? reportProgress)
        {
            // IsLoading stays true for the whole read, which makes the drive-graph handlers,
            // RemoveDriveGraphElement and RepairDriveGraph do nothing; the finally block clears it
            // even when a read throws.
            IsLoading = true;
            try
            {
                // The saved id maximum is restored before any object is read.
                if (props.ContainsKey("ObjectIdIndex"))
                    IdCreator.RestObjectIdMax(props.GetLong("ObjectIdIndex"));

                Uuid = props.GetString("Uuid");
                FilePath = props.GetString("FilePath");
                // Info and ProjectInfo keep their current values when the key is missing or not a
                // dictionary.
                Info = ReadLcObject<LcDocumentInfo>(props, "Info", this) ?? Info;
                ProjectInfo = ReadLcObject<LcProjectInfo>(props, "ProjectInfo", this) ?? ProjectInfo;
                InsertPoint = props.GetVector2("InsertPoint");
                ActiveColor = props.GetString("ActiveColor");
                ActiveTransparency = props.GetString("ActiveTransparency");
                MaterialInfos = ReadMaterialInfos(props, "MaterialInfos");
                FaceMaterialInfos = ReadFaceMaterialInfos(props, "FaceMaterialInfos");

                UsedTypes = ReadObjectCollection<ElementTypeCollection, ElementType>(props, "UsedTypes", this);
                UCSs = ReadObjectCollection<UCSCollection, LcUCS>(props, "UCSs", this);
                ActiveUcsId = props.GetLong("ActiveUcsId");

                // Viewports, layouts, dimension styles and layers replace the current ones only
                // when the file holds at least one entry, so an empty section keeps the existing
                // collection; UCSs and most later collections are replaced even when empty.
                var viewports = ReadObjectCollection<ViewportCollection, LcViewport>(props, "Viewports", this);
                if (viewports.Count > 0)
                    Viewports = viewports;
                ActiveViewportId = props.GetLong("ActiveViewportId");

                var layouts = ReadObjectCollection<LayoutSpaceCollection, LcLayoutSpace>(props, "Layouts", this);
                if (layouts.Count > 0)
                    Layouts = layouts;

                // Text styles and line types are replaced whenever the key holds a list, even an
                // empty one, because their readers return null only for a missing or non-list key.
                var textStyles = ReadTextStyles(props, "TextStyles");
                if (textStyles != null)
                {
                    TextStyles = textStyles;
                    // With no stored name the first loaded style is used, and with no styles at
                    // all the previous ActiveTextStyle is kept. Resetting DirtyType clears the Add
                    // mark that ReadTextStyles set.
                    var activeTextStyleName = props.GetString("ActiveTextStyle");
                    if (string.IsNullOrEmpty(activeTextStyleName))
                        activeTextStyleName = TextStyles.FirstOrDefault()?.StyleName;
                    ActiveTextStyle = !string.IsNullOrEmpty(activeTextStyleName)
                        ? TextStyles[activeTextStyleName]
                        : ActiveTextStyle;

                    foreach (var style in TextStyles)
                        style.DirtyType = DirtyType.None;
                }

                var dimStyles = ReadObjectCollection<DimStyleCollection, LcDimStyle>(props, "DimStyles", this);
                if (dimStyles.Count > 0)
                {
                    DimStyles = dimStyles;
                    var activeDimStyleName = props.GetString("ActiveDimStyle");
                    if (string.IsNullOrEmpty(activeDimStyleName))
                        activeDimStyleName = DimStyles.FirstOrDefault()?.Name;
                    ActiveDimStyle = !string.IsNullOrEmpty(activeDimStyleName)
                        ? DimStyles.GetByName(activeDimStyleName)
                        : ActiveDimStyle;
                }

                var layers = ReadObjectCollection<LayerCollection, LcLayer>(props, "Layers", this);
                if (layers.Count > 0)
                {
                    Layers = layers;
                    // Setting ActiveLayer also runs SetCurLayerState, and loaded layers are reset
                    // to None so they are not treated as changed.
                    var activeLayerName = props.GetString("ActiveLayer");
                    if (string.IsNullOrEmpty(activeLayerName))
                        activeLayerName = Layers.FirstOrDefault()?.Name;
                    ActiveLayer = !string.IsNullOrEmpty(activeLayerName)
                        ? Layers.GetByName(activeLayerName)
                        : ActiveLayer;

                    foreach (var layer in Layers)
                        layer.DirtyType = DirtyType.None;
                }

                var lineTypes = ReadLineTypes(props, "LineTypes", this);
                if (lineTypes != null)
                {
                    LineTypes = lineTypes;
                    var activeLineTypeName = props.GetString("ActiveLineType");
                    if (string.IsNullOrEmpty(activeLineTypeName))
                        activeLineTypeName = LineTypes.FirstOrDefault()?.Name;
                    ActiveLineType = !string.IsNullOrEmpty(activeLineTypeName)
                        ? LineTypes[activeLineTypeName]
                        : ActiveLineType;
                }

                reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在解析构件定义..." });
                // Progress for each definition is reported inside ReadDocComDefs.
                UsedComponentDefinitions = ReadDocComDefs(props, "UsedComponentDefinitions", serializationVersion, reportProgress);
                PipeWidthOn = props.GetBool("PipeWidthOn");

                // Loaded profiles are registered with SectionManager only when there is at least
                // one.
                Profiles = ReadObjectCollection<LcProfileCollection, LcProfile>(props, "Profiles", this);
                if (Profiles is not null && Profiles.Count > 0)
                    SectionManager.AddProfiles(Profiles);

                // Xrefs come before XrefLayers, because ReadXrefLayers finds each xref by name in
                // doc.Xrefs.
                Xrefs = ReadXrefs(props, "Xrefs", this);
                XrefLayers = ReadXrefLayers(props, "XrefLayers", this);
                Blocks = ReadObjectCollection<LcBlockCollection, LcBlock>(props, "Blocks", this);
                ExtData = ReadStringDictionary(props, "ExtData");
                Stairs = ReadObjectCollection<LcStairCollection, LcStair>(props, "Stairs", this);
                // Assigning Buildings goes through SetProps, so the loaded collection is bound to
                // this document as in the constructor.
                Buildings = ReadObjectCollection<BuildingCollection, LcBuilding>(props, "Buildings", this);
                DrawingFrames = ReadObjectCollection<LcDrawingFrameCollection, LcDrawingFrame>(props, "DrawingFrames", this);
                GlobalDef = ReadObjectCollection<ParameterSetDefinition, ParameterDefinition>(props, "GlobalDef", this);
                ProjectParams = ReadProjectParams(props, "ProjectParams");
                ComponentCustomStyles = ReadObjectCollection<LcComponentCustomStyleCollection, LcComponentCustomStyle>(props, "ComponentCustomStyles", this);
                DriveGraphTemplates = ReadObjectCollection<DriveGraphTemplateCollection, DriveGraphTemplate>(props, "DriveGraphTemplates", this);
                // The store is normalized after reading; a missing key gives an empty store, which
                // ResolveObjectReferences treats as the signal to rebuild the graph.
                DriveGraphStore = ReadSerializedObject<DocumentDriveGraphStore>(props, "DriveGraphStore")?.Normalize() ?? new DocumentDriveGraphStore();
                DriveModel = ReadConvertObject<DriveModel>(props, "DriveModel");

                reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在解析模型对象..." });
                LoadModelSpaceFromDictionary(props);

                VirtualElements = ReadElements(props, "VirtualElements", this, null);
                reportProgress?.Invoke(new DocumentLoadProgress { Stage = "正在恢复对象关系..." });
                // Associations resolve their references before they are stored by Id; a repeated
                // Id keeps the later association.
                var associations = ReadAssociations(props, "Associations", this);
                ResolveObjectReferences(associations);
                foreach (var association in associations)
                    Associations[association.Id] = association;

                var view3ds = ReadObjectCollection<View3DtCollection, LcView3D>(props, "View3Ds", this);
                if (view3ds.Count > 0)
                    View3Ds = view3ds;
                CurrentView3D = ReadConvertObject<LcView3D>(props, "CurrentView3D");

                // Marks the document unchanged once every section has been read.
                DirtyType = DirtyType.None;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// A missing or null entry leaves ModelSpace as it is. A dictionary is read as a whole
        /// model space and marked Add; a plain element list goes through ReadElements and is marked
        /// Add only when it yields elements; any other shape is ignored.
        /// </summary>
        private void LoadModelSpaceFromDictionary(Dictionary<string, PropertyObject> props)
        {
            if (!props.TryGetValue("ModelSpace", out PropertyObject? modelSpaceProperty) || modelSpaceProperty == null)
                return;

            ModelSpace ??= new LcModelSpace(this);

            if (modelSpaceProperty.Value is Dictionary<string, PropertyObject> modelSpaceProps)
            {
                ModelSpace.FromDictionary(modelSpaceProps);
                ModelSpace.DirtyType = DirtyType.Add;
                return;
            }

            if (modelSpaceProperty.Value is List<PropertyObject>)
            {
                ModelSpace.Elements = ReadElements(props, "ModelSpace", this, ModelSpace);
                if (ModelSpace.Elements.Count > 0)
                    ModelSpace.DirtyType = DirtyType.Add;
            }
        }

        /// <summary>
        /// Gathers styles, layers, xrefs, line types, UCSs, proxy layers, building levels,
        /// buildings, custom styles, block elements, model-space elements and virtual elements into
        /// one list. Associations resolve against that list first; then they join it, the id
        /// creator is raised, and every object resolves its references against the full list.
        /// </summary>
        private void ResolveObjectReferences(ListEx<Association> associations)
        {
            var objs = new List<LcObject>();
            objs.AddRange(DimStyles);
            objs.AddRange(TextStyles);
            objs.AddRange(Layers);
            objs.AddRange(Xrefs);
            objs.AddRange(LineTypes);
            objs.AddRange(UCSs);
            if (XrefLayers is not null)
                objs.AddRange(XrefLayers.Values.SelectMany(l => l));
            objs.AddRange(Buildings.SelectMany(b => b.Levels));
            objs.AddRange(Buildings);
            objs.AddRange(ComponentCustomStyles);
            objs.AddRange(Blocks.SelectMany(b => b.GetElements(true)));
            objs.AddRange(ModelSpace.GetElements(true));
            if (VirtualElements is not null)
                objs.AddRange(VirtualElements);
            foreach (var association in associations)
            {
                association.ReadObjectRefs(objs);
            }

            objs.AddRange(associations);
            if (objs.Count > 0)
                IdCreator.RestObjectIdMax(objs.Max(o => o.Id) + 1);
            ResetObjectRelation(objs);

            foreach (var building in Buildings)
            {
                // Buildings resolve a second time, against model-space elements only.
                building.ReadObjectRefs(ModelSpace.Elements);
            }

            var mutator = new GraphMutator(this);
            // A store with no entity, DOF, relation or component entries is rebuilt from the
            // document state; any other store only has its references to missing elements
            // repaired.
            if (DriveGraphStore.EntityNodes.Count == 0 &&
                DriveGraphStore.DofNodes.Count == 0 &&
                DriveGraphStore.Relations.Count == 0 &&
                DriveGraphStore.Components.Count == 0)
            {
                mutator.RebuildFromDocumentState();
            }
            else
            {
                mutator.RepairDanglingReferences();
            }
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a dictionary; the object is
        /// attached to the document before FromDictionary reads into it.
        /// </summary>
        private static T? ReadLcObject<T>(Dictionary<string, PropertyObject> props, string name, LcDocument doc) where T : LcObject, new()
        {
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not Dictionary<string, PropertyObject> dict)
                return null;

            var obj = new T();
            obj.Initilize(doc);
            obj.FromDictionary(dict);
            return obj;
        }

        /// <summary>
        /// Returns default, null for reference types, when the key is missing or not a dictionary;
        /// no document is attached to the object.
        /// </summary>
        private static T? ReadConvertObject<T>(Dictionary<string, PropertyObject> props, string name) where T : IConvertDictionary, new()
        {
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not Dictionary<string, PropertyObject> dict)
                return default;

            var obj = new T();
            obj.FromDictionary(dict);
            return obj;
        }

        /// <summary>
        /// Writes the PropertyObject back out as JSON into a temporary file and deserializes that
        /// with System.Text.Json. The writer is disposed before the stream is rewound, so all
        /// buffered bytes are in the file; a missing or null entry returns default.
        /// </summary>
        private static T? ReadSerializedObject<T>(Dictionary<string, PropertyObject> props, string name)
        {
            if (!props.TryGetValue(name, out var prop) || prop == null)
                return default;

            using var stream = CreateTempStream();
            using (var writer = new Utf8JsonWriter(stream, SaveManager.Options))
            {
                JsonWriterExt.WritePropertyObject(writer, prop, SaveManager.Soptions);
                writer.Flush();
            }

            stream.Position = 0;
            return System.Text.Json.JsonSerializer.Deserialize<T>(stream, SaveManager.Soptions);
        }

        /// <summary>
        /// Always returns a collection, empty when the key is missing or not a list. Non-dictionary
        /// items are skipped; each item is attached to the document when it is an LcObject and
        /// filled when it implements IConvertDictionary, and otherwise added as constructed.
        /// </summary>
        private static TCollection ReadObjectCollection<TCollection, TItem>(Dictionary<string, PropertyObject> props, string name, LcDocument doc)
            where TCollection : ICollection<TItem>, new()
            where TItem : new()
        {
            var collection = new TCollection();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return collection;

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var item = new TItem();
                if (item is LcObject lcObject)
                    lcObject.Initilize(doc);
                if (item is IConvertDictionary convertDictionary)
                    convertDictionary.FromDictionary(dict);
                collection.Add(item);
            }

            return collection;
        }

        /// <summary>
        /// Returns null only when the key is missing or not a list, so the caller can keep its
        /// current styles. The new collection is cleared first so it holds only loaded styles, each
        /// marked Add and not attached with Initilize.
        /// </summary>
        private static AlbeDor.Core.Text.TextStyleCollection? ReadTextStyles(Dictionary<string, PropertyObject> props, string name)
        {
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return null;

            var textStyles = new AlbeDor.Core.Text.TextStyleCollection();
            textStyles.Clear();

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var textStyle = new LcTextStyle();
                textStyle.FromDictionary(dict);
                textStyle.DirtyType = DirtyType.Add;
                textStyles.Add(textStyle);
            }

            return textStyles;
        }

        /// <summary>
        /// The collection is initialized for the document before loaded types go in through
        /// AddLoadLineType; null only when the key is missing or not a list.
        /// </summary>
        private static LcLineTypeCollection? ReadLineTypes(Dictionary<string, PropertyObject> props, string name, LcDocument doc)
        {
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return null;

            var lineTypes = new LcLineTypeCollection();
            lineTypes.Initilize(doc);

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var lineType = new LcLineType();
                lineType.FromDictionary(dict);
                lineTypes.AddLoadLineType(lineType);
            }

            return lineTypes;
        }

        /// <summary>
        /// Each MaterialInfo is filled through JsonUtils, and a missing key gives an empty
        /// collection.
        /// </summary>
        private static MaterialInfoCollection ReadMaterialInfos(Dictionary<string, PropertyObject> props, string name)
        {
            var materials = new MaterialInfoCollection();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return materials;

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var material = new MaterialInfo();
                JsonUtils.FromDictionary(material, dict);
                materials.Add(material);
            }

            return materials;
        }

        /// <summary>
        /// Materials are grouped by Name, with null names sharing one empty-name group, and each
        /// group becomes one entry. Example: names A, B, A give two entries, [A, A] and [B], in
        /// first-seen order.
        /// </summary>
        private static FaceMaterialInfoCollection ReadFaceMaterialInfos(Dictionary<string, PropertyObject> props, string name)
        {
            var faces = new FaceMaterialInfoCollection();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return faces;

            var materials = new List<MaterialInfo>();
            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                materials.Add(JsonUtils.FromDictionary(new MaterialInfo(), dict));
            }

            foreach (var group in materials.GroupBy(m => m.Name ?? string.Empty))
            {
                faces.Add(group.ToList());
            }

            return faces;
        }

        /// <summary>
        /// A definition whose Uuid ComponentDefinitionManager already has loaded is cloned from
        /// there; otherwise it is loaded from the dictionary with the given serialization version.
        /// Each result is registered with SetLcComDef and added, and a null result is dropped.
        /// </summary>
        private static DocComDefCollection ReadDocComDefs(
            Dictionary<string, PropertyObject> props,
            string name,
            string? serializationVersion,
            Action<DocumentLoadProgress>? reportProgress)
        {
            var result = new DocComDefCollection();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return result;

            for (int i = 0; i < list.Count; i++)
            {
                var itemProp = list[i];
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                LcComponentDefinition? definition = null;
                var uuid = dict.GetString("Uuid");
                if (!string.IsNullOrWhiteSpace(uuid) && ComponentDefinitionManager.CheckIsLoadLcComDef(uuid, out definition))
                    definition = definition!.Clone();

                definition ??= ComponentDefinitionManager.Load(dict, serializationVersion);
                if (definition != null)
                {
                    ComponentDefinitionManager.SetLcComDef(definition);
                    result.Add(definition);
                }

                // Progress is reported for every list item, skipped ones included, so Current runs
                // from 1 to Total. Example: three entries report 1 of 3, 2 of 3 and 3 of 3.
                reportProgress?.Invoke(new DocumentLoadProgress
                {
                    Stage = "正在加载构件...",
                    SectionName = name,
                    Current = i + 1,
                    Total = list.Count
                });
            }

            return result;
        }

        /// <summary>
        /// Each xref is recreated from its SaveFilePath with overlay true, and the saved Id,
        /// IsRelativePath and IsOverlay then replace what creation set; files that fail to load are
        /// dropped.
        /// </summary>
        private static XrefCollection ReadXrefs(Dictionary<string, PropertyObject> props, string name, LcDocument doc)
        {
            var xrefs = new XrefCollection();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return xrefs;

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var path = dict.GetString("SaveFilePath");
                var xref = LcXref.CreateFromFile(doc, path, true);
                if (xref == null)
                    continue;

                xref.Id = dict.GetLong("Id");
                xref.IsRelativePath = dict.GetBool("IsRelativePath");
                xref.IsOverlay = dict.GetBool("IsOverlay");
                xref.Initilize(doc);
                xrefs.Add(xref);
            }

            return xrefs;
        }

        /// <summary>
        /// Each entry carries an xref Name and a layer list under Key. Only entries whose xref is
        /// found and resolved are read; the layers are attached to the xref's document, and the
        /// same collection instance becomes both that document's Layers and the entry returned
        /// here.
        /// </summary>
        private static Dictionary<string, LayerCollection> ReadXrefLayers(Dictionary<string, PropertyObject> props, string name, LcDocument doc)
        {
            var result = new Dictionary<string, LayerCollection>();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return result;

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var xrefName = dict.GetString("Name");
                if (string.IsNullOrWhiteSpace(xrefName))
                    continue;

                var xref = doc.Xrefs[xrefName];
                if (xref?.xrefStatus != XrefStatus.Resolved || xref.XrefDoc == null)
                    continue;

                var layerPropsList = dict.GetValue<List<PropertyObject>>("Key");
                if (layerPropsList == null)
                    continue;

                var layers = new LayerCollection();
                foreach (var layerProp in layerPropsList)
                {
                    if (layerProp?.Value is not Dictionary<string, PropertyObject> layerDict)
                        continue;

                    var layer = new LcLayer();
                    layer.Initilize(xref.XrefDoc);
                    layer.FromDictionary(layerDict);
                    layers.Add(layer);
                }

                xref.XrefDoc.Layers = layers;
                result[xrefName] = layers;
            }

            return result;
        }

        /// <summary>
        /// Each entry needs a non-blank Key and a Value list; a repeated key keeps the last
        /// definition read.
        /// </summary>
        private static Dictionary<string, ParameterSetDefinition> ReadProjectParams(Dictionary<string, PropertyObject> props, string name)
        {
            var result = new Dictionary<string, ParameterSetDefinition>();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return result;

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var key = dict.GetString("Key");
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                var valueList = dict.GetValue<List<PropertyObject>>("Value");
                if (valueList == null)
                    continue;

                var definition = new ParameterSetDefinition();
                foreach (var valueProp in valueList)
                {
                    if (valueProp?.Value is not Dictionary<string, PropertyObject> paramDict)
                        continue;

                    var parameter = new ParameterDefinition();
                    parameter.FromDictionary(paramDict);
                    definition.Add(parameter);
                }

                result[key] = definition;
            }

            return result;
        }

        /// <summary>
        /// Values come from each PropertyObject's ToString, or null when the value is null; keys
        /// use the default case-sensitive comparer.
        /// </summary>
        private static Dictionary<string, string> ReadStringDictionary(Dictionary<string, PropertyObject> props, string name)
        {
            var result = new Dictionary<string, string>();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not Dictionary<string, PropertyObject> dict)
                return result;

            foreach (var kvp in dict)
            {
                result[kvp.Key] = kvp.Value?.ToString();
            }

            return result;
        }

        /// <summary>
        /// Delegates to ElementLoadPipeline with the given parent, which is null for virtual
        /// elements.
        /// </summary>
        private static ElementCollection ReadElements(Dictionary<string, PropertyObject> props, string name, LcDocument doc, LcObject? parent)
        {
            return ElementLoadPipeline.LoadFromPropertyObjects(props, name, doc, parent, true);
        }

        /// <summary>
        /// Each association is created from its TypeName; unknown names and embed associations that
        /// fail CheckDictionaryValidity are skipped before any data is read into them.
        /// </summary>
        private static ListEx<Association> ReadAssociations(Dictionary<string, PropertyObject> props, string name, LcDocument doc)
        {
            var associations = new ListEx<Association>();
            if (!props.TryGetValue(name, out var prop) || prop?.Value is not List<PropertyObject> list)
                return associations;

            foreach (var itemProp in list)
            {
                if (itemProp?.Value is not Dictionary<string, PropertyObject> dict)
                    continue;

                var typeName = dict.GetString("TypeName");
                var association = doc.CreateAssociation(typeName);
                if (association == null)
                    continue;
                if (association is EmbedAssociation embedAssociation && !embedAssociation.CheckDictionaryValidity(dict))
                    continue;

                association.FromDictionary(dict);
                associations.Add(association);
            }

            return associations;
        }
    }

}
