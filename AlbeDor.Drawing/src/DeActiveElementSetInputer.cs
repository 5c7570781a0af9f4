/*
 * Lets the user pick elements from the viewport's deactive element set, either by clicking one or
 * by dragging a rectangle. Execute saves the viewport status and grip flag, turns grips off,
 * awaits the pick, then restores both. A mouse down that hits nothing sets Status to RectSelect so
 * that the following mouse up performs the rectangle pick; a hit finishes at once. Picked elements
 * are also selected through docRt.Action and gathered into inputElements, which becomes the result
 * value.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib; 
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlbeDor.Drawing
{
    public class DeActiveElementSetInputer : Inputer
    {
        /// <summary>
        /// Fresh list per Execute call; click and rectangle picks both add to it, and it is
        /// returned even when empty or cancelled.
        /// </summary>
        private List<LcElement> inputElements;
        private string option;
        public Vector2 InputP { get { return vportRt.PointerMovedWorldPosition; } }
        public Vector2 PressedP { get { return  vportRt.PointerPressedPosition; } }

        public Vector2 PerPoint;
        /// <summary>
        /// Local pick phase, separate from vportRt.Status: RectSelect between a missed click and
        /// its mouse up, None after a finished pick.
        /// </summary>
        public ViewportStatus Status  { get; set; }
        public DeActiveElementSetInputer(IDocumentEditor docEditor) : base(docEditor)
        {

        }

        /// <summary>
        /// 拾取编辑器deactiveElementsets中的图元，和ElementInput一样，只不过处于编辑器里，不在事务机制中
        /// </summary>
        /// <param name="prompt"></param>
        /// <returns></returns>
        public async Task<InputResult> Execute(string prompt)
        {
            ViewportStatus status = vportRt.Status;
            bool isGrip = vportRt.IsGetGrip;

            inputElements = new List<LcElement>();
            option = null;
            commandCtrl.SetAlternateCommandState(false);
            DrawingEditControl.AddInputTipLabel(prompt);

            InputSystem.StartInput();
            vportRt.IsGetGrip = false;

            Reset();
            AttachEvents();
            Prompt(prompt);
            await WaitFinish();
            DrawingEditControl.RemoveInputTipLabel();
            InputSystem.EndInput();
            DetachEvents();

            commandCtrl.SetAlternateCommandState(true);

            vportRt.SetStatus(status, true);
            vportRt.IsGetGrip = isGrip;

            // Cancellation is reported through IsCancelled rather than a null result, so callers
            // must check the flag.
            return new InputResult(inputElements, option) { IsCancelled = isCancelled };

        }




        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            Vector2 hitPoint = vportRt.ConvertScrToWcs(vportRt.PointerPressedPosition);
            if (hitPoint == null)
                return;
            // Hit test runs against DeactiveElementSet with the world-space select radius; a null
            // tuple means nothing lies under the cursor.
            double selectSize = vportRt.SelectBoxRadiusWcs;

            Tuple<LcElement, bool> Elementtuple = vportRt.HitSelect(vportRt.DeactiveElementSet, hitPoint, selectSize);
            if (Elementtuple == null)
            {
                Status = ViewportStatus.RectSelect;
                vportRt.SetStatus(ViewportStatus.ElementInInput, false);
                return;
            }

            // A hit on an unselectable element ends the handler without finishing or entering
            // RectSelect, so the wait continues.
            if (!Elementtuple.Item1.GetSelectable())
                return;

            //如果是LcGroup  则选中成员图元,如果不是LcGroup  进行集合  Add(SelectEle)
            if (Elementtuple.Item1 is LcGroup )
            {
                // With group bounding boxes disabled, the group's member elements are selected and
                // returned instead of the group itself.
                if (!ViewportRuntime.EnableGroupBoundingBox)
                {
                    docRt.Action.SelectElements(docEditor, vportRt.GetLcGroupElements(Elementtuple.Item1 as LcGroup));
                    inputElements.AddRange(vportRt.GetLcGroupElements(Elementtuple.Item1 as LcGroup));
                }
                else
                {
                    docRt.Action.SelectElements(docEditor, new List<LcElement> { Elementtuple.Item1 });
                    inputElements.Add(Elementtuple.Item1);
                }
            }
            else
            {
                docRt.Action.SelectElements(docEditor, new List<LcElement> { Elementtuple.Item1 });
                inputElements.Add(Elementtuple.Item1);
            }
            Finish();
            Status = ViewportStatus.None;
        }

        protected override void OnViewportMouseUp(MouseEventRuntime e)
        {
            // Only a mouse up that follows a missed click picks by rectangle; any other mouse up
            // is ignored.
            if (Status != ViewportStatus.RectSelect)
                return;

            base.OnViewportMouseUp(e);
            Vector2 p1 = vportRt.PointerPressedWorldPostion;
            Vector2 p2 = vportRt.PointerReleasedWorldPosition;
            // A press and release at the same world point is not a drag, so no rectangle is formed
            // and Status stays RectSelect.
            if (p1 == p2)
                return;

            p1 = vportRt.ConvertWcsToSrc(p1);
            p2 = vportRt.ConvertWcsToSrc(p2);
           
            
            // The rectangle is built in screen coordinates; the last argument tells RectSelects
            // whether the drag went rightwards.
            Box2 rect = new Box2().SetFromPoints(new[] { p1, p2 });
            List<LcElement> selectedElements = vportRt
                .RectSelects(vportRt.DeactiveElementSet, rect, p2.X > p1.X)
                .FindAll(i => !i.IsSelected && i.GetSelectable());
            docRt.Action.SelectElements(docEditor, selectedElements);
            inputElements.AddRange(selectedElements);
            Finish();
            Status = ViewportStatus.None;
        }



        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            if (e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                string result1 = commandCtrl.GetInputText().Trim();
                commandCtrl.SetInputText(string.Empty);
                option = result1;
                if (option == string.Empty)
                    option = "";
                Finish();
            }
        }

    }
}
