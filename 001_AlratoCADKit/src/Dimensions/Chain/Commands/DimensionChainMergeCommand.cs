using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Dimensions.Chain.Calculation;
using Alrato.CAD.Kit.Dimensions.Chain.Models;

namespace Alrato.CAD.Kit.Dimensions.Chain.Commands;

/// <summary>合并选中的标注。</summary>
public static class DimensionChainMergeCommand
{
    private static void Cancel(Autodesk.AutoCAD.EditorInput.Editor editor) => editor.WriteMessage("\n已取消，未修改原标注。");

    /// <summary>
    /// Conditional removes these calls from non-DEBUG builds, including evaluation of the message
    /// argument, so tracing costs nothing there.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Trace(string message) => Debug.WriteLine("[Alrato.CAD.Kit.Dimensions.Chain] " + message);
}
