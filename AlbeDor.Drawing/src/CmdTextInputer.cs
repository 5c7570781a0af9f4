/*
 * Reads one free-text answer from the user and returns it wrapped in InputText, or null when
 * cancelled. Execute switches the viewport into text-input mode, shows the prompt, attaches the
 * handlers and awaits WaitFinish. The key handlers store the answer in option and call Finish,
 * after which Execute undoes each mode change and builds the result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class CmdTextInputer : Inputer
    {
        /// <summary>
        /// Answer captured by the key handlers; null until Enter or Space is handled, and an empty
        /// string when the user confirms with nothing typed.
        /// </summary>
        private string option;
        public class InputText
        {
            public string ValueX { get; set; }

            public InputText()
            {
            }
            public InputText(string value)
            {
                ValueX = value;
            }
        }
        public CmdTextInputer(IDocumentEditor docEditor) : base(docEditor)
        {

        }

        /// <summary>
        /// Setup and teardown are paired in reverse order (status, alternate command state, tip
        /// label, input system). After every call, cancelled or not, the viewport is left with no
        /// cursor type and without the text-input status.
        /// </summary>
        public async Task<InputText> Execute(string prompt)
        {
            option = null;
            vportRt.CursorType = LcCursorType.InputText;
            vportRt.SetStatus(ViewportStatus.CmdTextInInput, false);
            commandCtrl.SetAlternateCommandState(false);
            DrawingEditControl.AddInputTipLabel(prompt);

            InputSystem.DynamicInput.SetInputEditValue();

            InputSystem.StartInput();
            Reset();
            AttachEvents();
            Prompt(prompt);
            await WaitFinish();
            DrawingEditControl.RemoveInputTipLabel();
            InputSystem.EndInput();
            DetachEvents();
            commandCtrl.SetAlternateCommandState(true);
            vportRt.RemoveStatus(ViewportStatus.CmdTextInInput);
            vportRt.CursorType = LcCursorType.None;
            if (isCancelled)
            {
                return null;
            }
            else
            {
                return new InputText(option);
            }
        }



        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);
            // Enter and Space both confirm; the text is trimmed and the box cleared, so "  abc "
            // yields "abc".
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

        protected override void OnViewportKeyDown(KeyEventRuntime e)
        {
            base.OnViewportKeyDown(e);
            if (e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                // Non-empty command-line text leaves this key to the input box path; otherwise the
                // first dynamic-input box string becomes the answer, or null when there is none.
                if (commandCtrl.GetInputText().Trim().Length > 0)
                {
                    return;
                }
                var results = InputSystem.DynamicInput.GetTextBoxStrings();
                option = results.FirstOrDefault();
                if (option == string.Empty)
                    option = "";
                Finish();
            }
        }
    }
}
