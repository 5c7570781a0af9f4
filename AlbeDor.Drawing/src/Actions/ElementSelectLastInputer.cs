/*
 * Collects a rectangular area, or a typed option, from the viewport and returns it in an
 * InputResult. Execute saves the viewport status, turns alternate commands off, shows the prompt,
 * starts input and attaches events, then awaits Finish and tears these down in reverse before
 * restoring the status. A press records FirstPoint and, on a miss, starts box selection. A release
 * then finishes with a box, while Enter or Space finishes with the typed text. The handlers share
 * Status, FirstPoint and the box field, and a release acts only after a press has set Status to
 * RectSelect.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Threading.Tasks;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Like ElementSelectInputer, but returns the picked area as a box instead of elements.
    /// </summary>
    public class ElementSelectLastInputer : Inputer
    {
        /// <summary>
        /// Holds the result box despite its name. Execute does not reset it, so a result finished
        /// by typing carries whatever box the field last held.
        /// </summary>
        private Box2 inputElements;
        private string option = null;
        public ViewportStatus Status { get; set; }
        public Vector2 PerPoint;
        public Vector2 InputP { get => vportRt.PointerMovedWorldPosition; }
        public Vector2 PressedP { get => vportRt.PointerPressedPosition; }
        public Vector2 FirstPoint;

        public ElementSelectLastInputer(IDocumentEditor docEditor)
            : base(docEditor)
        {

        }

        public async Task<InputResult> Execute(string prompt)
        {
            // Restored after the wait with SetStatus(method, true), undoing any RectSelect status
            // the press left behind.
            var method = vportRt.Status;
            option = null;
            commandCtrl.SetAlternateCommandState(false);
            DrawingEditControl.AddInputTipLabel(prompt);
            InputSystem.StartInput();
            Reset();
            AttachEvents();
            Prompt(prompt);

            // Resumes once a release or Enter/Space calls Finish, or once input is cancelled.
            await WaitFinish();
            DrawingEditControl.RemoveInputTipLabel();
            InputSystem.EndInput();
            DetachEvents();

            commandCtrl.SetAlternateCommandState(true);
            vportRt.SetStatus(method, true);
            // A cancelled input returns neither the box nor the option.
            if (isCancelled)
            {
                return new InputResult() { IsCancelled = true };
            }
            return new InputResult(inputElements, option);
        }

        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            // The box is reset on every press, so only the last press and release decide the
            // result.
            inputElements = new Box2(default, default);
            var mousePoint = vportRt.PointerMovedWorldPosition;
            var selectBoxRadius = vportRt.SelectBoxRadiusWcs;
            var result = vportRt.HitSelect(vportRt.ActiveElementSet, mousePoint, selectBoxRadius);
            FirstPoint = vportRt.PointerMovedWorldPosition;
            // On a hit the viewport is not put into RectSelect, but Status below is still set, so
            // the release is handled either way.
            if (result == null)
            {
                vportRt.SetStatus(ViewportStatus.RectSelect, false);
                // This copies the screen location from the event, while FirstPoint above holds the
                // world position.
                vportRt.PointerPressedPosition.Copy(e.Location);
                PerPoint = vportRt.PointerMovedWorldPosition;
            }
            // Set on every press; the release resets it to None after finishing, so a second
            // release without a press is ignored.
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
            // A release near the press gives a square centred on the pointer, with side twice the
            // select radius; radius 5 at (10,10) gives a box from (5,5), 10 by 10.
            if (FirstPoint.DistanceTo(vportRt.PointerMovedWorldPosition) < vportRt.SelectBoxRadiusWcs)
            {
                vportRt.RemoveStatus(ViewportStatus.RectSelect);
                var mousePoint = vportRt.PointerMovedWorldPosition;
                var selectBoxRadius = vportRt.SelectBoxRadiusWcs;
                var box = new Box2(new Vector2(mousePoint.X - selectBoxRadius, mousePoint.Y - selectBoxRadius),
                                             selectBoxRadius * 2, selectBoxRadius * 2);
                inputElements = box;
                Finish();
                this.Status = ViewportStatus.None;
            }
            else
            {
                vportRt.RemoveStatus(ViewportStatus.RectSelect);
                var elemens = docRt.Action.SelectedElements;
                // A drag gives the box spanned by the world press and release points, whichever
                // order they come in.
                var box = new Box2(default, default).SetFromPoints(new Vector2[] { vportRt.PointerPressedWorldPostion, vportRt.PointerReleasedWorldPosition });
                inputElements = box;
                Finish();
                this.Status = ViewportStatus.None;
            }
        }
        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            // The trimmed text becomes the option and the input box is cleared. The box field is
            // returned alongside it.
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
