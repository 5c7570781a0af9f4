using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// Builds the Phase 2 linear system from a drive model. Reference planes with parallel
    /// normals form one AxisGroup; a plane's unknown is its origin's coordinate along the group's
    /// unit normal. Rows come from dimensions (x_b - x_a = sign * value), alignments
    /// (x_b - x_a = 0), equalities (equal spacing of consecutive refs) and planes marked
    /// DefinesOrigin / IsFixed / IsAnchor (x = current coordinate).
    /// </summary>
    public class LinearConstraintSystemBuilder
    {
        private const double ParallelTolerance = 1e-6;

        private sealed class GroupData
        {
            public double[] Axis;
            public readonly List<string> Planes = new List<string>();
            public readonly List<(Dictionary<string, double> Coef, double Rhs)> Rows = new List<(Dictionary<string, double>, double)>();
        }

        /// <param name="dimensionValues">Dimension NodeId → value bound by its label parameter;
        /// a dimension without an entry falls back to its Data["Value"].</param>
        public LinearConstraintSystem Build(DriveModel driveModel, Dictionary<string, double> dimensionValues)
        {
            var system = new LinearConstraintSystem();
            if (driveModel == null)
                return system;
            dimensionValues = dimensionValues ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            var groups = new List<GroupData>();
            var groupOfPlane = new Dictionary<string, GroupData>(StringComparer.OrdinalIgnoreCase);
            var coordOfPlane = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var plane in driveModel.GetNodesByKind(DriveNodeKind.ReferencePlane))
            {
                if (string.IsNullOrEmpty(plane.NodeId))
                    continue;
                var normal = ReadVector(plane, "NormalX", "NormalY", "NormalZ");
                double len = Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
                if (len < 1e-12)
                {
                    system.Diagnostics.Add($"[Warning] Phase 2: reference plane {plane.NodeId} has no normal; skipped.");
                    continue;
                }
                normal = new[] { normal[0] / len, normal[1] / len, normal[2] / len };
                var group = groups.FirstOrDefault(g => Math.Abs(Math.Abs(Dot(g.Axis, normal)) - 1.0) < ParallelTolerance);
                if (group == null)
                {
                    group = new GroupData { Axis = normal };
                    groups.Add(group);
                }
                group.Planes.Add(plane.NodeId);
                groupOfPlane[plane.NodeId] = group;
                coordOfPlane[plane.NodeId] = Dot(ReadVector(plane, "OriginX", "OriginY", "OriginZ"), group.Axis);

                if (IsTrue(plane, "DefinesOrigin") || IsTrue(plane, "IsFixed") || IsTrue(plane, "IsAnchor"))
                    group.Rows.Add((new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [plane.NodeId] = 1.0 }, coordOfPlane[plane.NodeId]));
            }

            foreach (var node in driveModel.Nodes.Where(n => n != null))
            {
                switch (node.Kind)
                {
                    case DriveNodeKind.LabeledDimension:
                    case DriveNodeKind.LockedDimension:
                    case DriveNodeKind.AlignmentConstraint:
                    {
                        var refs = ReadRefs(node);
                        if (refs.Count != 2 || !SameGroup(refs, groupOfPlane, out var group))
                        {
                            system.Diagnostics.Add($"[Warning] Phase 2: {node.Kind} {node.NodeId} does not join two parallel reference planes; skipped.");
                            continue;
                        }
                        double rhs = 0.0;
                        if (node.Kind != DriveNodeKind.AlignmentConstraint)
                        {
                            if (!dimensionValues.TryGetValue(node.NodeId, out double value) && !TryRead(node, "Value", out value))
                            {
                                system.Diagnostics.Add($"[Warning] Phase 2: dimension {node.NodeId} has no value; skipped.");
                                continue;
                            }
                            double sign;
                            if (!TryRead(node, "Sign", out sign) || sign == 0)
                                sign = coordOfPlane[refs[1]] - coordOfPlane[refs[0]] < 0 ? -1.0 : 1.0;
                            else
                            {
                                var axis = ReadVector(node, "AxisX", "AxisY", "AxisZ");
                                double along = Dot(axis, group.Axis);
                                if (along < -ParallelTolerance)
                                    sign = -sign;
                                sign = Math.Sign(sign);
                            }
                            rhs = sign * value;
                        }
                        var coef = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                        Accumulate(coef, refs[1], 1.0);
                        Accumulate(coef, refs[0], -1.0);
                        group.Rows.Add((coef, rhs));
                        break;
                    }
                    case DriveNodeKind.EqualityConstraint:
                    {
                        var refs = ReadRefs(node);
                        if (refs.Count < 3 || !SameGroup(refs, groupOfPlane, out var group))
                        {
                            system.Diagnostics.Add($"[Warning] Phase 2: equality {node.NodeId} needs three or more parallel reference planes; skipped.");
                            continue;
                        }
                        for (int i = 0; i + 2 < refs.Count; i++)
                        {
                            var coef = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                            Accumulate(coef, refs[i], 1.0);
                            Accumulate(coef, refs[i + 1], -2.0);
                            Accumulate(coef, refs[i + 2], 1.0);
                            group.Rows.Add((coef, 0.0));
                        }
                        break;
                    }
                }
            }

            foreach (var group in groups)
            {
                if (group.Rows.Count == 0)
                    continue;
                var axisGroup = new AxisGroup { NormalX = group.Axis[0], NormalY = group.Axis[1], NormalZ = group.Axis[2] };
                foreach (var planeId in group.Planes)
                {
                    if (group.Rows.Any(r => r.Coef.ContainsKey(planeId)))
                        axisGroup.VariableNodeIds.Add(planeId);
                }
                var a = new double[group.Rows.Count, axisGroup.VariableCount];
                var b = new double[group.Rows.Count];
                for (int r = 0; r < group.Rows.Count; r++)
                {
                    for (int c = 0; c < axisGroup.VariableCount; c++)
                        a[r, c] = group.Rows[r].Coef.TryGetValue(axisGroup.VariableNodeIds[c], out double v) ? v : 0.0;
                    b[r] = group.Rows[r].Rhs;
                }
                axisGroup.A = a;
                axisGroup.B = b;
                system.Groups.Add(axisGroup);
            }
            return system;
        }

        private static void Accumulate(Dictionary<string, double> coef, string id, double value)
        {
            coef[id] = (coef.TryGetValue(id, out double old) ? old : 0.0) + value;
        }

        private static bool SameGroup(List<string> refs, Dictionary<string, GroupData> groupOfPlane, out GroupData group)
        {
            group = null;
            foreach (var id in refs)
            {
                if (!groupOfPlane.TryGetValue(id, out var g) || (group != null && g != group))
                    return false;
                group = g;
            }
            return group != null;
        }

        private static List<string> ReadRefs(DriveNode node)
        {
            string raw = node.Data != null && node.Data.TryGetValue("RefNodeIds", out var r) ? r : null;
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();
            return raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        private static bool TryRead(DriveNode node, string key, out double value)
        {
            value = 0;
            return node.Data != null && node.Data.TryGetValue(key, out var text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static double[] ReadVector(DriveNode node, string x, string y, string z)
        {
            TryRead(node, x, out double vx);
            TryRead(node, y, out double vy);
            TryRead(node, z, out double vz);
            return new[] { vx, vy, vz };
        }

        private static bool IsTrue(DriveNode node, string key)
            => node.Data != null && node.Data.TryGetValue(key, out var text) && bool.TryParse(text, out bool b) && b;

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }
}
