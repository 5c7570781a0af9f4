/*
 * Defines immutable records for review annotations: a point with planar distance, drawing options,
 * per-kind preferences, manager settings with a per-user default folder, and stored note entries
 * that build a two-line summary.
 */
using System;
using System.IO;

namespace Alrato.CAD.Kit.Review.Annotations.Models;

public readonly record struct NotePoint(double X, double Y, double Z = 0)
{
    public double Distance(NotePoint other)
    {
        // Z is ignored, so only plan distance counts: (0,0,5) to (3,4,0) gives 5.
        return Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
    }
}

public sealed record NoteOptions(
    string Layer,
    string TextStyle,
    double Height,
    double SymbolSize,
    double ArcLength,
    int Color = 1,
    bool CloudBorder = false,
    double Rotation = 0);

public sealed record NotePreference(
    NoteKind Kind,
    NoteOptions Options,
    string Template);

public sealed record NoteManagerOptions(
    string UserDirectory,
    string? DefaultDictionaryDirectory = null,
    string Title = "审图批注与导航")
{
    public static NoteManagerOptions CreateDefault()
    {
        // The default store sits under the user's local application data folder, so each account
        // keeps separate notes.
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Alrato",
            "CAD.Kit",
            "Review",
            "Annotations");
        return new NoteManagerOptions(root);
    }
}

public sealed record NoteEntry(
    string Handle,
    string Layout,
    NoteDraft Draft,
    string Stamp,
    bool Editable,
    string Diagnostic,
    bool IntegrityValid = true)
{
    /// <summary>
    /// The first line names layout, handle and kind. The second line shows the attachment count for
    /// image notes, fixed text for ink notes, and otherwise only the text up to its first newline.
    /// </summary>
    public string Summary =>
        $"{Layout} · {Handle} | {Calculation.NoteKinds.Name(Draft.Kind)}\n" +
        (Draft.Kind == NoteKind.Image ? $"{Draft.Attachments.Length} 张图片" : Draft.Kind == NoteKind.Ink ? "手写笔迹" : Draft.Text.Split('\n')[0]);
}
