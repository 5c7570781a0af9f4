/*
 * Connects a drawing editor's control to two input paths: dynamic input beside the pointer and
 * command input. The constructor creates both and registers the key and mouse handlers, so the
 * editor control of DrawingEditRuntime must already be an IDrawingEditControl. Keys go to
 * DynamicInput while IsInputing is true and to CommandInput otherwise. Mouse enter, leave and down
 * decide whether the command bar, the floating command box or the drawing canvas gets focus.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using AlbeDor.RenderUtils;

namespace AlbeDor.Drawing
{
    public class InputSystem
    {
        public readonly IDocumentEditor DocumentEditor;
        public DynamicInput DynamicInput {get;set;}
        public CommandInput CommandInput {get;set;}

        /// <summary>
        /// Resolved on every access. It is null when the editor control is not an
        /// IDrawingEditControl, and the constructor dereferences it.
        /// </summary>
        public IDrawingEditControl drawingEditControl => DrawingEditRuntime.EidtorControl as IDrawingEditControl;

        public DrawingEditRuntime DrawingEditRuntime => DocumentEditor as DrawingEditRuntime;
        internal LcDocument LcDocument => DrawingEditRuntime.DocRt.Document;

        public InputSystem(IDocumentEditor docEditor)
        {
            DocumentEditor = docEditor;
            this.DynamicInput = new DynamicInput(this);
            this.CommandInput = new CommandInput(this);

            drawingEditControl.AttachProcessKeyDown(ProcessKeyDown);
            // Only the mouse, key-down and key-press handlers are supplied; the other slots get
            // null.
            drawingEditControl.AttachEvents(null, null, OnMouseEvent, OnKeyDown, null, OnKeyPress, null, null);
        }

        public bool ProcessKeyDown(KeyEventRuntime keyData)
        {
            // Routing is decided again for each key, so a session that starts or ends switches
            // targets at once.
            if (DynamicInput.IsInputing)
            {
                return DynamicInput.ProcessKeyDown(keyData);
            }
            return CommandInput.ProcessKeyDown(keyData);
        }

        /// <summary>
        /// While dynamic input is active, key-down and key-press events do not reach command input.
        /// </summary>
        public void OnKeyDown(KeyEventRuntime e)
        {
            if (!DynamicInput.IsInputing)
            {
                CommandInput.OnKeyDown(e);
            }
        }
        void OnKeyPress(KeyEventRuntime e)
        {
            if (!DynamicInput.IsInputing)
            {
                CommandInput.OnKeyPress(e);
            }
        }
        /// <summary>
        /// Type strings are compared exactly, and any other type is ignored.
        /// </summary>
        public void OnMouseEvent(string type, MouseEventRuntime e)
        {
            if (type == "Move")
            {
                OnMouseMove();
                return;
            }
            if (type == "Enter")
            {
                OnMouseEnter();
                return;
            }
            if (type == "Leave")
            {
                OnMouseLeave();
                return;
            }
            if (type == "Down")
            {
                OnMouseDown(e);
                return;
            }
        }

        public void OnMouseMove() {
          if (DynamicInput.IsInputing)
          {
              DynamicInput.MouseMove();
              // Focus returns to the command bar whenever it holds text, so typing continues
              // there.
              if (CommandInput.CommandBar.GetInputText().Length != 0)
              {
                  CommandInput.CommandBar.SetCommandBarFocus();
              }
          }
        }

        public void OnMouseEnter() {
          // Only the active document's editor reacts to the pointer entering or leaving.
          if (DrawingEditRuntime != DocumentManager.ActiveDocEditor)
            return ;
          if (DynamicInput.IsInputing)
          {
              DynamicInput.MouseEnter();
              if (CommandInput.CommandBar.GetInputText().Length != 0)
              {
                  CommandInput.CommandBar.SetCommandBarFocus();
                  return;
              }
          }
          else
          {
              if (CommandInput.CommandBar.GetInputText().Length != 0)
              {
                  CommandInput.CommandBar.SetCommandBarFocus();
                  return;
              }
              // When the command bar is empty, a visible floating command box gets focus;
              // otherwise the canvas does.
              if (CommandInput.FloatCmdCtrl?.GetTxtInputVisible() == true)
              {
                  CommandInput.FloatCmdCtrl.SetTxtInputFocused();
                  return ;
              }

              drawingEditControl.SetGlControlFocus();
          }
        }

        public void OnMouseLeave() {
          if (DrawingEditRuntime != DocumentManager.ActiveDocEditor)
            return ;
          if (DynamicInput.IsInputing)
          {
            // False from MouseLeave means the boxes were hidden or do not exist, so focus moves to
            // the command bar.
            if (!DynamicInput.MouseLeave())
            {
                CommandInput.CommandBar.SetCommandBarFocus();
                return ;
            }
          }
          else
          {
              if (CommandInput.FloatCmdCtrl != null && CommandInput.FloatCmdCtrl.GetTxtInputVisible())
              {
                  CommandInput.FloatCmdCtrl.SetTxtInputFocused();
                  return ;
              }
              CommandInput.CommandBar.SetCommandBarFocus();
            }
        }

        public void OnMouseDown(MouseEventRuntime e) {
          // A left click gives focus to the canvas.
          if (e.Button == LcMouseButtons.Left)
          {
            drawingEditControl.SetGlControlFocus();
            return ;
          }
          else if (e.Button == LcMouseButtons.Right)
          {
              // A right click runs any pending command text, taken from the command bar first and
              // otherwise from a visible floating box. It then clears or hides that input and sets
              // Cancel on the event.
              if (CommandInput.CommandBar.GetInputText().Length != 0)
              {
                  CommandCenter.ActiveInstance.Execute(CommandInput.CommandBar.GetInputText());
                  CommandInput.CommandBar.SetInputText(string.Empty);
                  e.Cancel = true;
                  return ;
              }
              if (CommandInput.FloatCmdCtrl != null && CommandInput.FloatCmdCtrl.GetTxtInputVisible())
              {
                  CommandCenter.ActiveInstance.Execute(CommandInput.FloatCmdCtrl.GetTextBoxText());
                  CommandInput.FloatCmdCtrl.SetTxtInputVisible(false);
                  e.Cancel = true;
                  return ;
              }
          }
        }
        /// <summary>
        /// Both methods pass straight through to DynamicInput.
        /// </summary>
        public void StartInput()
        {
            DynamicInput.StartInput();
        }
        public void EndInput()
        {
            DynamicInput.EndInput();
        }
    }
}
