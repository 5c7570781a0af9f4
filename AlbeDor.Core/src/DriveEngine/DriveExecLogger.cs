/*
 * Appends a plain-text trace of a drive run to one log file. Each public method formats one stage
 * into a StringBuilder and hands the finished block to Write, which appends it under a lock. The
 * section headers name phases 1 to 4 between a Begin banner and an End banner, so the file reads
 * in the order the methods are called. The only shared state is the path and enabled flag that
 * EnsureInit reads lazily. The file is opened and closed on every append, and write errors are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AlbeDor.Core.Elements;
using AlbeDor.Core.SketchSolver;
using AlbeDor.MathLib;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// 驱动执行调试日志：将每一步的详细数据输出到文件。
    ///
    /// 日志写入环境变量 ALBEDOR_DRIVE_LOG 指定的路径（默认写到 %TEMP%\AlbeDor_DriveExec.log）。
    /// 设置 ALBEDOR_DRIVE_LOG=OFF 关闭。
    /// </summary>
    internal static class DriveExecLogger
    {
        /// <summary>
        /// Serializes the appends, so a block from one call is written whole and is not interleaved
        /// with a block from another thread.
        /// </summary>
        private static readonly object _lock = new object();
        private const string EnvVar = "ALBEDOR_DRIVE_LOG";
        /// <summary>
        /// Stays null when logging is switched off, because EnsureInit returns before assigning it
        /// in the OFF case.
        /// </summary>
        private static string _logPath;
        private static bool _enabled;
        private static bool _initialized;

        /// <summary>
        /// Reads the environment variable once per process; later changes to ALBEDOR_DRIVE_LOG
        /// have no effect. "OFF" in any letter case disables logging, and empty or whitespace falls
        /// back to the temp-folder file.
        /// </summary>
        private static void EnsureInit()
        {
            if (_initialized) return;
            _initialized = true;
            string env = Environment.GetEnvironmentVariable(EnvVar);
            if (string.Equals(env, "OFF", StringComparison.OrdinalIgnoreCase))
            {
                _enabled = false;
                return;
            }
            // Any other value is used verbatim as the file path, so a relative path resolves
            // against the process working directory.
            _logPath = string.IsNullOrWhiteSpace(env)
                ? Path.Combine(Path.GetTempPath(), "AlbeDor_DriveExec.log")
                : env;
            _enabled = true;
        }

        /// <summary>
        /// Returns null when ALBEDOR_DRIVE_LOG is OFF.
        /// </summary>
        public static string LogPath
        {
            get { EnsureInit(); return _logPath; }
        }

        /// <summary>
        /// Adds one newline after the block. Blocks built with AppendLine already end in a newline,
        /// so they are followed by a blank line, while Begin's last Append does not produce one.
        /// </summary>
        private static void Write(string line)
        {
            EnsureInit();
            if (!_enabled) return;
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(_logPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { /* 日志失败不应阻断主流程 */ }
        }

        /// <summary>
        /// Formats a value with at most six significant digits in the invariant culture, so the
        /// decimal point is always a dot. For example, 1234567.0 becomes 1.23457E+06 and 0.5 stays
        /// 0.5.
        /// </summary>
        private static string F(double v) => v.ToString("G6", CultureInfo.InvariantCulture);

        public static void Begin(DriveModel model, Dictionary<string, object> changedParameters)
        {
            // Checking the flag before building the text means model and changedParameters may be
            // null while logging is off; when logging is on, both must be non-null.
            EnsureInit();
            if (!_enabled) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("==================== DriveExec Begin ====================");
            sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine($"Nodes: {model.Nodes.Count}, Edges: {model.Edges.Count}");
            sb.Append("ChangedParameters:");
            // Values go through string interpolation, so a null value prints as empty ("Key="). An
            // empty dictionary leaves just the "ChangedParameters:" label.
            foreach (var kv in changedParameters)
                sb.Append($" {kv.Key}={kv.Value}");
            Write(sb.ToString());
        }

        public static void End(PropagationResult result)
        {
            // The text is built even when logging is off, and Write then drops it, so result must
            // be non-null in either case. The same holds for the other methods that skip the early
            // check.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"---- End ---- Success={result.Success}, Steps={result.Steps.Count}, Diagnostics={result.Diagnostics.Count}");
            if (result.Diagnostics.Count > 0)
            {
                foreach (string d in result.Diagnostics)
                    sb.AppendLine("  diag: " + d);
            }
            Write(sb.ToString());
        }

        public static void LogPhase1Result(PropagationResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- Phase 1: ResolvedParameterValues ----");
            // Keys are sorted ordinally so runs can be diffed line by line; for example, "P10"
            // sorts before "P2".
            foreach (var kv in result.ResolvedParameterValues.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"  {kv.Key} = {kv.Value}");
            }
            Write(sb.ToString());
        }

        /// <summary>Phase 2 前 dump 所有 RP 节点位置。</summary>
        public static void LogPhase2Before(DriveModel model, LcDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- Phase 2: RP positions BEFORE solve ----");
            DumpAllReferencePlanes(sb, model, doc);
            Write(sb.ToString());
        }

        /// <summary>Phase 2 后 dump 解算后的 RP 位置（含法向量）。</summary>
        public static void LogPhase2After(DriveModel model, LcDocument doc, PropagationResult result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- Phase 2: ResolvedPlanePositions ----");
            foreach (var kv in result.ResolvedPlanePositions.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // A plane with a position but no stored axis prints "axis=?" instead of a vector.
                Vector3 axis = result.ResolvedPlaneAxes.TryGetValue(kv.Key, out Vector3 n) ? n : null;
                string nStr = axis != null ? $"axis=({F(axis.X)},{F(axis.Y)},{F(axis.Z)})" : "axis=?";
                sb.AppendLine($"  {kv.Key}: pos={F(kv.Value)}, {nStr}");
            }
            Write(sb.ToString());
        }

        /// <summary>Phase 2 LinearConstraintSystem 每组的变量列表和增广矩阵。</summary>
        public static void LogPhase2System(LinearConstraintSystem system, DriveModel model, Dictionary<string, double> dimensionValues)
        {
            EnsureInit();
            // Exits early so that the whole model is not walked when nothing would be written.
            if (!_enabled) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"---- Phase 2: LinearConstraintSystem (groups={system.Groups.Count}) ----");

            // 先看基准 RP 属性（DefinesOrigin/IsFixed/IsAnchor + 位置）
            sb.AppendLine("  RP fixed-plane data (DefinesOrigin/IsFixed/IsAnchor + origin/normal):");
            foreach (var n in model.GetNodesByKind(DriveNodeKind.ReferencePlane).OrderBy(n => n.NodeId, StringComparer.Ordinal))
            {
                // Returns an empty string when Data is null or the key is absent, so missing flags
                // show as blank after the equals sign.
                string Gv(string k) => n.Data != null && n.Data.TryGetValue(k, out string v) ? v : "";
                sb.AppendLine($"    {n.NodeId}: DefinesOrigin={Gv("DefinesOrigin")} IsFixed={Gv("IsFixed")} IsAnchor={Gv("IsAnchor")} O=({Gv("OriginX")},{Gv("OriginY")},{Gv("OriginZ")}) N=({Gv("NormalX")},{Gv("NormalY")},{Gv("NormalZ")})");
            }

            // 然后 dump 所有约束节点的关键数据
            DriveNodeKind[] constraintKinds = new[]
            {
                DriveNodeKind.LabeledDimension,
                DriveNodeKind.LockedDimension,
                DriveNodeKind.EqualityConstraint,
                DriveNodeKind.AlignmentConstraint
            };
            sb.AppendLine("  Constraint nodes (kind/refs/axis/sign/value/resolvedDim):");
            foreach (var kind in constraintKinds)
            {
                foreach (var n in model.GetNodesByKind(kind).OrderBy(n2 => n2.NodeId, StringComparer.Ordinal))
                {
                    string GetV(string k) => n.Data != null && n.Data.TryGetValue(k, out string v) ? v : "";
                    // Looked up by the constraint's NodeId. A null dimensionValues marks every
                    // node as (unbound).
                    string resolvedDim = dimensionValues != null && dimensionValues.TryGetValue(n.NodeId, out double dv)
                        ? dv.ToString("G6", CultureInfo.InvariantCulture) : "(unbound)";
                    sb.AppendLine($"    {kind} {n.NodeId}: axis=({GetV("AxisX")},{GetV("AxisY")},{GetV("AxisZ")}) sign={GetV("Sign")} " +
                        $"refs=[{GetV("RefNodeIds")}] data.Value={GetV("Value")} resolvedDim={resolvedDim}");
                }
            }

            // Numbers groups by their position in system.Groups, starting at 0 on every call.
            int gIdx = 0;
            foreach (var g in system.Groups)
            {
                sb.AppendLine($"  ---- Group #{gIdx} normal=({F(g.NormalX)},{F(g.NormalY)},{F(g.NormalZ)}) ----");
                sb.AppendLine($"    Variables ({g.VariableCount}): {string.Join(", ", g.VariableNodeIds)}");
                sb.AppendLine($"    Equations ({g.EquationCount}):");
                // Each row lists one coefficient per variable, in VariableNodeIds order, followed
                // by the right-hand side. With two variables, a row printed as [1, -1] = 250 reads
                // as var0 minus var1 equals 250.
                for (int r = 0; r < g.EquationCount; r++)
                {
                    StringBuilder row = new StringBuilder();
                    row.Append("      [");
                    for (int c = 0; c < g.VariableCount; c++)
                    {
                        if (c > 0) row.Append(", ");
                        row.Append(F(g.A[r, c]));
                    }
                    row.Append("] = ");
                    row.Append(F(g.B[r]));
                    sb.AppendLine(row.ToString());
                }
                gIdx++;
            }

            if (system.Diagnostics.Count > 0)
            {
                sb.AppendLine("  Builder diagnostics:");
                foreach (string d in system.Diagnostics) sb.AppendLine("    " + d);
            }
            Write(sb.ToString());
        }

        /// <summary>Phase 2 线性求解结果。</summary>
        public static void LogPhase2SolveResult(LinearSolveResult solveResult)
        {
            EnsureInit();
            if (!_enabled) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"---- Phase 2: SolveResult status={solveResult.Status} ----");
            // Solved values are sorted ordinally by key, as in the phase 1 dump.
            foreach (var kv in solveResult.Values.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"    {kv.Key} = {F(kv.Value)}");
            }
            if (solveResult.FreeVariables.Count > 0)
                sb.AppendLine("    FreeVariables: " + string.Join(", ", solveResult.FreeVariables));
            if (solveResult.ConflictingEquations.Count > 0)
                sb.AppendLine("    ConflictingEquations: " + string.Join(", ", solveResult.ConflictingEquations));
            if (solveResult.Diagnostics.Count > 0)
            {
                sb.AppendLine("    Solver diagnostics:");
                foreach (string d in solveResult.Diagnostics) sb.AppendLine("      " + d);
            }
            Write(sb.ToString());
        }

        /// <summary>Phase 3：应用 RP 位置后 dump 所有 RP 节点位置。</summary>
        public static void LogPhase3Begin(DriveModel model, LcDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- Phase 3: RP positions AFTER ApplyResolvedPlanePositions ----");
            DumpAllReferencePlanes(sb, model, doc);
            Write(sb.ToString());
        }

        /// <summary>Phase 3 求解后 dump SketchLine 端点。</summary>
        public static void LogPhase3After(DriveModel model, LcDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- Phase 3: SketchLines AFTER solve ----");
            DumpAllSketchLines(sb, model, doc);
            Write(sb.ToString());
        }

        /// <summary>Phase 4：重建后 dump 几何宿主。</summary>
        public static void LogPhase4After(DriveModel model, LcDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("---- Phase 4: GeometryHosts AFTER rebuild ----");
            DumpAllGeometryHosts(sb, model, doc);
            Write(sb.ToString());
        }

        /// <summary>
        /// Walks planes in model order. Nodes whose ElementId is empty or not a long are skipped
        /// without a line, while an id that resolves to nothing, or to a non-LcWorkPlane3d, prints
        /// &lt;not found&gt;.
        /// </summary>
        private static void DumpAllReferencePlanes(StringBuilder sb, DriveModel model, LcDocument doc)
        {
            foreach (var n in model.GetNodesByKind(DriveNodeKind.ReferencePlane))
            {
                if (!string.IsNullOrEmpty(n.ElementId) && long.TryParse(n.ElementId, out long id))
                {
                    var rp = doc.GetElementById(id) as LcWorkPlane3d;
                    if (rp?.WorkPlane?.Origin == null)
                    {
                        sb.AppendLine($"  {n.NodeId} (lcId={id}): <not found>");
                        continue;
                    }
                    Vector3 origin = rp.WorkPlane.Origin;
                    // A plane without a Z axis prints a default-constructed Vector3 instead of
                    // failing.
                    Vector3 normal = rp.WorkPlane.ZAxis ?? new Vector3();
                    // Unlike the "" default in LogPhase2System, a missing IsAnchor shows as "?"
                    // here.
                    string anchor; string Gv(string k) => n.Data != null && n.Data.TryGetValue(k, out string v) ? v : "?"; anchor = Gv("IsAnchor");
                    sb.AppendLine($"  {n.NodeId} (lcId={id}, anchor={anchor}): origin=({F(origin.X)},{F(origin.Y)},{F(origin.Z)}) normal=({F(normal.X)},{F(normal.Y)},{F(normal.Z)})");
                }
            }
        }

        private static void DumpAllSketchLines(StringBuilder sb, DriveModel model, LcDocument doc)
        {
            // The three line kinds are dumped in this fixed order, and each line carries its kind
            // as a prefix so they can be told apart.
            foreach (var kind in new[] { DriveNodeKind.SketchLine, DriveNodeKind.ModelLine, DriveNodeKind.ReferenceLine })
            {
                foreach (var n in model.GetNodesByKind(kind))
                {
                    if (!string.IsNullOrEmpty(n.ElementId) && long.TryParse(n.ElementId, out long id))
                    {
                        var line = doc.GetElementById(id) as LcLine3d;
                        if (line?.Curve3d == null)
                        {
                            sb.AppendLine($"  {n.NodeId} (lcId={id}): <not found>");
                            continue;
                        }
                        Vector3 s = line.Start, e = line.End;
                        // A node with neither key prints "anchor=?/", because the anchor defaults
                        // to "?" and the reason defaults to empty.
                        string anchor; string Gv2(string k) => n.Data != null && n.Data.TryGetValue(k, out string v) ? v : "?"; anchor = Gv2("IsAnchor");
                        string anchorReason; string Gv(string k) => n.Data != null && n.Data.TryGetValue(k, out string v) ? v : ""; anchorReason = Gv("AnchorReason");
                        sb.AppendLine($"  {kind}:{n.NodeId} (lcId={id}, anchor={anchor}/{anchorReason}): start=({F(s.X)},{F(s.Y)},{F(s.Z)}) end=({F(e.X)},{F(e.Y)},{F(e.Z)})");
                    }
                }
            }
        }

        private static void DumpAllGeometryHosts(StringBuilder sb, DriveModel model, LcDocument doc)
        {
            foreach (var n in model.GetNodesByKind(DriveNodeKind.GeometryHost))
            {
                if (!string.IsNullOrEmpty(n.ElementId) && long.TryParse(n.ElementId, out long id))
                {
                    LcElement el = doc.GetElementById(id);
                    // Only extrusions get detailed fields. Any other element prints its type name,
                    // and an id that resolves to nothing prints "null".
                    if (el is LcRvtExtrude3d ext)
                    {
                        var sk = ext.Sketch;
                        // A missing sketch reports SketchPlaneId 0 and Curves 0 instead of
                        // throwing.
                        long spId = sk?.SketchPlaneId ?? 0;
                        int curveCount = sk?.CurveElementIds?.Count ?? 0;
                        sb.AppendLine($"  {n.NodeId} (lcId={id}, type=Extrude): SketchPlaneId={spId}, Curves={curveCount}, BottomOff={F(ext.BottomOffset)}, TopOff={F(ext.TopOffset)}");
                    }
                    else
                    {
                        sb.AppendLine($"  {n.NodeId} (lcId={id}): type={el?.GetType().Name ?? "null"}");
                    }
                }
            }
        }

        /// <summary>Phase 3a：草图求解前，构建后调用。</summary>
        public static void LogSketchProblems(List<SketchProblem> problems)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"---- Phase 3a: SketchProblemBuilder built {problems.Count} problem(s) ----");
            foreach (var p in problems)
            {
                sb.AppendLine($"  Problem [{p.GeometryHostNodeId}]: FreeParams={p.Context.FreeParameterCount}, Equations={p.Context.EquationCount}, Entities={p.EntityToElement.Count}");
                foreach (string d in p.Diagnostics)
                    sb.AppendLine("    diag: " + d);
            }
            Write(sb.ToString());
        }

        /// <summary>跳过的问题。</summary>
        public static void LogSketchProblemSkipped(SketchProblem p)
        {
            // A single line, indented to sit under the phase 3a block that LogSketchProblems
            // wrote.
            Write($"  [skip] {p.GeometryHostNodeId}: FreeParams={p.Context.FreeParameterCount}, Equations={p.Context.EquationCount}");
        }

        /// <summary>Phase 3b：求解前详细数据。</summary>
        public static void LogSketchProblemBefore(SketchProblem p)
        {
            EnsureInit();
            if (!_enabled) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"  ---- Solve [{p.GeometryHostNodeId}] BEFORE ----");
            DumpProblemEntities(sb, p, "    ");
            Write(sb.ToString());
        }

        /// <summary>草图问题的约束明细及统计。</summary>
        public static void LogSketchProblemConstraints(SketchProblem p)
        {
            EnsureInit();
            if (!_enabled) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"  ---- Constraints [{p.GeometryHostNodeId}] (FreeParams={p.Context.FreeParameterCount}, Equations={p.Context.EquationCount}) ----");
            int lockCount = 0;
            int coincidentCount = 0;
            int otherCount = 0;
            // Each constraint is counted once, by the first type test that matches it.
            foreach (IConstraint c in p.Context.Constraints)
            {
                if (c is LockToPlaneConstraint lp)
                {
                    lockCount++;
                    // "?" marks an endpoint whose entity has no entry in EntityToNodeId.
                    string nodeId = p.EntityToNodeId.TryGetValue(lp.Endpoint.Entity, out string nId) ? nId : "?";
                    sb.AppendLine($"    LockToPlane: entity={nodeId} role={lp.Endpoint.Role} " +
                        $"n=({F(lp.NormalX)},{F(lp.NormalY)}) offset[{lp.PlaneOffset.Name}]={F(lp.PlaneOffset.Value)}");
                }
                else if (c is CoincidentConstraint cc)
                {
                    coincidentCount++;
                    string node1 = p.EntityToNodeId.TryGetValue(cc.Endpoint1.Entity, out string id1) ? id1 : "?";
                    string node2 = p.EntityToNodeId.TryGetValue(cc.Endpoint2.Entity, out string id2) ? id2 : "?";
                    sb.AppendLine($"    Coincident: {node1}.{cc.Endpoint1.Role} <-> {node2}.{cc.Endpoint2.Role}");
                }
                else
                {
                    otherCount++;
                    sb.AppendLine($"    Other: {c.GetType().Name} (eqs={c.EquationCount})");
                }
            }
            // The equation totals are derived from the counts, at one per LockToPlane and two per
            // Coincident, and not from each constraint's EquationCount. For example, 3 locks and 2
            // coincidences print eqs=3 and eqs=4.
            sb.AppendLine($"    Totals: LockToPlane={lockCount} (eqs={lockCount}), Coincident={coincidentCount} (eqs={coincidentCount * 2}), Others={otherCount}");
            Write(sb.ToString());
        }

        /// <summary>Phase 3c：求解后详细数据。</summary>
        public static void LogSketchProblemAfter(SketchProblem p, SolveResult r)
        {
            StringBuilder sb = new StringBuilder();
            // The residuals use E3, for example 1.234E-005. Unlike F, the current culture decides
            // the decimal separator here.
            sb.AppendLine($"  ---- Solve [{p.GeometryHostNodeId}] AFTER status={r.Status} iters={r.Iterations} |r0|={r.InitialError:E3} |r|={r.FinalError:E3} ----");
            DumpProblemEntities(sb, p, "    ");
            Write(sb.ToString());
        }

        /// <summary>Phase 3d：写回 LcLine3d 完成。</summary>
        public static void LogSketchProblemApplied(SketchProblem p)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"  ---- Apply [{p.GeometryHostNodeId}] (writeback to LcLine3d/LcArc3d) ----");
            // Only LcLine3d elements with a curve produce a line; other element types in the map
            // are passed over.
            foreach (var kv in p.EntityToElement)
            {
                if (kv.Value is LcLine3d line && line.Curve3d != null)
                {
                    string nodeId = p.EntityToNodeId.TryGetValue(kv.Key, out string nId) ? nId : "?";
                    sb.AppendLine($"    {nodeId} -> Line lcId={line.Id}: start=({F(line.Start.X)},{F(line.Start.Y)},{F(line.Start.Z)}) end=({F(line.End.X)},{F(line.End.Y)},{F(line.End.Z)})");
                }
            }
            Write(sb.ToString());
        }

        /// <summary>
        /// Prints the 2D parameter values currently held by each solver entity, in the dictionary's
        /// enumeration order. Entities that are not lines, reference lines or arcs are left out.
        /// </summary>
        private static void DumpProblemEntities(StringBuilder sb, SketchProblem p, string indent)
        {
            foreach (var kv in p.EntityToNodeId)
            {
                var entity = kv.Key;
                string nodeId = kv.Value;
                if (entity is SolverLine l)
                {
                    sb.AppendLine(indent + $"{nodeId} (Line): p1=({F(l.P1X.Value)},{F(l.P1Y.Value)}) p2=({F(l.P2X.Value)},{F(l.P2Y.Value)})");
                }
                else if (entity is SolverReferenceLine rl)
                {
                    sb.AppendLine(indent + $"{nodeId} (RefLine): p1=({F(rl.P1X.Value)},{F(rl.P1Y.Value)}) p2=({F(rl.P2X.Value)},{F(rl.P2Y.Value)})");
                }
                else if (entity is SolverArc a)
                {
                    sb.AppendLine(indent + $"{nodeId} (Arc): center=({F(a.CenterX.Value)},{F(a.CenterY.Value)}) r={F(a.Radius.Value)} sa={F(a.StartAngle.Value)} ea={F(a.EndAngle.Value)}");
                }
            }
        }
    }
}
