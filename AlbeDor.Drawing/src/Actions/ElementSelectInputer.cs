/*
 * Collects elements for a command by mouse, either the one element under a click or the document's
 * rectangle selection after a drag, or takes a typed option from the input box. Execute saves the
 * viewport status, hooks the event handlers and awaits WaitFinish; the handlers end input by
 * calling Finish, after which Execute unhooks everything and restores the saved status. A press
 * hit-tests and marks Status as RectSelect, and the release tells a click from a drag by how far
 * the pointer moved.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions
{
    public class ElementSelectInputer : Inputer
    {
        /// <summary>
        /// The result list: Execute empties it each run, a click adds to it, and a drag replaces it
        /// with the document action's SelectedElements.
        /// </summary>
        private List<LcElement> inputElements;
        /// <summary>
        /// Stays null unless Enter or Space ended input, so the caller can tell a typed option,
        /// even an empty one, from a mouse pick.
        /// </summary>
        private string option = null;
        public ViewportStatus Status { get; set; }
        public Vector2 PerPoint;
        public Vector2 InputP { get => vportRt.PointerMovedWorldPosition; }
        public Vector2 PressedP { get => vportRt.PointerPressedPosition; }
        /// <summary>
        /// World position at the press, compared on release to tell a click from a drag.
        /// </summary>
        public Vector2 FirstPoint;

        public ElementSelectInputer(IDocumentEditor docEditor)
            : base(docEditor)
        {

        }

        public async Task<InputResult> Execute(string prompt)
        {
            // Saved so the viewport status can be put back after input, whatever states the
            // handlers set meanwhile.
            var method = vportRt.Status;
            inputElements = new List<LcElement>();
            option = null;
            commandCtrl.SetAlternateCommandState(false);
            DrawingEditControl.AddInputTipLabel(prompt);
            InputSystem.StartInput();
            Reset();
            AttachEvents();
            Prompt(prompt);

            await WaitFinish();
            DrawingEditControl.RemoveInputTipLabel();
            InputSystem.EndInput();
            DetachEvents();

            commandCtrl.SetAlternateCommandState(true);
            vportRt.SetStatus(method, true);
            // A cancelled run returns only the flag, with no elements or option.
            if (isCancelled)
            {
                return new InputResult() { IsCancelled = true };
            }
            return new InputResult(inputElements, option);
        }

        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            var mousePoint = vportRt.PointerMovedWorldPosition;
            var selectBoxRadius = vportRt.SelectBoxRadiusWcs;
            var result = vportRt.HitSelect(vportRt.ActiveElementSet, mousePoint, selectBoxRadius);
            FirstPoint = vportRt.PointerMovedWorldPosition;
            // Item1 is the element hit; the Contains check keeps the list free of duplicates.
            if (result?.Item1 != null && !inputElements.Contains(result.Item1))
            {
                inputElements.Add(result.Item1);
            }
            // A miss starts a rectangle selection anchored at this press.
            if (result == null)
            {
                vportRt.SetStatus(ViewportStatus.RectSelect, false);
                vportRt.PointerPressedPosition.Copy(e.Location);
                PerPoint = vportRt.PointerMovedWorldPosition;
            }
            // Set on every press, hit or miss, so the following release always passes the check in
            // OnViewportMouseUp.
            Status = ViewportStatus.RectSelect;
        }

        protected override void OnViewportMouseMove(MouseEventRuntime e)
        {
            base.OnViewportMouseMove(e);
            vportRt.CheckStatus(ViewportStatus.RectSelect);
        }

        protected override void OnViewportMouseUp(MouseEventRuntime e)
        {
            if (this.Status != ViewportStatus.RectSelect) return;
            base.OnViewportMouseUp(e);
            // Example: with a select radius of 5 world units, a release 3 units from FirstPoint
            // counts as a click and keeps the list built on the press, while one 12 units away
            // counts as a drag and takes the rectangle's result.
            if (FirstPoint.DistanceTo(vportRt.PointerMovedWorldPosition) < vportRt.SelectBoxRadiusWcs)
            {
                vportRt.RemoveStatus(ViewportStatus.RectSelect);
                commandCtrl.WriteInfo("选择" + inputElements.Count().ToString() + "个");
                Finish();
                this.Status = ViewportStatus.None;
            }
            else
            {
                vportRt.RemoveStatus(ViewportStatus.RectSelect);
                inputElements = docRt.Action.SelectedElements;
                commandCtrl.WriteInfo("鼠标框选找到" + inputElements.Count().ToString() + "个");
                Finish();
                this.Status = ViewportStatus.None;
            }
        }
        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            // Enter or Space ends input with the trimmed box text as the option; a blank box gives
            // an empty string, not null.
            if (e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                var option = commandCtrl.GetInputText().Trim();
                commandCtrl.SetInputText(string.Empty);
                this.option = option;
                if (this.option == string.Empty)
                {
                    this.option = "";
                }
                Finish();
            }
        }
    }
}
