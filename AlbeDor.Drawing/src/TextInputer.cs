/*
 * Captures one text-editing event: a left-button press and release, which can be a click or a
 * dragged rectangle, or a single key. Execute clears the result, attaches events without showing a
 * prompt, awaits Finish, and returns the point, the option, Extent and EndPoint. A left press
 * records the point, replaced by the current snap point when there is one, into PrePoints and
 * SnapPrePoint, and enters RectSelect. The matching release finishes the input with its position
 * as EndPoint. A key finishes the input with an option string built from the key.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlbeDor.Drawing
{
    public class TextInputer: Inputer
    {
        /// <summary>
        /// Falls back to the live pointer position until a press has been recorded.
        /// </summary>
        public Vector2 InputP { get { return inputp ?? vportRt.PointerMovedWorldPosition; } }
        private Vector2 inputp;
        private Vector2 extInputp;
        private string option;
        private List<Vector2> PrePoints;
        private LcDocument lcDocument;
        private Vector2 endPoint; //矩形选择单行文本的右下点
        private Vector2 downPoint;
        /// <summary>
        /// Set to RectSelect by a left press, so a mouse up without a prior press in this input is
        /// ignored.
        /// </summary>
        private ViewportStatus Status { get; set; }
        public TextInputer(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docEditor.DocRt.Document;
            PrePoints = new List<Vector2>();
        }
        public async Task<InputResult> Execute()
        {
            inputp = null;
            option = null;
            endPoint = null;
            Reset();
            AttachEvents();
            await WaitFinish();
            DetachEvents();
            if (isCancelled)
                return new InputResult() { IsCancelled = true };

            return new InputResult(inputp, option) { Extent = extInputp,EndPoint = endPoint };
        }
        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            if (e.Button == LcMouseButtons.Left)
            {
                inputp = vportRt.PointerMovedWorldPosition;
                downPoint = inputp;
                // With an active snap, extInputp keeps the raw pointer and inputp takes the snap
                // point; downPoint always holds the raw pointer.
                if (vportRt.SnapRt?.Current != null)
                {
                    extInputp = inputp;
                    inputp = vportRt.SnapRt.Current.SnapPoint;
                }
                PrePoints.Add(inputp);
                lcDocument.SnapPrePoint = inputp;
                commandCtrl.WriteInfo(commandCtrl.GetPrompt());
                Status = ViewportStatus.RectSelect;
            }
        }
        protected override void OnViewportMouseMove(MouseEventRuntime e)
        {
            base.OnViewportMouseMove(e);
        }

        protected override void OnViewportMouseUp(MouseEventRuntime e)
        {
            if (Status == ViewportStatus.RectSelect)
            {
                base.OnViewportMouseUp(e);
                endPoint = vportRt.PointerMovedWorldPosition;
                // A release at the press point returns EndPoint as null, so a plain click gives no
                // rectangle corner.
                if (endPoint == downPoint) endPoint = null;
                Finish();
                // Status goes back to None after Finish, so a later release does nothing until
                // another press.
                Status = ViewportStatus.None;
            }

        }
        protected override void OnViewportKeyDown(KeyEventRuntime e)
        {
            base.OnViewportKeyDown(e);
            if (e.KeyCode == (int)KeyCode.VK_LEFT || e.KeyCode == (int)KeyCode.VK_RIGHT ||
                e.KeyCode == (int)KeyCode.VK_UP || e.KeyCode == (int)KeyCode.VK_DOWN ||
                e.KeyCode == (int)KeyCode.VK_BACK || e.KeyCode == (int)KeyCode.VK_DELETE || e.KeyCode == (int)KeyCode.VK_RETURN || e.KeyCode == (int)KeyCode.VK_SPACE)
            {
                // Arrow keys, Backspace, Delete, Enter and Space return the numeric key code
                // followed by "KEY" as option.
                option = e.KeyCode + "KEY";
                Finish();
            }
            else if (e.KeyCode >= 500) //中文编码起始 500
            {
                if (option != null)
                {
                    // The key code is turned straight into a char and appended to existing option
                    // text, or starts the option when it is empty.
                    option += Convert.ToChar(e.KeyCode).ToString();
                }
                else
                {
                    option = (Convert.ToChar(e.KeyCode).ToString());
                }
                Finish();
            }
            else if ((e.KeyCode >= (int)KeyCode.VK_A && e.KeyCode <= (int)KeyCode.VK_Z) ||
                (e.KeyCode >= 'a' && e.KeyCode <= 'z') ||
                (e.KeyCode >= '0' && e.KeyCode <= (int)KeyCode.VK_9) ||
                (e.KeyCode >= (int)KeyCode.VK_OEM_1 && e.KeyCode <= (int)KeyCode.VK_OEM_3) ||
                (e.KeyCode >= (int)KeyCode.VK_OEM_4 && e.KeyCode <= (int)KeyCode.VK_OEM_7))
            {
                option = e.KeyChar.ToString();
                Finish();
            }
        }
    }
}
