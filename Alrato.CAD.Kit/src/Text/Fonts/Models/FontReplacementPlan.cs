/*
 * Pairs replacement options with per-style decisions; ChangedStyleCount counts only decisions
 * whose RequiresWrite is true.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Models;

public sealed class FontReplacementPlan
{
    public FontReplacementOptions Options { get; }
    public IReadOnlyList<FontReplacementDecision> Decisions { get; }
    public int ChangedStyleCount => Decisions.Count(item => item.RequiresWrite);

    internal FontReplacementPlan(FontReplacementOptions options, IEnumerable<FontReplacementDecision> decisions)
    {
        Options = options;
        // ToArray materializes the sequence once, so later changes to the source do not alter the
        // plan.
        Decisions = Array.AsReadOnly(decisions.ToArray());
    }
}
