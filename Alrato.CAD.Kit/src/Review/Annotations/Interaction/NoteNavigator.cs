using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Alrato.CAD.Kit.Review.Annotations.Services;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

/// <summary>Brings a note into view: its layout becomes current and the view frames its extents.</summary>
internal static class NoteNavigator
{
    /// <summary>Margin around the note, as a share of its larger side.</summary>
    private const double Margin = 0.25;

    internal static void Locate(Document document, NoteEntry entry)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (entry is null) throw new ArgumentNullException(nameof(entry));
        var layouts = LayoutManager.Current;
        if (!string.Equals(layouts.CurrentLayout, entry.Layout, StringComparison.OrdinalIgnoreCase))
            layouts.CurrentLayout = entry.Layout;
        var extents = new NoteService().Extents(document.Database, entry.Handle);
        var width = extents.MaxPoint.X - extents.MinPoint.X;
        var height = extents.MaxPoint.Y - extents.MinPoint.Y;
        var pad = Math.Max(Math.Max(width, height) * Margin, 1e-6);
        using var view = document.Editor.GetCurrentView();
        view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d((extents.MinPoint.X + extents.MaxPoint.X) / 2, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2);
        view.Width = width + 2 * pad;
        view.Height = height + 2 * pad;
        document.Editor.SetCurrentView(view);
    }
}
