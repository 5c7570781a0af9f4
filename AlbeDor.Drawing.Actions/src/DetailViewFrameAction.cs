/*
 * Element action for detail view frames. Creation reuses the registered polyline action to draw
 * the outline and prompts for a name. It then inserts a DetailViewFrame that holds the drawn
 * polyline and removes the temporary polyline. Drawing and grip editing operate on the frame's
 * polyline. GetControlGrips stores the grip list that SetDragGrip and DrawDragGrip later read, so
 * it must run before a drag starts. During a drag, the grip name and position are kept in fields.
 * The frame's curve is only replaced when the drag ends.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Drawing.Actions;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Drawing.Actions.Action;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class DetailViewFrameAction : ElementAction
    {
        private List<ControlGrip> grips = new List<ControlGrip>();

        public DetailViewFrameAction()
        {
        }

        /// <summary>
        /// Creates the shared instance and registers it under BuiltinElementType.DetailViewFrame.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DetailViewFrameAction = new DetailViewFrameAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DetailViewFrame, ElementActions.DetailViewFrameAction);
        }
        /// <summary>
        /// Looked up from the registry on every access under the PloyLine key; the cast yields null
        /// if that entry is not a PolyLineAction.
        /// </summary>
        PolyLineAction pLAction => LcDocument.ElementActions[BuiltinElementType.PloyLine] as PolyLineAction;
        public DetailViewFrameAction(IDocumentEditor docEditor) : base(docEditor)
        {

        }
        internal async void ExecuteCreate(string[] args)
        {
            // The polyline action is bound to this editor before it is reused to draw the outline.
            pLAction.SetDocEditor(docEditor);
            await StartCreating();
            commandCenter.WriteCmdInfo("开始绘制详图框");
            await pLAction.OtherActionCreating(true);
            var txtInputer = new CmdTextInputer(docEditor);
            // A null name asks again, cancellation calls Cancel and stops, and any non-null text
            // creates the frame.
            while (true)
            {
                var str = await txtInputer.Execute("请输入详图框名称:");
                if (!txtInputer.isCancelled)
                {
                    if (str.ValueX == null) continue;
                    var err = str.ValueX;
                    var df = new DetailViewFrame();
                    // The frame reuses the polyline object drawn by the polyline action rather
                    // than a new curve.
                    df.Frame = pLAction.CurrentPoly.PolyLine;
                    df.FrameName = err;
                    vportRt.ActiveElementSet.InsertElement(df);
                    break;
                }
                Cancel();
                break;
            }
            // The temporary polyline is removed whether a frame was created or input was
            // cancelled.
            vportRt.ActiveElementSet.RemoveElement(pLAction.CurrentPoly);
            EndCreating();
        }

        public override void Draw(LcCanvas2d canvas, LcElement element,Matrix3 matrix)
        {
            var detailViewFrame = element as DetailViewFrame;
            // Both Draw overloads use the same pen choice and differ only in applying a matrix or
            // an offset.
            var pen = GetDrawPen(element, true);
            canvas.DrawCurve(pen, detailViewFrame.Frame,matrix);
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            var detailViewFrame = element as DetailViewFrame;
            var pen = GetDrawPen(element, true);
            canvas.DrawCurve(pen, detailViewFrame.Frame, offset);
        }

        public override void DrawTemp(LcCanvas2d canvas)
        {
            pLAction.DrawTemp(canvas);
        }

        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            pLAction.DrawAuxLines(canvas);
        }

        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // The list is rebuilt on each call and kept in the field because drag handling and
            // preview index into it.
            grips = new List<ControlGrip>();
            var detailVierFrame = element as DetailViewFrame;
            grips = PolyLineAction.GetPolyLineGrips(detailVierFrame.Frame.Curve2ds, element, true, true).ToList();
            return grips.ToArray();
        }

        string _gripName;
        Vector2 _position;
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var detailVierFrame = element as DetailViewFrame;
            // While dragging, only the grip name and position are recorded; the frame is untouched
            // until isEnd.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                // The new curves come from the grip name and position recorded during the drag
                // together with the final position.
                var drawCurves = PolyLineAction.GetDragCurves(grips, _gripName, _position, vportRt, detailVierFrame.Frame.Curve2ds.ToList(), grip, position, isEnd, true, out var _);
                detailVierFrame.Frame = new Polyline2d()
                {
                    Curve2ds = drawCurves
                };
            }
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            var _dragPoint = _position;
            // Nothing is previewed until SetDragGrip has recorded a grip name.
            if (_gripName == null) return;
            // Preview geometry is drawn through the inverse of the current UCS matrix, or a new
            // Matrix3 when there is no UCS.
            var vinverseMatrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            // The frame being dragged is taken from the element of the first stored grip.
            var poly = (grips[0].Element as DetailViewFrame).Frame;
            var dragCurves = PolyLineAction.DrawDragCurves(poly.Curve2ds.ToList(), grips, _dragPoint, _gripName, poly.IsClosed, out var _tempPointAux);
            foreach (var dragCurve in dragCurves)
            {
                canvas.DrawCurve(Constants.DraggingPen, dragCurve, vinverseMatrix);
            }
            // Also draws the auxiliary line from the drag point to the point returned by
            // DrawDragCurves.
            canvas.DrawLine(Constants.DraggingPen, _dragPoint, _tempPointAux, vinverseMatrix);
        }
    }
}
