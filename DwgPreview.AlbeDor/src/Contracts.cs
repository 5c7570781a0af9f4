/*
 * Collects the preview settings and the view maths behind them: engine profile lookup, contrast
 * rules for picking colors, render options, the CAD-to-pixel image transform, and fitting, panning
 * and zooming of the view range. PreviewCapabilities builds its engine lists from
 * EngineProfileDefinition using the fixed "AcadSharp" profile. ImageTransform turns a window
 * rectangle and an image width into a pixel grid and a pair of affine matrices. PreviewRange works
 * out candidate [minX, minY, maxX, maxY] arrays and keeps one only when a ViewportTransform can be
 * built for it and passes RequireRenderProjection. An ArgumentException from either of those
 * counts as a rejection, and any other exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DwgPreview.AlbeDor
{
    public sealed record PreviewLayerInfo(string Name, uint Color,
        bool IsVisible, bool InitiallyOff, bool InitiallyFrozen);

    public static class PreviewCapabilities
    {
        public const string EngineProfile = "AcadSharp";

        /// <summary>
        /// Under the fixed "AcadSharp" profile the list has one entry, so the DWG and DXF defaults
        /// are both "AcadSharp"; they differ only under "Dual", where DWG takes "Oda" and DXF takes
        /// "AcadSharp".
        /// </summary>
        public static string DefaultDwgEngine => AvailableEngines[0];

        public static string DefaultDxfEngine => AvailableEngines[AvailableEngines.Count - 1];

        public static IReadOnlyList<string> AvailableEngines { get; } =
            Array.AsReadOnly(EngineProfileDefinition.Engines("AcadSharp"));

        public static IReadOnlyList<string> RequiredExternalApplications { get; } =
            Array.AsReadOnly(EngineProfileDefinition.ExternalApplications("AcadSharp"));
    }

    static class EngineProfileDefinition
    {
        /// <summary>
        /// A null profile means "Dual", and the four known names come back unchanged. Any other
        /// value, including a different letter case, throws InvalidDataException, so every helper
        /// below fails the same way.
        /// </summary>
        internal static string Resolve(string profile)
        {
            switch (profile)
            {
                case null:
                    return "Dual";
                case "Dual":
                case "Oda":
                case "AcadSharp":
                case "CoreConsole":
                    return profile;
                default:
                    throw new InvalidDataException("Unknown engine profile: " + profile);
            }
        }

        internal static string[] Engines(string profile)
        {
            switch (Resolve(profile))
            {
                case "Dual": return new[] { "Oda", "AcadSharp" };
                case "Oda": return new[] { "Oda" };
                case "AcadSharp": return new[] { "AcadSharp" };
                // Only "CoreConsole" can reach this branch, because Resolve has already thrown for
                // unknown names.
                default: return new[] { "CoreConsole" };
            }
        }

        internal static bool IncludesOda(string profile)
        {
            var value = Resolve(profile);
            return value == "Dual" || value == "Oda";
        }

        internal static bool IncludesAcadSharp(string profile)
        {
            var value = Resolve(profile);
            return value == "Dual" || value == "AcadSharp";
        }

        internal static string[] ExternalApplications(string profile)
        {
            // Only the CoreConsole profile depends on an outside application; every other profile
            // gets an empty array.
            return Resolve(profile) == "CoreConsole"
                ? new[] { "AutoCAD 2026 x64 (25.1)" }
                : new string[0];
        }
    }

    static class PreviewColorRules
    {
        internal static uint BackgroundRgb(Color color)
        {
            // Empty or partly transparent colors are rejected, and the alpha byte is masked off to
            // leave 0xRRGGBB; for example, opaque (16, 32, 48) gives 0x102030.
            if (color.IsEmpty || color.A != 255)
                throw new ArgumentException("预览背景必须是不透明的 RGB 颜色。", nameof(color));
            return (uint)(color.ToArgb() & 0xffffff);
        }

        internal static uint Foreground(uint background)
        {
            // Dark backgrounds get white text and all others get black; mid gray 0x808080 has
            // brightness 128.0, which is not below the threshold, so it gets black.
            return Brightness(background) < 128.0 ? 0xffffffu : 0x000000u;
        }

        internal static bool OverlayVisible(uint rgb, uint background)
        {
            // An overlay color counts as visible only when its brightness differs from the
            // background's by at least 64; pure red has brightness 76.245, which differs by about
            // 178.8 from white and 76.2 from black, so it shows on both.
            return Math.Abs(Brightness(rgb) - Brightness(background)) >= 64.0;
        }

        // Approximates relative luminance from the 8-bit RGB channels.
        static double Brightness(uint rgb)
        {
            // The weights add up to 1.0, so the result always falls between 0 and 255; for
            // example, 0xffffff gives 255.
            return 0.299 * ((rgb >> 16) & 0xff) + 0.587 * ((rgb >> 8) & 0xff) +
                0.114 * (rgb & 0xff);
        }
    }

    sealed class PreviewOptions
    {
        public bool SubstituteMissingFonts { get; set; }

        /// <summary>
        /// Returns a copy that shares no array with this instance, because Window is cloned.
        /// Foreground is set to whichever text name contrasts with the new background, and the
        /// background is written as "#RRGGBB" (0x102030 becomes "#102030").
        /// </summary>
        internal PreviewOptions WithBackground(uint rgb)
        {
            return new PreviewOptions
            {
                Width = Width,
                Padding = Padding,
                Window = (double[])Window.Clone(),
                LineWidth = LineWidth,
                Foreground = PreviewColorRules.Foreground(rgb) == 0 ? "black" : "white",
                Background = $"#{rgb:X6}",
                SubstituteMissingFonts = SubstituteMissingFonts,
                PickTolerancePixels = PickTolerancePixels
            };
        }

        internal static uint ColorValue(string value)
        {
            // Takes HTML color strings such as "black" or "#102030" and, as in BackgroundRgb,
            // accepts only opaque colors and returns 0xRRGGBB.
            var color = ColorTranslator.FromHtml(value);
            if (color.IsEmpty || color.A != 255)
                throw new ArgumentException("Render colors must be opaque.");
            return (uint)(color.ToArgb() & 0xffffff);
        }

        public int Width { get; set; } = 2600;

        public int Padding { get; set; } = 32;

        /// <summary>
        /// Starts as an empty array, which WorldRectangle.FromArray and ImageTransform reject, so a
        /// four-element rectangle must be set before one of those is used.
        /// </summary>
        public double[] Window { get; set; } = new double[0];

        public double LineWidth { get; set; } = 2.0;

        public string Foreground { get; set; } = "black";

        public string Background { get; set; } = "white";

        public double PickTolerancePixels { get; set; } = 5.0;
    }

    sealed class ImageTransform
    {
        public double[] Bounds { get; }
        public int Width { get; }
        public int Height { get; }
        public double Scale { get; }
        public double[] CadToPixel { get; }
        public double[] PixelToCad { get; }
        internal ViewportTransform Projection { get; }

        public ImageTransform(double[] bounds, int width, int padding)
        {
            if (DiagnosticNumbers.BoundsState(bounds, 2) != "finite" ||
                bounds[2] <= bounds[0] || bounds[3] <= bounds[1])
                throw new ArgumentException("Window must be a finite XY rectangle with positive width and height.");
            if (width < 128 || width > 8192 || padding < 0 || padding * 2 >= width)
                throw new ArgumentException("Width must be 128..8192; padding must leave a non-empty drawing area.");
            // `Bounds`, image size, CadToPixel, and PixelToCad all use the same
            // Window and width-derived image size. The limits keep the image
            // height from exceeding 8192 and the total pixel count from
            // exceeding 20 MP.
            Bounds = (double[])bounds.Clone();
            Width = width;
            // Scale is measured in pixels per world unit across the padded drawing area. For
            // bounds [0, 0, 100, 50], width 2600 and padding 32, Scale = 2536 / 100 = 25.36 and
            // rawHeight = ceil(50 * 25.36 + 64) = 1332, which gives 3,463,200 pixels, well inside
            // the 20 MP limit.
            Scale = (width - 2.0 * padding) / (bounds[2] - bounds[0]);
            if (!PreviewCompatibility.IsFinite(Scale) || Scale <= 0.0)
                throw new ArgumentException("Image scale must be finite and positive.");
            var rawHeight = Math.Ceiling((bounds[3] - bounds[1]) * Scale + 2 * padding);
            if (!PreviewCompatibility.IsFinite(rawHeight) || rawHeight > 8192.0 ||
                (double)width * rawHeight > 20000000)
                throw new ArgumentException("Image exceeds the 8192-side / 20 MP research limit. Select a smaller region.");
            // Scale is positive and the window has height, so rawHeight is at least 1; the clamp
            // only guards the cast.
            Height = Math.Max(1, (int)rawHeight);
            Projection = new ViewportTransform(WorldRectangle.FromArray(bounds),
                Width, Height, Scale);
            // The projection must pass its render check before its center and half sizes are used
            // to build the matrices.
            Projection.RequireRenderProjection();
            var centerX = Projection.CenterX;
            var centerY = Projection.CenterY;
            // The matrices use the [a, b, c, d, e, f] layout that Apply reads. World (CenterX,
            // CenterY) lands on the image center (Width/2, Height/2), and Y is negated because
            // pixel rows grow downward.
            CadToPixel = new[] { Scale, 0.0, Width / 2.0 - centerX * Scale,
                0.0, -Scale, Height / 2.0 + centerY * Scale };
            // Pixel (0, 0) maps to (CenterX - HalfWidthWorld, CenterY + HalfHeightWorld), and each
            // pixel step moves 1/Scale world units, with Y decreasing.
            PixelToCad = new[] { 1.0 / Scale, 0.0, centerX - Projection.HalfWidthWorld,
                0.0, -1.0 / Scale, centerY + Projection.HalfHeightWorld };
            if (CadToPixel.Concat(PixelToCad).Any(value => !PreviewCompatibility.IsFinite(value)))
                throw new ArgumentException("Image projection matrix must be finite.");
        }

        /// <summary>
        /// Computes x' = a*x + b*y + c and y' = d*x + e*y + f, and returns the two values as a new
        /// array.
        /// </summary>
        public static double[] Apply(double[] matrix, double x, double y)
        {
            return new[] { matrix[0] * x + matrix[1] * y + matrix[2],
                matrix[3] * x + matrix[4] * y + matrix[5] };
        }
    }

    static class PreviewRange
    {
        /// <summary>
        /// First tries the union of all boxes. If that fails, it frames each box on its own and
        /// tries the union of the ones that worked, then falls back to the first of those, and
        /// finally to [-1, -1, 1, 1]. Each fallback reports a warning, but an empty list returns
        /// the default without one.
        /// </summary>
        internal static double[] Fit(IReadOnlyList<double[]> boxes, Action<string> warning,
            int width = 2600, int height = 1900)
        {
            if (boxes.Count == 0) return new[] { -1.0, -1.0, 1.0, 1.0 };
            double[] framed;
            if (TryFrame(new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]),
                boxes.Max(b => b[2]), boxes.Max(b => b[3]) }, width, height, out framed))
                return framed;
            var usable = new List<double[]>();
            for (int i = 0; i < boxes.Count; i++)
                if (TryFrame(boxes[i], width, height, out framed)) usable.Add(framed);
            if (usable.Count != 0)
            {
                if (TryFrame(new[] { usable.Min(b => b[0]), usable.Min(b => b[1]),
                    usable.Max(b => b[2]), usable.Max(b => b[3]) }, width, height, out framed))
                    warning($"Automatic fit excluded incompatible extents; framing {usable.Count}/{boxes.Count} usable extents.");
                else
                {
                    framed = usable[0];
                    warning("Automatic fit could not combine the usable extents; using the first finite local extent.");
                }
                return framed;
            }
            warning("Automatic fit could not represent the drawing extents; using the safe default range.");
            return new[] { -1.0, -1.0, 1.0, 1.0 };
        }

        /// <summary>
        /// Works on a copy. Each axis with zero extent is widened by 1 on both sides, so [5, 5, 5,
        /// 8] becomes [4, 5, 6, 8]. Where the value is so large that adding 1 changes nothing, the
        /// neighboring representable doubles are used instead. If the result still cannot render,
        /// every edge moves out by one more representable step and the check is tried once more.
        /// </summary>
        static bool TryFrame(double[] raw, int width, int height, out double[] result)
        {
            result = (double[])raw.Clone();
            if (DiagnosticNumbers.BoundsState(raw, 2) != "finite") return false;
            for (int axis = 0; axis < 2; axis++)
                if (result[axis] == result[axis + 2])
                {
                    var center = result[axis];
                    result[axis] = center - 1.0; result[axis + 2] = center + 1.0;
                    if (result[axis] == center)
                        result[axis] = PreviewCompatibility.BitDecrement(center);
                    if (result[axis + 2] == center)
                        result[axis + 2] = PreviewCompatibility.BitIncrement(center);
                }
            if (CanRender(result, width, height)) return true;
            result = new[] { PreviewCompatibility.BitDecrement(result[0]),
                PreviewCompatibility.BitDecrement(result[1]),
                PreviewCompatibility.BitIncrement(result[2]),
                PreviewCompatibility.BitIncrement(result[3]) };
            return CanRender(result, width, height);
        }

        internal static bool CanRender(double[] bounds, int width, int height)
        {
            // Only the success flag matters here, so the projection that was built is thrown away.
            ViewportTransform ignored;
            return TryProjection(bounds, width, height, out ignored);
        }

        static bool TryProjection(double[] bounds, int width, int height,
            out ViewportTransform projection)
        {
            try
            {
                // Width and height are clamped to at least 1, so a zero or negative viewport size
                // is not passed to the ViewportTransform constructor.
                projection = new ViewportTransform(WorldRectangle.FromArray(bounds),
                    Math.Max(1, width), Math.Max(1, height));
                projection.RequireRenderProjection();
                return true;
            }
            catch (ArgumentException)
            {
                projection = null;
                return false;
            }
        }

        internal static bool TryPan(double[] current, int width, int height, int dx, int dy,
            out double[] candidate)
        {
            candidate = (double[])current.Clone();
            ViewportTransform view;
            if (!TryProjection(current, width, height, out view))
                return false;
            // A drag of dx pixels moves the window by -dx/Scale world units, so the content
            // follows the pointer. Y is not negated because pixel Y runs opposite to world Y; at
            // Scale 10, dragging 20 pixels right moves the window 2 units left.
            var worldDx = -dx / view.Scale;
            var worldDy = dy / view.Scale;
            candidate = new[] { current[0] + worldDx, current[1] + worldDy,
                current[2] + worldDx, current[3] + worldDy };
            return CanRender(candidate, width, height);
        }

        internal static bool TryZoom(double[] current, int width, int height,
            double x, double y, double factor, out double[] candidate)
        {
            // A factor that is not positive or not finite is a caller error and throws, while a
            // result that cannot render only returns false.
            if (!PreviewCompatibility.IsFinite(factor) || factor <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(factor));
            candidate = (double[])current.Clone();
            ViewportTransform view;
            if (!TryProjection(current, width, height, out view))
                return false;
            // The world point under pixel (x, y) stays fixed, and each edge is scaled toward it.
            // With [0, 0, 100, 100], a fixed point at (50, 50) and factor 0.5, the new window is
            // [25, 25, 75, 75], and a factor below 1 zooms in.
            var point = view.PixelToCad(x, y);
            var newWidth = (current[2] - current[0]) * factor;
            var newHeight = (current[3] - current[1]) * factor;
            // Zooming is refused once either side would fall below 1e-9 or rise above 1e12 world
            // units.
            if (newWidth < 1e-9 || newHeight < 1e-9 || newWidth > 1e12 ||
                newHeight > 1e12 || !PreviewCompatibility.IsFinite(newWidth) ||
                !PreviewCompatibility.IsFinite(newHeight)) return false;
            for (int i = 0; i < 4; i++)
                candidate[i] = point[i % 2] + (current[i] - point[i % 2]) * factor;
            return CanRender(candidate, width, height);
        }
    }

    /// <summary>Immutable finite CAD-XY extent.</summary>
    public readonly record struct WorldRectangle(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double[] ToArray() => new[] { MinX, MinY, MaxX, MaxY };

        public static WorldRectangle FromArray(double[] value)
        {
            // Width and height must both be strictly positive, so a flat extent has to be widened
            // first, the way PreviewRange.TryFrame does.
            if (DiagnosticNumbers.BoundsState(value, 2) != "finite" || value[2] <= value[0] || value[3] <= value[1])
                throw new ArgumentException("WCS XY 范围必须是有限、宽高大于零的矩形。");
            return new WorldRectangle(value[0], value[1], value[2], value[3]);
        }
    }

    public sealed record ViewportRow(string LineId, WorldRectangle Bounds, string[] CandidateHandles);

    public sealed record ViewportEntity(string Handle, string Type, string Layer, long? AlbeDorId);
}
