namespace Alrato.CAD.Kit.Hatches.Tools.Models;

/// <summary>A point or direction in world coordinates.</summary>
public readonly record struct HatchWorldPoint(double X, double Y, double Z);
