/*
 * Root record of one diagnostic run, serialized with fixed member order. Every property has a
 * default, so a new snapshot already carries a run id, start time, all standard sections and empty
 * evidence lists for the collectors to fill, while FinishedAt stays empty until set.
 */
using OpsTools.Models;
using System;
using System.Collections.Generic;

namespace SoldaTor.Support.Models;

[System.Runtime.Serialization.DataContract]
public sealed class DiagnosticSessionSnapshot {
    [System.Runtime.Serialization.DataMember(Order = 0)] public string SchemaVersion { get; set; } = "lightningcad-support/1";
    /// <summary>
    /// Format N gives 32 hex digits without hyphens.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Order = 1)] public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    [System.Runtime.Serialization.DataMember(Order = 2)] public string ToolVersion { get; set; } = "";
    /// <summary>
    /// Round-trip O format with the local offset, taken when the object is constructed.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Order = 3)] public string StartedAt { get; set; } = DateTimeOffset.Now.ToString("O");
    [System.Runtime.Serialization.DataMember(Order = 4)] public string FinishedAt { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 5)] public bool Canceled { get; set; }
    [System.Runtime.Serialization.DataMember(Order = 6)] public DiagnosticContext Context { get; set; } = new();
    /// <summary>
    /// Each snapshot copies a new Create() array into its own list, so section objects are not
    /// shared between snapshots.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Order = 7)] public List<DiagnosticSection> Sections { get; set; } = new(DiagnosticSections.Create());
    [System.Runtime.Serialization.DataMember(Order = 8)] public List<CadModuleInfo> Modules { get; set; } = new();
    [System.Runtime.Serialization.DataMember(Order = 9)] public List<NativeFileEvidence> Files { get; set; } = new();
    [System.Runtime.Serialization.DataMember(Order = 10)] public List<NativeDependencyEvidence> Dependencies { get; set; } = new();
    [System.Runtime.Serialization.DataMember(Order = 11)] public List<RuntimeRequirement> RuntimeRequirements { get; set; } = new();
    [System.Runtime.Serialization.DataMember(Order = 12)] public string ToolPath { get; set; } = "";
    [System.Runtime.Serialization.DataMember(Order = 13)] public string ToolArchitecture { get; set; } = "";
    /// <summary>
    /// Both this and RuleVersion are read from SupportBundle.Metadata at construction.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Order = 14)] public string CoreCommit { get; set; } = SupportBundle.Metadata("OpsToolsCoreCommit");
    [System.Runtime.Serialization.DataMember(Order = 15)] public string RuleVersion { get; set; } = SupportBundle.Metadata("SupportRuleVersion");
    [System.Runtime.Serialization.DataMember(Order = 16)] public string Mode { get; set; } = "read-only";
}
