/*
 * Builds axis lines from dialog entries and places them at a picked point, and also turns selected
 * straight lines or single-segment polylines into axis lines. ExecCreate reads offsets from the
 * dialog. CreateAxisLines turns each offset into a line laid out around the origin. DrawTemp
 * previews those lines at the cursor until a point is picked; then they are moved by that point
 * and inserted. The axisLines and pointInputer fields are the state shared between ExecCreate and
 * DrawTemp, and the preview runs only while both are set. ExecLineToAxisLine replaces qualifying
 * lines in place on the "AD-AXIS-AXIS" layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using static AlbeDor.Drawing.Actions.ElementActions;

namespace AlbeDor.Drawing.Actions.Action
{
    public class AxisLineAction : LineAction
    {
        /// <summary>
        /// Direction and offset pairs from the dialog; the offset is the x of a vertical line for
        /// Top/Bottom entries and the y of a horizontal line for Left/Right entries.
        /// </summary>
        private List<(AxisDirection, double)> axisLineDatas;
        /// <summary>
        /// extend is how far a line runs past the grid edge on an open side, and retract is where
        /// it stops short on the other side; CreateAxisLines shows both in use.
        /// </summary>
        private double extend = 1000;
        private double retract = 500;
        /// <summary>
        /// Grid extent along x (width) and y (depth); a zero from the dialog is replaced by 1000.
        /// </summary>
        private double totalWidth;
        private double totalDepth;
        /// <summary>
        /// Lines built around the origin; they stay non-null while the insertion point is being
        /// picked, and DrawTemp previews them during that time.
        /// </summary>
        private List<LcAxisLine> axisLines;
        private PointInputer pointInputer;
        public AxisLineAction() : base() { }
        public AxisLineAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// Stores a parameterless instance as the static AxisLine action and adds it to the
        /// document's element action table under BuiltinElementType.AxisLine.
        /// </summary>
        internal static void Initilize()
        {
            AxisLine = new AxisLineAction();
            LcDocument.ElementActions.Add(BuiltinElementType.AxisLine, AxisLine);
        }

        #region 创建
        /// <summary>
        /// 创建轴线
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            //启动创建
            await StartCreating();
            // The window is cast directly, so the UI system must return an IAxisLineWindow for
            // this name or the cast throws.
            IAxisLineWindow axisLineWindow = (IAxisLineWindow)AppRuntime.UISystem.CreateWindow("AxisLineWindow");
            if (AppRuntime.UISystem.ShowDialog(axisLineWindow) == LcDialogResult.OK)
            {
                axisLineDatas = axisLineWindow.AxisLineDatas;
                // A zero extent becomes 1000; for example, width 0 and depth 6000 give a 1000 by
                // 6000 grid.
                totalWidth = (axisLineWindow.TotalWidth == 0) ? 1000 : axisLineWindow.TotalWidth;
                totalDepth = (axisLineWindow.TotalDepth == 0) ? 1000 : axisLineWindow.TotalDepth;
                axisLines = CreateAxisLines(axisLineDatas, totalWidth, totalDepth);
                // No entry produced a line, either because the list was empty or because no entry
                // had a handled direction, so nothing is placed and the command cancels.
                if (axisLines.Count == 0)
                {
                    Cancel();
                    return;
                }
                // Kept in a field so DrawTemp can read the live cursor point while this prompt
                // waits.
                pointInputer = new PointInputer(docEditor);
                InputResult iptResult0 = await pointInputer.Execute("请选择插入点: <退出>");
                if (iptResult0.IsCancelled || iptResult0.ValueX == null)
                {
                    // Clearing the list stops the preview before cancelling.
                    axisLines = null;
                    Cancel();
                    return;
                }
                Vector2 point = (Vector2)iptResult0.ValueX;
                //轴网插入点为两轴网交点

                foreach (LcAxisLine axisLine in axisLines)
                {
                    //移动至插入点
                    axisLine.Translate(point);
                    // Each line is moved first and then initialized against the document and
                    // inserted, so it enters the element set in its final coordinates.
                    axisLine.Initilize(this.docRt.Document);
                    axisLine.Layer = "AD-AXIS-AXIS";//设置图层
                    vportRt.ActiveElementSet.InsertElement(axisLine);
                }
                // Nulling the list ends the DrawTemp preview.
                axisLines = null;
                EndCreating();
            }
            else
            {
                Cancel();
            }
        }

        #endregion

        /// <summary>
        /// 获取轴线
        /// </summary>
        /// <param name="axisLineDatas"></param>
        private List<LcAxisLine> CreateAxisLines(List<(AxisDirection, double)> axisLineDatas, double totalWidth, double totalDepth)
        {
            List<LcAxisLine> axisLines = new List<LcAxisLine>();
            //Top:输入栏中数字代表距离图纸底部尺寸 Bottom相反
            //Left：输入栏中数字代表距离图纸右侧尺寸 Right相反
            //axisLineDatas代表输入框中数据不代表轴线起止点（extend和retract是离图纸边缘的距离（目前两个值为固定的值））             //纵向轴线起止点与横向轴线相反
            foreach (var axisLineData in axisLineDatas)
            {
                // Only the six listed direction values produce a line; any other value matches no
                // case, and that entry is skipped.
                switch (axisLineData.Item1)
                {
                    case AxisDirection.Top:
                        // Top gives a vertical line at x = offset from y = retract to totalDepth +
                        // extend; with offset 3000 and depth 6000 it runs from (3000, 500) to
                        // (3000, 7000).
                        Vector2 StartV =new Vector2( axisLineData.Item2, retract);
                        Vector2 EndV = new Vector2(axisLineData.Item2, totalDepth+extend);
                        axisLines.Add(new LcAxisLine(StartV,EndV));
                        break;
                    case AxisDirection.Bottom:
                        // Bottom is the mirror of Top, running from -extend to totalDepth -
                        // retract; the same numbers give (3000, -1000) to (3000, 5500).
                        Vector2 StartD = new Vector2(axisLineData.Item2, -extend);
                        Vector2 EndD = new Vector2(axisLineData.Item2, totalDepth- retract);
                        axisLines.Add(new LcAxisLine(StartD, EndD));
                        break;
                    case AxisDirection.Top|AxisDirection.Bottom:
                        // Both ends are open, so the line runs from -1000 to depth + 1000.
                        Vector2 StartUD = new Vector2(axisLineData.Item2, -extend);
                        Vector2 EndUD = new Vector2(axisLineData.Item2, totalDepth+extend);
                        axisLines.Add(new LcAxisLine(StartUD, EndUD));
                        break;
                    case AxisDirection.Left:
                        // Left gives a horizontal line at y = offset from x = -extend to
                        // totalWidth - retract; width 8000 gives x from -1000 to 7500.
                        Vector2 StartL = new Vector2(-extend, axisLineData.Item2);
                        Vector2 EndL = new Vector2(totalWidth - retract, axisLineData.Item2);
                        axisLines.Add(new LcAxisLine(StartL, EndL));
                        break;
                    case AxisDirection.Right:
                        // Right runs from x = retract to totalWidth + extend; width 8000 gives 500
                        // to 9000.
                        Vector2 StartR = new Vector2(retract, axisLineData.Item2);
                        Vector2 EndR = new Vector2(totalWidth+extend, axisLineData.Item2);
                        axisLines.Add(new LcAxisLine(StartR, EndR));
                        break;
                    case AxisDirection.Left | AxisDirection.Right:
                        // Both ends are open, so the line runs from -1000 to width + 1000.
                        Vector2 StartLR = new Vector2(-extend, axisLineData.Item2);
                        Vector2 EndLR = new Vector2(totalWidth+extend, axisLineData.Item2);
                        axisLines.Add(new LcAxisLine(StartLR, EndLR));
                        break;
                }
            }
            return axisLines;
        }

        #region 直线转换为轴线

        /// <summary>
        /// 直线转换为轴线
        /// </summary>
        /// <param name="args"></param>
        public async void ExecLineToAxisLine(string[] args = null)
        {
            // If the current selection holds any Line or PloyLine, it is converted at once; no
            // prompt is shown and StartCreating/EndCreating are not called.
            List<LcElement> selectLine = this.docRt.Action.SelectedElements.Where(e => e.Type == BuiltinElementType.Line || e.Type == BuiltinElementType.PloyLine).ToList();
            if (selectLine.Count != 0)
            {
                LineToAxisLine(selectLine, vportRt);
            }
            else
            {
                //启动创建
                await StartCreating();
                // With nothing usable selected, the user picks elements, and the result is
                // filtered by type again.
                InputResult iptResult0 = await new ElementSelectInputer(this.docEditor).Execute("请选择直线");
                if (iptResult0.IsCancelled || iptResult0.ValueX == null)
                {
                    Cancel();
                    return;
                }
                selectLine.AddRange((iptResult0.ValueX as List<LcElement>).Where(e => e.Type == BuiltinElementType.Line || e.Type == BuiltinElementType.PloyLine).ToList());
                if (selectLine.Count != 0)
                {
                    LineToAxisLine(selectLine, vportRt);
                }
                //结束创建
                EndCreating();
            }
            // The selection is cleared after either path; the cancel branch returns before
            // reaching this.
            this.docRt.Action.ClearSelects();
        }

        /// <summary>
        /// 直线及多段线转换为轴线
        /// </summary>
        /// <param name="selectLines"></param>
        /// <param name="vportRt"></param>
        private void LineToAxisLine(List<LcElement> selectLines, ViewportRuntime vportRt)
        {
            // Originals and replacements are collected first, then applied as two batch calls,
            // removal before insertion, and only converted elements are erased.
            List<LcElement> toErase = new List<LcElement>();
            List<LcElement> toInsert = new List<LcElement>();
            foreach (LcElement l in selectLines)
            {
                if (l is LcLine line)
                {
                    // The axis line copies the line's endpoints, uses the source line's document,
                    // and gets the axis layer.
                    LcAxisLine axisLine = new LcAxisLine(line.Start, line.End);
                    axisLine.Initilize(line.Document);
                    axisLine.Layer = "AD-AXIS-AXIS";
                    toInsert.Add(axisLine);
                    toErase.Add(l);
                }
                else if (l is LcPolyLine polyLine)
                {
                    // Only a polyline made of exactly one straight segment is converted; any other
                    // polyline is left as it is.
                    if (polyLine.Curve2ds.Count == 1 && polyLine.Curve2ds[0] is Line2d curve)
                    {
                        LcAxisLine axisLine = new LcAxisLine(curve.Start, curve.End);
                        axisLine.Initilize(l.Document);
                        axisLine.Layer = "AD-AXIS-AXIS";
                        toInsert.Add(axisLine);
                        toErase.Add(l);
                    }
                }
            }
            vportRt.ActiveElementSet.RemoveElements(toErase);
            vportRt.ActiveElementSet.InsertElements(toInsert);
        }

        #endregion

        #region 绘制

        public override void DrawTemp(LcCanvas2d canvas)
        {
            // Draws only during ExecCreate's insertion-point prompt.
            if (axisLines != null && pointInputer != null)
            {
                LcPaint linePaint = new LcPaint
                {
                    Color = new Color().Set(0xFF0000),
                    IsStroke = true
                };
                // The lines are stored relative to the origin, so translating them by the live
                // cursor point shows where they will land before the click.
                var matrix = Matrix3.GetTranslate(pointInputer.InputP);
                foreach (LcLine line in axisLines)
                {
                    canvas.DrawLine(linePaint, line.Start, line.End, matrix);
                }
            }
        }

        #endregion
    }
}
