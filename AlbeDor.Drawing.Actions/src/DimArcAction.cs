/*
 * Implements the arc-length dimension command and the element-level behaviour of DimArc elements:
 * interactive creation, final rendering, a live preview, grip editing and the property list.
 * ExecCreate first asks for an arc or a polyline arc segment and stores it in DimArc2d, which
 * DrawTemp reads together with the cursor to preview the dimension. It then asks for a placement
 * point and builds the DimArc and its text through CreateDimElement. Grip editing is split in two:
 * SetDragGrip records the grip name and cursor position while dragging and writes them to the
 * element only on release, while DrawDragGrip moves a cloned copy with those recorded values and
 * renders it through Draw. Initilize registers a shared instance, built with the private
 * constructor, for the DimArc element type.
 */
#nullable disable

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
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
    /// 创建弧长标注
    /// </summary>
    public class DimArcAction : DimAction
    {
        #region 私有字段

        /// <summary>
        /// The single creation method has two steps in a fixed order. Step0 is the selection prompt
        /// passed to the element picker and Step1 is the placement prompt passed to the point
        /// picker. ExecCreate reads them by index 0 and 1, so reordering the array swaps which
        /// prompt each picker shows.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]{
                new LcCreateMethod {
                    Name = "创建弧长标注",
                    Description="创建弧长标注",
                    Steps= new LcCreateStep[] {
                        new LcCreateStep { Name = "Step0", Options = "选择弧线段或多段线圆弧段:" },
                        new LcCreateStep { Name = "Step1", Options = "指定弧长标注位置或 [多行文字(M)/文字(T)/角度(A)/部分(P)/引线(L)]:" },
                    }
                }
            };

        /// <summary>
        /// 弧线段实体
        /// </summary>
        private Arc2d DimArc2d { get; set; }

        /// <summary>
        /// 尺寸标注临时网格的对象
        /// </summary>
        private string DimArcGridName { get; set; }

        /// <summary>
        /// 尺寸标注临时网格的鼠标绘制位置
        /// </summary>
        private Vector2 DimArcGridPosition { get; set; }

        /// <summary>
        /// 尺寸标注
        /// </summary>
        private DimArc DimArc { get; set; }

        /// <summary>
        /// 尺寸标注临时是否改变
        /// </summary>
        private bool IsChange { get; set; }

        /// <summary>
        /// 位置获取
        /// </summary>
        private PointInputer PointInputer { get; set; }

        /// <summary>
        /// 拾取对象
        /// </summary>
        private ElementInputerOnce ElementInputerOnce { get; set; }

        /// <summary>
        /// 当前文档
        /// </summary>
        private LcDocument LcDocument { get; set; }

        #endregion

        /// <summary>
        /// Leaves PointInputer, ElementInputerOnce and LcDocument null. It only backs the shared
        /// instance made in Initilize, so on that instance just the members that work from an
        /// element passed in have what they need.
        /// </summary>
        private DimArcAction() { }

        /// <summary>
        /// Each command run gets its own instance. It echoes the command name, creates a point
        /// picker and a one-shot element picker bound to the editor, and caches the runtime
        /// document, which CreateDimElement later uses to create the text object.
        /// </summary>
        public DimArcAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令 ：DAR");
            PointInputer = new PointInputer(docEditor);
            ElementInputerOnce = new ElementInputerOnce(docEditor);
            LcDocument = docRt.Document;
        }

        /// <summary>
        /// Stores one shared instance in ElementActions.DimArc and adds it to the document's
        /// ElementActions under BuiltinElementType.DimArc, so that action can be looked up by
        /// element type.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimArc = new DimArcAction();

            LcDocument.ElementActions.Add(BuiltinElementType.DimArc, ElementActions.DimArc);
        }

        #region  创建模式
        /// <summary>
        /// Being async void, this cannot be awaited by callers. EndCreating is reached both after a
        /// dimension is created and after a cancellation.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            var curMethod = CreateMethods[0];
            InputResult result;
            bool isCancelled = false;
            // The outer loop repeats selection and placement. It ends when either step is
            // cancelled or returns null, or when a placement point was given while DimArc2d is
            // set.
            while (true)
            {
                var step1 = curMethod.Steps[0];
                ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                result = await ElementInputerOnce.Execute(step1.Options);
                // A cancelled picker and a null result are treated alike. Cancel removes the
                // prompt, and isCancelled makes the code after the loop skip creation.
                if (ElementInputerOnce.isCancelled) { Cancel(); isCancelled = true; break; }
                if (result == null) { Cancel(); isCancelled = true; break; }
                // When ValueX is null nothing was picked, and the loop asks for a selection again.
                if (result.ValueX != null)
                {
                    var line = (LcElement)result.ValueX;
                    var arc = line as LcArc;
                    // A plain arc element supplies its whole arc as the dimensioned arc.
                    if (arc != null)
                    {
                        DimArc2d = arc.Arc;
                    }
                    else
                    {
                        var pline = line as LcPolyLine;
                        if (pline != null)
                        {
                            // For a polyline, the first arc segment on which the pick point
                            // (result.Extent) lies, with tolerance argument 100, becomes the
                            // dimensioned arc. If no segment matches, DimArc2d is not assigned
                            // here.
                            foreach (var curve2d in pline.Curve2ds)
                            {
                                if (curve2d.Type == Curve2dType.Arc2d && curve2d.IsPointOn((Vector2)result.Extent, 100))
                                {
                                    DimArc2d = curve2d as Arc2d;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Any other element type is reported, and the selection step repeats
                            // without asking for a placement.
                            commandCenter.WriteInfo("所选对象不是弧线段或多段线圆弧段。", false);
                            continue;
                        }
                    }

                    var step2 = curMethod.Steps[1];
                    // Keeps asking for the placement point until a point arrives or the picker is
                    // cancelled. Meanwhile DrawTemp builds its preview from DimArc2d and
                    // PointInputer.InputP.
                    while (true)
                    {
                        PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                        result = await PointInputer.Execute(step2.Options, false);
                        if (PointInputer.isCancelled) { Cancel(); isCancelled = true; break; }
                        if (result == null) { Cancel(); isCancelled = true; break; }
                        if (result.ValueX != null)
                        {
                            break;
                        }

                    }
                    // A cancellation leaves the outer loop. Otherwise the loop ends only when
                    // DimArc2d is set, so a polyline pick that matched no arc segment while
                    // DimArc2d is still null sends the user back to selection.
                    if (isCancelled) break;
                    if (DimArc2d != null) break;
                }
            }
            if (!isCancelled)
            //生成DimArc
            {
                // Sweep of the picked arc in radians: EndAngle minus StartAngle.
                var angle = DimArc2d.EndAngle - DimArc2d.StartAngle;
                // textPC is the distance from the arc centre to the placement point. Only this
                // distance is used, not the point's direction.
                var textPC = Vector2.Distance(DimArc2d.Center, (Vector2)result.ValueX);

                // Worked example: take an arc of radius 10 centred at the origin, running from 0
                // to π/2, so angle is π/2. Its midpoint at 45° is rotated by −π/16 to 33.75°. A
                // placement point 15 from the centre gives textPC − Radius = 5, so newP is pushed
                // 5 outward along that ray and lands 15 from the centre. A placement inside the
                // arc gives a negative difference and moves newP inward.
                var midp1_1 = DimArc2d.Midp.Clone().RotateAround(DimArc2d.Center, -angle / 8d);
                var newP = midp1_1 + (midp1_1 - DimArc2d.Center).Normalize() * (textPC - DimArc2d.Radius);
                // The DimArc is built from the picked arc's start point, centre and end point plus
                // the derived newP.
                var dimPoint = docRt.Document.CreateObject<DimArc>(DimArc2d.Startp, DimArc2d.Center, DimArc2d.Endp, newP);
                CreateDimElement(dimPoint);
            }
            // Reached on both the creation and the cancellation path.
            EndCreating();
        }

        /// <summary>
        /// Adds removal of the pending command prompt to the base cancellation. ExecCreate calls
        /// this on every cancelled or empty pick.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }
        #endregion

        #region 绘图辅助

        /// <summary>
        /// 保存尺寸标注墨水
        /// </summary>
        /// <param name="dimArc"></param>
        private void CreateDimElement(DimArc dimArc)
        {
            // The text is created as a separate LcText and attached to the DimArc before the
            // dimension is added to the active element set, so the added dimension already carries
            // its text. The text is centred on the midpoint of the DimArc's own arc, not of the
            // picked arc.
            var dimLine = LcDocument.CreateObject<LcText>();
            dimArc.DimText = dimLine;
            dimArc.TextLocation = dimArc.DimArc2d.Midp;
            // Text height scales with the dimension scale; for example, TextHeight 2.5 with
            // DimScale 4 gives 10.
            dimLine.Height = dimArc.TextHeight * dimArc.DimScale;
            dimLine.Color = dimArc.TextColor;
            dimLine.TextStyleName = dimArc.TextStyle;
            dimLine.AlignmentMode = Alignment.MiddleCenter;
            vportRt.ActiveElementSet.AddLcDim(dimArc);
        }

        /// <summary>
        /// 渲染尺寸标注对象及修改设置
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="matrix"></param>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            // The element is cast to DimArc. d is added past the dimension arc's endpoints and e
            // at the XLine point end of each extension line, both multiplied by DimScale; for
            // example, ExceedingLength 1.25 with DimScale 2 gives d = 2.5.
            var a = element as DimArc;
            var d = a.ExceedingLength_ExtensionLine * a.DimScale;
            var e = a.OffsetLength_ExtensionLine * a.DimScale;
            LcPaint ddp = GetDimensionLineDrawPen(a);
            LcPaint e1p = GetExtensionLine1DrawPen(a);
            LcPaint e2p = GetExtensionLine2DrawPen(a);

            //dim_1
            if (!a.IsHide_Dimension1)
            {
                // The dimension arc is drawn as two halves split at its midpoint, each with its
                // own visibility flag and arrow. The start arrow is turned 90 degrees plus the
                // start angle converted from radians; for example, a start angle of π/2 gives 180.
                DrawCADArrow(canvas, a, matrix, a.ArrowType_Start, a.DimArc2d.Startp, 90 + a.DimArc2d.StartAngle * 180 / Math.PI);
                canvas.DrawCurve(ddp, Arc2d.CreatePCE(a.DimArc2d.Startp, a.DimArc2d.Center, a.DimArc2d.Midp), matrix);

            }
            if (!a.IsHide_Dimension2)
            {
                // The end arrow uses −90 plus the end angle in degrees, so it turns the opposite
                // way from the start arrow; for example, an end angle of π gives 90.
                DrawCADArrow(canvas, a, matrix, a.ArrowType_End, a.DimArc2d.Endp, -90 + a.DimArc2d.EndAngle * 180 / Math.PI);

                //dim_2
                canvas.DrawCurve(ddp, Arc2d.CreatePCE(a.DimArc2d.Midp, a.DimArc2d.Center, a.DimArc2d.Endp), matrix);
            }
            //e_line_1
            if (!a.IsHide_ExtensionLine1)
            {
                Vector2 v = (a.XLine1Point - a.CenterPoint).Normalize();
                canvas.DrawLine(e1p, a.XLine1Point + v * e, a.DimArc2d.Startp + v * d, matrix);
            }

            //e_line_2
            if (!a.IsHide_ExtensionLine2)
            {
                Vector2 v = (a.DimArc2d.Endp - a.XLine2Point).Normalize();
                canvas.DrawLine(e2p, a.XLine2Point + v * e, a.DimArc2d.Endp + v * d, matrix);

            }

            //DimensionText
            DrawDimText(canvas, a, matrix);

        }
        public override void DrawTemp(ThreeJs4Net.LcCanvas2d canvas)
        {
            // Preview settings come from the document's active dimension style, since no DimArc
            // exists until ExecCreate finishes.
            var style = docRt.Document.ActiveDimStyle;
            Vector2 p = PointInputer.InputP;
            // Nothing is previewed until an arc has been picked.
            if (DimArc2d == default) return;
            var ddp = GetAuxDimensionLineDrawPen();

            if (DimArc2d != null)
            {
                // arc is the preview dimension arc, derived from the picked arc and the current
                // cursor position p. The preview lines, arrows and label below all follow it.
                var arc = FromNewVector2GetArc2d(DimArc2d, p);

                var dd = style.ExceedingLength_ExtensionLine;
                var ed = style.OffsetLength_ExtensionLine;
                // For example, ArrowSize 2.5 and DimScale 2 give arrowsize 5, arrowsize1 7 (1.4
                // times) and arrowsize2 about 0.78 (one ninth of arrowsize1). The last two are the
                // lengths passed to the aux arrow helpers.
                var arrowsize = style.ArrowSize * style.DimScale;
                var arrowsize1 = 1.4 * arrowsize;
                var arrowsize2 = arrowsize1 / 9;
                //dim_1
                if (!style.IsHide_Dimension1)
                {
                    // Each visible flag draws the whole preview arc with its arrow. The arrow
                    // angles use the same formulas as Draw.
                    DrawAuxStartArrow(canvas, arc.Startp, 90 + arc.StartAngle * 180 / Math.PI, arrowsize1, arrowsize2);
                    canvas.DrawCurve(ddp, arc, new Matrix3());
                }
                if (!style.IsHide_Dimension2)
                {
                    DrawAuxEndArrow(canvas, arc.Endp, -90 + arc.EndAngle * 180 / Math.PI, arrowsize1, arrowsize2);
                    //dim_2
                    canvas.DrawCurve(ddp, arc, new Matrix3());

                }
                var e1p = GetAuxExtensionLine1DrawPen();
                //e_line_1
                if (!style.IsHide_ExtensionLine1)
                {
                    // Each preview extension line points from the preview arc's endpoint toward
                    // the picked arc's endpoint. It starts ed past the preview arc and ends dd
                    // past the picked arc. Unlike in Draw, these style lengths are not multiplied
                    // by DimScale.
                    Vector2 v = (DimArc2d.Startp - arc.Startp).Normalize();

                    canvas.DrawCurve(e1p, new Line2d(arc.Startp + v * ed, DimArc2d.Startp + v * dd), new Matrix3());
                }
                var e2p = GetAuxExtensionLine2DrawPen();
                //e_line_2
                if (!style.IsHide_ExtensionLine2)
                {
                    Vector2 v = (DimArc2d.Endp - arc.Endp).Normalize();
                    canvas.DrawCurve(e2p, new Line2d(arc.Endp + v * ed, DimArc2d.Endp + v * dd), new Matrix3());
                }

                Vector2 position;
                double angle;
                // The label's position and rotation depend on whether the picked arc's midpoint
                // lies above its centre and on whether the arc is clockwise.
                if (DimArc2d.Midp.Y > DimArc2d.Center.Y)
                {
                    // Above the centre, the label sits at the preview radius on the ray from the
                    // centre through the midpoint. Its angle is the chord direction in degrees:
                    // start to end for a clockwise arc, end to start otherwise.
                    position = DimArc2d.Center + (DimArc2d.Midp - DimArc2d.Center).Normalize() * arc.Radius;
                    if (DimArc2d.IsClockwise == true)
                    {
                        angle = new Line2d(DimArc2d.Startp, DimArc2d.Endp).Angle * 180 / Math.PI;
                    }
                    else
                    {
                        angle = new Line2d(DimArc2d.Endp, DimArc2d.Startp).Angle * 180 / Math.PI;
                    }
                }
                else
                {
                    // At or below the centre, the label goes on the opposite ray, from the
                    // midpoint through the centre. The chord direction is reversed relative to the
                    // branch above; for example, a counter-clockwise arc uses start to end.
                    position = DimArc2d.Center + (DimArc2d.Center - DimArc2d.Midp).Normalize() * arc.Radius;
                    if (DimArc2d.IsClockwise == true)
                    {
                        angle = new Line2d(DimArc2d.Endp, DimArc2d.Startp).Angle * 180 / Math.PI;
                    }
                    else
                    {
                        angle = new Line2d(DimArc2d.Startp, DimArc2d.Endp).Angle * 180 / Math.PI;
                    }
                }
                var textp = new LcTextPaint
                {
                    Color = new Color(0xffffff, -1, -1, 1.0),
                    FontName = "仿宋",
                    FontName2 = "仿宋",
                    Size = style.TextHeight * style.DimScale,
                    WordSpace = 5,
                    WidthFactor = 1,
                    Position = position,
                    Rotation = angle,
                };
                // The label shows the preview arc length with two decimals; for example, 15.708
                // becomes "15.71".
                canvas.DrawText(textp, arc.Length.ToString("0.00"), new Matrix3(), out var bboxs);

            }

        }
        #endregion

        #region 事件，拾取时辅助
        /// <summary>
        /// 获得所选图元的控制点，编辑模式下被调用
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // Returns five grips. The four geometry grips are named with nameof of the DimArc
            // properties and the text grip with the literal "TextPoint". SetDragGrip and
            // DrawDragGrip compare against exactly these names, so the names must stay in sync.
            var a = element as DimArc;
            var grips = new List<ControlGrip>();
            var start = new ControlGrip { Element = a, Name = nameof(a.XLine1Point), Position = a.XLine1Point };
            grips.Add(start);
            var end = new ControlGrip { Element = a, Name = nameof(a.XLine2Point), Position = a.XLine2Point };
            grips.Add(end);
            var arcpoint = new ControlGrip { Element = a, Name = nameof(a.ArcPoint), Position = a.ArcPoint };
            grips.Add(arcpoint);
            var center = new ControlGrip { Element = a, Name = nameof(a.CenterPoint), Position = a.CenterPoint };
            grips.Add(center);
            // The text grip sits a third of the text height along TextOffsetDir from the text
            // location; for example, a height of 3 puts it 1 unit away.
            var text = new ControlGrip { Element = a, Name = "TextPoint", Position = a.DimText.Location + a.TextOffsetDir * a.DimText.Height / 3 };
            grips.Add(text);
            return grips.ToArray();
        }
        /// <summary>
        /// 控制点拖拽
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var a = element as DimArc;
            // Every call replaces DimArc with a fresh clone of the element, which DrawDragGrip
            // moves and draws as the preview. The element itself is only changed in the release
            // branch below.
            DimArc = a.Clone() as DimArc;
            // While dragging, only the grip name and the latest cursor position are recorded, and
            // IsChange switches on the preview in DrawDragGrip.
            if (!isEnd)
            {
                DimArcGridName = grip.Name;
                DimArcGridPosition = position;
                IsChange = true;
                return;
            }
            // On release, the recorded DimArcGridPosition is applied rather than the position
            // argument of this final call, and the preview is switched off.
            IsChange = false;

            if (DimArcGridName == nameof(a.XLine1Point))
            {
                a.SetProps(new[] { (DimArc.PN_XLine1Point, (object)DimArcGridPosition) });


            }
            if (DimArcGridName == nameof(a.XLine2Point))
            {
                a.SetProps(new[] { (DimArc.PN_XLine2Point, (object)DimArcGridPosition) });
            }
            if (DimArcGridName == nameof(a.ArcPoint))
            {
                // The ArcPoint keeps its direction from the arc centre and is placed, measured
                // from CenterPoint, at the cursor's distance from DimArc2d.Center. For example, a
                // cursor 12 from the centre puts the new ArcPoint 12 from CenterPoint along the
                // old direction.
                var r = Vector2.Distance(DimArcGridPosition, a.DimArc2d.Center);
                var newP = a.CenterPoint + (a.ArcPoint - a.DimArc2d.Center).Normalize() * r;
                a.SetProps(new[] { (DimArc.PN_ArcPoint, (object)newP) });
            }
            if (DimArcGridName == nameof(a.CenterPoint))
            {
                a.SetProps(new[] { (DimArc.PN_CenterPoint, (object)DimArcGridPosition) });
            }
            if (DimArcGridName == "TextPoint")
            {
                // The text is flagged as moved. The new text location and the recomputed ArcPoint
                // travel in one ArcData, together with the unchanged CenterPoint and XLine points,
                // so all of them are set through PN_DimData in a single SetProps call.
                a.IsTextPositionChange = true;
                var o = new ArcData();
                o.TextLocation = DimArcGridPosition;
                var r = Vector2.Distance(DimArcGridPosition, a.CenterPoint);
                // ArcPoint slides along its ray from CenterPoint to the same distance as the
                // dropped text location.
                var newP = a.CenterPoint + (a.ArcPoint - a.CenterPoint).Normalize() * r;
                o.ArcPoint = newP;

                o.CenterPoint = a.CenterPoint;
                o.XLine1Point = a.XLine1Point;
                o.XLine2Point = a.XLine2Point;

                a.SetProps(new[] { (DimArc.PN_DimData, (object)o) });
            }

        }
        /// <summary>
        /// 渲染动态控制点
        /// </summary>
        /// <param name="canvas"></param>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // Nothing is drawn before the first SetDragGrip call creates the clone, or after
            // release clears IsChange.
            if (DimArc == null) return;
            if (IsChange)
            {
                // Each branch draws an orange guide line from the grip's current point to the
                // cursor, then moves that point of the clone with a translation matrix from the
                // point to its target.
                if (DimArcGridName == nameof(DimArc.XLine1Point))
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimArc.XLine1Point, DimArcGridPosition);
                    var matrix = Matrix3.GetMove(DimArc.XLine1Point, DimArcGridPosition);
                    DimArc.XLine1Point.ApplyMatrix3(matrix);


                }
                if (DimArcGridName == nameof(DimArc.XLine2Point))
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimArc.XLine2Point, DimArcGridPosition);
                    var matrix = Matrix3.GetMove(DimArc.XLine2Point, DimArcGridPosition);
                    DimArc.XLine2Point.ApplyMatrix3(matrix);
                }
                if (DimArcGridName == nameof(DimArc.ArcPoint))
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimArc.ArcPoint, DimArcGridPosition);
                    // r is a radial change, not a radius: the cursor's distance from the arc
                    // centre minus the arc radius. For example, with radius 10, a cursor 13 away
                    // moves ArcPoint 3 outward and a cursor 7 away moves it 3 inward.
                    var r = Vector2.Distance(DimArcGridPosition, DimArc.DimArc2d.Center) - DimArc.DimArc2d.Radius;
                    var newP = DimArc.ArcPoint + (DimArc.ArcPoint - DimArc.DimArc2d.Center).Normalize() * r;
                    var matrix = Matrix3.GetMove(DimArc.ArcPoint, newP);
                    DimArc.ArcPoint.ApplyMatrix3(matrix);
                }
                if (DimArcGridName == nameof(DimArc.CenterPoint))
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimArc.CenterPoint, DimArcGridPosition);
                    var matrix = Matrix3.GetMove(DimArc.CenterPoint, DimArcGridPosition);
                    DimArc.CenterPoint.ApplyMatrix3(matrix);
                }
                if (DimArcGridName == "TextPoint")
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimArc.DimText.Location, DimArcGridPosition);
                    // The text target is the cursor shifted by TextOffsetDir times TextOffset
                    // times DimScale; for example, TextOffset 1 with DimScale 2 shifts it 2 units.
                    var matrix = Matrix3.GetMove(DimArc.DimText.Location, DimArcGridPosition + DimArc.TextOffsetDir * DimArc.TextOffset * DimArc.DimScale);
                    DimArc.DimText.Location.ApplyMatrix3(matrix);

                    // After the text moves, the clone's ArcPoint slides along its ray from
                    // CenterPoint to the new text distance. On release, SetDragGrip measures this
                    // distance from the cursor position without the text offset.
                    var r = Vector2.Distance(DimArc.DimText.Location, DimArc.CenterPoint);
                    var newP = DimArc.CenterPoint + (DimArc.ArcPoint - DimArc.CenterPoint).Normalize() * r;
                    var matrix1 = Matrix3.GetMove(DimArc.ArcPoint, newP);
                    DimArc.ArcPoint.ApplyMatrix3(matrix1);
                }
                // Renders the moved clone with the same routine used for finished DimArc elements.
                Draw(canvas, DimArc, Matrix3.Identity);
            }
        }

        /// <summary>
        /// 返回该图元属性显示
        /// </summary>
        /// <returns></returns>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            // The base list must hold at least nine entries, since index 8 is removed. The
            // DimArc-specific observers are then inserted at index 2, after the first two base
            // entries.
            var baseprops = base.GetPropertyObservers();
            baseprops.RemoveAt(8);
            var newprops = new List<PropertyObserver>
            {
               new PropertyObserver{
                    Name="Arrows1",
                    DisplayName="箭头1",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array ,
                    Source=(LcElement ele)=>{
                        // Both arrow observers offer the same two arrow names and store the string
                        // form of the chosen value on the element.
                        return new string[] { "实心闭合", "建筑标记"};
                    },
                    Getter =(LcElement ele)=>
                    {
                       var dim= ele as DimArc;
                        return dim.ArrowType_Start;
                    },
                  Setter = (LcElement ele, object value) =>
                    {
                        var dim = ele as DimArc;
                        dim.ArrowType_Start=value.ToString();
                    }
                },
               new PropertyObserver{
                    Name="Arrows2",
                    DisplayName="箭头2",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array ,
                    Source=(LcElement ele)=>{
                        return new string[] { "实心闭合", "建筑标记" };
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.ArrowType_End;
                    },
                    Setter = (LcElement ele, object value) =>
                    {
                        var dim = ele as DimArc;
                        dim.ArrowType_End = value.ToString();
                    }
                },
                new PropertyObserver{
                    Name="ArrowsSize",
                    DisplayName="箭头大小",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.ArrowSize;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        // Text that does not parse as a number is ignored without a message. A
                        // parsed value of zero or less shows the error box and leaves ArrowSize
                        // unchanged; for example, "0" is rejected and "2.5" is stored.
                        if(double.TryParse(value.ToString(),out var arrowSize))
                        {
                            if(arrowSize>0)
                            {
                                var dim = ele as DimArc;
                                 dim.ArrowSize = arrowSize;
                                return;
                            }
                            AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                        }
                     }

                },
                  new PropertyObserver{
                    Name="LineWeight_DimensionLine",
                    DisplayName="尺寸线线宽",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.LineWeight_DimensionLine;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        // Line weights are stored as the string form of the value, with no check.
                        var dim = ele as DimArc;
                        dim.LineWeight_DimensionLine = value.ToString();
                    }

                }, new PropertyObserver{
                    Name="LineWeight_ExtensionLine",
                    DisplayName="尺寸界线宽度",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.LineWeight_ExtensionLine;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        dim.LineWeight_ExtensionLine = value.ToString();
                    }

                },
                new PropertyObserver{
                    Name="IsHide_Dimension1",
                    DisplayName="尺寸线1",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return ValueFrom.OpenOrClose;
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        // The flag is shown inverted: a hidden line displays the off label and a
                        // visible one the on label.
                        return dim.IsHide_Dimension1?"关":"开";
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                       var dim = ele as DimArc;
                        // Only the exact off label hides the line. Any other value, including null
                        // through the ?. operator, makes it visible.
                        dim.IsHide_Dimension1 =value?.ToString()=="关"? true:false ;
                    }

                },
                new PropertyObserver{
                    Name="IsHide_Dimension2",
                    DisplayName="尺寸线2",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return ValueFrom.OpenOrClose;
                    },

                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.IsHide_Dimension2?"关":"开";
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        dim.IsHide_Dimension2 = value?.ToString()=="关"? true : false ;
                    }

                },
                new PropertyObserver{
                   Name="Color_DimensionLine",
                    DisplayName="尺寸线颜色",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return ValueFrom.ColorList.Keys.ToArray();
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        // The color is shown by name through a reverse lookup in ColorList. When
                        // no entry has the element's color, FirstOrDefault yields a default pair
                        // whose Key is null, and that is returned.
                        return ValueFrom.ColorList.Where(c=>c.Value==dim.Color_DimensionLine).FirstOrDefault().Key;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                       // The setter casts the value to string and uses it directly as a ColorList
                       // key.
                       dim.Color_DimensionLine=ValueFrom.ColorList[(string)value];
                    }

                },
                new PropertyObserver{
                    Name="LineType_DimensionLine",
                    DisplayName="尺寸线的线型",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        // Line types are offered from the Linetypes list and stored as the string
                        // form of the chosen value.
                        return Linetypes;
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.LineType_DimensionLine;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        dim.LineType_DimensionLine = value.ToString();
                    }

                },
                  new PropertyObserver{
                    Name="LineType_ExtensionLine1",
                    DisplayName="尺寸界线1的线型",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return Linetypes;
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.LineType_ExtensionLine1;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        dim.LineType_ExtensionLine1 = value.ToString();
                    }

                },
                new PropertyObserver{
                    Name="LineType_ExtensionLine2",
                    DisplayName="尺寸界线2的线型",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return Linetypes;
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.LineType_ExtensionLine2;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        dim.LineType_ExtensionLine2 = value.ToString();
                    }

                },
                new PropertyObserver{
                    Name="IsHide_ExtensionLine1",
                    DisplayName="尺寸界线1",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return ValueFrom.OpenOrClose;
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.IsHide_ExtensionLine1?"关":"开";
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        // Unlike the dimension line flags, this setter and the next call ToString
                        // on value directly, so a null value throws NullReferenceException.
                        dim.IsHide_ExtensionLine1 =value.ToString()=="关"? true : false;
                    }

                },
                new PropertyObserver{
                    Name="IsHide_ExtensionLine2",
                    DisplayName="尺寸界线2",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return ValueFrom.OpenOrClose;
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.IsHide_ExtensionLine2?"关":"开";
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                        dim.IsHide_ExtensionLine2 = value.ToString()=="关"? true : false;
                    }

                },
                 new PropertyObserver{
                    Name="Color_ExtensionLine",
                    DisplayName="尺寸界线颜色",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    PropType=PropertyType.Array,
                    Source=(LcElement ele)=>{
                        return ValueFrom.ColorList.Keys.ToArray();
                    },
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        // Same reverse lookup as the dimension line color; a color missing from
                        // ColorList shows as a null name.
                        return ValueFrom.ColorList.Where(c=>c.Value==dim.Color_ExtensionLine).FirstOrDefault().Key;
                    },
                    Setter = (LcElement ele, object value) =>
                    {

                        var dim = ele as DimArc;
                       dim.Color_ExtensionLine=ValueFrom.ColorList[(string)value];
                    }

                },
                new PropertyObserver{
                    Name="ExceedingLength_ExtensionLine",
                    DisplayName="尺寸界线范围",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.ExceedingLength_ExtensionLine;
                    },
                    Setter = (LcElement ele, object value) =>
                    {
                        // Same rule as arrow size: unparsable text is ignored and only values
                        // above zero are stored. Zero or negative input shows the error box and
                        // keeps the old length.
                        if(double.TryParse(value.ToString(),out var exceedingLength))
                        {
                            if(exceedingLength>0)
                            {
                                var dim = ele as DimArc;
                                 dim.ExceedingLength_ExtensionLine = exceedingLength;
                                return;
                            }
                            AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                        }
                     }
                },

                new PropertyObserver{
                    Name="OffsetLength_ExtensionLine",
                    DisplayName="尺寸界线偏移",
                    CategoryName="LineAndArrows",
                    CategoryDisplayName="直线和箭头",
                    Getter = (LcElement ele) =>
                    {
                        var dim = ele as DimArc;
                        return dim.OffsetLength_ExtensionLine;
                    },
                    Setter = (LcElement ele, object value) =>
                    {
                        // The offset follows the same rule: only parsed values above zero are
                        // stored, so for example "-1" shows the error box and "0.5" is kept.
                        if(double.TryParse(value.ToString(),out var offsetLength))
                        {
                            if(offsetLength>0)
                            {
                                var dim = ele as DimArc;
                                 dim.OffsetLength_ExtensionLine = offsetLength;
                                return;
                            }
                            AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                        }
                     }
                },
            };
            baseprops.InsertRange(2, newprops);
            return baseprops;
        }
        #endregion



    }
}
