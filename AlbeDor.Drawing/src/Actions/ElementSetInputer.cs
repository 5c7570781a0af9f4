/*
 * Collects elements for a command with one click on an element or with a rectangle opened by one
 * press and closed by the next, or takes a typed option from the input box. Execute runs the same
 * setup and teardown as the select inputer, and also installs a fresh SnapRuntime on the viewport
 * for the run and clears it afterwards. A hit finishes input on the press itself, a miss opens a
 * rectangle, and the release only passes the event on while a rectangle is open. The result
 * carries elements and option, with IsCancelled copied from the base flag.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions
{
    public class ElementSetInputer : Inputer
    {
        private List<LcElement> inputElements;
        private string option = null;
        public ViewportStatus Status { get; set; }
        public Vector2 PerPoint;
        public Vector2 InputP { get => vportRt.PointerMovedWorldPosition; }
        public Vector2 PressedP { get => vportRt.PointerPressedPosition; }

        public ElementSetInputer(IDocumentEditor docEditor)
            : base(docEditor)
        {

        }

        public async Task<InputResult> Execute(string prompt)
        {
            // Restored at the end so viewport states set during input do not outlive it.
            var method = vportRt.Status;
            inputElements = new List<LcElement>();
            option = null;
            commandCtrl.SetAlternateCommandState(false);
            DrawingEditControl.AddInputTipLabel(prompt);
            InputSystem.StartInput();
            Reset();
            AttachEvents();
            vportRt.SnapRt = new SnapRuntime(vportRt);
            Prompt(prompt);

            await WaitFinish();
            DrawingEditControl.RemoveInputTipLabel();
            InputSystem.EndInput();
            DetachEvents();
            vportRt.SnapRt = null;
            commandCtrl.SetAlternateCommandState(true);
            vportRt.SetStatus(method, true);
            // Elements and option are returned even when cancelled, so callers must check
            // IsCancelled.
            return new InputResult(inputElements, option) { IsCancelled = isCancelled };
        }

        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            // A second press while a rectangle is open closes it and returns the document action's
            // SelectedElements as the whole result.
            if (Status.HasFlag(ViewportStatus.RectSelect))
            {
                vportRt.RemoveStatus(ViewportStatus.RectSelect);
                inputElements = docRt.Action.SelectedElements;
                commandCtrl.WriteInfo("鼠标框选找到" + inputElements.Count().ToString() + "个");
                Finish();
                this.Status = ViewportStatus.None;
                return;
            }
            var mousePoint = vportRt.PointerMovedWorldPosition;
            var selectBoxRadius = vportRt.SelectBoxRadiusWcs;
            var result = vportRt.HitSelect(vportRt.ActiveElementSet, mousePoint, selectBoxRadius);
                // A hit adds the element if it is new and ends input at once.
                if (result?.Item1 != null)
                {
                    if (!inputElements.Contains(result.Item1))
                    {
                        inputElements.Add(result.Item1);
                    }
                    Finish();
                    this.Status = ViewportStatus.None;
                    return;
                }
            // Only a null result opens a rectangle; a result whose Item1 is null falls through and
            // just sets Status.
            if (result == null)
            {
                vportRt.StartRectSelect();
                PerPoint = vportRt.PointerMovedWorldPosition;
            }
            // Status is set when no hit has finished input, so the next press sees RectSelect
            // unless Status is changed.
            Status = ViewportStatus.RectSelect;
        }

        protected override void OnViewportMouseMove(MouseEventRuntime e)
        {
            base.OnViewportMouseMove(e);
            vportRt.CheckStatus(ViewportStatus.RectSelect);
        }

        protected override void OnViewportMouseUp(MouseEventRuntime e)
        {
            // The release never finishes input here; the rectangle is closed by the next press.
            if (this.Status != ViewportStatus.RectSelect) return;
            base.OnViewportMouseUp(e);
        }
        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            // Enter or Space ends input with the trimmed box text as the option; a blank box gives
            // an empty string rather than null.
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
