/*
 * Runs an interactive ordinate-dimension command and also draws and grip-edits the resulting
 * DimOrdinate elements. ExecCreate asks for a point, which may come with a picked element, and
 * then a leader endpoint or option letter. It works out a dog-leg or straight leader and the text
 * placement, builds the element through the document, and CreateDimElement attaches its text.
 * While the second prompt is open, DrawAuxLines rebuilds the same layout from the cursor to
 * preview it. Both paths call Locationline, which also writes the shared Secondpoint field, and
 * they share textstart, textend, textvalue and result1_option. Grip edits are recorded by
 * SetDragGrip and applied by DragDimOrdinateChangeProperty, either as a preview through
 * DrawDragGrip or as a commit on the final drag call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions.Action;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Action for BuiltinElementType.DimOrdinate. The parameterless instance registered by
    /// Initilize serves drawing and grips, while instances built with an editor run the create
    /// command.
    /// </summary>
    public class DimOrdinateAction : DimAction
    {
        public static String CommandName = "DIMORDINATE";

        /// <summary>
        /// One create method with two steps. ExecCreate always takes index 0 and reads each step's
        /// prompt by index, so the order of the steps matters.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new[]
        {
            new LcCreateMethod
            {
                Name = "DIMORDINATE", //это имя для определения метода
                Description = "坐标标注",//это описание команды
                Steps = new LcCreateStep[]

                {
                    new LcCreateStep{ Name = "Step0", Options = "指定点坐标:" },
                    new LcCreateStep{ Name = "Step1", Options = "指定引线端点或[X基准(x) Y基准(Y)多行文字(M)文字(T)角度]:"}
                }
            },
        };

        String linttype = "";
        PointInputer inputer { get; set; }
        ElementInputerOnce ElementInputer { get; set; } //инпутер элементов

        /// <summary>
        /// Returns the method whose Name matches, and falls back to the first entry on a null
        /// argument or no match; for example "FOO" yields CreateMethods[0].
        /// </summary>
        private LcCreateMethod GetMethod(string method)
        {
            if (method == default) return CreateMethods[0];
            var ret = CreateMethods.FirstOrDefault(m => m.Name == method);
            return ret ?? CreateMethods[0];
        }
        /// <summary>
        /// Startpoint is the measured point, Secondpoint the corner of the dog-leg and Endpoint the
        /// leader end.
        /// </summary>
        Vector2 Startpoint;
        Vector2 Secondpoint;
        Vector2 Endpoint;
        Vector2 Textendpoint;
        LcElement element;

        /// <summary>
        /// textstart and textend fix the text direction. The text is placed at textend, and its
        /// rotation is the atan2 angle from textstart to textend.
        /// </summary>
        Vector2 textstart { get; set; }
        Vector2 textend { get; set; }
        string textvalue { get; set; }
        double textang { get; set; }
        /// <summary>
        /// Last option letter typed at step 1. It persists across the input loop and is read by
        /// DrawAuxLines, so choosing X or Y changes the live preview.
        /// </summary>
        string result1_option { get; set; }

        DimOrdinate dimOrdinate { get; set; }

        private static bool Vertical { get; set; }

        private static bool Horizontal { get; set; }

        private LcDocument LcDocument { get; set; }

        /// <summary>
        /// True when the horizontal leg comes first (x &gt; y). It is passed to CreateObject as the
        /// element's layout flag.
        /// </summary>
        private bool firstH { get; set; }

        /// <summary>
        /// Only meaningful when IsZero is set: true for a horizontal straight leader, false for a
        /// vertical one.
        /// </summary>
        private bool IsZeroY { get; set; }

        /// <summary>
        /// True when the leader is axis-aligned, so there is no corner and only one segment.
        /// </summary>
        private bool IsZero { get; set; }

        public Line2d Henline { get; set; }
        public Line2d Liline { get; set; }

        /// <summary>
        /// Used by Initilize for the shared instance. It leaves dimOrdinate null, so DrawDragGrip
        /// on this instance returns at once.
        /// </summary>
        public DimOrdinateAction()
        {
        }
        /// <summary>
        /// Writes the command prompt, creates a scratch DimOrdinate that DrawDragGrip previews
        /// against, and caches the document used by CreateDimElement.
        /// </summary>
        public DimOrdinateAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo($"命令 ：DOR");
            this.dimOrdinate = new DimOrdinate();
            this.LcDocument = docRt.Document;
        }

        /// <summary>
        /// Registers the shared instance both in ElementActions and in the document's action table
        /// keyed by builtin type, so drawing and grip calls for DimOrdinate elements reach this
        /// class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimOrdinate = new DimOrdinateAction();

            LcDocument.ElementActions.Add(BuiltinElementType.DimOrdinate, ElementActions.DimOrdinate);
        }

        /// <summary>
        /// Grip name, latest drag position and an in-drag flag, all written by SetDragGrip and read
        /// by DrawDragGrip and DragDimOrdinateChangeProperty.
        /// </summary>
        private string DimOrdinateGridName { get; set; }

        private bool IsChange { get; set; }

        private Vector2 DimOrdinatePosition { get; set; }
        /// <summary>
        /// async void, so callers cannot await it. Both cancel paths return right after Cancel and
        /// skip EndCreating.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            var curMethod = CreateMethods[0];
            ElementInputer = new ElementInputerOnce(docEditor);
            inputer = new PointInputer(docEditor);

            //先选择点
            LcCreateStep step_0;
            InputResult result0 = null;
            // Re-prompts while the result is null, so empty input just asks again. Cancelling ends
            // the command.
            do
            {
                step_0 = curMethod.Steps[0];
                ElementInputer.InputSystem.DynamicInput.SetInputUnState();
                result0 = await ElementInputer.Execute(step_0.Options);
                if (ElementInputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
            } while (result0 == default);
            // Both branches take the point from Extent. When ValueX carries a value, it is kept as
            // the picked element.
            if (result0.ValueX == null)
            {
                Startpoint = result0.Extent as Vector2;
            }
            else
            {
                Startpoint = result0.Extent as Vector2;
                element = result0.ValueX as LcElement;
            }

            //录入输入坐标
            LcCreateStep step_1;
            InputResult result1 = null;
            // An option-only result records its letter, and with ValueX null the loop continues
            // with Endpoint following the cursor. A point result (ValueX set) ends the loop.
            while (true)
            {
                step_1 = curMethod.Steps[1];
                result1 = await inputer.Execute(step_1.Options);
                if (inputer.isCancelled)
                {
                    this.Cancel();
                    return;
                }
                if (result1.Option != null)
                {
                    result1_option = result1.Option;
                }
                if (result1 != null)
                {
                    if (result1.ValueX != null)
                    {
                        break;
                    }
                    else
                    {
                        Endpoint = inputer.InputP;
                    }
                }
            }
            // When the ending result also carries an option, Endpoint keeps the cursor point
            // stored by an earlier pass instead of ValueX.
            if (result1.Option == null)
            {
                Endpoint = result1.ValueX as Vector2;
            }
            //获取两个点的坐标      
            DimOrdinate dimType;
            Line2d hor = new Line2d();
            Line2d ver = new Line2d();
            // Absolute deltas pick the layout: a zero delta gives a straight leader, otherwise the
            // larger delta decides which leg comes first.
            var x = Math.Abs(Endpoint.X - Startpoint.X);
            var y = Math.Abs(Endpoint.Y - Startpoint.Y);
            // Straight leader: the text starts 2 units and sits 10 units past the end along the
            // leader. Example: start (0,0), end (5,0) gives textstart (7,0) and textend (15,0). If
            // both deltas are zero, both branches run and the vertical one's values win.
            if (y == 0 || x == 0)
            {
                IsZero = true;
                if (y == 0)
                {
                    IsZeroY = true;
                    hor.Start = Startpoint; hor.End = Endpoint;
                    textstart = (hor.End - hor.Start).Normalize() * 2 + new Vector2(hor.End.X, hor.End.Y);
                    textend = hor.End + (hor.End - hor.Start).Normalize() * 10;
                }

                if (x == 0)
                {
                    IsZeroY = false;
                    ver.Start = Startpoint; ver.End = Endpoint;
                    textstart = (ver.End - ver.Start).Normalize() * 2 + new Vector2(ver.End.X, ver.End.Y);
                    textend = ver.End + (ver.End - ver.Start).Normalize() * 10;
                }
            }
            else
            {

                // The direction codes come from the sign of each delta. Ties cannot reach here
                // because both deltas are non-zero.
                IsZero = false;
                if (Endpoint.X > Startpoint.X)
                {
                    if (Endpoint.Y > Startpoint.Y)
                    {
                        Locationline(x, y, Endpoint, Startpoint, "R", "U", out hor, out ver);
                    }
                    else
                    {
                        Locationline(x, y, Endpoint, Startpoint, "R", "D", out hor, out ver);
                    }
                }
                else
                {
                    if (Endpoint.Y > Startpoint.Y)
                    {
                        Locationline(x, y, Endpoint, Startpoint, "L", "U", out hor, out ver);
                    }
                    else
                    {
                        Locationline(x, y, Endpoint, Startpoint, "L", "D", out hor, out ver);
                    }
                }
                // Horizontal leg first, and by default the Y coordinate is reported. Example:
                // start (0,0), end (10,3) makes the legs (0,0)->(10,0) and (10,0)->(10,3),
                // textstart (12,3), textend (20,3), textang 0 and textvalue "0.00".
                if (x > y)
                {
                    firstH = true;
                    textstart = ver.End + (hor.End - hor.Start).Normalize() * 2;
                    textend = (hor.End - hor.Start).Normalize() * 10 + ver.End;
                    textang = (180 / Math.PI) * (hor.End - hor.Start).Angle();
                    textvalue = Startpoint.Y.ToString("0.00");
                    // X option: reports X instead and moves the corner to (Start.X, End.Y).
                    // textend is then measured 10 units along the vertical leg from ver.Start; in
                    // the example above that gives (10,10).
                    if (result1_option == "X")
                    {
                        textvalue = Startpoint.X.ToString("0.00");
                        Secondpoint = new Vector2(Startpoint.X, Endpoint.Y);
                        textend = (ver.End - ver.Start).Normalize() * 10 + ver.Start;
                    }
                    //算差值，计算偏移值，区分开始，结束，左右线，

                }
                // Mirror of the case above with the vertical leg first. When x equals y neither
                // block runs, so firstH and the text fields keep whatever values they already
                // held.
                if (x < y)
                {
                    firstH = false;
                    textstart = hor.End + (ver.End - ver.Start).Normalize() * 2;
                    textend = (ver.End - ver.Start).Normalize() * 10 + hor.End;
                    textang = (180 / Math.PI) * (ver.End - ver.Start).Angle();
                    textvalue = Startpoint.X.ToString("0.00");
                    if (result1_option == "Y")
                    {
                        textvalue = Startpoint.Y.ToString("0.00");
                        Secondpoint = new Vector2(Endpoint.X, Startpoint.Y);
                        textend = (hor.End - hor.Start).Normalize() * 10 + hor.End;
                    }
                }
                // With M or T, the option letter itself becomes the text. With A, textang is set
                // only if the option string parses as a number.
                if (result1_option == "M")
                {
                    textvalue = result1_option;
                }
                if (result1_option == "T")
                {
                    textvalue = result1_option;
                }
                if (result1_option == "A")
                {
                    if (Double.TryParse(result1_option, out var ang)) textang = ang;
                }
            }
            //计算值
            dimType = this.docRt.Document.CreateObject<DimOrdinate>(Startpoint, Endpoint, Secondpoint, IsZeroY, firstH, textstart, textend, IsZero);
            CreateDimElement(dimType);
            EndCreating();
        }

        /// <summary>
        /// Takes the text style named by the document's local dimension style and falls back to the
        /// first text style when it is missing. It then builds a centred text child at textend with
        /// height TextHeight * DimScale.
        /// </summary>
        private void CreateDimElement(LcElement lcElement)
        {
            var dim = lcElement as DimOrdinate;
            var dimstyle = LcDocument.DimStyles.GetByName(LcDocument.LocalDimStyleName);
            var textStyle = LcDocument.TextStyles.GetTextStyleByName(dimstyle.TextStyle);
            if (textStyle == null) textStyle = LcDocument.TextStyles.FirstOrDefault();

            dim.DimText = LcDocument.CreateObject<LcText>();
            dim.DimText.Initilize(this.docRt.Document);
            dim.DimText.TextStyleName = textStyle.StyleName;
            dim.DimText.AlignmentMode = Alignment.MiddleCenter;
            dim.DimText.Height = dim.TextHeight * dim.DimScale;
            dim.DimText.TextString = textvalue;
            dim.DimText.Location = textend;
            // Example: textstart (12,3) and textend (20,3) give 0 degrees. A leftward pair gives
            // 180, which is reset to 0 so the text is not drawn upside down.
            dim.DimText.Rotation = Math.Atan2(textend.Y - textstart.Y, textend.X - textstart.X) * (180 / Math.PI); ;
            if (dim.DimText.Rotation == 180.0) { dim.DimText.Rotation = 0; }
            //定位
            vportRt.ActiveElementSet.AddLcDim(dim);

        }//CDE

        /// <summary>
        /// Runs the base cancel first, then clears the command prompt.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            this.commandCtrl.DeletePrompt();
        }
        /// <summary>
        /// A circle of radius 0.01 marks the defining point, and three segments chain DefStart,
        /// DefEnd, LeaderStart and LeaderEndPoint. The text is drawn by its own action, which must
        /// be a TextAction.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dim = element as DimOrdinate;
            var pen = GetExtensionLine1DrawPen(element);
            canvas.DrawArc(pen, dim.DefiningPoint, 0.01, 0, Math.PI * 2, false);
            canvas.DrawLine(pen, dim.DefStart, dim.DefEnd);
            canvas.DrawLine(pen, dim.DefEnd, dim.LeaderStart);
            canvas.DrawLine(pen, dim.LeaderStart, dim.LeaderEndPoint);

            (dim.DimText.RtAction as TextAction).Draw(canvas, dim.DimText, matrix);
        }
        /// <summary>
        /// Per-frame preview driven by inputer.InputP. It overwrites the shared text fields and,
        /// through Locationline, Secondpoint, so it draws nothing until Startpoint is set.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            //画引线
            var wPen = new LcPaint();
            wPen.Color = new Color().Set(new Color());
            wPen.IsStroke = true;
            var textpen = new LcTextPaint();
            textpen.Color = new Color().Set(new Color());
            textpen.IsStroke = true;

            if (Startpoint != null)
            {
                var mousepoint = inputer.InputP;
                Line2d hor = new Line2d();//水平线
                Line2d ver = new Line2d();//垂直线
                var x = Math.Abs(mousepoint.X - Startpoint.X);//水平线长度
                var y = Math.Abs(mousepoint.Y - Startpoint.Y);//垂直线长度
                // A cursor level with or straight above the start only updates textvalue and
                // returns, so nothing is drawn in that frame.
                if (y == 0)
                {
                    textvalue = Startpoint.X.ToString("0.00");
                    return;
                }
                if (x == 0)
                {
                    textvalue = Startpoint.Y.ToString("0.00");
                    return;
                }
                if (mousepoint.X > Startpoint.X)
                {
                    if (mousepoint.Y > Startpoint.Y)
                    {
                        Locationline(x, y, mousepoint, Startpoint, "R", "U", out hor, out ver);
                    }
                    else
                    {
                        Locationline(x, y, mousepoint, Startpoint, "R", "D", out hor, out ver);
                    }
                }
                else
                {
                    if (mousepoint.Y > Startpoint.Y)
                    {
                        Locationline(x, y, mousepoint, Startpoint, "L", "U", out hor, out ver);
                    }
                    else
                    {
                        Locationline(x, y, mousepoint, Startpoint, "L", "D", out hor, out ver);
                    }
                }

                // textend is ver.End plus a 10-unit step along the horizontal leg, normalised by
                // hand; v0 (10,0) adds (10,0). textstart here is the corner end itself, with no
                // 2-unit offset. Rotation stays at the pen default in this branch.
                if (x > y)
                {
                    textstart = ver.End;
                    var v0 = new Vector2(hor.End.X - hor.Start.X, hor.End.Y - hor.Start.Y);//Y基线
                    textend = ver.End + (new Vector2(v0.X * 10, v0.Y * 10)) / Math.Sqrt(Math.Abs(Math.Pow(v0.X, 2) + Math.Pow(v0.Y, 2)));
                    textang = (180 / Math.PI) * (hor.End - hor.Start).Angle();
                    if (textpen.Rotation == 180.0) { textpen.Rotation = 0; }
                    textvalue = Startpoint.Y.ToString("0.00");
                    textpen.Position = textstart;
                    // M, T and A each return before drawing, so the preview shows nothing while
                    // one of them is the last option.
                    if (result1_option == "M")
                    {
                        textvalue = result1_option;
                        return;
                    }
                    if (result1_option == "T")
                    {
                        textvalue = result1_option;
                        return;
                    }
                    if (result1_option == "A")
                    {
                        if (Double.TryParse(result1_option, out var ang)) textang = ang;
                        return;
                    }
                    // X preview: the text is drawn, then the corner moves to (Start.X, cursor Y).
                    // Example: start (0,0), cursor (10,3) redraws (0,3)->(10,3) and (0,0)->(0,3),
                    // which matches the Secondpoint ExecCreate chooses.
                    if (result1_option == "X")
                    {
                        textvalue = Startpoint.X.ToString("0.00");
                        canvas.DrawText(textpen, textvalue, new Matrix3(), out List<Box3> bbox);
                        hor.Start = new Vector2(hor.Start.X, ver.End.Y); hor.End = new Vector2(hor.End.X, ver.End.Y);
                        ver.Start = new Vector2(hor.Start.X, ver.Start.Y); ver.End = new Vector2(hor.Start.X, ver.End.Y);
                        DrawAuxLine(canvas, hor.Start, hor.End); DrawAuxLine(canvas, ver.Start, ver.End);
                        return;
                    }
                    // Default preview: the text at textstart plus both legs.
                    canvas.DrawText(textpen, textvalue, new Matrix3(), out List<Box3> _box);
                    DrawAuxLine(canvas, hor.Start, hor.End); DrawAuxLine(canvas, ver.Start, ver.End);
                }
                else
                {
                    //算差值，计算偏移值，区分开始，结束，左右线，
                    textstart = hor.End;
                    // This branch also handles x equal to y, which ExecCreate skips. Here the
                    // vertical leg comes first, as Locationline builds it.
                    var v0 = new Vector2(ver.End.X - ver.Start.X, ver.End.Y - ver.Start.Y);//X基线
                    textend = hor.End + (new Vector2(v0.X * 10, v0.Y * 10)) / Math.Sqrt(Math.Abs(Math.Pow(v0.X, 2) + Math.Pow(v0.Y, 2)));
                    textang = (180 / Math.PI) * (ver.End - ver.Start).Angle();
                    textvalue = Startpoint.X.ToString("0.00");
                    textpen.Position = textstart;
                    textpen.Rotation = Math.Atan2(textend.Y - textstart.Y, textend.X - textstart.X) * (180 / Math.PI); ;
                    if (textpen.Rotation == 180.0) { textpen.Rotation = 0; }
                    if (result1_option == "M")
                    {
                        textvalue = result1_option;
                        return;
                    }
                    if (result1_option == "T")
                    {
                        textvalue = result1_option;
                        return;
                    }
                    if (result1_option == "A")
                    {
                        if (Double.TryParse(result1_option, out var ang)) textang = ang;
                        return;
                    }
                    // Y preview: the corner moves to (cursor X, Start.Y). Example: start (0,0),
                    // cursor (3,10) draws (0,0)->(3,0) and (3,0)->(3,10).
                    if (result1_option == "Y")
                    {
                        textvalue = Startpoint.Y.ToString("0.00");
                        canvas.DrawText(textpen, textvalue, new Matrix3(), out List<Box3> bbox);
                        hor.Start = new Vector2(hor.Start.X, ver.Start.Y); hor.End = new Vector2(hor.End.X, ver.Start.Y);
                        ver.Start = new Vector2(hor.End.X, ver.Start.Y); ver.End = new Vector2(hor.End.X, ver.End.Y);
                        DrawAuxLine(canvas, hor.Start, hor.End); DrawAuxLine(canvas, ver.Start, ver.End);
                        return;
                    }
                    canvas.DrawText(textpen, textvalue, new Matrix3(), out List<Box3> _box1);
                    DrawAuxLine(canvas, hor.Start, hor.End); DrawAuxLine(canvas, ver.Start, ver.End);
                }
            }
        }


        /// <summary>
        /// Builds a new stroke paint with a default colour on every call.
        /// </summary>
        private void DrawAuxLine(LcCanvas2d canvas, Vector2 p0, Vector2 p1)
        {
            //画辅助引线
            var wPen = new LcPaint()
            {
                Color = new Color().Set(new Color()),
                IsStroke = true
            };
            canvas.DrawLine(wPen, p0, p1);

        }

        //判断水平竖直线
        private void Locationline(double x, double y, Vector2 mp, Vector2 start, String leftOrRight, String upOrDown, out Line2d henline, out Line2d liline)
        {
            // When x > y, the horizontal leg runs x from start, rightward for "R" and leftward
            // otherwise, then the vertical leg runs to mp. Otherwise the vertical leg runs y, up
            // for "U" and down otherwise, then the horizontal leg runs to mp. The corner is also
            // stored in Secondpoint. Example: start (0,0), mp (-3,-10), "L", "D" gives
            // (0,0)->(0,-10) and (0,-10)->(-3,-10).
            henline = new Line2d(); liline = new Line2d();
            if (leftOrRight == "R")
            {
                if (upOrDown == "U")
                {
                    if (x > y)
                    {
                        henline.Start = start; henline.End = new Vector2(start.X + x, start.Y);
                        Secondpoint = henline.End;
                        liline.Start = henline.End; liline.End = mp;
                    }
                    else
                    {
                        liline.Start = start; liline.End = new Vector2(start.X, start.Y + y);
                        Secondpoint = liline.End;
                        henline.Start = liline.End; henline.End = mp;
                    }
                }
                else
                {
                    if (x > y)
                    {
                        henline.Start = start; henline.End = new Vector2(start.X + x, start.Y);
                        Secondpoint = henline.End;
                        liline.Start = henline.End; liline.End = mp;
                    }
                    else
                    {
                        liline.Start = start; liline.End = new Vector2(start.X, start.Y - y);
                        Secondpoint = liline.End;
                        henline.Start = liline.End; henline.End = mp;
                    }
                }
            }
            else
            {
                if (upOrDown == "U")
                {
                    if (x > y)
                    {
                        henline.Start = start; henline.End = new Vector2(start.X - x, start.Y);

                        Secondpoint = henline.End;
                        liline.Start = henline.End; liline.End = mp;
                    }
                    else
                    {
                        liline.Start = start; liline.End = new Vector2(start.X, start.Y + y);
                        Secondpoint = liline.End;
                        henline.Start = liline.End; henline.End = mp;
                    }
                }
                else
                {
                    if (x > y)
                    {
                        henline.Start = start; henline.End = new Vector2(start.X - x, start.Y);
                        Secondpoint = henline.End;
                        liline.Start = henline.End; liline.End = mp;
                    }
                    else
                    {

                        liline.Start = start; liline.End = new Vector2(start.X, start.Y - y);
                        Secondpoint = liline.End;
                        henline.Start = liline.End; henline.End = mp;
                    }

                }
            }

        }//水平竖直线定义结束。

        private string _gripName;
        private Vector2 _position;
        /// <summary>
        /// The last element whose grips were requested.
        /// </summary>
        DimOrdinate _dim;
        /// <summary>
        /// Returns four grips at the element's current Origin, DefiningPoint, LeaderEndPoint and
        /// TextLocation. Their names are what SetDragGrip stores in DimOrdinateGridName.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var dim = element as DimOrdinate;
            _dim = dim;
            List<ControlGrip> grips = new List<ControlGrip>();
            var origin = new ControlGrip()
            {
                Element = dim,
                Name = "Origin",
                Position = dim.Origin
            };
            grips.Add(origin);
            var definedPoint = new ControlGrip()
            {
                Element = dim,
                Name = "DefiningPoint",
                Position = dim.DefiningPoint
            };
            grips.Add(definedPoint);
            var leaderPoint = new ControlGrip()
            {
                Element = dim,
                Name = "LeaderEndPoint",
                Position = dim.LeaderEndPoint
            };
            grips.Add(leaderPoint);
            var textPoint = new ControlGrip()
            {
                Element = dim,
                Name = "TextLocation",
                Position = dim.TextLocation
            };
            grips.Add(textPoint);

            return grips.ToArray();
        }
        /// <summary>
        /// Intermediate calls only record the grip name and position and raise IsChange for
        /// DrawDragGrip. The final call clears IsChange, commits using the name stored by earlier
        /// calls, and then resets the text location.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var dim = element as DimOrdinate;
            if (isEnd == false)
            {
                this.DimOrdinateGridName = grip.Name;
                this.DimOrdinatePosition = position;
                IsChange = true;
            }
            else
            {
                this.IsChange = false;
                DragDimOrdinateChangeProperty(position, dim, true);
                dim.ResetDimTextLocation();
            }
        }

        /// <summary>
        /// Previews against the scratch dimOrdinate created in the constructor, not the element
        /// being dragged.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (dimOrdinate == null)
                return;
            if (IsChange)
            {
                DragDimOrdinateChangeProperty(DimOrdinatePosition, dimOrdinate, false);
            }
        }
     
        /// <summary>
        /// Only the grip names "Start", "TextStart" and "TextEnd" change points. Any other name
        /// just marks the element changed and recomputes its box; isSet chooses committing through
        /// SetProps over a preview translation.
        /// </summary>
        public void DragDimOrdinateChangeProperty(Vector2 dragposition, DimOrdinate dimOrdinate, bool isSet)
        {
            if (DimOrdinateGridName == "Start")
            {

                if (isSet)
                {
                    // Keeps the first leg axis-aligned: with the horizontal leg first, the
                    // corner's Y follows the drag, otherwise its X does. Example: corner (10,0)
                    // and a drag to (2,5) give a corner of (10,5).
                    if (dimOrdinate.IsfirstH)
                    {
                        dimOrdinate.SetProps((DimOrdinate.PN_Start, dragposition));
                        dimOrdinate.SecondPoint.Y = dragposition.Y;
                        dimOrdinate.SetProps((DimOrdinate.PN_Second, dimOrdinate.SecondPoint));
                    }
                    else
                    {
                        dimOrdinate.SetProps((DimOrdinate.PN_Start, dragposition));
                        dimOrdinate.SecondPoint.X = dragposition.X;
                        dimOrdinate.SetProps((DimOrdinate.PN_Second, dimOrdinate.SecondPoint));
                    }
                }
                else
                {
                    // Passes StartPoint and SecondPoint through a translation from the current
                    // StartPoint to the drag position.
                    var translation = Matrix3.GetMove(dimOrdinate.StartPoint, dragposition);
                    translation.MultiplyPoint(dimOrdinate.StartPoint);
                    translation.MultiplyPoint(dimOrdinate.SecondPoint);
                }
            }
            // The offset is measured from this action's textstart and textend fields, not the
            // element's. Example: start (0,0), corner (10,0), textstart (12,3), drag (15,3) give
            // corner X 13 and Textend (23,3).
            if (DimOrdinateGridName == "TextStart")
            {
                if (isSet)
                {
                    if (dimOrdinate.IsfirstH)
                    {
                        if (dragposition.X > dimOrdinate.StartPoint.X)
                        {
                            dimOrdinate.SecondPoint.X = dimOrdinate.SecondPoint.X + (dragposition.X - this.textstart.X);
                            dimOrdinate.Textend = (dimOrdinate.SecondPoint - dimOrdinate.StartPoint).Normalize() * 10 + new Vector2(dimOrdinate.SecondPoint.X, dragposition.Y);
                            dimOrdinate.SetProps((DimOrdinate.PN_Second, dimOrdinate.SecondPoint));
                            dimOrdinate.SetProps((DimOrdinate.PN_TextEnd, dimOrdinate.Textend));
                        }
                        else
                        {
                            // Drag at or left of the start: the text end stays 10 units behind the
                            // drag, along the reversed textstart-to-textend direction.
                            this.textend = -(textend - textstart).Normalize() * 10 + dragposition;
                            dimOrdinate.SetProps((DimOrdinate.PN_TextEnd, this.textend));
                        }
                    }
                    // TextStart is set to the drag position on every commit of this grip.
                    dimOrdinate.SetProps((DimOrdinate.PN_TextStart, dragposition));
                    
                }
                else
                {
                    var translation = Matrix3.GetMove(dimOrdinate.TextStart, dragposition);
                    translation.MultiplyPoint(dimOrdinate.TextStart);
                    translation.MultiplyPoint(dimOrdinate.TextEnd);
                }
            }

            // Mirror of the TextStart case with a 2-unit offset. Example: corner (10,0), textend
            // (20,3), drag (25,3) give corner X 15 and Textstart (17,3). This grip has no preview
            // branch.
            if (DimOrdinateGridName == "TextEnd")
            {
                if (isSet)
                {
                    if (dimOrdinate.IsfirstH)
                    {
                        if (dragposition.X > dimOrdinate.StartPoint.X)
                        {
                            dimOrdinate.SecondPoint.X = dimOrdinate.SecondPoint.X + (dragposition.X - this.textend.X);
                            dimOrdinate.Textstart = (dimOrdinate.SecondPoint - dimOrdinate.StartPoint).Normalize() * 2 + new Vector2(dimOrdinate.SecondPoint.X, dragposition.Y);
                            dimOrdinate.SetProps((DimOrdinate.PN_Second, dimOrdinate.SecondPoint));
                            dimOrdinate.SetProps((DimOrdinate.PN_TextStart, dimOrdinate.Textstart));
                        }
                    }
                    dimOrdinate.SetProps((DimOrdinate.PN_TextEnd, dragposition));

                }

            }
            // Runs for previews and commits alike, so every call marks the element changed and
            // refreshes its bounding box.
            dimOrdinate.DirtyType = DirtyType.Change;
            dimOrdinate.ResetBoundingBox();
        }
        /// <summary>
        /// Exposes no editable properties.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>();
        }


    }
}
