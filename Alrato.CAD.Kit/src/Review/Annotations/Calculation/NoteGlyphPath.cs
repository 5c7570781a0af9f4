/*
 * Carries a path's points, whether it is closed, and its bulge values.
 */
using Alrato.CAD.Kit.Review.Annotations.Models;

namespace Alrato.CAD.Kit.Review.Annotations.Calculation;

internal sealed record NoteGlyphPath(NotePoint[] Points, bool Closed, double[] Bulges);
