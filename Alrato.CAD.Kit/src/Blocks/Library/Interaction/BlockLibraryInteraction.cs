/*
 * Runs the resource browser loop for one drawing. It loads saved preferences into a draft and
 * shows the modal browser window again after each read or failed action. Reading blocks fills the
 * draft's catalog and loops back to the window. Import hands the selected file to the import
 * window and ends. Read-only open is run in application context and ends. A failed action shows
 * its message in the draft on the next pass. Other failures, including a switched document, end
 * the loop with a command-line message. On every exit the finally block saves the draft's
 * preferences unless AllowAutomaticSave is false.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Blocks.Library.Configuration;
using Alrato.CAD.Kit.Blocks.Library.ViewModels;
using Alrato.CAD.Kit.Blocks.Library.Views;
using Alrato.CAD.Kit.Blocks.ImportCollision.Interaction;
using Alrato.CAD.Kit.Blocks.ImportCollision.Services;
using System.IO;
using System.Windows;

namespace Alrato.CAD.Kit.Blocks.Library.Interaction;

/// <summary>将浏览窗口结果接到现有 CAD 读取、只读打开和插入流程。</summary>
internal static class BlockLibraryInteraction
{
    /// <summary>显示资源中心，并按所选操作读取命名块、插入或只读打开资源。</summary>
    internal static void Run(Document document, string? query = null)
    {
        // Settings live under the current Windows user's local application data folder.
        BlockLibraryStore store = new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Alrato.CAD.Kit", "BlockLibrary.xml"));
        BlockLibraryDraft draft;
        try
        {
            draft = new BlockLibraryDraft(store.Load());
        }
        catch (Exception exception)
        {
            // Unreadable settings start the browser empty with automatic saving off. This keeps
            // the finally block from overwriting the existing file with empty defaults; only the
            // window's explicit save, through the store.Save callback, rewrites it.
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Library] settings read failed " + exception);
            draft = new BlockLibraryDraft(new Models.BlockLibraryPreferences([], "", Models.BlockLibrarySearchScope.CurrentTree))
            {
                AllowAutomaticSave = false,
                Message = "配置读取失败：" + exception.Message + "；原配置将保留，点击“保存目录设置”可重建。",
            };
        }
        // A query from the search command widens the scope to all libraries instead of the current
        // tree.
        if (query is not null)
        {
            draft.Query = query;
            draft.Scope = Models.BlockLibrarySearchScope.AllLibraries;
        }
        // One thumbnails instance is shared by every window shown in this loop.
        BlockLibraryThumbnails thumbnails = new();
        try
        {
            // Each pass builds a new window, and state carries between passes through the draft.
            while (true)
            {
                // The check runs before and after the modal window, so a drawing switched or
                // closed meanwhile ends the loop instead of acting on another document.
                EnsureActiveDocument(document);
                BlockLibraryWindow window = new(
                    draft, thumbnails,
                    store.Save);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, window, false);
                EnsureActiveDocument(document);
                if (window.Action == Views.BlockLibraryWindowAction.Close)
                {
                    return;
                }

                // A missing selection or a directory throws outside the inner try, so the whole
                // browser ends rather than reopening.
                Models.BlockLibraryEntry selected = draft.Selected
                    ?? throw new InvalidOperationException("未选择可用的 DWG 资源。");
                if (selected.IsDirectory)
                {
                    throw new InvalidOperationException("未选择可用的 DWG 资源。");
                }
                try
                {
                    switch (window.Action)
                    {
                        case Views.BlockLibraryWindowAction.ReadBlocks:
                            var catalog = new BlockImportService().ReadSourceCatalog(selected.Path);
                            // The catalog is stored even when empty; the message then points the
                            // user to importing model space as a whole.
                            draft.SetCatalog(catalog.SourcePath, catalog.BlockNames, catalog.Units);
                            draft.Message = catalog.BlockNames.Count == 0
                                ? "没有可选的普通命名块；可尝试模型空间整体。"
                                : "已读取命名块目录；插入时仍会重新校验源文件。";
                            break;
                        case Views.BlockLibraryWindowAction.Import:
                            // Rechecked here because the window may close with a selection the
                            // draft no longer considers importable. The throw lands in the inner
                            // catch and reopens the window.
                            if (!draft.CanImport)
                            {
                                throw new InvalidOperationException(
                                    "资源选择已失效，请重新选择。");
                            }
                            // The block name is passed only for a named-block import; model-space
                            // import gets null.
                            BlockImportInteraction.RunWindow(document, selected.Path,
                                draft.NamedBlock
                                    ? ImportCollision.Models.BlockImportSourceKind.NamedBlock
                                    : ImportCollision.Models.BlockImportSourceKind.ModelSpace,
                                draft.NamedBlock ? draft.SelectedBlock : null);
                            return;
                        case Views.BlockLibraryWindowAction.OpenReadOnly:
                            string openedPath = selected.Path;
                            // The static callback receives the path as state and handles its own
                            // exceptions with an alert dialog, so its failures do not reach the
                            // inner catch.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInApplicationContext(static state =>
                            {
                                string path = (string)state!;
                                try
                                {
                                    foreach (Document item in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                                    {
                                        // Refuses to open a file already open, comparing each
                                        // document name to the path ignoring case.
                                        if (item.Name.Equals(path, StringComparison.OrdinalIgnoreCase))
                                        {
                                            throw new InvalidOperationException("该文件已在 CAD 中打开，请使用已有文档。");
                                        }
                                    }

                                    // The third argument opens the drawing read-only.
                                    _ = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension
                                        .Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, true);
                                }
                                catch (Exception exception)
                                {
                                    System.Diagnostics.Debug.WriteLine(
                                        "[Alrato.CAD.Kit.Library] read-only open failed " + exception);
                                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                                        "只读打开资源失败：" + exception.Message);
                                }
                            }, openedPath);
                            return;
                    }
                }
                catch (Exception exception)
                {
                    // A failed action clears the catalog for the selected path and shows the
                    // reason when the loop reopens the window.
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Library] CAD action failed " + exception);
                    draft.SetCatalog(selected.Path, [], "");
                    draft.Message = "未完成：" + exception.Message;
                }
            }
        }
        catch (Exception exception)
        {
            // Reached for selection errors, document switches and window failures; the message
            // goes to the command line because no window remains.
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Library] browser failed " + exception);
            document.Editor.WriteMessage("\n资源中心未完成：{0}", exception.Message);
        }
        finally
        {
            if (draft.AllowAutomaticSave)
            {
                try
                {
                    store.Save(draft.Preferences);
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Library] settings save failed " + exception);
                    document.Editor.WriteMessage("\n资源目录设置未保存：{0}", exception.Message);
                }
            }
        }
    }

    private static void EnsureActiveDocument(Document document)
    {
        // Compares by reference with the active document, so a different document with the same
        // file name still fails.
        if (!ReferenceEquals(document,
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
        {
            throw new InvalidOperationException("原图纸已切换或关闭，请在目标图纸重新打开资源中心。");
        }
    }
}
