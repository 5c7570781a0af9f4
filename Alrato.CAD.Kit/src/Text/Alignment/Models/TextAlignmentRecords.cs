namespace Alrato.CAD.Kit.Text.Alignment.Models;

/// <summary>A text box on the reference's reading axes: X along the reading direction.</summary>
public sealed record TextAlignmentBounds(double MinX, double MinY, double MaxX, double MaxY);

/// <summary>One text's stable key (its handle) and its box.</summary>
public sealed record TextAlignmentInput(string Key, TextAlignmentBounds Bounds);

public sealed record TextAlignmentOptions(TextAlignmentMode Mode, double PositionTolerance);

/// <summary>A target's box before and after the move; a zero DeltaX needs no write.</summary>
public sealed record TextAlignmentChange(string Key, TextAlignmentBounds Before, TextAlignmentBounds After, double DeltaX)
{
    public bool RequiresWrite => DeltaX != 0;
}

public sealed record TextAlignmentSkipped(string ObjectIdentifier, string Reason);

public sealed class TextAlignmentPlan
{
    public TextAlignmentPlan(TextAlignmentInput reference, TextAlignmentOptions options, IEnumerable<TextAlignmentChange> changes)
    {
        Reference = reference;
        Options = options;
        Changes = changes.ToList().AsReadOnly();
        ChangedCount = Changes.Count(change => change.RequiresWrite);
    }

    public TextAlignmentInput Reference { get; }
    public TextAlignmentOptions Options { get; }
    public IReadOnlyList<TextAlignmentChange> Changes { get; }
    /// <summary>Changes that move their text; the rest are already aligned.</summary>
    public int ChangedCount { get; }
}
