/*
 * Mutable data classes holding one extracted CAD document's entities, block attributes and hatch
 * data. CadExtractionValidation checks them, and its rules give the defaults and nullability below
 * their meaning: null marks a field as absent, and a v1 document must leave every v2-only field
 * null.
 */
using System.Collections.Generic;

namespace DwgPreview.AlbeDor.Adapters
{
    /// <summary>
    /// One shape serves every entity type and hatch edges as well; Type decides which fields the
    /// validator requires.
    /// </summary>
    public sealed class ExtractedEntity
    {
        /// <summary>
        /// The empty default fails the handle pattern, so every entity outside a hatch edge needs a
        /// real handle.
        /// </summary>
        public string Handle { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>
        /// The "0" default satisfies the non-blank layer check.
        /// </summary>
        public string Layer { get; set; } = "0";
        public int? ColorIndex { get; set; }
        public int? TrueColor { get; set; }
        public string? LineType { get; set; }
        public double? LineWeight { get; set; }
        public bool Visible { get; set; } = true;
        public double[]? Bounds { get; set; }
        /// <summary>
        /// Defaults to identity scale; the validator requires exactly three finite components.
        /// </summary>
        public double[] Scale { get; set; } = { 1, 1, 1 };
        public double[]? Normal { get; set; }
        /// <summary>
        /// NativeType, Issues and LineTypeScale are v2-only; a v1 document is rejected if any of
        /// them is set.
        /// </summary>
        public string? NativeType { get; set; }
        public List<string>? Issues { get; set; }
        public double? LineTypeScale { get; set; }

        public bool? Clockwise { get; set; }
        public double[]? StartPoint { get; set; }
        public double[]? EndPoint { get; set; }
        public double[]? Center { get; set; }
        public double? Radius { get; set; }
        public double? StartAngle { get; set; }
        public double? EndAngle { get; set; }
        public double[]? MajorAxis { get; set; }
        public double? RadiusRatio { get; set; }
        public double? StartParam { get; set; }
        public double? EndParam { get; set; }
        public bool? Closed { get; set; }
        public double? ConstantWidth { get; set; }
        /// <summary>
        /// Each vertex is [x,y] or [x,y,bulge], except for Solid, which needs exactly two
        /// components.
        /// </summary>
        public List<double[]>? Vertices { get; set; }
        public string? Text { get; set; }
        public double[]? Position { get; set; }
        public double? Height { get; set; }
        /// <summary>
        /// Only MText may set this; other text types use WidthFactor.
        /// </summary>
        public double? Width { get; set; }
        public double? Rotation { get; set; }
        public double? WidthFactor { get; set; }
        public string? TextStyle { get; set; }
        public int? HorizontalMode { get; set; }
        public int? VerticalMode { get; set; }
        public double[]? AlignmentPoint { get; set; }
        public double? ObliqueAngle { get; set; }
        public bool? MirroredInX { get; set; }
        public bool? MirroredInY { get; set; }
        public int? Attachment { get; set; }
        public string? BlockName { get; set; }
        /// <summary>
        /// Sixteen values, allowed only on block-like types; when set, Position becomes optional.
        /// </summary>
        public double[]? Matrix { get; set; }
        public List<ExtractedAttribute>? Attributes { get; set; }
        public bool? IsSolid { get; set; }
        public string? PatternName { get; set; }
        public List<ExtractedHatchLoop>? HatchLoops { get; set; }
        public ExtractedHatchPattern? HatchPattern { get; set; }
        public int? HatchStyle { get; set; }
    }

    public sealed class ExtractedHatchPattern
    {
        /// <summary>
        /// An empty name and an empty Lines list both fail validation, so a pattern must be filled
        /// in before use.
        /// </summary>
        public string Name { get; set; } = "";
        public int Type { get; set; }
        public int Style { get; set; }
        public double Angle { get; set; }
        /// <summary>
        /// The default of 1 passes the positive-scale check; Type and Style must lie in 0..2.
        /// </summary>
        public double Scale { get; set; } = 1;
        public bool Reflected { get; set; }
        public List<ExtractedHatchPatternLine> Lines { get; set; } = new();
    }

    public sealed class ExtractedHatchPatternLine
    {
        public double Angle { get; set; }
        /// <summary>
        /// The zero pairs pass the two-component checks on Base and Offset.
        /// </summary>
        public double[] Base { get; set; } = new double[2];
        public double[] Offset { get; set; } = new double[2];
        public List<double> Dashes { get; set; } = new();
    }

    public sealed class ExtractedAttribute
    {
        /// <summary>
        /// The empty default fails the handle pattern, so every attribute needs its own unique
        /// handle.
        /// </summary>
        public string Handle { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Text { get; set; } = "";
        public double[]? Position { get; set; }
        /// <summary>
        /// An attribute left at these defaults passes the positive checks on height and width
        /// factor.
        /// </summary>
        public double Height { get; set; } = 1;
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public bool Visible { get; set; } = true;
        public string Layer { get; set; } = "0";
        public string? TextStyle { get; set; }
        public int? ColorIndex { get; set; }
        public int? TrueColor { get; set; }
        public int? HorizontalMode { get; set; }
        public int? VerticalMode { get; set; }
        public double[]? AlignmentPoint { get; set; }
        public double? ObliqueAngle { get; set; }
        public bool? MirroredInX { get; set; }
        public bool? MirroredInY { get; set; }
    }

    public sealed class ExtractedHatchLoop
    {
        /// <summary>
        /// The validator only requires this to be non-negative.
        /// </summary>
        public int LoopType { get; set; } = 1;
        public bool IsPolyline { get; set; }
        public List<double[]>? Vertices { get; set; }
        public List<string>? CurveTypes { get; set; }
        /// <summary>
        /// Edges may only be Line, Arc, Circle or Ellipse entities and need no handle of their own.
        /// </summary>
        public List<ExtractedEntity>? Edges { get; set; }
    }
}
