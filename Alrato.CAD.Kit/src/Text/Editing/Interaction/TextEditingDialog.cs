/*
 * Opens the modal editing window only for the active document. It builds a backend that reads the
 * given IDs and rejects an empty result. The window is owned by the AutoCAD main window.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Text.Editing.Views;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Text.Editing.Interaction;

public static class TextEditingDialog
{
    public static void Show(Document document, TextEditingAction action, IEnumerable<ObjectId> ids, int? suggestedBreakOffset = null)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (!ReferenceEquals(document, AcApp.DocumentManager.MdiActiveDocument))
            throw new InvalidOperationException("只能编辑当前图纸。");

        var backend = new TextEditingBackend(document.Database, ids);
        // The check runs after reading, so IDs that yield no entries are rejected as well.
        if (backend.Entries.Count == 0) throw new ArgumentException("没有可显示的对象。");
        var window = new TextEditingWindow(backend, action, suggestedBreakOffset);
        AcApp.ShowModalWindow(AcApp.MainWindow.Handle, window);
    }
}
