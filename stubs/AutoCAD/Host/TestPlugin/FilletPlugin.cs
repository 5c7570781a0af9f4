// Test plug-in for the host example of the AutoCAD .NET API stand-in: an extension application and one command,
// FILLETPL, that replaces a picked polyline by a copy with rounded corners (part 004's CreateFilletedBeta).
using Alrato.Fox.Cad;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost.TestPlugin
{
    public sealed class FilletPluginApp : IExtensionApplication
    {
        public void Initialize() => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nFillet plug-in loaded.\n");

        public void Terminate() => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nFillet plug-in unloaded.\n");
    }

    public static class FilletCommands
    {
        [CommandMethod("TESTPLUGIN", "FILLETPL", CommandFlags.Modal)]
        public static void FilletPolyline()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            Editor editor = document.Editor;
            var pick = new PromptEntityOptions("\nSelect polyline: ");
            pick.SetRejectMessage("\nNot a polyline.");
            pick.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult picked = editor.GetEntity(pick);
            if (picked.Status != PromptStatus.OK) return;
            PromptDoubleResult radius = editor.GetDouble(new PromptDoubleOptions("\nFillet radius: "));
            if (radius.Status != PromptStatus.OK) return;
            using (Transaction tr = document.Database.TransactionManager.StartTransaction())
            {
                var source = (Polyline)tr.GetObject(picked.ObjectId, OpenMode.ForWrite);
                Polyline rounded = source.CreateFilletedBeta(radius.Value);
                var space = (BlockTableRecord)tr.GetObject(source.OwnerId, OpenMode.ForWrite);
                rounded.SetPropertiesFrom(source);
                space.AppendEntity(rounded);
                tr.AddNewlyCreatedDBObject(rounded, true);
                source.Erase();
                tr.Commit();
                editor.WriteMessage("\nPolyline " + source.Handle + " replaced by " + rounded.Handle + ".\n");
            }
        }
    }
}
