/*
 * Creates a named local detail view frame by reusing the polyline action: the user draws a
 * polyline, enters a name, and a frame element holding that polyline is inserted while the
 * temporary polyline element is removed. Drawing hands the frame's curve to the canvas, and
 * temporary and auxiliary drawing defer to the polyline action. Grip editing reuses polyline grip
 * helpers; GetControlGrips fills the grips list that SetDragGrip and DrawDragGrip later read, so
 * it must run first. Drag state is recorded on intermediate drag calls and applied when the drag
 * ends.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 创建本地详图框
    /// </summary>
    public class LocalDetailViewFrameAction : ElementAction
    {
        internal static void Initilize()
        {
            // One shared instance is stored both in ElementActions and in the document's action
            // table keyed by the frame element type.
            ElementActions.LocalDetailViewFrameAction = new LocalDetailViewFrameAction();
            LcDocument.ElementActions.Add(BuiltinElementType.LocalDetailViewFrame, ElementActions.LocalDetailViewFrameAction);
        }
        List<ControlGrip> grips = new List<ControlGrip>();
        #region 创建详图框
        /// <summary>
        /// 多段线工作对象
        /// </summary>
        PolyLineAction pLAction { get { return LcDocument.ElementActions[BuiltinElementType.PloyLine] as PolyLineAction; } }
        public LocalDetailViewFrameAction() : base() { }
        public LocalDetailViewFrameAction(IDocumentEditor docEditor) : base(docEditor) { }
        internal async void ExecuteCreate(string[] args)
        {
            pLAction.SetDocEditor(docEditor);
            await StartCreating();
            commandCenter.WriteCmdInfo("开始绘制详图框");
            // Awaits the polyline drawing flow; its CurrentPoly is read afterwards as the frame
            // outline.
            await pLAction.OtherActionCreating(true);
            
            CmdTextInputer txtInputer = new CmdTextInputer(docEditor);
            while (true)
            {
                var Value = await txtInputer.Execute("请输入详图框名称:");
                if (!txtInputer.isCancelled)
                {
                    // A null input re-prompts instead of ending the loop.
                    if (Value.ValueX == null) continue;
                    string frameName = Value.ValueX;
                    var framElem = new LocalDetailViewFrame();
                    // The frame takes the polyline object of the temporarily drawn element.
                    framElem.Frame = pLAction.CurrentPoly.PolyLine;
                    framElem.FrameName = frameName;
                    vportRt.ActiveElementSet.InsertElement(framElem);
                }
                else Cancel();
                // Reached after either insertion or cancel, so the loop only repeats on a null
                // name.
                break;
            }
            // The temporary polyline element is removed whether the frame was created or
            // cancelled.
            vportRt.ActiveElementSet.RemoveElement(pLAction.CurrentPoly);
            EndCreating();
        }
        #endregion
        #region 绘制详图框
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            LocalDetailViewFrame frm = element as LocalDetailViewFrame;
            var drawPen = GetDrawPen(element, true);
            canvas.DrawCurve(drawPen, frm.Frame, matrix);
        }

        /// <summary>
        /// 绘制详图框
        /// </summary>
        /// <param name="canvas">画布</param>
        /// <param name="element">元素</param>
        /// <param name="offset">偏移</param>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            LocalDetailViewFrame frm = element as LocalDetailViewFrame;
            var drawPen = GetDrawPen(element, true);
            canvas.DrawCurve(drawPen, frm.Frame, offset);
        }
        public override void DrawTemp(LcCanvas2d canvas)
        {
            pLAction.DrawTemp(canvas);
        }
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            pLAction.DrawAuxLines(canvas);
        }
        #endregion
        #region 夹点与拖拽
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // The stored list is what the drag methods later index and pass to the polyline
            // helpers.
            grips = new List<ControlGrip>();
            LocalDetailViewFrame frm = element as LocalDetailViewFrame;
            grips = PolyLineAction.GetPolyLineGrips(frm.Frame.Curve2ds, element, true, true).ToList();
            return grips.ToArray();
        }

        string _gripName;
        Vector2 _position;
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            LocalDetailViewFrame frm = element as LocalDetailViewFrame;
            // Intermediate drag calls only record the grip name and cursor position; geometry is
            // rebuilt only when the drag ends.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }
            // Passes the recorded grip name and position together with the final grip and
            // position.
            var curves = PolyLineAction.GetDragCurves(grips,
                _gripName, _position, vportRt, frm.Frame.Curve2ds.ToList(), grip, position, isEnd, true, out _);
            Polyline2d poly = new Polyline2d();
            poly.Curve2ds = curves;
            // The frame is replaced by a new polyline built from the dragged curves.
            frm.Frame = poly;
        }
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            Vector2 p2 = _position;
            // Nothing is drawn until a drag has recorded a grip name.
            if (_gripName == null) return;
            // Falls back to a default Matrix3 when there is no current UCS.
            var matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            // Reads the element from the first grip, so at least one grip must have been produced
            // by GetControlGrips.
            var frm = (grips[0].Element as LocalDetailViewFrame).Frame;
            var curves = PolyLineAction.DrawDragCurves(frm.Curve2ds.ToList(), grips, p2, _gripName, frm.IsClosed, out Vector2 p3);
            foreach (var curve in curves)
            {
                canvas.DrawCurve(Constants.DraggingPen, curve, matrix);
            }
            // Connects the dragged position to the point returned by DrawDragCurves.
            canvas.DrawLine(Constants.DraggingPen, p2, p3, matrix);
        }
        #endregion
    }
}
