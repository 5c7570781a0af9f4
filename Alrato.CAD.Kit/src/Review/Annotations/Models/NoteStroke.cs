/*
 * Immutable record describing a stroke as point contours, colour and opacity.
 */
using System.Windows;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit;
using Alrato.UI.Wpf;

namespace Alrato.CAD.Kit.Review.Annotations.Models;

public sealed record NoteStroke(NotePoint[][] Contours, int Rgb, byte Opacity = 255)
{
    /// <summary>
    /// Two-argument form fixes Opacity at 255.
    /// </summary>
    public NoteStroke(NotePoint[][] Contours, int Rgb) : this(Contours, Rgb, (byte)255)
    {
    }

    /// <summary>
    /// Adds a two-value deconstruction that leaves Opacity out.
    /// </summary>
    public void Deconstruct(out NotePoint[][] contours, out int rgb)
    {
        contours = Contours;
        rgb = Rgb;
    }
}
