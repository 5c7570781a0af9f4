/*
 * Evaluates one dynamic block reference into a presentation space of element copies.
 * RebuildPresentation replaces the space with clones of the definition's elements and returns a
 * map from definition element Id to clone. DynamicEvalWork then gathers the instance's parameter
 * values, and the constraints and lookups adjust them. The actions, ordered by the definition's
 * graph edges, reshape or hide the mapped clones. Most geometric actions act on how far a
 * parameter sits from its declared default, so an instance left at its defaults keeps the
 * definition geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.DynamicBlocks
{
    /// <summary>
    /// Holds no state of its own; each Evaluate call builds its own map and working values, so
    /// calls for different references share nothing here.
    /// </summary>
    public static class DynamicBlockEvaluator
    {
        /// <summary>
        /// Reads the LC_DYN_VERBOSE_LOG environment variable on every call and returns true only
        /// for "1" or "true", compared case-insensitively; unset or any other value gives false.
        /// </summary>
        private static bool IsVerboseDynEvalLogEnabled()
        {
            var v = Environment.GetEnvironmentVariable("LC_DYN_VERBOSE_LOG");
            return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Actions find their targets only through the returned map, so an action Id with no
        /// definition element is skipped rather than failing; if two definition elements shared an
        /// Id, only the last clone would stay in the map.
        /// </summary>
        public static Dictionary<long, LcElement> RebuildPresentation(LcBlock definition, ElementSpace presentation)
        {
            // The document is set before the clones are inserted, so the presentation space
            // carries the definition's document.
            presentation.Document = definition.Document;
            // Clear presentation elements.
            foreach (var e in presentation.Elements.ToList())
            {
                // Removal walks a ToList snapshot, so RemoveElement can change the space without
                // breaking the enumeration.
                presentation.RemoveElement(e);
            }

            var map = new Dictionary<long, LcElement>();
            foreach (var src in definition.Elements)
            {
                // Actions change only these clones and never src, so the definition geometry stays
                // the base for the next evaluation.
                var clone = src.Clone();
                presentation.InsertElement(clone);
                map[src.Id] = clone;
            }

            return map;
        }

        /// <summary>Lookup-only overrides do not change geometry — skip CloneInstanceElements in the caller when false.</summary>
        public static bool DefinitionNeedsPresentationClone(LcDynamicBlockDefinition def)
        {
            // A null definition, or one with no actions, has nothing that could change geometry.
            if (def?.Actions == null || def.Actions.Count == 0)
            {
                return false;
            }
            // Lookup actions only write parameter values, and a Visibility action with no rules
            // returns at once in RunVisibility, so neither needs clones; any other non-null
            // action, even a Move whose parameter is at its default, returns true. Example:
            // [Lookup, Visibility with 0 rules] gives false, and adding an Array gives true.
            foreach (var a in def.Actions)
            {
                if (a == null || a.Kind == LcDynamicActionKind.Lookup)
                {
                    continue;
                }
                if (a.Kind == LcDynamicActionKind.Visibility
                    && (a.Visibility?.Rules == null || a.Visibility.Rules.Count == 0))
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns without touching anything when the reference has no block, dynamic definition or
        /// instance state, or when no action needs clones; in those cases the presentation space,
        /// version stamp and generation counter all stay as they were.
        /// </summary>
        public static void Evaluate(LcBlockRef blockRef)
        {
            var definition = blockRef?.Block;
            var def = definition?.DynamicDefinition;
            var state = blockRef?.DynamicInstanceState;
            if (definition == null || def == null || state == null)
            {
                return;
            }

            if (!DefinitionNeedsPresentationClone(def))
            {
                return;
            }

            // The presentation is rebuilt from scratch on every call, so actions always start from
            // the definition geometry instead of piling onto the previous result.
            var presentation = blockRef.GetOrCreateDynamicPresentationSpace();
            var correspondence = RebuildPresentation(definition, presentation);
            // Every clone starts visible; only a Visibility action with a matching rule can hide
            // any of them.
            foreach (var clone in correspondence.Values)
            {
                clone.Visible = true;
            }

            // Parameter values are copied into fresh dictionaries, so constraints and lookups
            // below write only into work and leave the instance state's values unchanged.
            var work = DynamicEvalWork.FromState(state);
            // Constraints run once, before any action, so a Lookup action can still overwrite a
            // constrained value for the actions that follow it.
            ApplyParameterConstraints(def, work);

            var ordered = OrderActions(def);
            foreach (var action in ordered)
            {
                RunAction(action, def, work, correspondence, presentation);
            }

            // These stamps are set only after every action has run, recording the definition
            // version this result was built from and counting completed evaluations.
            state.LastEvaluatedBlockVersion = definition.Version;
            state.EvalGeneration++;
            // Geometry may have changed, so the cached bounding box is reset and the reference is
            // marked changed.
            blockRef.ResetBoundingBox();
            blockRef.DirtyType = DirtyType.Change;
        }

        /// <summary>
        /// Each constraint sets target = source * Scale + Offset, for example source 200, Scale 0.5
        /// and Offset 10 give 110. Constraints run in list order, so one that reads an earlier
        /// constraint's target sees the new value, and when two share a target the last wins. A
        /// source missing from the work values falls back to its parameter default through
        /// GetDouble.
        /// </summary>
        private static void ApplyParameterConstraints(LcDynamicBlockDefinition def, DynamicEvalWork work)
        {
            if (def.ParameterConstraints == null)
            {
                return;
            }
            foreach (var c in def.ParameterConstraints)
            {
                if (c == null || string.IsNullOrEmpty(c.TargetParameterId) || string.IsNullOrEmpty(c.SourceParameterId))
                {
                    continue;
                }
                var srcV = work.GetDouble(c.SourceParameterId, def);
                work.Doubles[c.TargetParameterId] = srcV * c.Scale + c.Offset;
            }
        }

        /// <summary>
        /// Topologically sorts actions by Id with Kahn's algorithm over GraphEdges, breaking ties
        /// by position in the original list. It returns the plain non-null list when there are at
        /// most one action, no edges, no Ids, or a cycle.
        /// </summary>
        private static List<LcDynamicBlockAction> OrderActions(LcDynamicBlockDefinition def)
        {
            if (def.Actions == null || def.Actions.Count == 0)
            {
                return new List<LcDynamicBlockAction>();
            }
            var all = def.Actions.Where(a => a != null).ToList();
            if (all.Count <= 1 || def.GraphEdges == null || def.GraphEdges.Count == 0)
            {
                return all;
            }

            // When several actions share an Id, the first becomes the graph node; the later ones
            // are not nodes and the final loop appends them after the sorted actions.
            var byId = all.Where(a => !string.IsNullOrEmpty(a.Id))
                .GroupBy(a => a.Id)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            if (byId.Count == 0)
            {
                return all;
            }

            var indegree = new Dictionary<string, int>(StringComparer.Ordinal);
            var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var id in byId.Keys)
            {
                indegree[id] = 0;
                adj[id] = new List<string>();
            }

            // Null edges, edges with empty or unknown endpoints, and self-loops are ignored. A
            // repeated edge adds to both adj and indegree twice, and the sort removes it twice, so
            // the counts stay consistent.
            foreach (var e in def.GraphEdges)
            {
                if (e == null || string.IsNullOrEmpty(e.FromNodeId) || string.IsNullOrEmpty(e.ToNodeId))
                {
                    continue;
                }
                if (!byId.ContainsKey(e.FromNodeId) || !byId.ContainsKey(e.ToNodeId))
                {
                    continue;
                }
                if (string.Equals(e.FromNodeId, e.ToNodeId, StringComparison.Ordinal))
                {
                    continue;
                }

                adj[e.FromNodeId].Add(e.ToNodeId);
                indegree[e.ToNodeId]++;
            }

            // Keeps the first list position of each Id and is used only to break ties between
            // actions that are ready at the same time.
            var originalIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < all.Count; i++)
            {
                var id = all[i].Id;
                if (!string.IsNullOrEmpty(id) && !originalIndex.ContainsKey(id))
                {
                    originalIndex[id] = i;
                }
            }

            var ready = indegree.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToList();
            // Initially ready nodes are those no edge points to, taken in list order.
            ready.Sort((a, b) => originalIndex.GetValueOrDefault(a, int.MaxValue).CompareTo(originalIndex.GetValueOrDefault(b, int.MaxValue)));
            var queue = new List<string>(ready);
            var order = new List<string>();
            while (queue.Count > 0)
            {
                // The queue is re-sorted on every pass so that the ready action earliest in the
                // list runs first. Example: actions A, B, C with edge C→A start ready as B, C; B
                // runs, then C, which frees A, so the order is B, C, A.
                queue.Sort((a, b) => originalIndex.GetValueOrDefault(a, int.MaxValue).CompareTo(originalIndex.GetValueOrDefault(b, int.MaxValue)));
                var cur = queue[0];
                queue.RemoveAt(0);
                order.Add(cur);
                foreach (var next in adj[cur])
                {
                    indegree[next]--;
                    if (indegree[next] == 0)
                    {
                        queue.Add(next);
                    }
                }
            }

            // Fewer ordered nodes than graph nodes means a cycle left some indegrees above zero;
            // the whole list is then used in original order, with no partial sort.
            if (order.Count != byId.Count)
            {
                return all;
            }

            var ordered = new List<LcDynamicBlockAction>(all.Count);
            foreach (var id in order)
            {
                if (byId.TryGetValue(id, out var a))
                {
                    ordered.Add(a);
                }
            }
            // Actions without an Id, and later duplicates of an Id, keep their original relative
            // order after the sorted ones.
            foreach (var a in all)
            {
                if (string.IsNullOrEmpty(a.Id) || !ordered.Contains(a))
                {
                    ordered.Add(a);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Routes an action by Kind. Visibility, Array and PolarStretch check their required inputs
        /// here. The five transform kinds share the DrivingParameterId check below and test their
        /// own payload for null inside their handlers. Any other kind does nothing.
        /// </summary>
        private static void RunAction(
            LcDynamicBlockAction action,
            LcDynamicBlockDefinition def,
            DynamicEvalWork work,
            Dictionary<long, LcElement> defToClone,
            ElementSpace presentation)
        {
            if (action == null)
            {
                return;
            }
            if (action.Kind == LcDynamicActionKind.Lookup)
            {
                ApplyLookup(action, def, work);
                return;
            }
            if (action.Kind == LcDynamicActionKind.Visibility)
            {
                if (string.IsNullOrEmpty(action.DrivingParameterId))
                {
                    return;
                }
                RunVisibility(action, def, work, defToClone);
                return;
            }
            if (action.Kind == LcDynamicActionKind.Array)
            {
                if (string.IsNullOrEmpty(action.DrivingParameterId) || action.RectangularArray == null)
                {
                    return;
                }
                RunRectangularArray(action, def, work, defToClone, presentation);
                return;
            }
            if (action.Kind == LcDynamicActionKind.PolarStretch)
            {
                if (string.IsNullOrEmpty(action.DrivingParameterId) || action.PolarStretch == null)
                {
                    return;
                }
                RunPolarStretch(action, def, work, defToClone);
                return;
            }

            if (string.IsNullOrEmpty(action.DrivingParameterId))
            {
                return;
            }

            switch (action.Kind)
            {
                case LcDynamicActionKind.Move:
                    RunMove(action, def, work, defToClone);
                    break;
                case LcDynamicActionKind.Stretch:
                    RunStretch(action, def, work, defToClone);
                    break;
                case LcDynamicActionKind.Rotate:
                    RunRotate(action, def, work, defToClone);
                    break;
                case LcDynamicActionKind.Scale:
                    RunScale(action, def, work, defToClone);
                    break;
                case LcDynamicActionKind.Flip:
                    RunFlip(action, def, work, defToClone);
                    break;
            }
        }

        /// <summary>
        /// Reads the driving parameter both as a number and as a string. The first matching row
        /// wins and the loop stops, so row order sets priority. A numeric match is tried first; a
        /// row whose MatchDouble is set but too far off can still match on MatchString. Epsilon ≤ 0
        /// falls back to 1e-6, so 50.0000004 matches MatchDouble 50. Matched values go into work,
        /// where later actions and later lookups read them.
        /// </summary>
        private static void ApplyLookup(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work)
        {
            if (action.Lookup?.Rows == null || action.Lookup.Rows.Count == 0 || string.IsNullOrEmpty(action.DrivingParameterId))
            {
                return;
            }

            var currentD = work.GetDouble(action.DrivingParameterId, def);
            var currentS = work.GetString(action.DrivingParameterId, def);
            var eps = action.Lookup.Epsilon <= 0 ? 1e-6 : action.Lookup.Epsilon;

            foreach (var row in action.Lookup.Rows)
            {
                bool match = false;
                if (row.MatchDouble.HasValue && Math.Abs(currentD - row.MatchDouble.Value) < eps)
                {
                    match = true;
                }
                else if (!string.IsNullOrEmpty(row.MatchString) && string.Equals(currentS, row.MatchString, StringComparison.Ordinal))
                {
                    match = true;
                }

                if (!match)
                {
                    continue;
                }

                if (row.SetDoubles != null)
                {
                    foreach (var kv in row.SetDoubles)
                    {
                        work.Doubles[kv.Key] = kv.Value;
                    }
                }

                if (row.SetStrings != null)
                {
                    foreach (var kv in row.SetStrings)
                    {
                        // Null string values are stored as "", so GetString never returns null for
                        // a key a lookup has set.
                        work.Strings[kv.Key] = kv.Value ?? "";
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Rows come from the driving parameter and columns from their own parameter, or from
        /// BaseCols (at least 1); both are rounded and clamped to [MinCount, MaxCount]. Each
        /// target's existing clone is cell (0,0), and rows*cols-1 copies of it, in its current
        /// state, are inserted with offset r*RowOffset + c*ColOffset. Example: rows 2, cols 3,
        /// RowOffset (0,10), ColOffset (5,0) puts cell (1,2) at (10,10) and adds five copies. The
        /// copies are not added to defToClone, so later actions on that Id move only cell (0,0).
        /// </summary>
        private static void RunRectangularArray(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone, ElementSpace presentation)
        {
            var rect = action.RectangularArray;
            // Math.Round rounds halves to even by default, so 2.5 gives 2 rows.
            int rows = (int)Math.Round(work.GetDouble(action.DrivingParameterId, def));
            rows = Math.Max(rect.MinCount, Math.Min(rect.MaxCount, rows));
            int cols = string.IsNullOrEmpty(rect.ColsDrivingParameterId)
                ? (int)Math.Max(1, Math.Round(rect.BaseCols))
                : (int)Math.Round(work.GetDouble(rect.ColsDrivingParameterId, def));
            cols = Math.Max(rect.MinCount, Math.Min(rect.MaxCount, cols));

            var ownerIds = action.TargetDefinitionElementIds;
            foreach (var defId in ownerIds ?? Enumerable.Empty<long>())
            {
                if (!defToClone.TryGetValue(defId, out var baseClone))
                {
                    continue;
                }
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        if (r == 0 && c == 0)
                        {
                            // 保留预览生成的首份副本（引用稳定）
                            continue;
                        }
                        var dup = baseClone.Clone();
                        presentation.InsertElement(dup);
                        double tx = r * rect.RowOffsetX + c * rect.ColOffsetX;
                        double ty = r * rect.RowOffsetY + c * rect.ColOffsetY;
                        dup.Translate(tx, ty);
                    }
                }
            }
        }

        /// <summary>
        /// Moves by the distance parameter's change from its default, along BaseDirectionDeg turned
        /// further by the angle parameter's change from its own default. Example: base 90° and a
        /// distance change of 5 give a translation of about (0,5). The frame is used as stored and
        /// is not widened as in RunStretch.
        /// </summary>
        private static void RunPolarStretch(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            var ps = action.PolarStretch;
            var param = def.Parameters?.FirstOrDefault(p => p.Id == action.DrivingParameterId);
            double deltaD = work.GetDouble(action.DrivingParameterId, def) - (param?.DefaultValue ?? 0.0);
            if (Math.Abs(deltaD) < 1e-12)
            {
                return;
            }

            double baseDeg = ps.BaseDirectionDeg;
            if (!string.IsNullOrEmpty(ps.AngleDrivingParameterId))
            {
                var ap = def.Parameters?.FirstOrDefault(p => p.Id == ps.AngleDrivingParameterId);
                double da = work.GetDouble(ps.AngleDrivingParameterId, def);
                baseDeg += da - (ap?.DefaultValue ?? 0.0);
            }

            double rad = MathEx.DegreeToRadian(baseDeg);
            var translate = new Vector2(Math.Cos(rad) * deltaD, Math.Sin(rad) * deltaD);
            var frame = new Box2(new Vector2(ps.FrameMinX, ps.FrameMinY), new Vector2(ps.FrameMaxX, ps.FrameMaxY));
            ApplyStretch(defToClone, action.TargetDefinitionElementIds, translate, frame);
        }

        /// <summary>
        /// Shift = (DirX, DirY) * (current − default), with Dir not normalized, so its length
        /// scales the move. Example: Dir (1,0), default 100 and current 130 give (30,0). If the
        /// parameter has no definition its default counts as 0, so the raw value is the distance.
        /// </summary>
        private static void RunMove(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            if (action.Move == null)
            {
                return;
            }
            var param = def.Parameters?.FirstOrDefault(p => p.Id == action.DrivingParameterId);
            double current = work.GetDouble(action.DrivingParameterId, def);
            double deltaD = current - (param?.DefaultValue ?? 0.0);
            var translate = new Vector2(action.Move.DirX * deltaD, action.Move.DirY * deltaD);
            if (translate.X == 0 && translate.Y == 0)
            {
                return;
            }
            ApplyTranslate(defToClone, action.TargetDefinitionElementIds, translate);
        }

        /// <summary>
        /// Uses the same delta as RunMove but calls Stretch with the payload frame, widened first
        /// across the stretch axis when EnforceOrthogonalCoverage is set, so parts inside the frame
        /// move while parts outside do not.
        /// </summary>
        private static void RunStretch(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            if (action.Stretch == null)
            {
                return;
            }
            var param = def.Parameters?.FirstOrDefault(p => p.Id == action.DrivingParameterId);
            double current = work.GetDouble(action.DrivingParameterId, def);
            double deltaD = current - (param?.DefaultValue ?? 0.0);
            var translate = new Vector2(action.Stretch.DirX * deltaD, action.Stretch.DirY * deltaD);
            if (translate.X == 0 && translate.Y == 0)
            {
                return;
            }
            var frame = new Box2(
                new Vector2(action.Stretch.FrameMinX, action.Stretch.FrameMinY),
                new Vector2(action.Stretch.FrameMaxX, action.Stretch.FrameMaxY));
            if (action.Stretch.EnforceOrthogonalCoverage)
            {
                frame = ExpandStretchFrameForOrthogonalCoverage(frame, action.Stretch, defToClone, action.TargetDefinitionElementIds);
            }
            ApplyStretch(defToClone, action.TargetDefinitionElementIds, translate, frame);
        }

        /// <summary>
        /// The change from the default is taken in degrees and converted to radians before rotating
        /// each target clone about (BaseX, BaseY). It applies on top of whatever earlier actions
        /// did to those clones.
        /// </summary>
        private static void RunRotate(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            if (action.Rotate == null)
            {
                return;
            }
            var param = def.Parameters?.FirstOrDefault(p => p.Id == action.DrivingParameterId);
            double current = work.GetDouble(action.DrivingParameterId, def);
            double deltaD = current - (param?.DefaultValue ?? 0.0);
            if (Math.Abs(deltaD) < 1e-12)
            {
                return;
            }
            double rad = MathEx.DegreeToRadian(deltaD);
            var basePt = new Vector2(action.Rotate.BaseX, action.Rotate.BaseY);
            var ownerIds = action.TargetDefinitionElementIds;
            foreach (var defId in ownerIds ?? Enumerable.Empty<long>())
            {
                if (!defToClone.TryGetValue(defId, out var clone))
                {
                    continue;
                }
                clone.Rotate(basePt, rad);
            }
        }

        /// <summary>
        /// Scales by current/default, not by the difference; a missing parameter definition gives a
        /// default of 1.0, so the raw value is the factor. A default of zero returns early to avoid
        /// dividing by zero. Example: default 100 and current 150 scale by 1.5 about (BaseX,
        /// BaseY).
        /// </summary>
        private static void RunScale(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            if (action.Scale == null)
            {
                return;
            }
            var basePt = new Vector2(action.Scale.BaseX, action.Scale.BaseY);
            var param = def.Parameters?.FirstOrDefault(p => p.Id == action.DrivingParameterId);
            double defX = param?.DefaultValue ?? 1.0;
            if (Math.Abs(defX) < 1e-12)
            {
                return;
            }
            double curX = work.GetDouble(action.DrivingParameterId, def);

            // A non-uniform scale with its own Y parameter scales each axis by its own ratio and
            // is skipped only when both ratios are about 1.
            if (!action.Scale.Uniform && !string.IsNullOrEmpty(action.Scale.ScaleYDrivingParameterId))
            {
                var paramY = def.Parameters?.FirstOrDefault(p => p.Id == action.Scale.ScaleYDrivingParameterId);
                double defY = paramY?.DefaultValue ?? 1.0;
                if (Math.Abs(defY) < 1e-12)
                {
                    return;
                }
                double curY = work.GetDouble(action.Scale.ScaleYDrivingParameterId, def);
                double sxS = curX / defX;
                double syS = curY / defY;
                if (Math.Abs(sxS - 1) < 1e-12 && Math.Abs(syS - 1) < 1e-12)
                {
                    return;
                }
                var ownerIds = action.TargetDefinitionElementIds;
                foreach (var defId in ownerIds ?? Enumerable.Empty<long>())
                {
                    if (!defToClone.TryGetValue(defId, out var clone))
                    {
                        continue;
                    }
                    clone.Scale(basePt, new Vector2(sxS, syS));
                }
                return;
            }

            double ratio = curX / defX;
            if (Math.Abs(ratio - 1) < 1e-12)
            {
                return;
            }
            var ownerIds2 = action.TargetDefinitionElementIds;
            foreach (var defId in ownerIds2 ?? Enumerable.Empty<long>())
            {
                if (!defToClone.TryGetValue(defId, out var clone))
                {
                    continue;
                }
                // Without a Y parameter a single ratio applies: uniform uses the scalar overload,
                // and non-uniform passes the same ratio on both axes.
                if (action.Scale.Uniform)
                {
                    clone.Scale(basePt, ratio);
                }
                else
                {
                    clone.Scale(basePt, new Vector2(ratio, ratio));
                }
            }
        }

        /// <summary>
        /// Any value at least 0.5 away from the default mirrors the targets once, on either side of
        /// the default, so this is not a toggle; for example, with default 0, the value 1 flips and
        /// 0.4 does not.
        /// </summary>
        private static void RunFlip(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            if (action.Flip == null)
            {
                return;
            }
            var param = def.Parameters?.FirstOrDefault(p => p.Id == action.DrivingParameterId);
            double current = work.GetDouble(action.DrivingParameterId, def);
            double def0 = param?.DefaultValue ?? 0;
            const double epsDouble = 0.5;
            // 与默认值近似相同视为「无翻转」；双态条件块默认 State=0 时不应在块内镜射图元。
            if (Math.Abs(current - def0) < epsDouble)
            {
                return;
            }

            var basePt = new Vector2(action.Flip.BaseX, action.Flip.BaseY);
            var axis = new Vector2(action.Flip.AxisX, action.Flip.AxisY);
            // A zero-length axis falls back to (1,0), which mirrors across the horizontal line
            // through the base point.
            if (axis.X * axis.X + axis.Y * axis.Y < 1e-18)
            {
                axis = new Vector2(1, 0);
            }
            // Mirror takes two points on the mirror line, so the second point is the base point
            // shifted by the axis.
            var pair = basePt + axis;

            var ownerIds = action.TargetDefinitionElementIds;
            foreach (var defId in ownerIds ?? Enumerable.Empty<long>())
            {
                if (!defToClone.TryGetValue(defId, out var clone))
                {
                    continue;
                }
                clone.Mirror(basePt, pair);
            }
        }

        /// <summary>
        /// Matches the driving parameter's string against each rule's StateKey without regard to
        /// case, and the first match wins. With no match, every clone is made visible again, which
        /// also undoes earlier Visibility actions. With a match, exactly the listed definition Ids
        /// are visible and all other mapped clones are hidden. Array copies are not in the map and
        /// are left as they are.
        /// </summary>
        private static void RunVisibility(LcDynamicBlockAction action, LcDynamicBlockDefinition def, DynamicEvalWork work, Dictionary<long, LcElement> defToClone)
        {
            if (action.Visibility?.Rules == null || action.Visibility.Rules.Count == 0)
            {
                return;
            }

            var stateKey = work.GetString(action.DrivingParameterId, def);
            var match = action.Visibility.Rules.FirstOrDefault(r =>
                string.Equals(r.StateKey, stateKey, StringComparison.OrdinalIgnoreCase));

            if (match == null)
            {
                foreach (var kv in defToClone)
                {
                    kv.Value.Visible = true;
                }

                return;
            }

            // A null id list gives an empty set, which hides every mapped clone.
            var visible = new HashSet<long>(match.VisibleDefinitionElementIds ?? new List<long>());
            foreach (var kv in defToClone)
            {
                kv.Value.Visible = visible.Contains(kv.Key);
            }
        }

        /// <summary>
        /// Shifts each mapped target clone by the same vector; Ids with no clone and a zero vector
        /// are both skipped.
        /// </summary>
        private static void ApplyTranslate(Dictionary<long, LcElement> defToClone, List<long> targetDefIds, Vector2 translate)
        {
            if (targetDefIds == null || (translate.X == 0 && translate.Y == 0))
            {
                return;
            }
            foreach (var defId in targetDefIds)
            {
                if (!defToClone.TryGetValue(defId, out var clone))
                {
                    continue;
                }
                clone.Translate(translate.X, translate.Y);
            }
        }

        /// <summary>
        /// Counts filled in by ApplyStretch: targets requested, targets with no clone, and targets
        /// whose extents actually moved.
        /// </summary>
        private sealed class StretchApplyStats
        {
            public int TargetCount { get; set; }
            public int ChangedCount { get; set; }
            public int MissingTargetIdCount { get; set; }
        }

        /// <summary>
        /// Stretches each mapped target within the frame. A target counts as changed when any side
        /// of its bounding box moves by more than 1e-9.
        /// </summary>
        private static StretchApplyStats ApplyStretch(
            Dictionary<long, LcElement> defToClone,
            List<long> targetDefIds,
            Vector2 translate,
            Box2 frame)
        {
            var stats = new StretchApplyStats();
            if (targetDefIds == null || (translate.X == 0 && translate.Y == 0))
            {
                return stats;
            }
            stats.TargetCount = targetDefIds.Count;
            foreach (var defId in targetDefIds)
            {
                if (!defToClone.TryGetValue(defId, out var clone))
                {
                    stats.MissingTargetIdCount++;
                    continue;
                }
                // The box is copied before Stretch so the comparison is with the extents from
                // before the stretch.
                var beforeBox = clone.BoundingBox?.Clone();
                clone.Stretch(translate, frame);
                var afterBox = clone.BoundingBox;
                if (beforeBox != null
                    && afterBox != null
                    && (Math.Abs(beforeBox.Min.X - afterBox.Min.X) > 1e-9
                        || Math.Abs(beforeBox.Min.Y - afterBox.Min.Y) > 1e-9
                        || Math.Abs(beforeBox.Max.X - afterBox.Max.X) > 1e-9
                        || Math.Abs(beforeBox.Max.Y - afterBox.Max.Y) > 1e-9))
                {
                    stats.ChangedCount++;
                }
            }
            return stats;
        }

        /// <summary>
        /// Ensure the frame fully covers the target elements across the stretch axis.
        /// When frame is narrower than an element, its endpoints would stay outside and not move.
        /// </summary>
        private static Box2 ExpandStretchFrameForOrthogonalCoverage(
            Box2 frame,
            StretchActionPayload payload,
            Dictionary<long, LcElement> defToClone,
            List<long> targetDefIds)
        {
            // Returns the frame unchanged when there are no targets or no frame. Otherwise it
            // works on a copy and only ever widens the frame, never shrinking it.
            if (targetDefIds == null || targetDefIds.Count == 0 || frame == null)
            {
                return frame;
            }

            var expanded = frame.Clone();
            double dirLen2 = payload.DirX * payload.DirX + payload.DirY * payload.DirY;
            if (dirLen2 < 1e-12)
            {
                return expanded;
            }

            // The larger direction component picks the stretch axis, and equal components count as
            // horizontal.
            bool horizontalStretch = Math.Abs(payload.DirX) >= Math.Abs(payload.DirY);
            var union = Box2.Empty;
            bool anyTarget = false;
            foreach (var defId in targetDefIds)
            {
                if (!defToClone.TryGetValue(defId, out var clone))
                {
                    continue;
                }
                var bb = clone?.BoundingBox;
                if (bb != null && !bb.IsEmpty())
                {
                    union.Union(bb);
                    anyTarget = true;
                }
            }

            if (!anyTarget)
            {
                return expanded;
            }

            // Only the cross-axis extent is widened, to the targets' combined box plus a 1e-6
            // margin, and the extent along the stretch stays as given. Example: horizontal
            // stretch, frame Y [0,10] and targets on Y [-2,12] give Y [-2.000001, 12.000001].
            if (horizontalStretch)
            {
                expanded.Min.Y = Math.Min(expanded.Min.Y, union.Min.Y - 1e-6);
                expanded.Max.Y = Math.Max(expanded.Max.Y, union.Max.Y + 1e-6);
            }
            else
            {
                expanded.Min.X = Math.Min(expanded.Min.X, union.Min.X - 1e-6);
                expanded.Max.X = Math.Max(expanded.Max.X, union.Max.X + 1e-6);
            }

            return expanded;
        }

        /// <summary>
        /// Scratch parameter values for one evaluation, keyed by parameter Id; actions read them
        /// and lookups and constraints write them.
        /// </summary>
        private sealed class DynamicEvalWork
        {
            public Dictionary<string, double> Doubles { get; } = new Dictionary<string, double>();
            public Dictionary<string, string> Strings { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// ParameterValues is enumerated without a null check, so it must be non-null. Null
            /// string values become "".
            /// </summary>
            public static DynamicEvalWork FromState(LcDynamicBlockInstanceState state)
            {
                var w = new DynamicEvalWork();
                foreach (var kv in state.ParameterValues)
                {
                    w.Doubles[kv.Key] = kv.Value;
                }

                if (state.StringParameterValues != null)
                {
                    foreach (var kv in state.StringParameterValues)
                    {
                        w.Strings[kv.Key] = kv.Value ?? "";
                    }
                }

                return w;
            }

            /// <summary>
            /// Checks the work value first, then the parameter's DefaultValue, then 0, so a
            /// parameter the instance never set acts as its default.
            /// </summary>
            public double GetDouble(string id, LcDynamicBlockDefinition def)
            {
                if (!string.IsNullOrEmpty(id) && Doubles.TryGetValue(id, out var v))
                {
                    return v;
                }

                return def?.Parameters?.FirstOrDefault(x => x.Id == id)?.DefaultValue ?? 0.0;
            }

            /// <summary>
            /// Falls back to the parameter's DefaultString and then to "", so it never returns
            /// null.
            /// </summary>
            public string GetString(string id, LcDynamicBlockDefinition def)
            {
                if (!string.IsNullOrEmpty(id) && Strings.TryGetValue(id, out var v))
                {
                    return v ?? "";
                }

                return def?.Parameters?.FirstOrDefault(x => x.Id == id)?.DefaultString ?? "";
            }
        }
    }
}
