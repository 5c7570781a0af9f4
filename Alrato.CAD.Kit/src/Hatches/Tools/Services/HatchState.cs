/*
 * Snapshot of one hatch: pattern, scale, angle, spacing, origin, plane, layer, associativity,
 * island style, boundary rings and their topology, plus bindings and two text fields. Every member
 * is init-only, so values are fixed once an object initializer has run.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;

namespace Alrato.CAD.Kit.Hatches.Tools.Services;

internal sealed class HatchState
{
    internal ObjectId Id { get; init; }
    internal string PatternName { get; init; } = "";
    internal HatchPatternType PatternType { get; init; }
    internal double Scale { get; init; }
    internal double Angle { get; init; }
    internal double Spacing { get; init; }
    internal bool Double { get; init; }
    internal HatchPoint Origin { get; init; }
    internal HatchWorldPoint Normal { get; init; }
    internal double Elevation { get; init; }
    internal string LayerName { get; init; } = "";
    internal ObjectId LayerId { get; init; }
    internal bool Associative { get; init; }
    internal HatchIslandStyle Style { get; init; }
    internal IReadOnlyList<HatchRing> Rings { get; init; } =
        Array.Empty<HatchRing>();
    /// <summary>
    /// Defaults to null despite its type, so creators must set it, since HatchInspection.Area reads
    /// it directly.
    /// </summary>
    internal HatchTopology Topology { get; init; } = null!;
    internal Dictionary<ObjectId, string> Bindings { get; init; } = new();
    internal string Invariant { get; init; } = "";
    internal string Background { get; init; } = "";
}
