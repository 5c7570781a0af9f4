/*
 * Runs an in-place editor for a multi-line text element (an LcMText, or the text of an LcMLeader).
 * ExecMTextEdit picks the element and opens a format window. It then loops, awaiting TextInputer
 * results and turning each click, drag, typed string or key code into caret moves, fragment
 * inserts or deletions on the element's MTextLines. DrawEditingTemp1 is the per-frame painter: it
 * lays out the lines through MTextAction, draws the element itself while its normal rendering is
 * off, and paints either a blinking caret or the selection highlight. The two share the caret
 * (curRow, curCol), the selection end (postRow, postCol) and insertStart, whose X is written while
 * drawing and read by the up and down keys. When the loop ends, the element is made renderable
 * again and handed back to any owning MTextAction.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;
using AlbeDor.Drawing;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 多行文本编辑
    /// </summary>
    public class TextEditAction : ElementEditAction
    {
        public LcText CurTextEle;
        public TextAction textAction;
        /// <summary>
        /// Static, so the flag is shared by every instance; it is set true on each pass of the edit
        /// loop and false when editing ends.
        /// </summary>
        public static bool IsEditing = false;

        #region 临时变量

        /// <summary>
        /// Element being edited; set by the MTextAction constructor or by ExecMTextEdit from the
        /// selection or a pick, and it can stay null if the pick fails.
        /// </summary>
        public LcMText CurMTextEle;
        /// <summary>
        /// When set, this action receives the edited element and rebuilds its display at the end of
        /// ExecMTextEdit.
        /// </summary>
        public MTextAction mTextAction;

        public MLeaderAction mLeaderAction;


        Vector2 _pos;
        /// <summary>
        /// Frame counter advanced by DrawEditingTemp1 to time the caret blink.
        /// </summary>
        int time;
        List<LcMTextFragment> _mText;

        /// <summary>
        /// Fragments between the caret and the selection end; rebuilt on every click or drag and
        /// cleared by RemoveSelectedChar.
        /// </summary>
        public List<LcMTextFragment> SelectMText = new List<LcMTextFragment>();//鼠标选中的文本集
        /// <summary>
        /// Static buffer of typed text; the edit loop inserts each of its characters as a fragment
        /// at the caret and then resets it to empty.
        /// </summary>
        public static  string  textInput = "";
        /// <summary>
        /// 选中范围
        /// </summary>
        bool isSelected = false;
        //文本集双重索引
        public int curRow;
        /// <summary>
        /// Caret: curRow indexes MTextLines, and curCol is an insertion index into that line's
        /// TextLists, from 0 (before the first fragment) to Count (after the last).
        /// </summary>
        public int curCol;
        /// <summary>
        /// Selection end in the same form; after ordering, (curRow, curCol) is the start and
        /// postCol is exclusive on postRow.
        /// </summary>
        public int postRow; private int postCol;
        /// <summary>
        /// Top and bottom of the caret line as last drawn; the up and down keys reuse insertStart.X
        /// as the column to aim for.
        /// </summary>
        Vector2 insertStart;
        Vector2 insertEnd;
        /// <summary>
        /// Translucent fill with no stroke, used for the selection rectangles.
        /// </summary>
        LcPaint _selectedPen = new LcPaint()
        {
            Color = new Color(0x233B55).SetAlpha(55, ColorSpace.AlbeDor),
            IsStroke = false
        };
        LcPaint _cursorPen = new LcPaint()
        {
            Color = new Color(0xFFFFFF),
            ZOffset = 0.1
        };
        #endregion //临时变量
        /// <summary>
        /// 创建多行文本
        /// </summary>
        /// <param name="docEditor"></param>
        public TextEditAction(IDocumentEditor docEditor) : base(docEditor)
        {
            this.commandCtrl.WriteInfo("命令：TextEdit");
        }

        /// <param name="docEditor"></param>
        public TextEditAction(IDocumentEditor docEditor, MTextAction mTextAction) : this(docEditor)
        {
            // Editing bound to an MTextAction starts on that action's element and writes the
            // result back to it when editing ends.
            this.mTextAction = mTextAction;
            this.CurMTextEle = mTextAction.mText;
        }
        /// <summary>
        /// 文字编辑入口（双击选择文字，编辑文字信息）
        /// </summary>
        /// <returns></returns>
        public async void ExecMTextEdit(string[] args = null)
        {
            // Sets editing mode, switches the viewport to text input and disables the command
            // control; the end label undoes all three, so every exit path jumps there.
            this.StartEditing();
            this.vportRt.Control.SetTextEdit(true);
            this.commandCtrl.EnabledControl(false);
            IMTextEditWindow win = null;

            // With no selection, or with a first selected element that is neither multi-line text
            // nor a leader, the user is asked to pick one; a picked leader resolves to its Text.
            if ((this.docRt.Action.SelectedElements?.Count ?? 0) == 0 ||
                        (this.docRt.Action.SelectedElements[0] is not LcMText &&
                        this.docRt.Action.SelectedElements[0] is not LcMLeader))
            {
                var inputer = new ElementInputerOnce(docEditor);
                InputResult inputerResult = await inputer.Execute($"选择注释对象");

                LcMText pickedText = inputerResult?.ValueX is LcMLeader pickedLeader ? pickedLeader.Text : inputerResult?.ValueX as LcMText;
                if (inputer.isCancelled || pickedText == null)
                {
                    this.commandCenter.WriteInfo($"选择对象：未找到对象");
                    // Jumping to end with CurMTextEle possibly still null is handled by the null
                    // checks after the end label.
                    goto end;
                }
                CurMTextEle = pickedText;
            }
            else
            {
                if (this.docRt.Action.SelectedElements[0] is LcMLeader mleader)
                {
                    CurMTextEle = mleader.Text;
                }
                else if (this.docRt.Action.SelectedElements[0] is LcMText mtext)
                {
                    CurMTextEle = mtext;
                }
            }
            //设置当前多行文字编辑器
            win = AppRuntime.UISystem.CreateWindow("MTextEditWindow", this) as IMTextEditWindow;

            //成为当前文本特性窗口时需要移动到当前多行文字对象的位置正上方
            Vector2 pt = CurMTextEle.Location.Clone().Add(new Vector2(CurMTextEle.BoxWidth / 2, 0));
            // The window is placed over the middle of the element's top edge: Location plus half
            // the box width, converted to screen coordinates and moved 5 pixels down.
            var _pt = this.vportRt.ConvertWcsToSrc(pt);
            win.SetStartPosition((int)_pt.X, (int)_pt.Y + 5);
            AppRuntime.UISystem.ShowWindow(win);
            this._mText = CurMTextEle.MtextChars;
            // Normal rendering is switched off so only DrawEditingTemp1's editable drawing shows;
            // the end label restores it.
            CurMTextEle.Renderable = false;  //文本取消绘制

            //初始化行数和字符数
            if (CurMTextEle.MTextLines.Count == 0)
            {
                // An element with no lines gets one empty line, so MTextLines[curRow] is valid
                // from the start.
                LcMTextLine mTextLine = new LcMTextLine();
                CurMTextEle.AddLine(mTextLine);
            }
            // The caret starts after the last fragment of the last line; for a single line of 4
            // fragments this gives curRow = 0 and curCol = 4.
            curRow = CurMTextEle.MTextLines.Count - 1;
            curCol = CurMTextEle.MTextLines[curRow].TextLists.Count;

            //循环中断条件
        loop:
            IsEditing = true;
            // Each pass awaits one input; a cancelled or null result falls through to end.
            var textInputer = new TextInputer(docEditor);
            InputResult textInputResult = await textInputer.Execute();
            if (!textInputer.isCancelled && textInputResult != null)
            {
                if (textInputResult != null)
                {
                    // A point result is a click, with EndPoint also set for a drag; it is treated
                    // as caret placement only when the element has characters, otherwise it falls
                    // to the checks below.
                    if (textInputResult.ValueX is Vector2 pnt && CurMTextEle.CharCount != 0)
                    {

                        _pos = pnt;

                        SelectMText.Clear();

                        // A click outside the element's box ends editing after rebuilding Mtext
                        // from the current fragments through ToString.
                        if (!CurMTextEle.BoundingBox.ContainsPoint(_pos))
                        { //没有选中文本内容时返回原来字符串
                            var txt = CurMTextEle.ToString();
                            CurMTextEle.Mtext = txt;
                            goto end;
                        }

                        //遍历点击选中当前鼠标点击的列及行
                        for (int j = 0; j < CurMTextEle.MTextLines.Count; j++)
                        {
                            // The caret goes before or after the hit fragment according to its
                            // horizontal midpoint: a fragment at X = 10 with width 4 has its
                            // midpoint at 12, so a click at X = 11 gives curCol = z and a click at
                            // X = 13 gives z + 1. A click inside a line but on no fragment changes
                            // only curRow.
                            if (CurMTextEle.MTextLines[j].BoundingBox.ContainsPoint(_pos))
                            {
                                curRow = j;
                                for (int z = 0; z < CurMTextEle.MTextLines[j].TextLists.Count; z++)
                                {
                                    if (CurMTextEle.MTextLines[j].TextLists[z].BoundingBox.ContainsPoint(_pos))
                                    {
                                        curCol = _pos.X < CurMTextEle.MTextLines[j].TextLists[z]
                                        .Location.X + CurMTextEle.MTextLines[j].TextLists[z].Width / 2
                                            ? z : z + 1;
                                        break;
                                    }
                                }
                                break;
                            }
                        }


                        //多行文字选择文本
                        if (textInputResult.EndPoint != null)
                        {
                            isSelected = true;
                            // The drag end is located the same way; if no line contains it,
                            // postRow and postCol keep their earlier values.
                            Vector2 pointEnd = (Vector2)textInputResult.EndPoint;

                            for (int j = 0; j < CurMTextEle.MTextLines.Count; j++)
                            {
                                if (CurMTextEle.MTextLines[j].BoundingBox.ContainsPoint(pointEnd))
                                {
                                    postRow = j;
                                    for (int z = 0; z < CurMTextEle.MTextLines[j].TextLists.Count; z++)
                                    {

                                        if (CurMTextEle.MTextLines[j].TextLists[z].BoundingBox.ContainsPoint(pointEnd))
                                        {

                                            postCol = pointEnd.X < CurMTextEle.MTextLines[j].TextLists[z]
                                           .Location.X + CurMTextEle.MTextLines[j].TextLists[z].Width / 2 ? z : z + 1;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }



                            // The two ends are ordered so the caret holds the earlier position; a
                            // drag from row 2 col 3 back to row 0 col 1 leaves curRow 0, curCol 1,
                            // postRow 2, postCol 3.
                            if (postRow < curRow)
                            {
                                int temp = postRow;
                                postRow = curRow;
                                curRow = temp;
                                temp = postCol;
                                postCol = curCol;
                                curCol = temp;
                            }
                            else if (postRow == curRow && postCol < curCol)
                            {
                                int temp = postCol;
                                postCol = curCol;
                                curCol = temp;
                            }

                            // Collects fragments from curCol on the first row, whole rows in
                            // between, and up to postCol (exclusive) on the last row; a drag that
                            // covers no fragment collects nothing and clears isSelected.
                            for (int j = curRow; j <= postRow; j++)
                            {//遍历选择的文本范围
                                int stopZ = CurMTextEle.MTextLines[j].TextLists.Count;
                                if (j == postRow)
                                {
                                    stopZ = postCol;
                                }
                                for (int z = (j == curRow ? curCol : 0); z < stopZ; z++)
                                {
                                    SelectMText.Add(CurMTextEle.MTextLines[j].TextLists[z]);
                                }
                            }
                            if (SelectMText.Count == 0)
                            {
                                isSelected = false;
                            }
                        }
                        else
                        {
                            isSelected = false;
                        }
                        // Lets the window refresh the formatting it shows for the new caret or
                        // selection.
                        win.SelectChanged(); //更新选中的文本特性

                        goto loop;
                    }
                    // Typed text replaces any selection; then each character becomes a separate
                    // styled fragment inserted at the caret, which advances one place per
                    // character, so typing "ab" at curCol 2 inserts at 2 and 3 and leaves curCol
                    // at 4.
                    if (textInput.Length != 0)
                    {
                        if (isSelected)
                        {
                            RemoveSelectedChar();
                        }
                        foreach(var c in textInput){
                            var lcMTextFragment = new LcMTextFragment(c.ToString());
                            lcMTextFragment.Initilize(docRt.Document);
                            ApplyStyle(lcMTextFragment, win);
                            // CharCount and IsChange are updated for each inserted fragment.
                            CurMTextEle.MTextLines[curRow].TextLists.Insert(curCol, lcMTextFragment);
                            CurMTextEle.CharCount++;
                            CurMTextEle.IsChange = true;
                            curCol = curCol + 1;
                            _pos = null;
                        }
                        textInput = "";
                        goto loop;
                    }
                    // Options carry key codes: 37 left, 38 up, 39 right, 40 down. Left steps one
                    // insertion index back, wraps to the end of the previous line, and stops at
                    // the very start of the text.
                    if (textInputResult.Option == "37KEY")
                    {
                        curCol = curCol - 1;
                        if (curCol < 0)
                        {
                            if (curRow == 0)
                                curCol = 0;
                            else
                            {
                                curRow = curRow - 1;
                                curCol = CurMTextEle.MTextLines[curRow].TextLists.Count;
                            }
                        }
                        _pos = null;
                        goto loop;
                    }
                    if (textInputResult.Option == "38KEY")  // up
                    {
                        if (curRow != 0)
                        { //文本第一行不需要行改动

                            curRow = curRow - 1;
                            // The target X is the caret's last drawn position, so vertical moves
                            // follow the caret's screen column rather than its index.
                            double startX = insertStart.X;  //终点线x坐标
                            // j starts at 0 for an empty row, which puts the caret at its start,
                            // and at -1 otherwise, meaning no fragment on the row starts at or to
                            // the right of startX.
                            int j = CurMTextEle.MTextLines[curRow].TextLists.Count == 0 ? 0 : -1;
                            for (int z = 0; z < CurMTextEle.MTextLines[curRow].TextLists.Count; z++)
                            {  //寻找起点后最靠近的点
                                if (CurMTextEle.MTextLines[curRow].TextLists[z].Location.X >= startX)
                                {
                                    j = z;
                                    break;
                                }
                            }
                            if (j == 0)
                            {
                                curCol = j;//文本第一行不需要行改动
                            }
                            else if (j == -1)
                            {//没有最靠近的情况，选择最后一个字符后面
                                // Past the end of the row: the caret goes after the last fragment
                                // if startX is at least as close to that fragment's right edge as
                                // to its left edge, otherwise before it.
                                j = CurMTextEle.MTextLines[curRow].TextLists.Count - 1;
                                double preDis = CurMTextEle.MTextLines[curRow].TextLists[j].Location.X;
                                double lastDis = preDis + CurMTextEle.MTextLines[curRow].TextLists[j].Width;
                                if (Math.Abs(startX - preDis) >= Math.Abs(startX - lastDis))
                                {
                                    curCol = j + 1;
                                }
                                else
                                {
                                    curCol = j;
                                }
                            }
                            else
                            {//正常情况下取终点前的字符，和终点字符直接中点为界限判定
                                // Otherwise the boundary is the midpoint between the left edges of
                                // fragments j-1 and j: with them at X = 5 and X = 10 and startX =
                                // 7, the midpoint is 7.5, so curCol becomes j - 1.
                                int j1 = j - 1;
                                double preDis = CurMTextEle.MTextLines[curRow].TextLists[j1].Location.X;
                                double lastDis = CurMTextEle.MTextLines[curRow].TextLists[j].Location.X;
                                double disTan = (preDis + lastDis) / 2;
                                if (startX - disTan <= 0)
                                {
                                    curCol = j1;
                                }
                                else
                                {
                                    curCol = j;
                                }
                            }
                        }
                        _pos = null;
                        goto loop;
                    }
                    if (textInputResult.Option == "39KEY")  //right
                    {
                        curCol = curCol + 1;
                        // Right moves past the end of a line to the start of the next one; on the
                        // last line the step is undone and the caret stays at the end.
                        if (curCol > CurMTextEle.MTextLines[curRow].TextLists.Count)
                        {
                            if (curRow == (CurMTextEle.MTextLines.Count - 1))
                                curCol = curCol - 1;
                            else
                            {
                                curRow = curRow + 1;
                                curCol = 0;
                            }
                        }
                        _pos = null;
                        goto loop;
                    }
                    if (textInputResult.Option == "40KEY")  //down
                    {
                        // Down repeats the up-key search on the next row; nothing changes on the
                        // last row.
                        if (curRow != CurMTextEle.MTextLines.Count - 1)
                        {
                            curRow = curRow + 1;
                            double startX = insertStart.X;  //终点线x坐标
                            int j = CurMTextEle.MTextLines[curRow].TextLists.Count == 0 ? 0 : -1;
                            for (int z = 0; z < CurMTextEle.MTextLines[curRow].TextLists.Count; z++)
                            {  //寻找起点后最靠近的点
                                if (CurMTextEle.MTextLines[curRow].TextLists[z].Location.X >= startX)
                                {
                                    j = z;
                                    break;
                                }
                            }
                            if (j == 0)
                            {
                                curCol = j;//文本第一行不需要行改动
                            }
                            else if (j == -1)
                            {//没有最靠近的情况，选择最后一个字符后面
                                j = CurMTextEle.MTextLines[curRow].TextLists.Count - 1;
                                double preDis = CurMTextEle.MTextLines[curRow].TextLists[j].Location.X;
                                double lastDis = preDis + CurMTextEle.MTextLines[curRow].TextLists[j].Width;
                                if (Math.Abs(startX - preDis) >= Math.Abs(startX - lastDis))
                                {
                                    curCol = j + 1;
                                }
                                else
                                {
                                    curCol = j;
                                }
                            }
                            else
                            {//正常情况下取终点前的字符，和终点字符直接中点为界限判定
                                int j1 = j - 1;
                                double preDis = CurMTextEle.MTextLines[curRow].TextLists[j1].Location.X;
                                double lastDis = CurMTextEle.MTextLines[curRow].TextLists[j].Location.X;
                                double disTan = (preDis + lastDis) / 2;
                                if (startX - disTan <= 0)
                                {
                                    curCol = j1;
                                }
                                else
                                {
                                    curCol = j;
                                }
                            }
                        }
                        _pos = null;
                        goto loop;
                    }
                    // Backspace removes the selection, or else the fragment before the caret; the
                    // Min clamp keeps the index in range if curCol exceeds the fragment count. At
                    // column 0 it only moves the caret to the end of the previous line and marks
                    // the element changed.
                    if (textInputResult.Option == "8KEY") //BackSpace
                    {
                        if (isSelected)
                        {
                            RemoveSelectedChar();
                        }
                        else if (curCol > 0)
                        {
                            int tempCol = Math.Min(curCol - 1, CurMTextEle.MTextLines[curRow].TextLists.Count - 1);
                            CurMTextEle.MTextLines[curRow].TextLists.RemoveAt(tempCol);
                            CurMTextEle.IsChange = true;
                            CurMTextEle.CharCount--;
                            curCol = curCol - 1;
                        }
                        else
                        {
                            if (curRow == 0)
                                curCol = 0;
                            else
                            {
                                CurMTextEle.IsChange = true;
                                curRow = curRow - 1;
                                curCol = CurMTextEle.MTextLines[curRow].TextLists.Count;
                            }
                        }
                        _pos = null;
                        goto loop;
                    }
                    // Delete removes the selection, or else the fragment just after the caret, and
                    // leaves the caret where it is.
                    if (textInputResult.Option == "46KEY")//Delete
                    {
                        if (isSelected)
                        {
                            RemoveSelectedChar();
                        }
                        else if (curCol < CurMTextEle.MTextLines[curRow].TextLists.Count)
                        {
                            int tempCol = Math.Min(curCol, CurMTextEle.MTextLines[curRow].TextLists.Count - 1);
                            CurMTextEle.MTextLines[curRow].TextLists.RemoveAt(tempCol);
                            _pos = null;
                        }

                        goto loop;
                    }
                    // Enter replaces any selection and inserts a '\P' fragment flagged as a line
                    // break at the caret, then moves the caret to column 0 of the next row.
                    // DrawEditingTemp1 passes curRow and curCol by ref to
                    // MTextAction.ExplainMTextLines, which can rewrite both.
                    if (textInputResult.Option == "13KEY")  //Enter
                    {
                        if (isSelected)
                        {
                            RemoveSelectedChar();
                        }
                        var lcMTextFragment = new LcMTextFragment("\\P");
                        lcMTextFragment.LineBreak = true;
                        ApplyStyle(lcMTextFragment, win);
                        CurMTextEle.MTextLines[curRow].TextLists.Insert(curCol, lcMTextFragment);
                        CurMTextEle.IsChange = true;
                        CurMTextEle.CharCount++;
                        curRow = curRow + 1;
                        curCol = 0;

                        goto loop;
                    }

                    // Esc (27) and Tab (9) end editing.
                    if (textInputResult.Option == "27KEY" || textInputResult.Option == "9KEY")  //Esc or Tab 结束编辑
                    {
                        goto end;
                    }  
                    // Home (36) and End (35) are read but leave the caret where it is.
                    if (textInputResult.Option == "36KEY")  //Home
                    {
                        goto loop;

                    }
                    if (textInputResult.Option == "35KEY")  //End
                    {
                        goto loop;

                    }
                    // Space (32) is handled like one typed character: it replaces any selection
                    // and inserts a styled fragment at the caret.
                    if (textInputResult.Option == "32KEY")  //Space
                    {
                        if (isSelected)
                        {
                            RemoveSelectedChar();
                        }
                        var lcMTextFragment = new LcMTextFragment(" ");
                        lcMTextFragment.Initilize(docRt.Document); //需要执行一下初始化
                        ApplyStyle(lcMTextFragment, win);

                        CurMTextEle.MTextLines[curRow].TextLists.Insert(curCol, lcMTextFragment);
                        CurMTextEle.IsChange = true;
                        CurMTextEle.CharCount++;
                        curCol = curCol + 1;

                        goto loop;
                    }     
                    // Any other option is ignored, and the next input is awaited.
                    goto loop;
                }
            }
            //结束
        end:
            IsEditing = false;

            // Runs on every exit: closes the window, passes the element back to an owning
            // MTextAction, restores normal rendering and re-enables the command control.
            if (win != null)
            {
                AppRuntime.UISystem.Dispose(win);
            }
            if (mTextAction != null)
            {
                mTextAction.mText = CurMTextEle;
                mTextAction.CreateTextElement();  //刷新图形显示
            }
            if (CurMTextEle != null)
            {
                CurMTextEle.Renderable = true;   //文本恢复绘制
            }
            this.commandCtrl.EnabledControl(true);
            this.vportRt.Control.SetTextEdit(false);
            this.EndEditing();
        }



        /// <summary>
        /// Called per frame while editing: measures character widths and lays out the lines, with
        /// MTextAction able to adjust the caret through the ref arguments. It then draws the
        /// element with an identity transform, because the element's normal rendering is off.
        /// </summary>
        public  void DrawEditingTemp1(LcCanvas2d canvas)
        {
            if (CurMTextEle == null)
            {
                return;
            }
            MTextAction.GetCharsWidth(canvas, CurMTextEle);
            MTextAction.ExplainMTextLines(this.CurMTextEle, ref curRow, ref curCol, true);
            ((ElementAction)this.CurMTextEle.RtAction).Draw(canvas, CurMTextEle, Matrix3.Identity);

            if (!isSelected)
            {
                // Caret blink: the caret is drawn while time % 30 is below 15, giving 15 frames on
                // and 15 off; time wraps to 0 after passing 100, so the last cycle is cut short.
                // insertStart is refreshed only on the frames where the caret is visible.
                if (time % 30 < 15)
                {
                    #region 光标处理

                    // At the very start of the text the caret sits at the first fragment's left
                    // edge with that fragment's height; with no fragments it runs from Location
                    // lowered by the document's active AutoTextSize up to Location.
                    if (curRow == 0 && curCol == 0)
                    {
                        if (CurMTextEle.MTextLines[curRow].TextLists.Count > 0)
                        {
                            insertStart = CurMTextEle.MTextLines[curRow].TextLists[0].Location.Clone();
                            insertEnd = insertStart.Clone().Add(new Vector2(0, CurMTextEle.MTextLines[curRow].TextLists[0].Height));
                        }
                        else
                        {
                            insertStart = CurMTextEle.Location.Clone().Sub(new Vector2(0, docRt.Document.ActiveTextStyle.AutoTextSize));
                            insertEnd = CurMTextEle.Location.Clone();
                        }
                    }
                    else if (curCol == 0)
                    {//未发现文本暂时合理判断
                        // At column 0 of a later row the caret uses the first fragment's left
                        // edge, or the line's LineLocation and Height when the row is empty.
                        if (CurMTextEle.MTextLines[curRow].TextLists.Count > 0)
                        {
                            insertStart = CurMTextEle.MTextLines[curRow].TextLists[0].Location.Clone();
                            insertEnd = insertStart.Clone().Add(new Vector2(0, CurMTextEle.MTextLines[curRow].TextLists[0].Height));
                        }
                        else
                        {
                            insertStart = CurMTextEle.MTextLines[curRow].LineLocation.Clone();
                            insertEnd = insertStart.Clone().Add(0, CurMTextEle.MTextLines[curRow].Height);
                        }
                    }
                    else
                    {
                        // Otherwise the caret stands at the right edge of the fragment before it
                        // and spans the line height.
                        var text = CurMTextEle.MTextLines[curRow].TextLists[curCol - 1];
                        //光标闪烁绘制
                        insertStart = (text.Location.Clone()).Add(new Vector2(text.Width, 0));
                        insertEnd = insertStart.Clone().Add(new Vector2(0, CurMTextEle.MTextLines[curRow].Height));
                    }
                    #endregion 光标处理

                    canvas.DrawLine(_cursorPen, insertStart, insertEnd);
                }
            }
            else
            {
                //绘制选中范围
                for (int j = curRow; j <= postRow; j++)
                {
                    // Each selected row gets one rectangle, from the left edge of its first
                    // selected fragment to the right edge of its last: fragments starting at X = 2
                    // and X = 8, with the last 3 wide, give a width of 9. Rows with nothing
                    // selected are skipped.
                    int stopZ = CurMTextEle.MTextLines[j].TextLists.Count;
                    int zbg = 0;
                    if (j == postRow)
                    {
                        stopZ = postCol;
                    }
                    zbg = j == curRow ? curCol : 0;
                    if (zbg >= stopZ)
                    {
                        continue;
                    }
                    Vector2 pEleStart = CurMTextEle.MTextLines[j].TextLists[zbg].Location.Clone();
                    // The rectangle's Y is LineLocation.Y minus the gap between LineSpacing and
                    // text Height, and its height is the full LineSpacing.
                    pEleStart.Y = CurMTextEle.MTextLines[j].LineLocation.Y - (CurMTextEle.MTextLines[j].LineSpacing - CurMTextEle.MTextLines[j].Height);
                    double Width = CurMTextEle.MTextLines[j].TextLists[stopZ - 1].Location.X + CurMTextEle.MTextLines[j].TextLists[stopZ - 1].Width - CurMTextEle.MTextLines[j].TextLists[zbg].Location.X;
                    canvas.DrawRect(_selectedPen, pEleStart.X, pEleStart.Y, Width, CurMTextEle.MTextLines[j].LineSpacing);
                }
            }
            // Every frame re-enables the command control and shows the text-input cursor.
            this.commandCtrl.EnabledControl(true);
            this.vportRt.CursorType = LcCursorType.InputText;
            time++;
            if (time > 100)
            {
                time = 0;
            }
        }


        /// <summary>
        /// Copies every format setting from the edit window onto a new fragment, so inserted text
        /// takes the window's current formatting.
        /// </summary>
        void ApplyStyle(LcMTextFragment text, IMTextEditWindow win)
        {
            text.FontName = win.FontName;        //字体
            text.Height = win.Height;          //高度 
            text.Bold = win.Bold;                //粗体 
            text.Italic = win.Italic;              //斜体
            text.StrikeThrough = win.StrikeThrough;   //删除线
            text.UnderLined = win.UnderLined;        //下划线
            text.OverLined = win.OverLined;        //上划线
            text.Vertical = win.Vertical;            //垂直
            text.StackTop = win.StackTop;         //叠行_上
            text.StackBottom = win.StackBottom;      //叠行_下
            text.ObliqueAngle = win.ObliqueAngule;     //角度
            text.TrackingFactor = win.TrackingFactor;    //字间隔
            text.WidthFactor = win.WidthFactor;        //宽度比
        }

        /// <summary>
        /// Removes the ordered selection row by row, removing at index zbg again and again because
        /// the list shifts left after each removal. With curCol 1 and stopZ 4 it removes at index 1
        /// three times, taking the original fragments 1, 2 and 3. Rows stay in MTextLines even when
        /// emptied.
        /// </summary>
        public void RemoveSelectedChar()
        {
            for (int j = curRow; j <= postRow; j++)
            {
                int stopZ = CurMTextEle.MTextLines[j].TextLists.Count;
                int zbg = 0;
                if (j == postRow)
                {
                    stopZ = postCol;
                }
                zbg = j == curRow ? curCol : 0;
                for (int z = zbg; z < stopZ; z++)
                {
                    CurMTextEle.MTextLines[j].TextLists.RemoveAt(zbg);
                    CurMTextEle.CharCount--;
                }
            }
            CurMTextEle.IsChange = true;
            isSelected = false;
            // Collapses the selection to the caret at its start, so later range loops cover
            // nothing.
            postRow = curRow;
            postCol = curCol;
            SelectMText.Clear();
        }
    }
}
