/*
 * A viewport action that marks the viewport as editing and registers itself as its edit drawer
 * while active. EndAction undoes that, clears grips and selection, and resets the command's
 * current method and step.
 */
using System;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing
{
    public class ElementEditAction : ViewPortRtAction, IEditDrawer
    {
        protected bool isFinish = false;
        /// <summary>
        /// docEditor must be a DrawingEditRuntime, because the base action is bound to its active
        /// viewport.
        /// </summary>
        public ElementEditAction(IDocumentEditor docEditor) : base((docEditor as DrawingEditRuntime).ActiveViewportRt)
        {

        }

        public void StartEditing()
        {
            StartAction();
        }

        public override void StartAction()
        {
            currExcuteName = "ElementEdit";
            base.StartAction();
            AddStatus(ViewportStatus.Edit);
            vportRt.SetEditDrawer(this);

        }
        public void EndEditing()
        {
            EndAction();
        }
        public override void EndAction()
        {
            CloseEditing();
            base.EndAction();
        }

        void CloseEditing()
        {

            RemoveStatus(ViewportStatus.Edit);

            vportRt.SetEditDrawer(null);

            // Grips and selection are cleared only when something is selected.
            if (docRt.Action.SelectedElements.Count > 0)
            {
                vportRt.ClearElementGrips();
                docRt.Action.ClearSelects();

            }
            commandCtrl.SetCurMethod(null);
            commandCtrl.SetCurStep(null);
        }
        /// <summary>
        /// Empty hook; subclasses override it to draw temporary editing graphics while this action
        /// is set as the viewport's edit drawer.
        /// </summary>
        public virtual void DrawEditingTemp(LcCanvas2d canvas)
        {
        }
    }
}
