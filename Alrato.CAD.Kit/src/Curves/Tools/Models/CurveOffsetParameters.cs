/*
 * Offset settings from the window; empty LayerName means default layer.
 */
namespace Alrato.CAD.Kit.Curves.Tools.Models;

internal sealed record CurveOffsetParameters(double[] Distances, string LayerName, bool DeleteSources, bool TowardView, double ChordHeight, double VerificationTolerance);
