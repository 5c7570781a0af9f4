/*
 * Holds scanned style snapshots and diagnostics; both input sequences are copied into read-only
 * arrays at construction.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed class FontScanResult
{
    public IReadOnlyList<FontStyleSnapshot> Styles { get; }
    public IReadOnlyList<FontDiagnostic> Diagnostics { get; }

    internal FontScanResult(IEnumerable<FontStyleSnapshot> items, IEnumerable<FontDiagnostic> diagnostics)
    {
        Styles = Array.AsReadOnly(items.ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }
}
