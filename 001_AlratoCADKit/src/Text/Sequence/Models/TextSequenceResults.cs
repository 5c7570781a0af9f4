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
