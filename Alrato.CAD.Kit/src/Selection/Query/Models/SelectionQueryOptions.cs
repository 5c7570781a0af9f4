namespace Alrato.CAD.Kit.Selection.Query.Models;


/// <summary>
/// Controls how evaluated database values are converted for an expression family.
/// </summary>
public sealed record SelectionQueryOptions
{
    /// <summary>
    /// Gets the color mode used when color-valued properties are encoded.
    /// </summary>
    public SelectionColorMode ColorMode { get; init; } =
        SelectionColorMode.Stored;

    /// <summary>
    /// Gets the absolute tolerance used by numeric property comparisons.
    /// </summary>
    public double AbsoluteTolerance { get; init; }

    /// <summary>
    /// Gets the callback used by long-running evaluation to observe cancellation.
    /// </summary>
    public Func<bool> CancellationRequested { get; init; }
}
