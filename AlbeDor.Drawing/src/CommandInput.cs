/*
 * Routes keyboard input from the floating command box and the drawing canvas to the command
 * system. The constructor gets the edit control and command bar from the InputSystem. It then
 * subscribes to the floating box's key and text events, so the box shows its suggestion list and
 * holds focus while it has non-blank text, and hands focus back to the canvas otherwise. Enter or
 * Space in the box runs a command through CommandCenter.ActiveInstance and echoes it to the
 * command bar, and Escape echoes a cancel note and hides the box. On the canvas, OnKeyPress opens
 * the box at the mouse, and OnKeyDown repeats the last command or toggles ortho and object snap.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Linq;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 命令接口
    /// </summary>
    public class CommandInput
    {
        public ICommandControl CommandBar { get; set; }
        public DrawingEditRuntime DrawingEditRuntime { get; set; }
        public IDrawingEditControl DrawingEditControl { get; set; }
        /// <summary>
        /// 标记的宽度
        /// </summary>
        public double TipLabelWidth
        {
            // Asked of the edit control on every read; nothing is cached.
            get { return DrawingEditControl.GetInputTipLabelWidth(); }
        }
        /// <summary>
        /// 鼠标屏幕点
        /// </summary>
        public Vector2 MouseSrcPoint
        {
            // Last pointer-move position of whichever viewport is active at the moment of reading,
            // in screen coordinates.
            get { return ViewportRuntime.PointerMovedScrPosition; }
        }
        /// <summary>
        /// 鼠标世界点
        /// </summary>
        public Vector2 MouseWcsPoint
        {
            get { return ViewportRuntime.PointerMovedWorldPosition; }
        }
        /// <summary>
        /// 前一个输入点
        /// </summary>
        public Vector2 PrePoint
        {
            // Reads the document's snap previous point, which the point inputers update after each
            // accepted point.
            get { return LcDocument.SnapPrePoint; }
        }
        /// <summary>
        /// Not assigned by the constructor, so it must be set before PrePoint is read.
        /// </summary>
        public AlbeDor.Core.LcDocument LcDocument { get; set; }
        internal InputSystem InputSystem{ get; set; }
        internal IFloatCmdCtrl FloatCmdCtrl
        {
            // Null when the edit control has no floating command box; the constructor, OnKeyDown
            // and OnKeyPress check for that before using it.
            get { return DrawingEditControl.FloatCmdCtrl; }
        }

        internal ViewportRuntime ViewportRuntime
        {
            // Resolved on every access, so it always follows the currently active viewport.
            get { return InputSystem.DrawingEditRuntime.ActiveViewportRt; }
        }

        #region 键盘事件
        public CommandInput(InputSystem inputSystem)
        {
            InputSystem = inputSystem;
            DrawingEditControl = inputSystem.drawingEditControl;
            // The command bar is fetched once here; later reads of history and input text all go
            // to this instance.
            CommandBar = inputSystem.drawingEditControl.GetCommandBar();

            if (FloatCmdCtrl != null)
            {
                FloatCmdCtrl.KeyDown += TxtNearInput_KeyDown;
                FloatCmdCtrl.KeyPress += FloatCmdCtrl_KeyPress;
                // Text that is empty or only whitespace hides the suggestion list and the box and
                // gives focus back to the canvas; any other text shows both and keeps focus in the
                // box.
                FloatCmdCtrl.TextChange += (string txt) =>
                {
                    if (txt.Length == 0 || txt.Trim().Length == 0)
                    {
                        txt = "";
                        FloatCmdCtrl.SetCommandAssociateVisible(false);
                        FloatCmdCtrl.SetTxtInputVisible(false);
                        DrawingEditControl.SetGlControlFocus();
                    }
                    else
                    {
                        FloatCmdCtrl.SetCommandAssociateVisible(true);
                        FloatCmdCtrl.SetTxtInputVisible(true);
                        FloatCmdCtrl.SetTxtInputFocused();
                    }
                };
            }
        }

        private void FloatCmdCtrl_KeyPress(KeyEventRuntime obj)
        {

        }

        /// <summary>
        /// Only Enter, Escape and Space are acted on. Escape cancels at once. For Enter or Space
        /// with text present, a non-empty suggestion list wins: the selected suggestion from
        /// GetCurrCmd runs instead of the typed text, so typing "l" with "LINE" selected runs LINE.
        /// With an empty box the key is only marked Handled.
        /// </summary>
        private void TxtNearInput_KeyDown(KeyEventRuntime e)
        {
            if (e.Key == LcKey.Enter || e.Key == LcKey.Escape || e.Key == LcKey.Space)
            {
                if (e.Key == LcKey.Escape)
                {
                    DoEscape();
                    return;
                }
                if (!string.IsNullOrEmpty(FloatCmdCtrl.GetTextBoxText())&&FloatCmdCtrl != null)
                {
                    if(FloatCmdCtrl.GetCommandAssociateItems().Length  != 0)
                    {
                        string cmdText = FloatCmdCtrl.GetCurrCmd();
                        CommandCenter.ActiveInstance.Execute(cmdText);
                    }
                    else
                        CommandCenter.ActiveInstance.Execute(FloatCmdCtrl.GetTextBoxText());
                    // Echo and clear happen after Execute, so the echo still shows the text the
                    // user typed.
                    DoEnterSpace();
                }
                else
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Always reports true without looking at the key.
        /// </summary>
        public bool ProcessKeyDown(KeyEventRuntime e)
        {
            return true;
        }

        /// <summary>
        /// True for Control, for Alt, or for any key while Shift is held; false for a null event.
        /// </summary>
        private bool IsModifierKey(KeyEventRuntime e)
        {
            return e != null && (e.Key == LcKey.Control || e.Key == LcKey.Alt || e.Shift);
        }
        public void OnKeyDown(KeyEventRuntime e)
        {
            // Space or Enter on the canvas repeats the newest command bar history entry. This
            // happens only when the floating box is absent or hidden, no command is in progress
            // and the history is not empty, and the method then returns without checking function
            // keys.
            if (e.Key == LcKey.Space || e.Key == LcKey.Enter )
            {
                if (FloatCmdCtrl == null || !FloatCmdCtrl.GetTxtInputVisible())
                {
                    if (InputSystem.DrawingEditRuntime.CommandCenter.InAction == false
                        && CommandBar.GetCmdHistory().Count > 0)
                    {
                        CommandCenter.ActiveInstance.Execute(CommandBar.GetCmdHistory().Last());
                        return;
                    }
                }
            }
            // Within F1 to F12, only F8 and F9 have any effect here.
            if (e.KeyCode >= (int)KeyCode.VK_F1 && e.KeyCode <= (int)KeyCode.VK_F12)
            {
                if (e.KeyCode == (int)KeyCode.VK_F8)
                {
                    // F8 flips orthogonal mode on the active viewport and writes the new state to
                    // the command bar.
                    if (ViewportRuntime.IsOrthogonality)
                    {
                        CommandBar.WriteInfo("正交 关");
                        ViewportRuntime.IsOrthogonality = false;
                    }
                    else
                    {
                        CommandBar.WriteInfo("正交 开");
                        ViewportRuntime.IsOrthogonality = true;
                    }
                }
                else if (e.KeyCode == (int)KeyCode.VK_F9 )
                {
                    // F9 flips object snap on the shared current settings and writes them out with
                    // ToJsonFile in both branches.
                    SnapSettings st = SnapSettings.Current;
                    if (!st.ObjectOn)
                    {
                        CommandBar.WriteInfo("<打开对象捕捉>");
                        st.ObjectOn = true;
                        SnapSettings.ToJsonFile(st);
                    }
                    else
                    {
                        CommandBar.WriteInfo("<对象捕捉关>");
                        st.ObjectOn = false;
                        SnapSettings.ToJsonFile(st);
                    }
                }
            }
        }

        public void OnKeyPress(KeyEventRuntime e)
        {
            // Accepts key code 229, or character codes 33 to 126 except 46 (space falls outside
            // the range) when the right-button modifier is not set.
            if (e.KeyCode == 229 || (33 <= e.KeyChar && e.KeyChar <= 126 && e.KeyChar != 46 && e.KeyModifiers != LcKeyModifiers.RightButton))
            {
                // With text already in the command bar, focus moves there so typing continues in
                // the bar. Otherwise the floating box opens only if it is hidden, placed at the
                // mouse screen point and filled with the pressed character.
                if (CommandBar.GetInputText().Length == 0)
                {
                    if (FloatCmdCtrl != null && !FloatCmdCtrl.GetTxtInputVisible())
                    {
                        FloatCmdCtrl.SetLocation(MouseSrcPoint);
                        FloatCmdCtrl.SetTxtInputVisible(true);
                        FloatCmdCtrl.SetTextBoxText(e.KeyChar.ToString());
                        FloatCmdCtrl.SetTxtInputFocused();
                    }
                }
                else
                {
                    CommandBar.SetCommandBarFocus();
                }
            }
        }
        /// <summary>
        /// Echoes the abandoned text with a cancel marker, clears and hides the box, and returns
        /// focus to the canvas.
        /// </summary>
        private void DoEscape()
        {
            CommandBar.WriteInfo(FloatCmdCtrl.GetTextBoxText() + "*取消*");
            FloatCmdCtrl.SetTextBoxText("");
            FloatCmdCtrl.SetTxtInputVisible(false);
            InputSystem.drawingEditControl.SetGlControlFocus();
        }

        /// <summary>
        /// Echoes the typed text and its upper-case form, so "line" is written as 命令: line (LINE).
        /// It then clears and hides the box, and focus is not moved here.
        /// </summary>
        private void DoEnterSpace()
        {
            CommandBar.WriteInfo("命令: " + FloatCmdCtrl.GetTextBoxText() + " (" + FloatCmdCtrl.GetTextBoxText().ToUpper() + ")");
            FloatCmdCtrl.SetTextBoxText("");
            FloatCmdCtrl.SetTxtInputVisible(false);
        }
        #endregion
    }
}
