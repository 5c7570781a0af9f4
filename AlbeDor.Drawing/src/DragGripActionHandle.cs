/*
 * Forwards each step of a grip drag to the ElementAction of the grip's element, giving it the
 * document editor first: begin, live move with snapping, preview drawing and the final move. The
 * viewport and editor are instance state, so SetViewPortRuntime or SetDocEditor must run before
 * the drag calls. DefaultHandle is one shared instance, so those calls change it for every user.
 * EndDragGrip places the element at the pressed point, or at the current snap point. It then
 * gathers the dimensions that reference the element.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using Path = System.IO.Path;

namespace AlbeDor.Drawing
{
    public class DragGripActionHandle
    {
        protected ViewportRuntime vportRt { get; set; }

        protected IDocumentEditor docEditor { get; set; }

        public string Name { get; set; }

        public static DragGripActionHandle DefaultHandle { get; } = new DragGripActionHandle();

        public void SetViewPortRuntime(ViewportRuntime viewportRt)
        {
            vportRt = viewportRt;
            docEditor = viewportRt?.DocEditor;
        }
        public void SetDocEditor(IDocumentEditor docEditor)
        {
            // The viewport comes from the editor's active viewport; an editor that is not a
            // DrawingEditRuntime leaves vportRt null.
            vportRt = (docEditor as DrawingEditRuntime)?.ActiveViewportRt;
            this.docEditor = docEditor;
        }

        public virtual void StartDragGrip(ControlGrip grip)
        {
            var element = grip.Element;
            var drawAction = element.RtAction as ElementAction;
            drawAction.SetDocEditor(docEditor);
            drawAction.StartDragGrip(element, grip);
        }

        public virtual void SetDragGrip(ControlGrip grip, Vector2 position)
        {
            var mouseWorldPosition = position;
            var element = grip.Element;
            // The snap runtime receives the pointer and the positions of all selected grips; the
            // call is skipped when there is no viewport or snap runtime.
            vportRt?.SnapRt?.MouseMove(mouseWorldPosition, vportRt?.SelectedGrips.Select(g => g.Position).ToList());
            var drawAction = element.RtAction as ElementAction;
            drawAction.SetDocEditor(docEditor);
            // Passes false as the last argument; EndDragGrip makes the same call with true.
            drawAction.SetDragGrip(element, grip, mouseWorldPosition, false);
        }

        public virtual void DrawDragGrip(LcCanvas2d canvas, ControlGrip grip)
        {
            var drawAction = grip.Element.RtAction as ElementAction;
            drawAction.SetDocEditor(docEditor);
            drawAction.DrawDragGrip(canvas);
        }

        public virtual void EndDragGrip(ControlGrip grip)
        {
            // Starts from where the pointer was pressed, which is the press that releases the wait
            // in DragGripAction.
            var mouseWorldPosition = vportRt.PointerPressedWorldPostion.Clone();
            if (vportRt.SelectedGrips == null)
            {
                return;
            }
            // A current snap result overrides the raw pressed position.
            if(vportRt.SnapRt?.Current!=null)
            {
                mouseWorldPosition = vportRt.SnapRt.Current.SnapPoint.Clone();
            }
            var element = grip.Element;
            var drawAction = element.RtAction as ElementAction;
            drawAction.SetDragGrip(element, grip, mouseWorldPosition, true);
            // The bounding box is recomputed because the element has just moved.
            element.ResetBoundingBox();

            //维护拖拽元素关联的标注

            var allElements = vportRt.ActiveElementSet.GetElementsWithLock<List<LcElement>>();
            var addDims = new DimElementCollection();
            foreach (var ele in allElements)
            {
                // Gathers each dimension whose element list holds the dragged element, unless that
                // element is itself a dimension.
                if (ele is LcDim dim)
                {
                    foreach (var ele1 in dim.elements)
                    {
                        if (ele1 == element && !(ele1 is AlbeDor.Core.Elements.LcDim))
                        {
                            addDims.Add(dim);
                        }
                    }
                }
            }

        }

    }

}
