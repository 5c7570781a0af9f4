/*
 * Lets the user pick one point, optionally with the element under it, by a single left click or a
 * typed coordinate, while snapping and angle snapping track the cursor. Execute installs a new
 * SnapRuntime on the viewport, shows the prompt and awaits. The mouse and key handlers fill
 * inputElement, inputp and option and call Finish. The result carries the element as ValueX, the
 * typed text as Option and the point as Extent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class ElementInputerOnce : Inputer
    {
        LcElement inputElement;
        Vector2 inputp;
        string option;

        ElementCollection Elements; //虚拟转回世界坐标时，图元的集合
        Matrix3 Matrix; //虚拟世界与真实图元世界的转换关系
        LcDocument lcDocument;
        /// <summary>
        /// Falls back to the live pointer position until a point has been recorded in this call.
        /// </summary>
        public Vector2 InputP { get { return inputp ?? vportRt.PointerMovedWorldPosition; } }
        /// <summary>
        /// Written by the mouse-move handler. When SnapOff is false, AngleSnapP is just the
        /// processed input point and AngleSnapAngle keeps its last value.
        /// </summary>
        public Vector2 AngleSnapP;
        public double AngleSnapAngle;
        public ElementInputerOnce(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docEditor.DocRt.Document;

        }

        public async Task<InputResult> Execute(string prompt)
        {
            inputp = null;
            option = null;
            inputElement = null;
            commandCtrl.SetAlternateCommandState(false);
            DrawingEditControl.AddInputTipLabel(prompt);//在canvas状态栏以外前景绘制指令提示

            InputSystem.StartInput();

            // A new SnapRuntime replaces the viewport's previous one on each call and is left in
            // place afterwards.
            SnapRuntime snapRt = new SnapRuntime(vportRt);
            vportRt.SnapRt = snapRt;

            Reset();
            AttachEvents();
            Prompt(prompt);
            await WaitFinish();
            DrawingEditControl.RemoveInputTipLabel();//移除canvas前景层指令提示绘制
            InputSystem.EndInput();
            DetachEvents();
            if (isCancelled)
            {
                // A cancelled pick returns an empty result flagged IsCancelled, not null.
                return new InputResult(null, null) { IsCancelled = true };
            }
            else
            {
                return new InputResult(inputElement, option,inputp);
            }
        }

        protected override void OnViewportMouseDown(MouseEventRuntime e)
        {
            // Only the left button picks. A left click always finishes, with the hit element or
            // null, and records the click point as the result's point.
            if (e.Button == LcMouseButtons.Left)
            {
                inputp = vportRt.PointerMovedWorldPosition;

                var hitPoint = vportRt.PointerMovedWorldPosition;
                var hitElement = InputUtils.ElementsClickSelect(vportRt.ActiveElementSet.Elements, hitPoint, vportRt.SelectBoxRadiusWcs);
                if (hitElement != null)
                {
                    inputElement = hitElement;
                    commandCtrl.WriteInfo(commandCtrl.GetPrompt());
                    Finish();
                }
                else
                {
                    inputElement = null;
                    commandCtrl.WriteInfo(commandCtrl.GetPrompt());
                    Finish();
                }

            }
        }

        protected override void OnViewportMouseHoverStart(MouseEventRuntime e)
        {

            // Hover is passed to the snapper only when one is installed.
            if (vportRt.SnapRt == null)
                return;
            
            if (vportRt.SnapRt!= null)
            { 
                vportRt.SnapRt.MouseHover( vportRt.PointerMovedWorldPosition);
            }
        }

        protected override void OnViewportMouseMove(MouseEventRuntime e)
        {
            inputp = vportRt.PointerMovedWorldPosition;
            // The raw pointer position is post-processed by dynamic input before it is stored;
            // snapping is fed the raw position plus the document's SnapPrePoint as reference.
            inputp = InputSystem.DynamicInput.PostProcessInputP(inputp);
            if (vportRt.SnapRt != null)
            {
                vportRt.SnapRt.MouseMove(vportRt. PointerMovedWorldPosition,new List<Vector2>() { lcDocument.SnapPrePoint});
            }   
            if (vportRt.AngleSnapRt != null)
            { 
                if(vportRt.AngleSnapRt.SnapOff)
                {
                vportRt.AngleSnapRt.MouseMove(inputp,out AngleSnapAngle, out AngleSnapP);
                }
                else
                {
                    AngleSnapP = inputp;
                }
            }
        }
         

        protected override void OnInputBoxKeyDown(KeyEventRuntime e)
        {
            base.OnInputBoxKeyDown(e);

            if (e.KeyCode == (int)LcKey.Enter || e.KeyCode == (int)LcKey.Space)
            {
                string result1 = commandCtrl.GetInputText().Trim();
                commandCtrl.SetInputText(string.Empty);
                // The whole trimmed text is kept as the option even when it parses as a point.
                // Text that is not a point leaves inputp at its last mouse-move value.
                option = result1;
                if (InputUtils.ParsePoint(option) != null)
                {
                    // A typed point picks like a click there: it is the result's Extent and InputP.
                    inputp = InputUtils.ParsePoint(option);
                    var hitElement = InputUtils.ElementsClickSelect(vportRt.ActiveElementSet.Elements, inputp, vportRt.SelectBoxRadiusWcs);
                    if (hitElement != null)
                    {
                        inputElement = hitElement;
                    }
                }

                Finish();
            }
        }


    }
}
