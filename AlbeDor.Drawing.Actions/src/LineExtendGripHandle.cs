/*
 * Drives a grip drag that lengthens a line by moving only its end point. The handle keeps the
 * original line, a working copy whose End follows the point from a PointInputer, and two auxiliary
 * lines offset to one side. StartDragGrip installs a LineExtendInput module and awaits the point.
 * SetDragGrip and DrawDragGrip refresh and draw the guides, and EndDragGrip writes the final end
 * back to the element through its ElementAction.
 */
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class LineExtendGripHandle : DragGripActionHandle
    {
        protected DragGripAction DragGripAction { get { return vportRt.CreateDrawer as DragGripAction; } }
        protected Line2d srcLine;
        protected Line2d destLine;
        protected Line2d totalAux = new Line2d();
        protected Line2d extendAux = new Line2d();
        protected bool isLeftAux;
        /// <summary>
        /// Guide gap in screen units; UpdateAux divides it by the viewport scale so the gap looks
        /// the same at any zoom, e.g. scale 2 gives 60 world units.
        /// </summary>
        const double Offset = 120;

        protected PointInputer pInputer;

        public LineExtendGripHandle(MathLib.Line2d srcLine)
        {
            Name = "拉长";
            this.srcLine = srcLine;
            // destLine is a clone, so the drag moves only its End while srcLine keeps the original
            // end for the extension guide.
            destLine = srcLine.Clone() as Line2d;
            // A line running toward +X takes the left normal (-Dir.Y, Dir.X), e.g. Dir (1,0) gives
            // (0,1), putting the guides on the +Y side; otherwise the right normal is used.
            if (srcLine.Start.X < srcLine.End.X)
            {
                isLeftAux = true;
            }
        }

        void UpdateAux()
        {
            var scale = vportRt.Viewport.Scale;
            var offset = Offset / scale;
            var dir = isLeftAux ? new Vector2(-destLine.Dir.Y, destLine.Dir.X) : new Vector2(destLine.Dir.Y, -destLine.Dir.X);

            var start = destLine.Start + dir * offset;
            var end = destLine.End + dir * offset;
            totalAux.Start = start;
            totalAux.End = end;

            // extendAux sits at half the offset and spans only from the original end to the new
            // end, marking the added length beside the full-length totalAux.
            extendAux.Start = srcLine.End + dir * offset * 0.5;
            extendAux.End = destLine.End + dir * offset * 0.5;
        }

        public override async void StartDragGrip(ControlGrip grip)
        {
            UpdateAux();

            this.pInputer = new PointInputer(docEditor);
            var module = new LineExtendInput()
            {
                Line = srcLine,
                TotalAux = totalAux,
                ExtendAux = extendAux
            };
            this.pInputer.InputSystem.DynamicInput.SetModule(module);

            // Waits for a point; a null result, an inputer cancel or a cancelled result all cancel
            // the owning DragGripAction instead of ending it.
            var n1 = await this.pInputer.Execute("指定拉长端点", false);
            if (n1 == null || this.pInputer.isCancelled || n1.IsCancelled)
            {
                DragGripAction?.Cancel();
                return;
            }

            this.DragGripAction.End();
        }

        public override void SetDragGrip(ControlGrip grip, MathLib.Vector2 position)
        {
            // The position argument is not read; the new end is the inputer's current point
            // InputP.
            destLine.End = this.pInputer.InputP;
            UpdateAux();
        }

        public override void DrawDragGrip(LcCanvas2d canvas, ControlGrip grip)
        {
            UpdateAux();

            var pen = Constants.AuxGrayPaint;
            canvas.DrawLine(pen, totalAux.Start, totalAux.End);
            canvas.DrawLine(pen, totalAux.Start, destLine.Start);
            canvas.DrawLine(pen, totalAux.End, destLine.End);

            canvas.DrawLine(pen, extendAux.Start, extendAux.End);
            canvas.DrawLine(pen, extendAux.Start, srcLine.End);
            canvas.DrawLine(pen, extendAux.End, destLine.End);

            var ele = grip.Element;
            var act = ele.RtAction as ElementAction;
            // The added length is drawn with the element's own pen, from the original end to the
            // new end.
            canvas.DrawLine(act.GetDrawPen(grip.Element), srcLine.End, destLine.End);

            canvas.DrawLine(Constants.AuxOrangePaint,grip.Position, vportRt.PointerMovedWorldPosition);
        }

        public override void EndDragGrip(ControlGrip grip)
        {
            var ele = grip.Element;
            // Commits the inputer's point as the new end through the element action with the final
            // flag true, then resets the bounding box because the geometry changed.
            destLine.End = this.pInputer.InputP;
            var act = (ele.RtAction as ElementAction);
            act.SetDragGrip(ele, grip, destLine.End,true);
            ele.ResetBoundingBox();
        }
    }
}
