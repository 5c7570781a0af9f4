/*
 * Holds the state of one dynamic-input session for a drawing editor: the text boxes that float by
 * the pointer, the active DynamicModule that fills and reads them, and whether input is in
 * progress. InputSystem forwards keys and pointer moves here while IsInputing is true. SetModule
 * or one of the SetInput helpers chooses the module, StartInput lets that module create its boxes
 * through OnStart, and EndInput removes the boxes and clears the auxiliary geometry.
 * PostProcessInputP stores a picked point in CurrentInputP before the module adjusts it, and
 * OnEnterCoordinate turns typed text into a point.
 */
using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class DynamicInput
    {
        /// <summary>
        /// Filled by the module's OnStart and null before the first start. IsContainsEdited,
        /// IsContainsLocked, GetTextBoxStrings and Tab all assume it is set.
        /// </summary>
        public IInputTextBox[] InputTextBoxs;
        /// <summary>
        /// Modules are the shared static instances on DynamicModule, so they are compared by
        /// reference.
        /// </summary>
        private DynamicModule _inputModule = null;

        public readonly InputSystem InputSystem;

        public bool IsInputing { get; set; } = false;
        /// <summary>
        /// -1 means no box is current. Tab then begins at box 0.
        /// </summary>
        public int CurrentInputTextBoxIndex { get; set; } = -1;
        /// <summary>
        /// Resolved on every access. It is null if the editor control does not implement
        /// IDrawingEditControl.
        /// </summary>
        public IDrawingEditControl DrawingEditControl => InputSystem.DrawingEditRuntime.EidtorControl as IDrawingEditControl;

        public double TipLabelWidth => DrawingEditControl.GetInputTipLabelWidth();

        public Vector2 MouseSrcPoint => ViewportRuntime.PointerMovedScrPosition;
        public Vector2 MouseWcsPoint => ViewportRuntime.PointerMovedWorldPosition;
        public Line2d AuxiliaryLine2D => ElementAction.AuxiliaryLine2D;
        public Arc2d AuxiliaryArc2D => ElementAction.AuxiliaryArc2D;
        public Line2d RectLengthLine2D => ElementAction.RectLengthLine2D;
        public string CurrentEditValue => ElementAction.CurrentEditValue;
        public Vector2 PrePoint => LcDocument.SnapPrePoint;
        /// <summary>
        /// Written by PostProcessInputP and then changed in place by the module.
        /// </summary>
        public Vector2 CurrentInputP { get; set; }
        public Vector3 CurrentInputP3d { get; set; }
        public bool IsOrthogonality => ViewportRuntime.IsOrthogonality;

        public LcDocument LcDocument => InputSystem.LcDocument;
        internal ViewportRuntime ViewportRuntime => InputSystem.DrawingEditRuntime.ActiveViewportRt;

        public DynamicInput(InputSystem inputSystem)
        {
            this.InputSystem = inputSystem;
            // Coordinate input is the default module.
            SetInputCoordinate();
        }
        /// <summary>
        /// Returns false when dynamic input consumed the key, and true to let the key pass on.
        /// </summary>
        public bool ProcessKeyDown(KeyEventRuntime keyData)
        {
            // A comma switches to coordinate entry: whatever was typed in the first box becomes a
            // locked X, and Y becomes the box being edited.
            if (keyData.Key == LcKey.OemComma)
            {
                // In coordinate mode, a comma acts like Tab only if some box is both editing and
                // edited. Otherwise it falls through the checks below and returns true.
                if (_inputModule == DynamicModule.CoordinateInput)
                {
                    for (int i = 0; i < InputTextBoxs.Length; i++)
                    {
                        if (InputTextBoxs[i].GetIsEditing() && InputTextBoxs[i].GetIsEdited())
                        {
                            Tab();
                            return false;
                        }
                    }
                }
                else
                {
                    // The first box's text is read before EndInput removes the boxes.
                    var inputText = InputTextBoxs?.Length > 0 ? InputTextBoxs[0].GetText() : string.Empty;
                    EndInput();
                    _inputModule = DynamicModule.CoordinateInput;
                    if (InputTextBoxs != null && InputTextBoxs.Length > 0)
                        DrawingEditControl.RemoveInputControls(InputTextBoxs);
                    _inputModule?.OnStart(this);
                    IsInputing = true;
                    // Set to 1 so the next Tab validates Y and wraps back to X at index 0.
                    CurrentInputTextBoxIndex = 1;
                    if (InputTextBoxs?.Length > 0)
                    {
                        InputTextBoxs[0].SetText(inputText);
                        InputTextBoxs[0].SetIsLocked(true);
                        InputTextBoxs[1].SetIsEditing(true);
                    }
                    return false;
                }
            }
            if (keyData.Key == LcKey.Tab)
            {
                Tab();
                return false;
            }
            // Enter or Space passes on only when the current box holds valid input.
            if (keyData.Key == LcKey.Enter || keyData.Key == LcKey.Space)
            {
                return EnterAndSpace();
            }

            return true;
        }

        public void MouseMove()
        {
            // Repositions and refreshes the boxes on every pointer move.
            _inputModule?.OnUpdata(this);
        }

        public bool MouseEnter()
        {
            if (IsInputing)
            {
                if (InputTextBoxs == null) return false;
                for (int i = 0; i < InputTextBoxs.Length; i++)
                {
                    InputTextBoxs[i].SetVisible(true);
                    // Each box's own editing state is applied again once the box is shown.
                    InputTextBoxs[i].SetIsEditing(InputTextBoxs[i].GetIsEditing());
                }
                return true;
            }
            return false;
        }

        public bool MouseLeave()
        {
            if (IsInputing)
            {
                if (InputTextBoxs == null) return false;
                // For these three modules, leaving hides the boxes and returns false, which
                // InputSystem answers by focusing the command bar. Other modules keep their boxes
                // and return true.
                if (_inputModule == DynamicModule.CoordinateInput || _inputModule == DynamicModule.EditLengthAngleInput || _inputModule == DynamicModule.EditValueInput)
                {
                    for (int i = 0; i < InputTextBoxs.Length; i++)
                    {
                        InputTextBoxs[i].SetVisible(false);
                    }
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Validates the current box, then moves to the next box in a cycle.
        /// </summary>
        private void Tab()
        {
            IInputTextBox curTextBox = null;
            if (CurrentInputTextBoxIndex != -1)
            {
                curTextBox = InputTextBoxs[CurrentInputTextBoxIndex];
                // Invalid input stays in the box in a warning state, and the index does not move.
                if (curTextBox.IsInputValid())
                {
                    curTextBox.SetNormalState();
                    curTextBox.SetIsEditing(false);
                    // A box the user edited is locked so its value sticks as the pointer moves. An
                    // untouched box is unlocked so it follows the pointer again.
                    if (curTextBox.GetIsEdited())
                    {
                        curTextBox.SetIsLocked(true);
                    }
                    else curTextBox.SetIsLocked(false);
                }
                else
                {
                    curTextBox.SetWarnState();
                    return;
                }
            }

            // Wraps around: with two boxes index 1 goes to 0, and with one box the index stays at
            // 0.
            CurrentInputTextBoxIndex = (CurrentInputTextBoxIndex + 1) % InputTextBoxs.Length;
            curTextBox = InputTextBoxs[CurrentInputTextBoxIndex];
            curTextBox.SetIsEditing(true);
            // The new box starts unedited, so it shows live values until typed into.
            curTextBox.SetIsEdited(false);
        }

        private bool EnterAndSpace()
        {
            // Assumes a box is current: CurrentInputTextBoxIndex must be a valid index into
            // InputTextBoxs.
            var textBox = InputTextBoxs[CurrentInputTextBoxIndex];
            if (textBox != null)
            {
                if (textBox.IsInputValid())
                {
                    return true;
                }
                else
                {
                    textBox.SetWarnState();
                    return false;
                }
            }
            return false;
        }

        public void SetModule(DynamicModule module)
        {
            _inputModule = module;
        }
        public void SetInputCoordinate()
        {
            SetModule(DynamicModule.CoordinateInput);
        }
        public void SetInputLengthAngle()
        {
            SetModule(DynamicModule.LengthAngleInput);
        }
        public void SetInputLengthLength()
        {
            SetModule(DynamicModule.LengthLengthInput);
        }
        public void SetInputLength()
        {
            SetModule(DynamicModule.LengthInput);
        }
        public void SetInputAngle()
        {
            SetModule(DynamicModule.AngleInput);
        }
        public void SetInputEditLengthAngle()
        {
            SetModule(DynamicModule.EditLengthAngleInput);
        }
        public void SetInputEditValue()
        {
            SetModule(DynamicModule.EditValueInput);
        }
        public void SetInputUnState()
        {
            SetModule(DynamicModule.UnStateInput);
        }


        /// <summary>
        /// Starts at box 0, removes any previous boxes, and lets the module create new ones.
        /// </summary>
        public void StartInput()
        {
            CurrentInputTextBoxIndex = 0;
            IsInputing = true;
            if (InputTextBoxs != null && InputTextBoxs.Length > 0)
                DrawingEditControl.RemoveInputControls(InputTextBoxs);
            _inputModule?.OnStart(this);
        }

        public void EndInput()
        {
            IsInputing = false;
            if (InputTextBoxs != null && InputTextBoxs.Length > 0)
                DrawingEditControl.RemoveInputControls(InputTextBoxs);
            // Clears the line, arc and rectangle-length line shared on ElementAction.
            ElementAction.RectLengthLine2D = null;
            ElementAction.AuxiliaryArc2D = null;
            ElementAction.AuxiliaryLine2D = null;
        }
        /// <summary>
        /// True when at least one box has its edited flag set.
        /// </summary>
        public bool IsContainsEdited()
        {
            var arr = new bool[InputTextBoxs.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = InputTextBoxs[i].GetIsEdited();
            }
            return arr.Contains(true);
        }
        public bool IsContainsLocked()
        {
            var arr = new bool[InputTextBoxs.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = InputTextBoxs[i].GetIsLocked();
            }
            return arr.Contains(true);
        }
        public string[] GetTextBoxStrings()
        {
            var arr = new string[InputTextBoxs.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = InputTextBoxs[i].GetText();
            }
            return arr;
        }

        /// <summary>
        /// Returns null when no module is set.
        /// </summary>
        public Vector2 OnEnterCoordinate()
        {
            return _inputModule?.OnEnterCoordinate(this);
        }

        /// <summary>
        /// The point is stored first because the module reads and changes CurrentInputP instead of
        /// taking the argument.
        /// </summary>
        public Vector2 PostProcessInputP(Vector2 inputp)
        {
            CurrentInputP = inputp;
            return _inputModule?.PostProcessInputP(this);
        }

        public Vector3 OnEnterCoordinate3d()
        {
            return _inputModule?.OnEnterCoordinate3d(this);
        }

        /// <summary>
        /// In the base module the 3d path returns the stored point unchanged.
        /// </summary>
        public Vector3 PostProcessInputP3d(Vector3 inputp)
        {
            CurrentInputP3d = inputp;
            return _inputModule?.PostProcessInputP3d(this);
        }
    }
}
