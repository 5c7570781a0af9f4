/*
 * Opens the structure window in convert, mask or justify mode for the active document. Each public
 * method forwards to Show with its kind. Show rejects a null or non-active document, reads the
 * entries for the IDs up front and rejects an empty result. It then shows the window modally,
 * owned by the AutoCAD main window, passing it the database and the entries.
 */
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Text.Editing.Services;
using Alrato.CAD.Kit.Text.Editing.Views;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Text.Editing.Interaction;

public static class TextStructureDialog
{
    public static void ShowConversion(Document document, IEnumerable<ObjectId> ids) =>
        Show(document, ids, TextStructureKind.Convert);

    public static void ShowMask(Document document, IEnumerable<ObjectId> ids) =>
        Show(document, ids, TextStructureKind.Mask);

    public static void ShowJustification(Document document, IEnumerable<ObjectId> ids) =>
        Show(document, ids, TextStructureKind.Justify);

    private static void Show(Document document, IEnumerable<ObjectId> ids, TextStructureKind kind)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (!ReferenceEquals(document, AcApp.DocumentManager.MdiActiveDocument))
            throw new InvalidOperationException("只能为当前图纸打开结构操作窗口。");
        // ToArray reads the entries once, before the window opens, so the window gets a fixed
        // list.
        var entries = new TextExtractionService().Read(document.Database, ids).ToArray();
        if (entries.Length == 0) throw new ArgumentException("未选择对象。", nameof(ids));
        var window = new TextStructureWindow(document.Database, entries, kind);
        AcApp.ShowModalWindow(AcApp.MainWindow.Handle, window);
    }
}
