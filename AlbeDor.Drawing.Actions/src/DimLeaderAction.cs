/*
 * Runs the interactive command that builds a multi-point leader dimension (DimLeader) and renders,
 * edits and exposes properties for such elements once they exist. ExecCreate walks four prompt
 * steps: a first point, a leader point, a text baseline position, then any number of extra points
 * with undo. Each answer is stored in this instance's fields, and DrawTemp and DrawAuxLines read
 * those same fields to pick which preview to draw. When input ends, the finished element is
 * inserted into the active element set. A shared instance registered in Initilize draws DimLeader
 * elements, supplies their grips, applies grip drags and lists their editable properties.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Keeps both the state of one creation session (points, preview texts, the DimLeader being
    /// built) and the stateless rendering and editing logic for existing DimLeader elements.
    /// </summary>
    public class DimLeaderAction : DimAction
    {
        //第一尺寸界线起点
        Vector2 DimPoint1;
        //引出线终点  
        Vector2 LeaderLinePoint;
        //文字基线点
        Vector2 TextBaseLinePoint;
        //引出标注点集
        List<Vector2> DimPoints;

        /// <summary>
        /// Point input helper built at the start of each ExecCreate and cleared at its end; the
        /// preview methods read its InputP as the live cursor position.
        /// </summary>
        PointInputer PointInputer;

        //引出标注
        DimLeader DimLeader;
        /// <summary>
        /// Preview-only texts shown above and below the baseline while the leader is placed; they
        /// are not part of the final element.
        /// </summary>
        LcText AuxSupText;
        LcText AuxSubText;

        /// <summary>
        /// Parameterless form used by Initilize to make the shared instance that serves drawing and
        /// editing without a document editor.
        /// </summary>
        public DimLeaderAction() : base()
        {
        }

        public DimLeaderAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Echoes the command name to the command line when an editor-bound instance is made.
            commandCtrl.WriteInfo("命令：DimLeader");
        }

        /// <summary>
        /// One creation method with four steps; ExecCreate selects them by index 0 to 3, and each
        /// step's Options text is the prompt shown.
        /// </summary>
        static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
        new LcCreateMethod { Name = "创建引出标注",
            Description = "创建引出标注",
            Steps = new LcCreateStep[]
            {
                new LcCreateStep(){ Name = "Step0",Options = "请给出标注的第一个点:"},
                new LcCreateStep(){ Name = "Step1",Options = "请输入引线位置:"},
                new LcCreateStep(){ Name = "Step2",Options = "点取文字基线位置:"},
                new LcCreateStep(){ Name = "Step3",Options = "请输入其他标注点或[撤消上一标注点(U)]:"}
            }
        } };

        /// <summary>
        /// Registers a shared instance under BuiltinElementType.DimLeader so the document routes
        /// drawing, grips and property editing of DimLeader elements to this class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimLeader = new DimLeaderAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimLeader, ElementActions.DimLeader);
        }

        public async void ExecCreate(string[] args = null)
        {
            // Input starts only after the base class has entered creating mode; the method is
            // async void, so callers cannot await its completion.
            await StartCreating();
            var curMethod = SetCurMethod(CreateMethods, 0);

            PointInputer = new PointInputer(docEditor);

            // 1
            LcCreateStep createStep;
            InputResult inputResult;
            while (true)
            {
                // Step 0 sets dynamic input to absolute coordinate entry, since no reference point
                // exists yet.
                createStep = SetCurStep(curMethod, 0);
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                inputResult = await PointInputer.Execute(createStep.Options);
                if (inputResult.IsCancelled)
                {
                    Cancel();
                    return;
                }

                // A non-null ValueX means a point was picked; an option with no point prints a
                // hint and asks again; anything else cancels the whole command.
                if (inputResult.ValueX != null)
                {
                    break;
                }
                else if (inputResult.Option != null)
                {
                    //指令输入区既无语法错误，又没有触发关键字
                    this.commandCtrl.WriteInfo("需要点或选项关键字");
                }
                else
                {
                    Cancel();
                    return;
                }
            }

            // Both preview texts are made from the document with a fixed colour, height 350, the
            // Standard style and the placeholder string "1", so the user can see where labels will
            // land.
            AuxSupText = docRt.Document.CreateObject<LcText>();
            AuxSupText.Color = "0xFFFFFFFF";
            AuxSupText.Height = 350;
            AuxSupText.TextStyleName = "Standard";
            AuxSupText.TextString = "1";

            AuxSubText = docRt.Document.CreateObject<LcText>();
            AuxSubText.Color = "0xFFFFFFFF";
            AuxSubText.Height = 350;
            AuxSubText.TextStyleName = "Standard";
            AuxSubText.TextString = "1";

            //引出标注点集
            DimPoints = new List<Vector2>();

            // The first point both seeds the point list and, being non-null, switches DrawTemp
            // into leader preview mode.
            DimPoint1 = (Vector2)inputResult.ValueX;
            DimPoints.Add(DimPoint1);

            // 2
            while (true)
            {
                createStep = SetCurStep(curMethod, 1);
                // From step 1 on, dynamic input edits length and angle instead of absolute
                // coordinates.
                PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                inputResult = await PointInputer.Execute(createStep.Options);

                if (inputResult.IsCancelled)
                {
                    Cancel();
                    return;
                }

                if (inputResult.ValueX != null)
                {
                    break;
                }
                else if (inputResult.Option != null)
                {
                    //指令输入区既无语法错误，又没有触发关键字
                    this.commandCtrl.WriteInfo("需要点或选项关键字");
                }
                else
                {
                    Cancel();
                    return;
                }
            }

            // Setting LeaderLinePoint moves DrawTemp from the first preview branch to the polyline
            // preview branch.
            LeaderLinePoint = (Vector2)inputResult.ValueX;

            // Outer loop runs again only when undo in step 3 removes past the first point, sending
            // the user back to choose the text baseline.
            while (true)
            {
                // 3
                while (true)
                {
                    createStep = SetCurStep(curMethod, 2);
                    PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                    inputResult = await PointInputer.Execute(createStep.Options);

                    if (inputResult.IsCancelled)
                    {
                        Cancel();
                        return;
                    }

                    if (inputResult.ValueX != null)
                    {
                        break;
                    }
                    else if (inputResult.Option != null)
                    {
                        //指令输入区既无语法错误，又没有触发关键字
                        this.commandCtrl.WriteInfo("需要点或选项关键字");
                    }
                    else
                    {
                        Cancel();
                        return;
                    }
                }

                // The picked point only sets the baseline's X; Y is taken from the leader point so
                // the baseline stays horizontal.
                Vector2 textLocation = (Vector2)inputResult.ValueX;
                Vector2 textBaseLinePoint = null;
                // Same X as the leader point would give a zero-length baseline, so it is pushed
                // 1000 units to the right. Example: leader (100,200) and click (500,50) give
                // baseline (500,200); click (100,50) gives (1100,200).
                if (textLocation.X == LeaderLinePoint.X)
                {
                    textBaseLinePoint = LeaderLinePoint + Vector2.UnitX * 1000;
                }
                else
                {
                    textBaseLinePoint = new Vector2(textLocation.X, LeaderLinePoint.Y);
                }

                // The element is built and initialised against the document only on the first
                // pass; a redo pass reuses it and just moves the baseline end.
                if (DimLeader == null)
                {
                    DimLeader = new DimLeader(DimPoints, LeaderLinePoint, textBaseLinePoint);
                    DimLeader.Initilize(docRt.Document); //初始化
                }
                else
                {
                    DimLeader.TextBaseLinePoint = textBaseLinePoint;
                }

                // A non-null TextBaseLinePoint makes DrawTemp render the real DimLeader instead of
                // the aux preview.
                TextBaseLinePoint = textBaseLinePoint;

                bool isRedoTextBaseLine = false;
                while (true)
                {
                    createStep = SetCurStep(curMethod, 3);
                    PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                    inputResult = await PointInputer.Execute(createStep.Options);

                    // Unlike steps 0 to 2, cancelling here does not abort: it ends point input and
                    // the dimension is still inserted.
                    if (inputResult.IsCancelled)
                    {
                        break;
                    }

                    if (inputResult.ValueX != null)
                    {
                        // Each extra point is appended to the same list given to the DimLeader
                        // constructor.
                        Vector2 dimPoint = (Vector2)inputResult.ValueX;
                        DimPoints.Add(dimPoint);
                    }
                    else if (inputResult.Option != null && inputResult.Option.ToUpper() == "U")
                    {
                        // Undo with only the first point left does not remove it; it clears the
                        // baseline and restarts step 2, which also returns DrawTemp to its
                        // polyline preview.
                        if (DimPoints.Count == 1)
                        {
                            TextBaseLinePoint = null;
                            isRedoTextBaseLine = true;
                            break;
                        }
                        // With two or more points, undo drops the most recently added one.
                        DimPoints.Remove(DimPoints.Last());
                    }
                    else
                    {
                        this.commandCtrl.WriteInfo("需要点或选项关键字");
                    }
                }

                if (!isRedoTextBaseLine)
                {
                    break;
                }
            }


            //输入完毕
            CreateDimElements();
            // The editor, element and preview texts are cleared only after insertion, so the
            // inserted element keeps its data while this instance is ready for another run.
            PointInputer = null;
            DimLeader = null;
            AuxSupText = null;
            AuxSubText = null;
            EndCreating();
        }

        //取消
        public override void Cancel()
        {
            // Base cancel runs first, then creating mode is left, matching the EndCreating call at
            // normal completion.
            base.Cancel();
            EndCreating();
        }

        public void CreateDimElements()
        {
            // Adds the element built during ExecCreate to the viewport's active element set; it
            // relies on DimLeader being non-null.
            vportRt.ActiveElementSet.InsertElement(DimLeader);
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            // The element is assumed to be a DimLeader; any other type gives null and fails on
            // first member access.
            DimLeader dimLeader = element as DimLeader;

            //绘制引线
            if (!dimLeader.IsHideLeader)
            {
                var pen = GetDrawPen(element, true);

                // The baseline segment joins the leader point to the text baseline end.
                canvas.DrawLine(pen, dimLeader.LeaderLinePoint, dimLeader.TextBaseLinePoint, matrix);

                // Arrow length is scaled by the output scale. Example: ArrowSize 2.5 with DimScale
                // 100 draws arrows 250 units long.
                double arrowSize = dimLeader.ArrowSize * dimLeader.DimScale; //箭头尺寸

                // Every dimension point gets its own segment to the shared leader point, so
                // several points fan into one leader.
                foreach (var point in dimLeader.DimPoints)
                {
                    //绘制箭头
                    if (dimLeader.ArrowStyle != "无" && dimLeader.ArrowSize > 0)
                    {
                        // The arrow points along the vector from the leader point to the dimension
                        // point; with point (0,0) and leader (100,100) that vector is (-100,-100).
                        // Arrows are skipped for style "无" or a size of zero or less.
                        double angle = MathEx.RadianToDegree((point - dimLeader.LeaderLinePoint).Angle());
                        var arrowCurve = ElementAction.GetArrowShape(dimLeader.ArrowStyle, point, arrowSize, angle);

                        canvas.DrawCurve(pen, arrowCurve, matrix);
                    }

                    //绘制直线
                    canvas.DrawLine(pen, point, dimLeader.LeaderLinePoint, matrix);
                }
            }

            //文字层自上而下

            //绘制标注文字
            if (dimLeader.SupText != null && !string.IsNullOrEmpty(dimLeader.SupTextString))
            {
                //放大文字到出图比例
                var textMatrix = Matrix3.GetScale(dimLeader.SupText.Location, dimLeader.DimScale);
                // The scale matrix is applied about the text's own Location, then the caller's
                // matrix, so text grows by DimScale around its anchor before the view transform.
                var finalMatrix = matrix.Clone().Multiply(textMatrix);

                (dimLeader.SupText.RtAction as ElementAction).Draw(canvas, dimLeader.SupText, finalMatrix);
            }

            // Sub text is drawn only when the text object exists and its string is non-empty, the
            // same rule as the sup text.
            if (dimLeader.SubText != null && !string.IsNullOrEmpty(dimLeader.SubTextString))
            {
                //放大文字到出图比例
                var textMatrix = Matrix3.GetScale(dimLeader.SubText.Location, dimLeader.DimScale);
                var finalMatrix = matrix.Clone().Multiply(textMatrix);

                (dimLeader.SubText.RtAction as ElementAction).Draw(canvas, dimLeader.SubText, finalMatrix);
            }
        }

        /// <summary>
        /// Chooses a preview by progress: nothing before the first point, then a rubber-band
        /// leader, then the leader with a baseline tracking the cursor, then the full element.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (DimPoint1 != null)
            {
                if (LeaderLinePoint == null)
                {
                    LcPaint pen = GetAuxDrawPen();
                    canvas.DrawLine(pen, DimPoint1, PointInputer.InputP);
                    // A circle of radius 150 marks the first point.
                    canvas.DrawArc(pen, DimPoint1, 150, 0, Math.PI * 2, false); //起点绘制圆圈

                    Vector2 textLocation = null;

                    // Labels go on the side the cursor lies relative to the first point. Example:
                    // first point (0,0), cursor (500,300) puts the baseline end at (1500,300) with
                    // left-aligned text.
                    if (PointInputer.InputP.X >= DimPoint1.X)
                    {
                        textLocation = PointInputer.InputP + Vector2.UnitX * 1000;
                        AuxSupText.AlignmentMode = Alignment.MiddleLeft;
                        AuxSubText.AlignmentMode = Alignment.MiddleLeft;
                    }
                    else
                    {
                        textLocation = PointInputer.InputP - Vector2.UnitX * 1000;
                        AuxSupText.AlignmentMode = Alignment.MiddleRight;
                        AuxSubText.AlignmentMode = Alignment.MiddleRight;
                    }

                    // Sup text sits 380 units above the baseline and sub text 30 units below. With
                    // textLocation (1500,300) they land at (1500,680) and (1500,270).
                    AuxSupText.Location = textLocation + 380 * Vector2.UnitY;
                    AuxSubText.Location = textLocation + 30 * (-Vector2.UnitY);

                    canvas.DrawLine(pen, textLocation, PointInputer.InputP);

                    (AuxSupText.RtAction as ElementAction).Draw(canvas, AuxSupText, Matrix3.Identity);
                    (AuxSubText.RtAction as ElementAction).Draw(canvas, AuxSubText, Matrix3.Identity);
                }
                else if (TextBaseLinePoint == null) //绘制引出多段线
                {
                    LcPaint pen = GetAuxDrawPen();
                    canvas.DrawLine(pen, DimPoint1, LeaderLinePoint);
                    canvas.DrawArc(pen, DimPoint1, 150, 0, Math.PI * 2, false); //起点绘制圆圈

                    Vector2 textLocation = null;

                    // In this phase the baseline follows the cursor's X along the leader point's
                    // Y, with the 1000-unit fallback when X matches DimPoint1's X.
                    if (PointInputer.InputP.X == DimPoint1.X)
                    {
                        textLocation = LeaderLinePoint + Vector2.UnitX * 1000;
                    }
                    else
                    {
                        textLocation = new Vector2(PointInputer.InputP.X, LeaderLinePoint.Y);
                    }


                    // Text alignment flips with the side of the leader point the baseline end lies
                    // on.
                    if (textLocation.X > LeaderLinePoint.X)
                    {
                        AuxSupText.AlignmentMode = Alignment.MiddleLeft;
                        AuxSubText.AlignmentMode = Alignment.MiddleLeft;
                    }
                    else
                    {
                        AuxSupText.AlignmentMode = Alignment.MiddleRight;
                        AuxSubText.AlignmentMode = Alignment.MiddleRight;
                    }

                    AuxSupText.Location = textLocation + 380 * Vector2.UnitY;
                    AuxSubText.Location = textLocation + 30 * (-Vector2.UnitY);

                    canvas.DrawLine(pen, textLocation, LeaderLinePoint);

                    (AuxSupText.RtAction as ElementAction).Draw(canvas, AuxSupText, Matrix3.Identity);
                    (AuxSubText.RtAction as ElementAction).Draw(canvas, AuxSubText, Matrix3.Identity);
                }
                else //绘制标注
                {
                    // Once the baseline is set, the preview is the real element drawn through the
                    // same Draw used for stored elements.
                    Draw(canvas, DimLeader, Matrix3.Identity);
                }
            }
        }

        /// <summary>
        /// Draws an orange rubber band from the last fixed point (the first point, then the leader
        /// point) to the cursor.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (DimPoint1 != null)
            {
                if (LeaderLinePoint == null)
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimPoint1, PointInputer.InputP);
                }
                else
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, LeaderLinePoint, PointInputer.InputP);
                }
            }
        }

        /// <summary>
        /// Grip order is each dimension point with its list Index, then the leader point, then the
        /// baseline end; a hidden leader leaves only the baseline grip.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            DimLeader dimLeader = element as DimLeader;

            var grips = new List<ControlGrip>();

            if (!dimLeader.IsHideLeader)
            {
                for (int i = 0; i < dimLeader.DimPoints.Count; i++)
                {
                    var grip = new ControlGrip
                    {
                        Element = element,
                        Name = "DimPoint",
                        Index = i,
                        Position = dimLeader.DimPoints[i]
                    };
                    grips.Add(grip);
                }

                var grip2 = new ControlGrip
                {
                    Element = element,
                    Name = "LeaderLinePoint",
                    Position = dimLeader.LeaderLinePoint
                };
                grips.Add(grip2);
            }

            var grip3 = new ControlGrip
            {
                Element = element,
                Name = "TextBaseLinePoint",
                Position = dimLeader.TextBaseLinePoint
            };
            grips.Add(grip3);

            return grips.ToArray(); ;
        }

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            DimLeader dimLeader = element as DimLeader;

            // Grip moves change the element only when the drag ends; intermediate positions are
            // ignored.
            if (isEnd)
            {

                // DimPoint grips carry their list index, so only that point is updated.
                if (grip.Name == "DimPoint")
                {
                    int index = grip.Index;
                    dimLeader.UpdateDimPoint(index, position);
                }
                else if (grip.Name == "LeaderLinePoint")
                {
                    // Moving the leader point shifts the baseline end by the same vector, keeping
                    // the baseline's length and direction. Example: leader (0,0) to (10,5) moves
                    // baseline (100,0) to (110,5).
                    Vector2 moveVec = position - dimLeader.LeaderLinePoint;
                    dimLeader.LeaderLinePoint = position;
                    dimLeader.TextBaseLinePoint += moveVec;
                }
                else if (grip.Name == "TextBaseLinePoint")
                {
                    // The baseline grip only changes X, keeping the baseline horizontal at the
                    // leader's height.
                    dimLeader.TextBaseLinePoint = new Vector2(position.X, dimLeader.TextBaseLinePoint.Y);
                }
                else if (grip.Name == "TextLocation")
                {
                    dimLeader.SupText.Location = position;
                }
            }
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {
        }

        public override List<PropertyObserver> GetPropertyObservers()
        {
            // Property list for the properties panel; numeric setters keep the old value when the
            // text does not parse, and colour and choice properties map between display names and
            // stored values.
            return new List<PropertyObserver>
            {
                new PropertyObserver()
                {
                    // DimScale is stored as an integer: typed 2.6 is stored as 3, while the getter
                    // presents it as a double.
                    Name = "DimScale", DisplayName = "出图比例", CategoryName = "Data", CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => (double)((DimLeader)ele).DimScale,
                    Setter = (LcElement ele, object value) =>
                    {
                        if (double.TryParse(value.ToString(), out var result))
                        {
                            ((DimLeader)ele).DimScale = (int)Math.Round(result);
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name = "TextHeight", DisplayName = "字高", CategoryName = "Data", CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => ((DimLeader)ele).TextHeight,
                    Setter = (LcElement ele, object value) =>
                    {
                        // Text height accepts any parseable double, including zero or negative.
                        if (double.TryParse(value.ToString(), out var result))
                        {
                            ((DimLeader)ele).TextHeight = result;
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name = "TextStyle", DisplayName = "文字样式", CategoryName = "Data", CategoryDisplayName = "数据",
                    PropType = PropertyType.Array,
                    Source = (LcElement ele) =>
                    {
                        // Choices are the style names defined in the element's own document.
                        string[] textStyles = ele.Document.TextStyles.Select(d => d.StyleName).ToArray();
                        return textStyles;
                    },
                    Getter = (LcElement ele) => ((DimLeader)ele).TextStyle,
                    Setter = (LcElement ele, object value) => ((DimLeader)ele).TextStyle = value.ToString()
                },
                new PropertyObserver()
                {
                    Name = "SupTextString", DisplayName = "上标文字", CategoryName = "Data", CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => ((DimLeader)ele).SupTextString,
                    Setter = (LcElement ele, object value) => ((DimLeader)ele).SupTextString = value.ToString()
                },
                new PropertyObserver()
                {
                    Name = "SubTextString", DisplayName = "下标文字", CategoryName = "Data", CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => ((DimLeader)ele).SubTextString,
                    Setter = (LcElement ele, object value) => ((DimLeader)ele).SubTextString = value.ToString()
                },
                new PropertyObserver()
                {
                    Name = "TextColor", DisplayName = "文字颜色", CategoryName = "Data", CategoryDisplayName = "数据",
                    PropType = PropertyType.Array,
                    Source = (LcElement ele) => ValueFrom.ColorList.Keys.ToArray(),
                    Getter = (LcElement ele) => ValueFrom.ColorList.FirstOrDefault(c => c.Value == ((DimLeader)ele).TextColor).Key,
                    Setter = (LcElement ele, object value) => ((DimLeader)ele).TextColor = ValueFrom.ColorList[(string)value]
                },
                new PropertyObserver()
                {
                    Name = "TextOffset", DisplayName = "距基线系数", CategoryName = "Data", CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => ((DimLeader)ele).TextOffset,
                    Setter = (LcElement ele, object value) =>
                    {
                        // Text offset keeps its previous value when the input fails to parse.
                        if (double.TryParse(value.ToString(), out var result))
                        {
                            ((DimLeader)ele).TextOffset = result;
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name = "ArrowStyle", DisplayName = "箭头样式", CategoryName = "Data", CategoryDisplayName = "数据",
                    PropType = PropertyType.Array,
                    Source = (LcElement ele) => new string[] { "无", "点", "实心闭合", "建筑标记" },
                    Getter = (LcElement ele) => ((DimLeader)ele).ArrowStyle,
                    Setter = (LcElement ele, object value) => ((DimLeader)ele).ArrowStyle = value.ToString()
                },
                new PropertyObserver()
                {
                    Name = "ArrowSize", DisplayName = "箭头大小", CategoryName = "Data", CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => ((DimLeader)ele).ArrowSize,
                    Setter = (LcElement ele, object value) =>
                    {
                        // Arrow size follows the same parse-or-ignore rule; a value of zero or
                        // below makes Draw skip arrows.
                        if (double.TryParse(value.ToString(), out var result))
                        {
                            ((DimLeader)ele).ArrowSize = result;
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name = "IsHideLeader", DisplayName = "隐藏引线", CategoryName = "Data", CategoryDisplayName = "数据",
                    PropType = PropertyType.Bool,
                    Getter = (LcElement ele) => ((DimLeader)ele).IsHideLeader,
                    Setter = (LcElement ele, object value) => ((DimLeader)ele).IsHideLeader = bool.Parse(value.ToString())
                },
            };
        }
    }
}
