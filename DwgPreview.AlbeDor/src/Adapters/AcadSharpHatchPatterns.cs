/*
 * Copies a non-solid ACadSharp hatch pattern into an AlbeDor hatch. Apply accepts only hatches on
 * the world XY plane or its reverse, and rejects gradients and hatches with no saved pattern
 * lines.
 */
using System;
using System.IO;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;

namespace DwgPreview.AlbeDor.Adapters;

/// <summary>Builds an owned display pattern; ACadSharp's mutable HatchPattern is never aliased.</summary>
internal static class AcadSharpHatchPatterns
{
    internal static void Apply(ACadSharp.Entities.Hatch source, LcHatch target,
        AcadSharpOcsTransform ocs)
    {
        // A solid hatch returns early, leaving target.Pattern as it was.
        if (source.IsSolid) return;
        if (!ocs.IsWorldPlane && !ocs.IsNegativeWorldPlane)
            throw new NotSupportedException("Pattern hatch requires the world XY plane.");
        if (source.GradientColor.Enabled)
            throw new NotSupportedException("Gradient pattern hatch is not supported.");
        // A null Pattern reaches the throw through the null-conditional, so a missing pattern
        // fails rather than yielding an empty line set.
        var sourceLines = source.Pattern?.Lines
            .Select(line => new HatchPatternLine(line.Angle,
                line.BasePoint.X, line.BasePoint.Y,
                line.Offset.X, line.Offset.Y, line.DashLengths))
            .ToList()
            ?? throw new InvalidDataException("Missing saved hatch pattern.");
        // The reverse-plane flag goes to FromSaved with the converted lines, angle and scale.
        target.Pattern = CadHatchPatterns.FromSaved(source.Pattern.Name,
            (int)source.PatternType, (int)source.Style, source.PatternAngle,
            source.PatternScale, ocs.IsNegativeWorldPlane, sourceLines);
    }
}
