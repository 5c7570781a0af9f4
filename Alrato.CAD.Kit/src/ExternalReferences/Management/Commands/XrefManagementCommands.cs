/*
 * Registers two commands that open the same xref manager for the active document. They do nothing
 * when no document is active and cannot run inside the block editor.
 */
namespace Alrato.CAD.Kit.ExternalReferences.Management.Commands;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.ExternalReferences.Management.Interaction;

public static class XrefManagementCommands {
	[CommandMethod("FsCadKit", "FsCadXrefManage", CommandFlags.NoBlockEditor)]
	public static void Manage() {
		Autodesk.AutoCAD.ApplicationServices.Document? document = Application.DocumentManager.MdiActiveDocument;
		if (document != null) XrefManagerInteraction.Run(document);
	}

	[CommandMethod("FsCadKit", "FsCadXrefRepath", CommandFlags.NoBlockEditor)]
	public static void Repath() => Manage();
}
