/*
 * Creates and edits arrow leader dimensions, each made of a polyline of points with an arrowhead
 * at the first point and optional upper and lower texts. ExecCreate prompts for points through
 * PointInputer and gathers them in TempDimPointList, which DrawTemp reads to preview the leader
 * while prompting. Once input ends, the gathered points become a new DimArrow in the active
 * element set. Draw renders stored elements, and GetControlGrips exposes vertex and midpoint grips
 * whose names SetDragGrip parses to rewrite the point list through SetProps. Initilize registers a
 * parameterless instance as the action for the DimArrow element type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using Color = AlbeDor.MathLib.Color;
using Matrix3 = AlbeDor.MathLib.Matrix3;
using MathEx = AlbeDor.MathLib.MathEx;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions.Action;
namespace AlbeDor.Drawing.Actions
{
    public class DimArrowAction : DimAction
    {
        /// <summary>
        /// Property id passed to SetProps when a grip edit replaces the whole DimPoints list; both
        /// grip branches in SetDragGrip use it.
        /// </summary>
        private const int DimPointsPropertyId = 10100;
        /// <summary>
        /// One creation method with four steps; the step indices 0 to 3 are the values ExecCreate
        /// passes to SetCurStep.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods;
        static DimArrowAction()
        {
            CreateMethods = new LcCreateMethod[1];
            CreateMethods[0] = new LcCreateMethod()
            {
                Name = "创建箭头引注",
                Description = "创建箭头引注",
                Steps = new LcCreateStep[]
                {
                new LcCreateStep(){ Name = "Step0", Options = "箭头起点:" },
                new LcCreateStep(){ Name = "Step1", Options = "直段下一点:" },
                new LcCreateStep(){ Name = "Step2", Options = "弧段下一点或 [直段(L) 回退(U)]:" },
                new LcCreateStep(){ Name = "Step3", Options = "点取弧上一点或 [输入半径(R)]:" },
                }
            };
        }
        /// <summary>
        /// Points placed so far; DrawTemp previews from this list, and at the end of ExecCreate it
        /// is assigned as the new element's DimPoints.
        /// </summary>
        private List<Vector2> TempDimPointList { get; set; }
        private Dictionary<string, AlbeDor.Core.LcElement> DimArrowSnapElements { get; set; }
        private PointInputer PointInputer { get; set; }
        private ElementInputerOnce ElementInputerOnce { get; set; }
        private AlbeDor.Core.LcDocument LcDocument { get; set; }
        /// <summary>
        /// Grip name and last position recorded while a grip drag is in progress, consumed when the
        /// drag ends.
        /// </summary>
        string DimArrowGridName { get; set; }
        private Vector2 DimArrowPosition { get; set; }
        private DimArrow DimArrow { get; set; }
        private bool IsChange { get; set; }
        /// <summary>
        /// Set by Cancel and checked at the end label of ExecCreate.
        /// </summary>
        private bool IsCancelled { get; set; }
        /// <summary>
        /// Used only by Initilize to build the registered instance, which has no editor of its own.
        /// </summary>
        private DimArrowAction() { }
        public DimArrowAction(IDocumentEditor docEditor) : base(docEditor)
        {
            this.commandCtrl.WriteInfo("命令：DimArrow");
            this.PointInputer = new PointInputer(docEditor);
            ElementInputerOnce = new ElementInputerOnce(docEditor);
            DimArrowPosition = new Vector2();
            DimArrow = new DimArrow();
            LcDocument = this.docRt.Document;
            TempDimPointList = new List<Vector2>();
            DimArrowSnapElements = new Dictionary<string, LcElement>();
        }
        internal static void Initilize()
        {
            // The registered instance serves Draw and the grip methods for every stored DimArrow.
            ElementActions.DimArrow = new DimArrowAction();
            AlbeDor.Core.LcDocument.ElementActions.Add(BuiltinElementType.DimArrow, ElementActions.DimArrow);
        }
        /// <summary>
        /// Collects the start point, then straight-segment points, then the step 2 and step 3
        /// prompts. Every exit jumps to the end label, which builds the element from the gathered
        /// points unless the command was cancelled or fewer than two points were placed.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await this.StartCreating();


            // Method 0 is the only creation method defined.
            var curMethod = this.SetCurMethod(CreateMethods, 0);
            while (true)
            {
                // 输入起点
                var curStep = this.SetCurStep(curMethod, 0);
                // Each prompt switches dynamic input back to coordinate entry before asking.
                this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var result = await this.PointInputer.Execute(curStep.Options);
                if (this.PointInputer.isCancelled)
                {
                    this.Cancel();
                    goto end;
                }
                else if (result == null)
                {
                    this.Cancel();
                    goto end;
                }
                // A reply with neither a point nor an option leaves the start loop without adding
                // a point, and the straight-segment prompt follows.
                if (result.ValueX == null && result.Option == null)
                {
                    break;
                }
                else
                {
                    // If the reply yields no point, the loop asks for the start point again.
                    Vector2 loc = (Vector2)result.ValueX;
                    if (loc != null)
                    {
                        TempDimPointList.Add(loc);
                        break;
                    }
                }
            }
            {
                while (true)
                {
                    // Step 1: each point extends the straight segments. A space option jumps
                    // straight to the end, and any other reply without a point moves on to step 2.
                    var curStep = this.SetCurStep(curMethod, 1);
                    this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    var inputResult = await this.PointInputer.Execute(curStep.Options);
                    if (this.PointInputer.isCancelled)
                    {
                        this.Cancel();
                        goto end;
                    }
                    else if (inputResult.ValueX == null)
                    {
                        if (inputResult.Option == " ")
                        {
                            goto end;
                        }
                        else
                            break;
                    }
                    else
                    {
                        Vector2 loc = (Vector2)inputResult.ValueX;
                        if (loc != null)
                        {
                            TempDimPointList.Add(loc);
                        }
                    }

                }
            }
            {
                while (true)
                {
                    var curStep = this.SetCurStep(curMethod, 2);
                    this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    var result = await this.PointInputer.Execute(curStep.Options);
                    if (this.PointInputer.isCancelled)
                    {
                        this.Cancel();
                        goto end;
                    }
                    else if (result == null)
                    {
                        this.Cancel();
                        goto end;
                    }
                    // A reply with no point and either no option or a space ends step 2 and falls
                    // through to the end label.
                    if (result.ValueX == null && (result.Option == null || result.Option == " "))
                    {
                        break;
                    }
                    else
                    {
                        // A point is appended here; an option without a point, such as L, enters
                        // the step-3 loop without adding anything.
                        if (result.ValueX != null)
                        {
                            TempDimPointList.Add((Vector2)result.ValueX);
                        }
                        while (true)
                        {
                            var curStepa = this.SetCurStep(curMethod, 3);
                            this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                            var inputResult = await this.PointInputer.Execute(curStepa.Options);
                            if (this.PointInputer.isCancelled)
                            {
                                this.Cancel();
                                goto end;
                            }
                            else if (inputResult == null)
                            {
                                this.Cancel();
                                goto end;
                            }
                            else if (inputResult.ValueX == null)
                            {
                                // U removes the last point only while more than one point exists,
                                // so the start point is kept. For example, [A, B, C] becomes [A,
                                // B], while [A] stays unchanged and the prompt repeats.
                                if (inputResult.Option != null && inputResult.Option.ToUpper() == "U")
                                {
                                    if (this.TempDimPointList.Count > 1)
                                    {
                                        if (this.TempDimPointList.Count == 1)
                                        {
                                            continue;
                                        }
                                        else
                                            TempDimPointList.Remove(TempDimPointList.LastOrDefault());
                                    }

                                    continue;
                                }
                                else
                                    break;
                            }
                            else
                            {
                                Vector2 loc = (Vector2)inputResult.ValueX;
                                if (loc != null)
                                {
                                    TempDimPointList.Add(loc);
                                }
                            }
                        }
                    }
                }
            }


        // Every path, including cancellation, arrives here. A cancelled command or fewer than
        // two points creates no element.
        end:
            if (this.IsCancelled)
            {
                PointInputer = null;
                return;
            }
            // Example: a start point followed at once by a space leaves one point, so nothing is
            // created.
            if (this.TempDimPointList == null || this.TempDimPointList.Count < 2)
            {
                // No DimArrow is created here, because drawing reads at least the first two
                // points.
                PointInputer = null;
                this.EndCreating();
                return;
            }
            // DimArrow has only a parameterless constructor; the points are set afterwards.
            DimArrow arrow = this.docRt.Document.CreateObject<DimArrow>();
            arrow.DimPoints = TempDimPointList;
            // Insertion goes through the viewport's active element set rather than directly into
            // the document.
            CreateDimElements(arrow);
            PointInputer = null;
            this.EndCreating();

        }
        public override void Cancel()
        {
            // The flag is set before the base cancel so that the pending ExecCreate sees it when
            // it reaches the end label.
            this.IsCancelled = true;
            base.Cancel();
            this.EndCreating();
        }
        public void CreateDimElements(DimArrow dimArrow)
        {
            vportRt.ActiveElementSet.InsertElement(dimArrow);
        }

        /// <summary>
        /// Needs at least two points, because the arrowhead direction reads DimPoints[1].
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DimArrow dimArrow = element as DimArrow;
            var drawPen = this.GetDrawPen(dimArrow, true);

            //get arrow heads
            double ArrowSize = dimArrow.ArrowSize * dimArrow.DimScale;

            // Joins consecutive points, so n points give n - 1 lines.
            for (int i = 0; i < dimArrow.DimPoints.Count - 1; i++)
            {
                canvas.DrawLine(drawPen, dimArrow.DimPoints[i], dimArrow.DimPoints[i + 1], matrix);
            }
            // Direction from the second point toward the first, in degrees. For a first point at
            // (0,0) and a second at (10,0), the vector is (-10,0), giving 180°, so the head at the
            // first point faces away from the rest of the leader.
            double angle = MathEx.RadianToDegree((dimArrow.DimPoints.First() - dimArrow.DimPoints[1]).Angle());
            var firstArrow = ElementAction.GetArrowShape(dimArrow.ArrowStyle, dimArrow.DimPoints.First(), ArrowSize, angle);
            canvas.DrawCurve(drawPen, firstArrow, matrix);

            // Each text is drawn only when its object exists and its string is non-empty, scaled
            // by DimScale about its own location and composed after the view matrix.
            if (dimArrow.SupText != null && dimArrow.SupTextString != null && dimArrow.SupTextString != "")
            {
                var supoMatrix = Matrix3.GetScale(dimArrow.SupText.Location, dimArrow.DimScale);
                Matrix3 matrixsup = matrix.Clone().Multiply(supoMatrix);
                ((dimArrow.SupText).RtAction as ElementAction).Draw(canvas, dimArrow.SupText, matrixsup);

            }
            if (dimArrow.SubText != null && dimArrow.SubTextString != null && dimArrow.SubTextString != "")
            {

                var supoMatrix = Matrix3.GetScale(dimArrow.SubText.Location, dimArrow.DimScale);
                Matrix3 matrixsup = matrix.Clone().Multiply(supoMatrix);
                ((dimArrow.SubText).RtAction as ElementAction).Draw(canvas, dimArrow.SubText, matrixsup);
            }
        }
        public override void DrawTemp(LcCanvas2d canvas)
        {
            var dimstyle = docRt.Document.ActiveDimStyle;
            // The current cursor position, used as the end of the rubber-band line.
            var mouse = PointInputer.InputP;
            LcPaint auxLinePen = GetAuxDimensionLineDrawPen();
            // The preview text is placed at the last placed point.
            LcTextPaint textPaint = new LcTextPaint()
            {
                Color = new Color(16777215, -1, -1, 1),
                FontName = "仿宋",
                FontName2 = "仿宋",
                Size = dimstyle.TextHeight * dimstyle.DimScale,
                WordSpace = 5,
                WidthFactor = 1,
                Position = this.TempDimPointList.LastOrDefault(),
                Rotation = 0
            };
            // Nothing is previewed until the start point exists.
            if (TempDimPointList.Count != 0)
            {
                double angle = 0;

                canvas.DrawLine(auxLinePen, this.TempDimPointList.LastOrDefault(), mouse);
                if (TempDimPointList.Count == 1)
                {
                    // With one point, the angle runs from that point toward the cursor. For
                    // example, a first point at (0,0) and the cursor at (10,0) give atan2(0,-10) +
                    // π = 2π, which is 360°.
                    angle = (Math.Atan2(TempDimPointList[0].Y - mouse.Y, TempDimPointList[0].X - mouse.X) + Math.PI) * 180 / Math.PI;
                }
                else
                {
                    // With two or more points, the same formula uses the first two points, and
                    // every committed segment is drawn.
                    angle = (Math.Atan2(TempDimPointList[0].Y - TempDimPointList[1].Y, TempDimPointList[0].X - TempDimPointList[1].X) + Math.PI) * 180 / Math.PI;
                    for (int i = 0; i < TempDimPointList.Count - 1; i++)
                    {
                        canvas.DrawLine(auxLinePen, (TempDimPointList[i]), (TempDimPointList[i + 1]), new Matrix3());
                    }
                }


                // The preview arrowhead uses a fixed style name and fixed sizes, not the arrow
                // style or scale of the active dimension style.
                Polyline2d arrow1 = ArrowHatchType("实心闭合", TempDimPointList[0], angle, 141, 40);
                LcPaint drawPen1 = new LcPaint() { Color = new Color(null, -1, -1, 1).Set(uint.MaxValue), IsStroke = false };
                canvas.DrawCurve(drawPen1, arrow1, Matrix3.Identity);
                var textref = new List<Box3>();

                // Draws a fixed placeholder string; the returned text boxes are not used.
                canvas.DrawText(textPaint, "文字", new Matrix3(), out textref);


            }
        }
        /// <summary>
        /// Vertex grips come first, named DimPoint_i, then one DimMidPoint_i per segment;
        /// SetDragGrip parses these names. For example, 3 points give 5 grips.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            DimArrow dimArrow = element as DimArrow;
            List<ControlGrip> grips = new List<ControlGrip>();
            for (int i = 0; i < dimArrow.DimPoints.Count; i++)
            {
                ControlGrip controlGrip = new ControlGrip()
                {
                    Element = dimArrow,
                    Name = "DimPoint_" + i.ToString(),
                    Position = dimArrow.DimPoints[i],
                };
                grips.Add(controlGrip);
            }
            for (int i = 0; i < dimArrow.DimPoints.Count - 1; i++)
            {
                ControlGrip controlGrip = new ControlGrip()
                {
                    Element = dimArrow,
                    Name = "DimMidPoint_" + i.ToString(),
                    Position = (dimArrow.DimPoints[i] + dimArrow.DimPoints[i + 1]) / 2

                };
                grips.Add(controlGrip);
            }
            return grips.ToArray();
        }
        /// <summary>
        /// Calls made during the drag only record the grip name and position. The end call applies
        /// the last recorded position, not its own position argument.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            DimArrow dimArrow = element as DimArrow;
            DimArrow = element.Clone() as DimArrow;
            if (isEnd == false)
            {
                DimArrowGridName = grip.Name;
                DimArrowPosition = position;
                IsChange = true;
            }
            else
            {
                IsChange = false;
                // The name part before '_' selects the branch, and the part after it is the point
                // or segment index.
                if ((DimArrowGridName).Split('_')[0] == "DimPoint")
                {
                    string idx = DimArrowGridName.Split('_')[1];
                    // Edits a cloned list and hands it to SetProps under DimPointsPropertyId,
                    // instead of changing DimPoints in place.
                    var dimPoints = dimArrow.DimPoints.Clone();
                    dimPoints[int.Parse(idx)] = DimArrowPosition;
                    dimArrow.SetProps((DimPointsPropertyId, dimPoints));
                }
                if ((DimArrowGridName).Split('_')[0] == "DimMidPoint")
                {
                    string idx = DimArrowGridName.Split('_')[1];
                    // Moves both ends of segment i by a move from their midpoint to the recorded
                    // position. For points (0,0) and (10,0) dragged to (5,3), the move from (5,0)
                    // to (5,3) gives (0,3) and (10,3).
                    var matrix = Matrix3.GetMove((dimArrow.DimPoints[int.Parse(idx)] + dimArrow.DimPoints[int.Parse(idx) + 1]) / 2, DimArrowPosition);
                    var p1 = dimArrow.DimPoints[int.Parse(idx)].Clone().ApplyMatrix3(matrix);
                    var p2 = dimArrow.DimPoints[int.Parse(idx) + 1].Clone().ApplyMatrix3(matrix);
                    var dimPoints = dimArrow.DimPoints.Clone();
                    dimPoints[int.Parse(idx)] = p1;
                    dimPoints[int.Parse(idx) + 1] = p2;
                    dimArrow.SetProps((DimPointsPropertyId, dimPoints));
                }
            }
        }
        /// <summary>
        /// No extra preview is drawn while a grip is dragged.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {

        }
        /// <summary>
        /// DimArrow exposes no property observers through this action.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>();
        }

    }
}
