/*
 * Waits for one click or one typed entry and returns the element found there, if any. Execute
 * clears the previous result and resets the base Inputer. It then attaches events, shows the
 * prompt, awaits until a handler calls Finish, and detaches. A click hit-tests the active element
 * set at the pointer using the viewport's world-space select radius. A click that hits nothing
 * still ends the wait with a null element. A cancelled wait returns null rather than a cancelled
 * InputResult.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Threading.Tasks;

namespace AlbeDor.Drawing
{  
    /// <summary>
    /// 鼠标点击输入元素的控制(只输入一次)
    /// </summary>
    public class MouseClickElementInputerOnce : Inputer
    {
        private LcElement inputElement;
        /// <summary>
        /// Falls back to the live pointer position until a click has been recorded.
        /// </summary>
        public Vector2 InputP { get { return inputp ?? vportRt.PointerMovedWorldPosition; } }
        private Vector2 inputp;
        private string option;
        private ElementCollection Elements;
        private Matrix3 Matrix;
        private LcDocument lcDocument;
        public MouseClickElementInputerOnce(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docEditor.DocRt.Document;
        }
        /// <summary>
        /// Fields are cleared before Reset and AttachEvents so a previous run's element or option
        /// cannot leak into this one.
        /// </summary>
        public async Task<InputResult> Execute(string prompt)
        {
            inputp = null;
            option = null;
            inputElement = null;
            Reset();
            AttachEvents();
            Prompt(prompt);
            await WaitFinish();
            DetachEvents();
            if (isCancelled)
                return null;
            return new InputResult(inputElement, option);
        }

        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            // Records the click position so InputP stops following the pointer.
            inputp = vportRt.PointerMovedWorldPosition;
            Vector2 clickPoint = vportRt.PointerMovedWorldPosition;
            LcElement nele = InputUtils.ElementsClickSelect(vportRt.ActiveElementSet.Elements, clickPoint, vportRt.SelectBoxRadiusWcs);
            // Hit or miss, the click finishes the input, and only a hit echoes the prompt to the
            // command bar.
            if (nele != null)
            {
                inputElement = nele;
                commandCtrl.WriteInfo(commandCtrl.GetPrompt());
                Finish();
            }
            else
            {
                inputElement = null;
                Finish();
            }
        }

        /// <summary>
        /// 命令行中输入
        /// </summary>
        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            if (e.KeyCode == (int)KeyCode.VK_RETURN || e.KeyCode == (int)KeyCode.VK_SPACE)
            {
                // The trimmed text is always kept as option, even when it parses as a coordinate,
                // and the bar is emptied.
                string txt = commandCtrl.GetInputText();
                txt = txt.Trim();
                commandCtrl.SetInputText(string.Empty);
                option = txt;
                if (InputUtils.ParsePoint(option) != null)
                {
                    // A typed coordinate is hit-tested like a click, with the same world-space
                    // selection radius. On a miss the element stays null.
                    LcElement nele = InputUtils.ElementsClickSelect(vportRt.ActiveElementSet.Elements, InputUtils.ParsePoint(option), vportRt.SelectBoxRadiusWcs);
                    if (nele != null)
                    {
                        inputElement = nele;
                    }
                }
                // Any Enter or Space finishes the input, whether or not an element was found.
                Finish();
            }
        }
    }
}
