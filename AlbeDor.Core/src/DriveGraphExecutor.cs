/*
 * Applies global parameter values, sketch solves and reference-plane moves to document elements by
 * following drive graph templates and the DOF nodes in the document's store. A request is seeded
 * with fixed and derived values, checked, passed to a local solver when it is still accepted,
 * turned into a commit plan and validated before anything is applied. Every element write first
 * goes through TrackSolvedDof, which records the value, updates the plan, validates it and
 * snapshots the element; a rejection throws, and ApplyCommitPlanWithRollback then rolls back the
 * record change and restores the snapshots. Parameter runs queue sketch constraints per sketch
 * host and solve them last, writing model lines and rebuilding geometry hosts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Pushes a parameter change or reference-plane move through the document's drive graph
    /// templates. Each run goes analyse, then plan, then validate, then apply. Every object write
    /// is tracked against a store DOF before it happens, and the whole apply step runs inside one
    /// record action that is rolled back on any exception.
    /// </summary>
    public class DriveGraphExecutor
    {
        /// <summary>
        /// The document supplies everything the executor reads and writes: the templates, the DOF
        /// store, the global parameters, the model space elements, the used component definitions
        /// and the record document that wraps each apply step.
        /// </summary>
        private readonly LcDocument _document;
        /// <summary>
        /// These two fields exist only while ApplyCommitPlanWithRollback runs. They are null at all
        /// other times, so EnsureRollbackSnapshot records nothing outside a commit.
        /// </summary>
        private List<IDriveObjectSnapshot> _rollbackSnapshots;
        /// <summary>
        /// Keys such as "reference-plane:42" or "dimension:7" make sure each object gets one
        /// snapshot per apply call, even when several DOFs on that object are tracked, so a restore
        /// puts back the state from before the first write.
        /// </summary>
        private HashSet<string> _rollbackSnapshotKeys;

        /// <summary>
        /// A null document is refused here because almost every later method dereferences
        /// _document; the rollback fields are not created here but afresh at the start of each
        /// apply call.
        /// </summary>
        public DriveGraphExecutor(LcDocument document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Every trace line carries the "[DriveGraph]" prefix so these messages can be picked out
        /// of the shared log.
        /// </summary>
        private static void TraceDriveGraph(string message)
        {
            LcLog.WriteLine("[DriveGraph] " + message);
        }

        /// <summary>
        /// Returns the number of solved values, not the number of objects written. It returns 0
        /// when the request yields no result or no solved values.
        /// </summary>
        public int ExecuteParameter(string paramName)
        {
            // A blank name throws here rather than returning 0, unlike ExecuteSketchSolve, which
            // reports a blank key through the result status instead.
            if (string.IsNullOrWhiteSpace(paramName))
            {
                throw new ArgumentException("paramName 不能为空。", nameof(paramName));
            }

            // The Incremental rebuild policy makes BuildCommitPlan add a "RefreshDimensions"
            // deferred rebuild, and the ApplyParameters intent sends the apply step to
            // ExecuteApplyParametersRequest.
            var request = new DriveSolveRequest
            {
                IntentKind = DriveIntentKind.ApplyParameters,
                TriggerSource = nameof(ExecuteParameter),
                RebuildPolicy = DriveRebuildPolicy.Incremental
            };
            // ResolveRequestedParameterNames reads "parameterName" from this policy. Without it
            // every global parameter would be applied.
            request.ValidationPolicy["operation"] = "apply-parameter";
            request.ValidationPolicy["parameterName"] = paramName;
            request.Normalize();
            // The status is not checked here, so a run that was rejected during validation can
            // still return a non-zero count, for example the one fixed input collected before the
            // rejection.
            return ExecuteRequest(request)?.SolvedValues?.Count ?? 0;
        }

        /// <summary>
        /// Re-solves one sketch host in every template without any active parameter-driven
        /// constraint. Each constraint then keeps the target it can infer from dimensions,
        /// reference planes or stored metadata.
        /// </summary>
        public DriveSolveResult ExecuteSketchSolve(string sketchHostKey)
        {
            if (string.IsNullOrWhiteSpace(sketchHostKey))
            {
                // A blank key is rejected without any exception and without touching the document.
                return new DriveSolveResult { Status = DriveSolveStatus.RejectedByPolicy };
            }

            // The ApplyParameters intent only names the record action and the event suppression
            // scope here; this method never calls ExecuteRequest, so no request analysis,
            // validation or parameter loop takes place.
            var request = new DriveSolveRequest
            {
                IntentKind = DriveIntentKind.ApplyParameters,
                TriggerSource = nameof(ExecuteSketchSolve),
                RebuildPolicy = DriveRebuildPolicy.Incremental
            };
            request.ValidationPolicy["operation"] = "sketch-solve";
            request.ValidationPolicy["sketchHostKey"] = sketchHostKey;
            request.Normalize();
            // The result has to start as Satisfied, because TrackSolvedDof checks for Satisfied
            // after validating each write and would throw on the very first write if any other
            // status were set.
            var result = new DriveSolveResult { Status = DriveSolveStatus.Satisfied };
            // The plan is built from a result that has no solved values yet. Every write therefore
            // comes from TrackSolvedDof during the apply action.
            var commitPlan = BuildCommitPlan(request, result);
            // Shared by every template solved in this call, so a model line reached from two
            // templates is compared against the first write and must agree with it.
            var appliedModelLineWrites = new Dictionary<string, SketchModelLineWrite>(StringComparer.OrdinalIgnoreCase);
            // Also shared across templates, so a geometry host fed by sketch hosts in two
            // templates is rebuilt only once, from the loops of the first template that reaches
            // it.
            var rebuiltGeometryHostIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ApplyCommitPlanWithRollback(request, result, commitPlan, () =>
            {
                var solvedAnyHost = false;
                // Every template holding a matching sketch host is solved, not only the first one;
                // a failure inside any of them throws out of this lambda and undoes the writes of
                // the earlier templates as well.
                foreach (var template in _document.DriveGraphTemplates ?? Enumerable.Empty<DriveGraphTemplate>())
                {
                    if (template == null)
                    {
                        continue;
                    }

                    // The node map is refreshed before FindNode and FindNodeBySourceKey are used
                    // by the sketch runtime context and the geometry host lookup.
                    template.RebuildNodeMap();
                    // A template matches when it has a SketchHost node whose SourceKey equals the
                    // key or whose "SketchHostKey" metadata does, which is what
                    // BelongsToSketchHost tests; TryBuildSketchRuntimeContext uses the same two
                    // tests.
                    if (template.Nodes?.Any(node => node != null
                        && node.NodeType == DriveNodeType.SketchHost
                        && (string.Equals(node.SourceKey, sketchHostKey, StringComparison.OrdinalIgnoreCase)
                            || BelongsToSketchHost(node, sketchHostKey))) != true)
                    {
                        continue;
                    }

                    solvedAnyHost = true;
                    // This set stays empty, so the value 0 passed below never reaches a constraint
                    // as a target.
                    var activeConstraintNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    ExecuteSketchHostSolve(
                        template,
                        sketchHostKey,
                        activeConstraintNodeIds,
                        0,
                        result,
                        commitPlan,
                        appliedModelLineWrites,
                        rebuiltGeometryHostIds);
                }

                // Inside the rollback wrapper this throw becomes a rollback; because
                // FailSketchSolve has already set ReconstructionFailure, the wrapper adds no
                // second diagnostic of its own.
                if (!solvedAnyHost)
                {
                    FailSketchSolve(result, "sketch-context-invalid", "Sketch 求解找不到 SketchHost 节点：" + sketchHostKey);
                }
            });

            // The result is normalised whether the apply step succeeded or failed; callers tell
            // the two apart only through Status and Diagnostics.
            result.Normalize();
            return result;
        }

        /// <summary>
        /// Runs analysis, planning, validation and apply in that order and returns the same result
        /// object from whichever stage stopped it, so a caller must read Status to learn whether
        /// anything was written.
        /// </summary>
        public DriveSolveResult ExecuteRequest(DriveSolveRequest request)
        {
            // Normalize runs before the null check. The null-conditional call makes a null request
            // fall through to the rejection below.
            request?.Normalize();
            if (request == null)
            {
                return new DriveSolveResult
                {
                    Status = DriveSolveStatus.RejectedByPolicy
                };
            }

            // Analysis collects values and checks policy without touching any element, so a
            // rejection here leaves the document unchanged.
            var analysisResult = AnalyzeRequest(request);
            if (analysisResult.Status != DriveSolveStatus.Satisfied)
            {
                return analysisResult;
            }

            var commitPlan = BuildCommitPlan(request, analysisResult);
            // Validation reports through result.Status and does not throw, so the status has to be
            // checked again before any write.
            ValidateCommitPlan(analysisResult, commitPlan);
            if (analysisResult.Status != DriveSolveStatus.Satisfied)
            {
                return analysisResult;
            }

            // Failures during apply are caught inside the rollback wrapper and show up only in
            // analysisResult.Status and its diagnostics; this call itself does not throw for a
            // rejected or failed write.
            ApplyCommitPlan(request, analysisResult, commitPlan);

            analysisResult.Normalize();
            return analysisResult;
        }

        /// <summary>
        /// Collection has to run before validation, because ValidateRequest's forced read-only
        /// check searches the solved values that CollectRequestDofSets has just added.
        /// </summary>
        private DriveSolveResult AnalyzeRequest(DriveSolveRequest request)
        {
            var result = new DriveSolveResult
            {
                Status = DriveSolveStatus.Satisfied
            };

            CollectRequestDofSets(request, result);
            ValidateRequest(request, result);
            // The local solver only runs on a request with no policy rejection from the collection
            // and validation steps.
            if (result.Status == DriveSolveStatus.Satisfied)
            {
                // The solver receives the store and fills the same result object; whatever status
                // it leaves decides, back in ExecuteRequest, whether planning and apply go ahead.
                new LocalConstraintSolver(_document?.DriveGraphStore).Solve(request, result);
            }
            result.Normalize();
            return result;
        }

        /// <summary>
        /// Seeds the result with the request's fixed inputs as "fixed-input" values. It also adds
        /// each candidate derived DOF that has no value yet as "derived-output", holding its
        /// current snapshot. These two relation ids are the only ones BuildCommitPlan pre-plans.
        /// </summary>
        private void CollectRequestDofSets(DriveSolveRequest request, DriveSolveResult result)
        {
            // Without a store nothing is collected and the status stays Satisfied, so such a
            // request continues with no pre-planned writes at all.
            if (_document?.DriveGraphStore == null || request == null || result == null)
            {
                return;
            }

            // The store is normalised before any lookup so that FindDofNode sees a consistent node
            // list.
            _document.DriveGraphStore.Normalize();

            // Fixed inputs are added even when their DOF is not in the store; ValidateRequest
            // rejects those afterwards. A request with no value type takes the store DOF's type,
            // and a DOF that is also missing leaves the type null.
            if (request.FixedInputDofValues != null)
            {
                foreach (var fixedInput in request.FixedInputDofValues)
                {
                    if (fixedInput == null || string.IsNullOrWhiteSpace(fixedInput.DofNodeId))
                    {
                        continue;
                    }

                    result.SolvedValues.Add(new DriveSolvedValue
                    {
                        DofNodeId = fixedInput.DofNodeId,
                        ValueText = fixedInput.ValueText,
                        ValueType = string.IsNullOrWhiteSpace(fixedInput.ValueType)
                            ? _document.DriveGraphStore.FindDofNode(fixedInput.DofNodeId)?.ValueType
                            : fixedInput.ValueType,
                        RelationId = "fixed-input"
                    });
                }
            }

            // Preferred unknowns only feed UnsolvedDofIds here; no solved value or planned write
            // is created for them.
            foreach (var dofId in request.PreferredUnknownDofIds ?? Enumerable.Empty<string>())
            {
                // Case-insensitive check, so ids that differ only in case are added once.
                if (!result.UnsolvedDofIds.Contains(dofId, StringComparer.OrdinalIgnoreCase))
                {
                    result.UnsolvedDofIds.Add(dofId);
                }
            }

            foreach (var dofId in request.CandidateDerivedDofIds ?? Enumerable.Empty<string>())
            {
                // A fixed input on the same DOF wins over the derived placeholder.
                if (result.SolvedValues.Any(v => string.Equals(v.DofNodeId, dofId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A candidate missing from the store still gets a derived-output value with null
                // text and type; BuildCommitPlan later skips it because its own store lookup fails
                // as well.
                var dofNode = _document.DriveGraphStore.FindDofNode(dofId);
                result.SolvedValues.Add(new DriveSolvedValue
                {
                    DofNodeId = dofId,
                    ValueText = dofNode?.CurrentValueSnapshot,
                    ValueType = dofNode?.ValueType,
                    RelationId = "derived-output"
                });
            }
        }

        /// <summary>
        /// Rejects a fixed input whose DOF is unknown, read-only, not editable as input, or owned
        /// by legacy or external code. It also rejects any forced read-only DOF that appears in the
        /// solved values. Every problem is recorded as a diagnostic, not only the first.
        /// </summary>
        private void ValidateRequest(DriveSolveRequest request, DriveSolveResult result)
        {
            if (request == null || result == null || _document?.DriveGraphStore == null)
            {
                return;
            }

            // Each fixed input reports at most one problem, because the checks stop at the first
            // rule it breaks: missing DOF, then read-only or not editable, then ownership.
            foreach (var fixedInput in request.FixedInputDofValues ?? Enumerable.Empty<DriveFixedInputValue>())
            {
                if (fixedInput == null || string.IsNullOrWhiteSpace(fixedInput.DofNodeId))
                {
                    continue;
                }

                var dofNode = _document.DriveGraphStore.FindDofNode(fixedInput.DofNodeId);
                if (dofNode == null)
                {
                    RejectByPolicy(result, "missing-fixed-input", "未找到固定输入 DOF：" + fixedInput.DofNodeId, fixedInput.DofNodeId);
                    continue;
                }

                // A DOF whose writer policy would allow writes but that is not marked editable as
                // input is rejected with the same "readonly-fixed-input" code as a ReadOnly one.
                if (dofNode.WriterPolicy == DriveWriterPolicy.ReadOnly || !dofNode.EditableAsInput)
                {
                    RejectByPolicy(result, "readonly-fixed-input", "DOF 不允许作为 fixed input：" + fixedInput.DofNodeId, fixedInput.DofNodeId);
                    continue;
                }

                // This check is not followed by continue because it is the last check in the loop.
                if (dofNode.Ownership == DriveOwnership.LegacyOwned || dofNode.Ownership == DriveOwnership.ExternalOwned)
                {
                    RejectByPolicy(result, "ownership-conflict", "DOF ownership 不允许 graph 本轮接管：" + fixedInput.DofNodeId, fixedInput.DofNodeId);
                }
            }

            // A forced read-only id collides with any solved value on that DOF, so it conflicts
            // with a derived-output placeholder from CollectRequestDofSets as well as with a fixed
            // input.
            foreach (var readonlyDofId in request.ForcedReadonlyDofIds ?? Enumerable.Empty<string>())
            {
                if (!result.SolvedValues.Any(v => string.Equals(v.DofNodeId, readonlyDofId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                RejectByPolicy(result, "readonly-conflict", "只读 DOF 被同时纳入提交：" + readonlyDofId, readonlyDofId);
            }
        }

        /// <summary>
        /// Sets the status to RejectedByPolicy and adds an error diagnostic. A blank dofId gives an
        /// empty related-id list rather than a list holding a blank entry.
        /// </summary>
        private static void RejectByPolicy(DriveSolveResult result, string diagnosticCode, string message, string dofId)
        {
            if (result == null)
            {
                return;
            }

            // Any earlier status, including WriterConflict, is replaced by RejectedByPolicy, while
            // every earlier diagnostic stays in the list.
            result.Status = DriveSolveStatus.RejectedByPolicy;
            result.Diagnostics.Add(new DriveDiagnosticRecord
            {
                DiagnosticCode = diagnosticCode,
                Severity = DriveDiagnosticSeverity.Error,
                Message = message,
                RelatedDofIds = string.IsNullOrWhiteSpace(dofId) ? new List<string>() : new List<string> { dofId }
            });
        }

        /// <summary>
        /// Records the same conflict twice: once as a violation and once as a diagnostic. The DOF
        /// id doubles as the violation's relation id.
        /// </summary>
        private static void RejectByWriterConflict(DriveSolveResult result, string dofId, string message)
        {
            if (result == null)
            {
                return;
            }

            // Status becomes WriterConflict; when TrackSolvedDof throws right after this call,
            // ApplyCommitPlanWithRollback keeps this status instead of turning it into
            // ReconstructionFailure.
            result.Status = DriveSolveStatus.WriterConflict;
            result.Violations.Add(new DriveViolationRecord
            {
                ViolationKind = "writer-conflict",
                RelationId = dofId,
                DofNodeIds = string.IsNullOrWhiteSpace(dofId) ? new List<string>() : new List<string> { dofId },
                Message = message
            });
            result.Diagnostics.Add(new DriveDiagnosticRecord
            {
                DiagnosticCode = "writer-conflict",
                Severity = DriveDiagnosticSeverity.Error,
                Message = message,
                RelatedDofIds = string.IsNullOrWhiteSpace(dofId) ? new List<string>() : new List<string> { dofId }
            });
        }

        /// <summary>
        /// Builds the plan from the store and the result only; no document object is touched here,
        /// so an empty or partly filled plan leaves the document as it was.
        /// </summary>
        private DriveCommitPlan BuildCommitPlan(DriveSolveRequest request, DriveSolveResult result)
        {
            // The "before:" prefix must match the key TrackSolvedDof writes, so that both paths
            // update the same rollback entry.
            string savedKey(string dofNodeId) => "before:" + dofNodeId;
            var plan = new DriveCommitPlan();
            if (request == null || result == null)
            {
                return plan;
            }

            // Only fixed-input and derived-output values are pre-planned. Values with other
            // relation ids are added to the plan later, at write time.
            foreach (var solvedValue in result.SolvedValues.Where(v => v != null && !string.IsNullOrWhiteSpace(v.DofNodeId) && ShouldPreplanSolvedValue(v)))
            {
                // A pre-planned value whose DOF is not in the store gets no write, no ownership
                // check and no rollback entry, so it plays no part in ValidateCommitPlan either.
                var dofNode = _document?.DriveGraphStore?.FindDofNode(solvedValue.DofNodeId);
                if (dofNode == null)
                {
                    continue;
                }

                // Fixed inputs are marked PreserveInput and derived outputs RefreshSnapshot, while
                // writes added later by TrackSolvedDof use DirectWrite, so WriteMode shows where a
                // write came from.
                plan.OrderedWrites.Add(new DriveCommitWrite
                {
                    DofNodeId = solvedValue.DofNodeId,
                    TargetObjectRef = BuildTargetObjectRef(dofNode),
                    WriteValue = solvedValue.ValueText,
                    WriteMode = string.Equals(solvedValue.RelationId, "fixed-input", StringComparison.OrdinalIgnoreCase) ? "PreserveInput" : "RefreshSnapshot",
                    WriterKind = dofNode.WriterPolicy.ToString(),
                    RelationId = solvedValue.RelationId
                });
                // Entries read like "dof-7:LegacyOwned", joining the DOF id and its ownership enum
                // name with a colon.
                plan.OwnershipChecks.Add($"{solvedValue.DofNodeId}:{dofNode.Ownership}");
                // A null current snapshot is stored as an empty string so that the rollback entry
                // always exists.
                plan.RollbackSnapshot[savedKey(dofNode.DofNodeId)] = dofNode.CurrentValueSnapshot ?? string.Empty;
            }

            if (request.RebuildPolicy != DriveRebuildPolicy.None)
            {
                // FullComponent maps to a geometry host rebuild. Incremental and any other
                // non-None policy map to a dimension refresh.
                plan.DeferredRebuilds.Add(request.RebuildPolicy == DriveRebuildPolicy.FullComponent
                    ? "RebuildGeometryHost"
                    : "RefreshDimensions");
            }

            // The scope text is "Intent:" followed by the enum name, for example
            // "Intent:ApplyParameters" or "Intent:MoveReferencePlane".
            plan.EventSuppressionScopes.Add($"Intent:{request.IntentKind}");
            plan.Normalize();
            return plan;
        }

        /// <summary>
        /// Relation ids compare case-insensitively, so "Fixed-Input" is pre-planned too, while
        /// values the local solver adds under any other relation id wait for TrackSolvedDof.
        /// </summary>
        private static bool ShouldPreplanSolvedValue(DriveSolvedValue solvedValue)
        {
            if (solvedValue == null)
            {
                return false;
            }

            return string.Equals(solvedValue.RelationId, "fixed-input", StringComparison.OrdinalIgnoreCase)
                || string.Equals(solvedValue.RelationId, "derived-output", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty plan, or one whose writes all have blank DOF ids, passes and leaves the status
        /// Satisfied.
        /// </summary>
        private void ValidateCommitPlan(DriveSolveResult result, DriveCommitPlan commitPlan)
        {
            if (result == null || commitPlan == null || _document?.DriveGraphStore == null)
            {
                return;
            }

            // Stops at the first rejected write, so at most one writer conflict is reported per
            // validation pass.
            foreach (var write in commitPlan.OrderedWrites.Where(item => item != null && !string.IsNullOrWhiteSpace(item.DofNodeId)))
            {
                ValidateCommitWrite(result, write);
                if (result.Status != DriveSolveStatus.Satisfied)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Checks one planned write against the ownership and writer-policy rules. A write whose
        /// DOF is not in the store passes without a check.
        /// </summary>
        private void ValidateCommitWrite(DriveSolveResult result, DriveCommitWrite write)
        {
            // Ownership is tested before writer policy, so a DOF that is both ReadOnly and
            // LegacyOwned reports the ownership message, and only the first failing rule is
            // recorded for a write.
            if (result == null || write == null || string.IsNullOrWhiteSpace(write.DofNodeId) || _document?.DriveGraphStore == null)
            {
                return;
            }

            var dofNode = _document.DriveGraphStore.FindDofNode(write.DofNodeId);
            if (dofNode == null)
            {
                return;
            }

            if (dofNode.Ownership == DriveOwnership.LegacyOwned || dofNode.Ownership == DriveOwnership.ExternalOwned)
            {
                RejectByWriterConflict(result, write.DofNodeId, "提交计划写入口 ownership 冲突：" + write.DofNodeId);
                return;
            }

            if (dofNode.WriterPolicy == DriveWriterPolicy.ReadOnly)
            {
                RejectByWriterConflict(result, write.DofNodeId, "提交计划试图写入只读 DOF：" + write.DofNodeId);
                return;
            }

            // Input-style relations cannot write a DerivedOnly DOF. Relations such as
            // "expr:dimension", "sketch:model-line" and "constraint:*" can still write it.
            if ((string.Equals(write.RelationId, "fixed-input", StringComparison.OrdinalIgnoreCase)
                || string.Equals(write.RelationId, "expr:property", StringComparison.OrdinalIgnoreCase)
                || string.Equals(write.RelationId, "expr:symbol-property", StringComparison.OrdinalIgnoreCase)
                || string.Equals(write.RelationId, "intent:move-reference-plane", StringComparison.OrdinalIgnoreCase))
                && dofNode.WriterPolicy == DriveWriterPolicy.DerivedOnly)
            {
                RejectByWriterConflict(result, write.DofNodeId, "提交计划试图以输入写口改写派生 DOF：" + write.DofNodeId);
            }
        }

        /// <summary>
        /// Both intents use the same rollback wrapper, so all writes of one request share one
        /// record action and one snapshot list and are undone together.
        /// </summary>
        private void ApplyCommitPlan(DriveSolveRequest request, DriveSolveResult result, DriveCommitPlan commitPlan)
        {
            if (request == null || result == null || commitPlan == null)
            {
                return;
            }

            // Intent kinds other than these two are accepted but apply nothing.
            switch (request.IntentKind)
            {
                case DriveIntentKind.ApplyParameters:
                    ApplyCommitPlanWithRollback(
                        request,
                        result,
                        commitPlan,
                        () => ExecuteApplyParametersRequest(request, result, commitPlan));
                    break;
                case DriveIntentKind.MoveReferencePlane:
                    ApplyCommitPlanWithRollback(
                        request,
                        result,
                        commitPlan,
                        () => ExecuteMoveReferencePlaneRequest(request, result, commitPlan));
                    break;
            }
        }

        /// <summary>
        /// Order matters here. Parameters first write properties and dimensions and queue sketch
        /// constraints. Solved reference-plane offsets are then applied and can queue more
        /// constraints. Component positions follow. The queued sketches are solved last, so each
        /// host is solved once with every active target.
        /// </summary>
        private void ExecuteApplyParametersRequest(DriveSolveRequest request, DriveSolveResult result, DriveCommitPlan commitPlan)
        {
            // With no global parameters or no templates, nothing is applied, and the commit still
            // succeeds with no writes.
            if (_document?.GlobalDef == null || _document.DriveGraphTemplates == null || _document.DriveGraphTemplates.Count == 0)
            {
                return;
            }

            // Filled by ExecuteParameterCore and ApplySolvedReferencePlanes, and drained only
            // once, by ExecutePendingSketchSolves at the end of this method.
            var pendingSketchSolves = new Dictionary<string, PendingSketchHostSolve>(StringComparer.OrdinalIgnoreCase);
            // Lives for the whole parameter run, so a model line written for one sketch host and
            // reached again from another must receive the same endpoints within 1e-6.
            var appliedModelLineWrites = new Dictionary<string, SketchModelLineWrite>(StringComparer.OrdinalIgnoreCase);
            // Also lives for the whole run, so a geometry host fed by several sketch hosts is
            // rebuilt once, from the first sketch host that reaches it.
            var rebuiltGeometryHostIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Every parameter writes into the same result and plan, so a DOF set to 250 by one
            // parameter and to 300 by another makes TrackSolvedDof report a writer conflict and
            // abort the run.
            foreach (var paramName in ResolveRequestedParameterNames(request))
            {
                ExecuteParameterCore(paramName, result, commitPlan, pendingSketchSolves);
            }

            ApplySolvedReferencePlanes(result, commitPlan, pendingSketchSolves);
            ApplySolvedComponentInstances(result, commitPlan);
            ExecutePendingSketchSolves(pendingSketchSolves, result, commitPlan, appliedModelLineWrites, rebuiltGeometryHostIds);
        }

        /// <summary>
        /// Scans every numeric solved value, keeps those whose store DOF belongs to a
        /// reference-plane entity and can be traced back to a template node, moves that plane and
        /// queues the sketch constraints it drives.
        /// </summary>
        private void ApplySolvedReferencePlanes(
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            Dictionary<string, PendingSketchHostSolve> pendingSketchSolves)
        {
            if (result == null || commitPlan == null || _document?.DriveGraphTemplates == null || _document.DriveGraphStore == null)
            {
                return;
            }

            // Stops a DOF that appears twice among the solved values from moving its plane twice
            // in the same pass.
            var appliedDofIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ToList takes a copy because TrackSolvedDof appends to SolvedValues during the loop.
            foreach (var solvedValue in result.SolvedValues?.Where(value => value != null && !string.IsNullOrWhiteSpace(value.DofNodeId)).ToList() ?? Enumerable.Empty<DriveSolvedValue>())
            {
                // Values that are not numeric, such as a model-line "x,y,z|x,y,z" text, cannot be
                // plane offsets and are skipped.
                if (!TryConvertToDouble(solvedValue.ValueText, out var offsetValue))
                {
                    continue;
                }

                var dofNode = _document.DriveGraphStore.FindDofNode(solvedValue.DofNodeId);
                // Read-only DOFs are skipped quietly here rather than reported as a conflict, and
                // so are DOFs missing from the store.
                if (dofNode == null || dofNode.WriterPolicy == DriveWriterPolicy.ReadOnly)
                {
                    continue;
                }

                // Only DOFs whose entity node is a reference plane are handled here; component
                // instances are picked up separately by ApplySolvedComponentInstances.
                var entityNode = _document.DriveGraphStore.FindEntityNode(dofNode.EntityNodeId);
                if (entityNode?.EntityKind != DriveEntityKind.ReferencePlane)
                {
                    continue;
                }

                // The store DOF must carry its template graph and node ids; without them the
                // template node cannot be found.
                var templateGraphId = GetMetadataValue(dofNode.Metadata, "TemplateGraphId", string.Empty);
                var templateNodeId = GetMetadataValue(dofNode.Metadata, "TemplateNodeId", string.Empty);
                if (string.IsNullOrWhiteSpace(templateGraphId) || string.IsNullOrWhiteSpace(templateNodeId))
                {
                    continue;
                }

                // Graph ids compare case-insensitively and the first matching template is used.
                var template = _document.DriveGraphTemplates.FirstOrDefault(item => item != null && string.Equals(item.GraphId, templateGraphId, StringComparison.OrdinalIgnoreCase));
                var referencePlaneNode = template?.FindNode(templateNodeId);
                if (referencePlaneNode == null || referencePlaneNode.NodeType != DriveNodeType.ReferencePlane)
                {
                    continue;
                }

                // A false return, for example a DOF already applied in this pass, also stops
                // queueing its sketch constraints.
                if (!ApplySolvedReferencePlane(template, referencePlaneNode, null, offsetValue, result, commitPlan, appliedDofIds))
                {
                    continue;
                }

                // Constraints are found through forward edges leaving the plane node, so only
                // constraint nodes on the receiving end of such an edge are queued.
                foreach (var pair in FindSketchConstraintsDrivenByReferencePlane(template, referencePlaneNode))
                {
                    // Each constraint receives the moved plane's origin coordinate on the resolved
                    // axis, not the raw offset.
                    if (TryResolveReferencePlaneAxisValue(referencePlaneNode, pair.Edge, offsetValue, out var axisValue))
                    {
                        QueueSketchConstraint(
                            template,
                            pair.Node,
                            pair.Edge,
                            axisValue,
                            pendingSketchSolves);
                    }
                }
            }
        }

        /// <summary>
        /// Moves one reference plane to the given offset along its normal after tracking the DOF
        /// write. It returns false without writing when the element, the projected DOF or the work
        /// plane cannot be resolved, or when this DOF was already applied in this pass.
        /// </summary>
        private bool ApplySolvedReferencePlane(
            DriveGraphTemplate template,
            DriveNodeTemplate referencePlaneNode,
            DriveEdgeTemplate edge,
            double offsetValue,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            HashSet<string> appliedDofIds)
        {
            // Edge metadata is merged last, so on a shared key it overrides the node's value.
            var metadata = MergeMetadata(referencePlaneNode?.Metadata, edge?.Metadata);
            // The element id may come from node or edge metadata; a blank value counts as missing
            // because TryGetElementId rejects whitespace.
            if (!TryGetElementId(metadata, "ReferencePlaneElementId", out var referencePlaneElementId))
            {
                return false;
            }

            if (!TryGetReferencePlane(referencePlaneElementId, out var referencePlane) || referencePlane?.WorkPlane == null)
            {
                return false;
            }

            // With a null edge, ResolveProjectedDofNode picks the candidate whose "ProjectedSlot"
            // is "main", or else the first DOF projected from this template node.
            var dofNode = ResolveProjectedDofNode(template, referencePlaneNode, edge);
            // HashSet.Add returns false for a second visit, so each DOF is applied once per pass.
            if (dofNode == null || (appliedDofIds != null && !appliedDofIds.Add(dofNode.DofNodeId)))
            {
                return false;
            }

            // Metadata stored on the plane comes first and template metadata overrides it.
            metadata = MergeMetadata(referencePlane.ReferencePlaneMetadata, metadata);
            if (!TryResolveReferencePlaneWorkPlane(
                referencePlane.WorkPlane,
                metadata,
                offsetValue,
                out var resolvedWorkPlane,
                out var axis))
            {
                return false;
            }

            // Tracking must precede the write. It snapshots the plane for rollback and throws on a
            // conflict, so a rejected write never reaches the element.
            TrackSolvedDofBeforeObjectWrite(dofNode, offsetValue, "constraint:reference-plane", result, commitPlan);
            if (result.Status != DriveSolveStatus.Satisfied)
            {
                return false;
            }

            // The merged metadata, plane values overridden by template values, is what
            // ApplyReferencePlaneWorkPlane copies and extends, so the template's axis or normal
            // keys are carried onto the plane.
            ApplyReferencePlaneWorkPlane(
                referencePlaneElementId,
                resolvedWorkPlane,
                metadata,
                axis,
                offsetValue);

            // The origin is written as invariant "x,y,z" text, for example "0,0,250".
            TraceDriveGraph("ReferencePlane applied: graph=" + template?.GraphId
                + ", element=" + referencePlaneElementId
                + ", offset=" + offsetValue.ToString(CultureInfo.InvariantCulture)
                + ", origin=" + SerializeVector3(resolvedWorkPlane.Origin));
            return true;
        }

        /// <summary>
        /// Works like ApplySolvedReferencePlanes but for component-instance entities: each numeric
        /// solved value sets one coordinate of an instance position, and nothing is queued for
        /// sketch solving afterwards.
        /// </summary>
        private void ApplySolvedComponentInstances(DriveSolveResult result, DriveCommitPlan commitPlan)
        {
            if (result == null || commitPlan == null || _document?.DriveGraphStore == null)
            {
                return;
            }

            var appliedDofIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var solvedValue in result.SolvedValues?.Where(value => value != null && !string.IsNullOrWhiteSpace(value.DofNodeId)).ToList() ?? Enumerable.Empty<DriveSolvedValue>())
            {
                if (!TryConvertToDouble(solvedValue.ValueText, out var axisValue))
                {
                    continue;
                }

                var dofNode = _document.DriveGraphStore.FindDofNode(solvedValue.DofNodeId);
                if (dofNode == null || dofNode.WriterPolicy == DriveWriterPolicy.ReadOnly)
                {
                    continue;
                }

                var entityNode = _document.DriveGraphStore.FindEntityNode(dofNode.EntityNodeId);
                // Thanks to short-circuit evaluation, the DOF id is only claimed in appliedDofIds
                // after the entity has passed the component-instance check.
                if (entityNode?.EntityKind != DriveEntityKind.ComponentInstance || !appliedDofIds.Add(dofNode.DofNodeId))
                {
                    continue;
                }

                ApplySolvedComponentInstance(dofNode, entityNode, axisValue, result, commitPlan);
            }
        }

        /// <summary>
        /// Sets one coordinate of a component instance's position to the solved value. The element
        /// id comes from metadata and falls back to the DOF's own ElementId.
        /// </summary>
        private bool ApplySolvedComponentInstance(
            DriveDofNode dofNode,
            DriveEntityNode entityNode,
            double axisValue,
            DriveSolveResult result,
            DriveCommitPlan commitPlan)
        {
            // DOF metadata is merged after entity metadata, so a per-DOF axis or element id
            // overrides the one on the entity.
            var metadata = MergeMetadata(entityNode?.Metadata, dofNode?.Metadata);
            if (!TryGetElementId(metadata, "ComponentInstanceElementId", out var componentInstanceElementId))
            {
                // Without "ComponentInstanceElementId" metadata, the DOF's own ElementId is tried;
                // a blank one ends the call with false.
                componentInstanceElementId = dofNode?.ElementId;
            }

            if (string.IsNullOrWhiteSpace(componentInstanceElementId)
                || !TryGetComponentInstance(componentInstanceElementId, out var componentInstance))
            {
                return false;
            }

            // Axis lookup order: "ComponentInstanceAxis", then "ConstraintAxis", then the axis
            // implied by the DOF kind.
            var axis = ResolveAxis(
                metadata,
                "ComponentInstanceAxis",
                ResolveAxisFromDofKind(dofNode.DofKind));
            // The position is modified on a copy and only assigned after tracking succeeds. A
            // failed track therefore leaves the instance untouched.
            var position = componentInstance.Position?.Clone() ?? new Vector3();
            // For example axis "Y" and value 300 turn a position (10,20,0) into (10,300,0) on the
            // copy.
            SetModelLineAxisValue(position, axis, axisValue);
            TrackSolvedDofBeforeObjectWrite(dofNode, axisValue, "constraint:component-instance", result, commitPlan);
            if (result.Status != DriveSolveStatus.Satisfied)
            {
                return false;
            }

            componentInstance.Position = position;
            TraceDriveGraph("ComponentInstance applied: element=" + componentInstanceElementId
                + ", axis=" + axis
                + ", value=" + axisValue.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Handles a direct plane move request. The target DOF must be an editable NormalOffset DOF
        /// on that plane element.
        /// </summary>
        private void ExecuteMoveReferencePlaneRequest(DriveSolveRequest request, DriveSolveResult result, DriveCommitPlan commitPlan)
        {
            if (request == null || result == null || commitPlan == null)
            {
                return;
            }

            // An unresolved move request returns silently, leaving the status Satisfied with
            // nothing written, so the caller sees success with no writes.
            if (!TryResolveReferencePlaneMoveRequest(request,
                out var referencePlaneElementId,
                out var offsetValue,
                out var workPlane,
                out var axis))
            {
                return;
            }

            // TryResolveReferencePlaneMoveRequest already found this DOF; it is looked up again
            // here because that method does not hand the DOF or entity back.
            if (!TryGetReferencePlaneTargetDof(referencePlaneElementId, out var dofNode, out var entityNode))
            {
                return;
            }

            TrackSolvedDofBeforeObjectWrite(dofNode, offsetValue, "intent:move-reference-plane", result, commitPlan);
            if (result.Status != DriveSolveStatus.Satisfied)
            {
                return;
            }

            // The work plane passed here was resolved with the plane's metadata merged with the
            // entity's, while only the entity metadata is handed on for
            // ApplyReferencePlaneWorkPlane to copy and extend.
            ApplyReferencePlaneWorkPlane(
                referencePlaneElementId,
                workPlane,
                entityNode?.Metadata,
                axis,
                offsetValue);
        }

        /// <summary>
        /// Runs applyAction inside one record action. On any exception the record change is rolled
        /// back first and the object snapshots are restored after it. The failure is then reported
        /// through the result, so this method never rethrows.
        /// </summary>
        private void ApplyCommitPlanWithRollback(DriveSolveRequest request, DriveSolveResult result, DriveCommitPlan commitPlan, Action applyAction)
        {
            if (request == null || result == null || commitPlan == null)
            {
                return;
            }

            // Without a record document every record call below is skipped, and only the object
            // snapshots undo changes on failure.
            var recordDocument = _document?.DocRecord;
            // Created before the try block so the catch block can restore whatever
            // EnsureRollbackSnapshot captured before the failure.
            _rollbackSnapshots = new List<IDriveObjectSnapshot>();
            _rollbackSnapshotKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                recordDocument?.BeginActionRecord($"DriveGraph:{request.IntentKind}");
                recordDocument?.StartRecordChange();
                // Rejections inside applyAction throw rather than return, which is how a failed
                // track stops the remaining writes and reaches the catch block.
                applyAction?.Invoke();
                // The record change is committed only when applyAction returned without throwing.
                recordDocument?.CommitRecordChange();
                // DOF snapshots are only updated after a successful commit, so a failed run leaves
                // the store's current values as they were.
                SyncCommitPlanSnapshots(commitPlan);
            }
            catch (Exception ex)
            {
                try
                {
                    // A failure during rollback is swallowed so that the object snapshots are
                    // still restored.
                    recordDocument?.RollBackRecordChange();
                }
                catch
                {
                }

                // Snapshots are restored even when the record rollback itself threw, or when there
                // is no record document at all.
                RestoreObjectSnapshots(_rollbackSnapshots);

                // A more specific status already set, such as WriterConflict, RejectedByPolicy or
                // ReconstructionFailure, is kept. Only Satisfied or Failed is turned into
                // ReconstructionFailure.
                if (result.Status == DriveSolveStatus.Satisfied || result.Status == DriveSolveStatus.Failed)
                {
                    result.Status = DriveSolveStatus.ReconstructionFailure;
                    result.Diagnostics.Add(new DriveDiagnosticRecord
                    {
                        DiagnosticCode = "apply-commit-plan-failed",
                        Severity = DriveDiagnosticSeverity.Error,
                        Message = ex.Message
                    });
                }
            }
            finally
            {
                // Cleared before EndActionRecord so the fields are null even when ending the
                // record throws.
                _rollbackSnapshots = null;
                _rollbackSnapshotKeys = null;
                try
                {
                    recordDocument?.EndActionRecord();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A named parameter narrows the run to that one parameter. Otherwise every named global
        /// parameter runs once, case-insensitively distinct, in document order.
        /// </summary>
        private IEnumerable<string> ResolveRequestedParameterNames(DriveSolveRequest request)
        {
            // A named parameter is returned even when no global parameter has that name;
            // ExecuteParameterCore then finds nothing and writes nothing.
            if (request?.ValidationPolicy != null
                && request.ValidationPolicy.TryGetValue("parameterName", out var parameterName)
                && !string.IsNullOrWhiteSpace(parameterName))
            {
                return new[] { parameterName };
            }

            // ToList fixes the list of names before any parameter runs.
            return _document.GlobalDef
                .Where(parameter => parameter != null && !string.IsNullOrWhiteSpace(parameter.Name))
                .Select(parameter => parameter.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds text such as "element:42/dof:offset". ElementId takes priority over EntityNodeId.
        /// An empty string means neither was set.
        /// </summary>
        private string BuildTargetObjectRef(DriveDofNode dofNode)
        {
            // With only EntityNodeId "e7" and no DofKey the text is "entity:e7"; with only a
            // DofKey "offset" it is "/dof:offset".
            if (dofNode == null)
            {
                return string.Empty;
            }

            var parts = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(dofNode.ElementId))
            {
                parts.Append("element:" + dofNode.ElementId);
            }
            else if (!string.IsNullOrWhiteSpace(dofNode.EntityNodeId))
            {
                parts.Append("entity:" + dofNode.EntityNodeId);
            }

            if (!string.IsNullOrWhiteSpace(dofNode.DofKey))
            {
                parts.Append("/dof:" + dofNode.DofKey);
            }

            return parts.ToString();
        }

        /// <summary>
        /// Turns a move request into a plane offset. An absolute target origin
        /// ("targetOriginX/Y/Z") wins over a relative offset ("offsetX/Y/Z"). The result is the dot
        /// product of the target point with the plane normal.
        /// </summary>
        private bool TryResolveReferencePlaneMoveRequest(DriveSolveRequest request,
            out string referencePlaneElementId,
            out double offsetValue,
            out WorkPlane workPlane,
            out string axis)
        {
            referencePlaneElementId = null;
            offsetValue = 0d;
            workPlane = null;
            // "X" is the fallback axis on every early return.
            axis = "X";

            // Move parameters travel in OwnershipContext, not in ValidationPolicy:
            // "referencePlaneElementId", the target origin keys and the offset keys are all read
            // from it.
            if (request?.OwnershipContext == null)
            {
                return false;
            }

            // The target DOF is checked here as well, so a plane with no editable NormalOffset DOF
            // fails before any offset is computed.
            if (!request.OwnershipContext.TryGetValue("referencePlaneElementId", out referencePlaneElementId)
                || string.IsNullOrWhiteSpace(referencePlaneElementId)
                || !TryGetReferencePlane(referencePlaneElementId, out var referencePlane)
                || referencePlane?.WorkPlane == null
                || !TryGetReferencePlaneTargetDof(referencePlaneElementId, out var targetDofNode, out var targetEntityNode))
            {
                return false;
            }

            // Entity metadata is merged last, so it overrides the plane's own metadata for the
            // axis and normal.
            var referencePlaneMetadata = MergeMetadata(referencePlane.ReferencePlaneMetadata, targetEntityNode?.Metadata);
            // This axis is only provisional: both return paths pass axis to
            // TryResolveReferencePlaneWorkPlane, whose out parameter replaces it.
            axis = ResolveAxis(referencePlaneMetadata, "ReferencePlaneAxis", "X");
            var normal = ResolveReferencePlaneNormal(referencePlaneMetadata, referencePlane.WorkPlane);
            // The non-short-circuit & keeps TryParse running even when the key is missing, which
            // the compiler needs for the out variable to be definitely assigned. A missing key
            // gives null, and TryParse rejects it.
            var hasOrigin = request.OwnershipContext.TryGetValue("targetOriginX", out var rawTargetOriginX)
                & double.TryParse(rawTargetOriginX, NumberStyles.Float, CultureInfo.InvariantCulture, out var targetOriginX);
            var hasOriginY = request.OwnershipContext.TryGetValue("targetOriginY", out var rawTargetOriginY)
                & double.TryParse(rawTargetOriginY, NumberStyles.Float, CultureInfo.InvariantCulture, out var targetOriginY);
            var hasOriginZ = request.OwnershipContext.TryGetValue("targetOriginZ", out var rawTargetOriginZ)
                & double.TryParse(rawTargetOriginZ, NumberStyles.Float, CultureInfo.InvariantCulture, out var targetOriginZ);

            // Any single coordinate is enough. Missing coordinates count as 0, for example
            // targetOriginX=100 with normal (1,0,0) gives offset 100.
            if (hasOrigin || hasOriginY || hasOriginZ)
            {
                var targetOrigin = new Vector3(
                    hasOrigin ? targetOriginX : 0d,
                    hasOriginY ? targetOriginY : 0d,
                    hasOriginZ ? targetOriginZ : 0d);
                // The offset is the signed distance of the target point along the normal. Target
                // (100,50,0) with normal (0,1,0) gives offset 50.
                offsetValue = targetOrigin.Dot(normal);
                return TryResolveReferencePlaneWorkPlane(
                    referencePlane.WorkPlane,
                    referencePlaneMetadata,
                    offsetValue,
                    out workPlane,
                    out axis);
            }

            // The current origin, not the base origin, is the starting point, so "offsetX" moves
            // the plane relative to where it sits now.
            var currentOrigin = referencePlane.WorkPlane.Origin?.Clone() ?? new Vector3();
            var offset = new Vector3(
                ParseInvariantDouble(request.OwnershipContext, "offsetX"),
                ParseInvariantDouble(request.OwnershipContext, "offsetY"),
                ParseInvariantDouble(request.OwnershipContext, "offsetZ"));
            // A zero-length offset, or no offset keys at all, means there is nothing to move, and
            // the request applies no write.
            if (offset.LengthSq() <= 1e-24)
            {
                return false;
            }

            // Current origin (10,0,0) plus offset (5,0,0) with normal (1,0,0) gives offset 15.
            var targetCenter = currentOrigin + offset;
            offsetValue = targetCenter.Dot(normal);
            return TryResolveReferencePlaneWorkPlane(
                referencePlane.WorkPlane,
                referencePlaneMetadata,
                offsetValue,
                out workPlane,
                out axis);
        }

        /// <summary>
        /// Element ids compare case-insensitively against the DOF's ElementId text; the entity
        /// comes back null when the store has no node for the DOF's entity id.
        /// </summary>
        private bool TryGetReferencePlaneTargetDof(string referencePlaneElementId,
            out DriveDofNode dofNode,
            out DriveEntityNode entityNode)
        {
            dofNode = null;
            entityNode = null;
            if (string.IsNullOrWhiteSpace(referencePlaneElementId) || _document?.DriveGraphStore == null)
            {
                return false;
            }

            // The first matching DOF wins. It must be editable as input and of kind NormalOffset.
            dofNode = _document.DriveGraphStore.DofNodes
                .FirstOrDefault(node => node != null
                    && string.Equals(node.ElementId, referencePlaneElementId, StringComparison.OrdinalIgnoreCase)
                    && node.EditableAsInput
                    && node.DofKind == DriveDofKind.NormalOffset);
            entityNode = dofNode != null ? _document.DriveGraphStore.FindEntityNode(dofNode.EntityNodeId) : null;
            return dofNode != null;
        }

        /// <summary>
        /// Any kind other than CoordinateY or CoordinateZ, NormalOffset included, maps to "X".
        /// </summary>
        private static string ResolveAxisFromDofKind(DriveDofKind dofKind)
        {
            switch (dofKind)
            {
                case DriveDofKind.CoordinateY:
                    return "Y";
                case DriveDofKind.CoordinateZ:
                    return "Z";
                default:
                    return "X";
            }
        }

        /// <summary>
        /// Replaces the plane's work plane with a copy and writes the axis, offset, normal and base
        /// origin back into its metadata. Later resolutions then start from the same base origin
        /// instead of drifting from the moved origin.
        /// </summary>
        private void ApplyReferencePlaneWorkPlane(string referencePlaneElementId,
            WorkPlane workPlane,
            Dictionary<string, string> metadata,
            string axis,
            double offsetValue)
        {
            // Nothing is written when the element is not a reference plane or no work plane was
            // passed in.
            if (!TryGetReferencePlane(referencePlaneElementId, out var referencePlane) || workPlane == null)
            {
                return;
            }

            // Copied so that the keys added below never reach the caller's dictionary.
            var resolvedMetadata = metadata != null
                ? new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The normal is resolved from the incoming metadata. The base origin is resolved after
            // the new offset is stored, because the given work plane already sits at that offset.
            var normal = ResolveReferencePlaneNormal(resolvedMetadata, workPlane);
            resolvedMetadata["ReferencePlaneOffset"] = offsetValue.ToString(CultureInfo.InvariantCulture);
            // Explicit base-origin keys in the incoming metadata win and are written back
            // unchanged; otherwise, for a plane at (5,0,0) with normal (1,0,0) and offset 5, the
            // base becomes (0,0,0).
            var baseOrigin = ResolveReferencePlaneBaseOrigin(resolvedMetadata, workPlane, normal);
            resolvedMetadata["ReferencePlaneAxis"] = axis;
            // "ReferencePlaneConstraintValue" is the fallback target for FixedPoint and
            // OnReferencePlane sketch constraints.
            resolvedMetadata["ReferencePlaneConstraintValue"] = offsetValue.ToString(CultureInfo.InvariantCulture);
            resolvedMetadata["ReferencePlaneNormalX"] = normal.X.ToString(CultureInfo.InvariantCulture);
            resolvedMetadata["ReferencePlaneNormalY"] = normal.Y.ToString(CultureInfo.InvariantCulture);
            resolvedMetadata["ReferencePlaneNormalZ"] = normal.Z.ToString(CultureInfo.InvariantCulture);
            resolvedMetadata["ReferencePlaneBaseOriginX"] = baseOrigin.X.ToString(CultureInfo.InvariantCulture);
            resolvedMetadata["ReferencePlaneBaseOriginY"] = baseOrigin.Y.ToString(CultureInfo.InvariantCulture);
            resolvedMetadata["ReferencePlaneBaseOriginZ"] = baseOrigin.Z.ToString(CultureInfo.InvariantCulture);
            // A clone is stored, so later changes to the resolved work plane object do not reach
            // the element.
            referencePlane.WorkPlane = workPlane.Clone() ?? new WorkPlane();
            referencePlane.ApplyDriveGraphMetadata(resolvedMetadata, "ReferencePlane", "ReferencePlane");
            // Recorded after the assignment so that it reflects the origin actually stored on the
            // plane.
            referencePlane.ReferencePlaneMetadata["WorkPlaneOrigin"] = SerializeVector3(referencePlane.WorkPlane.Origin);
        }

        /// <summary>
        /// Gives the coordinate, on the plane's axis, of the origin the plane would have at the
        /// given offset. This is the value fed to sketch constraints.
        /// </summary>
        private bool TryResolveReferencePlaneAxisValue(
            DriveNodeTemplate referencePlaneNode,
            DriveEdgeTemplate edge,
            double offsetValue,
            out double axisValue)
        {
            axisValue = 0d;
            var metadata = MergeMetadata(referencePlaneNode?.Metadata, edge?.Metadata);
            if (!TryGetElementId(metadata, "ReferencePlaneElementId", out var referencePlaneElementId))
            {
                return false;
            }

            if (!TryGetReferencePlane(referencePlaneElementId, out var referencePlane) || referencePlane?.WorkPlane == null)
            {
                return false;
            }

            metadata = MergeMetadata(referencePlane.ReferencePlaneMetadata, metadata);
            if (!TryResolveReferencePlaneWorkPlane(
                referencePlane.WorkPlane,
                metadata,
                offsetValue,
                out var resolvedWorkPlane,
                out var axis))
            {
                return false;
            }

            // For base (0,0,0), normal (0,0,1) and offset 250 the moved origin is (0,0,250): axis
            // "Z" gives 250, while a metadata axis "X" on the same plane gives 0.
            axisValue = GetAxisValue(resolvedWorkPlane.Origin, axis);
            return true;
        }

        /// <summary>
        /// Computes the moved work plane without writing it: origin = base origin + normal ×
        /// offset. Base origin (0,0,0), normal (0,0,1) and offset 250 give origin (0,0,250).
        /// </summary>
        private static bool TryResolveReferencePlaneWorkPlane(
            WorkPlane currentWorkPlane,
            Dictionary<string, string> metadata,
            double offsetValue,
            out WorkPlane workPlane,
            out string axis)
        {
            workPlane = null;
            axis = "X";
            if (currentWorkPlane == null)
            {
                return false;
            }

            // The normal is resolved first because the base origin fallbacks step back along it.
            var normal = ResolveReferencePlaneNormal(metadata, currentWorkPlane);
            var baseOrigin = ResolveReferencePlaneBaseOrigin(metadata, currentWorkPlane, normal);
            var movedOrigin = baseOrigin + normal * offsetValue;
            workPlane = currentWorkPlane.Clone() ?? new WorkPlane();
            workPlane.Origin = movedOrigin;
            workPlane.UpdateMatrix();
            // A metadata axis overrides the axis derived from the normal.
            axis = ResolveAxis(metadata, "ReferencePlaneAxis", ResolveAxisFromNormal(normal));
            return true;
        }

        /// <summary>
        /// The normal from metadata is preferred when all three parts parse and it is not zero
        /// length. Then the work plane's Z axis is used, and then world Z. The result is always
        /// normalised.
        /// </summary>
        private static Vector3 ResolveReferencePlaneNormal(Dictionary<string, string> metadata, WorkPlane workPlane)
        {
            if (TryResolveMetadataVector(
                    metadata,
                    "ReferencePlaneNormalX",
                    "ReferencePlaneNormalY",
                    "ReferencePlaneNormalZ",
                    out var metadataNormal)
                && metadataNormal.LengthSq() > 1e-24)
            {
                // Metadata (0,2,0) becomes (0,1,0), so a scaled normal gives the same offsets as a
                // unit one.
                return metadataNormal.Normalize();
            }

            var normal = workPlane?.ZAxis?.Clone();
            // The 1e-24 limit on the squared length means any normal shorter than 1e-12 is treated
            // as missing.
            return normal != null && normal.LengthSq() > 1e-24
                ? normal.Normalize()
                : Vector3.ZAxis.Clone();
        }

        /// <summary>
        /// The base origin is the point at offset 0. Explicit metadata comes first. Otherwise the
        /// stored offset is stepped back along the normal. Otherwise the current origin is
        /// projected onto the parallel plane through the world origin.
        /// </summary>
        private static Vector3 ResolveReferencePlaneBaseOrigin(
            Dictionary<string, string> metadata,
            WorkPlane workPlane,
            Vector3 normal)
        {
            if (TryResolveMetadataVector(
                    metadata,
                    "ReferencePlaneBaseOriginX",
                    "ReferencePlaneBaseOriginY",
                    "ReferencePlaneBaseOriginZ",
                    out var baseOrigin))
            {
                return baseOrigin;
            }

            var currentOrigin = workPlane?.Origin?.Clone() ?? new Vector3();
            if (TryResolveMetadataDouble(metadata, "ReferencePlaneOffset", out var offsetValue))
            {
                // Origin (0,0,250), normal (0,0,1) and stored offset 250 give base (0,0,0).
                return currentOrigin - normal * offsetValue;
            }

            // Origin (3,4,10) with normal (0,0,1) gives base (3,4,0).
            return currentOrigin - normal * currentOrigin.Dot(normal);
        }

        private static string ResolveAxisFromNormal(Vector3 normal)
        {
            if (normal == null)
            {
                return "X";
            }

            var absX = System.Math.Abs(normal.X);
            var absY = System.Math.Abs(normal.Y);
            var absZ = System.Math.Abs(normal.Z);
            // On ties Z wins over Y and Y over X. For example (0.7,0,0.7) gives "Z".
            if (absZ >= absX && absZ >= absY)
            {
                return "Z";
            }

            // For example (0.6,0.8,0) gives "Y" and (0.8,0.6,0) gives "X".
            return absY >= absX
                ? "Y"
                : "X";
        }

        /// <summary>
        /// All three keys must parse, or no vector is returned.
        /// </summary>
        private static bool TryResolveMetadataVector(
            Dictionary<string, string> metadata,
            string xKey,
            string yKey,
            string zKey,
            out Vector3 vector)
        {
            vector = null;
            if (!TryResolveMetadataDouble(metadata, xKey, out var x)
                || !TryResolveMetadataDouble(metadata, yKey, out var y)
                || !TryResolveMetadataDouble(metadata, zKey, out var z))
            {
                return false;
            }

            vector = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Only invariant text parses here, unlike TryConvertToDouble, which retries with the
        /// current culture; "2,5" is rejected, and a missing key or null metadata gives false with
        /// 0.
        /// </summary>
        private static bool TryResolveMetadataDouble(Dictionary<string, string> metadata, string key, out double value)
        {
            value = 0d;
            return metadata != null
                && metadata.TryGetValue(key, out var rawValue)
                && double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Any axis text other than "Y" or "Z" reads X, matching SetModelLineAxisValue.
        /// </summary>
        private static double GetAxisValue(Vector3 point, string axis)
        {
            if (point == null)
            {
                return 0d;
            }

            switch (axis)
            {
                case "Y":
                    return point.Y;
                case "Z":
                    return point.Z;
                default:
                    return point.X;
            }
        }

        /// <summary>
        /// Same as TrackSolvedDof. The name marks call sites that must track before mutating the
        /// object.
        /// </summary>
        private void TrackSolvedDofBeforeObjectWrite(
            DriveDofNode dofNode,
            object value,
            string relationId,
            DriveSolveResult result,
            DriveCommitPlan commitPlan)
        {
            TrackSolvedDof(dofNode, value, relationId, result, commitPlan);
        }

        /// <summary>
        /// Records a solved value and its commit write for one DOF, validates the write, and
        /// snapshots the target object for rollback. Every rejection throws, so a caller inside the
        /// rollback wrapper never reaches its object write.
        /// </summary>
        private void TrackSolvedDof(
            DriveDofNode dofNode,
            object value,
            string relationId,
            DriveSolveResult result,
            DriveCommitPlan commitPlan)
        {
            if (result == null || commitPlan == null)
            {
                return;
            }

            // A target with no store DOF is refused. Writing it would leave no ownership check and
            // no rollback entry.
            if (dofNode == null || string.IsNullOrWhiteSpace(dofNode.DofNodeId))
            {
                RejectByPolicy(result, "missing-projected-dof", "驱动图目标缺少 store DOF 投影，已拒绝本次写入。", null);
                throw new InvalidOperationException("DriveGraph target is missing projected DOF.");
            }

            // The value is serialised first so that comparisons and plan writes use the same
            // invariant text; 250.0 becomes "250".
            var valueText = SerializeSolvedValue(value);
            // The latest value for this DOF is compared.
            var existingSolved = result.SolvedValues.LastOrDefault(item => string.Equals(item.DofNodeId, dofNode.DofNodeId, StringComparison.OrdinalIgnoreCase));
            if (existingSolved == null)
            {
                result.SolvedValues.Add(new DriveSolvedValue
                {
                    DofNodeId = dofNode.DofNodeId,
                    ValueText = valueText,
                    ValueType = dofNode.ValueType,
                    RelationId = relationId
                });
            }
            else if (string.Equals(existingSolved.RelationId, "derived-output", StringComparison.OrdinalIgnoreCase))
            {
                existingSolved.ValueText = valueText;
                existingSolved.ValueType = dofNode.ValueType;
                existingSolved.RelationId = relationId;
            }
            else if (!AreSolvedValuesEquivalent(existingSolved.ValueText, valueText))
            {
                RejectByWriterConflict(result, dofNode.DofNodeId, "同一 DOF 的已解值与执行期写入值不一致：" + existingSolved.ValueText + " / " + valueText);
                throw new InvalidOperationException("DriveGraph solved value conflict: " + dofNode.DofNodeId);
            }

            // Writes are matched by DOF id, so the first planned write for that DOF is the one
            // updated.
            var write = commitPlan.OrderedWrites.FirstOrDefault(item => string.Equals(item.DofNodeId, dofNode.DofNodeId, StringComparison.OrdinalIgnoreCase));
            if (write == null)
            {
                write = new DriveCommitWrite
                {
                    DofNodeId = dofNode.DofNodeId,
                    TargetObjectRef = BuildTargetObjectRef(dofNode),
                    WriteValue = valueText,
                    WriteMode = "DirectWrite",
                    WriterKind = dofNode.WriterPolicy.ToString(),
                    RelationId = relationId
                };
                commitPlan.OrderedWrites.Add(write);
            }
            else
            {
                // An existing planned write keeps its position in OrderedWrites but takes the new
                // value.
                write.WriteValue = valueText;
                write.RelationId = relationId;
            }

            // Overwritten on every track with the store's current snapshot, which stays unchanged
            // until the commit succeeds.
            commitPlan.RollbackSnapshot["before:" + dofNode.DofNodeId] = dofNode.CurrentValueSnapshot ?? string.Empty;
            // Validation sees the updated relation id, so the DerivedOnly rule applies to the
            // relation actually doing this write.
            ValidateCommitWrite(result, write);
            if (result.Status != DriveSolveStatus.Satisfied)
            {
                throw new InvalidOperationException("DriveGraph commit write rejected: " + write.DofNodeId);
            }

            // Runs after validation, so rejected writes take no object snapshot.
            EnsureRollbackSnapshot(write);
        }

        /// <summary>
        /// Removes every solved value and planned write for one DOF, matched case-insensitively; a
        /// blank id removes nothing.
        /// </summary>
        private static void RollbackTrackedDof(string dofNodeId, DriveSolveResult result, DriveCommitPlan commitPlan)
        {
            if (string.IsNullOrWhiteSpace(dofNodeId))
            {
                return;
            }

            result?.SolvedValues?.RemoveAll(item => string.Equals(item?.DofNodeId, dofNodeId, StringComparison.OrdinalIgnoreCase));
            commitPlan?.OrderedWrites?.RemoveAll(item => string.Equals(item?.DofNodeId, dofNodeId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Numbers are written with the invariant culture. For example 2.5 becomes "2.5" and never
        /// "2,5".
        /// </summary>
        private static string SerializeSolvedValue(object value)
        {
            return value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString();
        }

        /// <summary>
        /// Text equal ignoring case counts as equal. Otherwise both sides must parse as invariant
        /// numbers within 1e-9, so "1.0" and "1" are equal.
        /// </summary>
        private static bool AreSolvedValuesEquivalent(string left, string right)
        {
            // Null and empty text compare equal because both sides become an empty string; numbers
            // 1e-10 apart also count as equal.
            if (string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftNumber)
                   && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightNumber)
                   && Math.Abs(leftNumber - rightNumber) < 1e-09;
        }

        /// <summary>
        /// Missing, blank or unparsable values become 0. A partially given offset vector therefore
        /// still moves along the given axes.
        /// </summary>
        private static double ParseInvariantDouble(Dictionary<string, string> values, string key)
        {
            if (values == null || string.IsNullOrWhiteSpace(key) || !values.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            {
                return 0d;
            }

            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0d;
        }

        /// <summary>
        /// Writes one element property from the parameter. Returns 1 when SetProps accepts it and 0
        /// otherwise, including when the target cannot be resolved.
        /// </summary>
        private int ExecutePropertyTarget(DriveNodeTemplate propertyNode, DriveEdgeTemplate edge, object parameterValue)
        {
            if (propertyNode == null || propertyNode.NodeType != DriveNodeType.PropertyTarget)
            {
                return 0;
            }

            // Edge metadata overrides node metadata, so an edge can point the same node at another
            // element or property number.
            if (!TryResolvePropertyTarget(MergeMetadata(propertyNode.Metadata, edge?.Metadata), out var elementId, out var propertyNumber))
            {
                return 0;
            }

            if (!TryGetElement(elementId, out var element))
            {
                return 0;
            }

            var setValue = NormalizePropertyValue(propertyNumber, parameterValue);
            // The property is written as a single (number, value) pair.
            return element.SetProps(new[] { (propertyNumber, setValue) }) ? 1 : 0;
        }

        private static object NormalizePropertyValue(int propertyNumber, object parameterValue)
        {
            // Elevation and depth are coerced to double, so a text parameter such as "300" is
            // stored as a number. Other properties get the value unchanged.
            if (propertyNumber == (int)LcElementProp.Elevation
                || propertyNumber == (int)LcElementProp.Depth)
            {
                // A value that cannot be converted, such as "abc", is passed on unchanged even for
                // elevation or depth.
                if (TryConvertToDouble(parameterValue, out var numericValue))
                {
                    return numericValue;
                }
            }

            return parameterValue;
        }

        /// <summary>
        /// Returns 1 once the definition is found. SetInstanceDefValue's outcome is not checked.
        /// </summary>
        private int ExecuteSymbolPropertyTarget(DriveNodeTemplate propertyNode, DriveEdgeTemplate edge, object parameterValue)
        {
            if (propertyNode == null || propertyNode.NodeType != DriveNodeType.SymbolPropertyTarget)
            {
                return 0;
            }

            if (!TryResolveSymbolPropertyTarget(MergeMetadata(propertyNode.Metadata, edge?.Metadata),
                out var definitionUuid,
                out var symbolUuid,
                out var propertyNumber))
            {
                return 0;
            }

            if (!TryGetComponentDefinition(definitionUuid, out var definition))
            {
                return 0;
            }

            // The document is passed along with the symbol and property number so the definition
            // can apply the value.
            definition.SetInstanceDefValue(_document, symbolUuid, propertyNumber, parameterValue);
            return 1;
        }

        /// <summary>
        /// Locked dimensions keep their value. Only unlocked bound dimensions follow the element.
        /// </summary>
        private static void RefreshPresentationDimensions(LcElement element)
        {
            if (element?.BingDimmensions3 == null || element.BingDimmensions3.Count == 0)
            {
                return;
            }

            foreach (var dimension in element.BingDimmensions3)
            {
                if (dimension != null && !dimension.IsLocked)
                {
                    dimension.OnReferenceEleChange(element);
                }
            }
        }

        /// <summary>
        /// An explicit sketch takes priority. Otherwise a lightweight sketch on the same host is
        /// used. A sketch with no GeometryHostKey matches any geometry host. In both cases a blank
        /// SketchPlaneKey counts as failure.
        /// </summary>
        private bool TryResolveSketchContext(
            DriveGraphTemplate template,
            DriveNodeTemplate geometryHostNode,
            DriveNodeTemplate sketchHostNode,
            SketchTemplate sketch,
            out SketchTemplate lightweightSketch)
        {
            lightweightSketch = null;
            if (sketch != null)
            {
                // The normalised copy replaces the given sketch, and its SketchPlaneKey decides
                // success.
                lightweightSketch = sketch.NormalizeSemantics();
                return !string.IsNullOrWhiteSpace(lightweightSketch.SketchPlaneKey);
            }

            if (template == null || sketchHostNode == null)
            {
                return false;
            }

            // The first lightweight sketch on the same sketch host wins, whether it names this
            // geometry host or none.
            lightweightSketch = template.LightweightSketches?.FirstOrDefault(s =>
                s != null &&
                string.Equals(s.SketchHostKey, sketchHostNode.SourceKey, StringComparison.OrdinalIgnoreCase) &&
                (geometryHostNode == null || string.IsNullOrWhiteSpace(s.GeometryHostKey) ||
                 string.Equals(s.GeometryHostKey, geometryHostNode.SourceKey, StringComparison.OrdinalIgnoreCase)));
            if (lightweightSketch == null)
            {
                return false;
            }

            lightweightSketch = lightweightSketch.NormalizeSemantics();
            return !string.IsNullOrWhiteSpace(lightweightSketch.SketchPlaneKey);
        }

        private bool TryGetElement(string elementId, out LcElement element)
        {
            element = null;
            var elements = _document.ModelSpace?.Elements;
            // A non-numeric id is looked up under key 0 rather than failing at once, so it
            // succeeds only if model space holds an element under 0; the same parsing is used by
            // the other element lookups below.
            if (elements == null || !elements.TryGetValue(long.TryParse(elementId, out var elementIdInt) ? elementIdInt : 0L, out element))
            {
                return false;
            }

            return element != null;
        }

        private bool TryGetDimension(string elementId, out AlbeDor.Core.Elements.LcDimension3 dimension)
        {
            dimension = null;
            if (!TryGetElement(elementId, out var element))
            {
                return false;
            }

            // Any element that is not an LcDimension3 gives false.
            dimension = element as AlbeDor.Core.Elements.LcDimension3;
            return dimension != null;
        }

        private bool TryGetReferencePlane(string elementId, out AlbeDor.Core.Elements.LcWorkPlane3d referencePlane)
        {
            referencePlane = null;
            var elements = _document.ModelSpace?.Elements;
            if (elements == null || !elements.TryGetValue(long.TryParse(elementId, out var elementIdInt) ? elementIdInt : 0L, out var element))
            {
                return false;
            }

            // The element must be an LcWorkPlane3d; any other element type gives false.
            referencePlane = element as AlbeDor.Core.Elements.LcWorkPlane3d;
            return referencePlane != null;
        }

        private bool TryGetModelLine(string elementId, out AlbeDor.Core.Elements.LcCurve3d modelLine)
        {
            modelLine = null;
            var elements = _document.ModelSpace?.Elements;
            if (elements == null || !elements.TryGetValue(long.TryParse(elementId, out var elementIdInt) ? elementIdInt : 0L, out var element))
            {
                return false;
            }

            // Model lines are any LcCurve3d, so lines and other curves both pass.
            modelLine = element as AlbeDor.Core.Elements.LcCurve3d;
            return modelLine != null;
        }

        private bool TryGetComponentInstance(string elementId, out LcComponentInstance componentInstance)
        {
            componentInstance = null;
            if (!TryGetElement(elementId, out var element))
            {
                return false;
            }

            componentInstance = element as LcComponentInstance;
            return componentInstance != null;
        }

        private bool TryGetGeometryHost(string elementId, out LcElement geometryHost)
        {
            geometryHost = null;
            // Any element counts as a geometry host here; the caller decides afterwards whether it
            // can be rebuilt.
            var elements = _document.ModelSpace?.Elements;
            if (elements == null || !elements.TryGetValue(long.TryParse(elementId, out var elementIdInt) ? elementIdInt : 0L, out geometryHost))
            {
                return false;
            }

            return geometryHost != null;
        }

        private bool TryGetComponentDefinition(string definitionUuid, out LcComponentDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(definitionUuid) || _document.UsedComponentDefinitions == null)
            {
                return false;
            }

            // Definitions match by Uuid case-insensitively and the first match is used.
            definition = _document.UsedComponentDefinitions.FirstOrDefault(item =>
                item != null && string.Equals(item.Uuid, definitionUuid, StringComparison.OrdinalIgnoreCase));
            return definition != null;
        }

        private static bool TryResolvePropertyTarget(Dictionary<string, string> metadata, out string elementId, out int propertyNumber)
        {
            elementId = null;
            propertyNumber = 0;
            if (!TryGetElementId(metadata, "PropertyElementId", out elementId))
            {
                return false;
            }

            // PropertyNumber must be integer text in invariant form, for example "12"; "12.0"
            // fails because NumberStyles.Integer allows no decimal point.
            if (!metadata.TryGetValue("PropertyNumber", out var propertyNumberText)
                || string.IsNullOrWhiteSpace(propertyNumberText)
                || !int.TryParse(propertyNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out propertyNumber))
            {
                return false;
            }

            return true;
        }

        private static bool TryResolveSymbolPropertyTarget(Dictionary<string, string> metadata,
            out string definitionUuid,
            out string symbolUuid,
            out int propertyNumber)
        {
            definitionUuid = null;
            symbolUuid = null;
            propertyNumber = 0;
            // All three keys are required; any one missing or blank fails the target.
            if (metadata == null)
            {
                return false;
            }

            if (!metadata.TryGetValue("ComponentDefinitionUuid", out definitionUuid) || string.IsNullOrWhiteSpace(definitionUuid))
            {
                return false;
            }

            if (!metadata.TryGetValue("ComponentSymbolUuid", out symbolUuid) || string.IsNullOrWhiteSpace(symbolUuid))
            {
                return false;
            }

            if (!metadata.TryGetValue("PropertyNumber", out var propertyNumberText)
                || string.IsNullOrWhiteSpace(propertyNumberText)
                || !int.TryParse(propertyNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out propertyNumber))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Metadata on the node wins over the edge, and the node's SourceKey is the last fallback.
        /// </summary>
        private static bool TryResolveDimensionElementId(DriveNodeTemplate node, DriveEdgeTemplate edge, out string elementId)
        {
            elementId = null;
            if (!TryGetElementId(node?.Metadata, "DimensionElementId", out elementId)
                && !TryGetElementId(edge?.Metadata, "DimensionElementId", out elementId))
            {
                if (node?.SourceKey == null)
                {
                    return false;
                }

                // The fallback takes SourceKey as it is; only a null SourceKey counts as missing.
                elementId = node.SourceKey;
            }

            return true;
        }

        private static bool TryResolveModelLineElementId(DriveNodeTemplate node, DriveEdgeTemplate edge, out string elementId)
        {
            elementId = null;
            if (!TryGetElementId(node?.Metadata, "ModelLineElementId", out elementId)
                && !TryGetElementId(edge?.Metadata, "ModelLineElementId", out elementId))
            {
                if (node?.SourceKey == null)
                {
                    return false;
                }

                // As with dimensions, only a null SourceKey counts as missing.
                elementId = node.SourceKey;
            }

            return true;
        }

        /// <summary>
        /// Id lookup order: node, edge, sketch metadata, then the node's SourceKey, then the
        /// sketch's GeometryHostKey.
        /// </summary>
        private static bool TryResolveGeometryHostElementId(
            DriveNodeTemplate node,
            DriveEdgeTemplate edge,
            SketchTemplate lightweightSketch,
            out string elementId)
        {
            elementId = null;
            if (!TryGetElementId(node?.Metadata, "GeometryHostElementId", out elementId)
                && !TryGetElementId(edge?.Metadata, "GeometryHostElementId", out elementId)
                && !TryGetElementId(lightweightSketch?.Metadata, "GeometryHostElementId", out elementId))
            {
                if (node?.SourceKey != null)
                {
                    elementId = node.SourceKey;
                }
                else if (lightweightSketch?.GeometryHostKey != null)
                {
                    elementId = lightweightSketch.GeometryHostKey;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryGetElementId(Dictionary<string, string> metadata, string key, out string elementId)
        {
            elementId = null;
            if (metadata == null)
            {
                return false;
            }

            if (!metadata.TryGetValue(key, out elementId))
            {
                return false;
            }

            // A key with a blank value returns false but still leaves that blank value in the out
            // parameter.
            return !string.IsNullOrWhiteSpace(elementId);
        }

        /// <summary>
        /// Any axis text other than "Y" or "Z" writes X.
        /// </summary>
        private static bool SetModelLineAxisValue(Vector3 point, string axis, double axisValue)
        {
            if (point == null)
            {
                return false;
            }

            switch (axis)
            {
                case "Y":
                    point.Y = axisValue;
                    return true;
                case "Z":
                    point.Z = axisValue;
                    return true;
                case "X":
                default:
                    point.X = axisValue;
                    return true;
            }
        }

        /// <summary>
        /// Applies one global parameter to every template holding a parameter node with that source
        /// key. Only forward edges are followed, in ascending priority.
        /// </summary>
        private void ExecuteParameterCore(
            string paramName,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            Dictionary<string, PendingSketchHostSolve> pendingSketchSolves)
        {
            if (string.IsNullOrWhiteSpace(paramName))
            {
                return;
            }

            // The name is resolved through GetItemByName; a name without a global parameter ends
            // the call with no writes.
            var parameter = _document.GlobalDef?.GetItemByName(paramName);
            if (parameter == null)
            {
                return;
            }

            // Dimension targets need a numeric value. Property and symbol targets take the raw
            // value.
            var hasNumericValue = TryConvertToDouble(parameter.Value, out var numericValue);

            var templates = _document.DriveGraphTemplates;
            if (templates == null || templates.Count == 0)
            {
                return;
            }

            // Shared across templates, so a dimension reached from several templates or edges is
            // set once, by the first edge in template and priority order.
            var processedDimensionElementIds = new HashSet<string>();
            foreach (var template in templates)
            {
                if (template == null)
                {
                    continue;
                }

                // Rebuilt so that FindNode and FindNodeBySourceKey reflect the current node list.
                template.RebuildNodeMap();
                var parameterNode = template.FindNodeBySourceKey(paramName);
                if (parameterNode == null || parameterNode.NodeType != DriveNodeType.Parameter)
                {
                    continue;
                }

                // OrderBy is stable, so edges with equal priority keep their order from the
                // template's edge list.
                var outgoingEdges = template.Edges?
                    .Where(e => e != null && e.ForwardEnabled && e.FromNodeId == parameterNode.NodeId)
                    .OrderBy(e => e.Priority)
                    .ToList();

                if (outgoingEdges == null || outgoingEdges.Count == 0)
                {
                    continue;
                }

                foreach (var edge in outgoingEdges)
                {
                    var targetNode = template.FindNode(edge.ToNodeId);
                    if (targetNode == null)
                    {
                        continue;
                    }

                    if (targetNode.NodeType == DriveNodeType.PropertyTarget)
                    {
                        // A value solved for this property's DOF replaces the raw parameter value.
                        var resolvedParameterValue = ResolveSolvedValueForTemplateNode(template, targetNode, edge, parameter.Value, result);
                        if (TrackSolvedTarget(template, targetNode, edge, resolvedParameterValue, "expr:property", result, commitPlan, beforeObjectWrite: true))
                        {
                            ExecutePropertyTarget(targetNode, edge, resolvedParameterValue);
                        }
                    }
                    else if (targetNode.NodeType == DriveNodeType.SymbolPropertyTarget)
                    {
                        // Symbol properties take the raw parameter value; no solved value is
                        // looked up for them.
                        if (TrackSolvedTarget(template, targetNode, edge, parameter.Value, "expr:symbol-property", result, commitPlan, beforeObjectWrite: true))
                        {
                            ExecuteSymbolPropertyTarget(targetNode, edge, parameter.Value);
                        }
                    }
                    else if (targetNode.NodeType == DriveNodeType.Dimension)
                    {
                        // A parameter value that is not numeric, such as "abc", skips every
                        // dimension edge but still drives property and symbol property edges.
                        if (!hasNumericValue)
                        {
                            continue;
                        }

                        if (!TryResolveDimensionElementId(targetNode, edge, out var elementId)
                            || !processedDimensionElementIds.Add(elementId))
                        {
                            continue;
                        }

                        // Tracking happens before SetPresentationValue, so a rejected write throws
                        // before the dimension changes.
                        if (TryGetDimension(elementId, out var dimension)
                            && TrackSolvedTarget(template, targetNode, edge, numericValue, "expr:dimension", result, commitPlan, beforeObjectWrite: true))
                        {
                            // The dimension only changes after tracking has succeeded and its
                            // snapshot has been taken.
                            dimension.SetPresentationValue(numericValue);
                            // Constraints are only queued here. They are solved together after all
                            // parameters have run.
                            QueueSketchConstraints(template, targetNode, edge, numericValue, pendingSketchSolves, result);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the latest numeric solved value for the node's projected DOF, so a solved "275"
        /// beats a parameter value 250; missing or non-numeric solved text gives the fallback.
        /// </summary>
        private double ResolveSolvedValueForTemplateNode(
            DriveGraphTemplate template,
            DriveNodeTemplate targetNode,
            DriveEdgeTemplate edge,
            double fallbackValue,
            DriveSolveResult result)
        {
            return TryResolveSolvedDoubleForTemplateNode(template, targetNode, edge, result, out var solvedValue)
                ? solvedValue
                : fallbackValue;
        }

        private bool TryResolveSolvedDoubleForTemplateNode(
            DriveGraphTemplate template,
            DriveNodeTemplate targetNode,
            DriveEdgeTemplate edge,
            DriveSolveResult result,
            out double numericValue)
        {
            numericValue = 0d;
            if (targetNode == null || result?.SolvedValues == null)
            {
                return false;
            }

            // Without a projected DOF there is nothing to look up, and the method reports no
            // value.
            var dofNode = ResolveProjectedDofNode(template, targetNode, edge);
            if (dofNode == null)
            {
                return false;
            }

            var solvedValue = result.SolvedValues.LastOrDefault(item => item != null && string.Equals(item.DofNodeId, dofNode.DofNodeId, StringComparison.OrdinalIgnoreCase));
            return solvedValue != null && TryConvertToDouble(solvedValue.ValueText, out numericValue);
        }

        /// <summary>
        /// Unlike the double version, a solved value that does not parse still replaces the
        /// fallback, as raw text, through ConvertSolvedValue.
        /// </summary>
        private object ResolveSolvedValueForTemplateNode(DriveGraphTemplate template, DriveNodeTemplate targetNode, DriveEdgeTemplate edge, object fallbackValue, DriveSolveResult result)
        {
            if (targetNode == null || result?.SolvedValues == null)
            {
                return fallbackValue;
            }

            var dofNode = ResolveProjectedDofNode(template, targetNode, edge);
            if (dofNode == null)
            {
                return fallbackValue;
            }

            var solvedValue = result.SolvedValues.LastOrDefault(item => item != null && string.Equals(item.DofNodeId, dofNode.DofNodeId, StringComparison.OrdinalIgnoreCase));
            if (solvedValue == null)
            {
                return fallbackValue;
            }

            return ConvertSolvedValue(solvedValue, fallbackValue);
        }

        private static object ConvertSolvedValue(DriveSolvedValue solvedValue, object fallbackValue)
        {
            if (solvedValue == null)
            {
                return fallbackValue;
            }

            // The solved text is converted to the fallback's runtime type. If parsing fails, the
            // raw text is returned.
            if (fallbackValue is double && TryConvertToDouble(solvedValue.ValueText, out var doubleValue))
            {
                return doubleValue;
            }

            if (fallbackValue is float && TryConvertToDouble(solvedValue.ValueText, out var floatValue))
            {
                return (float)floatValue;
            }

            if (fallbackValue is decimal && decimal.TryParse(solvedValue.ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalValue))
            {
                return decimalValue;
            }

            // For an int fallback, "12.5" does not parse as an integer, so the text "12.5" itself
            // is returned.
            if (fallbackValue is int && int.TryParse(solvedValue.ValueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
            {
                return intValue;
            }

            if (fallbackValue is long && long.TryParse(solvedValue.ValueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longValue))
            {
                return longValue;
            }

            if (fallbackValue is bool && bool.TryParse(solvedValue.ValueText, out var boolValue))
            {
                return boolValue;
            }

            return solvedValue.ValueText ?? fallbackValue;
        }

        /// <summary>
        /// Returns false only when inputs are missing. A rejected write throws from TrackSolvedDof
        /// and does not return false.
        /// </summary>
        private bool TrackSolvedTarget(
            DriveGraphTemplate template,
            DriveNodeTemplate targetNode,
            DriveEdgeTemplate edge,
            object value,
            string relationId,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            bool beforeObjectWrite = false)
        {
            if (targetNode == null || result == null || commitPlan == null || _document?.DriveGraphStore == null)
            {
                return false;
            }

            // The DOF is resolved here rather than passed in; a null result is still handed on so
            // TrackSolvedDof can reject it as a missing projection.
            var dofNode = ResolveProjectedDofNode(template, targetNode, edge);
            if (beforeObjectWrite)
            {
                TrackSolvedDofBeforeObjectWrite(dofNode, value, relationId, result, commitPlan);
            }
            else
            {
                TrackSolvedDof(dofNode, value, relationId, result, commitPlan);
            }

            return result.Status == DriveSolveStatus.Satisfied;
        }

        /// <summary>
        /// Finds the store DOF projected from a template node through matching "TemplateGraphId"
        /// and "TemplateNodeId". Order of preference: the edge's sketch point key (sketch entities
        /// only), then the edge's projected slot, then the slot "main", then the first candidate.
        /// </summary>
        private DriveDofNode ResolveProjectedDofNode(DriveGraphTemplate template, DriveNodeTemplate targetNode, DriveEdgeTemplate edge)
        {
            if (targetNode == null || _document?.DriveGraphStore == null)
            {
                return null;
            }

            var templateGraphId = template?.GraphId;
            var templateNodeId = targetNode.NodeId;
            // The template's GraphId and the node's NodeId come first; metadata, node before edge,
            // is used only when those are blank.
            if (string.IsNullOrWhiteSpace(templateGraphId))
            {
                templateGraphId = GetMetadataValue(targetNode.Metadata, "TemplateGraphId", GetMetadataValue(edge?.Metadata, "TemplateGraphId", string.Empty));
            }

            if (string.IsNullOrWhiteSpace(templateNodeId))
            {
                templateNodeId = GetMetadataValue(targetNode.Metadata, "TemplateNodeId", GetMetadataValue(edge?.Metadata, "TemplateNodeId", string.Empty));
            }

            if (string.IsNullOrWhiteSpace(templateGraphId) || string.IsNullOrWhiteSpace(templateNodeId))
            {
                return null;
            }

            // Every store DOF is scanned on each call, and both ids compare case-insensitively.
            var candidates = _document.DriveGraphStore.DofNodes
                .Where(node => node != null
                    && string.Equals(GetMetadataValue(node.Metadata, "TemplateGraphId", string.Empty), templateGraphId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(GetMetadataValue(node.Metadata, "TemplateNodeId", string.Empty), templateNodeId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            var pointDofKey = GetMetadataValue(edge?.Metadata, "SketchConstraintPointDofKey", string.Empty);
            if (!string.IsNullOrWhiteSpace(pointDofKey) && targetNode.NodeType == DriveNodeType.SketchEntity)
            {
                var pointDofNode = candidates.FirstOrDefault(node =>
                    string.Equals(GetMetadataValue(node.Metadata, "SketchConstraintPointDofKey", string.Empty), pointDofKey, StringComparison.OrdinalIgnoreCase));
                if (pointDofNode != null)
                {
                    return pointDofNode;
                }
            }

            var projectedSlot = GetMetadataValue(edge?.Metadata, "ProjectedSlot", string.Empty);
            if (!string.IsNullOrWhiteSpace(projectedSlot))
            {
                var slotMatched = candidates.FirstOrDefault(node =>
                    string.Equals(GetMetadataValue(node.Metadata, "ProjectedSlot", string.Empty), projectedSlot, StringComparison.OrdinalIgnoreCase));
                if (slotMatched != null)
                {
                    return slotMatched;
                }
            }

            // For candidates with slots "start", "main" and none, and an edge slot "end", the
            // "main" candidate is returned; with no "main" the "start" one, being first, is
            // returned.
            return candidates.FirstOrDefault(node =>
                       string.Equals(GetMetadataValue(node.Metadata, "ProjectedSlot", string.Empty), "main", StringComparison.OrdinalIgnoreCase))
                   ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Takes one snapshot per object, keyed by kind and element id. It is chosen by relation
        /// id, so a new relation that writes an object needs its own case here or it will not be
        /// rolled back.
        /// </summary>
        private void EnsureRollbackSnapshot(DriveCommitWrite write)
        {
            if (write == null || string.IsNullOrWhiteSpace(write.DofNodeId) || _document?.DriveGraphStore == null || _rollbackSnapshots == null || _rollbackSnapshotKeys == null)
            {
                return;
            }

            var dofNode = _document.DriveGraphStore.FindDofNode(write.DofNodeId);
            if (dofNode == null)
            {
                return;
            }

            // The switch matches relation ids exactly, so callers must pass them in this lowercase
            // form for an object snapshot to be taken.
            switch (write.RelationId)
            {
                case "intent:move-reference-plane":
                case "constraint:reference-plane":
                    if (string.IsNullOrWhiteSpace(dofNode.ElementId) || !TryGetReferencePlane(dofNode.ElementId, out var referencePlane) || referencePlane == null)
                    {
                        break;
                    }
                    // The key uses the element id, so several DOFs on one plane share the single
                    // snapshot taken before the first of them is written.
                    var persistentKey = $"reference-plane:{dofNode.ElementId}";
                    if (!_rollbackSnapshotKeys.Add(persistentKey))
                    {
                        break;
                    }
                    // Captures the work plane, a metadata copy and all role fields so Restore can
                    // put the plane back as a whole.
                    _rollbackSnapshots.Add(new ReferencePlaneSnapshot(referencePlane, referencePlane.WorkPlane?.Clone(), CloneDictionary(referencePlane.ReferencePlaneMetadata), referencePlane.WorkPlaneSourceKind, referencePlane.WorkPlanePrimaryRole, referencePlane.ReferencePlaneRole, referencePlane.SketchPlaneRole, referencePlane.SketchHostKey, referencePlane.GeometryHostKey, referencePlane.SketchPlaneElementId, referencePlane.IsReferencePlane, referencePlane.IsSketchPlane));
                    break;
                case "constraint:component-instance":
                    if (string.IsNullOrWhiteSpace(dofNode.ElementId) || !TryGetComponentInstance(dofNode.ElementId, out var componentInstance))
                    {
                        break;
                    }
                    var componentInstanceKey = $"component-instance:{dofNode.ElementId}";
                    if (!_rollbackSnapshotKeys.Add(componentInstanceKey))
                    {
                        break;
                    }
                    // Both transform and position are copied; Restore prefers the transform when
                    // one was captured.
                    _rollbackSnapshots.Add(new ComponentInstanceSnapshot(componentInstance, componentInstance.Transform3d?.Clone(), componentInstance.Position?.Clone()));
                    break;
                case "sketch:model-line":
                    if (string.IsNullOrWhiteSpace(dofNode.ElementId) || !TryGetModelLine(dofNode.ElementId, out var modelLine))
                    {
                        break;
                    }

                    if (modelLine?.Curve3d == null)
                    {
                        break;
                    }
                    var modelLineKey = $"model-line:{dofNode.ElementId}";
                    if (!_rollbackSnapshotKeys.Add(modelLineKey))
                    {
                        break;
                    }
                    // The snapshot constructor also copies Start and End when the element is a
                    // line.
                    _rollbackSnapshots.Add(new ModelLineSnapshot(modelLine, modelLine.Curve3d.Clone()));
                    break;
                case "rebuild:geometry-host":
                case "sketch:geometry-host":
                    if (string.IsNullOrWhiteSpace(dofNode.ElementId) || !TryGetGeometryHost(dofNode.ElementId, out var geometryHost))
                    {
                        break;
                    }

                    // Only extrude hosts are snapshotted. Other rebuild targets are not restored
                    // on failure.
                    if (!(geometryHost is LcRvtExtrude3d extrude))
                    {
                        break;
                    }
                    var extrudeKey = $"geometry-host:{dofNode.ElementId}";
                    if (!_rollbackSnapshotKeys.Add(extrudeKey))
                    {
                        break;
                    }
                    // Model lines, profile and solid are copied so the extrude can be put back
                    // after a failed rebuild.
                    _rollbackSnapshots.Add(new RvtExtrudeSnapshot(extrude, CloneModelLines(extrude.ModelLines), extrude.Profile?.Clone(), extrude.Solid3d?.Clone()));
                    break;
                case "expr:dimension":
                    if (string.IsNullOrWhiteSpace(dofNode.ElementId) || !TryGetDimension(dofNode.ElementId, out var dimension))
                    {
                        break;
                    }
                    var dimensionKey = $"dimension:{dofNode.ElementId}";
                    if (!_rollbackSnapshotKeys.Add(dimensionKey))
                    {
                        break;
                    }
                    // The dimension's stored value is read from a private field by reflection.
                    // Renaming that field silently gives null.
                    _rollbackSnapshots.Add(new DimensionSnapshot(dimension, CloneDimensionSegments(dimension.Segments), ReadPrivateField<double?>(dimension, "_value")));
                    break;
                case "expr:symbol-property":
                    // The definition, symbol and property number come from the store entity node's
                    // metadata; if any key is missing or the number does not parse, nothing is
                    // captured for this write.
                    var entityNode = _document.DriveGraphStore.FindEntityNode(dofNode.EntityNodeId);
                    if (entityNode?.Metadata != null
                        && entityNode.Metadata.TryGetValue("ComponentDefinitionUuid", out var definitionUuid)
                        && entityNode.Metadata.TryGetValue("ComponentSymbolUuid", out var symbolUuid)
                        && entityNode.Metadata.TryGetValue("PropertyNumber", out var propertyNumberText)
                        && int.TryParse(propertyNumberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var propertyNumber)
                        && TryGetComponentDefinition(definitionUuid, out var definition))
                    {
                        var symbol = definition.PreSymbols?.FirstOrDefault(item => item != null && string.Equals(item.Uuid, symbolUuid, StringComparison.OrdinalIgnoreCase));
                        var propertyDef = definition.PropertyDefs2?.FirstOrDefault(item => item != null && item.Id == propertyNumber);
                        var propertyName = propertyDef?.Name;
                        // The key reads like "symbol-property:D1:S1:12", one per definition,
                        // symbol and property.
                        var symbolKey = $"symbol-property:{definitionUuid}:{symbolUuid}:{propertyNumber}";
                        if (_rollbackSnapshotKeys.Add(symbolKey))
                        {
                            _rollbackSnapshots.Add(new SymbolPropertySnapshot(definition, symbol, propertyName));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Restores in reverse order of capture so that the earliest snapshot of related objects is
        /// applied last. A failing restore is skipped so that the others still run.
        /// </summary>
        private void RestoreObjectSnapshots(List<IDriveObjectSnapshot> snapshots)
        {
            if (snapshots == null || snapshots.Count == 0)
            {
                return;
            }

            for (var i = snapshots.Count - 1; i >= 0; i--)
            {
                try
                {
                    snapshots[i]?.Restore();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Commits each planned write's value as the DOF's current snapshot. A later write planned
        /// for the same DOF would overwrite an earlier one.
        /// </summary>
        private void SyncCommitPlanSnapshots(DriveCommitPlan commitPlan)
        {
            if (commitPlan == null || _document?.DriveGraphStore == null)
            {
                return;
            }

            foreach (var write in commitPlan.OrderedWrites.Where(item => item != null && !string.IsNullOrWhiteSpace(item.DofNodeId)))
            {
                var dofNode = _document.DriveGraphStore.FindDofNode(write.DofNodeId);
                if (dofNode == null)
                {
                    continue;
                }

                // The stored text is the raw write value, for example "0,0,0|100,0,0" for a model
                // line or the element id for a geometry host rebuild.
                dofNode.CurrentValueSnapshot = write.WriteValue;
            }
        }

        /// <summary>
        /// A null source gives an empty case-insensitive dictionary, so a restored plane never
        /// receives null metadata.
        /// </summary>
        private static Dictionary<string, string> CloneDictionary(Dictionary<string, string> metadata)
        {
            if (metadata == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);
        }

        private static List<AlbeDor.Core.Elements.LcCurve3d> CloneModelLines(IEnumerable<AlbeDor.Core.Elements.LcCurve3d> modelLines)
        {
            if (modelLines == null)
            {
                return new List<AlbeDor.Core.Elements.LcCurve3d>();
            }

            // Lines whose Clone does not return an LcCurve3d are dropped from the copy.
            return modelLines
                .Where(line => line != null)
                .Select(line => line.Clone() as AlbeDor.Core.Elements.LcCurve3d)
                .Where(line => line != null)
                .ToList();
        }

        private static List<AlbeDor.Core.Elements.LcDimensionSegement> CloneDimensionSegments(IEnumerable<AlbeDor.Core.Elements.LcDimensionSegement> segments)
        {
            if (segments == null)
            {
                return new List<AlbeDor.Core.Elements.LcDimensionSegement>();
            }

            return segments.Select(CloneDimensionSegment).Where(segment => segment != null).ToList();
        }

        private static AlbeDor.Core.Elements.LcDimensionSegement CloneDimensionSegment(AlbeDor.Core.Elements.LcDimensionSegement segment)
        {
            if (segment == null)
            {
                return null;
            }

            // Fields are copied one by one and Dimension is left unset; DimensionSnapshot.Restore
            // sets it when it adds the segment back.
            return new AlbeDor.Core.Elements.LcDimensionSegement
            {
                Above = segment.Above,
                Below = segment.Below,
                IsLocked = segment.IsLocked,
                LeaderEndPosition = segment.LeaderEndPosition?.Clone(),
                Origin = segment.Origin?.Clone(),
                Prefix = segment.Prefix,
                Suffix = segment.Suffix,
                TextPosition = segment.TextPosition?.Clone(),
                Value = segment.Value,
                ValueOverride = segment.ValueOverride
            };
        }

        private static T ReadPrivateField<T>(object target, string fieldName)
        {
            if (target == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return default;
            }

            // Returns default when the field is missing or holds another type, so for double? a
            // missing field gives null.
            var field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            return field?.GetValue(target) is T typed ? typed : default;
        }

        /// <summary>
        /// Later sets override earlier ones. Keys compare case-insensitively, and null sets are
        /// skipped.
        /// </summary>
        private static Dictionary<string, string> MergeMetadata(params Dictionary<string, string>[] metadataSets)
        {
            // For example {"ConstraintAxis":"X"} followed by {"constraintaxis":"Y"} gives one
            // entry holding "Y".
            var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (metadataSets == null)
            {
                return merged;
            }

            foreach (var metadataSet in metadataSets)
            {
                if (metadataSet == null)
                {
                    continue;
                }

                foreach (var pair in metadataSet)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            return merged;
        }

        private static string GetMetadataValue(Dictionary<string, string> metadata, string key, string defaultValue)
        {
            // A blank stored value counts as missing and gives the default.
            return metadata != null && metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// Lookup order: preferredKey, then "ConstraintAxis", then the fallback. The result is
        /// always "X", "Y" or "Z", and unknown text becomes "X".
        /// </summary>
        private static string ResolveAxis(Dictionary<string, string> metadata, string preferredKey, string fallbackAxis)
        {
            // With no preferred key and "ConstraintAxis" set to " y ", trimming and upper-casing
            // give "Y".
            var axis = GetMetadataValue(metadata, preferredKey, GetMetadataValue(metadata, "ConstraintAxis", fallbackAxis));
            switch ((axis ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "Y":
                    return "Y";
                case "Z":
                    return "Z";
                default:
                    return "X";
            }
        }

        private static string SerializeVector3(Vector3 vector)
        {
            if (vector == null)
            {
                return string.Empty;
            }

            // (1.5,0,-2) becomes "1.5,0,-2"; null becomes empty text.
            return FormattableString.Invariant($"{vector.X},{vector.Y},{vector.Z}");
        }

        private static bool TryConvertToDouble(object value, out double result)
        {
            result = 0;
            // Null gives false with 0, so callers cannot confuse a missing value with zero.
            if (value == null)
            {
                return false;
            }

            if (value is double doubleValue)
            {
                result = doubleValue;
                return true;
            }

            if (value is float floatValue)
            {
                result = floatValue;
                return true;
            }

            if (value is int intValue)
            {
                result = intValue;
                return true;
            }

            if (value is long longValue)
            {
                result = longValue;
                return true;
            }

            if (value is decimal decimalValue)
            {
                result = (double)decimalValue;
                return true;
            }

            if (value is string stringValue)
            {
                // The invariant culture is tried first, so "1.5" always parses. Only text the
                // invariant culture rejects is retried with the current culture.
                return double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                    || double.TryParse(stringValue, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
            }

            // Other types go through invariant text: a short 7 becomes "7" and parses, while a
            // bool becomes "True" and fails.
            var converted = Convert.ToString(value, CultureInfo.InvariantCulture);
            return double.TryParse(converted, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Queues the sketch constraints fed by a dimension. It also queues those reached through
        /// reference planes the dimension drives, but only when the plane's DOF already has a
        /// numeric solved value.
        /// </summary>
        private bool QueueSketchConstraints(
            DriveGraphTemplate template,
            DriveNodeTemplate dimensionNode,
            DriveEdgeTemplate dimensionEdge,
            double parameterValue,
            Dictionary<string, PendingSketchHostSolve> pendingSketchSolves,
            DriveSolveResult result = null)
        {
            if (template == null || dimensionNode == null || pendingSketchSolves == null)
            {
                return false;
            }

            var queued = false;
            // Each forward edge from the dimension to a SketchConstraint node queues that
            // constraint with the dimension value itself.
            var constraintEdges = template.Edges?
                .Where(edge => edge != null && edge.ForwardEnabled && edge.FromNodeId == dimensionNode.NodeId)
                .Select(edge => new { Edge = edge, Node = template.FindNode(edge.ToNodeId) })
                .Where(item => item.Node != null && item.Node.NodeType == DriveNodeType.SketchConstraint)
                .ToList();

            if (constraintEdges != null)
            {
                foreach (var pair in constraintEdges)
                {
                    // The or-assignment records whether any constraint was queued while still
                    // processing every edge.
                    queued |= QueueSketchConstraint(template, pair.Node, pair.Edge, parameterValue, pendingSketchSolves);
                }
            }

            var referencePlaneEdges = template.Edges?
                .Where(edge => edge != null && edge.ForwardEnabled && edge.FromNodeId == dimensionNode.NodeId)
                .Select(edge => new { Edge = edge, Node = template.FindNode(edge.ToNodeId) })
                .Where(item => item.Node != null && item.Node.NodeType == DriveNodeType.ReferencePlane)
                .ToList();

            if (referencePlaneEdges != null)
            {
                foreach (var pair in referencePlaneEdges)
                {
                    // When no result is passed, this lookup fails and no plane-driven constraint
                    // is queued.
                    if (!TryResolveSolvedDoubleForTemplateNode(template, pair.Node, pair.Edge, result, out var referenceOffsetValue))
                    {
                        continue;
                    }

                    foreach (var referencePlanePair in FindSketchConstraintsDrivenByReferencePlane(template, pair.Node))
                    {
                        if (!TryResolveReferencePlaneAxisValue(pair.Node, referencePlanePair.Edge, referenceOffsetValue, out var axisValue))
                        {
                            continue;
                        }

                        queued |= QueueSketchConstraint(template, referencePlanePair.Node, referencePlanePair.Edge, axisValue, pendingSketchSolves);
                    }
                }
            }

            return queued;
        }

        private bool QueueSketchConstraint(
            DriveGraphTemplate template,
            DriveNodeTemplate constraintNode,
            DriveEdgeTemplate edge,
            double targetValue,
            Dictionary<string, PendingSketchHostSolve> pendingSketchSolves)
        {
            // The key comes from the constraint's or the edge's "SketchHostKey" metadata, the edge
            // winning; without it the constraint is not queued.
            var sketchHostKey = ResolveSketchHostKey(constraintNode, edge);
            if (string.IsNullOrWhiteSpace(sketchHostKey))
            {
                return false;
            }

            // One pending solve per graph id and sketch host. Constraints from different
            // parameters join the same solve.
            var pendingSketchSolveKey = BuildPendingSketchSolveKey(template, sketchHostKey);
            if (!pendingSketchSolves.TryGetValue(pendingSketchSolveKey, out var pendingSketchSolve))
            {
                pendingSketchSolve = new PendingSketchHostSolve
                {
                    Template = template,
                    SketchHostKey = sketchHostKey
                };
                pendingSketchSolves[pendingSketchSolveKey] = pendingSketchSolve;
            }

            // Both collections are keyed by the constraint's NodeId, compared case-insensitively.
            pendingSketchSolve.ActiveConstraintNodeIds.Add(constraintNode.NodeId);
            // A later queue for the same constraint overwrites its target.
            pendingSketchSolve.ParameterValuesByConstraintNodeId[constraintNode.NodeId] = targetValue;
            return true;
        }

        /// <summary>
        /// Lazily yields each forward edge from the plane node to a SketchConstraint node; node ids
        /// compare case-insensitively here.
        /// </summary>
        private static IEnumerable<(DriveEdgeTemplate Edge, DriveNodeTemplate Node)>
            FindSketchConstraintsDrivenByReferencePlane(
                DriveGraphTemplate template,
                DriveNodeTemplate referencePlaneNode)
        {
            if (template == null || referencePlaneNode == null)
            {
                yield break;
            }

            foreach (var edge in template.Edges ?? Enumerable.Empty<DriveEdgeTemplate>())
            {
                if (edge == null || !edge.ForwardEnabled
                    || !string.Equals(edge.FromNodeId, referencePlaneNode.NodeId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var ownerNode = template.FindNode(edge.ToNodeId);
                if (ownerNode?.NodeType == DriveNodeType.SketchConstraint)
                {
                    yield return (edge, ownerNode);
                }
            }
        }

        private void ExecutePendingSketchSolves(
            Dictionary<string, PendingSketchHostSolve> pendingSketchSolves,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            Dictionary<string, SketchModelLineWrite> appliedModelLineWrites,
            HashSet<string> rebuiltGeometryHostIds)
        {
            if (pendingSketchSolves == null || pendingSketchSolves.Count == 0)
            {
                return;
            }

            // Each queued host runs in turn. The first failure throws and aborts the rest.
            foreach (var pendingSketchSolve in pendingSketchSolves.Values)
            {
                if (pendingSketchSolve?.Template == null || string.IsNullOrWhiteSpace(pendingSketchSolve.SketchHostKey))
                {
                    continue;
                }

                ExecuteSketchHostSolve(
                    pendingSketchSolve.Template,
                    pendingSketchSolve.SketchHostKey,
                    pendingSketchSolve.ActiveConstraintNodeIds,
                    pendingSketchSolve.ParameterValuesByConstraintNodeId,
                    result,
                    commitPlan,
                    appliedModelLineWrites,
                    rebuiltGeometryHostIds);
            }
        }

        /// <summary>
        /// Lets ExecuteSketchSolve pass one shared target value instead of a per-constraint map.
        /// </summary>
        private void ExecuteSketchHostSolve(
            DriveGraphTemplate template,
            string sketchHostKey,
            HashSet<string> activeConstraintNodeIds,
            double parameterValue,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            Dictionary<string, SketchModelLineWrite> appliedModelLineWrites,
            HashSet<string> rebuiltGeometryHostIds)
        {
            // Gives every active constraint the same target value.
            var parameterValuesByConstraintNodeId = activeConstraintNodeIds?.ToDictionary(
                id => id,
                _ => parameterValue,
                StringComparer.OrdinalIgnoreCase);
            if (parameterValuesByConstraintNodeId == null)
            {
                parameterValuesByConstraintNodeId = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }

            ExecuteSketchHostSolve(
                template,
                sketchHostKey,
                activeConstraintNodeIds,
                parameterValuesByConstraintNodeId,
                result,
                commitPlan,
                appliedModelLineWrites,
                rebuiltGeometryHostIds);
        }

        /// <summary>
        /// Builds the runtime sketch, solves it, writes the solved lines, then rebuilds the
        /// geometry hosts. Every failure goes through FailSketchSolve, which throws, so later steps
        /// run only after earlier ones succeed.
        /// </summary>
        private void ExecuteSketchHostSolve(
            DriveGraphTemplate template,
            string sketchHostKey,
            HashSet<string> activeConstraintNodeIds,
            Dictionary<string, double> parameterValuesByConstraintNodeId,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            Dictionary<string, SketchModelLineWrite> appliedModelLineWrites,
            HashSet<string> rebuiltGeometryHostIds)
        {
            // FailSketchSolve throws, so the context is never used while it is null.
            if (!TryBuildSketchRuntimeContext(template, sketchHostKey, out var sketchRuntimeContext, out var failure))
            {
                FailSketchSolve(result, "sketch-context-invalid", failure);
            }

            var sketchSolveInput = BuildSketchSolveInput(
                template,
                sketchRuntimeContext,
                activeConstraintNodeIds,
                parameterValuesByConstraintNodeId,
                result);
            // A new solver is created for each host and receives only the built input.
            var sketchSolveResult = new SketchConstraintSolver().Solve(sketchSolveInput);
            if (sketchSolveResult == null || !sketchSolveResult.Succeeded)
            {
                var diagnostic = sketchSolveResult?.Diagnostics != null && sketchSolveResult.Diagnostics.Count > 0
                    ? string.Join("；", sketchSolveResult.Diagnostics)
                    : "Sketch 求解失败：" + sketchHostKey;
                FailSketchSolve(result, "sketch-solve-failed", diagnostic);
            }

            // Model lines are written before the rebuild because RebuildSketchGeometryHosts reads
            // the loop entities' ModelLine elements, which by then hold the solved endpoints.
            CommitSketchSolveResult(
                template,
                sketchRuntimeContext,
                sketchSolveResult,
                result,
                commitPlan,
                appliedModelLineWrites);
            RebuildSketchGeometryHosts(
                template,
                sketchRuntimeContext,
                result,
                commitPlan,
                rebuiltGeometryHostIds);
        }

        /// <summary>
        /// Gathers the sketch host's entities, endpoint DOFs and loops from the template. It fails
        /// when the host, the entities or at least one loop with resolvable members is missing.
        /// </summary>
        private bool TryBuildSketchRuntimeContext(
            DriveGraphTemplate template,
            string sketchHostKey,
            out SketchRuntimeContext context,
            out string failure)
        {
            context = null;
            failure = null;
            if (template == null || string.IsNullOrWhiteSpace(sketchHostKey))
            {
                failure = "Sketch 求解缺少模板或 SketchHostKey。";
                return false;
            }

            // The host node matches by SourceKey or by "SketchHostKey" metadata, while entity,
            // loop and constraint nodes match only through that metadata via BelongsToSketchHost.
            var sketchHostNode = template.Nodes?.FirstOrDefault(node =>
                node != null
                && node.NodeType == DriveNodeType.SketchHost
                && (string.Equals(node.SourceKey, sketchHostKey, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(GetMetadataValue(node.Metadata, "SketchHostKey", string.Empty),
                        sketchHostKey,
                        StringComparison.OrdinalIgnoreCase)));
            if (sketchHostNode == null)
            {
                failure = "Sketch 求解找不到 SketchHost 节点：" + sketchHostKey;
                return false;
            }

            var entityNodes = template.Nodes?
                .Where(node => node != null
                    && node.NodeType == DriveNodeType.SketchEntity
                    && BelongsToSketchHost(node, sketchHostKey))
                .ToList() ?? new List<DriveNodeTemplate>();
            if (entityNodes.Count == 0)
            {
                failure = "Sketch 求解找不到草图实体：" + sketchHostKey;
                return false;
            }

            var pointDofs = new Dictionary<string, SketchPointDofSolveState>(StringComparer.OrdinalIgnoreCase);
            var entities = new List<SketchRuntimeEntity>();
            var lines = new List<SketchRuntimeLine>();
            foreach (var entityNode in entityNodes)
            {
                // One bad entity fails the whole sketch, with the failure text set by
                // TryBuildSketchRuntimeEntity.
                if (!TryBuildSketchRuntimeEntity(template, entityNode, out var entity, out failure))
                {
                    return false;
                }

                entities.Add(entity);
                // Curves that are not lines add no point DOFs but still take part in loops.
                if (entity is SketchRuntimeLine line)
                {
                    // Endpoints are copied so that later edits to the line do not change the
                    // solver's start state.
                    if (!RegisterPointDof(pointDofs, line.StartPointDofKey, line.LineElement.Start?.Clone(), out failure)
                        || !RegisterPointDof(pointDofs, line.EndPointDofKey, line.LineElement.End?.Clone(), out failure))
                    {
                        return false;
                    }

                    lines.Add(line);
                }
            }

            // ToDictionary throws on duplicate node ids. Inside the rollback wrapper this ends the
            // run.
            var entityByNodeId = entities.ToDictionary(
                entity => entity.EntityNode.NodeId,
                entity => entity,
                StringComparer.OrdinalIgnoreCase);
            var loops = new List<SketchRuntimeLoop>();
            var loopNodes = template.Nodes?
                .Where(node => node != null
                    && node.NodeType == DriveNodeType.SketchLoop
                    && BelongsToSketchHost(node, sketchHostKey))
                .ToList() ?? new List<DriveNodeTemplate>();
            foreach (var loopNode in loopNodes)
            {
                // Members are ordered by "SketchLoopOrder", falling back to priority, so profiles
                // get their edges in order.
                var memberEdges = template.Edges?
                    .Where(edge => edge != null
                        && edge.ForwardEnabled
                        && edge.FromNodeId == loopNode.NodeId
                        && edge.EdgeType == DriveEdgeType.SketchLoopMember)
                    .OrderBy(ResolveSketchLoopOrder)
                    .ThenBy(edge => edge.Priority)
                    .ToList() ?? new List<DriveEdgeTemplate>();
                var loopEntities = new List<SketchRuntimeEntity>();
                foreach (var edge in memberEdges)
                {
                    // Member edges pointing at nodes that are not entities of this host are
                    // skipped.
                    if (entityByNodeId.TryGetValue(edge.ToNodeId, out var entity))
                    {
                        loopEntities.Add(entity);
                    }
                }

                // A loop with no resolvable members is dropped rather than failing the sketch.
                if (loopEntities.Count == 0)
                {
                    continue;
                }

                // A loop without "GeometryHostKey" gets no host node, and
                // RebuildSketchGeometryHosts drops it when grouping loops by host.
                var geometryHostKey = GetMetadataValue(loopNode.Metadata, "GeometryHostKey", string.Empty);
                var geometryHostNode = !string.IsNullOrWhiteSpace(geometryHostKey)
                    ? template.FindNodeBySourceKey(geometryHostKey)
                    : null;
                // LoopKey falls back to the node's SourceKey when "SketchLoopId" is blank, and it
                // orders loops that share a profile role.
                loops.Add(new SketchRuntimeLoop
                {
                    LoopNode = loopNode,
                    LoopKey = GetMetadataValue(loopNode.Metadata, "SketchLoopId", loopNode.SourceKey),
                    GeometryHostKey = geometryHostKey,
                    ProfileRole = GetMetadataValue(loopNode.Metadata, "ProfileRole", string.Empty),
                    Entities = loopEntities,
                    Lines = loopEntities.OfType<SketchRuntimeLine>().ToList(),
                    GeometryHostNode = geometryHostNode
                });
            }

            if (loops.Count == 0)
            {
                failure = "Sketch 求解找不到闭合环：" + sketchHostKey;
                return false;
            }

            context = new SketchRuntimeContext
            {
                SketchHostKey = sketchHostKey,
                SketchHostNode = sketchHostNode,
                PointDofs = pointDofs,
                Entities = entities,
                Lines = lines,
                Loops = loops
            };
            return true;
        }

        private bool TryBuildSketchRuntimeEntity(
            DriveGraphTemplate template,
            DriveNodeTemplate entityNode,
            out SketchRuntimeEntity entity,
            out string failure)
        {
            entity = null;
            failure = null;
            if (template == null || entityNode == null)
            {
                failure = "Sketch 实体输入为空。";
                return false;
            }

            // The kind is parsed case-insensitively from "SketchEntityKind" metadata, so "line"
            // gives Line.
            if (!TryResolveSketchEntityKind(entityNode, out var kind) || kind == SketchEntityKind.Unknown)
            {
                failure = "Sketch 实体缺少有效类型：" + (entityNode.SourceKey ?? entityNode.NodeId);
                return false;
            }

            var entityKey = ResolveSketchEntityKey(entityNode);
            // "SketchEntityModelLineElementId" is preferred over "ModelLineElementId".
            if (!TryGetElementId(entityNode.Metadata, "SketchEntityModelLineElementId", out var modelLineElementId)
                && !TryGetElementId(entityNode.Metadata, "ModelLineElementId", out modelLineElementId))
            {
                failure = "Sketch 实体缺少 ModelLine 元素 ID：" + entityKey;
                return false;
            }

            if (!TryGetModelLine(modelLineElementId, out var modelLine) || modelLine?.Curve3d == null)
            {
                failure = "Sketch 实体找不到有效模型线：" + entityKey + "/" + modelLineElementId;
                return false;
            }

            // The template must also hold a ModelLine node for this element, because the line's
            // write is tracked through that node's projected DOF.
            var modelLineNode = FindModelLineNodeByElementId(template, modelLineElementId);
            if (modelLineNode == null)
            {
                failure = "Sketch 实体找不到 ModelLine 投影节点：" + entityKey + "/" + modelLineElementId;
                return false;
            }

            if (kind == SketchEntityKind.Line)
            {
                var startPointDofKey = GetMetadataValue(entityNode.Metadata, "SketchEntityStartDofKey", string.Empty);
                var endPointDofKey = GetMetadataValue(entityNode.Metadata, "SketchEntityEndDofKey", string.Empty);
                // A line entity needs its own key and both endpoint DOF keys, since lines meet
                // through shared point DOFs.
                if (string.IsNullOrWhiteSpace(entityKey)
                    || string.IsNullOrWhiteSpace(startPointDofKey)
                    || string.IsNullOrWhiteSpace(endPointDofKey))
                {
                    failure = "Sketch 线实体缺少内部端点 DOF 元数据：" + entityNode.NodeId;
                    return false;
                }

                if (!(modelLine is AlbeDor.Core.Elements.LcLine3d lineElement) || lineElement.Line == null)
                {
                    failure = "Sketch 线实体不是有效线段宿主：" + entityKey + "/" + modelLineElementId;
                    return false;
                }

                entity = new SketchRuntimeLine
                {
                    EntityNode = entityNode,
                    EntityKey = entityKey,
                    EntityKind = kind,
                    ModelLineElementId = modelLineElementId,
                    ModelLine = lineElement,
                    LineElement = lineElement,
                    ModelLineNode = modelLineNode,
                    StartPointDofKey = startPointDofKey,
                    EndPointDofKey = endPointDofKey
                };
                return true;
            }

            // Any kind other than Line becomes a plain curve entity with no point DOFs;
            // CommitSketchSolveResult writes only lines, so its geometry is not changed here.
            entity = new SketchRuntimeCurve
            {
                EntityNode = entityNode,
                EntityKey = entityKey,
                EntityKind = kind,
                ModelLineElementId = modelLineElementId,
                ModelLine = modelLine,
                ModelLineNode = modelLineNode
            };
            return true;
        }

        /// <summary>
        /// Adds a point DOF. Two lines that share an endpoint key must agree within 1e-6, or the
        /// sketch is rejected as inconsistent.
        /// </summary>
        private static bool RegisterPointDof(
            Dictionary<string, SketchPointDofSolveState> pointDofs,
            string dofKey,
            Vector3 position,
            out string failure)
        {
            failure = null;
            if (pointDofs == null || string.IsNullOrWhiteSpace(dofKey) || position == null)
            {
                failure = "Sketch 内部点 DOF 缺少坐标：" + dofKey;
                return false;
            }

            if (pointDofs.TryGetValue(dofKey, out var existing))
            {
                // For example one line's end at (100,0,0) and another's start at (100,0.0000005,0)
                // under the same key pass; a 0.001 gap fails the sketch.
                if (!AreVectorsEquivalent(existing.Position, position))
                {
                    failure = "Sketch 内部点 DOF 当前几何不一致：" + dofKey;
                    return false;
                }

                return true;
            }

            pointDofs[dofKey] = new SketchPointDofSolveState
            {
                DofKey = dofKey,
                Position = position
            };
            return true;
        }

        /// <summary>
        /// The solver works on copies of the point positions, so the context keeps the geometry
        /// from before the solve. Constraints without a known kind or without any linked point DOF
        /// in this sketch are left out.
        /// </summary>
        private SketchSolveInput BuildSketchSolveInput(
            DriveGraphTemplate template,
            SketchRuntimeContext context,
            HashSet<string> activeConstraintNodeIds,
            Dictionary<string, double> parameterValuesByConstraintNodeId,
            DriveSolveResult result)
        {
            var input = new SketchSolveInput
            {
                PointDofs = context.PointDofs.ToDictionary(
                    pair => pair.Key,
                    pair => new SketchPointDofSolveState
                    {
                        DofKey = pair.Key,
                        Position = pair.Value.Position?.Clone()
                    },
                    StringComparer.OrdinalIgnoreCase)
            };
            var constraintNodes = template.Nodes?
                .Where(node => node != null
                    && node.NodeType == DriveNodeType.SketchConstraint
                    && BelongsToSketchHost(node, context.SketchHostKey))
                .ToList() ?? new List<DriveNodeTemplate>();
            foreach (var constraintNode in constraintNodes)
            {
                if (!TryResolveSketchConstraintKind(constraintNode, out var kind))
                {
                    continue;
                }

                // Point keys come from forward SketchConstraintLink edges, must exist among this
                // sketch's point DOFs, and are kept once each.
                var pointDofKeys = template.Edges?
                    .Where(edge => edge != null
                        && edge.ForwardEnabled
                        && edge.FromNodeId == constraintNode.NodeId
                        && edge.EdgeType == DriveEdgeType.SketchConstraintLink)
                    .Select(edge => GetMetadataValue(edge.Metadata, "SketchConstraintPointDofKey", string.Empty))
                    .Where(key => !string.IsNullOrWhiteSpace(key) && context.PointDofs.ContainsKey(key))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();
                if (pointDofKeys.Count == 0)
                {
                    continue;
                }

                // Active targets come first, then inferred ones. A constraint left with a null
                // target is still passed on.
                double? targetValue = null;
                if (activeConstraintNodeIds != null
                    && activeConstraintNodeIds.Contains(constraintNode.NodeId)
                    && parameterValuesByConstraintNodeId != null
                    && parameterValuesByConstraintNodeId.TryGetValue(constraintNode.NodeId, out var activeTargetValue))
                {
                    targetValue = activeTargetValue;
                }
                else if (TryResolveExistingSketchConstraintTargetValue(template, constraintNode, kind, result, out var existingTargetValue))
                {
                    targetValue = existingTargetValue;
                }

                // The axis is "ConstraintAxis" metadata, or else "Y" for DistanceY and "X" for
                // every other kind.
                var axis = ResolveAxis(constraintNode.Metadata, "ConstraintAxis", kind == SketchConstraintKind.DistanceY ? "Y" : "X");
                var baseDofKey = GetMetadataValue(constraintNode.Metadata, "SketchConstraintBaseDofKey", string.Empty);
                double? baseAxisValue = null;
                // Missing or unparsable "ConstraintBaseAxisValue" leaves BaseAxisValue null.
                if (TryConvertToDouble(GetMetadataValue(constraintNode.Metadata, "ConstraintBaseAxisValue", string.Empty), out var storedBaseAxisValue))
                {
                    baseAxisValue = storedBaseAxisValue;
                }

                // A sign at or below 1e-12 in size is treated as missing and becomes 1.
                var directionSign = 1.0;
                if (constraintNode.Metadata != null
                    && constraintNode.Metadata.TryGetValue("SketchConstraintDirectionSign", out var rawDirectionSign)
                    && double.TryParse(rawDirectionSign, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedDirectionSign)
                    && Math.Abs(parsedDirectionSign) > 1e-12)
                {
                    // For example "-1" reverses the direction, while "0" or text that does not
                    // parse leaves 1.
                    directionSign = parsedDirectionSign;
                }

                // A missing, partial or zero-length direction gives null.
                var directionVector = TryResolveSketchConstraintDirectionVector(constraintNode.Metadata, out var parsedDirectionVector)
                    ? parsedDirectionVector
                    : null;
                input.Constraints.Add(new SketchConstraintSolveState
                {
                    ConstraintKey = constraintNode.SourceKey ?? constraintNode.NodeId,
                    ConstraintKind = kind,
                    Axis = axis,
                    TargetValue = targetValue,
                    PointDofKeys = pointDofKeys,
                    BasePointDofKey = string.IsNullOrWhiteSpace(baseDofKey) ? null : baseDofKey,
                    BaseAxisValue = baseAxisValue,
                    DirectionSign = directionSign,
                    DirectionVector = directionVector
                });
            }

            return input;
        }

        private static bool TryResolveSketchConstraintDirectionVector(Dictionary<string, string> metadata, out Vector3 direction)
        {
            direction = null;
            if (metadata == null)
            {
                return false;
            }

            if (!TryConvertToDouble(GetMetadataValue(metadata, "SketchConstraintDirectionX", string.Empty), out var x)
                || !TryConvertToDouble(GetMetadataValue(metadata, "SketchConstraintDirectionY", string.Empty), out var y)
                || !TryConvertToDouble(GetMetadataValue(metadata, "SketchConstraintDirectionZ", string.Empty), out var z))
            {
                return false;
            }

            direction = new Vector3(x, y, z);
            // A zero vector returns false although the out value is set; the caller uses null in
            // that case.
            return direction.LengthSq() > 1e-24;
        }

        /// <summary>
        /// Writes the solved endpoints to each model line. A line shared by several entities, or
        /// already written earlier in this commit, must get the same endpoints within 1e-6, or the
        /// solve fails.
        /// </summary>
        private void CommitSketchSolveResult(
            DriveGraphTemplate template,
            SketchRuntimeContext context,
            SketchSolveResult solveResult,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            Dictionary<string, SketchModelLineWrite> appliedModelLineWrites)
        {
            var proposedModelLineWrites = new Dictionary<string, SketchModelLineWrite>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in context.Lines)
            {
                // Every line's two endpoints must be solved; one missing endpoint fails the whole
                // sketch before any model line is written.
                if (!solveResult.PointDofPositions.TryGetValue(line.StartPointDofKey, out var start)
                    || !solveResult.PointDofPositions.TryGetValue(line.EndPointDofKey, out var end)
                    || start == null
                    || end == null)
                {
                    FailSketchSolve(result, "sketch-point-dof-unsolved", "Sketch 线实体端点未求解：" + line.EntityKey);
                    return;
                }

                // Two entities on one model line must agree, and the first entity's proposal is
                // kept.
                if (proposedModelLineWrites.TryGetValue(line.ModelLineElementId, out var existing))
                {
                    if (!AreVectorsEquivalent(existing.Start, start) || !AreVectorsEquivalent(existing.End, end))
                    {
                        FailSketchSolve(result, "sketch-model-line-write-conflict", "Sketch 模型线被重复写入且结果不一致：" + line.ModelLineElementId);
                    }

                    continue;
                }

                proposedModelLineWrites[line.ModelLineElementId] = new SketchModelLineWrite
                {
                    Line = line,
                    Start = start.Clone(),
                    End = end.Clone()
                };
            }

            // Writes start only once every proposal agrees, so a conflict found in the first loop
            // leaves every model line untouched.
            foreach (var write in proposedModelLineWrites.Values)
            {
                if (appliedModelLineWrites != null && appliedModelLineWrites.TryGetValue(write.Line.ModelLineElementId, out var applied))
                {
                    if (!AreVectorsEquivalent(applied.Start, write.Start) || !AreVectorsEquivalent(applied.End, write.End))
                    {
                        FailSketchSolve(result, "sketch-model-line-duplicate-commit", "Sketch 模型线在同次提交中被重复提交且结果不一致：" + write.Line.ModelLineElementId);
                    }

                    continue;
                }

                // The DOF value text has the form "x1,y1,z1|x2,y2,z2".
                var valueText = ResolveSketchModelLineDofValue(write.Start, write.End);
                // The write is tracked through the ModelLine node with no edge, so its "main" or
                // first projected DOF receives the endpoint text.
                if (!TrackSolvedTarget(
                    template,
                    write.Line.ModelLineNode,
                    null,
                    valueText,
                    "sketch:model-line",
                    result,
                    commitPlan,
                    beforeObjectWrite: true))
                {
                    // TrackSolvedTarget returns false only when its inputs are missing, for
                    // example no store, and this turns that case into a sketch failure.
                    FailSketchSolve(result, "sketch-model-line-write-rejected", "Sketch 模型线写入被拒绝：" + write.Line.ModelLineElementId);
                }

                // The applied write is recorded only after tracking has succeeded.
                if (appliedModelLineWrites != null)
                {
                    appliedModelLineWrites[write.Line.ModelLineElementId] = new SketchModelLineWrite
                    {
                        Line = write.Line,
                        Start = write.Start.Clone(),
                        End = write.End.Clone()
                    };
                }
                // Endpoints are copied so that later edits of the write record do not reach the
                // element.
                write.Line.LineElement.Start = write.Start.Clone();
                write.Line.LineElement.End = write.End.Clone();
                // Curve3d is rebuilt from the updated line so that it matches the new endpoints.
                write.Line.LineElement.Curve3d = write.Line.LineElement.Line.Clone();
                // Unlocked dimensions bound to the line follow its new endpoints.
                RefreshPresentationDimensions(write.Line.LineElement);
                TraceDriveGraph("Sketch ModelLine applied: graph=" + template?.GraphId
                    + ", sketchHost=" + context.SketchHostKey
                    + ", element=" + write.Line.ModelLineElementId
                    + ", start=(" + write.Start.X.ToString(CultureInfo.InvariantCulture) + "," + write.Start.Y.ToString(CultureInfo.InvariantCulture) + "," + write.Start.Z.ToString(CultureInfo.InvariantCulture) + ")"
                    + ", end=(" + write.End.X.ToString(CultureInfo.InvariantCulture) + "," + write.End.Y.ToString(CultureInfo.InvariantCulture) + "," + write.End.Z.ToString(CultureInfo.InvariantCulture) + ")");
            }
        }

        /// <summary>
        /// Rebuilds each geometry host from its loops, outer loops first. A host already rebuilt in
        /// this run is skipped. Any missing host or failed rebuild throws.
        /// </summary>
        private void RebuildSketchGeometryHosts(
            DriveGraphTemplate template,
            SketchRuntimeContext context,
            DriveSolveResult result,
            DriveCommitPlan commitPlan,
            HashSet<string> rebuiltGeometryHostIds)
        {
            // Loops are grouped by host node id, so an outer and an inner loop feeding one extrude
            // are rebuilt together.
            var loopsByGeometryHost = context.Loops
                .Select(loop => new
                {
                    Loop = loop,
                    GeometryHostNode = loop.GeometryHostNode
                        ?? (!string.IsNullOrWhiteSpace(loop.GeometryHostKey)
                            ? template.FindNodeBySourceKey(loop.GeometryHostKey)
                            : null)
                })
                .Where(item => item.GeometryHostNode != null
                    && item.GeometryHostNode.NodeType == DriveNodeType.GeometryHost)
                .GroupBy(item => item.GeometryHostNode.NodeId, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (loopsByGeometryHost.Count == 0)
            {
                FailSketchSolve(result, "sketch-geometry-host-missing", "SketchHost 找不到 GeometryHost：" + context.SketchHostKey);
            }

            foreach (var loopGroup in loopsByGeometryHost)
            {
                // Every loop in the group resolved to the same host node id, so the first item's
                // node stands for the group.
                var geometryHostNode = loopGroup.First().GeometryHostNode;
                if (!TryResolveGeometryHostElementId(geometryHostNode, null, null, out var geometryHostElementId))
                {
                    FailSketchSolve(result, "sketch-geometry-host-id-missing", "GeometryHost 缺少元素 ID：" + geometryHostNode.NodeId);
                }

                // Rebuilt host ids are shared across sketch hosts in one run, so a host fed by two
                // sketch hosts is rebuilt only from the first one's loops.
                if (rebuiltGeometryHostIds != null && !rebuiltGeometryHostIds.Add(geometryHostElementId))
                {
                    continue;
                }

                if (!TryGetGeometryHost(geometryHostElementId, out var geometryHost))
                {
                    FailSketchSolve(result, "sketch-geometry-host-not-found", "文档中找不到 GeometryHost：" + geometryHostElementId);
                }

                // The value tracked is the host's element id, which SyncCommitPlanSnapshots later
                // stores as the DOF's current snapshot.
                if (!TrackSolvedTarget(
                    template,
                    geometryHostNode,
                    null,
                    geometryHostElementId,
                    "rebuild:geometry-host",
                    result,
                    commitPlan,
                    beforeObjectWrite: true))
                {
                    FailSketchSolve(result, "sketch-geometry-host-write-rejected", "GeometryHost 重建被拒绝：" + geometryHostElementId);
                }

                // For example a loop with role "InnerLoop" and key "a" and one with role
                // "OuterLoop" and key "b" give the outer loop's lines first.
                var loopModelLines = loopGroup
                    .OrderBy(item => ResolveSketchLoopRoleOrder(item.Loop.ProfileRole))
                    .ThenBy(item => item.Loop.LoopKey)
                    .SelectMany(item => item.Loop.Entities)
                    .Select(entity => entity.ModelLine)
                    .Where(line => line != null)
                    .ToList();
                bool rebuilt;
                // Extrudes rebuild straight from the ordered lines; other hosts need
                // ISketchRebuildTarget and a lightweight sketch from TryResolveSketchContext, and
                // anything else counts as a failed rebuild.
                if (geometryHost is LcRvtExtrude3d extrude)
                {
                    rebuilt = extrude.TryRebuildFromSketchLoop(loopModelLines);
                }
                else if (geometryHost is ISketchRebuildTarget sketchRebuildTarget
                    && TryResolveSketchContext(template, geometryHostNode, context.SketchHostNode, null, out var lightweightSketch))
                {
                    rebuilt = sketchRebuildTarget.TryRebuildFromSketch(lightweightSketch, loopModelLines);
                }
                else
                {
                    rebuilt = false;
                }

                TraceDriveGraph("Sketch GeometryHost rebuild: graph=" + template?.GraphId
                    + ", sketchHost=" + context.SketchHostKey
                    + ", geometryHost=" + geometryHostElementId
                    + ", loopCount=" + loopGroup.Count()
                    + ", modelLineCount=" + loopModelLines.Count
                    + ", result=" + rebuilt);
                if (!rebuilt)
                {
                    FailSketchSolve(result, "sketch-geometry-rebuild-failed", "SketchLoop 重建 GeometryHost 失败：" + geometryHostElementId);
                }
            }
        }

        /// <summary>
        /// Infers a constraint target when no parameter is driving it. Order: a dimension's value,
        /// then for OnReferencePlane the plane's solved offset and then its current origin, then
        /// the stored "ReferencePlaneConstraintValue" and "ConstraintBaseAxisValue".
        /// </summary>
        private bool TryResolveExistingSketchConstraintTargetValue(
            DriveGraphTemplate template,
            DriveNodeTemplate constraintNode,
            SketchConstraintKind kind,
            DriveSolveResult result,
            out double value)
        {
            value = 0d;
            // Only forward edges pointing at this constraint are searched, in the template's edge
            // order, and the first usable value wins.
            var incomingInferenceEdges = template.Edges?
                .Where(edge => edge != null && edge.ForwardEnabled && edge.ToNodeId == constraintNode.NodeId)
                .ToList() ?? new List<DriveEdgeTemplate>();
            foreach (var edge in incomingInferenceEdges)
            {
                var ownerNode = template.FindNode(edge.FromNodeId);
                if (ownerNode == null)
                {
                    continue;
                }

                // A dimension supplies a value only when its element exists and Value is set;
                // otherwise the search moves on to the next incoming edge.
                if (ownerNode.NodeType == DriveNodeType.Dimension)
                {
                    if (!TryResolveDimensionElementId(ownerNode, edge, out var elementId))
                    {
                        continue;
                    }

                    if (TryGetDimension(elementId, out var dimension)
                        && dimension.Value.HasValue)
                    {
                        value = dimension.Value.Value;
                        return true;
                    }
                }

                if (kind == SketchConstraintKind.OnReferencePlane && ownerNode.NodeType == DriveNodeType.ReferencePlane)
                {
                    var dofNode = ResolveProjectedDofNode(template, ownerNode, edge);
                    var solvedValue = result?.SolvedValues?
                        .LastOrDefault(item => item != null && string.Equals(item.DofNodeId, dofNode?.DofNodeId, StringComparison.OrdinalIgnoreCase));
                    if (solvedValue != null
                        && TryConvertToDouble(solvedValue.ValueText, out var solvedOffsetValue)
                        && TryResolveReferencePlaneAxisValue(ownerNode, edge, solvedOffsetValue, out value))
                    {
                        return true;
                    }

                    // The plane's current origin coordinate is the fallback when no usable solved
                    // offset exists.
                    if (TryResolveReferencePlaneCurrentValue(ownerNode, edge, out value))
                    {
                        return true;
                    }
                }
            }

            if (kind == SketchConstraintKind.FixedPoint || kind == SketchConstraintKind.OnReferencePlane)
            {
                if (TryConvertToDouble(GetMetadataValue(constraintNode.Metadata, "ReferencePlaneConstraintValue", string.Empty), out value))
                {
                    return true;
                }

                if (TryConvertToDouble(GetMetadataValue(constraintNode.Metadata, "ConstraintBaseAxisValue", string.Empty), out value))
                {
                    return true;
                }
            }

            // With no value the caller passes a null target to the solver.
            return false;
        }

        private bool TryResolveReferencePlaneCurrentValue(DriveNodeTemplate referencePlaneNode, DriveEdgeTemplate edge, out double value)
        {
            value = 0d;
            var metadata = MergeMetadata(referencePlaneNode?.Metadata, edge?.Metadata);
            if (!TryGetElementId(metadata, "ReferencePlaneElementId", out var referencePlaneElementId))
            {
                return false;
            }

            if (!TryGetReferencePlane(referencePlaneElementId, out var referencePlane) || referencePlane?.WorkPlane?.Origin == null)
            {
                return false;
            }

            // The axis here comes only from metadata, "X" by default; for example an origin
            // (12,0,250) with no axis key gives 12.
            var axis = ResolveAxis(metadata, "ReferencePlaneAxis", "X");
            value = axis switch
            {
                "Y" => referencePlane.WorkPlane.Origin.Y,
                "Z" => referencePlane.WorkPlane.Origin.Z,
                _ => referencePlane.WorkPlane.Origin.X
            };
            return true;
        }

        private static string ResolveSketchHostKey(DriveNodeTemplate node, DriveEdgeTemplate edge)
        {
            // Edge metadata is merged last, so an edge's "SketchHostKey" wins over the node's.
            var merged = MergeMetadata(node?.Metadata, edge?.Metadata);
            return GetMetadataValue(merged, "SketchHostKey", string.Empty);
        }

        private static bool BelongsToSketchHost(DriveNodeTemplate node, string sketchHostKey)
        {
            if (node == null || string.IsNullOrWhiteSpace(sketchHostKey))
            {
                return false;
            }

            // Only metadata counts here; SourceKey is not compared.
            var hostKey = GetMetadataValue(node.Metadata, "SketchHostKey", string.Empty);
            return string.Equals(hostKey, sketchHostKey, StringComparison.OrdinalIgnoreCase);
        }

        private static string ResolveSketchEntityKey(DriveNodeTemplate node)
        {
            // "SketchEntityId" metadata comes first, then SourceKey, then NodeId.
            return GetMetadataValue(node?.Metadata, "SketchEntityId", node?.SourceKey ?? node?.NodeId);
        }

        private static bool TryResolveSketchEntityKind(DriveNodeTemplate node, out SketchEntityKind kind)
        {
            kind = SketchEntityKind.Unknown;
            var value = GetMetadataValue(node?.Metadata, "SketchEntityKind", string.Empty);
            return !string.IsNullOrWhiteSpace(value)
                && Enum.TryParse(value, true, out kind)
                && kind != SketchEntityKind.Unknown;
        }

        /// <summary>
        /// Parsing ignores case, and Unknown is refused even when written out explicitly.
        /// </summary>
        private static bool TryResolveSketchConstraintKind(DriveNodeTemplate node, out SketchConstraintKind kind)
        {
            kind = SketchConstraintKind.Unknown;
            var value = GetMetadataValue(node?.Metadata, "SketchConstraintKind", string.Empty);
            return !string.IsNullOrWhiteSpace(value)
                && Enum.TryParse(value, true, out kind)
                && kind != SketchConstraintKind.Unknown;
        }

        private DriveNodeTemplate FindModelLineNodeByElementId(DriveGraphTemplate template, string modelLineElementId)
        {
            if (template?.Nodes == null || string.IsNullOrWhiteSpace(modelLineElementId))
            {
                return null;
            }

            // The first ModelLine node whose element id, from metadata or SourceKey, matches
            // case-insensitively is returned.
            return template.Nodes.FirstOrDefault(node =>
            {
                if (node == null || node.NodeType != DriveNodeType.ModelLine)
                {
                    return false;
                }

                return TryResolveModelLineElementId(node, null, out var nodeElementId)
                    && string.Equals(nodeElementId, modelLineElementId, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static string ResolveSketchModelLineDofValue(Vector3 start, Vector3 end)
        {
            // For example (0,0,0) and (100,0,0) give "0,0,0|100,0,0".
            return SerializeSketchPoint(start) + "|" + SerializeSketchPoint(end);
        }

        private static string BuildPendingSketchSolveKey(DriveGraphTemplate template, string sketchHostKey)
        {
            // For example graph "G1" and host "SK1" give "G1:SK1"; a null template gives ":SK1".
            return (template?.GraphId ?? string.Empty) + ":" + (sketchHostKey ?? string.Empty);
        }

        private static int ResolveSketchLoopRoleOrder(string profileRole)
        {
            // A blank role counts as an outer loop.
            return string.IsNullOrWhiteSpace(profileRole) || profileRole.StartsWith("OuterLoop", StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1;
        }

        private static int ResolveSketchLoopOrder(DriveEdgeTemplate edge)
        {
            // An edge with "SketchLoopOrder" "3" and one without it at priority 1 sort as 3 and 1,
            // so the second comes first; unparsable text falls back to priority.
            return edge?.Metadata != null
                && edge.Metadata.TryGetValue("SketchLoopOrder", out var raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var order)
                    ? order
                    : edge?.Priority ?? 0;
        }

        private static string SerializeSketchPoint(Vector3 point)
        {
            // Uses the same "x,y,z" invariant format as SerializeVector3.
            return point == null
                ? string.Empty
                : FormattableString.Invariant($"{point.X},{point.Y},{point.Z}");
        }

        private static bool AreVectorsEquivalent(Vector3 left, Vector3 right)
        {
            // Two nulls count as equal and one null does not; otherwise each coordinate must
            // differ by less than 1e-6, so 5e-7 passes and 2e-6 fails.
            if (left == null || right == null)
            {
                return left == null && right == null;
            }

            return Math.Abs(left.X - right.X) < 1e-06
                && Math.Abs(left.Y - right.Y) < 1e-06
                && Math.Abs(left.Z - right.Z) < 1e-06;
        }

        /// <summary>
        /// Always throws, even when result is null. Callers rely on this to stop right after a
        /// failure.
        /// </summary>
        private static void FailSketchSolve(DriveSolveResult result, string diagnosticCode, string message)
        {
            if (result != null)
            {
                result.Status = DriveSolveStatus.ReconstructionFailure;
                result.Diagnostics.Add(new DriveDiagnosticRecord
                {
                    DiagnosticCode = diagnosticCode,
                    Severity = DriveDiagnosticSeverity.Error,
                    Message = message
                });
            }

            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Each snapshot holds the object plus copies of the fields a drive write can change, and
        /// Restore writes those copies back.
        /// </summary>
        private interface IDriveObjectSnapshot
        {
            void Restore();
        }

        /// <summary>
        /// Keeps the plane's work plane, metadata and role flags. Restore reapplies the metadata
        /// and raises a WorkPlane change.
        /// </summary>
        private sealed class ReferencePlaneSnapshot : IDriveObjectSnapshot
        {
            private readonly AlbeDor.Core.Elements.LcWorkPlane3d _referencePlane;
            private readonly WorkPlane _workPlane;
            private readonly Dictionary<string, string> _metadata;
            private readonly string _workPlaneSourceKind;
            private readonly string _workPlanePrimaryRole;
            private readonly string _referencePlaneRole;
            private readonly string _sketchPlaneRole;
            private readonly string _sketchHostKey;
            private readonly string _geometryHostKey;
            private readonly long? _sketchPlaneElementId;
            private readonly bool _isReferencePlane;
            private readonly bool _isSketchPlane;

            public ReferencePlaneSnapshot(
                AlbeDor.Core.Elements.LcWorkPlane3d referencePlane,
                WorkPlane workPlane,
                Dictionary<string, string> metadata,
                string workPlaneSourceKind,
                string workPlanePrimaryRole,
                string referencePlaneRole,
                string sketchPlaneRole,
                string sketchHostKey,
                string geometryHostKey,
                long? sketchPlaneElementId,
                bool isReferencePlane,
                bool isSketchPlane)
            {
                _referencePlane = referencePlane;
                _workPlane = workPlane;
                _metadata = metadata;
                _workPlaneSourceKind = workPlaneSourceKind;
                _workPlanePrimaryRole = workPlanePrimaryRole;
                _referencePlaneRole = referencePlaneRole;
                _sketchPlaneRole = sketchPlaneRole;
                _sketchHostKey = sketchHostKey;
                _geometryHostKey = geometryHostKey;
                _sketchPlaneElementId = sketchPlaneElementId;
                _isReferencePlane = isReferencePlane;
                _isSketchPlane = isSketchPlane;
            }

            public void Restore()
            {
                if (_referencePlane == null)
                {
                    return;
                }

                // The work plane is put back as a clone, so the snapshot's own copy is not shared
                // with the element.
                _referencePlane.WorkPlane = _workPlane?.Clone();
                _referencePlane.ReferencePlaneMetadata = CloneDictionary(_metadata);
                _referencePlane.WorkPlaneSourceKind = _workPlaneSourceKind;
                _referencePlane.WorkPlanePrimaryRole = _workPlanePrimaryRole;
                _referencePlane.ReferencePlaneRole = _referencePlaneRole;
                _referencePlane.SketchPlaneRole = _sketchPlaneRole;
                _referencePlane.SketchHostKey = _sketchHostKey;
                _referencePlane.GeometryHostKey = _geometryHostKey;
                _referencePlane.SketchPlaneElementId = _sketchPlaneElementId;
                _referencePlane.IsReferencePlane = _isReferencePlane;
                _referencePlane.IsSketchPlane = _isSketchPlane;
                _referencePlane.ApplyDriveGraphMetadata(_referencePlane.ReferencePlaneMetadata, null, null);
                _referencePlane.OnPropertyChangedAfter(nameof(AlbeDor.Core.Elements.LcWorkPlane3d.WorkPlane), null, _referencePlane.WorkPlane);
            }
        }

        private sealed class ComponentInstanceSnapshot : IDriveObjectSnapshot
        {
            private readonly LcComponentInstance _componentInstance;
            private readonly Transform3d _transform;
            private readonly Vector3 _position;

            public ComponentInstanceSnapshot(LcComponentInstance componentInstance, Transform3d transform, Vector3 position)
            {
                _componentInstance = componentInstance;
                _transform = transform;
                _position = position;
            }

            public void Restore()
            {
                if (_componentInstance == null)
                {
                    return;
                }

                // A stored transform takes priority and the position is not restored separately.
                if (_transform != null)
                {
                    _componentInstance.Transform3d = _transform.Clone();
                    return;
                }

                if (_position != null)
                {
                    _componentInstance.Position = _position.Clone();
                }
            }
        }

        private sealed class ModelLineSnapshot : IDriveObjectSnapshot
        {
            private readonly AlbeDor.Core.Elements.LcCurve3d _modelLine;
            private readonly Curve3d _curve;
            private readonly Vector3 _start;
            private readonly Vector3 _end;

            /// <summary>
            /// Start and End are captured only for line elements; other curves restore Curve3d
            /// alone.
            /// </summary>
            public ModelLineSnapshot(AlbeDor.Core.Elements.LcCurve3d modelLine, Curve3d curve)
            {
                _modelLine = modelLine;
                _curve = curve;
                if (modelLine is AlbeDor.Core.Elements.LcLine3d lineElement)
                {
                    _start = lineElement.Start?.Clone();
                    _end = lineElement.End?.Clone();
                }
            }

            public void Restore()
            {
                if (_modelLine == null)
                {
                    return;
                }

                _modelLine.Curve3d = _curve?.Clone();
                if (_modelLine is AlbeDor.Core.Elements.LcLine3d lineElement)
                {
                    if (_start != null)
                    {
                        lineElement.Start = _start.Clone();
                    }

                    if (_end != null)
                    {
                        lineElement.End = _end.Clone();
                    }
                }
            }
        }

        private sealed class RvtExtrudeSnapshot : IDriveObjectSnapshot
        {
            private readonly LcRvtExtrude3d _extrude;
            private readonly List<AlbeDor.Core.Elements.LcCurve3d> _modelLines;
            private readonly LcList<AlbeDor.Core.Elements.Profile2> _profile;
            private readonly Solid3d _solid;

            public RvtExtrudeSnapshot(LcRvtExtrude3d extrude, List<AlbeDor.Core.Elements.LcCurve3d> modelLines, LcList<AlbeDor.Core.Elements.Profile2> profile, Solid3d solid)
            {
                _extrude = extrude;
                _modelLines = modelLines;
                _profile = profile;
                _solid = solid;
            }

            public void Restore()
            {
                if (_extrude == null)
                {
                    return;
                }

                // Model lines are cloned again on restore so the snapshot's copies stay separate
                // from the element.
                _extrude.ModelLines = CloneModelLines(_modelLines);
                _extrude.Profile = _profile?.Clone();
                if (_solid != null)
                {
                    _extrude.Solid3d = _solid.Clone();
                    return;
                }

                // With no solid captured, the cache is reset so that the solid is rebuilt from the
                // restored lines and profile.
                _extrude.ResetCache();
            }
        }

        private sealed class DimensionSnapshot : IDriveObjectSnapshot
        {
            private readonly AlbeDor.Core.Elements.LcDimension3 _dimension;
            private readonly List<AlbeDor.Core.Elements.LcDimensionSegement> _segments;
            private readonly double? _value;

            public DimensionSnapshot(AlbeDor.Core.Elements.LcDimension3 dimension, List<AlbeDor.Core.Elements.LcDimensionSegement> segments, double? value)
            {
                _dimension = dimension;
                _segments = segments;
                _value = value;
            }

            public void Restore()
            {
                if (_dimension == null)
                {
                    return;
                }

                // Existing segments are replaced by fresh clones, each pointed back at this
                // dimension.
                if (_dimension.Segments != null)
                {
                    _dimension.Segments.Clear();
                    foreach (var segment in _segments)
                    {
                        var clone = CloneDimensionSegment(segment);
                        if (clone != null)
                        {
                            clone.Dimension = _dimension;
                            _dimension.Segments.Add(clone);
                        }
                    }
                }

                // Restores the private value by reflection and then raises a Value change so that
                // listeners refresh.
                var field = _dimension.GetType().GetField("_value", BindingFlags.Instance | BindingFlags.NonPublic);
                field?.SetValue(_dimension, _value);
                _dimension.OnPropertyChangedAfter(nameof(AlbeDor.Core.Elements.LcDimension3.Value), null, _value);
            }
        }

        private sealed class SymbolPropertySnapshot : IDriveObjectSnapshot
        {
            private readonly LcComponentDefinition _definition;
            private readonly LcComponentSymbol _symbol;
            private readonly string _propertyName;
            private readonly object _oldValue;

            public SymbolPropertySnapshot(LcComponentDefinition definition, LcComponentSymbol symbol, string propertyName)
            {
                _definition = definition;
                _symbol = symbol;
                _propertyName = propertyName;
                // The old value is read when the snapshot is built, before the symbol property is
                // written.
                _oldValue = string.IsNullOrWhiteSpace(propertyName) || definition == null
                    ? null
                    : definition.GetValue(symbol?.Uuid, propertyName);
            }

            /// <summary>
            /// Restore writes back by property name through SetSymbolValue; without a name found in
            /// PropertyDefs2 at capture time, nothing is restored.
            /// </summary>
            public void Restore()
            {
                if (_definition == null || string.IsNullOrWhiteSpace(_propertyName))
                {
                    return;
                }

                _definition.SetSymbolValue(_symbol?.Uuid, _propertyName, _oldValue, _symbol?.Document);
            }
        }

        /// <summary>
        /// The per-solve view of one sketch host: point DOFs hold the endpoint positions from
        /// before the solve, shared by every line, and Loops group entities for the geometry
        /// rebuild.
        /// </summary>
        private sealed class SketchRuntimeContext
        {
            public string SketchHostKey { get; set; }
            public DriveNodeTemplate SketchHostNode { get; set; }
            public Dictionary<string, SketchPointDofSolveState> PointDofs { get; set; }
            public List<SketchRuntimeEntity> Entities { get; set; }
            public List<SketchRuntimeLine> Lines { get; set; }
            public List<SketchRuntimeLoop> Loops { get; set; }
        }

        /// <summary>
        /// One queued solve per graph and sketch host, holding the constraints to drive and the
        /// target value for each.
        /// </summary>
        private sealed class PendingSketchHostSolve
        {
            public DriveGraphTemplate Template { get; set; }
            public string SketchHostKey { get; set; }
            public HashSet<string> ActiveConstraintNodeIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, double> ParameterValuesByConstraintNodeId { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ModelLine is the document element and ModelLineNode the template node whose projected
        /// DOF tracks writes to it.
        /// </summary>
        private abstract class SketchRuntimeEntity
        {
            public DriveNodeTemplate EntityNode { get; set; }
            public string EntityKey { get; set; }
            public SketchEntityKind EntityKind { get; set; }
            public string ModelLineElementId { get; set; }
            public AlbeDor.Core.Elements.LcCurve3d ModelLine { get; set; }
            public DriveNodeTemplate ModelLineNode { get; set; }
        }

        /// <summary>
        /// LineElement is the same object as ModelLine, typed as a line so its endpoints can be set
        /// directly.
        /// </summary>
        private sealed class SketchRuntimeLine : SketchRuntimeEntity
        {
            public AlbeDor.Core.Elements.LcLine3d LineElement { get; set; }
            public string StartPointDofKey { get; set; }
            public string EndPointDofKey { get; set; }
        }

        /// <summary>
        /// An entity with no point DOFs; it only contributes its model line to loops and rebuilds.
        /// </summary>
        private sealed class SketchRuntimeCurve : SketchRuntimeEntity
        {
        }

        /// <summary>
        /// Holds copies of the solved endpoints for one model line, used to compare repeat writes.
        /// </summary>
        private sealed class SketchModelLineWrite
        {
            public SketchRuntimeLine Line { get; set; }
            public Vector3 Start { get; set; }
            public Vector3 End { get; set; }
        }

        /// <summary>
        /// ProfileRole and LoopKey decide the loop's place in the rebuild order, and
        /// GeometryHostNode decides which host it feeds.
        /// </summary>
        private sealed class SketchRuntimeLoop
        {
            public DriveNodeTemplate LoopNode { get; set; }
            public string LoopKey { get; set; }
            public string GeometryHostKey { get; set; }
            public string ProfileRole { get; set; }
            public List<SketchRuntimeEntity> Entities { get; set; }
            public List<SketchRuntimeLine> Lines { get; set; }
            public DriveNodeTemplate GeometryHostNode { get; set; }
        }
    }
}
