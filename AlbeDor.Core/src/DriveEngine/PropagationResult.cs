using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.DriveEngine
{
    /// <summary>
    /// Result of one DriveModelExecutor run: the values each phase resolved, the steps it took and
    /// its diagnostics (text prefixed "[Error]", "[Warning]" or "[Info]").
    /// </summary>
    public class PropagationResult
    {
        /// <summary>False once an "[Error]" diagnostic is recorded.</summary>
        public bool Success { get; set; } = true;
        /// <summary>Parameter NodeId → value after formula evaluation.</summary>
        public Dictionary<string, object> ResolvedParameterValues { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Reference plane NodeId → scalar coordinate along its group's unit axis.</summary>
        public Dictionary<string, double> ResolvedPlanePositions { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Reference plane NodeId → unit axis the coordinate is measured along.</summary>
        public Dictionary<string, Vector3> ResolvedPlaneAxes { get; } = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Node → family type chosen by a FamilyTypeSwitch edge.</summary>
        public Dictionary<string, object> TypeSwitches { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ArrayMemberChange> ArrayChanges { get; } = new Dictionary<string, ArrayMemberChange>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, NestedInstanceUpdate> NestedUpdates { get; } = new Dictionary<string, NestedInstanceUpdate>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Element id → visibility set by a VisibilityControl edge.</summary>
        public Dictionary<string, bool> VisibilityChanges { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public List<PropagationStep> Steps { get; } = new List<PropagationStep>();
        public List<string> Diagnostics { get; } = new List<string>();
    }

    /// <summary>One change made while propagating.</summary>
    public class PropagationStep
    {
        public string NodeId { get; set; }
        public string Action { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }

    /// <summary>Member count of an array before and after propagation.</summary>
    public class ArrayMemberChange
    {
        public int OldCount { get; set; }
        public int NewCount { get; set; }
    }

    /// <summary>What propagation did to one nested family instance.</summary>
    public class NestedInstanceUpdate
    {
        public string InstanceNodeId { get; set; }
        public Dictionary<string, object> InjectedParameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Vector3 NewPosition { get; set; }
        public PropagationResult InternalResult { get; set; }
    }

    /// <summary>Result of solving one or all axis groups.</summary>
    public class LinearSolveResult
    {
        public LinearSolveStatus Status { get; set; }
        /// <summary>Variable NodeId → solved coordinate.</summary>
        public Dictionary<string, double> Values { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public List<string> FreeVariables { get; } = new List<string>();
        /// <summary>Row indexes (within their group) of equations that contradict the others.</summary>
        public List<int> ConflictingEquations { get; } = new List<int>();
        public List<string> Diagnostics { get; } = new List<string>();
    }

    /// <summary>
    /// Linear equations A·x = B over the coordinates of parallel reference planes, measured along
    /// the group's normal.
    /// </summary>
    public class AxisGroup
    {
        public double NormalX { get; set; }
        public double NormalY { get; set; }
        public double NormalZ { get; set; }
        public List<string> VariableNodeIds { get; } = new List<string>();
        /// <summary>Plane NodeId → the NodeId that stands for it in this group.</summary>
        public Dictionary<string, string> AliasToRepresentative { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public double[,] A { get; set; } = new double[0, 0];
        public double[] B { get; set; } = new double[0];
        public int EquationCount => B?.Length ?? 0;
        public int VariableCount => VariableNodeIds.Count;
    }

    /// <summary>All axis groups of a drive model, with the builder's diagnostics.</summary>
    public class LinearConstraintSystem
    {
        public List<AxisGroup> Groups { get; } = new List<AxisGroup>();
        public List<string> Diagnostics { get; } = new List<string>();
    }
}
