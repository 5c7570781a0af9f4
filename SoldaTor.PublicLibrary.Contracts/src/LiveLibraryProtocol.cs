/*
 * Defines the JSON-serializable resource model for the public library. An abstract base holds the
 * shared identity, naming, representations and extensions, and three sealed kinds (node, edge and
 * panel) each add a typed Data payload. Each subclass fixes its kind through the read-only Kind
 * property, so the kind comes from the type rather than from a settable value. Node data refers to
 * edges by id. Contract failures are reported through one exception type.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoldaTor.PublicLibrary.Contracts
{
    public abstract class LibraryResource
    {
        /// <summary>
        /// Format and SchemaVersion default to this resource format tag and version 2. A newly
        /// constructed resource is therefore stamped without the caller setting either one.
        /// </summary>
        public string Format { get; set; } = "lightning-public-library-resource";
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" format: 32 lowercase hex digits with no
        /// hyphens or braces. A deserialized resource keeps this default only when the JSON has no
        /// id, because the setter overwrites it otherwise.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Kind and Id together form the resource identity "kind/id" and are used to build its file
        /// paths. Duplicate identities are rejected.
        /// </summary>
        public abstract string Kind { get; }
        public string? Code { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Revision and Notes are optional and left null by default, so an absent value is distinct
        /// from an empty string.
        /// </summary>
        public string? Revision { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Each key becomes part of a representation file path, so keys are compared ordinally
        /// (case-sensitive).
        /// </summary>
        public Dictionary<string, ResourceRepresentation> Representations { get; set; } = new Dictionary<string, ResourceRepresentation>(StringComparer.Ordinal);
        /// <summary>
        /// Extensions keeps arbitrary JSON values as raw elements under ordinal keys, so extra data
        /// can travel with a resource without a typed property.
        /// </summary>
        public Dictionary<string, JsonElement> Extensions { get; set; } = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    }

    public sealed class NodeResource : LibraryResource
    {
        /// <summary>
        /// Data starts as an empty instance, so a new resource never has a null payload. The same
        /// holds for edges and panels.
        /// </summary>
        public NodeData Data { get; set; } = new NodeData();
        /// <summary>
        /// Nodes and edges must have a Code unique within their kind, ignoring case.
        /// </summary>
        public override string Kind => "node";
    }

    public sealed class EdgeResource : LibraryResource
    {
        public EdgeData Data { get; set; } = new EdgeData();
        public override string Kind => "edge";
    }

    public sealed class PanelResource : LibraryResource
    {
        public PanelData Data { get; set; } = new PanelData();
        /// <summary>
        /// Panels are exempt from the Code uniqueness check that applies to nodes and edges.
        /// </summary>
        public override string Kind => "panel";
    }

    public sealed class NodeData
    {
        /// <summary>
        /// Nearly every field is nullable, so "not set" stays distinct from zero or empty. For
        /// example, a null PanelSetbackMm differs from a setback of 0.
        /// </summary>
        public string? SystemType { get; set; }
        public string? ProductSystem { get; set; }
        public string? InstallationPosition { get; set; }
        public string? Alignment { get; set; }
        public string? DrawingScale { get; set; }
        public double? PanelSetbackMm { get; set; }
        public string? PanelQiKou { get; set; }
        public bool? IsModel { get; set; }
        public string? ZhongFengType { get; set; }
        public string? HengFengType { get; set; }
        /// <summary>
        /// Every id must belong to an edge in the same batch being validated, or
        /// ValidateDefinitions throws.
        /// </summary>
        public List<string> EdgeIds { get; set; } = new List<string>();
    }

    public sealed class EdgeData
    {
        public string? ProductSystem { get; set; }
        public double? ThicknessMm { get; set; }
        public string? Category { get; set; }
        public double? ExpandedWidthMm { get; set; }
        public int? BendCount { get; set; }
        public string? MinBianType { get; set; }
        /// <summary>
        /// Lengths and Angles hold strings, not numbers, and start as empty lists rather than null.
        /// </summary>
        public List<string> Lengths { get; set; } = new List<string>();
        public List<string> Angles { get; set; } = new List<string>();
        public string? LayoutMode { get; set; }
        public double? MaxSegmentLengthMm { get; set; }
        public double? SegmentOverlapMm { get; set; }
        public string? DivisionLogic { get; set; }
        public double? ItemLengthMm { get; set; }
        public double? ItemSpacingMm { get; set; }
        public double? StartEndExtensionMm { get; set; }
        public string? Material { get; set; }
        public string? Color { get; set; }
        public string? DrawingScale { get; set; }
    }

    /// <summary>
    /// The Outer, Core and Inner fields sit beside single-layer fields such as Color, Coating and
    /// ThicknessMm. Which set applies depends on how callers use them.
    /// </summary>
    public sealed class PanelData
    {
        public string? PanelType { get; set; }
        /// <summary>
        /// PanelKind and InstallationPosition are the only non-nullable strings here. They default
        /// to "profiled" and "wall", so a panel always carries a value for each.
        /// </summary>
        public string PanelKind { get; set; } = "profiled";
        public string? Profile { get; set; }
        public string InstallationPosition { get; set; } = "wall";
        public double? EffectiveWidthMm { get; set; }
        public double? RawMaterialWidthMm { get; set; }
        public double? OuterRawMaterialWidthMm { get; set; }
        public double? InnerRawMaterialWidthMm { get; set; }
        public double? ExpandWidthMm { get; set; }
        public string? RebarDiameter { get; set; }
        public double? YieldRate { get; set; }
        public string? DecorationSurface { get; set; }
        public double? ThicknessMm { get; set; }
        public double? ProfileHeightMm { get; set; }
        public double? ProfilePitchMm { get; set; }
        public string? JointType { get; set; }
        public double? OuterThicknessMm { get; set; }
        public string? OuterColor { get; set; }
        public string? OuterCoating { get; set; }
        public string? OuterCorrosionProtection { get; set; }
        public string? OuterTexture { get; set; }
        public double? CoreThicknessMm { get; set; }
        public string? CoreMaterial { get; set; }
        public double? InnerThicknessMm { get; set; }
        public string? InnerColor { get; set; }
        public string? InnerCoating { get; set; }
        public string? InnerCorrosionProtection { get; set; }
        public string? InnerTexture { get; set; }
        public string? Color { get; set; }
        public string? Coating { get; set; }
        public string? Substrate { get; set; }
        public string? Strength { get; set; }
        public string? Manufacturer { get; set; }
        public string? CorrosionProtection { get; set; }
    }

    /// <summary>
    /// Every contract failure uses this type, and its messages are shown to users, so message text
    /// is user-facing.
    /// </summary>
    public class ResourceContractException : Exception
    {
        public ResourceContractException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying failure as InnerException, for example the JSON parse error behind
        /// an invalid-manifest message, while the outer message stays user-facing.
        /// </summary>
        public ResourceContractException(string message, Exception inner) : base(message, inner) { }
    }
}
