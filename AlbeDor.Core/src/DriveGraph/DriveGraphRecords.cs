using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 因果图节点模板：Revit 参数树中的一个节点（参数、标注、参照平面、约束……）。
    /// </summary>
    public class DriveNodeTemplate : IConvertDictionary
    {
        public string NodeId { get; set; } = Guid.NewGuid().ToString("N");
        public DriveNodeType NodeType { get; set; }
        /// <summary>源图中的键，用于别名映射。</summary>
        public string SourceKey { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null) dict = new Dictionary<string, PropertyObject>();
            dict.Add("NodeId", NodeId);
            dict.Add("NodeType", (int)NodeType);
            if (!string.IsNullOrEmpty(SourceKey))
                dict.Add("SourceKey", SourceKey);
            if (!string.IsNullOrEmpty(Name))
                dict.Add("Name", Name);
            if (Metadata != null && Metadata.Count > 0)
                dict.Add("Metadata", Metadata);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            NodeId = props.ContainsKey("NodeId") ? props.GetString("NodeId") : Guid.NewGuid().ToString("N");
            NodeType = props.ContainsKey("NodeType") ? (DriveNodeType)props.GetInt("NodeType") : default(DriveNodeType);
            SourceKey = props.ContainsKey("SourceKey") ? props.GetString("SourceKey") : null;
            Name = props.ContainsKey("Name") ? props.GetString("Name") : null;
            Metadata = props.ContainsKey("Metadata")
                ? props.GetDictionary("Metadata").ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty)
                : new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// 参数化草图模板：草图平面、草图宿主与几何宿主之间的轻量草图关系。
    /// </summary>
    public class SketchTemplate : IConvertDictionary
    {
        public string SketchId { get; set; } = Guid.NewGuid().ToString("N");
        public string SketchPlaneKey { get; set; }
        public string SketchHostKey { get; set; }
        public string GeometryHostKey { get; set; }
        public string ProfileRole { get; set; }
        public ConstraintKind ConstraintKind { get; set; }
        public ConstraintValueSource ValueSource { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Brings the typed values and the metadata keys of the same name into agreement: a blank
        /// typed value is taken from the metadata, a set one is written into it, and the sketch is
        /// marked as a lightweight sketch. Returns this sketch.
        /// </summary>
        public SketchTemplate NormalizeSemantics()
        {
            if (Metadata == null)
                Metadata = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(SketchId))
                SketchId = Guid.NewGuid().ToString("N");

            SketchPlaneKey = Sync(DriveGraphSemantics.SketchPlaneKeyMetadataKey, SketchPlaneKey);
            SketchHostKey = Sync(DriveGraphSemantics.SketchHostKeyMetadataKey, SketchHostKey);
            GeometryHostKey = Sync(DriveGraphSemantics.GeometryHostKeyMetadataKey, GeometryHostKey);
            ProfileRole = Sync(DriveGraphSemantics.ProfileRoleMetadataKey, ProfileRole);

            if (ConstraintKind == ConstraintKind.Unknown
                && Metadata.TryGetValue(DriveGraphSemantics.ConstraintKindMetadataKey, out var kindText)
                && Enum.TryParse(kindText, true, out ConstraintKind kind))
                ConstraintKind = kind;
            if (ConstraintKind == ConstraintKind.Unknown)
                ConstraintKind = ConstraintKind.SketchProfile;
            Metadata[DriveGraphSemantics.ConstraintKindMetadataKey] = ConstraintKind.ToString();

            if (ValueSource == ConstraintValueSource.Unknown
                && Metadata.TryGetValue(DriveGraphSemantics.ConstraintValueSourceMetadataKey, out var sourceText)
                && Enum.TryParse(sourceText, true, out ConstraintValueSource source))
                ValueSource = source;
            if (ValueSource == ConstraintValueSource.Unknown)
                ValueSource = ConstraintValueSource.Direct;
            Metadata[DriveGraphSemantics.ConstraintValueSourceMetadataKey] = ValueSource.ToString();

            Metadata[DriveGraphSemantics.SketchSemanticMetadataKey] = DriveGraphSemantics.SketchSemanticLightweight;
            if (!Metadata.ContainsKey(DriveGraphSemantics.SemanticRoleMetadataKey))
                Metadata[DriveGraphSemantics.SemanticRoleMetadataKey] = DriveGraphSemantics.SemanticRoleSketch;
            return this;
        }

        private string Sync(string key, string typedValue)
        {
            if (string.IsNullOrWhiteSpace(typedValue))
                return Metadata.TryGetValue(key, out var stored) && !string.IsNullOrWhiteSpace(stored) ? stored : typedValue;
            Metadata[key] = typedValue;
            return typedValue;
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            if (dict == null) dict = new Dictionary<string, PropertyObject>();
            dict.Add("SketchId", SketchId);
            if (!string.IsNullOrEmpty(SketchPlaneKey))
                dict.Add("SketchPlaneKey", SketchPlaneKey);
            if (!string.IsNullOrEmpty(SketchHostKey))
                dict.Add("SketchHostKey", SketchHostKey);
            if (!string.IsNullOrEmpty(GeometryHostKey))
                dict.Add("GeometryHostKey", GeometryHostKey);
            if (!string.IsNullOrEmpty(ProfileRole))
                dict.Add("ProfileRole", ProfileRole);
            dict.Add("ConstraintKind", (int)ConstraintKind);
            dict.Add("ValueSource", (int)ValueSource);
            if (Metadata != null && Metadata.Count > 0)
                dict.Add("Metadata", Metadata);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            SketchId = props.ContainsKey("SketchId") ? props.GetString("SketchId") : Guid.NewGuid().ToString("N");
            SketchPlaneKey = props.ContainsKey("SketchPlaneKey") ? props.GetString("SketchPlaneKey") : null;
            SketchHostKey = props.ContainsKey("SketchHostKey") ? props.GetString("SketchHostKey") : null;
            GeometryHostKey = props.ContainsKey("GeometryHostKey") ? props.GetString("GeometryHostKey") : null;
            ProfileRole = props.ContainsKey("ProfileRole") ? props.GetString("ProfileRole") : null;
            ConstraintKind = props.ContainsKey("ConstraintKind") ? (ConstraintKind)props.GetInt("ConstraintKind") : ConstraintKind.Unknown;
            ValueSource = props.ContainsKey("ValueSource") ? (ConstraintValueSource)props.GetInt("ValueSource") : ConstraintValueSource.Unknown;
            Metadata = props.ContainsKey("Metadata")
                ? props.GetDictionary("Metadata").ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty)
                : new Dictionary<string, string>();
        }
    }

    internal static class DriveRecordUtil
    {
        internal static List<string> List(List<string> list) => list ?? new List<string>();

        internal static Dictionary<string, string> Dict(Dictionary<string, string> dict)
            => dict == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>驱动图 V2 实体节点（参数、标注、参照平面……）。</summary>
    public class DriveEntityNode
    {
        public string EntityNodeId { get; set; }
        public DriveEntityKind EntityKind { get; set; }
        public string StableId { get; set; }
        public string ElementId { get; set; }
        public string SourceKey { get; set; }
        public string Name { get; set; }
        public List<string> DofIds { get; set; } = new List<string>();
        public List<string> RelationIds { get; set; } = new List<string>();
        public List<string> EditableCapabilities { get; set; } = new List<string>();
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DriveEntityNode Normalize()
        {
            if (string.IsNullOrWhiteSpace(EntityNodeId))
                EntityNodeId = Guid.NewGuid().ToString("N");
            DofIds = DriveRecordUtil.List(DofIds);
            RelationIds = DriveRecordUtil.List(RelationIds);
            EditableCapabilities = DriveRecordUtil.List(EditableCapabilities);
            Metadata = DriveRecordUtil.Dict(Metadata);
            return this;
        }
    }

    /// <summary>驱动图 V2 自由度节点：实体上的一个可求解/可写值。</summary>
    public class DriveDofNode
    {
        public string DofNodeId { get; set; }
        public string EntityNodeId { get; set; }
        public string ElementId { get; set; }
        public string DofKey { get; set; }
        public DriveDofKind DofKind { get; set; }
        public string ValueType { get; set; }
        public string UnitType { get; set; }
        /// <summary>最近一次写入/读取的值文本（不变文化）。</summary>
        public string CurrentValueSnapshot { get; set; }
        public DriveOwnership Ownership { get; set; }
        public DriveWriterPolicy WriterPolicy { get; set; }
        public bool EditableAsInput { get; set; }
        public List<string> ValidatorRefs { get; set; } = new List<string>();
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DriveDofNode Normalize()
        {
            if (string.IsNullOrWhiteSpace(DofNodeId))
                DofNodeId = Guid.NewGuid().ToString("N");
            ValidatorRefs = DriveRecordUtil.List(ValidatorRefs);
            Metadata = DriveRecordUtil.Dict(Metadata);
            return this;
        }
    }

    /// <summary>驱动图 V2 关系：源自由度到目标自由度的表达式/约束/重建关系。</summary>
    public class DriveRelation
    {
        public string RelationId { get; set; }
        public DriveRelationKind RelationKind { get; set; }
        public List<string> SourceEntityIds { get; set; } = new List<string>();
        public List<string> SourceDofIds { get; set; } = new List<string>();
        public List<string> TargetEntityIds { get; set; } = new List<string>();
        public List<string> TargetDofIds { get; set; } = new List<string>();
        public int Priority { get; set; }
        public bool Reversible { get; set; }
        public DriveRelationHardness Hardness { get; set; }
        public string EquationDescriptor { get; set; }
        public string ConverterDescriptor { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DriveRelation Normalize()
        {
            if (string.IsNullOrWhiteSpace(RelationId))
                RelationId = Guid.NewGuid().ToString("N");
            SourceEntityIds = DriveRecordUtil.List(SourceEntityIds);
            SourceDofIds = DriveRecordUtil.List(SourceDofIds);
            TargetEntityIds = DriveRecordUtil.List(TargetEntityIds);
            TargetDofIds = DriveRecordUtil.List(TargetDofIds);
            Metadata = DriveRecordUtil.Dict(Metadata);
            return this;
        }
    }

    /// <summary>驱动图 V2 约束分量：一起求解的实体、自由度与关系。</summary>
    public class DriveConstraintComponent
    {
        public string ComponentId { get; set; }
        public List<string> EntityNodeIds { get; set; } = new List<string>();
        public List<string> DofNodeIds { get; set; } = new List<string>();
        public List<string> RelationIds { get; set; } = new List<string>();
        public DriveSolveStrategy SolveStrategy { get; set; }
        public int TopoCacheVersion { get; set; }
        public List<string> DirtyFlags { get; set; } = new List<string>();
        public List<DriveDiagnosticRecord> DiagnosticsSnapshot { get; set; } = new List<DriveDiagnosticRecord>();

        public DriveConstraintComponent Normalize()
        {
            if (string.IsNullOrWhiteSpace(ComponentId))
                ComponentId = Guid.NewGuid().ToString("N");
            EntityNodeIds = DriveRecordUtil.List(EntityNodeIds);
            DofNodeIds = DriveRecordUtil.List(DofNodeIds);
            RelationIds = DriveRecordUtil.List(RelationIds);
            DirtyFlags = DriveRecordUtil.List(DirtyFlags);
            DiagnosticsSnapshot = (DiagnosticsSnapshot ?? new List<DriveDiagnosticRecord>()).Where(d => d != null).ToList();
            foreach (var diagnostic in DiagnosticsSnapshot)
                diagnostic.Normalize();
            return this;
        }
    }

    /// <summary>驱动图诊断记录。</summary>
    public class DriveDiagnosticRecord
    {
        public string DiagnosticCode { get; set; }
        public DriveDiagnosticSeverity Severity { get; set; }
        public string Message { get; set; }
        public List<string> RelatedNodeIds { get; set; } = new List<string>();
        public List<string> RelatedDofIds { get; set; } = new List<string>();
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DriveDiagnosticRecord Normalize()
        {
            RelatedNodeIds = DriveRecordUtil.List(RelatedNodeIds);
            RelatedDofIds = DriveRecordUtil.List(RelatedDofIds);
            Metadata = DriveRecordUtil.Dict(Metadata);
            return this;
        }
    }

    /// <summary>求解请求中的一个固定输入值。</summary>
    public class DriveFixedInputValue
    {
        public string DofNodeId { get; set; }
        public string ValueText { get; set; }
        public string ValueType { get; set; }
    }

    /// <summary>一次驱动图求解请求。</summary>
    public class DriveSolveRequest
    {
        public DriveIntentKind IntentKind { get; set; }
        public string TriggerSource { get; set; }
        public List<DriveFixedInputValue> FixedInputDofValues { get; set; } = new List<DriveFixedInputValue>();
        public List<string> PreferredUnknownDofIds { get; set; } = new List<string>();
        public List<string> CandidateDerivedDofIds { get; set; } = new List<string>();
        public List<string> ForcedReadonlyDofIds { get; set; } = new List<string>();
        public List<string> AffectedComponentIds { get; set; } = new List<string>();
        public Dictionary<string, string> OwnershipContext { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> ValidationPolicy { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public DriveRebuildPolicy RebuildPolicy { get; set; }

        public DriveSolveRequest Normalize()
        {
            FixedInputDofValues = (FixedInputDofValues ?? new List<DriveFixedInputValue>()).Where(v => v != null).ToList();
            PreferredUnknownDofIds = DriveRecordUtil.List(PreferredUnknownDofIds);
            CandidateDerivedDofIds = DriveRecordUtil.List(CandidateDerivedDofIds);
            ForcedReadonlyDofIds = DriveRecordUtil.List(ForcedReadonlyDofIds);
            AffectedComponentIds = DriveRecordUtil.List(AffectedComponentIds);
            OwnershipContext = DriveRecordUtil.Dict(OwnershipContext);
            ValidationPolicy = DriveRecordUtil.Dict(ValidationPolicy);
            return this;
        }
    }

    /// <summary>求解得到（或保留）的一个自由度值。</summary>
    public class DriveSolvedValue
    {
        public string DofNodeId { get; set; }
        public string ValueText { get; set; }
        public string ValueType { get; set; }
        /// <summary>给出该值的关系；"fixed-input" 与 "derived-output" 为请求本身给出的值。</summary>
        public string RelationId { get; set; }
    }

    /// <summary>求解中违反的一条关系。</summary>
    public class DriveViolationRecord
    {
        public string ViolationKind { get; set; }
        public string RelationId { get; set; }
        public List<string> DofNodeIds { get; set; } = new List<string>();
        public string Message { get; set; }
    }

    /// <summary>一次驱动图求解结果。</summary>
    public class DriveSolveResult
    {
        public DriveSolveStatus Status { get; set; }
        public List<DriveSolvedValue> SolvedValues { get; set; } = new List<DriveSolvedValue>();
        public List<string> UnsolvedDofIds { get; set; } = new List<string>();
        public List<DriveDiagnosticRecord> Diagnostics { get; set; } = new List<DriveDiagnosticRecord>();
        public List<DriveViolationRecord> Violations { get; set; } = new List<DriveViolationRecord>();

        public DriveSolveResult Normalize()
        {
            SolvedValues = (SolvedValues ?? new List<DriveSolvedValue>()).Where(v => v != null).ToList();
            UnsolvedDofIds = DriveRecordUtil.List(UnsolvedDofIds);
            Diagnostics = (Diagnostics ?? new List<DriveDiagnosticRecord>()).Where(d => d != null).ToList();
            Violations = (Violations ?? new List<DriveViolationRecord>()).Where(v => v != null).ToList();
            return this;
        }
    }

    /// <summary>提交计划中的一次写入。</summary>
    public class DriveCommitWrite
    {
        public string DofNodeId { get; set; }
        public string TargetObjectRef { get; set; }
        public string WriteValue { get; set; }
        public string WriterKind { get; set; }
        public string WriteMode { get; set; }
        public string RelationId { get; set; }
    }

    /// <summary>求解结果的提交计划：有序写入、回滚快照与延迟重建。</summary>
    public class DriveCommitPlan
    {
        public List<DriveCommitWrite> OrderedWrites { get; set; } = new List<DriveCommitWrite>();
        public Dictionary<string, string> RollbackSnapshot { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> OwnershipChecks { get; set; } = new List<string>();
        public List<string> EventSuppressionScopes { get; set; } = new List<string>();
        public List<string> DeferredRebuilds { get; set; } = new List<string>();

        public DriveCommitPlan Normalize()
        {
            OrderedWrites = (OrderedWrites ?? new List<DriveCommitWrite>()).Where(w => w != null).ToList();
            RollbackSnapshot = DriveRecordUtil.Dict(RollbackSnapshot);
            OwnershipChecks = DriveRecordUtil.List(OwnershipChecks);
            EventSuppressionScopes = DriveRecordUtil.List(EventSuppressionScopes);
            DeferredRebuilds = DriveRecordUtil.List(DeferredRebuilds);
            return this;
        }
    }
}
