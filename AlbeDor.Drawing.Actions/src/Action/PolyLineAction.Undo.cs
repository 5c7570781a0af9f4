/*
 * Handles undo and closing while a polyline is drawn, keeping Segments and LineWidths as parallel
 * lists of equal length. The undo-to methods set firstPoint to the last segment's start, then
 * UndoToCore drops the final entry from both lists. Closing pads LineWidths with a (0, 0) pair
 * when the counts differ.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Action
{
    public partial class PolyLineAction : Curve2dAction
    {
        /// <summary>
        /// 命令回退
        /// </summary>
        private void Undo()
        {
            if (Segments.Count == 1)
            {
                // With a single segment left, CurrentPoly is inserted into the active element set.
                vportRt.ActiveElementSet.InsertElement(CurrentPoly);
            }
        }
        private void UndoToLine()
        {
            // Drawing resumes from the start of the segment about to be removed.
            firstPoint = (Segments[Segments.Count - 1] as Line2d).Start;
            UndoToCore();

        }
        private void UndoToArc()
        {
            firstPoint = (Segments[Segments.Count - 1] as Arc2d).Startp;
            UndoToCore();
        }
        private void CloseGraphics()
        {
            CommandName = "CL";
            Polyline2d.MakeClose(Segments);
            ReSetCurrentPloy();
        }
        /// <summary>
        /// 补齐线宽
        /// </summary>
        private void ReSetCurrentPloy()
        {
            if (Segments.Count != LineWidths.Count)
                LineWidths.Add((0, 0));
        }

        /// <summary>
        /// 回退的核心算法 可以实现多次回退
        /// </summary>
        private void UndoToCore()
        {
            // The index is taken before Segments shrinks, so both lists lose the same position.
            LineWidths.RemoveAt(Segments.Count - 1);
            Segments.Remove(Segments[Segments.Count - 1]);
        }
        internal static void line2dToLine2d(ref List<Curve2d> dragCurves, int index, Vector2 vector, bool moveStart = false, bool moveEnd = false)
        {
            var start = (dragCurves[index] as Line2d).Start.Clone();
            var end = (dragCurves[index] as Line2d).End.Clone();
            // Start, end or both shift by vector, and a new Line2d replaces the entry at index.
            if (moveEnd)
            {
                end += vector;
            }
            if (moveStart)
            {
                start += vector;
            }
            dragCurves[index] = new Line2d(start, end);
        }
        private void TPoint(LcPolyLine pline)
        {
            // Nothing is marked while the control is active.
            if (vportRt.Control.IsActive) return;
            Vector2 tpoint = pline.GetCurrentPoint();
            vportRt.IsPolyLineDrawPoint = (true, tpoint);

        }
    }
}
