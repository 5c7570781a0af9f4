/*
 * Propagates a set of changed parameter values through a DriveModel graph and writes the outcome
 * into the elements of one LcDocument. Execute runs fixed phases in order: formulas are evaluated
 * in dependency order, type-switch edges are recorded, dimension-driven reference planes are
 * solved as linear constraint groups, and reporting parameters are read back from the solved
 * positions. It then updates solved plane positions, sketches, element properties, extrusion
 * profiles, linear arrays, nested instances and visibility. Every phase reads and writes one
 * shared PropagationResult, whose ResolvedParameterValues, ResolvedPlanePositions and
 * ResolvedPlaneAxes maps are how later phases see earlier results, so the phases cannot be
 * reordered freely. Only diagnostics prefixed "[Error]" mark the run as failed.
 */
using System;
using System.Collections.Generic;
using AlbeDor.Compatibility;
using AlbeDor.Core.Elements;
using AlbeDor.Core.SketchSolver;
using AlbeDor.MathLib;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// DriveModel 执行引擎。按依赖拓扑顺序传播变更。
    /// 工作流 D → E 的核心：从 Parameter 开始，经 Formula 求值，
    /// 驱动几何约束（Phase 2），更新从动量 RP（Phase 3），
    /// 重建受影响几何（Phase 4）。
    /// </summary>
    public class DriveModelExecutor
    {
        /// <summary>
        /// Document used by every phase to turn a node's ElementId string into a live element;
        /// nested instances get their own executor bound to the block's inner document instead.
        /// </summary>
        private readonly LcDocument _document;

        public DriveModelExecutor(LcDocument document)
        {
            // A null document is rejected at construction, so no later phase checks _document for
            // null.
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// 执行传播：从变更的参数开始，按依赖顺序更新所有受影响的节点和几何。
        /// </summary>
        /// <param name="driveModel">DriveModel（从当前文档获取）。</param>
        /// <param name="changedParameters">参数名 → 新值 的映射。</param>
        /// <returns>传播结果与诊断。</returns>
        public PropagationResult Execute(DriveModel driveModel, Dictionary<string, object> changedParameters)
        {
            // This single result object is threaded through all phases; later phases look up
            // values that earlier phases stored in it, keyed by node id.
            var result = new PropagationResult();
            // With no model or no changed values, nothing runs and nothing is logged: the returned
            // result has no steps or diagnostics and no geometry, arrays or visibility are
            // touched.
            if (driveModel == null || changedParameters == null || changedParameters.Count == 0)
                return result;

            DriveExecLogger.Begin(driveModel, changedParameters);

            // Phase 1: 求值所有 Parameter 节点的 Formula
            EvaluateParameters(driveModel, changedParameters, result);
            DriveExecLogger.LogPhase1Result(result);

            // Phase 1.5: 检测 FamilyType 切换
            DetectTypeSwitches(driveModel, result);

            // Phase 2: 求解几何约束（RP 位置 ← DimensionLabel 引用的参数）
            DriveExecLogger.LogPhase2Before(driveModel, _document);
            // Phase 2 must run after Phase 1 because it reads the dimension values from
            // ResolvedParameterValues, and before Phase 2.5, which measures distances from the
            // plane positions solved here.
            SolveGeometricConstraints(driveModel, result);
            DriveExecLogger.LogPhase2After(driveModel, _document, result);

            // Phase 2.5: 反向读取报告类 Parameter（IsReporting）
            ReadbackReportingParameters(driveModel, result);

            // Phase 3: 将求解结果写回从动 RP + 更新二维草图几何
            DriveExecLogger.LogPhase3Begin(driveModel, _document);
            // Phase 3 consumes ResolvedPlanePositions and ResolvedPlaneAxes, including any
            // readback-driven formula results from Phase 2.5 for property drives, and must precede
            // the Phase 4 profile rebuild that reads the updated sketch curves.
            UpdateDrivenTargets(driveModel, result);
            DriveExecLogger.LogPhase3After(driveModel, _document);

            // Phase 4: 重建受影响几何
            RebuildGeometry(driveModel, result);
            DriveExecLogger.LogPhase4After(driveModel, _document);

            // Phase 5: 阵列成员更新
            UpdateArrays(driveModel, result);

            // Phase 6: 嵌套族实例更新
            UpdateNestedInstances(driveModel, result);

            // Phase 7: 可见性更新
            UpdateVisibility(driveModel, result);

            // 最终结果：仅当存在 Error 级别诊断时失败
            // Warning 是良性的边缘情况（如非 LcRvtExtrude3d 几何），不影响整体成功
            foreach (var d in result.Diagnostics)
            {
                // Success is only ever set to false here, on the first diagnostic starting with
                // "[Error]" (ordinal match); "[Warning]", "[Info]" and "[Phase 3]" entries never
                // affect it, and null entries are skipped.
                if (d != null && d.StartsWith("[Error]", StringComparison.Ordinal))
                {
                    result.Success = false;
                    break;
                }
            }

            DriveExecLogger.End(result);
            return result;
        }

        // ---------- Phase 1: 参数求值 ----------

        private void EvaluateParameters(DriveModel driveModel, Dictionary<string, object> changedParameters,
            PropagationResult result)
        {
            // With no Parameter nodes, Phase 1 stores nothing in ResolvedParameterValues, so every
            // later phase that looks up parameter values finds none.
            var parameterNodes = driveModel.GetNodesByKind(DriveNodeKind.Parameter);
            if (parameterNodes.Count == 0) return;

            // 将外部变更参数写入解析表（按参数名查找 DriveNode）
            var nameToValue = new Dictionary<string, object>(changedParameters, StringComparer.OrdinalIgnoreCase);

            // 对于非变更参数，用默认值（Data["Value"]）或已有值初始化
            var allParamValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Every named Parameter node gets a starting value: the externally supplied one if its
            // name matches case-insensitively, otherwise the parsed Data["Value"]. Changed names
            // with no matching node are logged as steps below but never enter the formula context.
            foreach (var node in parameterNodes)
            {
                if (!string.IsNullOrEmpty(node.Name))
                {
                    object value;
                    allParamValues[node.Name] = nameToValue.TryGetValue(node.Name, out value)
                        ? value
                        : ParseParameterValue(node);
                }
            }

            // 记录所有参数传播步骤
            foreach (var kvp in nameToValue)
            {
                // One "parameter-changed" step per supplied entry, using the caller's key as
                // given, including keys that match no Parameter node.
                result.Steps.Add(new PropagationStep
                {
                    NodeId = "Parameter:" + kvp.Key,
                    Action = "parameter-changed",
                    NewValue = kvp.Value?.ToString()
                });
            }

            // 构建 Parameter → Parameter 公式边
            var formulaEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e => e.Kind == DriveEdgeKind.FormulaDependency));
            // Only FormulaDependency edges whose two ends are both Parameter node ids take part in
            // the ordering; TopologicalSort ignores all others.
            var paramNodeIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(parameterNodes, n => n.NodeId));

            // 拓扑排序确保求值顺序正确
            var sortOrder = TopologicalSort(paramNodeIds, formulaEdges);
            // Kahn's sort leaves out every node it cannot release, which includes nodes only
            // reachable through a cycle, so cycleCount covers both; their formulas are never
            // evaluated and they keep their starting values.
            if (sortOrder.Count < paramNodeIds.Count)
            {
                int cycleCount = paramNodeIds.Count - sortOrder.Count;
                result.Diagnostics.Add($"[Error] Phase 1: Circular formula dependency detected " +
                                      $"({cycleCount} parameter(s) in cycle, skipped).");
            }

            // 按拓扑顺序求值公式
            var ctx = new Flee.PublicTypes.ExpressionContext();
            // Flee expressions can use the built-in types and the static members of System.Math,
            // e.g. a formula such as "Math.Max(Width, 200)".
            ctx.Imports.ImportBuiltinTypes();
            ctx.Imports.AddType(typeof(Math));

            // 设置所有已知参数值
            foreach (var kvp in allParamValues)
            {
                // Parameters whose value is null are not declared as variables, so a formula that
                // references one fails to compile and produces an "[Error]" diagnostic.
                if (kvp.Value != null)
                    ctx.Variables[kvp.Key] = kvp.Value;
            }

            // Topological order guarantees upstream results are already in ctx. Example: A changed
            // to 10, B = "A*2", C = "B+1" with edges A→B and B→C evaluates B to 20, then C to 21.
            foreach (var nodeId in sortOrder)
            {
                var node = driveModel.FindNode(nodeId);
                if (node == null) continue;

                // A parameter with a formula is always recomputed, even if the caller supplied a
                // new value for it: the formula result overwrites the supplied value.
                var formula = node.Data.GetValueOrDefault("Formula", string.Empty);
                if (string.IsNullOrWhiteSpace(formula)) continue;

                try
                {
                    // Each formula is compiled against the current variable set, so the variables
                    // assigned so far in this loop are visible to it.
                    var expr = ctx.CompileDynamic(formula);
                    var evaluated = expr.Evaluate();
                    // Updating both the local table and the context lets downstream formulas in
                    // this loop read the new value, and makes it the value published to the
                    // result.
                    allParamValues[node.Name] = evaluated;
                    ctx.Variables[node.Name] = evaluated;

                    result.Steps.Add(new PropagationStep
                    {
                        NodeId = nodeId,
                        Action = "formula-evaluated",
                        NewValue = evaluated?.ToString()
                    });
                }
                catch (Exception ex)
                {
                    // A failed compile or evaluation leaves the parameter at its starting value
                    // and marks the whole run as failed through the "[Error]" prefix; evaluation
                    // continues with the remaining nodes.
                    result.Diagnostics.Add($"[Error] Formula evaluation failed for '{node.Name}': {ex.Message}");
                }
            }

            // 填充最终参数值到结果
            foreach (var kvp in allParamValues)
            {
                // Result keys are built as "Parameter:" plus the parameter name, so later lookups
                // by edge.FromNodeId or NodeId only hit when node ids follow that same form.
                var nodeId = "Parameter:" + kvp.Key;
                result.ResolvedParameterValues[nodeId] = kvp.Value;
            }
        }

        // ---------- Phase 1.5: FamilyType 切换检测 ----------

        private void DetectTypeSwitches(DriveModel driveModel, PropagationResult result)
        {
            // Every FamilyTypeSwitch edge whose source parameter resolved to a non-empty value is
            // recorded, whether or not that parameter was among the changed ones; only Phase 6c
            // reads TypeSwitches.
            var typeSwitchEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e => e.Kind == DriveEdgeKind.FamilyTypeSwitch));
            foreach (var edge in typeSwitchEdges)
            {
                // 查找该边源参数的值（如果值改变了，认为触发了类型切换）
                if (result.ResolvedParameterValues.TryGetValue(edge.FromNodeId, out var paramValue))
                {
                    var typeValue = paramValue?.ToString();
                    if (!string.IsNullOrEmpty(typeValue))
                    {
                        // The switch is keyed by the target node id, and a later edge to the same
                        // target overwrites an earlier one; the value is the parameter's ToString
                        // text.
                        result.TypeSwitches[edge.ToNodeId] = typeValue;
                        result.Steps.Add(new PropagationStep
                        {
                            NodeId = edge.ToNodeId,
                            Action = "type-switch-detected",
                            NewValue = typeValue
                        });
                    }
                }
            }
        }

        // ---------- Phase 2: 约束求解 ----------

        private void SolveGeometricConstraints(DriveModel driveModel, PropagationResult result)
        {
            // 构建参数值字典：Parameter NodeId → 数值
            var paramValues = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Each DimensionLabel edge copies its source parameter's numeric value onto its target
            // node id; non-numeric values (see TryConvertToDouble) are dropped silently, and a
            // later edge to the same target wins.
            foreach (var edge in System.Linq.Enumerable.Where(driveModel.Edges, e => e.Kind == DriveEdgeKind.DimensionLabel))
            {
                if (result.ResolvedParameterValues.TryGetValue(edge.FromNodeId, out object val) &&
                    TryConvertToDouble(val, out double d))
                {
                    paramValues[edge.ToNodeId] = d;
                }
            }

            // 构建约束系统
            var builder = new LinearConstraintSystemBuilder();
            // The builder groups constraints into systems that each carry a normal and a set of
            // variable node ids; paramValues supplies the known dimension values.
            var system = builder.Build(driveModel, paramValues);
            DriveExecLogger.LogPhase2System(system, driveModel, paramValues);

            // Returning here leaves ResolvedPlanePositions empty, so Phases 2.5, 3, 6b and 6d have
            // no plane coordinates to work with.
            if (system.Groups.Count == 0)
            {
                result.Diagnostics.Add("[Info] Phase 2: No constraint groups found.");
                return;
            }

            // 构建 initialValues：可变量（RP）的当前几何值
            var initialValues = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in system.Groups)
            {
                // Group normals are normalised once so that every coordinate read or written for
                // the group is a signed distance along a unit axis.
                var n = new Vector3(group.NormalX, group.NormalY, group.NormalZ).Normalize();
                foreach (var varNodeId in System.Linq.Enumerable.ToList(group.VariableNodeIds))
                {
                    var node = driveModel.FindNode(varNodeId);
                    if (node == null || string.IsNullOrEmpty(node.ElementId)) continue;
                    if (!long.TryParse(node.ElementId, out long elemId)) continue;
                    var element = _document.GetElementById(elemId);
                    // Initial value is the current origin projected on the group axis, e.g. origin
                    // (0,0,300) with normal (0,0,2) normalises to (0,0,1) and gives 300; variables
                    // whose element is not an LcWorkPlane3d get no initial value.
                    if (element is LcWorkPlane3d wp && wp.WorkPlane?.Origin != null)
                    {
                        // 投影到常数归一化轴后取标量（与 ComputePlaneCoordAlongAxis 等价）
                        initialValues[varNodeId] = wp.WorkPlane.Origin.Dot(n);
                    }
                }
            }

            // 求解
            var solver = new GaussianEliminationSolver();
            // SolveAll solves every group and returns one dictionary of solved coordinates keyed
            // by variable node id, plus a status and diagnostics.
            var solveResult = solver.SolveAll(system, initialValues);
            DriveExecLogger.LogPhase2SolveResult(solveResult);

            // 将求解结果写入组内的所有 RP NodeId（含 alias 解析回代表）
            foreach (var group in system.Groups)
            {
                var n = new Vector3(group.NormalX, group.NormalY, group.NormalZ).Normalize();
                foreach (var varNodeId in System.Linq.Enumerable.ToList(group.VariableNodeIds))
                {
                    // Each solved variable records both its scalar coordinate and the unit axis it
                    // is measured along; Phases 2.5, 3 and 6 need the pair to turn the scalar back
                    // into a position.
                    if (solveResult.Values.TryGetValue(varNodeId, out double planeCoord))
                    {
                        result.ResolvedPlanePositions[varNodeId] = planeCoord;
                        result.ResolvedPlaneAxes[varNodeId] = n;
                    }
                }

                // 把别名节点也指向相同的解（如用户直接约束了非代表 RP）
                if (group.AliasToRepresentative != null && group.AliasToRepresentative.Count > 0)
                {
                    // Aliases are resolved after all variables of this group are written, and they
                    // take this group's axis; an alias whose representative was never solved gets
                    // no entry.
                    foreach (var kvp in group.AliasToRepresentative)
                    {
                        string originalNodeId = kvp.Key;
                        string representativeNodeId = kvp.Value;
                        // The lookup searches the whole ResolvedPlanePositions map, so a
                        // representative solved in an earlier group also resolves here.
                        if (result.ResolvedPlanePositions.TryGetValue(representativeNodeId, out double planeCoord))
                        {
                            result.ResolvedPlanePositions[originalNodeId] = planeCoord;
                            result.ResolvedPlaneAxes[originalNodeId] = n;
                        }
                    }
                }
            }

            // 记录诊断
            foreach (var diag in system.Diagnostics)
            {
                result.Diagnostics.Add(diag);
            }

            foreach (var diag in solveResult.Diagnostics)
            {
                result.Diagnostics.Add(diag);
            }

            // Summary line with the number of solved coordinates (aliases not counted) and the
            // solver status; being "[Info]" it never affects Success.
            result.Diagnostics.Add($"[Info] Phase 2: Solved {solveResult.Values.Count} RP positions, " +
                                  $"status={solveResult.Status}");
        }

        /// <summary>
        /// Phase 2.5: 反向读取报告类 Parameter（Data["IsReporting"]="true"）。
        /// 约束求解完成后，几何状态已知，根据 ReportingReadback 边读取 RP 偏差并写回 Parameter 值，
        /// 再重新评估下游 Formula 边。
        /// 当前支持：2 条 RP 间的 DistancePoints（需 RP 共线于同一轴线）。
        ///
        /// 算法（Phase 2.5）：
        /// 1. 对每条 ReportingReadback 边计算距离 → 写回 Parameter.
        /// 2. 构建下游 DAG：从被改的 Parameter 沿 FormulaDependency 边 BFS 求传递依赖集合。
        /// 3. 拓扑排序后依序求值，更新 ResolvedParameterValues，追加 Steps。
        /// </summary>
        private void ReadbackReportingParameters(DriveModel driveModel, PropagationResult result)
        {
            // Readback runs only if the model has ReportingReadback edges; each edge goes from a
            // constraint node to the Parameter node that receives the measured value.
            var readbackEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e => e.Kind == DriveEdgeKind.ReportingReadback));
            if (readbackEdges.Count == 0) return;

            // 收集本轮实际改动的报告类 Parameter（NodeId → 新值）
            var changedReportingParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var edge in readbackEdges)
            {
                var constraintNode = driveModel.FindNode(edge.FromNodeId);
                var paramNode = driveModel.FindNode(edge.ToNodeId);
                if (constraintNode == null || paramNode == null) continue;
                // Edges whose target is not a Parameter node are skipped without a diagnostic.
                if (paramNode.Kind != DriveNodeKind.Parameter) continue;

                if (!TryComputeReportingValue(constraintNode, result, out double reportingValue, out string diagnostic))
                {
                    if (!string.IsNullOrEmpty(diagnostic))
                        result.Diagnostics.Add(diagnostic);
                    continue;
                }

                // 数值未变化则跳过（避免无意义触发）
                var currentValue = ResolveCurrentParameterValue(paramNode, result);
                // Values within 1e-6 of the current value count as unchanged, so no step is added
                // and no downstream formula is re-evaluated; e.g. current 200.0000004 and measured
                // 200 is skipped.
                if (currentValue.HasValue && Math.Abs(currentValue.Value - reportingValue) < 1e-6)
                    continue;

                // Keyed by parameter name, because ReevaluateFormulasFromReporting needs names
                // both for Flee variables and to rebuild the "Parameter:" node ids.
                changedReportingParams[paramNode.Name] = reportingValue;
                // Stored as a double directly, replacing whatever Phase 1 produced for this
                // parameter, so later phases see the measured value.
                result.ResolvedParameterValues[paramNode.NodeId] = reportingValue;
                result.Steps.Add(new PropagationStep
                {
                    NodeId = paramNode.NodeId,
                    Action = "reporting-readback",
                    NewValue = reportingValue.ToString("G", System.Globalization.CultureInfo.InvariantCulture)
                });
            }

            if (changedReportingParams.Count == 0) return;

            // 重新评估下游 Formula 边
            ReevaluateFormulasFromReporting(driveModel, result, changedReportingParams);
        }

        /// <summary>
        /// 根据 ReportingReadback 约束节点执行读距计算。
        /// 目前支持 DistancePoints，引用两条 RP。
        /// </summary>
        private bool TryComputeReportingValue(DriveNode constraintNode,
            PropagationResult result, out double value, out string diagnostic)
        {
            value = 0;
            diagnostic = null;

            // 读取 Data["RefNodeIds"]，格式 "refA,refB"
            string refsRaw = constraintNode.Data != null && constraintNode.Data.TryGetValue("RefNodeIds", out var r) ? r : null;
            if (string.IsNullOrWhiteSpace(refsRaw))
            {
                diagnostic = "[Warning] Phase 2.5: ReportingReadback skipped for " + constraintNode.NodeId
                           + ": missing 'RefNodeIds'.";
                return false;
            }

            // RefNodeIds is split on commas with blanks trimmed and empties dropped, so "rpA,
            // rpB," yields exactly two refs.
            var refs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(refsRaw.Split(','), s => s.Trim()), s => !string.IsNullOrEmpty(s)));
            // Only the two-point distance case is handled; one ref or three refs produce a warning
            // and no readback.
            if (refs.Count != 2)
            {
                diagnostic = $"[Warning] Phase 2.5: ReportingReadback for {constraintNode.NodeId} " +
                             $"expected 2 refs, got {refs.Count}; skipped.";
                return false;
            }

            // Phase 2 已经把求解结果写回 ResolvedPlanePositions（NodeId → 沿归一化轴的标量坐标）
            bool hasA = result.ResolvedPlanePositions.TryGetValue(refs[0], out double coordA);
            bool hasB = result.ResolvedPlanePositions.TryGetValue(refs[1], out double coordB);
            bool hasAxisA = result.ResolvedPlaneAxes.TryGetValue(refs[0], out Vector3 axisA);
            bool hasAxisB = result.ResolvedPlaneAxes.TryGetValue(refs[1], out Vector3 axisB);

            // Both refs need a coordinate and an axis from Phase 2, which happens only for
            // variables or aliases of a solved constraint group.
            if (!hasA || !hasB || !hasAxisA || !hasAxisB)
            {
                diagnostic = "[Warning] Phase 2.5: ReportingReadback for " + constraintNode.NodeId
                           + ": one or both RPs were not solved by Phase 2 (refs=" + refsRaw + "); skipped.";
                return false;
            }

            // 共线判定：要求两条 RP 共线于同一轴线（点积接近 ±1）
            double dot = axisA.X * axisB.X + axisA.Y * axisB.Y + axisA.Z * axisB.Z;
            // The dot product of the two unit axes must be within 1e-6 of +1 or -1, i.e. both
            // planes are measured along the same line in the same or opposite sense.
            if (Math.Abs(Math.Abs(dot) - 1.0) > 1e-6)
            {
                diagnostic = $"[Warning] Phase 2.5: ReportingReadback for {constraintNode.NodeId}: " +
                             $"refs in different axis groups (dot={dot:G3}); not supported in current stage.";
                return false;
            }

            // 投影到统一轴：axis=A 时，coordB 需要乘以 sign(dot) 转回 A 的方向
            double sign = dot > 0 ? 1.0 : -1.0;
            // For opposite axes the sign flips B's coordinate onto A's axis: axisA (0,0,1), axisB
            // (0,0,-1), coordA 100, coordB -300 gives dot -1, aligned 300, value |300 - 100| =
            // 200.
            double aligned = coordB * sign;
            // The reported distance is always non-negative, independent of which plane lies on
            // which side.
            value = Math.Abs(aligned - coordA);
            return true;
        }

        /// <summary>
        /// 取 Parameter 节点当前值：优先 ResolvedParameterValues（Phase 1 的求值结果），其次 Data["Value"]。
        /// Phase 2.5 写回时使用此方法做相等判定。
        /// </summary>
        private static double? ResolveCurrentParameterValue(DriveNode paramNode,
            PropagationResult result)
        {
            // Phase 1 values may be boxed doubles, other numbers or strings; non-double values go
            // through their invariant text.
            if (result.ResolvedParameterValues.TryGetValue(paramNode.NodeId, out object v) && v != null)
            {
                if (v is double dv) return dv;
                // NumberStyles.Float accepts signs, decimals and exponents but not thousands
                // separators, unlike the NumberStyles.Any parsing used elsewhere, so "1,000" is
                // not read as a number here.
                if (double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                    return parsed;
            }
            string raw;
            // Falls back to the stored default; returning null means "no comparable value", which
            // makes the caller always treat the measurement as a change.
            if (paramNode.Data != null && paramNode.Data.TryGetValue("Value", out raw))
            {
                if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d))
                    return d;
            }
            return null;
        }

        /// <summary>
        /// 在 Phase 2.5 写回报告参数后，沿 FormulaDependency 边重新求值下游 Parameter 节点。
        /// 只在被改参数的传递依赖集合上做拓扑排序，避免无谓的全量求值。
        /// </summary>
        private void ReevaluateFormulasFromReporting(DriveModel driveModel,
            PropagationResult result, Dictionary<string, double> changedReportingParams)
        {
            var formulaEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e => e.Kind == DriveEdgeKind.FormulaDependency));

            // 构建下游邻接表  from → to
            var downstream = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Adjacency list from each FormulaDependency source to its targets; it uses ordinal,
            // case-sensitive node ids, unlike the case-insensitive name tables.
            foreach (var e in formulaEdges)
            {
                if (!downstream.TryGetValue(e.FromNodeId, out var list))
                {
                    list = new List<string>();
                    downstream[e.FromNodeId] = list;
                }
                list.Add(e.ToNodeId);
            }

            // BFS：从被改的 Parameter NodeId 出发收集所有下游 Parameter NodeId
            var affected = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            foreach (var kvp in changedReportingParams)
            {
                // Start nodes are rebuilt from names, so a reporting parameter whose NodeId is not
                // exactly "Parameter:" plus its name starts no traversal.
                string paramNodeId = "Parameter:" + kvp.Key;
                if (downstream.TryGetValue(paramNodeId, out var list))
                {
                    foreach (var next in list)
                        queue.Enqueue(next);
                }
            }
            while (queue.Count > 0)
            {
                var nodeId = queue.Dequeue();
                // The visited check stops the traversal from looping on formula cycles; the
                // changed parameters themselves are only added if some edge leads back to them.
                if (!affected.Add(nodeId)) continue;
                if (downstream.TryGetValue(nodeId, out var next))
                {
                    foreach (var x in next)
                        queue.Enqueue(x);
                }
            }

            if (affected.Count == 0) return;

            // 构建参数当前值字典（按名称查找，供 Formula 求值取变量）
            var allParamValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Variables start from the latest resolved values (Phase 1 plus readback) and fall
            // back to Data["Value"] parsing for parameters with no resolved value or a null value.
            foreach (var node in driveModel.GetNodesByKind(DriveNodeKind.Parameter))
            {
                if (string.IsNullOrEmpty(node.Name)) continue;
                if (result.ResolvedParameterValues.TryGetValue(node.NodeId, out object v) && v != null)
                    allParamValues[node.Name] = v;
                else
                    allParamValues[node.Name] = ParseParameterValue(node);
            }
            // 覆盖被改的报告参数（必须最后设，确保下游读到新值）
            foreach (var kvp in changedReportingParams)
                allParamValues[kvp.Key] = kvp.Value;

            // 拓扑排序（仅限 affected 子集）
            var ctx = new Flee.PublicTypes.ExpressionContext();
            ctx.Imports.ImportBuiltinTypes();
            ctx.Imports.AddType(typeof(Math));
            foreach (var kvp in allParamValues)
            {
                if (kvp.Value != null)
                    ctx.Variables[kvp.Key] = kvp.Value;
            }

            // Sorting only the affected ids drops edges coming from outside the set, so nodes fed
            // only by the changed reporting parameters start with in-degree zero; nodes caught in
            // a cycle are left out of the order.
            var sortOrder = TopologicalSort(System.Linq.Enumerable.ToList(affected), formulaEdges);
            // Keeps only affected ids in sort order; orderedAffected.Count is what the summary
            // reports as re-evaluated formulas.
            var orderedAffected = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(sortOrder, id => affected.Contains(id)));

            foreach (var nodeId in orderedAffected)
            {
                var node = driveModel.FindNode(nodeId);
                if (node == null) continue;

                // 防止二次读距递归：被改的报告参数同时又是下游报告参数时，停止深入
                if (node.Data != null && node.Data.TryGetValue("IsReporting", out var isReportingText)
                    && string.Equals(isReportingText, bool.TrueString, StringComparison.OrdinalIgnoreCase))
                {
                    // A downstream node flagged IsReporting ("true" in any letter case) is not
                    // recomputed here, so one readback never triggers a second readback chain
                    // within the same run.
                    result.Diagnostics.Add($"[Warning] Phase 2.5: Downstream formula parameter " +
                                          $"'{node.Name}' is itself a reporting parameter; secondary " +
                                          $"readback chain stopped to avoid recursion.");
                    continue;
                }

                var formula = node.Data.GetValueOrDefault("Formula", string.Empty);
                if (string.IsNullOrWhiteSpace(formula)) continue;

                try
                {
                    // Same Flee context setup as Phase 1, so formulas behave identically on
                    // re-evaluation.
                    var expr = ctx.CompileDynamic(formula);
                    var evaluated = expr.Evaluate();
                    ctx.Variables[node.Name] = evaluated;
                    allParamValues[node.Name] = evaluated;
                    // Unlike Phase 1, which publishes values only at the end, each re-evaluated
                    // value is written to the result immediately, overwriting the Phase 1 value.
                    result.ResolvedParameterValues[node.NodeId] = evaluated;
                    result.Steps.Add(new PropagationStep
                    {
                        NodeId = node.NodeId,
                        Action = "formula-reevaluated-after-readback",
                        NewValue = evaluated?.ToString()
                    });
                }
                catch (Exception ex)
                {
                    result.Diagnostics.Add($"[Error] Phase 2.5: Formula re-evaluation failed for " +
                                          $"'{node.Name}': {ex.Message}");
                }
            }

            // Reported as "[Info]"; only individual formula failures above add "[Error]" entries.
            result.Diagnostics.Add($"[Info] Phase 2.5: Readback updated {changedReportingParams.Count} " +
                                  $"reporting param(s); re-evaluated {orderedAffected.Count} downstream formula(s).");
        }

        // ---------- Phase 3: 从动量更新 ----------

        /// <summary>
        /// 将求解后的几何量应用到：
        ///   1) 二维草图（LcArc2d / LcLine2d）几何 —— 含 landing 场景的 plane-intersection 重建
        ///   2) 从动 RP（LcWorkPlane3d.WorkPlane.Origin）
        ///   3) DriveEdge.ParameterDrivesProperty 项目属性
        /// </summary>
        private void UpdateDrivenTargets(DriveModel driveModel, PropagationResult result)
        {
            // Phase 3.2: 先更新从动 RP 的 Origin（草图求解需要读取 GridPlane 状态）
            ApplyResolvedPlanePositions(driveModel, result);

            // Phase 3.1: 二维草图求解（含 RefNodeIds landing 重建）
            UpdateSketchGeometry(driveModel, result);

            // Phase 3.3: 属性驱动
            ApplyPropertyDrives(driveModel, result);
        }

        /// <summary>
        /// 构建 SketchProblem 并用 LM 求解器迭代求解，把求解后的二维坐标写回 Sketch_n 几何曲线。
        /// 优先使用新的 SketchSolver 层；当草图无几何驱动约束时保持几何不变。
        /// </summary>
        private void UpdateSketchGeometry(DriveModel driveModel, PropagationResult result)
        {
            // The builder receives the solved plane coordinates and axes so sketch problems can
            // reference the moved reference planes.
            var problemBuilder = new SketchProblemBuilder(_document, driveModel,
                result.ResolvedPlanePositions, result.ResolvedPlaneAxes);
            var problems = problemBuilder.BuildAll();
            DriveExecLogger.LogSketchProblems(problems);

            if (problems.Count == 0)
                return;

            var solver = new LMSolver();
            var applier = new SketchResultApplier();
            var solverOpt = new SolverOptions { VerboseDiagnostics = false };

            foreach (var problem in problems)
            {
                // Problems with no free parameters or no equations are skipped entirely: no solve,
                // no step and no geometry change.
                if (problem.Context.FreeParameterCount == 0 || problem.Context.EquationCount == 0)
                {
                    DriveExecLogger.LogSketchProblemSkipped(problem);
                    continue;
                }

                DriveExecLogger.LogSketchProblemBefore(problem);
                DriveExecLogger.LogSketchProblemConstraints(problem);
                // Each problem is solved independently with the same options; statuses other than
                // the three handled below leave the sketch geometry unchanged but still add a step
                // and diagnostics.
                var solveResult = solver.Solve(problem.Context, solverOpt);
                DriveExecLogger.LogSketchProblemAfter(problem, solveResult);

                result.Steps.Add(new PropagationStep
                {
                    NodeId = problem.GeometryHostNodeId,
                    Action = "sketch-solved",
                    NewValue = $"status={solveResult.Status}, iters={solveResult.Iterations}, |r|={solveResult.FinalError:E3}"
                });

                foreach (var d in solveResult.Diagnostics)
                {
                    // Solver diagnostics are prefixed "[Phase 3]", so even error-like solver
                    // messages never flip Success.
                    result.Diagnostics.Add($"[Phase 3] {problem.GeometryHostNodeId}: {d}");
                }

                // Underconstrained results are applied too: the solver's chosen values for the
                // free parameters are written back.
                if (solveResult.Status == SolveStatus.Converged
                    || solveResult.Status == SolveStatus.Underconstrained)
                {
                    applier.Apply(problem);
                    DriveExecLogger.LogSketchProblemApplied(problem);
                }
                else if (solveResult.Status == SolveStatus.Overconstrained)
                {
                    // 超约束时仍应用最小二乘解（Gauss-Newton 最小二乘解）
                    result.Diagnostics.Add($"[Phase 3] {problem.GeometryHostNodeId}: overconstrained, "
                        + $"applying least-squares solution");
                    applier.Apply(problem);
                    DriveExecLogger.LogSketchProblemApplied(problem);
                }
            }
        }

        /// <summary>
        /// Moves each solved reference plane along its axis to the solved coordinate; only
        /// LcWorkPlane3d elements with a WorkPlane are moved, other nodes are skipped.
        /// </summary>
        private void ApplyResolvedPlanePositions(DriveModel driveModel, PropagationResult result)
        {
            foreach (var kvp in result.ResolvedPlanePositions)
            {
                var planeNodeId = kvp.Key;
                var planeCoord = kvp.Value;
                var rpNode = driveModel.FindNode(planeNodeId);
                if (rpNode == null || string.IsNullOrEmpty(rpNode.ElementId)) continue;
                if (!long.TryParse(rpNode.ElementId, out long elemId)) continue;
                var element = _document.GetElementById(elemId);
                if (!(element is LcWorkPlane3d wpElem) || wpElem.WorkPlane == null) continue;

                // Axes from Phase 2 win; otherwise the NormalX/Y/Z node data is used, and a node
                // without normal data reads as a zero vector and is skipped by the length check.
                var normal = result.ResolvedPlaneAxes.TryGetValue(planeNodeId, out Vector3 n)
                    ? n : ReadNormal(rpNode);
                if (normal.Length() < 1e-9) continue;
                normal = normal.Normalize();

                // Example: origin (5,0,100), unit normal (0,0,1), solved coordinate 250 gives
                // current 100, delta 150 and new origin (5,0,250); components perpendicular to the
                // normal never change.
                double currentCoord = wpElem.WorkPlane.Origin.Dot(normal);
                double delta = planeCoord - currentCoord;
                if (Math.Abs(delta) < 1e-9) continue;

                // Deltas under 1e-9 are skipped above, so an already-positioned plane produces no
                // step.
                var shift = normal * delta;
                wpElem.WorkPlane.Origin = wpElem.WorkPlane.Origin + shift;
                wpElem.WorkPlane = wpElem.WorkPlane;

                result.Steps.Add(new PropagationStep
                {
                    NodeId = planeNodeId,
                    Action = "plane-position-applied",
                    OldValue = currentCoord.ToString("G"),
                    NewValue = planeCoord.ToString("G")
                });
            }
        }

        /// <summary>
        /// Pushes resolved parameter values into element properties named by each
        /// ParameterDrivesProperty edge's Data["PropertyName"].
        /// </summary>
        private void ApplyPropertyDrives(DriveModel driveModel, PropagationResult result)
        {
            var drivePropEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges,
                e => e.Kind == DriveEdgeKind.ParameterDrivesProperty));

            foreach (var edge in drivePropEdges)
            {
                // Parameters with no resolved value drive nothing; those are usually parameters
                // missing from Phase 1 or nodes whose id does not follow the "Parameter:" form.
                if (!result.ResolvedParameterValues.TryGetValue(edge.FromNodeId, out object val)) continue;

                var propNode = driveModel.FindNode(edge.ToNodeId);
                if (propNode == null || string.IsNullOrEmpty(propNode.ElementId)) continue;

                // A missing edge Data or empty PropertyName silently skips the edge.
                var propName = edge.Data?.GetValueOrDefault("PropertyName", "") ?? "";
                if (string.IsNullOrEmpty(propName)) continue;

                if (!long.TryParse(propNode.ElementId, out long elemId)) continue;
                var element = _document.GetElementById(elemId);
                if (element == null) continue;

                // The target element must exist in this executor's document; unparsable ids and
                // missing elements are skipped without a diagnostic.
                ApplyPropertyValue(element, propName, val, result, edge.ToNodeId);
            }
        }

        /// <summary>
        /// Dispatches by element type; only LcRvtExtrude3d has property handling, every other type
        /// gets a warning and keeps its values.
        /// </summary>
        private void ApplyPropertyValue(LcElement element, string propertyName, object value,
            PropagationResult result, string nodeId)
        {
            // LcRvtExtrude3d：起始/结束偏移
            if (element is LcRvtExtrude3d extrude)
            {
                ApplyExtrudePropertyValue(extrude, propertyName, value, result, nodeId);
                return;
            }

            result.Diagnostics.Add($"[Warning] Property drive for {nodeId} type={element.GetType().Name} " +
                                  $"property='{propertyName}' not yet implemented; expected element types covered: LcRvtExtrude3d. " +
                                  $"Value ignored.");
        }

        /// <summary>
        /// Property names accept two aliases each: StartOffset and BottomOffset both set
        /// BottomOffset, EndOffset and TopOffset both set TopOffset.
        /// </summary>
        private static void ApplyExtrudePropertyValue(LcRvtExtrude3d extrude, string propertyName, object value,
            PropagationResult result, string nodeId)
        {
            switch (propertyName)
            {
                case "StartOffset":
                case "BottomOffset":
                    // A value that cannot be converted to double leaves the offset unchanged, with
                    // no step and no diagnostic.
                    if (!TryConvertToDouble(value, out double so)) break;
                    extrude.BottomOffset = so;
                    result.Steps.Add(new PropagationStep { NodeId = nodeId, Action = "property-applied", NewValue = $"BottomOffset={so}" });
                    break;
                case "EndOffset":
                case "TopOffset":
                    if (!TryConvertToDouble(value, out double eo)) break;
                    extrude.TopOffset = eo;
                    result.Steps.Add(new PropagationStep { NodeId = nodeId, Action = "property-applied", NewValue = $"TopOffset={eo}" });
                    break;
                // Material is recognised but only reported; unknown names get a separate warning
                // naming the property.
                case "Material":
                    result.Diagnostics.Add($"[Warning] Material property drive for {nodeId} not yet implemented; value ignored.");
                    break;
                default:
                    result.Diagnostics.Add($"[Warning] Unknown property '{propertyName}' for Extrude {nodeId}; value ignored.");
                    break;
            }
        }

        // ---------- Phase 4: 几何重建 ----------

        private void RebuildGeometry(DriveModel driveModel, PropagationResult result)
        {
            // Only GeometryHost nodes bound to an LcRvtExtrude3d are rebuilt; all others are
            // collected per geometry kind for one aggregated warning each.
            var geomNodes = driveModel.GetNodesByKind(DriveNodeKind.GeometryHost);
            // 跳过类型统计：按 GeometryKind 字段（与 CreateGeometryHostNode 写入的一致）
            var skippedByType = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in geomNodes)
            {
                if (string.IsNullOrEmpty(node.ElementId)) continue;
                if (!long.TryParse(node.ElementId, out long elemId)) continue;
                var element = _document.GetElementById(elemId);
                if (!(element is LcRvtExtrude3d extrude))
                {
                    // The kind label prefers Data["GeometryKind"], then the element's runtime type
                    // name, then "Unknown" when the id resolves to no element.
                    string geomKind = node.Data != null && node.Data.TryGetValue("GeometryKind", out var gk) && !string.IsNullOrEmpty(gk)
                        ? gk
                        : (element?.GetType().Name ?? "Unknown");
                    if (!skippedByType.TryGetValue(geomKind, out var ids))
                    {
                        ids = new List<string>();
                        skippedByType[geomKind] = ids;
                    }
                    ids.Add(node.NodeId);
                    continue;
                }

                // Extrusions without a sketch or with no sketch curves are left as they are and
                // reported as "[Info]".
                if (extrude.Sketch == null || extrude.Sketch.CurveElementIds.Count == 0)
                {
                    result.Diagnostics.Add($"[Info] Geometry {node.NodeId}: no Sketch or empty CurveElementIds, skipping rebuild.");
                    continue;
                }

                // RebuildProfile reads the document's sketch curves, which Phase 3 has already
                // updated, so a changed dimension shows up in the extrusion here.
                bool ok = extrude.RebuildProfile(_document);
                result.Steps.Add(new PropagationStep
                {
                    NodeId = node.NodeId,
                    Action = ok ? "geometry-rebuilt" : "geometry-rebuild-failed",
                    NewValue = $"sketchCurves={extrude.Sketch.CurveElementIds.Count}"
                });
                // Rebuild failures are warnings, so a failed rebuild alone does not make Execute
                // report failure.
                if (!ok)
                    result.Diagnostics.Add($"[Warning] Failed to rebuild geometry {node.NodeId}.");
            }

            // Phase 4.2: 跳过类型收集后聚合报告（产品要求：仅聚合，不修改 RebuildProfile）
            foreach (var kvp in skippedByType)
            {
                result.Diagnostics.Add(
                    $"[Warning] Phase 4: rebuild not yet supported for GeometryKind='{kvp.Key}' " +
                    $"({kvp.Value.Count} node(s)); current support: Extrusion. " +
                    $"Affected: [{string.Join(",", kvp.Value)}]");
            }

            // Phase 4.3: BooleanOperation 不重执行说明
            // 当前架构：cut/join element 并存；DriveEngine 不直接修改形状，
            // 形状生成由专职布尔流程负责
            var booleanNodes = driveModel.GetNodesByKind(DriveNodeKind.BooleanOperation);
            // Boolean nodes are listed by id in a single warning; their cut or join results are
            // not recomputed by this executor.
            if (booleanNodes.Count > 0)
            {
                result.Diagnostics.Add(
                    $"[Warning] Phase 4: BooleanOperation re-execution not yet implemented " +
                    $"({booleanNodes.Count} node(s) found): [{string.Join(",", System.Linq.Enumerable.Select(booleanNodes, n => n.NodeId))}]; " +
                    $"cut/join relations will not refresh.");
            }
        }

        // ---------- Phase 5: 阵列更新 ----------

        private void UpdateArrays(DriveModel driveModel, PropagationResult result)
        {
            // Linear arrays are processed first; radial arrays are only counted and reported
            // afterwards.
            var arrayNodes = driveModel.GetNodesByKind(DriveNodeKind.LinearArray);
            if (arrayNodes.Count == 0) return;

            // 按顺序处理每个阵列节点
            foreach (var arrayNode in arrayNodes)
            {
                UpdateLinearArray(driveModel, arrayNode, result);
            }

            // 处理径向阵列（当前仅诊断）
            var radialArrays = driveModel.GetNodesByKind(DriveNodeKind.RadialArray);
            if (radialArrays.Count > 0)
            {
                result.Diagnostics.Add($"[Info] Phase 5: Radial array not yet implemented ({radialArrays.Count} found).");
            }
        }

        /// <summary>
        /// Recomputes one linear array's count, spacing and direction from its labelled parameters,
        /// then regenerates its members.
        /// </summary>
        private void UpdateLinearArray(DriveModel driveModel, DriveNode arrayNode, PropagationResult result)
        {
            if (string.IsNullOrEmpty(arrayNode.ElementId)) return;
            if (!long.TryParse(arrayNode.ElementId, out long elemId)) return;

            var element = _document.GetElementById(elemId);
            if (!(element is LcLinearArray3 linearArray))
            {
                result.Diagnostics.Add($"[Warning] Phase 5: Array node {arrayNode.NodeId} element is not LcLinearArray3.");
                return;
            }

            // Null count or spacing means no parameter drives that value; the nulls are passed on
            // to Set unchanged.
            int? newCount = null;
            double? newSpacing = null;
            Vector3 direction = null;

            // Only the first ArrayCountLabel edge into this array is used if there are several;
            // the same holds for spacing.
            var countEdge = System.Linq.Enumerable.FirstOrDefault(driveModel.Edges, e =>
                e.ToNodeId == arrayNode.NodeId && e.Kind == DriveEdgeKind.ArrayCountLabel);
            if (countEdge != null &&
                result.ResolvedParameterValues.TryGetValue(countEdge.FromNodeId, out object cv) &&
                TryConvertToDouble(cv, out double countVal))
            {
                // Count is rounded with Math.Round's default to-even rule: 3.6 becomes 4, 2.5
                // becomes 2 and 3.5 becomes 4.
                newCount = (int)Math.Round(countVal);
            }

            var spacingEdge = System.Linq.Enumerable.FirstOrDefault(driveModel.Edges, e =>
                e.ToNodeId == arrayNode.NodeId && e.Kind == DriveEdgeKind.ArraySpacingLabel);
            if (spacingEdge != null &&
                result.ResolvedParameterValues.TryGetValue(spacingEdge.FromNodeId, out object sv) &&
                TryConvertToDouble(sv, out double spacingVal))
            {
                newSpacing = spacingVal;
            }

            // 方向确定策略：
            // 1. Data 中显式指定 DirectionX/Y/Z 优先
            // 2. 与阵列产生的成员 BlockRef 共线时推断
            // 3. 退化路径：保留已存在方向
            double dirX = ParseDouble(arrayNode.Data, "DirectionX");
            double dirY = ParseDouble(arrayNode.Data, "DirectionY");
            double dirZ = ParseDouble(arrayNode.Data, "DirectionZ");
            // An explicit DirectionX/Y/Z vector is used when its squared length exceeds 1e-9;
            // missing or unparsable components read as 0.
            if (dirX * dirX + dirY * dirY + dirZ * dirZ > 1e-9)
            {
                direction = new Vector3(dirX, dirY, dirZ).Normalize();
            }

            if (direction == null)
            {
                // 通过 ArrayGeneratesMembers 推断：取阵列成员两两位置差得到方向
                var memberEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges,
                    e => e.FromNodeId == arrayNode.NodeId && e.Kind == DriveEdgeKind.ArrayGeneratesMembers));
                // Inference uses the first two member edges in edge order and needs both to
                // resolve to LcBlockRef3 elements.
                if (memberEdges.Count >= 2)
                {
                    var a = driveModel.FindNode(memberEdges[0].ToNodeId);
                    var b = driveModel.FindNode(memberEdges[1].ToNodeId);
                    if (a != null && b != null &&
                        long.TryParse(a.ElementId, out long ea) &&
                        long.TryParse(b.ElementId, out long eb))
                    {
                        var ea2 = _document.GetElementById(ea);
                        var eb2 = _document.GetElementById(eb);
                        if (ea2 is LcBlockRef3 br1 && eb2 is LcBlockRef3 br2)
                        {
                            var p1 = br1.Transform3d?.Position ?? new Vector3();
                            var p2 = br2.Transform3d?.Position ?? new Vector3();
                            // Example: members at (0,0,0) and (0,600,0) give diff (0,600,0) and
                            // direction (0,1,0); members closer than 1e-6 leave direction null and
                            // trigger the fallback.
                            var diff = p2 - p1;
                            if (diff.Length() > 1e-6) direction = diff.Normalize();
                        }
                    }
                    // When the inferred direction fails, the array's current direction is kept, or
                    // the X axis when it has none, and a warning is added.
                    if (direction == null)
                    {
                        direction = linearArray.Direction ?? Vector3.XAxis;
                        result.Diagnostics.Add($"[Warning] Phase 5: Array {arrayNode.NodeId} direction fallback to existing or X-axis.");
                    }
                }
                else
                {
                    direction = linearArray.Direction ?? Vector3.XAxis;
                    result.Diagnostics.Add($"[Warning] Phase 5: Array {arrayNode.NodeId} has no direction in Data " +
                                          $"and only {memberEdges.Count} member edge(s); falling back to existing or X-axis direction.");
                }
            }

            int oldCount = linearArray.Count;
            double oldSpacing = linearArray.Spacing;

            // Direction is non-null on every path reaching this call; Regen then rebuilds the
            // members from the new settings.
            linearArray.Set(newCount, newSpacing, direction);
            linearArray.Regen();

            // NewCount falls back to the old count when no count parameter drives the array, so an
            // unchanged array records equal old and new counts.
            var change = new ArrayMemberChange { OldCount = oldCount, NewCount = newCount.GetValueOrDefault(oldCount) };
            result.ArrayChanges[arrayNode.NodeId] = change;

            result.Steps.Add(new PropagationStep
            {
                NodeId = arrayNode.NodeId,
                Action = "array-updated",
                OldValue = $"count={oldCount}, spacing={oldSpacing:G}",
                NewValue = $"count={newCount.GetValueOrDefault(oldCount)}, spacing={newSpacing.GetValueOrDefault(oldSpacing):G}"
            });
        }

        // ---------- Phase 6: 嵌套族更新 ----------

        private void UpdateNestedInstances(DriveModel driveModel, PropagationResult result)
        {
            var nestedNodes = driveModel.GetNodesByKind(DriveNodeKind.NestedInstance);
            if (nestedNodes.Count == 0) return;

            foreach (var nestedNode in nestedNodes)
            {
                // Each nested node runs the sub-phases in order: injection, positioning, type
                // switch report, deformation and internal rebuild, all writing into one
                // NestedInstanceUpdate.
                var update = new NestedInstanceUpdate { InstanceNodeId = nestedNode.NodeId };

                // Phase 6a: 参数注入
                InjectNestedParameters(driveModel, nestedNode, update, result);

                // Phase 6b: 定位求解
                SolveNestedPosition(driveModel, nestedNode, update, result);

                // Phase 6c: 类型切换
                if (result.TypeSwitches.TryGetValue(nestedNode.NodeId, out var switchValue))
                {
                    // LcBlockRef3 当前不暴露 Block 字段，完整支持需要在 Phase 7 扩展宿主签名适配机制
                    result.Diagnostics.Add($"[Warning] Phase 6c: FamilyType switch for {nestedNode.NodeId} " +
                                          $"→ {switchValue} not yet applied to LcBlockRef3 " +
                                          $"(Block reassignment unsupported in current data model).");
                }

                // Phase 6d: 形变尺寸注入
                HandleNestedDeformation(driveModel, nestedNode, update, result);

                // Phase 6e: 内部几何重建
                RebuildNestedInternal(driveModel, nestedNode, update, result);

                // The update record is stored even if no sub-phase changed anything, keyed by the
                // nested node id.
                result.NestedUpdates[nestedNode.NodeId] = update;
            }
        }

        /// <summary>
        /// Copies resolved parameter values onto the nested instance under the name from each
        /// ParameterToNested edge's Data["NestedParamName"].
        /// </summary>
        private void InjectNestedParameters(DriveModel driveModel, DriveNode nestedNode,
            NestedInstanceUpdate update, PropagationResult result)
        {
            var paramEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e =>
                e.ToNodeId == nestedNode.NodeId && e.Kind == DriveEdgeKind.ParameterToNested));
            if (paramEdges.Count == 0) return;

            LcBlockRef3 blockRef = null;
            if (!string.IsNullOrEmpty(nestedNode.ElementId) &&
                long.TryParse(nestedNode.ElementId, out long elemId))
            {
                // A missing or non-LcBlockRef3 element still lets the values be collected in
                // update.InjectedParameters; they are only not written to ParamSet.
                blockRef = _document.GetElementById(elemId) as LcBlockRef3;
            }

            foreach (var edge in paramEdges)
            {
                if (!result.ResolvedParameterValues.TryGetValue(edge.FromNodeId, out object val)) continue;
                var paramName = edge.Data?.GetValueOrDefault("NestedParamName", "") ?? "";
                if (string.IsNullOrEmpty(paramName)) continue;

                // A later edge with the same nested name overwrites the earlier value.
                update.InjectedParameters[paramName] = val;

                // 写入 ParamSet（如果已存在）
                if (blockRef?.ParamSet != null)
                    blockRef.ParamSet[paramName] = val;

                result.Steps.Add(new PropagationStep
                {
                    NodeId = nestedNode.NodeId,
                    Action = "parameter-injected",
                    NewValue = $"{paramName}={val}"
                });
            }
        }

        /// <summary>
        /// Moves a nested LcBlockRef3 so that its position lies at each aligned reference plane's
        /// solved coordinate plus an optional offset.
        /// </summary>
        private void SolveNestedPosition(DriveModel driveModel, DriveNode nestedNode,
            NestedInstanceUpdate update, PropagationResult result)
        {
            var alignEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e =>
                e.ToNodeId == nestedNode.NodeId && e.Kind == DriveEdgeKind.AlignmentToPosition));
            if (alignEdges.Count == 0) return;

            if (string.IsNullOrEmpty(nestedNode.ElementId) ||
                !long.TryParse(nestedNode.ElementId, out long elemId)) return;

            var blockRef = _document.GetElementById(elemId) as LcBlockRef3;
            if (blockRef == null) return;

            var currentPos = blockRef.Transform3d?.Position ?? new Vector3();
            // Working on a clone keeps currentPos as the original for the final distance check and
            // the OldValue text.
            var newPos = currentPos.Clone();

            bool changed = false;
            foreach (var ae in alignEdges)
            {
                // Only planes solved in Phase 2 can position an instance; unsolved alignments are
                // ignored.
                if (!result.ResolvedPlanePositions.TryGetValue(ae.FromNodeId, out double planeCoord)) continue;

                // RP 法线：优先来自 ResolvedPlaneAxes，否则读取节点数据
                Vector3 n;
                if (result.ResolvedPlaneAxes.TryGetValue(ae.FromNodeId, out Vector3 resolvedAxis))
                {
                    n = resolvedAxis;
                }
                else
                {
                    var rpNode = driveModel.FindNode(ae.FromNodeId);
                    if (rpNode == null) continue;
                    n = ReadNormal(rpNode);
                    if (n.Length() < 1e-9) continue;
                    n = n.Normalize();
                }

                double offset = 0;
                // Offset is parsed with NumberStyles.Any and the invariant culture; an unparsable
                // value leaves offset at 0.
                if (ae.Data != null && ae.Data.TryGetValue("Offset", out string off))
                    double.TryParse(off, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out offset);

                // Example: position (0,0,10), normal (0,0,1), plane at 100, offset 20 gives target
                // 120, shift (0,0,110) and new position (0,0,120). Edges are applied in turn, so a
                // later plane whose normal is not perpendicular can move the result again.
                double targetCoord = planeCoord + offset;
                double currentCoord = newPos.Dot(n);
                var shift = n * (targetCoord - currentCoord);
                newPos += shift;
                changed = true;
            }

            // The element is written only when the total move exceeds 1e-6, so re-running with
            // unchanged planes adds no step.
            if (changed && (newPos - currentPos).Length() > 1e-6)
            {
                update.NewPosition = newPos;
                // An instance without a transform gets a new Transform3d built from four null
                // arguments before its position is set.
                if (blockRef.Transform3d == null)
                    blockRef.Transform3d = new Transform3d(null, null, null, null);
                blockRef.Transform3d.Position = newPos;
                blockRef.Transform3d = blockRef.Transform3d;

                result.Steps.Add(new PropagationStep
                {
                    NodeId = nestedNode.NodeId,
                    Action = "nested-position-updated",
                    OldValue = $"({currentPos.X:G},{currentPos.Y:G},{currentPos.Z:G})",
                    NewValue = $"({newPos.X:G},{newPos.Y:G},{newPos.Z:G})"
                });
            }
        }

        /// <summary>
        /// Feeds plane-to-plane distances into nested parameters; e.g. RP1 at 0 and RP2 at 450
        /// inject 450 under NestedParamName.
        /// </summary>
        private void HandleNestedDeformation(DriveModel driveModel, DriveNode nestedNode,
            NestedInstanceUpdate update, PropagationResult result)
        {
            var deformEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges, e =>
                e.ToNodeId == nestedNode.NodeId && e.Kind == DriveEdgeKind.NestedDeformation));
            if (deformEdges.Count == 0) return;

            // 依赖 AlignmentToPosition 已解析的 RP 坐标差计算 Depth
            // 应在 Phase 6b 之后调用以确保 ResolvedPlanePositions 已填充
            foreach (var de in deformEdges)
            {
                var paramName = de.Data?.GetValueOrDefault("NestedParamName", "") ?? "";
                var rp1Id = de.Data?.GetValueOrDefault("RP1NodeId", "") ?? "";
                var rp2Id = de.Data?.GetValueOrDefault("RP2NodeId", "") ?? "";
                if (string.IsNullOrEmpty(paramName) || string.IsNullOrEmpty(rp1Id) || string.IsNullOrEmpty(rp2Id))
                    continue;

                // Both planes must have been solved in Phase 2; otherwise the edge adds nothing.
                if (result.ResolvedPlanePositions.TryGetValue(rp1Id, out double coord1) &&
                    result.ResolvedPlanePositions.TryGetValue(rp2Id, out double coord2))
                {
                    // The depth only goes into update.InjectedParameters, not into the block's
                    // ParamSet, and overwrites a value of the same name injected in Phase 6a.
                    double depthValue = Math.Abs(coord2 - coord1);
                    update.InjectedParameters[paramName] = depthValue;
                    result.Steps.Add(new PropagationStep
                    {
                        NodeId = nestedNode.NodeId,
                        Action = "nested-deformation",
                        NewValue = $"{paramName}={depthValue:G}"
                    });
                }
            }
        }

        /// <summary>
        /// Re-drives the nested block's own DriveModel with everything injected for this instance,
        /// so its inner geometry follows the outer parameters.
        /// </summary>
        private void RebuildNestedInternal(DriveModel driveModel, DriveNode nestedNode,
            NestedInstanceUpdate update, PropagationResult result)
        {
            // Nothing is rebuilt when neither injection nor deformation produced a value.
            if (update.InjectedParameters.Count == 0) return;

            if (string.IsNullOrEmpty(nestedNode.ElementId) ||
                !long.TryParse(nestedNode.ElementId, out long elemId)) return;

            var blockRef = _document.GetElementById(elemId) as LcBlockRef3;
            if (blockRef?.Block == null) return;

            // The inner run works on the block's document, not on this executor's document.
            var innerDoc = blockRef.Block.Document;
            if (innerDoc == null) return;

            var innerDriveModel = innerDoc.DriveModel;
            if (innerDriveModel == null || innerDriveModel.Nodes.Count == 0) return;

            var innerExecutor = new DriveModelExecutor(innerDoc);
            // The inner executor runs all phases with the injected values as its changed
            // parameters; its Success is stored in InternalResult and not merged into this run's
            // Success or diagnostics.
            update.InternalResult = innerExecutor.Execute(innerDriveModel, update.InjectedParameters);

            result.Steps.Add(new PropagationStep
            {
                NodeId = nestedNode.NodeId,
                Action = "nested-internal-rebuilt",
                NewValue = $"params={update.InjectedParameters.Count}, steps={update.InternalResult?.Steps?.Count ?? 0}"
            });
        }

        // ---------- Phase 7: 可见性更新 ----------

        private void UpdateVisibility(DriveModel driveModel, PropagationResult result)
        {
            // Each VisibilityControl edge maps a parameter's truthiness onto the target element's
            // Visible flag.
            var visEdges = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(driveModel.Edges,
                e => e.Kind == DriveEdgeKind.VisibilityControl));
            if (visEdges.Count == 0) return;

            foreach (var edge in visEdges)
            {
                if (!result.ResolvedParameterValues.TryGetValue(edge.FromNodeId, out object val)) continue;
                // Values come from ConvertToBoolean, e.g. a formula "Width > 500" yields a bool
                // and a Data["Value"] of "1" is parsed to 1.0, both giving true.
                bool visible = ConvertToBoolean(val);

                var targetNode = driveModel.FindNode(edge.ToNodeId);
                if (targetNode == null || string.IsNullOrEmpty(targetNode.ElementId)) continue;

                // The change is recorded by ElementId even when that id cannot be parsed or no
                // element is found below.
                result.VisibilityChanges[targetNode.ElementId] = visible;

                result.Steps.Add(new PropagationStep
                {
                    NodeId = edge.ToNodeId,
                    Action = "visibility-updated",
                    NewValue = visible.ToString()
                });

                // 直接更新实体 Visible 属性（持久化但轻量）
                if (long.TryParse(targetNode.ElementId, out long elemId))
                {
                    // Elements missing from this document are skipped after the change and the
                    // step have already been recorded.
                    var element = _document.GetElementById(elemId);
                    if (element != null)
                        element.Visible = visible;
                }
            }
        }

        // ---------- 辅助方法 ----------

        private static bool ConvertToBoolean(object value)
        {
            // int and double count as true when non-zero; long, float and other types fall through
            // to false.
            if (value is bool b) return b;
            if (value is int i) return i != 0;
            if (value is double d) return d != 0;
            // Strings are true only for "1" or "true" in any letter case; "yes" or "on" are false.
            if (value is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Starting value for a parameter: empty or missing Data["Value"] becomes 0.0, numeric text
        /// becomes a double, anything else stays as its original string.
        /// </summary>
        private static object ParseParameterValue(DriveNode node)
        {
            var raw = node.Data.GetValueOrDefault("Value", string.Empty);
            if (string.IsNullOrEmpty(raw)) return 0.0;

            // NumberStyles.Any with the invariant culture accepts thousands separators and
            // exponents, so "1,000" becomes 1000 and "2.5e3" becomes 2500.
            if (double.TryParse(raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d))
                return d;

            return raw;
        }

        /// <summary>
        /// 拓扑排序（Kahn 算法）。
        /// </summary>
        private static List<string> TopologicalSort(List<string> nodeIds, List<DriveEdge> edges)
        {
            // Counts incoming edges per node with the default ordinal comparer, so ids must match
            // exactly in letter case even where other tables ignore case.
            var inDegree = new Dictionary<string, int>();
            var adj = new Dictionary<string, List<string>>();

            foreach (var id in nodeIds)
            {
                inDegree[id] = 0;
                adj[id] = new List<string>();
            }

            foreach (var edge in edges)
            {
                // An edge counts only when both ends are in nodeIds; duplicate edges add the
                // target twice to the list and twice to its in-degree, which stays consistent.
                if (adj.ContainsKey(edge.FromNodeId) && inDegree.ContainsKey(edge.ToNodeId))
                {
                    adj[edge.FromNodeId].Add(edge.ToNodeId);
                    inDegree[edge.ToNodeId]++;
                }
            }

            var queue = new Queue<string>();
            // Nodes with no incoming edges start the queue in the order the dictionary enumerates
            // them, which sets the order among independent nodes.
            foreach (var kvp in inDegree)
            {
                if (kvp.Value == 0) queue.Enqueue(kvp.Key);
            }

            var sorted = new List<string>();
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                sorted.Add(id);
                foreach (var next in adj[id])
                {
                    inDegree[next]--;
                    if (inDegree[next] == 0) queue.Enqueue(next);
                }
            }

            // The result holds only nodes whose in-degree reached zero; a shorter list than the
            // input is how callers detect cycles.
            return sorted;
        }

        // ---------- LP_LinearSystemBuilder 辅助方法 ----------

        /// <summary>从 DriveNode 读取法线，无则返回零向量。</summary>
        private static Vector3 ReadNormal(DriveNode rpNode)
        {
            // Missing or unparsable components read as 0, so a node without normal data yields a
            // zero vector that callers reject by its length.
            double nx = ParseDouble(rpNode.Data, "NormalX");
            double ny = ParseDouble(rpNode.Data, "NormalY");
            double nz = ParseDouble(rpNode.Data, "NormalZ");
            return new Vector3(nx, ny, nz);
        }

        /// <summary>从 DriveNode 读取原点，无则返回零向量。</summary>
        private static Vector3 ReadOrigin(DriveNode rpNode)
        {
            double ox = ParseDouble(rpNode.Data, "OriginX");
            double oy = ParseDouble(rpNode.Data, "OriginY");
            double oz = ParseDouble(rpNode.Data, "OriginZ");
            return new Vector3(ox, oy, oz);
        }

        /// <summary>安全解析数值字段，无效返回 0。</summary>
        private static double ParseDouble(Dictionary<string, string> data, string key)
        {
            // Null data, a missing key and unparsable text all yield 0.0, so callers cannot tell a
            // real zero from an absent value.
            if (data == null || !data.TryGetValue(key, out string val))
                return 0.0;
            if (double.TryParse(val, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double d))
                return d;
            return 0.0;
        }

        /// <summary>将广义参数值转为 double（兼容字符串和数值类型）。</summary>
        private static bool TryConvertToDouble(object value, out double result)
        {
            // Converts the numeric types double, float, int, long and decimal directly; bool,
            // other numeric types and null return false.
            result = 0;
            if (value == null) return false;
            if (value is double d) { result = d; return true; }
            if (value is float f) { result = f; return true; }
            if (value is int i) { result = i; return true; }
            if (value is long l) { result = l; return true; }
            if (value is decimal m) { result = (double)m; return true; }
            // Strings are parsed with NumberStyles.Any and the invariant culture, so "1,200.5"
            // converts to 1200.5 while text in a comma-decimal format does not convert as
            // intended.
            if (value is string s && double.TryParse(s,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out result))
                return true;
            return false;
        }
    }
}
