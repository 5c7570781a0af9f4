using Autodesk.AutoCAD.ApplicationServices;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Alrato.CAD.Kit.Review.Annotations.Views;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Review.Annotations.Interaction;

/// <summary>
/// One modeless note panel per drawing. Open returns the drawing's panel, creating it on first
/// use; Execute runs a queued ticket for the active drawing's panel (the FsCadNoteRun command).
/// </summary>
internal static class NoteManager
{
    private static readonly Dictionary<Document, NoteWindow> Windows = new();

    internal static NoteWindow Open(Document document, NoteManagerOptions? options)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (Windows.TryGetValue(document, out var existing)) return existing;
        var session = new NoteSession(document);
        try
        {
            var window = new NoteWindow(session, options ?? NoteManagerOptions.CreateDefault());
            Windows.Add(document, window);
            window.Closed += (_, _) => Windows.Remove(document);
            AcadApplication.ShowModelessWindow(window);
            return window;
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    internal static void Execute(string ticket)
    {
        var document = AcadApplication.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        if (!Windows.TryGetValue(document, out var window) || !window.Session.Execute(ticket))
            document.Editor.WriteMessage("\n批注任务已失效或不属于当前图纸。");
    }
}
