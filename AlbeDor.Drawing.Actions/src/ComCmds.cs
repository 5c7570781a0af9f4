/*
 * Locates the selected component in the 3D view. It takes the last selected component instance
 * that belongs to the active element set, finds its mapped model node, and trims the 3D editor's
 * level filter to levels at or below the node's first level. It then asks the Model3d editor to
 * locate the node looking straight down.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using AlbeDor.Runtime;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Drawing;

namespace AlbeDor.Drawing.Actions
{
    [CommandClass]
    //通用的命令
    public class ComCmds 
    {
        [CommandMethod(Name = "LocateCom3D", ShortCuts = "LC3")]
        public CommandResult LocateCom3D(IDocumentEditor docEditor, string[] args)
        {
            DrawingEditRuntime drawingEditRuntime = docEditor as DrawingEditRuntime;
            var activeSpace = drawingEditRuntime.ActiveViewportRt.ActiveElementSet;
            var docRt = drawingEditRuntime.DocRt;
            // The first document editor of type Model3d; null when the document has none, which
            // skips the whole locate step.
            var lc3d = docRt.DocEditors.FirstOrDefault(d => d.EditorType == EditorType.Model3d) as IDocument3dEditor;
            // Only component instances whose parent is the active element set count, and the last
            // match in the selection collection wins.
            var com = docRt.Action.SelectedElements
                .Where(e => e is IComponentInstance && e.Parent == activeSpace)
                .LastOrDefault();
            // Without a selected component there is nothing to locate.
            if (lc3d != null && com != null)
            {
                ModelNode modelNode = null;
                var refEditingObject = activeSpace as RefEditingObject;
                // When a reference is being edited in place, the component's Host is mapped
                // instead, and only the model object whose parent's DocObj is the edited target is
                // accepted.
                if (refEditingObject != null)
                {
                    com = com.Host;
                    var containerRef = refEditingObject.Target;
                    modelNode = docRt.Document3dManager.GetDocModelDataManager().GetEleMap(com)
                        .FirstOrDefault(o => o.Parent.DocObj == containerRef) as ModelNode;
                }
                else
                {
                    // Outside reference editing, the first mapped model object is used.
                    modelNode = docRt.Document3dManager.GetDocModelDataManager().GetEleMap(com)
                        .FirstOrDefault() as ModelNode;
                }
                if (modelNode != null)
                {
                    var doc3dEditor = lc3d as IDocumentModelEditor;
                    if (doc3dEditor != null) {
                        var curLevel = modelNode.Level;
                        if (curLevel != null) {
                            var level = curLevel.Levels.FirstOrDefault();
                            if (level != null) {
                                // Levels with an Index greater than the node's first level are
                                // deselected, for example levels 3 and up when that level's Index
                                // is 2.
                                doc3dEditor.LevelFilter.DeselectByPredicate(l => l.Index > level.Index);
                            }
                        }
                    }
                    // Negative Z, so the model is viewed from above.
                    Vector3 lookDirection = new Vector3(0, 0, -1);
                    lc3d.LocateModel(new ModelLocator() { ModelObject = modelNode, LookDirection = lookDirection });
                }
            }
            // Success is returned even when no editor, component or node was found.
            return CommandResult.Succ();
        }
    }
}
