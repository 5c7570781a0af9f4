/*
 * Defines the immutable records for text avoidance: a snapshot of each dimension's text position,
 * dimension line height and text boxes, the run options, and the result with a status per
 * dimension and the key pairs still colliding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

/// <summary>Text geometry captured for a single dimension.</summary>
public sealed record DimensionTextSnapshot
{
    public DimensionTextSnapshot(
        long key,
        TextPoint textPosition,
        double dimensionLineY,
        IEnumerable<TextBox> boxes,
        bool preservePosition = false)
    {
        // Boxes is checked before use because ToArray would fail on null; copying into a new array
        // keeps later changes to the caller's sequence out of Boxes.
        if (boxes == null) throw new ArgumentNullException(nameof(boxes));
        Key = key;
        TextPosition = textPosition;
        DimensionLineY = dimensionLineY;
        Boxes = Array.AsReadOnly(boxes.ToArray());
        PreservePosition = preservePosition;
    }

    public long Key { get; }

    public TextPoint TextPosition { get; }

    public double DimensionLineY { get; }

    public IReadOnlyList<TextBox> Boxes { get; }

    public bool PreservePosition { get; }
}

public sealed record TextBox(TextPoint A, TextPoint B, TextPoint C, TextPoint D)
{
    /// <summary>
    /// Builds a new array on every access, always ordered A, B, C, D.
    /// </summary>
    internal IReadOnlyList<TextPoint> Corners => new[] { A, B, C, D };

    /// <summary>
    /// Shifts all four corners by the same offset and returns a new box, leaving this one
    /// unchanged; corner A at (1, 2) with dx 3 and dy -1 becomes (4, 1).
    /// </summary>
    internal TextBox Translate(double dx, double dy)
        => new(new TextPoint(A.X + dx, A.Y + dy), new TextPoint(B.X + dx, B.Y + dy), new TextPoint(C.X + dx, C.Y + dy), new(D.X + dx, D.Y + dy));
}

/// <summary>Analysis options for a text avoidance run.</summary>
public sealed record TextAvoidanceOptions(
    double MinimumGap = 0,
    int CandidateLevels = 8);

/// <summary>Outcome of a text avoidance analysis.</summary>
public sealed record TextAvoidanceResult(
    IReadOnlyList<TextAvoidanceItem> Items,
    IReadOnlyList<TextCollision> RemainingCollisions,
    double GeometryTolerance,
    bool Applied = false,
    string Message = "");

/// <summary>Resulting status for a single dimension entity.</summary>
public sealed record TextAvoidanceItem(
    long Key,
    TextAvoidanceStatus Status,
    TextPoint? OriginalPosition,
    TextPoint? TargetPosition,
    string Reason,
    int CandidateChecks = 0,
    bool MovementRuleChanged = false);

public sealed record TextCollision(long FirstKey, long SecondKey);
