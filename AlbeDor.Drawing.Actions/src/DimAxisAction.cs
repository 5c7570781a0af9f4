/*
 * Implements the editor behaviour for axis-grid dimensions (DimAxis elements): interactive
 * commands to create them from picked axis lines, renumber their labels, add labels and enter
 * label-delete mode, plus drawing, stretch previews, grips, property editors, ribbon buttons and
 * the double-click edit command. Creation flows from ExecCreate, which gathers dialog options and
 * an ordered list of axis lines, into the static CreateMultAxisDim. That method builds the
 * DimPointByPoint chains and one DimAxis, which ExecCreate then inserts into the active element
 * set. Commands run between StartCreating and EndCreating, or stop through Cancel. Status,
 * RefPoint, PointInputer and delSelectStartPoint are shared with DrawAuxLines, which draws the
 * rubber-band line while a command waits for input.
 */
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Element action registered for BuiltinElementType.DimAxis; command methods rely on docRt,
    /// vportRt, docEditor and commandCtrl from the base class, while the drawing and grip overrides
    /// work from the element passed in.
    /// </summary>
    public class DimAxisAction : ElementAction
    {
        /// <summary>
        /// Builds the instance that Initilize registers; unlike the editor-bound constructor it
        /// does not touch any document, so no text style is checked here.
        /// </summary>
        public DimAxisAction()
        {

        }
        /// <summary>
        /// Makes sure the "_FY_AXIS" text style exists in the editor's document before any command
        /// creates axis labels; DimAxis.Create_FY_AXIS is only called when the style is missing, so
        /// repeated construction adds nothing.
        /// </summary>
        public DimAxisAction(IDocumentEditor docEditor) : base(docEditor)
        {
            if (!this.docRt.Document.TextStyles.Contains("_FY_AXIS"))
            {
                DimAxis.Create_FY_AXIS(this.docRt.Document);
            }
        }
        /// <summary>
        /// Stores one instance both in ElementActions.DimAxis and in LcDocument.ElementActions
        /// under BuiltinElementType.DimAxis, so element lookups and direct references reach the
        /// same object.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimAxis = new DimAxisAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimAxis, ElementActions.DimAxis);
        }
        /// <summary>
        /// These four strings are copied from the dialog in ExecCreate: currentAction picks the
        /// mode, startAxisNum the first label, dimStyle which side(s) get dimension chains;
        /// arragementRule is copied alongside them.
        /// </summary>
        string currentAction;
        string startAxisNum;
        string dimStyle;
        string arragementRule;
        /// <summary>
        /// Selects the rubber-band line drawn by DrawAuxLines: ExecAddLabel sets "Add" and
        /// ExecDelLabel sets "Del"; nothing shown here sets it back to "None".
        /// </summary>
        string Status = "None";
        /// <summary>
        /// Runs the create command: a modal dialog supplies the mode and style, then for "多轴标注" the
        /// user picks a start and an end axis line, removes unwanted lines, and the remaining
        /// parallel lines are sorted and handed to CreateMultAxisDim; the returned elements are
        /// inserted into the active element set.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            //显示可视化窗口
            IAxisDimWindow dimStyleWindow = (IAxisDimWindow)AppRuntime.UISystem.CreateWindow("AxisDimWindow");

            // Any dialog result other than OK, including closing the window, cancels the whole
            // command before anything is picked.
            if (AppRuntime.UISystem.ShowDialog(dimStyleWindow) != LcDialogResult.OK)
            {
                Cancel();
                return;
            }
            currentAction = dimStyleWindow.CurrentAction;
            startAxisNum = dimStyleWindow.StartAxisNum;
            dimStyle = dimStyleWindow.DimStyle;
            arragementRule = dimStyleWindow.ArragementRule;

            #region 多轴标注
            // The outer loop restarts the whole pick sequence from the start axis; it runs again
            // when the same line is picked twice or when every candidate line was excluded, and
            // only ends by cancelling or after elements are inserted.
            if (currentAction == "多轴标注")
            {
                //先选择起始的两根轴线
                ElementInputerOnce elementInputOnce = new ElementInputerOnce(docEditor);
                //循环选择多次，处理两条平行轴线之间其它轴线的选择问题
                while (true)
                {
                    //提示选择起始轴线
                    InputResult result0 = await elementInputOnce.Execute("请选择起始轴线<退出>: ");
                    // Cancelling either prompt ends the command; a pick that is empty or not an
                    // LcAxisLine only prints a message and asks again.
                    if (result0.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // The same element picker object is reused for the start and end prompts.
                    if (result0.ValueX == null || !(result0.ValueX is LcAxisLine))
                    {
                        commandCtrl.WriteInfo("选择无效，重新选择!");
                        continue;
                    }
                    //提示选择终至轴线
                    InputResult result1;
                    // Loops until a valid end axis is picked, so an invalid pick here does not
                    // lose the start axis already chosen.
                    while (true)
                    {
                        result1 = await elementInputOnce.Execute("请选择终止轴线<退出>: ");
                        if (result1.IsCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result1.ValueX == null || !(result1.ValueX is LcAxisLine))
                        {
                            commandCtrl.WriteInfo("选择无效，重新选择!");
                            continue;
                        }
                        break;
                    }


                    //确保选择的两根轴线是不同的
                    if (result0.ValueX != result1.ValueX)
                    {
                        //找到在这两条轴线之间的所有轴线
                        List<LcAxisLine> selectLines = new List<LcAxisLine>();

                        // Both casts succeed because the loops above only let LcAxisLine results
                        // through.
                        LcAxisLine startLine = result0.ValueX as LcAxisLine;
                        LcAxisLine endLine = result1.ValueX as LcAxisLine;

                        //当选中起始和终止轴线都不水平或都不垂直（角度正交）时，取消操作
                        if (Math.Abs(startLine.Angle) != Math.Abs(endLine.Angle))
                        {
                            // Lines whose absolute angles differ are treated as non-parallel and
                            // the command ends instead of re-prompting; the comparison is exact,
                            // so for example angles of π/2 and -π/2 pass while 0 and a tiny
                            // non-zero value do not.
                            Cancel();
                            return;
                        }
                        // The bounding box of the four endpoints of the start and end lines
                        // becomes the search area; every axis line with the same absolute angle
                        // that meets this box becomes a candidate.
                        Box2 box = new Box2().SetFromPoints(new Vector2[] { startLine.Start, startLine.End, endLine.Start, endLine.End });
                        Polygon2d poly = box.ToPolygon();
                        // ToList takes a snapshot of the element set before scanning it.
                        foreach (var line in vportRt.ActiveElementSet.Elements.OfType<LcAxisLine>().ToList())
                        {
                            //选择与起始线平行的轴线
                            if (Math.Abs(line.Angle) == Math.Abs(startLine.Angle) && line.IntersectWithBox(poly))
                            {
                                // Candidates are added in element-set order; they are sorted later
                                // once the layout direction is known.
                                selectLines.Add(line);
                            }
                        }

                        //提示是否需要重新选择轴线
                        bool reselect = false;
                        // Lets the user drop candidates repeatedly: an empty selection or one with
                        // no axis lines ends the loop, and each selection of axis lines removes
                        // them from the candidates and asks again.
                        while (true)
                        {
                            InputResult result2 = await new ElementSetInputer(docEditor).Execute("请选择不需要标注的轴线:");
                            if (result2.IsCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (result2.ValueX == null)
                                break;
                            // The set inputer's value is cast to List<LcElement>, and only the
                            // axis lines in it count.
                            IEnumerable<LcAxisLine> cancleLines = ((List<LcElement>)result2.ValueX).OfType<LcAxisLine>();
                            if (cancleLines.Count() > 0)
                            {
                                //选择到了标注轴线，则需要从需要添加的selectLines中去除
                                foreach (var cancleLine in cancleLines)
                                {
                                    if (selectLines.Contains(cancleLine))
                                    {
                                        selectLines.Remove(cancleLine);
                                    }
                                }

                                // If nothing is left to dimension, the reselect flag sends control
                                // back to the start-axis prompt rather than creating an empty
                                // dimension.
                                if (selectLines.Count() <= 0)
                                {
                                    reselect = true;
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        if (reselect)
                            continue;


                        //根据起始线的角度，将选择的轴线从左至右或从上至下排序
                        double startLineAngle1 = MathEx.RadianToDegree(startLine.Angle);
                        // The point where the start axis was clicked is passed on so
                        // CreateMultAxisDim can put single-side dimensions at the nearer end of
                        // the line.
                        var selectedPoint = result0.Extent as Vector2;
                        // Angles in (45,135] or (225,315] degrees count as near-vertical, so lines
                        // are sorted by X; all others by Y. The sort direction runs from the start
                        // line toward the end line so the first label lands on the start line,
                        // e.g. start at X=8000 and end at X=0 gives the order 8000, 4000, 0.
                        if ((startLineAngle1 > 45 && startLineAngle1 <= 135) || (startLineAngle1 > 225 && startLineAngle1 <= 315))
                        {
                            if (startLine.Start.X <= endLine.Start.X)
                            {
                                selectLines = selectLines.OrderBy(ele => ele.Start.X).ToList();
                            }
                            else
                            {
                                selectLines = selectLines.OrderBy(ele => -ele.Start.X).ToList();
                            }
                        }
                        else
                        {
                            if (startLine.Start.Y <= endLine.Start.Y)
                            {
                                selectLines = selectLines.OrderBy(ele => ele.Start.Y).ToList();
                            }
                            else
                            {
                                selectLines = selectLines.OrderBy(ele => -ele.Start.Y).ToList();
                            }
                        }

                        // The first list entry, which after sorting is the line nearest the start
                        // side, becomes the reference line for the whole dimension.
                        var res = CreateMultAxisDim(docRt.Document, selectLines, dimStyle, selectedPoint, startAxisNum);
                        vportRt.ActiveElementSet.InsertElements(res);

                        // Leaves the outer pick loop once the elements are inserted.
                        break;
                    }
                }
            }
            #endregion

            #region 单轴标注
            else if (currentAction == "单轴标注")
            {

            }
            #endregion

            // Both modes end here; reaching this point means the dialog was accepted and no prompt
            // was cancelled.
            EndCreating();

        }

        /// <summary>
        /// Builds the elements for one axis-grid dimension over lines already ordered along the
        /// grid: the first line is the reference, and cross lines through its two ends collect one
        /// dimension point per axis line on each side. Dimension chains are placed 2500 and 3300
        /// units beyond the chosen end(s), and a DimAxis carries the labels. It is static and takes
        /// the document explicitly, and it returns the elements without inserting them.
        /// </summary>
        public static List<LcElement> CreateMultAxisDim(LcDocument document, List<LcAxisLine> axisLines, string dimStyle, Vector2 selectedPoint, string startAxisNum = "", List<string> axisNums = null)
        {
            // The text style check is repeated here because this static method can be called with
            // a document that no editor constructor has prepared.
            if (!document.TextStyles.Contains("_FY_AXIS"))
            {
                DimAxis.Create_FY_AXIS(document);
            }

            List<LcElement> eles = new List<LcElement>();
            // A null or empty list returns an empty result; the text style may still have been
            // created.
            if (axisLines == null || axisLines.Count < 1)
                return eles;
            // All directions and offsets below are measured from the first line only, so the input
            // order decides which line is the reference.
            LcAxisLine firstLine = axisLines[0];

            //计算公共的标注线起点DimPoint和终点DimEndPoint
            double startLineAngle = MathEx.RadianToDegree(firstLine.Angle);
            // A caller-supplied axisNums list is used as it is, and startAxisNum is then ignored;
            // otherwise one label per line is generated.
            if (axisNums == null)
            {
                // An empty start label defaults by orientation: near-vertical lines (same bands as
                // in ExecCreate) start at "1", all others at "A"; e.g. a first line at 90° gives
                // "1" and one at 0° gives "A".
                if (startAxisNum == "")
                {
                    //轴线为上下排布，轴号从1开始
                    if ((startLineAngle > 45 && startLineAngle <= 135) || (startLineAngle > 225 && startLineAngle <= 315))
                    {
                        startAxisNum = "1";
                    }
                    //轴线为左右排布，轴号从A开始
                    else
                    {
                        startAxisNum = "A";
                    }
                }
                axisNums = DimAxis.CreateAxisNums(startAxisNum, axisLines.Count);
            }



            //生成DimPoint1、DimPoint2，并将轴线端点投影到DimPoint
            //如果选择的点离轴线的起始点1（firstLine.Start）距离更近，轴网标注就从起始点标
            double startDis = selectedPoint.DistanceTo(firstLine.Start);
            // Ties go to "start": a pick 300 units from both ends chooses the start side.
            double endDis = selectedPoint.DistanceTo(firstLine.End);
            // selPointType decides which end gets the chains and labels when only one side is
            // dimensioned.
            string selPointType = startDis <= endDis ? "start" : "end";

            // lineAxisDir is the unit direction of the first line, and dimAxisDir is that
            // direction turned +90°; e.g. a line from (0,0) to (0,10000) gives lineAxisDir (0,1)
            // and dimAxisDir (-1,0).
            Vector2 lineAxisDir = (firstLine.End - firstLine.Start).Normalize();
            Vector2 dimAxisDir = (firstLine.End - firstLine.Start).RotateAround(Vector2.Zero, Math.PI / 2).Normalize();
            // xLine1 and xLine2 are infinite lines through the first line's start and end,
            // perpendicular to it; each axis line's dimension points are placed on them.
            XLine2d xLine1 = new XLine2d(firstLine.Start, dimAxisDir);
            XLine2d xLine2 = new XLine2d(firstLine.End, dimAxisDir);

            //存储每根轴线的dimpoint和dimEndPoint
            var DimPoints = new List<(Vector2 dimPoints, Vector2 dimEndPoints)>();
            // Per line, isFirst and isEnd record whether the line really reaches the start-side or
            // end-side cross line; only those lines get a label or a chain point on that side.
            var isShowAxis = new List<(bool isFirst, bool isEnd)>();
            for (int i = 0; i < axisLines.Count; i++)
            {
                bool isFirst = true;
                bool isEnd = true;
                // A line that misses xLine1 (tolerance 0.1) still gets a point: the foot of the
                // perpendicular from its own Start onto xLine1. The flag is cleared so that side
                // shows no label. The "* 10" only supplies a second point along the cross
                // direction.
                Vector2 dimPoints = Intersect2d.LineWithXLine(axisLines[i].Line, xLine1, 0.1);
                if (dimPoints == null)
                {
                    isFirst = false;
                    dimPoints = Line2d.FindFoot(firstLine.Start, firstLine.Start + dimAxisDir * 10, axisLines[i].Start);
                }

                // Same rule on the end side, using the line's End for the fallback projection.
                Vector2 dimEndPoints = Intersect2d.LineWithXLine(axisLines[i].Line, xLine2, 0.1);
                if (dimEndPoints == null)
                {
                    isEnd = false;
                    dimEndPoints = Line2d.FindFoot(firstLine.End, firstLine.End + dimAxisDir * 10, axisLines[i].End);
                }
                // DimPoints keeps one entry per input line, in input order, whether or not the
                // line reaches either side.
                DimPoints.Add((dimPoints, dimEndPoints));
                isShowAxis.Add((isFirst, isEnd));
            }


            // DimPoint and DimEndPoint lie 10 units beyond each end of the first line; e.g.
            // (0,0)-(0,10000) gives (0,-10) and (0,10010).
            Vector2 DimPoint = firstLine.Start - (firstLine.End - firstLine.Start).Normalize() * 10;
            Vector2 DimEndPoint = firstLine.End + (firstLine.End - firstLine.Start).Normalize() * 10;

            List<Vector2> DimPoints1 = new List<Vector2>();
            List<Vector2> DimPoints2 = new List<Vector2>();

            // Every line except the last adds a chain point only on the sides it reaches; the last
            // line is added to both chains unconditionally below, so each chain has at least one
            // point.
            for (int i = 0; i < DimPoints.Count - 1; i++)
            {
                if (isShowAxis[i].isFirst)
                {
                    DimPoints1.Add(DimPoints[i].dimPoints.Clone());
                }

                if (isShowAxis[i].isEnd)
                {
                    DimPoints2.Add(DimPoints[i].dimEndPoints.Clone());
                }

            }
            // Clones keep the chain points separate from the Vector2 objects stored in DimPoints,
            // which is handed to DimAxis.
            DimPoints1.Add(DimPoints.Last().dimPoints.Clone());
            DimPoints2.Add(DimPoints.Last().dimEndPoints.Clone());

            // "双侧标注" puts a detailed chain and an overall chain (first to last point only) at both
            // ends. The second argument places each chain along the first line: with
            // (0,0)-(0,10000), the chains sit through (0,-2500) and (0,-3300), and through
            // (0,12500) and (0,13300).
            if (dimStyle == "双侧标注")
            {
                DimPointByPoint dimLine1 = new DimPointByPoint(DimPoints1, firstLine.Start - lineAxisDir * 2500, document);
                DimPointByPoint dimLine2 = new DimPointByPoint(new List<Vector2>(new Vector2[] { DimPoints1.First().Clone(), DimPoints1.Last().Clone() }), firstLine.Start - lineAxisDir * 3300, document);
                DimPointByPoint dimLine3 = new DimPointByPoint(DimPoints2, firstLine.End + lineAxisDir * 2500, document);
                DimPointByPoint dimLine4 = new DimPointByPoint(new List<Vector2>(new Vector2[] { DimPoints2.First().Clone(), DimPoints2.Last().Clone() }), firstLine.End + lineAxisDir * 3300, document);
                // Each DimPointByPoint is initialised against the document before it is returned.
                dimLine1.Initilize(document);
                dimLine2.Initilize(document);
                dimLine3.Initilize(document);
                dimLine4.Initilize(document);
                eles.AddRange(new[] { dimLine1, dimLine2, dimLine3, dimLine4 });
            }
            else if (dimStyle == "单侧标注")
            {
                // "单侧标注" puts both chains at the end of the first line nearer to the picked point.
                if (selPointType == "start")
                {
                    DimPointByPoint dimLine1 = new DimPointByPoint(DimPoints1, firstLine.Start - lineAxisDir * 2500, document);
                    DimPointByPoint dimLine2 = new DimPointByPoint(new List<Vector2>(new Vector2[] { DimPoints1.First().Clone(), DimPoints1.Last().Clone() }), firstLine.Start - lineAxisDir * 3300, document);
                    dimLine1.Initilize(document);
                    dimLine2.Initilize(document);
                    eles.AddRange(new[] { dimLine1, dimLine2 });

                }
                else
                {
                    DimPointByPoint dimLine1 = new DimPointByPoint(DimPoints2, firstLine.End + lineAxisDir * 2500, document);
                    DimPointByPoint dimLine2 = new DimPointByPoint(new List<Vector2>(new Vector2[] { DimPoints2.First().Clone(), DimPoints2.Last().Clone() }), firstLine.End + lineAxisDir * 3300, document);
                    dimLine1.Initilize(document);
                    dimLine2.Initilize(document);
                    eles.AddRange(new[] { dimLine1, dimLine2 });
                }

            }
            else
            {
                // Any other style value puts the chains at the end opposite the picked point; e.g.
                // a pick near Start yields chains beyond End.
                if (selPointType == "start")
                {
                    DimPointByPoint dimLine3 = new DimPointByPoint(DimPoints2, firstLine.End + lineAxisDir * 2500, document);
                    DimPointByPoint dimLine4 = new DimPointByPoint(new List<Vector2>(new Vector2[] { DimPoints2.First().Clone(), DimPoints2.Last().Clone() }), firstLine.End + lineAxisDir * 3300, document);
                    dimLine3.Initilize(document);
                    dimLine4.Initilize(document);
                    eles.AddRange(new[] { dimLine3, dimLine4 });
                }
                else
                {
                    DimPointByPoint dimLine1 = new DimPointByPoint(DimPoints1, firstLine.Start - lineAxisDir * 2500, document);
                    DimPointByPoint dimLine2 = new DimPointByPoint(new List<Vector2>(new Vector2[] { DimPoints1.First().Clone(), DimPoints1.Last().Clone() }), firstLine.Start - lineAxisDir * 3300, document);
                    dimLine1.Initilize(document);
                    dimLine2.Initilize(document);
                    eles.AddRange(new[] { dimLine1, dimLine2 });
                }

            }

            //创建轴标，起始或终止点可能会有多余轴线
            if (dimStyle != "双侧标注")
            {
                // For every style except "双侧标注", labels on the side not named by selPointType are
                // switched off. In the fallback style this keeps labels at the picked end while
                // the chains sit at the other end.
                if (selPointType == "start")
                {
                    for (int i = 0; i < isShowAxis.Count; i++)
                    {
                        //只要起始处需要轴标，终点处不需要
                        isShowAxis[i] = (isShowAxis[i].isFirst, false);
                    }
                }
                else
                {
                    for (int i = 0; i < isShowAxis.Count; i++)
                    {
                        //只要终点处需要轴标，起始处不需要
                        isShowAxis[i] = (false, isShowAxis[i].isEnd);
                    }
                }
            }
            // The DimAxis receives every line's points and the final flags, not the filtered chain
            // lists, so hidden positions are still stored.
            DimAxis dimAxis = new DimAxis(DimPoints, isShowAxis, axisNums, DimPoint, DimEndPoint, 4);
            dimAxis.Initilize(document);
            // The DimAxis is the last element, after the chains.
            eles.Add(dimAxis);

            return eles;
        }


        /// <summary>
        /// Holds the dimension being text-edited; it is set from the current selection and cleared
        /// once the edit is applied.
        /// </summary>
        DimAxis dimAxis;
        /// <summary>
        /// Edits one label through a text window placed at the label on screen. args[0] names the
        /// side ("IndexTexts1" or "IndexTexts2") and args[1] the index, as encoded by
        /// GetDoubleClickCmd. Only the first selected element is used; if it is not a DimAxis the
        /// method returns before StartCreating.
        /// </summary>
        public async void ExecTextEdit(string[] args = null)
        {
            this.dimAxis = this.docRt.Action.SelectedElements[0] as DimAxis;
            if (this.dimAxis == null)
                return;
            await StartCreating();

            // args must hold at least two entries and args[1] must parse as an integer for this
            // command.
            string type = args[0];
            int argIndex = int.Parse(args[1]);
            DimTextIndex indexText = null;
            // Any other side name leaves indexText null.
            if (type == "IndexTexts1")
            {
                indexText = this.dimAxis.Indexs1[argIndex];
            }
            else if (type == "IndexTexts2")
            {
                indexText = this.dimAxis.Indexs2[argIndex];
            }
            // The label location is converted from world to viewport coordinates and then to
            // screen coordinates for SetLocation.
            var pos = vportRt.ConvertWcsToSrc(indexText.Location, null);
            pos = vportRt.Control.PointToScreen(pos);
            ITextEditWindow textEditWindow = (ITextEditWindow)AppRuntime.UISystem.CreateWindow("TextEditWindow", indexText.IndexTextString);
            textEditWindow.SetLocation((int)pos.X, (int)pos.Y);
            // Only an explicit Cancel result aborts; any other dialog result applies the text.
            if (AppRuntime.UISystem.ShowDialog(textEditWindow) == LcDialogResult.Cancel)
            {
                Cancel();
                return;
            }
            string val = textEditWindow.TextString;
            // The new text is written to the same index on both sides, whichever side was
            // double-clicked, so both ends keep the same label.
            this.dimAxis.Indexs1[argIndex].IndexTextString = val;
            this.dimAxis.Indexs2[argIndex].IndexTextString = val;


            this.dimAxis = null;
            EndCreating();
        }



        #region 重排轴号
        /// <summary>
        /// Renumbers labels from a picked one to the end of the dimension. An empty answer keeps
        /// the current label as the start, "." starts from an empty label, and earlier labels are
        /// untouched; e.g. 6 labels, pick index 2 and answer "C": CreateAxisNums("C", 4) fills
        /// indices 2 to 5.
        /// </summary>
        public async void ExecReAxisNo(string[] args = null)
        {
            await StartCreating();
            //提示选择轴标
            ElementInputerOnce elementInputOnce = new ElementInputerOnce(docEditor);
            InputResult result0;
            while (true)
            {
                result0 = await elementInputOnce.Execute("请选择需要重排的第一根轴号<退出>:");

                // Cancelling or picking nothing ends the command; picking another element type
                // only prints a message and re-prompts.
                if (result0.IsCancelled || result0.ValueX == null)
                {
                    Cancel();
                    return;
                }
                if (result0.ValueX is DimAxis)
                    break;
                commandCtrl.WriteInfo("选择无效，重新选择!");
            }

            DimAxis dimAxis = result0.ValueX as DimAxis;
            Vector2 selPoint = result0.Extent as Vector2;
            // GetIndex maps the pick point to a label index; -1 means no label was hit, and the
            // command ends without changes.
            int selPointIndex = dimAxis.GetIndex(selPoint);
            if (selPointIndex != -1)
            {
                string curTextString = dimAxis.Indexs1[selPointIndex].IndexTextString;
                var textResult = await new CmdTextInputer(docEditor).Execute($"请输入新的轴号(.空号)<{curTextString}>:");
                // A null text result is treated as cancelled.
                if (textResult == null)
                {
                    Cancel();
                    return;
                }
                string startNumText = textResult.ValueX;
                if (startNumText == "")
                {
                    startNumText = curTextString;
                }
                else if (startNumText == ".")
                {
                    startNumText = "";
                }
                // count covers the picked label and every label after it.
                int count = dimAxis.Indexs1.Count - selPointIndex;
                var axisNums = DimAxis.CreateAxisNums(startNumText, count);
                //只更新重排轴后的所有轴号
                for (int i = selPointIndex; i < dimAxis.Indexs1.Count; i++)
                {
                    // Both sides receive the same new label at each index.
                    var newtxtString = axisNums[i - selPointIndex];
                    dimAxis.Indexs1[i].IndexTextString = newtxtString;
                    dimAxis.Indexs2[i].IndexTextString = newtxtString;
                }

            }
            EndCreating();
        }
        #endregion


        #region 添补轴号
        /// <summary>
        /// RefPoint is the base of the rubber-band line while adding a label. PointInputer is kept
        /// in a field so DrawAuxLines can read its current input point; Cancel sets it to null.
        /// </summary>
        Vector2 RefPoint;
        PointInputer PointInputer;
        /// <summary>
        /// Adds a label to an existing dimension: after the user picks a label, the user clicks a
        /// position, or first chooses R to set a new reference point. The options window is
        /// modeless (ShowWindow), and its settings are read through AxisNoSetting. The window is
        /// closed on every return path.
        /// </summary>
        public async void ExecAddLabel(string[] args = null)
        {
            this.Status = "Add";

            this.docRt.Action.ClearSelects();
            await StartCreating();
            //显示可视化窗口
            IAxisAddLabelWindow axisLabelWindow = (IAxisAddLabelWindow)AppRuntime.UISystem.CreateWindow("AddAxisNumWindow");
            AppRuntime.UISystem.ShowWindow(axisLabelWindow);
            //提示选择轴标
            ElementInputerOnce elementInputOnce = new ElementInputerOnce(docEditor);
            InputResult result0;
            while (true)
            {
                // Same pick rules as in ExecReAxisNo: cancel or empty ends, wrong type re-prompts.
                result0 = await elementInputOnce.Execute("请选择需要重排的第一根轴号<退出>:");

                if (result0.IsCancelled || result0.ValueX == null)
                {
                    AppRuntime.UISystem.CloseWindow(axisLabelWindow);
                    Cancel();
                    return;
                }
                if (result0.ValueX is DimAxis)
                    break;
                commandCtrl.WriteInfo("选择无效，重新选择!");
            }

            DimAxis dimAxis = result0.ValueX as DimAxis;
            Vector2 selPoint = result0.Extent as Vector2;
            int selPointIndex = dimAxis.GetIndex(selPoint);
            if (selPointIndex != -1)
            {
                //选择离用户点最近的那个startDimPoint或endDimPoint作为轴网标注的参考点
                RefPoint = dimAxis.DimPoints1[selPointIndex].DistanceTo(selPoint) <= dimAxis.DimPoints2[selPointIndex].DistanceTo(selPoint) ? dimAxis.DimPoints1[selPointIndex] : dimAxis.DimPoints2[selPointIndex];
                this.PointInputer = new PointInputer(docEditor, null);
                this.docRt.Document.SnapPrePoint = RefPoint;

                while (true)
                {
                    // Length/angle input for the position prompt; the reference-point prompt below
                    // switches to coordinate input, so this is reset on every pass.
                    this.PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                    InputResult result1 = await this.PointInputer.Execute($"请点取新轴号的位置或 [参考点(R)]<退出>:", false);
                    if (result1.IsCancelled)
                    {
                        AppRuntime.UISystem.CloseWindow(axisLabelWindow);
                        Cancel();
                        return;
                    }
                    // With no point, an option other than R prints a hint; in every no-point case
                    // the reference-point prompt follows.
                    if (result1.ValueX == null)
                    {
                        if (result1.Option != null && result1.Option != "R")
                        {
                            commandCtrl.WriteInfo("需要点或选项关键字");
                        }
                    }
                    else
                    {
                        var pt = result1.ValueX as Vector2;
                        // A clicked point adds the label, using the three current AxisNoSetting
                        // values, and ends the loop.
                        dimAxis.AddDimPoint(pt, AxisNoSetting.AxisDimStyle, AxisNoSetting.IsReAxisNo, AxisNoSetting.IsAppendAxisNo);
                        break;

                    }

                    InputResult result2;
                    bool retry = false;
                    while (true)
                    {
                        // Coordinate input for the reference point.
                        this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                        result2 = await this.PointInputer.Execute($"参考点:", false);
                        // A cancelled reference prompt ends the command only when PointInputer is
                        // already null, which Cancel causes; otherwise the result goes on to the
                        // checks below.
                        if (result2.IsCancelled)
                        {
                            if (this.PointInputer == null)
                            {
                                AppRuntime.UISystem.CloseWindow(axisLabelWindow);
                                Cancel();
                                return;
                            }
                        }
                        // No point and no option returns to the position prompt with the old base;
                        // an option without a point prints a message and asks for the reference
                        // point again.
                        if (result2.ValueX == null)
                        {
                            if (result2.Option == null)
                            {
                                retry = true;
                                break;
                            }
                            else
                            {
                                commandCtrl.WriteInfo("点无效");
                                continue;
                            }
                        }
                        break;
                    }
                    if (retry)
                        continue;
                    // The new point replaces RefPoint, so the rubber-band line and the next
                    // position prompt start from it.
                    var refPoint = result2.ValueX as Vector2;
                    this.RefPoint = refPoint;
                }
            }

            AppRuntime.UISystem.CloseWindow(axisLabelWindow);
            EndCreating();
        }

        #endregion

        #region 删除轴号

        /// <summary>
        /// Start of the rubber-band line drawn while Status is "Del".
        /// </summary>
        Vector2 delSelectStartPoint;

        /// <summary>
        /// Enters label-delete mode: sets Status to "Del", clears the selection, starts a command
        /// and shows a modeless window; the method returns right after the window is shown.
        /// </summary>
        public async void ExecDelLabel(string[] args = null)
        {
            this.Status = "Del";

            this.docRt.Action.ClearSelects();
            await StartCreating();
            //显示可视化窗口
            IAxisDelLabelWindow axisLabelWindow = (IAxisDelLabelWindow)AppRuntime.UISystem.CreateWindow("DelAxisNumWindow", Array.Empty<object>());
            AppRuntime.UISystem.ShowWindow(axisLabelWindow);
        }
        #endregion
        /// <summary>
        /// After the base cancel, PointInputer is set to null so DrawAuxLines stops drawing and
        /// ExecAddLabel's cancelled-prompt check can end the command.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            this.PointInputer = null;
        }

        /// <summary>
        /// The rubber-band line is drawn only when the mode matches, its start point is set and a
        /// PointInputer exists; it runs to the inputer's current point.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (this.Status == "Add" && RefPoint != null && this.PointInputer != null)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, RefPoint, this.PointInputer.InputP);
            }
            if (this.Status == "Del" && delSelectStartPoint != null && this.PointInputer != null)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, delSelectStartPoint, this.PointInputer.InputP);
            }
        }
        /// <summary>
        /// Turns the offset into a translation matrix and uses the matrix overload.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            this.Draw(canvas, element, AlbeDor.MathLib.Matrix3.GetTranslate(offset));
        }
        /// <summary>
        /// Draws only the Line2d curves from GetCurves, then each label whose IsShowAxis flag is
        /// set, through the label's own RtAction bound to this viewport. Indexs2 and both flag
        /// lists are indexed with Indexs1's count, so all four must have the same length.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dim = element as DimAxis;
            LcPaint pen = this.GetDrawPen(element, true);
            //画轴网 
            foreach (var curve in dim.GetCurves())
            {
                if (curve is Line2d)
                {
                    canvas.DrawCurve(pen, curve, matrix);
                }
            }
            for (int i = 0; i < dim.Indexs1.Count; i++)
            {
                var indexText = dim.Indexs1[i];
                if (dim.IsShowAxis1[i])
                    (indexText.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText, matrix);
                var indexText2 = dim.Indexs2[i];
                if (dim.IsShowAxis2[i])
                    (indexText2.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText2, matrix);
            }
        }

        /// <summary>
        /// Preview while stretching by a box. If the box holds dimension points on both sides,
        /// nothing is drawn here. If only one side's points are inside, that side moves by the full
        /// translate, and the other side moves by translate projected onto DimPointDir. Otherwise,
        /// when the box holds a leader-line end, that side's leaders are drawn stretched.
        /// </summary>
        public override void DrawStretch(LcCanvas2d canvas, LcElement element, Vector2 translate, Box2 box)
        {
            var dim = element as DimAxis;
            //textElement拉伸或移动
            bool isCurSelect = dim.DimPoints1.Any(p => box.ContainsPoint(p)) && dim.DimPoints2.Any(p => box.ContainsPoint(p));
            // Preview lines use the auxiliary pen, not the element's pen.
            LcPaint pen = Constants.auxElementPen;
            if (!isCurSelect)
            {
                bool isFirst = dim.DimPoints1.Any(p => box.ContainsPoint(p));
                bool isEnd = dim.DimPoints2.Any(p => box.ContainsPoint(p));

                if (isFirst)
                {//选择整个dim的左边点
                    // firstOffset is the translate projected onto DimPointDir; e.g. DimPointDir
                    // (1,0) and translate (200,300) give (200,0), so the far side slides along the
                    // grid but not across it.
                    Vector2 firstPoint = dim.DimPoints1[0] + translate;
                    Vector2 firstOffset = Line2d.FindFoot(dim.DimPoints1.First(), dim.DimPoints1.First() + dim.DimPointDir * 10, firstPoint) - dim.DimPoints1[0];
                    Matrix3 firstTransMatrix = AlbeDor.MathLib.Matrix3.GetTranslate(translate);
                    Matrix3 firstTransMatrixWithOffset = AlbeDor.MathLib.Matrix3.GetTranslate(firstOffset);

                    // Side-1 leaders and labels use the full translate; side-2 ones use only the
                    // projected offset.
                    for (int i = 0; i < dim.DimPoints1.Count; i++)
                    {
                        if (dim.IsShowAxis1[i])
                        {
                            Vector2 fp1 = dim.DimPoints1[i] + translate;
                            Vector2 fp2 = fp1 + dim.DimLineDir1 * dim.LeaderLineLengths1[i] * dim.DimScale;
                            canvas.DrawLine(pen, fp1, fp2);

                            var indexText = dim.Indexs1[i];
                            //画轴号
                            (indexText.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText, firstTransMatrix);
                        }
                        if (dim.IsShowAxis2[i])
                        {
                            Vector2 dp1 = dim.DimPoints2[i] + firstOffset;
                            Vector2 dp2 = dp1 + dim.DimLineDir2 * dim.LeaderLineLengths2[i] * dim.DimScale;
                            canvas.DrawLine(pen, dp1, dp2);

                            var indexText2 = dim.Indexs2[i];
                            //画轴号
                            (indexText2.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText2, firstTransMatrixWithOffset);
                        }
                    }
                }
                else if (isEnd)
                {//选择整个dim的右边点
                    // Mirror of the side-1 case: side 2 takes the full translate and side 1 the
                    // projected offset.
                    Vector2 endPoint = dim.DimPoints2[0] + translate;
                    Vector2 endOffset = Line2d.FindFoot(dim.DimPoints2.First(), dim.DimPoints2.First() + dim.DimPointDir * 10, endPoint) - dim.DimPoints2[0];
                    Matrix3 firstTransMatrix = AlbeDor.MathLib.Matrix3.GetTranslate(translate);
                    Matrix3 firstTransMatrixWithOffset = AlbeDor.MathLib.Matrix3.GetTranslate(endOffset);

                    for (int i = 0; i < dim.DimPoints1.Count; i++)
                    {
                        if (dim.IsShowAxis1[i])
                        {
                            Vector2 fp1 = dim.DimPoints1[i] + endOffset;
                            Vector2 fp2 = fp1 + dim.DimLineDir1 * dim.LeaderLineLengths1[i] * dim.DimScale;
                            canvas.DrawLine(pen, fp1, fp2);

                            var indexText = dim.Indexs1[i];
                            //画轴号
                            (indexText.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText, firstTransMatrixWithOffset);
                        }
                        if (dim.IsShowAxis2[i])
                        {
                            Vector2 dp1 = dim.DimPoints2[i] + translate;
                            Vector2 dp2 = dp1 + dim.DimLineDir2 * dim.LeaderLineLengths2[i] * dim.DimScale;
                            canvas.DrawLine(pen, dp1, dp2);

                            var indexText2 = dim.Indexs2[i];
                            //画轴号
                            (indexText2.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText2, firstTransMatrix);
                        }
                    }
                }
                else
                {
                    // Scans indices in order and checks side 1 before side 2 at each index; the
                    // first leader end found inside the box decides the side.
                    bool isHasIndexNumSelected1 = false;
                    bool isHasIndexNumSelected2 = false;
                    //选择的是轴号文本
                    for (int i = 0; i < dim.DimPoints1.Count; i++)
                    {
                        var dp1 = dim.DimPoints1[i] + dim.DimLineDir1 * dim.LeaderLineLengths1[i] * dim.DimScale;
                        if (box.ContainsPoint(dp1))
                        {
                            isHasIndexNumSelected1 = true;
                            break;
                        }
                        var dp2 = dim.DimPoints2[i] + dim.DimLineDir2 * dim.LeaderLineLengths2[i] * dim.DimScale;
                        if (box.ContainsPoint(dp2))
                        {
                            isHasIndexNumSelected2 = true;
                            break;
                        }
                    }
                    if (isHasIndexNumSelected1)
                    {
                        Vector2 firstPoint = dim.DimPoints1[0] + translate;
                        // Here translate is projected onto DimLineDir1, the leader direction, so
                        // only leader length changes in the preview.
                        Vector2 firstOffset = Line2d.FindFoot(dim.DimPoints1.First(), dim.DimPoints1.First() + dim.DimLineDir1 * 10, firstPoint) - dim.DimPoints1[0];
                        Matrix3 transMatrixWithOffset = AlbeDor.MathLib.Matrix3.GetTranslate(firstOffset);

                        for (int i = 0; i < dim.DimPoints1.Count; i++)
                        {
                            if (dim.IsShowAxis1[i])
                            {
                                Vector2 dp1 = dim.DimPoints1[i];
                                // These stretched leaders start at the fixed dimension points and
                                // use the common LeaderLineLength1, not the per-label lengths,
                                // plus the projected offset.
                                Vector2 dp2 = dp1 + dim.DimLineDir1 * dim.LeaderLineLength1 * dim.DimScale + firstOffset;
                                canvas.DrawLine(pen, dp1, dp2);

                                var indexText = dim.Indexs1[i];
                                //画轴号
                                (indexText.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText, transMatrixWithOffset);
                            }
                        }
                    }
                    else if (isHasIndexNumSelected2)
                    {
                        Vector2 firstPoint = dim.DimPoints2[0] + translate;
                        // Same projection for side 2, onto DimLineDir2.
                        Vector2 firstOffset = Line2d.FindFoot(dim.DimPoints2.First(), dim.DimPoints2.First() + dim.DimLineDir2 * 10, firstPoint) - dim.DimPoints2[0];
                        Matrix3 transMatrixWithOffset = AlbeDor.MathLib.Matrix3.GetTranslate(firstOffset);

                        for (int i = 0; i < dim.DimPoints2.Count; i++)
                        {
                            if (dim.IsShowAxis2[i])
                            {
                                Vector2 dp1 = dim.DimPoints2[i];
                                // Side 2 likewise uses LeaderLineLength2 for every label.
                                Vector2 dp2 = dp1 + dim.DimLineDir2 * dim.LeaderLineLength2 * dim.DimScale + firstOffset;
                                canvas.DrawLine(pen, dp1, dp2);

                                var indexText2 = dim.Indexs2[i];
                                //画轴号
                                (indexText2.RtAction as ElementAction).SetViewport(this.vportRt).Draw(canvas, indexText2, transMatrixWithOffset);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// For each visible label, a side gets a dimension-point grip, a leader-end grip when that
        /// label's leader length is non-zero, and a label-location grip. Each side also gets one
        /// shared leader grip if any label on it is visible. Grip names tell SetDragGrip which
        /// DimAxis update to call, and Index carries the label position.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var dim = element as DimAxis;
            List<ControlGrip> grips = new List<ControlGrip>();
            // isFirst and isEnd start true and turn false once any label on that side is visible;
            // the shared grips below are added only when they are false.
            var isFirst = true;
            var isEnd = true;
            for (int i = 0; i < dim.DimPoints1.Count; i++)
            {
                //选择dima
                var p1 = dim.DimPoints1[i];
                // p2 is read for every index, so DimPoints2 must be at least as long as
                // DimPoints1.
                var p2 = dim.DimPoints2[i];

                if (dim.IsShowAxis1[i])
                {
                    // Moving this grip is applied through UpdateDimPoint when the drag ends.
                    ControlGrip grip1 = new ControlGrip()
                    {
                        Element = element,
                        Name = "DimPoints1",
                        Position = p1,
                        Index = i
                    };
                    grips.Add(grip1);

                    //选择引线
                    if (dim.LeaderLineLengths1[i] != 0)
                    {
                        // The leader-end grip sits at the leader length scaled by DimScale along
                        // the side's leader direction.
                        ControlGrip grip2 = new ControlGrip()
                        {
                            Element = element,
                            Name = "LeaderLineLengths1",
                            Position = p1 + dim.DimLineDir1 * dim.LeaderLineLengths1[i] * dim.DimScale,
                            Index = i
                        };
                        grips.Add(grip2);
                    }

                    //选择轴号文字
                    ControlGrip grip3 = new ControlGrip()
                    {
                        Element = element,
                        Name = "IndexLocations1",
                        Position = dim.Indexs1[i].Location,
                        Index = i
                    };
                    grips.Add(grip3);

                    isFirst = false;
                }

                if (dim.IsShowAxis2[i])
                {
                    ControlGrip grip1 = new ControlGrip()
                    {
                        Element = element,
                        Name = "DimPoints2",
                        Position = p2,
                        Index = i,
                    };
                    grips.Add(grip1);
                    //选择引线
                    if (dim.LeaderLineLengths2[i] != 0)
                    {
                        ControlGrip grip2 = new ControlGrip()
                        {
                            Element = element,
                            Name = "LeaderLineLengths2",
                            Position = p2 + dim.DimLineDir2 * dim.LeaderLineLengths2[i] * dim.DimScale,
                            Index = i
                        };
                        grips.Add(grip2);
                    }

                    //选择轴号文字
                    ControlGrip grip3 = new ControlGrip()
                    {
                        Element = element,
                        Name = "IndexLocations2",
                        Position = dim.Indexs2[i].Location,
                        Index = i
                    };
                    grips.Add(grip3);

                    isEnd = false;

                }

            }

            // The shared grip is placed from index 0's leader end, shifted back by Radius*DimScale
            // along DimPointDir. E.g. point (0,0), DimLineDir1 (0,-1), length 10, DimScale 100,
            // Radius 4, DimPointDir (1,0) gives (-400,-1000). It has no Index because it changes
            // every label on its side.
            if (!isFirst)
            {
                ControlGrip grip1 = new ControlGrip()
                {
                    Element = element,
                    Name = "LeaderLineLength1",
                    Position = dim.DimPoints1[0] + dim.DimLineDir1 * dim.LeaderLineLengths1[0] * dim.DimScale - dim.Radius * dim.DimScale * dim.DimPointDir
                };
                grips.Add(grip1);
            }
            if (!isEnd)
            {
                ControlGrip grip1 = new ControlGrip()
                {
                    Element = element,
                    Name = "LeaderLineLength2",
                    Position = dim.DimPoints2[0] + dim.DimLineDir2 * dim.LeaderLineLengths2[0] * dim.DimScale - dim.Radius * dim.DimScale * dim.DimPointDir
                };
                grips.Add(grip1);

            }


            return grips.ToArray();

        }

        /// <summary>
        /// Latest grip, position and dimension recorded while a drag is still in progress.
        /// </summary>
        ControlGrip _grip;
        Vector2 _position;
        DimAxis _dAxis;
        /// <summary>
        /// During a drag only the grip, position and element are recorded; when the drag ends the
        /// grip name picks the DimAxis update. Plural names ("LeaderLineLengths1/2") change one
        /// label's leader, and singular ones ("LeaderLineLength1/2") change the shared length for a
        /// whole side.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var dim = element as DimAxis;
            if (!isEnd)
            {
                this._grip = grip;
                this._position = position;
                this._dAxis = dim;
            }
            else
            {//拉伸结束
                //更新dim状态
                if (grip.Name == "DimPoints1" || grip.Name == "DimPoints2")
                {
                    // The index from the grip identifies which label's point to move.
                    dim.UpdateDimPoint(grip.Name, grip.Index, position);
                }
                //更新dim.LeaderLineLengths
                if (grip.Name == "LeaderLineLengths1" || grip.Name == "LeaderLineLengths2")
                {
                    dim.UpdateLeaderLineLengthPoints(grip.Name, grip.Index, position);
                }
                if (grip.Name == "IndexLocations1" || grip.Name == "IndexLocations2")
                {
                    dim.UpdateIndexLocation(grip.Name, grip.Index, position);
                }
                if (grip.Name == "LeaderLineLength1" || grip.Name == "LeaderLineLength2")
                {
                    // The shared leader grip carries no index, so only the name and the position
                    // are passed.
                    dim.UpdateLeaderLineLengthPoint(grip.Name, position);
                }
            }
        }

        /// <summary>
        /// Adds nothing to the base drag-grip drawing.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            base.DrawDragGrip(canvas);
        }

        /// <summary>
        /// Exposes seven editable properties of the selected DimAxis. Numeric setters go through
        /// double.TryParse and leave the value unchanged when the text does not parse. The leader
        /// lengths are rounded to whole numbers and applied through UpdateLeaderLineLength rather
        /// than set directly.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return
            (
                new List<PropertyObserver>
                {
                    new PropertyObserver
                    {
                    // Scale factor that multiplies leader lengths and the label radius in the
                    // drawing and grip code above.
                    Name= "DimScale",
                    DisplayName= "出图比例",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    Getter = (ele)=> ( ele as DimAxis).DimScale,
                    Setter = (ele,value) =>
                    {
                        double scale;
                        // Unparsable text such as "abc" is silently ignored.
                        if (double.TryParse(value.ToString(),out scale))
                        {
                            (ele as DimAxis).DimScale=scale;
                        }
                    }
                    },
                    new PropertyObserver
                    {
                    Name= "TextStyle",
                    DisplayName= "文字样式",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    PropType= PropertyType.Array,
                    Source=(ele)=>ele.Document.TextStyles.textStylesByName.Keys.ToArray(),
                    Getter = (ele)=> ( ele as DimAxis).TextStyle,
                    Setter = (ele,value) =>
                    {
                        (ele as DimAxis).TextStyle=value.ToString();
                    }
                    },
                    new PropertyObserver
                    {
                    Name= "Radius",
                    DisplayName= "轴圈半径",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    Getter = (ele)=> ( ele as DimAxis).Radius,
                    Setter = (ele,value) =>
                    {
                         double rad;
                         // Radius, scaled by DimScale, also offsets the shared leader grips.
                         if (double.TryParse(value.ToString(),out rad))
                         {
                            (ele as DimAxis).Radius = rad;
                         }

                    }
                    },
                    new PropertyObserver
                    {
                    Name= "LeaderLineLength1",
                    DisplayName= "引线长度1",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    Getter = (ele)=> ( ele as DimAxis).LeaderLineLength1,
                    Setter = (ele,value) =>
                    {
                        double len;
                        if (double.TryParse(value.ToString(),out len))
                        {
                            // Math.Round with no mode rounds halves to even, so 123.6 becomes 124
                            // and 2.5 becomes 2.
                            len= Math.Round(len,0);
                            (ele as DimAxis).UpdateLeaderLineLength("LeaderLineLength1",len);
                        }
                    }
                    },
                    new PropertyObserver
                    {
                    Name= "LeaderLineLength2",
                    DisplayName= "引线长度2",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    Getter = (ele)=> ( ele as DimAxis).LeaderLineLength2,
                    Setter = (ele,value) =>
                    {
                        double len;
                        if (double.TryParse(value.ToString(),out len))
                        {
                            // Same rounding for side 2 before the shared length is updated.
                            len= Math.Round(len,0);
                            (ele as DimAxis).UpdateLeaderLineLength("LeaderLineLength2",len);
                        }
                    }
                    },
                    new PropertyObserver
                    {
                    Name= "TextHeightScale",
                    DisplayName= "文字字高系数",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    Getter = (ele)=> ( ele as DimAxis).TextHeightScale,
                    Setter = (ele,value) =>
                    {
                        double scale;
                        // Text height factor, parsed like the other numeric fields.
                        if (double.TryParse(value.ToString(),out scale))
                        {
                            (ele as DimAxis).TextHeightScale=scale;
                        }
                    }
                    },
                    new PropertyObserver
                    {
                    Name= "IsHideText",
                    DisplayName= "隐藏轴号文字",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    PropType=PropertyType.Bool,
                    Getter = (ele)=> ( ele as DimAxis).IsHideText,
                    Setter = (ele,value) =>
                    {
                        (ele as DimAxis).IsHideText=Boolean.Parse(value.ToString());
                    }
                    }
                }
            );
        }
        /// <summary>
        /// Static, so every instance of this action, and every add-label command, reads the same
        /// AxisDimStyle, IsReAxisNo and IsAppendAxisNo values.
        /// </summary>
        public static EditAxisNoSetting AxisNoSetting = new EditAxisNoSetting();

        /// <summary>
        /// Adds one "轴网标注" group after the base groups; the three command buttons are named to
        /// match the suffixes of ExecReAxisNo, ExecAddLabel and ExecDelLabel.
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var btnGroups = base.GetTabButtonGroups();
            var qbBtnGroup = new TabButtonGroup
            {
                Name = "DimAxis",
                Text = "轴网标注",
                Buttons = new List<TabButton>
                {
                    new TabButton
                    {
                        Name = "ReAxisNo",
                        Text ="重排轴号",
                        IsCommand = true,
                    },
                    new TabButton
                    {
                        Name = "AddLabel",
                        Text ="添补轴号",
                        IsCommand = true,
                    },
                    new TabButton
                    {
                        Name = "DelLabel",
                        Text ="删除轴号",
                        IsCommand = true,
                    },
                }
            };
            // The base list is extended in place and returned.
            btnGroups.Add(qbBtnGroup);
            return btnGroups;
        }

        /// <summary>
        /// Returns the text-edit command for the first label the hit polygon touches, checking
        /// every side-1 label before side 2; e.g. hitting the third side-2 label gives
        /// "DimAxisTextEdit_IndexTexts2_2", whose two suffix parts are the args ExecTextEdit
        /// expects. Returns null when no label is hit.
        /// </summary>
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            var dim = ele as DimAxis;
            for (int i = 0; i < dim.Indexs1.Count; i++)
            {
                if (dim.Indexs1[i].IntersectWithBox(hitPoly))
                    return $"DimAxisTextEdit_IndexTexts1_{i}";
            }
            for (int i = 0; i < dim.Indexs2.Count; i++)
            {
                if (dim.Indexs2[i].IntersectWithBox(hitPoly))
                    return $"DimAxisTextEdit_IndexTexts2_{i}";
            }
            // null means the double-click starts no command for this dimension.
            return null;
        }



    }
}
