/*
 * Holds the two switches for moving entities to layer zero and ByLayer color.
 */
namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;

public sealed record BlockAppearanceOptions(bool SetLayerToZero, bool SetColorByLayer);
