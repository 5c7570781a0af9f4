/*
 * Base for interactive inputers that turn viewport mouse events and command-line keys into one
 * awaited answer. A subclass's Execute calls Reset, AttachEvents and Prompt, then awaits
 * WaitFinish, which blocks a thread-pool task on stopEvent. Its overridden handlers store the
 * answer and call Finish, or Escape calls Cancel. Either sets the event, so Execute resumes,
 * detaches and builds its result, while isCancelled and isInputed record how the wait ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class Inputer
    {
        /// <summary>
        /// Manual-reset event that releases WaitFinish; created unsignaled and reset at the start
        /// of every wait.
        /// </summary>
        protected ManualResetEvent stopEvent;
        protected bool isInputed;

        /// <summary>
        /// Public and kept between calls, so Reset must run before each wait.
        /// </summary>
        public bool isCancelled;

        protected DocumentRuntime docRt;
        protected ViewportRuntime vportRt;
        protected IDocumentEditor docEditor;
        protected ICommandControl commandCtrl;

        public IDrawingEditControl DrawingEditControl { get; set; }
        public InputSystem InputSystem { get; set; }
        /// <summary>
        /// docEditor must be a DrawingEditRuntime whose editor control is an IDrawingEditControl;
        /// any leftover input tip label is removed here.
        /// </summary>
        protected Inputer(IDocumentEditor docEditor)
        {
            this.docEditor = docEditor;
            docRt = docEditor.DocRt;
            vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
            commandCtrl = vportRt.CommandCenter.Commander;

            DrawingEditControl = docEditor.EidtorControl as IDrawingEditControl;
            DrawingEditControl.RemoveInputTipLabel();

            InputSystem = (docEditor as DrawingEditRuntime).InputSystem;
            stopEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Registers this inputer with the viewport mouse and key events, the editor's key
        /// processing and the command input box, and adds it to vportRt.Inputers. DetachEvents
        /// removes the same handlers, so the two calls must be paired.
        /// </summary>
        protected void AttachEvents()
        {
            vportRt.Control.AttachEvents(null, null, OnViewportMouseEvent, OnViewportKeyDown, null, null, null, null);

            ((vportRt.DocEditor as DrawingEditRuntime).EidtorControl as IDrawingEditControl).AttachProcessKeyDown(OnEditorProcessKeyDown);
            commandCtrl.AttachInputEvent(OnInputBoxKeyDown, OnInputBoxKeyUp, OnInputGotFocus, OnInputLossFocus);

            vportRt.Inputers.Add(this);

        }
        protected void DetachEvents()
        {
            vportRt.Control.DetachEvents(null, null, OnViewportMouseEvent, OnViewportKeyDown, null, null, null, null);

            ((vportRt.DocEditor as DrawingEditRuntime).EidtorControl as IDrawingEditControl).DetachProcessKeyDown(OnEditorProcessKeyDown);
            commandCtrl.DetachInputEvent(OnInputBoxKeyDown, OnInputBoxKeyUp, OnInputGotFocus, OnInputLossFocus);

            vportRt.Inputers.Remove(this);
        }


        public virtual bool OnEditorProcessKeyDown(KeyEventRuntime keyEventRuntime)
        {
            return false;
        }

        /// <summary>
        /// Routes by event type name; any other name is ignored.
        /// </summary>
        protected virtual void OnViewportMouseEvent(string type, MouseEventRuntime e)
        {
            if (type == ("Down"))
            {
                OnViewportMouseDown(e);
            }
            else if (type == ("Move"))
            {
                OnViewportMouseMove(e);
            }
            else if (type == ("Up"))
            {
                OnViewportMouseUp(e);
            }
            else if (type == ("Wheel"))
            {
                OnViewportMouseWheel(e);
            }
            else if (type == ("HoverStart"))
            {
                OnViewportMouseHoverStart(e);
            }
            else if (type == ("HoverEnd"))
            {
                OnViewportMouseHoverEnd(e);
            }
        }
        protected virtual void OnViewportMouseHoverStart(MouseEventRuntime e)
        {

        }
        protected virtual void OnViewportMouseHoverEnd(MouseEventRuntime e)
        {

        }
        protected virtual void OnViewportMouseDown(MouseEventRuntime e)
        {

        }

        protected virtual void OnViewportMouseMove(MouseEventRuntime e)
        {

        }

        protected virtual void OnViewportMouseUp(MouseEventRuntime e)
        {

        }

        protected virtual void OnViewportMouseWheel(MouseEventRuntime e)
        {

        }
        protected virtual void OnViewportKeyDown(KeyEventRuntime e)
        {
            // Escape, Enter and Space in the viewport are forwarded to the input box handler
            // unless the modifier is exactly Control, so these keys act the same in both places.
            // Only the key code and modifiers are copied into the new event.
            if (e.KeyCode == (int)LcKey.Escape || e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                if (e.KeyModifiers != LcKeyModifiers.Control)
                {
                    OnInputBoxKeyDown(new KeyEventRuntime() { KeyCode = e.KeyCode, KeyModifiers = e.KeyModifiers });
                }
            }
        }

        protected virtual void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            // Escape cancels, while Enter and Space echo the prompt and typed text to the command
            // log. Subclasses call this first, so the echo sees the text before they clear it.
            if (e.KeyCode == (int)LcKey.Escape)
            {
                Cancel();
            }
            else if (e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                string input = commandCtrl.GetInputText().Trim();
                string prompt = commandCtrl.GetPrompt().Trim();
                WriteInfo(prompt, input, "");
            }
        }

        protected virtual void OnInputBoxKeyUp(KeyEventRuntime e)
        {

        }
        public virtual void OnInputGotFocus(ICommandControl control, EventArgs args)
        {

        }
        public virtual void OnInputLossFocus(ICommandControl control, EventArgs args)
        {

        }
        /// <summary>
        /// Finish or Cancel must come after this call starts, since the event is reset here first.
        /// The blocking wait runs on a pool thread so the awaiting caller is not blocked.
        /// </summary>
        protected async Task WaitFinish()
        {
            stopEvent.Reset();
            await Task.Run(() =>
            {
                stopEvent.WaitOne();
            });
        }

        /// <summary>
        /// Marks success and removes the prompt before releasing the waiter; Cancel differs only in
        /// setting isCancelled instead.
        /// </summary>
        protected void Finish()
        {
            isInputed = true;
            commandCtrl.DeletePrompt();
            stopEvent.Set();
        }

        public void Cancel()
        {
            isCancelled = true;
            commandCtrl.DeletePrompt();
            stopEvent.Set();
        }

        /// <summary>
        /// Splits a prompt into the text before '[' and the options inside the brackets. For "Pick
        /// [Undo(U)Exit(E)]:" the prefix is "Pick " and the options are "Undo(U)" and "Exit(E)".
        /// The brackets and any text after ']' are dropped from the prefix, but the full prompt is
        /// still passed on. Without '[' the whole prompt is the prefix and options is null.
        /// </summary>
        public void Prompt(string prompt)
        {
            var p = prompt;
            StringBuilder resultStrB = new StringBuilder();
            List<string> options = new List<string>();
            if (prompt.Contains('['))
            {
                bool isPrompt = false;
                bool isbracket = true;
                StringBuilder optionStrB = new StringBuilder();
                foreach (char c in prompt)
                {
                    if (c == ']')
                        break;
                    if (isPrompt)
                        optionStrB.Append(c);
                    // The order matters: '[' itself goes into neither buffer, because isPrompt is
                    // still false when it is checked and isbracket is switched off before the
                    // prefix test.
                    if (c == '[')
                    {
                        isPrompt = true;
                        isbracket = false;
                    }
                    if (isbracket)
                    {
                        resultStrB.Append(c);
                    }
                }
                string bracketcontents = optionStrB.ToString();
                bracketcontents = bracketcontents.Trim();
                // Splitting after each ')' keeps each closing parenthesis with its option, and a
                // space between options stays as a leading space, as in " Exit(E)". The loop stops
                // at the first empty piece, which the final ')' produces.
                foreach (var op in Regex.Split(bracketcontents, "(?<=\\))"))
                {
                    if (op == "")
                        break;
                    options.Add(op);
                }
            }
            else
            {
                foreach (char c in prompt)
                {
                    resultStrB.Append(c);
                }
                options = null;
            }

            string prefix = resultStrB.ToString();

            commandCtrl.Prompt(p, prefix, options);
        }

        /// <summary>
        /// Joins the parts with no separator.
        /// </summary>
        public void WriteInfo(string prompt, string input = "", string result = "")
        {
            commandCtrl.WriteInfo(prompt + input + result);
        }

        /// <summary>
        /// Clears both outcome flags; must run before each wait.
        /// </summary>
        public void Reset()
        {
            isCancelled = false;
            isInputed = false;
        }
    }
}
