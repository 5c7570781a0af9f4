namespace Alrato.CAD.Kit.Hatches.Tools.Models;

/// <summary>
/// Settings of a new hatch. Origin is in the hatch plane (OCS); null keeps the default origin.
/// A null LayerName means the current layer. PatternFile is set only for a pattern read from an
/// explicit PAT file. A null Plane lets the boundary curves decide the hatch plane.
/// </summary>
public sealed record HatchCreateOptions
{
    public string PatternName { get; init; } = "ANSI31";
    public bool CustomPattern { get; init; }
    public HatchPatFile? PatternFile { get; init; }
    public double Scale { get; init; } = 1.0;
    public double AngleRadians { get; init; }
    public HatchPoint? Origin { get; init; }
    public string? LayerName { get; init; }
    public HatchIslandStyle IslandStyle { get; init; } = HatchIslandStyle.Normal;
    public bool Associative { get; init; }
    public bool RetainGeneratedBoundaries { get; init; }
    public HatchPlaneDefinition? Plane { get; init; }
}
