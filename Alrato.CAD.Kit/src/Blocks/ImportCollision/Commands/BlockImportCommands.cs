using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Blocks.ImportCollision.Interaction;

namespace Alrato.CAD.Kit.Blocks.ImportCollision.Commands {
    /// <summary>
    /// AutoCAD command entry point; command-line and panel flows share one interaction.
    /// </summary>
    public static class BlockImportCommands {
        /// <summary>
        /// Imports a named block or whole model space from another DWG.
        /// </summary>
        [CommandMethod("FsCadKit", "FsCadBlockImport", CommandFlags.Modal)]
        public static void Import() {
            // With no active document both commands return without any message.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            // No source, kind or block is given, so every value is prompted for.
            BlockImportInteraction.Run(document);
        }

        /// <summary>
        /// Imports through the WPF settings and review windows.
        /// </summary>
        [CommandMethod("FsCadKit", "FsCadBlockImportWpf", CommandFlags.Modal)]
        public static void ImportWithWindow() {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            BlockImportInteraction.RunWindow(document);
        }
    }
}
