namespace Alrato.CAD.Kit.Text.Sequence.Models;

/// <summary>One planned replacement. Key is the stable service-side object key.</summary>
public sealed record TextSequenceChange(
    int Index,
    string Key,
    string OriginalText,
    string NewText)
{
    /// <summary>
    /// Ordinal, so a case-only difference still counts; equal entries are verified in Apply but
    /// never written.
    /// </summary>
    public bool RequiresWrite => !string.Equals(OriginalText, NewText, StringComparison.Ordinal);
}

/// <summary>Summary of a committed text-sequence operation.</summary>
public sealed record TextSequenceApplyResult(int ChangedCount, int UnchangedCount);

/// <summary>A selected object left out of the numbering, with the reason shown to the user.</summary>
public sealed record TextSequenceSkipped(string Key, string Reason);

/// <summary>Every eligible text in reading order; ChangedCount counts those whose string changes.</summary>
public sealed class TextSequencePlan
{
    public TextSequencePlan(IEnumerable<TextSequenceChange> changes)
    {
        Changes = Array.AsReadOnly(changes.ToArray());
        ChangedCount = Changes.Count(change => change.RequiresWrite);
    }

    public IReadOnlyList<TextSequenceChange> Changes { get; }
    public int ChangedCount { get; }
}
