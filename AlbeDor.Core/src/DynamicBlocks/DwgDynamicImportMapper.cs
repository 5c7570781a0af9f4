/*
 * Maps dynamic-block data read from a DWG onto a block and one block reference, in one of two
 * modes. ApplyFromSnapshots works from name/value snapshots alone. It adds any missing parameters,
 * inferring each one's kind from its value, then rebuilds the reference's parameter set and
 * instance state and writes the values in. If the block already has a definition that is not
 * marked as DWG-imported, it only writes values into the existing state. ApplyFromDefinition
 * installs a normalized copy of a full rule definition, rebuilds the reference the same way and
 * evaluates it. Both modes record metadata through SetImportMeta and match snapshots to parameters
 * by SanitizeParameterId.
 */
using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlbeDor.Core.DynamicBlocks
{
  /// <summary>从 DWG 动态块文件读入结果应用到块与引用。根据导入形式区分：
  /// <list type="bullet">
  ///   <item><description>仅参数面板信息：<see cref="ApplyFromSnapshots"/>。</description></item>
  ///   <item><description>完整规则与动作（LC-DB）：<see cref="ApplyFromDefinition"/>。</description></item>
  /// </list></summary>
  public static class DwgDynamicImportMapper
  {
    /// <summary>导入原因代码字符串（便于日志与报表检索）。</summary>
    public const string ReasonNativeGraphOk = "NATIVE_GRAPH_OK";

    public const string ReasonNativeGraphPartialMapped = "NATIVE_GRAPH_PARTIAL_MAPPED";

    public const string ReasonNativeGraphParamsOnly = "NATIVE_GRAPH_PARAMS_ONLY";

    public const string ReasonNativeGraphActionsUnresolved = "NATIVE_GRAPH_ACTIONS_UNRESOLVED";

    public const string ReasonNativeGraphTargetMapMissing = "NATIVE_GRAPH_TARGET_MAP_MISSING";

    public const string ReasonNativeGraphEdgesInvalid = "NATIVE_GRAPH_EDGES_INVALID";

    /// <summary>仅参数快照应用成功（非完整 DWG→LC 图映射）。</summary>
    public const string ReasonSnapshotOnly = "SNAPSHOT_ONLY";

    public const string ReasonStaticFallback = "STATIC_FALLBACK";

    /// <summary>导入 UI 提示（<see cref="LcDynamicBlockDefinition.DwgImportNote"/>）。</summary>
    public const string DefaultImportNote = "由 DWG 经 Teigha 动态属性导入；未重建 Eval 图与动作链，几何以块定义为准。";

    /// <summary>完整规则图应用成功：DWG→LC 规则映射已完成（可编辑）。</summary>
    public const string FullEditableImportNote = "由 DWG 导入完整 LC-DB 规则图与动作链，可进行 full_editable 级别参数与夹点编辑。";

    /// <summary>判断块引用是否是 param_only（受限）类型。</summary>
    public static bool IsParamOnly(LcBlockRef blockRef)
    {
      // Null-safe chain: a null reference, block or definition gives false. The match ignores
      // case, so "PARAM_ONLY" also counts.
      return string.Equals(blockRef?.Block?.DynamicDefinition?.ImportCapability, "param_only", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>设置块定义的导入元信息。</summary>
    public static void SetImportMeta(LcBlock block, string capability, string reasonCode, string note, bool createDefinitionIfMissing = false)
    {
      if (block == null)
        return;
      if (block.DynamicDefinition == null)
      {
        // When the block has no definition, metadata is stored only if the caller asked for one to
        // be created; otherwise the call does nothing.
        if (!createDefinitionIfMissing)
          return;
        block.DynamicDefinition = new LcDynamicBlockDefinition() { ImportedFromDwg = true };
      }
      LcDynamicBlockDefinition dynamicDefinition = block.DynamicDefinition;
      // Every call that gets this far marks the definition as DWG-imported, even one that already
      // existed. A caller that needs the flag false must reset it afterwards.
      dynamicDefinition.ImportedFromDwg = true;
      // A blank capability, reason or note leaves the stored value unchanged, so a caller can
      // update one field by passing null for the others.
      if (!string.IsNullOrWhiteSpace(capability))
        dynamicDefinition.ImportCapability = capability;
      if (!string.IsNullOrWhiteSpace(reasonCode))
        dynamicDefinition.ImportReasonCode = reasonCode;
      if (string.IsNullOrWhiteSpace(note))
        return;
      dynamicDefinition.DwgImportNote = note;
    }

    /// <summary>Dwg 动态属性名 → 块参数 Id。</summary>
    public static string SanitizeParameterId(string name)
    {
      // Null, empty or whitespace-only names give null, which callers treat as "no parameter".
      if (string.IsNullOrWhiteSpace(name))
        return null;
      StringBuilder stringBuilder = new StringBuilder();
      // The name is trimmed, then any character that is not a letter, digit or underscore becomes
      // an underscore, so the length is kept: "Door Width" becomes "Door_Width".
      // char.IsLetterOrDigit accepts non-Latin letters, so Chinese names stay readable. Different
      // names can collapse to one id, because "A B" and "A-B" both give "A_B".
      foreach (char ch in name.Trim())
      {
        if (char.IsLetterOrDigit(ch) || ch == '_')
          stringBuilder.Append(ch);
        else
          stringBuilder.Append('_');
      }
      string id = stringBuilder.ToString();
      if (id.Length == 0)
        return "dwg_dyn_param";
      // An id that starts with a digit gets a "p_" prefix: "2nd Leaf" gives "p_2nd_Leaf".
      return char.IsDigit(id[0]) ? "p_" + id : id;
    }

    /// <summary>将快照作为参数写入定义，并同步到实例状态与参数集。
    /// 用于无法拿到完整 LC 规则图、仅有读入快照的情形。</summary>
    public static void ApplyFromSnapshots(LcBlock block, LcBlockRef blockRef, IReadOnlyList<DwgDynamicPropertySnapshot> snapshots)
    {
      // Null inputs or an empty snapshot list leave the block and the reference untouched.
      if (block == null || blockRef == null || snapshots == null || snapshots.Count == 0)
        return;
      LcDynamicBlockDefinition dynamicDefinition = block.DynamicDefinition;
      // A definition that exists but was not imported from DWG keeps its structure. Only values
      // already held in the reference's instance state are updated.
      if (dynamicDefinition != null && !dynamicDefinition.ImportedFromDwg)
      {
        ApplyInstanceOnlyMatching(block, blockRef, snapshots);
        blockRef.RefreshDynamicContainer(block);
        // No definition is created here because one exists. SetImportMeta also sets
        // ImportedFromDwg to true, so the next line sets it back, and the definition keeps its
        // non-DWG status.
        SetImportMeta(block, "param_only", ReasonNativeGraphParamsOnly, "检测到动态参数快照，但当前定义不可变更，按参数同步处理。", true);
        dynamicDefinition.ImportedFromDwg = false;
      }
      else
      {
        // Reached when there is no definition or it is already DWG-imported. An existing note and
        // capability are kept, and only blank ones are filled with defaults.
        dynamicDefinition = block.DynamicDefinition;
        if (dynamicDefinition == null)
        {
          block.DynamicDefinition = new LcDynamicBlockDefinition()
          {
            ImportedFromDwg = true,
            DwgImportNote = DefaultImportNote,
            ImportCapability = "param_only"
          };
        }
        else
        {
          dynamicDefinition.ImportedFromDwg = true;
          if (string.IsNullOrEmpty(block.DynamicDefinition.DwgImportNote))
            block.DynamicDefinition.DwgImportNote = DefaultImportNote;
          if (string.IsNullOrEmpty(block.DynamicDefinition.ImportCapability))
            block.DynamicDefinition.ImportCapability = "param_only";
        }
        // Order matters. Parameters are merged first, then the parameter-set definition is
        // rebuilt, the parameter set is recreated from it, and the initial state is built. This
        // way new parameters exist in both the state and the set before any snapshot values are
        // written.
        MergeParametersFromSnapshots(block.DynamicDefinition, snapshots);
        block.ApplyDynamicParametersToParamSetDefinition();
        if (block.ParamSetDef != null)
          blockRef.ParamSet = new LcParameterSet(block.ParamSetDef);
        // The instance state object is replaced, so only snapshot values override the initial
        // ones; nothing carries over from the previous state object.
        blockRef.DynamicInstanceState = LcDynamicBlockInstanceState.CreateInitial(block);
        ApplySnapshotValuesToState(blockRef.DynamicInstanceState, block.DynamicDefinition, snapshots);
        SyncParamSetFromState(blockRef);
        blockRef.RefreshDynamicContainer(block);
        // The reason becomes SNAPSHOT_ONLY and the note becomes the default note, whatever note
        // was kept above.
        SetImportMeta(block, "param_only", ReasonSnapshotOnly, DefaultImportNote, true);
      }
    }

    /// <summary>将完整的 LC-DB 规则图导入到块与引用。</summary>
    public static void ApplyFromDefinition(LcBlock block, LcBlockRef blockRef, LcDynamicBlockDefinition definition, IReadOnlyList<DwgDynamicPropertySnapshot> snapshots = null)
    {
      if (block == null || blockRef == null || definition == null)
        return;
      // Capability and reason are set to full_editable and NATIVE_GRAPH_OK whatever the incoming
      // definition held. Only a non-empty note is kept.
      LcDynamicBlockDefinition normalizedDefinition = DwgDynamicImportMapper.NormalizeDefinitionForBlock(block, definition);
      normalizedDefinition.ImportedFromDwg = true;
      normalizedDefinition.ImportCapability = "full_editable";
      normalizedDefinition.ImportReasonCode = ReasonNativeGraphOk;
      if (string.IsNullOrEmpty(normalizedDefinition.DwgImportNote))
        normalizedDefinition.DwgImportNote = FullEditableImportNote;
      // The block receives the object returned by NormalizeDefinitionForBlock, which is built from
      // definition.Clone() rather than from the argument itself.
      block.DynamicDefinition = normalizedDefinition;
      // Same rebuild order as the snapshot path: parameter-set definition, then parameter set,
      // then a fresh initial state.
      block.ApplyDynamicParametersToParamSetDefinition();
      if (block.ParamSetDef != null)
        blockRef.ParamSet = new LcParameterSet(block.ParamSetDef);
      blockRef.DynamicInstanceState = LcDynamicBlockInstanceState.CreateInitial(block);
      // Snapshots are optional here; without them the state keeps its initial values.
      if (snapshots != null && snapshots.Count > 0)
        DwgDynamicImportMapper.ApplySnapshotValuesToState(blockRef.DynamicInstanceState, block.DynamicDefinition, snapshots);
      DwgDynamicImportMapper.SyncParamSetFromState(blockRef);
      // Unlike the snapshot path, the reference then pulls values back from the parameter set and
      // evaluates them before the container refresh.
      blockRef.SyncDynamicParamsFromParamSetAndEvaluate();
      blockRef.RefreshDynamicContainer(block);
    }

    /// <summary>param_only 快照模式：不重建定义，仅按 PropertyName 填 <see cref="LcBlockRef.DynamicInstanceState"/>（若已有实例状态）。</summary>
    private static void ApplyInstanceOnlyMatching(LcBlock block, LcBlockRef blockRef, IReadOnlyList<DwgDynamicPropertySnapshot> snapshots)
    {
      // Needs both an existing definition and an existing instance state. No parameters are added,
      // so snapshot names without a matching parameter id are ignored.
      if (block.DynamicDefinition == null || blockRef.DynamicInstanceState == null)
        return;
      DwgDynamicImportMapper.ApplySnapshotValuesToState(blockRef.DynamicInstanceState, block.DynamicDefinition, snapshots);
      DwgDynamicImportMapper.SyncParamSetFromState(blockRef);
    }

    /// <summary>补全规则图集合、默认 def 实体映射，并为动作填 Guid 与兜底目标元素。</summary>
    private static LcDynamicBlockDefinition NormalizeDefinitionForBlock(LcBlock block, LcDynamicBlockDefinition definition)
    {
      // If Clone returns null, an empty definition is used instead. Each null collection below is
      // then replaced with an empty one, so later code can iterate without null checks.
      LcDynamicBlockDefinition source = definition.Clone() ?? new LcDynamicBlockDefinition();
      if (source.Parameters == null)
      {
        source.Parameters = new List<LcDynamicBlockParameter>();
      }
      if (source.Actions == null)
      {
        source.Actions = new List<LcDynamicBlockAction>();
      }
      if (source.GraphEdges == null)
      {
        source.GraphEdges = new List<LcDynamicGraphEdge>();
      }
      if (source.ParameterConstraints == null)
      {
        source.ParameterConstraints = new List<LcDynamicParameterConstraint>();
      }
      if (source.EntityMap == null)
      {
        source.EntityMap = new Dictionary<string, long>(StringComparer.Ordinal);
      }
      // EntityMap 为空时：用块内元素的 Id 建立 "def:{id}" → id 的默认映射
      if (source.EntityMap.Count == 0)
      {
        if (block?.Elements != null)
        {
          foreach (LcElement element in block.Elements)
            source.EntityMap["def:" + element.Id.ToString()] = element.Id;
        }
      }
      foreach (LcDynamicBlockAction action in source.Actions)
      {
        if (action != null)
        {
          // A missing action id gets a new Guid in format "N", which is 32 hex digits with no
          // hyphens.
          if (string.IsNullOrEmpty(action.Id))
          {
            action.Id = Guid.NewGuid().ToString("N");
          }
          if (action.TargetDefinitionElementIds == null)
          {
            action.TargetDefinitionElementIds = new List<long>();
          }
          // An action with no targets falls back to every distinct element id in the map. For
          // example, a block with elements 1, 2 and 3 makes each untargeted action act on all
          // three. If the map is still empty, the list stays empty. Null actions are skipped.
          if (action.TargetDefinitionElementIds.Count == 0 && source.EntityMap.Count > 0)
            action.TargetDefinitionElementIds = source.EntityMap.Values.Distinct<long>().ToList<long>();
        }
      }
      return source;
    }

    /// <summary>
    /// Adds a parameter for each snapshot whose sanitized id is not defined yet. Existing
    /// parameters are never changed, and when two property names sanitize to the same id, only the
    /// first snapshot creates it.
    /// </summary>
    private static void MergeParametersFromSnapshots(LcDynamicBlockDefinition definition, IReadOnlyList<DwgDynamicPropertySnapshot> snapshots)
    {
      foreach (DwgDynamicPropertySnapshot snapshot in snapshots)
      {
        string id = DwgDynamicImportMapper.SanitizeParameterId(snapshot.PropertyName);
        if (!string.IsNullOrEmpty(id) && !definition.Parameters.Any<LcDynamicBlockParameter>(p => p.Id == id))
          definition.Parameters.Add(DwgDynamicImportMapper.BuildParameterFromSnapshot(id, snapshot));
      }
    }

    /// <summary>根据 dwg 读出的动态参数数值，尝试推出参数类型、默认值等。</summary>
    public static LcDynamicBlockParameter BuildParameterFromSnapshot(string id, DwgDynamicPropertySnapshot snap)
    {
      // DisplayName keeps the trimmed original property name, while Id uses the sanitized form.
      LcDynamicBlockParameter blockParameter = new LcDynamicBlockParameter()
      {
        Id = id,
        DisplayName = string.IsNullOrWhiteSpace(snap.PropertyName) ? id : snap.PropertyName.Trim()
      };
      object rawValue = snap.RawValue;
      // A null value gives a User parameter with default 0.
      if (rawValue == null)
      {
        blockParameter.Kind = LcDynamicParameterKind.User;
        blockParameter.DefaultValue = 0.0;
        return blockParameter;
      }
      // Inference order: a bool gives Flip (1 or 0). A string is tried as a bool, then as a
      // number, and otherwise becomes Visibility with the text as its default. double, float, int
      // and long give Linear. Any other type is tested through its ToString text in the same way
      // as a string.
      switch (rawValue)
      {
        case bool flag:
          blockParameter.Kind = LcDynamicParameterKind.Flip;
          blockParameter.DefaultValue = flag ? 1.0 : 0.0;
          return blockParameter;
        case string str:
          bool strBool;
          // bool.TryParse ignores case, so "True" and "false" become Flip before the numeric test.
          // "1" is not a bool, so it becomes Linear with default 1.
          if (bool.TryParse(str, out strBool))
          {
            blockParameter.Kind = LcDynamicParameterKind.Flip;
            blockParameter.DefaultValue = strBool ? 1.0 : 0.0;
            return blockParameter;
          }
          double strNumber;
          // Invariant culture means "1.5" gives 1.5 on any machine. NumberStyles.Any accepts
          // grouping commas, so "1,500" gives 1500.
          if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out strNumber))
          {
            blockParameter.Kind = LcDynamicParameterKind.Linear;
            blockParameter.DefaultValue = strNumber;
            return blockParameter;
          }
          // Text that is neither a bool nor a number is treated as a visibility state name.
          blockParameter.Kind = LcDynamicParameterKind.Visibility;
          blockParameter.DefaultString = str;
          return blockParameter;
        case double number:
          blockParameter.Kind = LcDynamicParameterKind.Linear;
          blockParameter.DefaultValue = number;
          return blockParameter;
        case float number:
          blockParameter.Kind = LcDynamicParameterKind.Linear;
          blockParameter.DefaultValue = number;
          return blockParameter;
        case int number:
          blockParameter.Kind = LcDynamicParameterKind.Linear;
          blockParameter.DefaultValue = number;
          return blockParameter;
        case long number:
          blockParameter.Kind = LcDynamicParameterKind.Linear;
          blockParameter.DefaultValue = number;
          return blockParameter;
        default:
          // Other types, such as short or decimal, are classified from their ToString text: a
          // short 5 becomes Linear with default 5.
          string text = rawValue.ToString();
          bool textBool;
          if (bool.TryParse(text, out textBool))
          {
            blockParameter.Kind = LcDynamicParameterKind.Flip;
            blockParameter.DefaultValue = textBool ? 1.0 : 0.0;
            return blockParameter;
          }
          double textNumber;
          if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out textNumber))
          {
            blockParameter.Kind = LcDynamicParameterKind.Linear;
            blockParameter.DefaultValue = textNumber;
            return blockParameter;
          }
          blockParameter.Kind = LcDynamicParameterKind.Visibility;
          blockParameter.DefaultString = text;
          return blockParameter;
      }
    }

    /// <summary>
    /// Writes each snapshot's value into the state under its sanitized id, but only for parameters
    /// already in the definition; unmatched names are skipped. Visibility stores text, Flip stores
    /// 1 or 0, and other kinds store a number. A raw value that does not convert leaves the
    /// previous value in place.
    /// </summary>
    private static void ApplySnapshotValuesToState(LcDynamicBlockInstanceState state, LcDynamicBlockDefinition definition, IReadOnlyList<DwgDynamicPropertySnapshot> snapshots)
    {
      // The string dictionary is created on first use with ordinal keys, which matches the
      // case-sensitive id comparison below.
      if (state.StringParameterValues == null)
        state.StringParameterValues = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (DwgDynamicPropertySnapshot snapshot in snapshots)
      {
        string id = DwgDynamicImportMapper.SanitizeParameterId(snapshot.PropertyName);
        if (!string.IsNullOrEmpty(id))
        {
          LcDynamicBlockParameter dynamicBlockParameter = definition?.Parameters?.FirstOrDefault<LcDynamicBlockParameter>(p => p.Id == id);
          if (dynamicBlockParameter != null)
          {
            switch (dynamicBlockParameter.Kind)
            {
              case LcDynamicParameterKind.Visibility:
                // A null raw value is stored as an empty string.
                state.StringParameterValues[id] = DwgDynamicImportMapper.ConvertToString(snapshot.RawValue);
                continue;
              case LcDynamicParameterKind.Flip:
                state.ParameterValues[id] = DwgDynamicImportMapper.ToFlipDouble(snapshot.RawValue);
                continue;
              default:
                double d;
                if (DwgDynamicImportMapper.TryToDouble(snapshot.RawValue, out d))
                {
                  state.ParameterValues[id] = d;
                  continue;
                }
                continue;
            }
          }
        }
      }
    }

    /// <summary>
    /// Copies state values into the reference's parameter set, but only for definition parameters
    /// the set's definition also contains. Visibility is written as a string, Flip as a bool and
    /// other kinds as a double.
    /// </summary>
    private static void SyncParamSetFromState(LcBlockRef blockRef)
    {
      if (blockRef.ParamSet == null || blockRef.Block?.DynamicDefinition == null || blockRef.DynamicInstanceState == null)
        return;
      foreach (LcDynamicBlockParameter parameter in blockRef.Block.DynamicDefinition.Parameters)
      {
        if (!string.IsNullOrEmpty(parameter.Id) && blockRef.ParamSet.Definition.Contains(parameter.Id))
        {
          switch (parameter.Kind)
          {
            case LcDynamicParameterKind.Visibility:
              blockRef.ParamSet.SetValue(parameter.Id, blockRef.DynamicInstanceState.GetStringParameterValue(parameter.Id, blockRef.Block.DynamicDefinition));
              continue;
            case LcDynamicParameterKind.Flip:
              // Stored flip values are 1 or 0, so > 0.5 maps them to true or false; any value
              // above 0.5 counts as on.
              blockRef.ParamSet.SetValue(parameter.Id, blockRef.DynamicInstanceState.GetParameterValue(parameter.Id, blockRef.Block.DynamicDefinition) > 0.5);
              continue;
            default:
              blockRef.ParamSet.SetValue(parameter.Id, blockRef.DynamicInstanceState.GetParameterValue(parameter.Id, blockRef.Block.DynamicDefinition));
              continue;
          }
        }
      }
    }

    private static string ConvertToString(object raw) => raw?.ToString() ?? "";

    /// <summary>
    /// Flip conversion: a bool maps directly, and text is parsed as a bool ("TRUE" gives 1).
    /// Otherwise any number with magnitude above 1e-9 is on, so 2 or -1 give 1 while 0 or 1e-12
    /// give 0. Null and unparseable values give 0.
    /// </summary>
    private static double ToFlipDouble(object raw)
    {
      if (raw is bool flag)
        return flag ? 1.0 : 0.0;
      bool parsedBool;
      if (raw != null && bool.TryParse(raw.ToString(), out parsedBool))
        return parsedBool ? 1.0 : 0.0;
      double d;
      return DwgDynamicImportMapper.TryToDouble(raw, out d) ? (Math.Abs(d) > 1E-09 ? 1.0 : 0.0) : 0.0;
    }

    /// <summary>
    /// Known numeric types convert directly; anything else is parsed from its ToString with
    /// invariant culture. d is 0 when null is passed, and a failed parse also leaves it 0.
    /// </summary>
    private static bool TryToDouble(object raw, out double d)
    {
      d = 0.0;
      if (raw == null)
        return false;
      switch (raw)
      {
        case double number:
          d = number;
          return true;
        case float number:
          d = number;
          return true;
        case int number:
          d = number;
          return true;
        case long number:
          d = number;
          return true;
        default:
          return double.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d);
      }
    }
  }
}
