/*
 * Registers two commands in the FsCadKit group that differ only in the similar flag passed to
 * SelectionQueryInteraction.Run. Both accept a pick-first selection and cannot run in the block
 * editor. Each does nothing when no document is active.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Selection.Query.Interaction;

namespace Alrato.CAD.Kit.Selection.Query.Commands;

public static class SelectionQueryCommands
{
    [CommandMethod("FsCadKit", "FsCadSelectSimilar",
        CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw |
        CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public static void Similar()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is not null)
            SelectionQueryInteraction.Run(document, similar: true);
    }

    [CommandMethod("FsCadKit", "FsCadSelectFilter",
        CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.Redraw |
        CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
    public static void Filter()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is not null)
            SelectionQueryInteraction.Run(document, similar: false);
    }
}
