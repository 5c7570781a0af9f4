using System.Windows;
using DwgPreview.AlbeDor;

namespace DwgPreview.Wpf;

/// <summary>
/// Represents a plain source of truth for one WPF preview request.
/// </summary>
/// <param name="Path">
/// The local drawing path to open.
/// </param>
/// <param name="PreferredEngine">
/// The preferred rendering engine identifier or null to keep the existing default.
/// </param>
/// <param name="Bounds">
/// The persisted World Bounds to restore or null when no bounds should be applied.
/// </param>
/// <param name="ExpectedSourceSha256">
/// The authoritative SHA-256 for the source file or null when the
/// caller has not supplied one.
/// </param>
public sealed record PreviewSource(
    string Path,
    string? PreferredEngine = null,
    WorldRectangle? Bounds = null,
    string? ExpectedSourceSha256 = null)
{
    /// <summary>
    /// Gets a value indicating whether font substitution is enabled
    /// for missing fonts during drawing load.
    /// </summary>
    public bool SubstituteMissingFonts { get; init; }
}

/// <summary>
/// Represents the externally meaningful life-cycle state of a preview control.
/// </summary>
public enum PreviewStatus
{
    /// <summary>
    /// No preview request has been applied yet; as the zero value, this is also the default for an
    /// uninitialized field of this type.
    /// </summary>
    Idle = 0,
    Loading = 1,
    /// <summary>
    /// Ready and Failed both end a load attempt; only Ready means the drawing is shown.
    /// </summary>
    Ready = 2,
    Failed = 3,
    /// <summary>
    /// Set last; the control does not leave this state in the values defined here.
    /// </summary>
    Disposed = 4
}
