/*
 * Holds one range-dimension analysis result: the contours and plan, the drawing environment that
 * was read, either a boundary source state or an interior-point capture, and any refusal message.
 * The service creates it, and Apply later reads its internal members. CanApply combines the
 * conditions Apply insists on.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Creation.Calculation;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

public sealed class RangeDimensionCreationPreview
{
    internal RangeDimensionCreationPreview(
        Database database,
        RangeDimensionCreationOptions options,
        IEnumerable<RangeDimensionContour> contours,
        RangeDimensionCreationPlan plan,
        CreationEnvironment? environment,
        CreationCurveSourceState? source,
        RangeBoundaryCapture? capture,
        string? reason)
    {
        Database = database;
        // Records the space that is current at analysis time. Apply passes this value to the
        // writer instead of reading the current space again.
        Space = database.CurrentSpaceId;
        Options = options;
        // Copies the sequence into an array once, so a lazy or later-changed input cannot alter
        // the preview's contours.
        Contours = Array.AsReadOnly(contours.ToArray());
        Plan = plan;
        Environment = environment;
        Source = source;
        Capture = capture;
        Refusal = reason;
    }

    internal Database Database { get; }
    internal ObjectId Space { get; }
    internal CreationEnvironment? Environment { get; }
    internal CreationCurveSourceState? Source { get; }
    internal RangeBoundaryCapture? Capture { get; }
    private string? Refusal { get; }
    internal string? ValidationRefusal => Refusal;
    public RangeDimensionCreationOptions Options { get; }
    public IReadOnlyList<RangeDimensionContour> Contours { get; }
    public RangeDimensionCreationPlan Plan { get; }
    public bool IsCaptured => Capture is not null;
    public CreationPoint? Seed => Capture?.Seed;
    public string? StyleName => Environment?.StyleName;
    public string? LayerName => Environment?.LayerName;
    public bool LayerOff => Environment?.LayerOff ?? false;
    /// <summary>
    /// An analysis refusal takes precedence over the plan's own reason. Null means neither one
    /// objected.
    /// </summary>
    public string? Reason => Refusal ?? Plan.Reason;
    /// <summary>
    /// Requires no reason, an environment that was read, an applicable plan, and at least one
    /// boundary origin, either a source or a capture.
    /// </summary>
    public bool CanApply => Reason is null && Environment is not null && Plan.CanApply && (Source is not null || Capture is not null);
}
