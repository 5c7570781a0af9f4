/*
 * Registers the AutoCAD commands for length, area and block-count statistics, plus a hidden
 * command that reads one token and passes it to StatisticsManager.Execute. The three visible
 * commands share Show, which opens the statistics window for the active document and reports any
 * failure on the command line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Statistics.Quantities.Interaction;
using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Commands;

public static class StatisticsCommands
{
    /// <summary>
    /// UsePickSet lets objects selected before the command reach it, and Session runs it in
    /// application context rather than inside one document.
    /// </summary>
    [CommandMethod("FsCadKit", "FsCadMeasure", CommandFlags.UsePickSet | CommandFlags.Session)]
    public static void Measure() => Show(QuantityKind.Length);

    [CommandMethod("FsCadKit", "FsCadAreaLabel", CommandFlags.UsePickSet | CommandFlags.Session)]
    public static void Area() => Show(QuantityKind.Area);

    [CommandMethod("FsCadKit", "FsCadBlockCount", CommandFlags.UsePickSet | CommandFlags.Session)]
    public static void Count() => Show(QuantityKind.Blocks);

    [CommandMethod("FsCadKit", "FsCadStatisticsRun",
        CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoHistory)]
    public static void ExecutePending()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        // With no drawing open there is nothing to measure, so the command returns silently.
        if (document is null) return;
        var result = document.Editor.GetString(new Autodesk.AutoCAD.EditorInput
            .PromptStringOptions("\n") { AllowSpaces = false });
        if (result.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            StatisticsManager.Execute(result.StringResult);
    }

    private static void Show(QuantityKind kind)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try { StatisticsManager.Show(document, null, kind); }
        catch (System.Exception error)
        {
            // 命令入口必须保证统计工具异常不外泄给 AutoCAD 命令处理器。
            System.Diagnostics.Debug.WriteLine(error);
            document.Editor.WriteMessage("\n统计窗口未打开：" + error.Message);
        }
    }
}
