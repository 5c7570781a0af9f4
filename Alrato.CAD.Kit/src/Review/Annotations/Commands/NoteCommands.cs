/*
 * Defines the AutoCAD commands for the note window of the active drawing. Every command except
 * FsCadNoteRun opens or reuses that window through NoteManager.Open, brings it to the front and
 * may queue an action for it through ReadyAction. FsCadNoteRun is the other half of queued work:
 * it reads a ticket from the command line and passes it to NoteManager.Execute. This is how a
 * string sent with SendStringToExecute gets back into managed code.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Review.Annotations.Interaction;
using Alrato.CAD.Kit.Review.Annotations.Views;
using Exception = System.Exception;

namespace Alrato.CAD.Kit.Review.Annotations.Commands;

public static class NoteCommands
{
    /// <summary>
    /// Show only opens and activates the window; the commands below pass an action that runs once
    /// the window is ready.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadNote", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void Show() => Open(null);

    [CommandMethod("FsCadKit", "FsCadNoteCreate", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void Create() => Open(w => w.CreateAsync());

    [CommandMethod("FsCadKit", "FsCadNoteEdit", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void Edit() => Open(w => w.EditAsync());

    [CommandMethod("FsCadKit", "FsCadNoteRedraw", CommandFlags.Session)]
    public static void Redraw() => Open(w => w.RedrawAsync());

    [CommandMethod("FsCadKit", "FsCadNoteMoveText", CommandFlags.Session)]
    public static void MoveText() => Open(w => w.MoveTextAsync());

    /// <summary>
    /// Locate, Next and Prev all call NavigateAsync, with steps of 0, 1 and -1.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadNoteLocate", CommandFlags.Session)]
    public static void Locate() => Open(w => w.NavigateAsync(0));

    [CommandMethod("FsCadKit", "FsCadNoteNext", CommandFlags.Session)]
    public static void Next() => Open(w => w.NavigateAsync(1));

    [CommandMethod("FsCadKit", "FsCadNotePrev", CommandFlags.Session)]
    public static void Prev() => Open(w => w.NavigateAsync(-1));

    [CommandMethod("FsCadKit", "FsCadNoteImage", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void Image() => Open(w => w.ImagesFromSelectionAsync());

    [CommandMethod("FsCadKit", "FsCadNoteInk", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void Ink() => Open(w => w.InkFromSelectionAsync());

    [CommandMethod("FsCadKit", "FsCadNoteExport", CommandFlags.Session)]
    public static void Export() => Open(w => w.ExportAsync());

    [CommandMethod("FsCadKit", "FsCadNoteDictionary", CommandFlags.Session)]
    public static void Dictionary() => Open(w => w.DictionaryAsync());

    [CommandMethod("FsCadKit", "FsCadNoteHighlight", CommandFlags.Session)]
    public static void Highlight() => Open(w => w.HighlightAsync());

    // Runs queued note work: reads the ticket and hands it to the note manager.
    [CommandMethod("FsCadKit", "FsCadNoteRun", CommandFlags.NoHistory | CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public static void Execute()
    {
        // No drawing is open, so there is nothing to read a ticket for.
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        // The prompt is only a newline and spaces are not allowed, so the input ends at the first
        // space or Enter. A string like "FsCadNoteRun <ticket>\n" therefore gives exactly the
        // ticket.
        var result = document.Editor.GetString(new PromptStringOptions("\n") { AllowSpaces = false });
        // A cancelled or empty prompt gives a status other than OK, and nothing runs.
        if (result.Status == PromptStatus.OK)
            NoteManager.Execute(result.StringResult);
    }

    /// <summary>
    /// Passing a null action only shows the window. Any exception while opening is written to the
    /// debug output and echoed on the command line with its message; it is not rethrown to AutoCAD.
    /// </summary>
    private static void Open(Func<NoteWindow, Task> action)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        try
        {
            var window = NoteManager.Open(document, null);
            window.Activate();
            if (action != null)
                window.ReadyAction(action);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
            document.Editor.WriteMessage("\n批注功能未打开：" + ex.Message);
        }
    }
}
