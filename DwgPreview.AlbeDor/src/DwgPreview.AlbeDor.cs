/*
 * Defines request and result records for a drawing preview, a transform between pixel and world
 * coordinates, and numeric helpers for diagnostics. ViewportTransform validates bounds and pixel
 * size at construction, fits the bounds into the pixel area with one uniform scale, and maps
 * points both ways, rejecting non-finite input or output. DiagnosticNumbers classifies a flat
 * min/max array, which the transform uses to check its projected extent. FailureContext stores
 * failure details in an exception's Data dictionary under one constant key, and only the first
 * attached context is kept.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DwgPreview.AlbeDor
{
    public sealed record ViewportSelection(WorldRectangle Bounds, string[] IncludedHandles, string[] BoundaryExcludedHandles, string[] UnlocatableHandles)
    {
        /// <summary>
        /// Defaults to an empty array, so callers that never set it read no issues rather than
        /// null.
        /// </summary>
        public string[] AssociationIssues { get; init; } = Array.Empty<string>();
    }
    public sealed record ViewportClick(string[] LineIds, ViewportEntity[] Entities);
    public sealed record PreviewRequest(
        string SourcePath,
        string SnapshotDirectory,
        WorldRectangle? Bounds = null,
        string? ExpectedSourceSha256 = null,
        string? PreferredEngine = null)
    {
        /// <summary>
        /// Unless overridden with init, the preview background is white.
        /// </summary>
        public Color BackgroundColor { get; init; } = Color.White;
        public bool SubstituteMissingFonts { get; init; }
    }
    public sealed class ViewportTransform
    {
        private readonly WorldRectangle bounds;
        public double WidthPixels { get; }
        public double HeightPixels { get; }
        public double Scale { get; }
        internal double CenterX => bounds.MinX + (bounds.MaxX - bounds.MinX) / 2;
        internal double CenterY => bounds.MinY + (bounds.MaxY - bounds.MinY) / 2;
        internal double HalfWidthWorld => WidthPixels / 2 / Scale;
        internal double HalfHeightWorld => HeightPixels / 2 / Scale;
        public ViewportTransform(WorldRectangle bounds, double widthPixels, double heightPixels)
            : this(bounds, widthPixels, heightPixels, default) { }
        internal ViewportTransform(WorldRectangle bounds, double widthPixels, double heightPixels, double? scale)
        {
            // The result is discarded; the call is made only for whatever checks FromArray applies
            // to the bounds.
            WorldRectangle.FromArray(bounds.ToArray());
            if (!PreviewCompatibility.IsFinite(widthPixels) || !PreviewCompatibility.IsFinite(heightPixels) || widthPixels <= 0 || heightPixels <= 0) throw new ArgumentException("Viewport size must be finite positive pixels.");
            this.bounds = bounds;
            WidthPixels = widthPixels;
            HeightPixels = heightPixels;
            // The smaller of the two axis fits keeps the whole range visible without distortion.
            // For example, 100×50 world units in 800×600 pixels gives min(8, 12) = 8, so the
            // visible area becomes 100×75 world units.
            Scale = scale ?? Math.Min(widthPixels / (bounds.MaxX - bounds.MinX), heightPixels / (bounds.MaxY - bounds.MinY));
            // Beyond a positive finite scale, this rejects scales whose reciprocal overflows and
            // half extents that underflow to zero. It also rejects cases where the center is so
            // large relative to the half extent that center minus half and center plus half
            // collapse to the same double.
            if (!PreviewCompatibility.IsFinite(Scale) || Scale <= 0 || !PreviewCompatibility.IsFinite(1.0 / Scale)
                || !PreviewCompatibility.IsFinite(HalfWidthWorld) || !PreviewCompatibility.IsFinite(HalfHeightWorld)
                || HalfWidthWorld <= 0 || HalfHeightWorld <= 0
                || DiagnosticNumbers.BoundsState([CenterX - HalfWidthWorld, CenterY - HalfHeightWorld,
                    CenterX + HalfWidthWorld, CenterY + HalfHeightWorld], 2) != "finite"
                || CenterX - HalfWidthWorld >= CenterX + HalfWidthWorld
                || CenterY - HalfHeightWorld >= CenterY + HalfHeightWorld)
                throw new ArgumentException("Viewport projection cannot represent this range and pixel size with finite coordinates.");
        }
        /// <summary>
        /// The GL path works with float reciprocals of the half extents. A value that is fine as a
        /// double can overflow or underflow as a float; for example, a half width of 1e-40 gives
        /// 1e40, which becomes float infinity.
        /// </summary>
        internal void RequireRenderProjection()
        {
            var scaleX = (float)(1 / HalfWidthWorld);
            var scaleY = (float)(1 / HalfHeightWorld);
            if (!PreviewCompatibility.IsFinite(scaleX) || !PreviewCompatibility.IsFinite(scaleY) || scaleX <= 0 || scaleY <= 0) throw new ArgumentException("Range exceeds the finite projection scale of the GL renderer.");
        }
        public double[] PixelToCad(double x, double y)
        {
            RequirePoint(x, y);
            // Pixel y grows downward while world y grows upward, hence the subtraction. The pixel
            // center (WidthPixels/2, HeightPixels/2) maps exactly to (CenterX, CenterY).
            return FinitePoint(CenterX + (x - WidthPixels / 2) / Scale, CenterY - (y - HeightPixels / 2) / Scale);
        }
        public double[] CadToPixel(double x, double y)
        {
            RequirePoint(x, y);
            return FinitePoint(WidthPixels / 2 + (x - CenterX) * Scale, HeightPixels / 2 - (y - CenterY) * Scale);
        }
        private static void RequirePoint(double x, double y)
        {
            if (!PreviewCompatibility.IsFinite(x) || !PreviewCompatibility.IsFinite(y))
                throw new ArgumentException("Coordinates must be finite.");
        }
        /// <summary>
        /// Outputs are checked as well, because finite but large inputs multiplied by Scale can
        /// overflow to infinity.
        /// </summary>
        private static double[] FinitePoint(double x, double y) { RequirePoint(x, y); return [x, y]; }
    }
    internal sealed class DiagnosticDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => reader.GetDouble();
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // JSON has no literal for NaN or infinity, so these are written as null.
            if (PreviewCompatibility.IsFinite(value)) writer.WriteNumberValue(value);
            else writer.WriteNullValue();
        }
    }
    internal static class DiagnosticNumbers
    {
        /// <summary>
        /// Values are all minimums followed by all maximums; with dimensions = 2 the layout is
        /// [minX, minY, maxX, maxY]. Checks run in order, so an inverted axis is reported before
        /// any sentinel test on a later axis.
        /// </summary>
        internal static string BoundsState(double[] values, int dimensions)
        {
            if (values is not { Length: > 0 }) return "unavailable";
            if (values.Length != dimensions * 2) return "invalid_length";
            if (values.Any(value => !PreviewCompatibility.IsFinite(value))) return "non_finite";
            for (var axis = 0; axis < dimensions; axis++)
            {
                if (values[axis] > values[axis + dimensions]) return "inverted_or_sentinel";
                // A magnitude of exactly double.MaxValue counts as a sentinel. So does a span that
                // overflows, such as -1e308 to 1e308, whose difference is infinity.
                if (Math.Abs(values[axis]) == double.MaxValue || Math.Abs(values[axis + dimensions]) == double.MaxValue
                    || !PreviewCompatibility.IsFinite(values[axis + dimensions] - values[axis]))
                    return "unbounded_or_sentinel";
            }
            return "finite";
        }
    }
    /// <summary>
    /// The DataMember names give snake_case keys to DataContract-based serialization.
    /// </summary>
    [DataContract]
    internal sealed record FailureContext(
        [property: DataMember(Name = "source_path")] string? SourcePath = null,
        [property: DataMember(Name = "snapshot_source_sha256")] string? SourceSha256 = null,
        [property: DataMember(Name = "snapshot_directory")] string? SnapshotDirectory = null,
        [property: DataMember(Name = "runtime_directory")] string? RuntimeDirectory = null,
        [property: DataMember(Name = "requested_engine")] string? RequestedEngine = null,
        [property: DataMember(Name = "actual_engine")] string? ActualEngine = null,
        [property: DataMember(Name = "stage")] string? Stage = null,
        [property: DataMember(Name = "source_format")] string? SourceFormat = null,
        [property: DataMember(Name = "gl_version")] string? GlVersion = null,
        [property: DataMember(Name = "gl_renderer")] string? GlRenderer = null)
    {
        private const string Key = "DwgPreview.FailureContext";
        internal static FailureContext? From(Exception error)
        {
            // Returns null when the entry is absent or of another type, and also when reading Data
            // throws.
            try { return error.Data[Key] as FailureContext; } catch (Exception) { return null; }
        }
        internal static void Attach(Exception error, FailureContext context)
        {
            // Only an empty slot is filled, so the first context attached stays. Any exception
            // from writing Data is swallowed so that attaching context never replaces the original
            // failure.
            try { if (error.Data[Key] is null) error.Data[Key] = context; } catch (Exception) { }
        }
    }
}
