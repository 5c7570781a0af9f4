/*
 * Immutable placement: a position, with scale defaulting to 1 and rotation to 0.
 */
namespace Alrato.CAD.Kit.Blocks.ImportCollision.Models;

public sealed record BlockImportPlacement(
    double X,
    double Y,
    double Z,
    double Scale = 1.0,
    double Rotation = 0.0);
