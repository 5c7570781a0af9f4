/*
 * Renders CAD elements and block contents into ThreeJs4Net object groups. It keeps each block
 * reference's 2D affine transform, scales line-type patterns and recolours paints for contrast.
 * Callers must call SetElement before drawing each element, because the Draw* overrides read the
 * per-element state it sets. Every stroke passes through PatternPaint, which first recolours it
 * with StrokePaint and then bakes the line-type scale into a cached copy. Block references look up
 * or build geometry in a shared definitions dictionary keyed by container id and line-type
 * context. That geometry is wrapped in AffineBlockObject, which clones it under a fixed matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace DwgPreview.AlbeDor
{
    /// <summary>
    /// Extends LcCanvasGlobal. Fork and the child canvases built in DrawText2 reuse the same
    /// definitions dictionary, so a block is built once per key across all of them.
    /// </summary>
    internal sealed class AffineBlockCanvas : LcCanvasGlobal
    {
        /// <summary>
        /// Cached block geometry keyed by container id plus line-type context; filled lazily by
        /// DrawContainerRef.
        /// </summary>
        Dictionary<BlockRenderKey, Object3D[]> definitions;
        bool backgroundMask;
        HatchPattern hatchPattern;
        /// <summary>
        /// Scaled line-type paints keyed by source paint, type name and scale factor; two types
        /// with the same name and factor share one entry.
        /// </summary>
        readonly Dictionary<(LcPaint, string, double), LcPaint> lineTypePaints = new Dictionary<(LcPaint, string, double), LcPaint>();
        /// <summary>
        /// Recoloured copies of paints keyed by source paint and target RGB.
        /// </summary>
        readonly Dictionary<(LcPaint, uint), LcPaint> contrastPaints = new Dictionary<(LcPaint, uint), LcPaint>();
        /// <summary>
        /// Set by SetElement; when true, strokes use inheritedType scaled by inheritedScale instead
        /// of the paint's own line type.
        /// </summary>
        bool overrideInheritedType;
        RenderLineType inheritedType;
        double inheritedScale;
        /// <summary>
        /// Polyline whose pattern restarts on every segment; PatternCurves splits it into its
        /// segment curves.
        /// </summary>
        Polyline2d restartPolyline;
        /// <summary>
        /// Polyline whose pattern runs continuously; only it and circles are eligible for
        /// ClosedPatternRemainder.
        /// </summary>
        Polyline2d continuousPolyline;
        LcText cadText;
        public AffineBlockCanvas(Dictionary<BlockRenderKey, Object3D[]> definitions)
        {
            this.definitions = definitions;
            DrawContext = BlockLineTypeContext.Default;
        }
        internal BlockLineTypeContext DrawContext { get; private set; }
        internal Func<BlockRenderKey, Object3D[]> DrawDefinition { get; set; }
        internal PreviewOptions TextOptions { get; set; }
        /// <summary>
        /// The copy shares definitions, the definition callback, text options and text style, but
        /// its paint caches start empty.
        /// </summary>
        internal AffineBlockCanvas Fork()
        {
            var result = new AffineBlockCanvas(definitions) { DrawDefinition = DrawDefinition, TextOptions = TextOptions };
            result.Copy(this);
            result.GetTextStyle = GetTextStyle;
            return result;
        }
        /// <summary>
        /// Wraps prebuilt objects under an identity matrix, so they render at their own
        /// coordinates.
        /// </summary>
        internal void AddPrepared(Object3D[] objects)
        { Add(LcPaint.Default, new AffineBlockObject(objects, new Matrix4())); }
        internal void SetElement(LcElement element, BlockLineTypeContext parent,
                                 bool inside = false)
        {
            backgroundMask = element is LcWipeOut;
            hatchPattern = (element as LcHatch)?.Pattern;
            cadText = element is LcText text && text is ICadPreviewText ? text : null;
            DrawContext = BlockLineTypeContext.Resolve(element, parent, inside);
            // && binds tighter than ||, so this is curve-inside-block and (ByBlock, or ByLayer on
            // layer "0"); ByLayer on any other layer keeps its own line type.
            overrideInheritedType = element is LcCurve2d && inside &&
                (element.LineType.Equals("ByBlock", StringComparison.OrdinalIgnoreCase) ||
                 element.LineType.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) &&
                 element.Layer == "0");
            inheritedScale = element.LineTypeScale;
            // Only an explicit false hint sets restartPolyline and only an explicit true hint sets
            // continuousPolyline; polylines with widths set neither.
            restartPolyline = (element as LcPolyLine is { } polyLine &&
                               PolylinePatternHints.Continuous(element) == false &&
                               !PolylinePatternHints.HasWidths(polyLine))
                              ? polyLine.PolyLine : null;
            continuousPolyline = (element as LcPolyLine is { } original &&
                                  PolylinePatternHints.Continuous(element) == true &&
                                  !PolylinePatternHints.HasWidths(original))
                                 ? original.PolyLine : null;
            // When the resolved type has no draw commands, inheritedType is null, and an override
            // then yields a paint with no line type, which draws solid.
            var definition = element.Document.LineTypes[DrawContext.ElementType]?.Definition;
            inheritedType = definition?.DrawCommands is { Length: > 0 } ? new RenderLineType {
                Name = definition.Name,
                DrawCommands = definition.DrawCommands,
                Length = definition.Length
            } : null;
        }
        public override void DrawContainerRef(long containerId, Matrix3 matrix)
        {
            // The key includes DrawContext, so the same block drawn under different inherited line
            // types gets separate geometry.
            var key = new BlockRenderKey(containerId, DrawContext);
            if (!definitions.TryGetValue(key, out var blockObjects))
            {
                // Tries the callback first, then DrawBlockCmd cast to Object3D[]; if both give
                // null it throws rather than caching an empty entry.
                blockObjects = DrawDefinition?.Invoke(key) ??
                    DrawBlockCmd(containerId) as Object3D[] ??
                    throw new System.IO.InvalidDataException(
                        "Block draw callback returned no geometry: " + containerId);
                definitions.Add(key, blockObjects);
            }
            Add(LcPaint.Default, new AffineBlockObject(blockObjects,
                PreserveAffine(matrix)));
        }
        /// <summary>
        /// Reads Matrix3 elements column-major, so v[0],v[1] and v[3],v[4] are the linear columns
        /// and v[6],v[7] the translation. Set takes row-major arguments, giving rows [a c 0 tx], [b
        /// d 0 ty], [0 0 1 0], [0 0 0 1] with z passed through.
        /// </summary>
        static Matrix4 PreserveAffine(Matrix3 matrix)
        {
            double[] v = matrix.Elements;
            return new Matrix4().Set(v[0], v[3], 0, v[6], v[1], v[4], 0, v[7],
                0, 0, 1, 0, 0, 0, 0, 1);
        }
        /// <summary>
        /// Emits the pattern pieces that start at a computed remainder offset and run to the end of
        /// a closed circle or continuous polyline. The curve must be a stroke with length at least
        /// one period and a pattern whose first command is a dash or a dot.
        /// </summary>
        IEnumerable<Curve2d> ClosedPatternRemainder(LcPaint paint, Curve2d curve)
        {
            if (!(curve is Circle2d || curve == continuousPolyline) || !curve.IsClosed ||
                !paint.IsStroke)
                yield break;
            double[] pattern = paint.LineType?.DrawCommands;
            if (pattern == null || pattern.Length == 0 || pattern[0] < 0)
                yield break;
            double length = curve.Length;
            double period = paint.LineType.Length, visible = pattern[0];
            if (!PreviewCompatibility.IsFinite(length) || length <= 0 || length < period)
                yield break;
            // Example: length 10, period 4, first dash 3 gives ceil(2.5)*4-3 = 9, so one dash is
            // drawn from 9 to 10. With a first dot (0), the remainder is (3-1)*4 = 8. With first
            // dash 1 the remainder is 11, beyond the length, so nothing is emitted.
            double remainder = visible == 0 ?
                                   (Math.Ceiling(length / period) - 1) * period :
                                   Math.Ceiling(length / period) * period - visible;
            if (length - remainder <= Math.Max(1e-9, length * 1e-12))
                yield break;
            // Samples the curve at screen scale and builds cumulative arc lengths. Nominal
            // distances are mapped proportionally onto the sampled length, which can differ from
            // curve.Length.
            Vector2[] points = curve.GetPoints(-1, WcsToScrScale);
            if (points.Length < 2)
                throw new System.IO.InvalidDataException(
                    "Closed patterned curve has no sampled path.");
            var cumulative = new double[points.Length];
            double sampledLength = 0;
            for (int i = 1; i < points.Length; i++)
                cumulative[i] = sampledLength += points[i - 1].DistanceTo(points[i]);
            if (!PreviewCompatibility.IsFinite(sampledLength) || sampledLength <= 0)
                throw new System.IO.InvalidDataException(
                    "Invalid sampled closed-curve length.");
            // Finds the first non-empty span whose cumulative end reaches the target and
            // interpolates linearly inside it; it returns the last point if none matches.
            Vector2 PointAt(double value)
            {
                double target = PreviewCompatibility.Clamp(value / length * sampledLength,
                    0, sampledLength);
                for (int i = 1; i < points.Length; i++)
                {
                    double span = cumulative[i] - cumulative[i - 1];
                    if (span <= 0)
                        continue;
                    if (target > cumulative[i])
                        continue;
                    double part = (target - cumulative[i - 1]) / span;
                    return points[i - 1].Clone().AddScaledVector(
                        points[i] - points[i - 1], part);
                }
                return points[points.Length - 1].Clone();
            }
            // Builds a polyline from the interpolated start, the sample points strictly between
            // the two distances, and the interpolated end.
            Curve2d Sampled(double from, double to)
            {
                double sampledFrom = from / length * sampledLength,
                    sampledTo = to / length * sampledLength;
                var result = new List<Vector2> { PointAt(from) };
                for (int i = 1; i < points.Length - 1; i++)
                    if (cumulative[i] > sampledFrom && cumulative[i] < sampledTo)
                        result.Add(points[i].Clone());
                result.Add(PointAt(to));
                return new PointLine2d { Points = result };
            }
            double[] commands = pattern;
            // Clamped at zero so a negative remainder cannot start before the curve.
            double distance = Math.Max(0, remainder);
            for (int i = 0; i < commands.Length; i++)
            {
                double command = commands[i];
                // Dashes are clipped at the curve end, zero commands emit a point, and negative
                // commands are gaps; every command advances by its absolute value.
                if (distance >= length)
                    break;
                if (command == 0)
                    yield return new Point2d { XY = PointAt(distance) };
                else if (command > 0)
                    yield return Sampled(distance, Math.Min(length, distance + command));
                distance += Math.Abs(command);
            }
        }
        /// <summary>
        /// Hatch patterns filter the curves through DisplayCurves before the pattern paint is
        /// applied; with no hatch element, hatchPattern is null.
        /// </summary>
        public override void DrawCurves(LcPaint paint, IEnumerable<Curve2d> curves,
                                        Vector2 offset = null)
        { base.DrawCurves(PatternPaint(paint),
                          HatchPatternDrawing.DisplayCurves(hatchPattern, curves),
                          offset); }
        public override void DrawCurves(LcPaint paint, IEnumerable<Curve2d> curves,
                                        Matrix3 matrix)
        { base.DrawCurves(PatternPaint(paint),
                          HatchPatternDrawing.DisplayCurves(hatchPattern, curves),
                          matrix); }
        /// <summary>
        /// The inherited type replaces the paint's own type only for strokes, so fills keep their
        /// paint's line type.
        /// </summary>
        RenderLineType EffectiveType(LcPaint paint)
        { return overrideInheritedType && paint.IsStroke ? inheritedType : paint.LineType; }
        bool Patterned(LcPaint paint)
        {
            return paint.IsStroke && EffectiveType(paint)?.DrawCommands?.Length > 0;
        }
        /// <summary>
        /// Returns the recoloured paint unchanged when it is neither inherited nor patterned, or
        /// when there is no line type at all.
        /// </summary>
        LcPaint PatternPaint(LcPaint paint)
        {
            paint = StrokePaint(paint);
            bool inherited = overrideInheritedType && paint.IsStroke;
            var type = EffectiveType(paint);
            if (!inherited && !Patterned(paint) || type == null && paint.LineType == null)
                return paint;
            // Inherited scale is the element's factor; otherwise the paint scale is divided by
            // 1000. Example: scale 500 gives 0.5, turning commands [6,-3] with period 9 into
            // [3,-1.5] with period 4.5.
            double factor = inherited ? inheritedScale :
                                        paint.LineTypeScale / 1000.0;
            var key = (paint, type?.Name ?? "", factor);
            if (lineTypePaints.TryGetValue(key, out var cached))
                return cached;
            double[] pattern = type?.DrawCommands.Select(value => value * factor).ToArray();
            double length = type == null ? 0 : type.Length * factor;
            // A non-finite or non-positive factor, period or command throws instead of producing
            // an unbounded dash loop.
            if (!PreviewCompatibility.IsFinite(factor) || factor <= 0 ||
                (type != null && (!PreviewCompatibility.IsFinite(length) || length <= 0 ||
                    pattern.Any(value => !PreviewCompatibility.IsFinite(value)))))
                throw new System.IO.InvalidDataException(
                    "Unrepresentable line-type period/scale.");
            // CopyPaint sets LineTypeScale to 1 because the scale is already baked into the
            // commands and period.
            return lineTypePaints[key] = CopyPaint(paint, type == null ? null :
                new RenderLineType { Name = type.Name, Length = length,
                    DrawCommands = pattern, IsShape = type.IsShape,
                    TextShapeInfo = type.TextShapeInfo });
        }
        /// <summary>
        /// Without TextOptions, paints are returned unchanged. Wipeouts take the background colour;
        /// everything else goes through DisplayRgb against the element colour.
        /// </summary>
        LcPaint StrokePaint(LcPaint paint)
        {
            var t = TextOptions;
            if (t == null)
                return paint;
            uint color = (uint)paint.Color.GetHex();
            uint rgb = backgroundMask ? PreviewOptions.ColorValue(t.Background) :
                PreviewTextColors.DisplayRgb(
                    color, t, DrawContext.Colors.Element, paint.IsStroke);
            if (color == rgb)
                return paint;
            var key = (paint, rgb);
            if (contrastPaints.TryGetValue(key, out var result))
                return result;
            var copy = CopyPaint(paint, paint.LineType);
            // Restored because CopyPaint resets the scale to 1, and PatternPaint still has to
            // apply the original scale afterwards.
            copy.LineTypeScale = paint.LineTypeScale;
            copy.Color = paint.Color.Clone().SetHex((int)rgb);
            return contrastPaints[key] = copy;
        }
        static LcPaint CopyPaint(LcPaint paint, RenderLineType type)
        {
            return new LcPaint { Color = paint.Color, Style = paint.Style,
                LineWidth = paint.LineWidth, ZOffset = paint.ZOffset,
                SizeByPixelAnchor = paint.SizeByPixelAnchor,
                IsScrDashLine = paint.IsScrDashLine,
                RenderByBlockState = paint.RenderByBlockState,
                LineTypeScale = 1, LineType = type };
        }
        /// <summary>
        /// Patterned lines are routed as Line2d through base.DrawCurve so the base pattern logic
        /// applies. This skips this class's DrawCurve, and with it PatternCurves and
        /// ClosedPatternRemainder.
        /// </summary>
        public override void DrawLine(LcPaint paint, Vector2 start, Vector2 end,
                                      Matrix3 matrix = null)
        {
            if (Patterned(paint))
                base.DrawCurve(PatternPaint(paint), new Line2d(start, end), matrix);
            else
                base.DrawLine(PatternPaint(paint), start, end, matrix);
        }
        public override void DrawLine(LcPaint paint, Vector2 start, Vector2 end)
        {
            if (Patterned(paint))
                base.DrawCurve(PatternPaint(paint), new Line2d(start, end));
            else
                base.DrawLine(PatternPaint(paint), start, end);
        }
        public override void DrawPointsLine(LcPaint paint, params Vector2[] points)
        {
            // Fewer than two points never form a patterned curve and fall through to the plain
            // point-line call.
            if (Patterned(paint) && points.Length >= 2)
                base.DrawCurve(PatternPaint(paint), new PointLine2d
                {
                    Points = points.ToList()
                });
            else
                base.DrawPointsLine(PatternPaint(paint), points);
        }
        public override void DrawArc(LcPaint paint, Vector2 center, double radius,
                                     double startAngle, double endAngle,
                                     bool clockwise, Matrix3 matrix = null)
        {
            // Same routing as DrawLine: patterned arcs become Arc2d curves for base.DrawCurve, and
            // plain arcs keep the arc primitive.
            if (Patterned(paint))
                base.DrawCurve(PatternPaint(paint), new Arc2d {
                    Center = center, Radius = radius, StartAngle = startAngle,
                    EndAngle = endAngle, IsClockwise = clockwise }, matrix);
            else
                base.DrawArc(PatternPaint(paint), center, radius, startAngle,
                    endAngle, clockwise, matrix);
        }
        public override void DrawArc(LcPaint paint, Vector2 center, double radius,
                                     double startAngle, double endAngle, bool clockwise)
        {
            if (Patterned(paint))
                base.DrawCurve(PatternPaint(paint), new Arc2d {
                    Center = center, Radius = radius, StartAngle = startAngle,
                    EndAngle = endAngle, IsClockwise = clockwise });
            else
                base.DrawArc(PatternPaint(paint), center, radius, startAngle,
                    endAngle, clockwise);
        }
        public override void DrawEllipse(LcPaint paint, Vector2 center, double radiusX,
                                         double radiusY, double startAngle,
                                         double endAngle, double rotation, bool clockwise)
        {
            // The Ellipse2d constructor takes clockwise before rotation, while the base
            // DrawEllipse takes rotation first.
            if (Patterned(paint))
                base.DrawCurve(PatternPaint(paint), new Ellipse2d(center.X, center.Y,
                    radiusX, radiusY, startAngle, endAngle, clockwise, rotation));
            else
                base.DrawEllipse(PatternPaint(paint), center, radiusX, radiusY,
                    startAngle, endAngle, rotation, clockwise);
        }
        /// <summary>
        /// Only the current element's restart polyline, and only when patterned, is split so the
        /// pattern starts again on each segment.
        /// </summary>
        IEnumerable<Curve2d> PatternCurves(LcPaint paint, Curve2d curve)
        {
            return Patterned(paint) && curve == restartPolyline
                       ? restartPolyline.Curve2ds : new List<Curve2d> { curve };
        }
        /// <summary>
        /// Draws the curve or its segments with the resolved paint, then the remainder pieces solid
        /// with a copy that has no line type. The remainder check reads the already scaled type
        /// from the resolved paint.
        /// </summary>
        public override void DrawCurve(LcPaint paint, Curve2d curve, Matrix3 matrix)
        {
            LcPaint resolved = PatternPaint(paint);
            foreach (var child in PatternCurves(paint, curve))
                base.DrawCurve(resolved, child, matrix);
            foreach (var child in ClosedPatternRemainder(resolved, curve))
                base.DrawCurve(CopyPaint(resolved, null), child, matrix);
        }
        public override void DrawCurve(LcPaint paint, Curve2d curve, Vector2 offset = null)
        {
            LcPaint resolved = PatternPaint(paint);
            foreach (var child in PatternCurves(paint, curve))
                base.DrawCurve(resolved, child, offset);
            foreach (var child in ClosedPatternRemainder(resolved, curve))
                base.DrawCurve(CopyPaint(resolved, null), child, offset);
        }
        public override void DrawText2(LcTextPaint paint, string text, Matrix3 matrix)
        {
            // The paint is cloned before recolouring, so the caller's text paint keeps its colour.
            var textOptions = TextOptions;
            if (textOptions != null)
            {
                uint color = (uint)paint.Color.GetHex(),
                     cadColor = PreviewTextColors.DisplayRgb(color, textOptions,
                         DrawContext.Colors.Element, true);
                if (cadColor != color)
                {
                    paint = paint.Clone();
                    paint.Color = paint.Color.Clone().SetHex((int)cadColor);
                }
            }
            // Text not captured by SetElement as CAD preview text goes straight to the base
            // renderer.
            if (cadText == null)
            {
                base.DrawText2(paint, text, matrix);
                return;
            }
            CadTextMetrics metrics;
            // When metrics exist, glyph outlines are built in a child canvas. The paint is
            // normalised to the origin with no rotation and unit width, so all placement comes
            // from the glyph offsets and metrics.Transform.
            if ((metrics = CadTextMetrics.Create(cadText, out _)) != null)
            {
                var child = new AffineBlockCanvas(definitions) {
                    DrawDefinition = DrawDefinition
                };
                try
                {
                    child.Copy(this);
                    child.GetTextStyle = GetTextStyle;
                    LcTextPaint p = paint.Clone();
                    p.FontName = metrics.FontName;
                    p.Size = metrics.EmSize;
                    p.Position = new Vector2();
                    p.Rotation = 0;
                    p.WordSpace = 0;
                    p.WidthFactor = 1;
                    p.Backward = false;
                    p.UpsideDown = false;
                    var cache = new CanvasCache(child).SetPaint(p);
                    var p3 = new LcTextParams {
                        TextStyleName = metrics.FontName,
                        TextStyleName2 = paint.FontName2,
                        Size = metrics.EmSize,
                        WidthFactor = 1
                    };
                    // Each glyph's outlines and holes are shifted by its offset; a glyph with no
                    // geometry throws.
                    foreach (var glyph in metrics.Glyphs)
                    {
                        p3.Code = glyph.Code;
                        var shape = TextManager.GetShapeNoClone(ref p3) ??
                            throw new System.IO.InvalidDataException(
                                "Missing SDK glyph geometry.");
                        foreach (var shapePoints in shape.GeometryInfo)
                            cache.AddShape(shapePoints.shape, shapePoints.holes,
                                point => point.Add(glyph.Offset));
                    }
                    cache.RenderCanvas();
                    var values = child.GetRenderObjs().Values
                        .SelectMany(values => values).ToArray();
                    // The outer matrix is combined with the inverse of the SDK mirror and then the
                    // metrics transform, so the rendered glyphs land in element space.
                    var glyphMatrix = matrix.Clone()
                        .Multiply(CadTextPlacement.SdkMirror(cadText).Invert())
                        .Multiply(metrics.Transform);
                    Add(paint, new AffineBlockObject(values.ToObject3DArr(),
                        PreserveAffine(glyphMatrix)));
                }
                finally
                {
                    // Runs even when building throws; the objects it holds were already collected
                    // into values on success.
                    child.Clear();
                }
                return;
            }
            // Temporarily shifts the paint position by the CAD draw offset; the finally block
            // restores it, so a paint reused by the caller keeps its position.
            Vector2 position = paint.Position;
            paint.Position = position.Clone().Add(
                CadTextPlacement.DrawOffset(cadText));
            try
            {
                double[] m = matrix.Elements;
                // m[0]*m[4]-m[1]*m[3] is the determinant of the linear part; a non-negative value
                // means no reflection. A mirrored matrix such as scale(-1,1) gives -1.
                if (m[0] * m[4] - m[1] * m[3] >= 0)
                {
                    base.DrawText2(paint, text, matrix);
                }
                else
                {
                    // For a mirrored matrix, the text is rendered under identity on a local canvas
                    // and then wrapped with the full affine transform.
                    var local = new AffineBlockCanvas(definitions)
                    {
                        DrawDefinition = DrawDefinition
                    };
                    try
                    {
                        local.Copy(this);
                        local.GetTextStyle = GetTextStyle;
                        local.DrawText2(paint, text, new Matrix3());
                        var values = local.GetRenderObjs().Values
                            .SelectMany(values => values).ToArray();
                        Add(paint, new AffineBlockObject(values.ToObject3DArr(),
                            PreserveAffine(matrix)));
                    }
                    finally
                    {
                        local.Clear();
                    }
                }
            }
            finally
            {
                paint.Position = position;
            }
        }
        /// <summary>
        /// Scene node that instantiates shared block geometry under one affine matrix.
        /// </summary>
        sealed class AffineBlockObject : LightGroup
        {
            Object3D[] definition;
            Matrix4 affine;
            public AffineBlockObject(Object3D[] definition, Matrix4 affine)
            { this.definition = definition; this.affine = affine; }
            protected override Object3D ToObject3DNoChild()
            {
                // With matrixAutoUpdate off, the copied matrix is not rebuilt from position,
                // rotation or scale.
                var result = new Group {
                    matrixAutoUpdate = false, matrixWorldNeedsUpdate = true
                };
                result.matrix.Copy(affine);
                // Deep clones, so the cached definition objects are never reparented into a scene
                // group.
                foreach (var child in definition)
                    result.Add(child.Clone(true));
                return result;
            }
        }
    }
}
