/*
 * Creates, lays out and draws multi-line text elements, and handles their grips. ExecCreate
 * prompts for two corners, builds an LcMText from them and hands it to TextEditAction for typing;
 * CreateTextElement later inserts it into the drawing. Drawing goes through DrawLcMText. It must
 * call GetCharsWidth before ExplainMTextLines, because the wrapping uses the fragment widths
 * measured there. Measuring runs only while IsChange is set, and the layout pass clears that flag;
 * rewrapping runs only while IsReExplain is set. SetDragGrip records drag state in three fields
 * that DrawDragGrip reads to preview the move.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Text;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    public class MTextAction : ElementAction
    {
        /// <summary>
        /// Single creation method whose two steps ExecCreate reads by index: Steps[0] prompts for
        /// the first corner, and Steps[1] prompts for the opposite corner or an option keyword.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "MTEXT",
                Description = "多行文本",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options= "MTEXT 指定第一角点: " },
                    new LcCreateStep(){ Name = "Step1", Options= "MTEXT 指定对角点或 [ 高度(H) 对正(J) 行距(L) 旋转(R) 样式(S) 宽度(W) 栏(C) ]: " }
                }
            }
        };

        /// <summary>
        /// Null until ExecCreate gets the first corner; DrawAuxLines tests it to choose between a
        /// plain cursor preview and a box preview.
        /// </summary>
        private Vector2 StartPoint;
        private Vector2 EndPoint;
        private LcTextStyle textStyle;
        private TextEditAction textEditAction;
        /// <summary>
        /// Public so MTextEditAction can read it in its constructor; set by ExecCreate and later
        /// inserted into the drawing by CreateTextElement.
        /// </summary>
        public LcMText mText;

        public MTextAction() : base() { }

        public MTextAction(IDocumentEditor docEditor) : base(docEditor) { }

        internal static void Initilize()
        {
            // Registers a shared instance, made without an editor, as the action for
            // BuiltinElementType.MText.
            ElementActions.MText = new MTextAction();
            LcDocument.ElementActions.Add(BuiltinElementType.MText, ElementActions.MText);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; every exit path calls EndCreating
        /// exactly once.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            StartCreating();
            var pointInput = new PointInputer(docEditor);
            var curMethod = CreateMethods[0];
            var step1 = curMethod.Steps[0];
            // Both prompts reset dynamic input to coordinate entry before asking.
            pointInput.InputSystem.DynamicInput.SetInputCoordinate();
            InputResult result = await pointInput.Execute(step1.Options,
                false);
            // A cancelled first prompt, or one without a point, skips to the EndCreating at the
            // end.
            if (result != null && result.ValueX != null)
            {
                StartPoint = (Vector2)result.ValueX;
                var step2 = curMethod.Steps[1];
                pointInput.InputSystem.DynamicInput.SetInputCoordinate();
                InputResult result1 = await pointInput.Execute(step2.Options,
                    false);
                // An option keyword with no point still creates the text, using whatever EndPoint
                // was left from before; a reply with neither point nor option, or with no earlier
                // EndPoint, aborts.
                if (result1 != null)
                {
                    if (result1.ValueX != null)
                    {
                        EndPoint = (Vector2)result1.ValueX;
                    }
                    else if (result1.Option == null || EndPoint == null)
                    {
                        EndCreating();
                        return;
                    }

                    // From here the creation command is finished; the element is only built and
                    // handed to the text editor, and CreateTextElement puts it into the drawing
                    // afterwards.
                    EndCreating();
                    vportRt.Control.SetTextEdit(false);

                    mText = new LcMText(StartPoint, EndPoint);
                    mText.Initilize(docRt.Document);
                    // The new text takes the document's active style, the same style DrawAuxLines
                    // previews with.
                    mText.TextStyle = docRt.Document.ActiveTextStyle;
                    // The element joins the selection and the command control is re-enabled before
                    // ExecMTextEdit is called, without await.
                    textEditAction = new TextEditAction(docEditor, this);
                    textEditAction.CurMTextEle.Renderable = true;
                    this.docRt.Action.SelectedElements.Add(mText);
                    commandCtrl.EnabledControl(true);
                    textEditAction.ExecMTextEdit();
                    return;
                }
            }

            EndCreating();
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // Converts the offset to a translation so both overloads draw through the same matrix
            // path.
            Draw(canvas, element, Matrix3.GetTranslate(offset));
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DrawLcMText(canvas, element, matrix);
        }

        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            // Preview sample "abc" in the active style. Its height is TextSize, or AutoTextSize
            // when TextSize is 0, and its Location is set below.
            var lcText = new LcText()
            {
                Location = null,
                Rotation = 0,
                TextString = "abc",
                WidthFactor = docRt.Document.ActiveTextStyle.WidthFactor,
                TextStyleName = docRt.Document.ActiveTextStyle.StyleName,
                Height = docRt.Document.ActiveTextStyle.TextSize == 0 ? docRt.Document.ActiveTextStyle.AutoTextSize : docRt.Document.ActiveTextStyle.TextSize,
                Oblique = docRt.Document.ActiveTextStyle.ObliqueAngle,
            };
            lcText.Initilize(docRt.Document);
            LcTextPaint textPaint;
            if (StartPoint == null)
            {
                var pointInputer = new PointInputer(docEditor);
                var pp = pointInputer.InputP;
                // Before the first corner is picked, the sample sits one text height below the
                // cursor point.
                lcText.Location = new Vector2(pp.X, pp.Y - lcText.Height);
            }
            else
            {
                var pointInputer = new PointInputer(docEditor);
                var pp = pointInputer.InputP;
                var box2 = new Box2();
                // The box spans the first corner and the cursor in any drag direction, and the
                // sample sits one text height below its left-top corner.
                box2.SetFromPoints(StartPoint, pp);

                var lt = box2.LeftTop;
                lcText.Location = new Vector2(lt.X, lt.Y - lcText.Height);

                var lb = box2.LeftBottom;
                var lt2 = box2.LeftTop;
                var rt = box2.RightTop;
                var rb = box2.RightBottom;

                var paint = new LcPaint()
                {
                    Color = Color.Gray,
                    IsStroke = true
                };

                // The gray outline is drawn without a matrix, so it stays in the same coordinates
                // as the input point.
                canvas.DrawLine(paint, lb, lt2);
                canvas.DrawLine(paint, lt2, rt);
                canvas.DrawLine(paint, rt, rb);
                canvas.DrawLine(paint, rb, lb);
            }
            textPaint = TextAction.GetPaint(lcText);
            canvas.DrawText2(textPaint, lcText.TextString, Matrix3.Identity);
        }


        /// <summary>
        /// Measures fragments only while IsChange is set. Each character of a visible fragment adds
        /// its glyph's ObliqueBox width times 1.1 times TrackingFactor: "ab" with glyph widths 2
        /// and 3 and tracking 1 gets 5.5. A single space instead gets Height × WidthFactor × 0.5 ×
        /// TrackingFactor, so height 10 and factor 1 give 5. Paragraph marks "\P" keep whatever
        /// width they already had.
        /// </summary>
        public static void GetCharsWidth(LcCanvas2d canvas, LcElement lcElement)
        {
            var curText = lcElement as LcMText;
            if (curText.IsChange)
            {
                for (int i = 0; i < curText.MTextLines.Count; i++)
                {
                    LcMTextLine mTextLine = curText.MTextLines[i];
                    for (int j = 0; j < mTextLine.TextLists.Count; j++)
                    {
                        LcMTextFragment textFragment = mTextLine.TextLists[j];
                        if (!string.IsNullOrEmpty(textFragment.Text) && !textFragment.Text.Equals(" ") && !textFragment.Text.Equals("\\P"))
                        {
                            var textPaint = GetPaint(textFragment);
                            if (textPaint.Backward)
                            {
                                textPaint.Rotation = 0;
                            }
                            textPaint.ZOffset = 0.1;
                            LcTextParams textParams = new LcTextParams()
                            {
                                TextStyleName = textPaint.FontName,
                                TextStyleName2 = textPaint.FontName2,
                                Size = textPaint.Size,
                                Oblique = MathEx.DegreeToRadian(textPaint.Oblique),
                                WidthFactor = textPaint.WidthFactor,
                                WordSpace = textPaint.WordSpace,
                            };

                            // Reset before summing, so remeasuring does not add onto the old
                            // width.
                            textFragment.Width = 0;
                            foreach (char code in textFragment.Text)
                            {
                                textParams.Code = code;
                                TextShapeInfo char2dShape = TextManager.GetShapeNoClone(ref textParams);
                                textFragment.Width += char2dShape.ObliqueBox.Width * 11 / 10 * textFragment.TrackingFactor;
                            }

                        }
                        if (textFragment.Text.Equals(" "))
                        {
                            textFragment.Width = textFragment.Height * textFragment.WidthFactor * 0.5 * textFragment.TrackingFactor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lays out an LcMText in two phases. If IsReExplain is set, all lines are merged into one
        /// and rewrapped by paragraph marks and line width, rebuilding Paragraphs along the way.
        /// Then every line gets its vertical position, and every fragment its location and
        /// decoration points. In edit mode, curRow and curCol are carried forward past lines they
        /// overrun. The method ends by clearing IsChange.
        /// </summary>
        public static void ExplainMTextLines(LcElement lcElement, ref int curRow, ref int curCol, bool isEdit = false)
        {
            var curText = lcElement as LcMText;
            if (curText.IsReExplain)
            {
                //计算每行文字的相关参数
                for (int i = 0; i + 1 < curText.MTextLines.Count;)
                {
                    curText.MTextLines[i].TextLists.AddRange(curText.MTextLines[i + 1].TextLists);
                    curText.MTextLines.RemoveAt(i + 1);

                }
                curText.Paragraphs.Clear();//一个LcMText可以包含多个段落
                LcMTextIndent indent = new LcMTextIndent();
                curText.Paragraphs.Add(indent);

                // Count is reread on each pass, so lines appended by a split below are visited and
                // wrapped in turn.
                for (int i = 0; i < curText.MTextLines.Count; i++)
                {
                    LcMTextLine mTextLine = curText.MTextLines[i];
                    indent.AddLine(mTextLine);
                    mTextLine.TrimmedSpaceWidth = 0;
                    for (int j = 0; j < mTextLine.TextLists.Count; j++)
                    {

                        LcMTextFragment textFragment = mTextLine.TextLists[j];
                        // Line height comes from the first fragment or any taller one. A vertical
                        // fragment counts at 0.7 of its height, and only when that exceeds the
                        // current line height.
                        if (textFragment.Height > mTextLine.Height || j == 0)
                        {
                            if (textFragment.Vertical)
                            {
                                if (textFragment.Height * 0.7 > mTextLine.Height)
                                {
                                    mTextLine.Height = textFragment.Height * 0.7;
                                }
                            }
                            else
                                mTextLine.Height = textFragment.Height;
                        }
                        // AddedToWidth holds only the current fragment's width, while
                        // TrimmedSpaceWidth sums the fragments kept so far. With width 10 and
                        // fragments 4, 4, 4, the third gives 8 + 4 > 10 and is split off to the
                        // next line.
                        mTextLine.AddedToWidth = textFragment.Width;
                        // Breaks after a paragraph mark or before the fragment that would
                        // overflow; the mark stays on the line it ends, an overflowing fragment
                        // moves on unless it is the first on its line.
                        if (textFragment.Text.Equals("\\P") || (j > 0 && mTextLine.TrimmedSpaceWidth + mTextLine.AddedToWidth > mTextLine.Width))
                        {
                            List<LcMTextFragment> nextTextFragments;
                            if (textFragment.Text.Equals("\\P"))
                            {
                                // A new LcMTextIndent starts here, so the lines after a mark
                                // belong to a new paragraph.
                                nextTextFragments = mTextLine.TextLists.Skip(j + 1).ToList();
                                mTextLine.TextLists = mTextLine.TextLists.Take(j + 1).ToList();
                                indent = new LcMTextIndent();
                                curText.Paragraphs.Add(indent);
                            }
                            else
                            {
                                nextTextFragments = mTextLine.TextLists.Skip(j).ToList();
                                mTextLine.TextLists = mTextLine.TextLists.Take(j).ToList();
                            }

                            // On the last line, the remainder becomes a new line that inherits
                            // this line's alignment unless the fragment ending it has LineBreak
                            // set; otherwise the remainder is prepended to the following line.
                            if (i == curText.MTextLines.Count - 1)
                            {
                                var newLine = new LcMTextLine();
                                if (!curText.MTextLines.Last().TextLists.Last().LineBreak)
                                {
                                    newLine.Alignment = curText.MTextLines.Last().Alignment;
                                }
                                newLine.TextLists = nextTextFragments;
                                curText.AddLine(newLine);
                                // Runs after the split, so this reads the last fragment kept on
                                // the current line, which always keeps at least one.
                                newLine.Height = mTextLine.TextLists[mTextLine.TextLists.Count - 1].Height;
                            }
                            else
                            {
                                curText.MTextLines[i + 1].TextLists.InsertRange(0, nextTextFragments);
                            }


                            // The break stops scanning this line; fragments moved on are measured
                            // when their own line is visited.
                            mTextLine.AddedToWidth = 0.0;
                            break;
                        }
                        else
                            mTextLine.TrimmedSpaceWidth += mTextLine.AddedToWidth;
                    }
                }
            }
            //设置单行的起点
            curText.Height = 0;
            // Phase two. Each line's spacing is Height × 5/3 × LineSpacingFactor, and the gap
            // before the next line is spacing minus height. Two lines of height 3 with factor 1
            // get spacing 5 and gap 2, so their locations sit 3 and 8 below Firstpoint.
            var middleGap = 0.0;
            for (int i = 0; i < curText.MTextLines.Count; i++)
            {
                LcMTextLine mTextLine = curText.MTextLines[i];
                curText.Height += middleGap;
                mTextLine.LineSpacing = mTextLine.Height * 5 / 3 * mTextLine.LineSpacingFactor;
                mTextLine.LineLocation = curText.Firstpoint.Clone().Add(0.0, -(curText.Height + mTextLine.Height));
                middleGap = mTextLine.LineSpacing - mTextLine.Height;
                curText.Height += mTextLine.Height;

                // Text taller than its box grows the box downward: BoxHeight takes the new height
                // and Endpoint moves down by the excess.
                if (curText.Height > curText.BoxHeight)
                {
                    var distance = curText.Height - curText.BoxHeight;
                    curText.BoxHeight = curText.Height;
                    curText.Endpoint.Sub(new Vector2(0, distance));
                    curText.ResetBoundingBox();
                }
                var lineStart = mTextLine.LineLocation.Clone();
                var remainSpace = mTextLine.Width - mTextLine.TrimmedSpaceWidth;
                var justifyGap = 0.0;
                // remainSpace is the unused line width. Right shifts the line by half of it and
                // maxRight by all of it. Justified spreads it over the gaps between fragments:
                // width 10 with three fragments totalling 6 leaves 4, giving a gap of 2.
                switch (mTextLine.Alignment)
                {
                    case Core.Enums.ParagraphAlignment.Right:
                        lineStart.Add(remainSpace / 2, 0);
                        break;
                    case Core.Enums.ParagraphAlignment.maxRight:
                        lineStart.Add(remainSpace, 0);
                        break;
                    case Core.Enums.ParagraphAlignment.Justified://对齐
                        var gap = remainSpace / (mTextLine.TextLists.Count - 1);
                        justifyGap = gap;
                        break;
                    default:
                        break;
                }

                // lineStart advances by widthPerTxt before each fragment is placed, so each
                // fragment starts where the previous one and its justify gap ended.
                var widthPerTxt = 0.0;
                for (int j = 0; j < mTextLine.TextLists.Count; j++)
                {
                    // Moves an overrunning cursor to the next row: with 5 fragments on this row,
                    // column 7 becomes column 2 on the next.
                    if ((curRow == i && curCol > mTextLine.TextLists.Count) && isEdit)
                    {
                        curRow += 1;
                        curCol -= mTextLine.TextLists.Count;
                    }
                    LcMTextFragment textMulti = mTextLine.TextLists[j];
                    // Stacked fragments: the top one is raised by half the line height, and the
                    // bottom one is offset by Height - LineSpacing/2 - 0.7 × its own height.
                    if (textMulti.StackTop)
                    {
                        textMulti.Location = lineStart.Add(widthPerTxt, 0).Clone().Add(0, mTextLine.Height / 2);
                    }
                    else if (textMulti.StackBottom)
                    {
                        textMulti.Location = lineStart.Add(widthPerTxt, 0).Clone().Add(0, mTextLine.Height - mTextLine.LineSpacing / 2 - textMulti.Height * 0.7);
                    }
                    else
                        textMulti.Location = lineStart.Add(widthPerTxt, 0).Clone();

                    // Holds the width of this fragment plus any justify gap, to be added to
                    // lineStart at the next fragment.
                    widthPerTxt = textMulti.Width + (j < mTextLine.TextLists.Count - 1 ? justifyGap : 0);

                    // Each decoration segment spans the fragment's width: underline at its
                    // location, overline at its full height, strike-through at half height.
                    // DrawLcMText draws them from these lists.
                    if (textMulti.UnderLined)
                    {
                        textMulti.UnderPoints.Clear();
                        var start = textMulti.Location.Clone();
                        var end = textMulti.Location.Clone().Add(textMulti.Width, 0);
                        textMulti.UnderPoints.Add(start);
                        textMulti.UnderPoints.Add(end);
                    }
                    if (textMulti.OverLined)
                    {
                        textMulti.OverPoints.Clear();
                        var start = textMulti.Location.Clone().Add(0, textMulti.Height);
                        var end = start.Clone().Add(textMulti.Width, 0);
                        textMulti.OverPoints.Add(start);
                        textMulti.OverPoints.Add(end);
                    }
                    if (textMulti.StrikeThrough)
                    {
                        textMulti.StrikePoints.Clear();
                        var start = textMulti.Location.Clone().Add(0, textMulti.Height / 2);
                        var end = start.Clone().Add(textMulti.Width, 0);
                        textMulti.StrikePoints.Add(start);
                        textMulti.StrikePoints.Add(end);
                    }

                    textMulti.ResetBoundingBox();

                }
                mTextLine.ResetBoundingBox();

            }
            // Cleared so GetCharsWidth skips measuring on later draws until IsChange is set again.
            curText.IsChange = false;
        }

        /// <summary>
        /// Rotates the drawing matrix around Location by Rotation, converted from degrees to
        /// radians. It then measures and lays out the text and draws the optional gray border, each
        /// visible fragment and its decoration lines. Row and column are -1 and edit mode is off,
        /// so no cursor adjustment takes place.
        /// </summary>
        public void DrawLcMText(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var curText = element as LcMText;

            matrix *= Matrix3.Identity.MakeRotationAround(curText.Location, curText.Rotation * Math.PI / 180);
            GetCharsWidth(canvas, curText);
            int currentRow = -1;
            int currentCol = -1;
            ExplainMTextLines(curText, ref currentRow, ref currentCol);
            if (curText.ShowBorders)
            {
                var bbox = curText.BoundingBox;
                var lb = bbox.LeftBottom;
                var lt = bbox.LeftTop;
                var rt = bbox.RightTop;
                var rb = bbox.RightBottom;

                var paint = new LcPaint()
                {
                    Color = Color.Gray,
                    IsStroke = true
                };

                canvas.DrawLine(paint, lb, lt, matrix);
                canvas.DrawLine(paint, lt, rt, matrix);
                canvas.DrawLine(paint, rt, rb, matrix);
                canvas.DrawLine(paint, rb, lb, matrix);
            }
            foreach (var line in curText.MTextLines)
            {
                foreach (var text in line.TextLists)
                {
                    // Spaces and paragraph marks only take up room; they are laid out but never
                    // drawn.
                    if (!text.Text.Equals(" ") && !text.Text.Equals("\\P"))
                    {
                        var textPaint = GetPaint(text);
                        var txt = text.Text;
                        canvas.DrawText2(textPaint, txt, matrix);
                        if (text.UnderLined)
                        {
                            var pt = new LcPaint()
                            {
                                Color = new Color().Set(text.GetColorValue()),
                            };
                            canvas.DrawLine(pt, text.UnderPoints[0], text.UnderPoints[1], matrix);
                        }
                        if (text.OverLined)
                        {
                            var pt = new LcPaint()
                            {
                                Color = new Color().Set(text.GetColorValue()),
                            };
                            canvas.DrawLine(pt, text.OverPoints[0], text.OverPoints[1], matrix);
                        }
                        if (text.StrikeThrough)
                        {
                            var pt = new LcPaint()
                            {
                                Color = new Color().Set(text.GetColorValue()).SetAlpha(50)
                            };
                            canvas.DrawLine(pt, text.StrikePoints[0], text.StrikePoints[1], matrix);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds a paint from a fragment: size is its height and word spacing a tenth of that.
        /// Rotation stays 0 because DrawLcMText applies rotation through the matrix. Italic adds 15
        /// degrees of oblique, and vertical text draws at 0.7 of its height, the same factor the
        /// line-height rule uses.
        /// </summary>
        public static LcTextPaint GetPaint(LcMTextFragment txtEle)
        {
            var paint = new LcTextPaint
            {
                Color = new Color().Set(txtEle.GetColorValue()),
                FontName = txtEle.FontName,
                Size = txtEle.Height,
                WordSpace = txtEle.Height / 10,
                Position = txtEle.Location,
                Rotation = 0,
                Oblique = txtEle.ObliqueAngle,
                WidthFactor = txtEle.WidthFactor,
            };
            if (txtEle.Italic)
            {
                paint.Oblique = paint.Oblique + 15;
            }
            if (txtEle.Vertical)
            {
                paint.Size = txtEle.Height * 0.7;
            }
            return paint;
        }

        /// <summary>
        /// Finishes creation and needs mText already set by ExecCreate. The element is initialized
        /// again, made renderable and inserted into the active element set. It is then recorded
        /// under its text style in UsingTextStyles, whose list is created on first use, and the
        /// selection ExecCreate set up is cleared.
        /// </summary>
        public void CreateTextElement()
        {
            var doc = docRt.Document;
            mText.Initilize(doc);
            mText.Renderable = true;
            vportRt.ActiveElementSet.InsertElement(mText);
            if (!docRt.Document.UsingTextStyles.ContainsKey(mText.TextStyle))
            {
                docRt.Document.UsingTextStyles[mText.TextStyle] = new List<LcTextElement>();
            }
            docRt.Document.UsingTextStyles[mText.TextStyle].Add(mText);
            docRt.Action.ClearSelects();
        }

        /// <summary>
        /// 处理双击选择，
        /// 返回的命令行格式为"指令 参数1 参数2 ... 参数n"
        /// </summary>
        /// <returns></returns>
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            // Every double click opens MTEDIT with no arguments, whatever was hit.
            return "MTEDIT";
        }

        /// <summary>
        /// Drag state written by SetDragGrip and read by DrawDragGrip.
        /// </summary>
        private string _gripName;
        private LcMText _mText;
        private Vector2 _position;

        /// <summary>
        /// Offers one grip at a copy of the element's location, named "Location" to match the name
        /// SetDragGrip checks.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var mEle = element as LcMText;
            return new ControlGrip[]
            {
                new ControlGrip(){ Name="Location", Position=mEle.Location.Clone(), Element=element}
            };
        }

        /// <summary>
        /// Draws nothing before a drag is recorded. Otherwise it draws an orange line from the
        /// element's location to the pointer, in the inverse of the current UCS matrix or a new
        /// Matrix3 when there is none. It then redraws the element shifted by that vector without
        /// moving it.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_mText == null) return;
            var mat = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            var v = _position - _mText.Location;

            canvas.DrawLine(Constants.AuxOrangePaint, _mText.Location, _position, mat);
            mat *= Matrix3.GetTranslate(v);
            Draw(canvas, _mText, mat);
        }

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            // Mid-drag calls only record the pointer, grip and element; the final call moves
            // Location, using the grip name recorded before it.
            if (!isEnd)
            {
                _position = position;
                _gripName = grip.Name;
                _mText = element as LcMText;
            }
            else
            {
                if (_gripName == "Location")
                {
                    (element as LcMText).Location = position;
                }
            }
        }
    }
}
