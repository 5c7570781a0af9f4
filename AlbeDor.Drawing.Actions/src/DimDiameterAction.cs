/*
 * Runs the diameter dimension command and draws and edits the dimensions it creates. ExecCreate
 * first asks for a circle or arc and keeps its center, raduis and, for an arc, its two ends in
 * instance fields. It then asks for a point, derives the chord point, leader length and text
 * location from it, and CreateDimElement builds the DimDiametric from those fields. While a
 * command is running, DrawTemp reads the same fields and the point inputer's cursor to draw a
 * preview. For finished dimensions, GetControlGrips offers three grips, SetDragGrip stores the
 * grip name and cursor during a drag for DrawDragGrip and rewrites the dimension on the final
 * call, and GetPropertyObservers changes the property list the base class builds.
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
    /// One instance holds the state of one command run, so the fields below are only meaningful
    /// after ExecCreate has reached the matching step. Draw, the grip methods and the property list
    /// work only from the element passed in or from the _dim, _gripName and _position fields.
    /// </summary>
    public class DimDiameterAction : DimAction
    {
        /// <summary>
        /// This matches the Description of the single create method below.
        /// </summary>
        public static string CommandName = "DIMDIAMETER";
        /// <summary>
        /// This registers one shared instance as the action for diametric dimensions in the
        /// document's action table.
        /// </summary>
        static internal void Initilize()
        {
            // This uses the parameterless constructor, so the registered instance is not bound to
            // any document editor.
            ElementActions.DimDiametric = new DimDiameterAction();
            // The action is keyed by BuiltinElementType.DimDiametric, so the document's action
            // table resolves this element type to this shared instance.
            LcDocument.ElementActions.Add(BuiltinElementType.DimDiametric, ElementActions.DimDiametric);
        }

        /// <summary>
        /// This is created in ExecCreate. DrawTemp reads its InputP as the live cursor, so the
        /// preview depends on ExecCreate having reached this point.
        /// </summary>
        private PointInputer inputer { get; set; }

        /// <summary>
        /// This serves only the first step, which picks a single element.
        /// </summary>
        private ElementInputerOnce elementInputerOnce { get; set; }

        public LcText dimtext;
        // 圆心
        private Vector2 center;
        // 圆半径
        private double raduis;
        // 圆
        public LcElement element;
        // 文档
        public LcDocument document;
        // 标注的文本位置
        private Vector2 textLocation;
        // 夹点的实际位置
        private Vector2 ChordPoint;
        // 标注的引线长度 
        private double learderLenth;

        /// <summary>
        /// This receives the picked arc's start and end, in that order, and CreateDimElement hands
        /// this same list to the dimension. For a circle it stays empty, and Draw reads Count &gt;
        /// 0 as meaning the dimension came from an arc.
        /// </summary>
        private List<Vector2> arcPoints = new List<Vector2>();

        /// <summary>
        /// One method with two steps. ExecCreate selects index 0 and reads Steps[0] and Steps[1]
        /// for the two prompts.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new[]
        {
            new LcCreateMethod(){Name = "DDI",Description="DIMDIAMETER",  Steps = new []{
                new LcCreateStep(){Name = "Step0", Options = "选择圆或圆弧:"},
                new LcCreateStep(){Name = "Step1", Options = "指示尺寸线位置:"},
            }}
        };

        /// <summary>
        /// This is used by Initilize for the registered instance that draws and edits stored
        /// dimensions.
        /// </summary>
        public DimDiameterAction()
        {
          
        }
        /// <summary>
        /// This is used for an interactive run. The base constructor receives the editor before the
        /// command name is written to the command line.
        /// </summary>
        public DimDiameterAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令 ：DDI");
        }

        /// <summary>
        /// 开始创建命令
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // Creation mode is entered before any inputer is built or any prompt is shown.
            await StartCreating();

            // CreateMethods has only this one entry.
            LcCreateMethod curMethod = SetCurMethod(CreateMethods, 0);

            // Both inputers are built fresh for each run, so nothing carries over between command
            // runs.
            elementInputerOnce = new ElementInputerOnce(docEditor);
            inputer = new PointInputer(docEditor, null);

            // The prompt repeats until a circle or an arc is picked. Cancelling ends the command
            // without creating anything.
            while (true)
            {
                // The same step is used on every pass, so a rejected pick shows the same prompt
                // again.
                LcCreateStep cStep = curMethod.Steps[0];

                // The dynamic input state is set again before each prompt, including after a pick
                // that was not a circle or an arc.
                elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();

                // A null result leads to neither branch below, so the loop simply prompts again.
                var value = await elementInputerOnce.Execute(cStep.Options);

                if (elementInputerOnce.isCancelled) { Cancel(); return; }

                if (value != null)
                {
                    // The `as` cast yields null for a value that is not an LcElement. Null fails
                    // both type tests below and gets the same message as a wrong element.
                    element = value.ValueX as LcElement;

                    // Any other element type only prints a message, and the loop asks again.
                    if (!(element is LcArc) && !(element is LcCircle))
                    {
                        commandCtrl.WriteInfo("不是圆");
                    }
                    else
                    {
                        if (element is LcArc)
                        {
                            // Radius and center are copied into fields because the second step,
                            // CreateDimElement and DrawTemp all read them from there.
                            raduis = (element as LcArc).Radius;
                            center = (element as LcArc).Center;
                            // The arc's ends are kept so Draw can tell an arc from a full circle
                            // and find its span.
                            arcPoints.Add((element as LcArc).Startp.Clone());
                            // Start is added before end, and Draw reads them in that order as
                            // ArrayPoints[0] and [1].
                            arcPoints.Add((element as LcArc).Endp.Clone());
                        }
                        else
                        {
                            raduis = (element as LcCircle).Radius;
                            center = (element as LcCircle).Center;
                        }
                        // This leaves the picking loop only after a valid circle or arc has been
                        // picked.
                        break;
                    }
                }
            }

            // This repeats until a point is given. Then one dimension is created and the command
            // ends.
            while (true)
            {
                LcCreateStep cStep = curMethod.Steps[1];

                // The dynamic input is switched to coordinate entry for the point step.
                inputer.InputSystem.DynamicInput.SetInputCoordinate();

                var value = await inputer.Execute(cStep.Options, false);

                // Cancelling here leaves the already picked element untouched and creates no
                // dimension.
                if (inputer.isCancelled) { Cancel(); return; }

                if (value != null && value.ValueX != null)
                {
                    // The value is taken to be a Vector2 once it is non-null.
                    Vector2 p1 = (Vector2)value.ValueX;

                    // The line runs through the center toward the picked point, so it meets the
                    // circle at both ends of one diameter. With center (0,0), raduis 5 and point
                    // (6,8), the ends are (3,4) and (-3,-4).
                    XLine2d xline = new XLine2d(center, new Vector2(p1.X - center.X, p1.Y - center.Y));

                    // These points are the two ends of the diameter. The code below picks one of
                    // them as the chord point and mirrors it for the far end.
                    List<Vector2> chordpoints = Intersect2d.CircleWithXLine(Circle2d.CreateCR(center, raduis), xline);

                    if (chordpoints.Count < 2)
                    {
                        // With fewer than two intersections no chord point can be chosen, so the
                        // prompt repeats.
                        continue;
                    }

                    // 得到通过一个点的弦的一端
                    ChordPoint = ((p1.DistanceTo(chordpoints[0])) <= (p1.DistanceTo(chordpoints[1]))) ? chordpoints[0] : chordpoints[1];

                    // 点在圆内时引线长度为0
                    learderLenth = ((p1.DistanceTo(center)) <= (raduis)) ? 0 : (p1.DistanceTo(center) - raduis);

                    // 文字位置就是通过的点的位置
                    if (p1.DistanceTo(center) != raduis)
                    {
                        // Continuing the example with point (6,8): the distances to (3,4) and
                        // (-3,-4) are 5 and 15, so the chord point is (3,4). The leader length is
                        // 10 - 5 = 5, and the text sits at (6,8).
                        textLocation = p1.Clone();
                    }
                    else
                    {
                        // Only a point lying exactly on the circle, at distance equal to raduis,
                        // takes the chord point as the text location.
                        textLocation = ChordPoint.Clone();
                    }

                    // 创建标注
                    CreateDimElement();

                    // 输入完成
                    EndCreating();

                    // Exactly one dimension is created per run, after which the command ends.
                    break;
                }
            }
        }

        /// <summary>
        /// 创建直径标注
        /// </summary>
        private void CreateDimElement()
        {
            // This local hides the public document field. The new objects belong to the runtime's
            // current document.
            LcDocument document = docRt.Document;
            // The far end is the chord point mirrored through the center. With center (10,0) and
            // chord point (15,0), it is (5,0).
            DimDiametric diametric = document.CreateObject<DimDiametric>(ChordPoint, 2 * center - ChordPoint, textLocation);

            // The text object starts empty, and its properties are filled below after it is linked
            // to the dimension.
            LcText dimtext = document.CreateObject<LcText>();

            // The text is linked before its properties are set, so the style values read below
            // come from the dimension it now belongs to.
            diametric.DimText = dimtext;
            // This is 0 when the picked point was inside the circle or on it, as worked out in
            // ExecCreate.
            diametric.LeaderLenth = learderLenth; // 不设就为0
            // An empty list marks a full circle. Two points mark an arc, and Draw relies on that
            // to decide whether to add the extension arc.
            diametric.ArcPoints = arcPoints;

            // 初始化文字相关属性
            dimtext.Location = textLocation;
            // Text height is the style height times the dimension scale, so a scale of 2 doubles
            // it.
            dimtext.Height = diametric.TextHeight * diametric.DimScale;
            // Color, style name and rotation are copied from the dimension's own text settings
            // when it is created.
            dimtext.Color = diametric.TextColor;
            dimtext.TextStyleName = diametric.TextStyle;
            dimtext.Rotation = diametric.TextRotation;
            // Middle-center alignment makes Location the center of the text.
            dimtext.AlignmentMode = Alignment.MiddleCenter;

            // The value that stays is the text Position mirrored through its Location. Location
            // (4,4) and Position (3,4) give (5,4).
            if (diametric.TextLocation == null)
            {
                diametric.TextLocation = diametric.ChordPoint;
                diametric.TextLocation = (2 * diametric.DimText.Location) - diametric.DimText.Position;
            }

            // The new dimension is added to the active element set of the current viewport.
            vportRt.ActiveElementSet.AddLcDim(diametric);
        }

        /// <summary>
        /// 取消
        /// </summary>
        public override void Cancel()
        {
            // The base cancel runs first, and only then is the prompt removed.
            base.Cancel();

            // The prompt is cleared after the base cancel so no stale step text remains.
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Draw is used both for stored dimensions and for the drag preview clone.
        /// </summary>
        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, AlbeDor.Core.LcElement element, AlbeDor.MathLib.Matrix3 matrix)
        {
            // Draw works only with DimDiametric elements. The registered instance receives stored
            // dimensions, and DrawDragGrip passes its clone here.
            DimDiametric dimension = element as DimDiametric;

            // This is the direction from the far end to the chord point, in degrees. It aims the
            // chord-point arrow, and the far arrow adds 180 to point the other way.
            var ang = ((dimension.ChordPoint - dimension.FarChordPoint).Angle()) / Math.PI * 180.0;

            // One pen from the dimension's line settings serves the lines, the extension arc and
            // the arrows.
            var paint = GetDimensionLineDrawPen(dimension);

            // The lines and arrows are skipped only when both IsHide_Dimension1 and
            // IsHide_Dimension2 are true. If either one is off, the whole layout is drawn.
            if (!dimension.IsHide_Dimension1 || !dimension.IsHide_Dimension2)
            {

                // If the text sits inside the circle, only one line runs from the chord point to
                // the text, with one arrow. Otherwise the line spans text to far end and gets
                // arrows at both ends.
                if (dimension.TextToCenter < dimension.Radius)
                {
                    // This runs only for arcs whose chord point falls outside the arc's own span.
                    // A short extension arc then joins the chord point back toward the nearer arc
                    // end.
                    if (dimension.ArcPoints.Count > 0 && !Intersect2d.IsPolygonWithArc(new Vector2[] { dimension.ChordPoint }, Arc2d.CreatePCE(dimension.ArcPoints[0], dimension.Center, dimension.ArcPoints[1])))
                    {
                        // ArcPoints holds two entries here, because Count > 0 only happens for an
                        // arc's start and end.
                        Arc2d arc;
                        // The extension starts from the arc end nearer the chord point. An equal
                        // distance picks ArcPoints[0].
                        if (dimension.ChordPoint.DistanceTo(dimension.ArcPoints[0]) <= dimension.ChordPoint.DistanceTo(dimension.ArcPoints[1]))
                        {
                            // The nearer end is turned a tenth of its angle toward the chord
                            // point, so the extension stops short of the arc. With a 30 degree
                            // gap, the extension covers 27 degrees.
                            var angl = Vector2.SignedAngleInRadian(dimension.ArcPoints[0] - dimension.Center, dimension.ChordPoint - dimension.Center) / 10;
                            // The arc is built from the chord point, the center and the shifted
                            // end. Because the end moves a tenth of the signed angle toward the
                            // chord point, the extension always lies between the two.
                            arc = Arc2d.CreatePCE(dimension.ChordPoint, dimension.Center, dimension.ArcPoints[0].Clone().RotateAround(dimension.Center, angl));
                        }
                        else
                        {
                            // This mirrors the branch above using the arc's other end,
                            // ArcPoints[1].
                            var angl = Vector2.SignedAngleInRadian(dimension.ArcPoints[1] - dimension.Center, dimension.ChordPoint - dimension.Center) / 10;
                            arc = Arc2d.CreatePCE(dimension.ChordPoint, dimension.Center, dimension.ArcPoints[1].Clone().RotateAround(dimension.Center, angl));
                        }
                        // The extension arc uses the same pen and matrix as the dimension line.
                        canvas.DrawCurve(paint, arc, matrix);
                        if (dimension.IsSelected)
                        {
                            // The selection pen is drawn over the normal stroke, so a selected
                            // dimension shows both.
                            canvas.DrawCurve(Constants.SelectedPen, arc, matrix);
                        }
                    }

                    // This single line stops at the text location and does not reach the far end.
                    canvas.DrawLine(paint, dimension.ChordPoint, dimension.TextLocation, matrix);

                    // The chord-point arrow uses ArrowType_End. The far end gets no arrow in this
                    // layout.
                    DrawCADArrow(canvas, dimension, matrix, dimension.ArrowType_End, dimension.ChordPoint, ang);

                    if (dimension.IsSelected)
                    {
                        // The highlight covers the same segment as the line above.
                        canvas.DrawLine(Constants.SelectedPen, dimension.ChordPoint, dimension.TextLocation, matrix);
                    }
                }
                else
                {
                    // This is the same arc extension as in the inside-text branch, kept so both
                    // layouts show it.
                    if (dimension.ArcPoints.Count > 0 && !Intersect2d.IsPolygonWithArc(new Vector2[] { dimension.ChordPoint }, Arc2d.CreatePCE(dimension.ArcPoints[0], dimension.Center, dimension.ArcPoints[1])))
                    {
                        // This arc is chosen the same way as in the inside-text branch.
                        Arc2d arc;
                        // As above, the nearer arc end is chosen, and a tie goes to ArcPoints[0].
                        if (dimension.ChordPoint.DistanceTo(dimension.ArcPoints[0]) <= dimension.ChordPoint.DistanceTo(dimension.ArcPoints[1]))
                        {
                            var angl = Vector2.SignedAngleInRadian(dimension.ArcPoints[0] - dimension.Center, dimension.ChordPoint - dimension.Center) / 10;
                            arc = Arc2d.CreatePCE(dimension.ChordPoint, dimension.Center, dimension.ArcPoints[0].Clone().RotateAround(dimension.Center, angl));
                        }
                        else
                        {
                            var angl = Vector2.SignedAngleInRadian(dimension.ArcPoints[1] - dimension.Center, dimension.ChordPoint - dimension.Center) / 10;
                            arc = Arc2d.CreatePCE(dimension.ChordPoint, dimension.Center, dimension.ArcPoints[1].Clone().RotateAround(dimension.Center, angl));
                        }
                        // The extension arc is drawn before the line and the arrows.
                        canvas.DrawCurve(paint, arc, matrix);
                        if (dimension.IsSelected)
                        {
                            canvas.DrawCurve(Constants.SelectedPen, arc, matrix);
                        }
                    }

                    // One line joins the text location to the far end. When the text lies on the
                    // diameter beyond the chord point, this line covers the whole diameter.
                    canvas.DrawLine(paint, dimension.TextLocation, dimension.FarChordPoint, matrix);

                    // This arrow is identical to the one in the inside-text layout.
                    DrawCADArrow(canvas, dimension, matrix, dimension.ArrowType_End, dimension.ChordPoint, ang);
                    // The far arrow uses the start arrow type and faces opposite to the
                    // chord-point arrow.
                    DrawCADArrow(canvas, dimension, matrix, dimension.ArrowType_Start, dimension.FarChordPoint, 180 + ang);

                    if (dimension.IsSelected)
                    {
                        // Only this one segment is highlighted, matching the line drawn above.
                        canvas.DrawLine(Constants.SelectedPen, dimension.TextLocation, dimension.FarChordPoint, matrix);
                    }
                }

            }

            // The text is drawn even when both dimension lines are hidden.
            DrawDimText(canvas, dimension, matrix);
        }

        /// <summary>
        /// This draws the creation preview from the center and raduis fields and the inputer's
        /// cursor. Sizes come from the document's local dimension style, not from a stored
        /// dimension.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            LcDocument document = docRt.Document;

            // The style is looked up by the document's LocalDimStyleName, and its ArrowSize and
            // TextHeight set the preview's arrows and label.
            LcDimStyle dimStyle = document.DimStyles.GetByName(document.LocalDimStyleName);

            // Before a circle has been picked there is nothing to preview.
            if (center == null)
                return;

            // Fill paint for the arrow triangles, with no outline and a solid line.
            LcPaint paint = new LcPaint();
            paint.Color = new Color(16777215);
            paint.IsStroke = false; // 是否需要描边
            paint.IsScrDashLine = false; //不虚线
            // The preview follows the point inputer's current cursor, so it tracks the second
            // step.
            Vector2 pos = inputer.InputP;

            // This paint draws the leader line from the diameter end to the text.
            LcPaint texPaint = new LcPaint();
            texPaint.Color = Color.White;

            LcTextPaint txtpaint = new LcTextPaint()
            {
                Color = new Color(16777215),
                FontName = "仿宋",
                FontName2 = "仿宋",
                Size = dimStyle.TextHeight * 100,
                WordSpace = 5,
                WidthFactor = 1

            };

            // A cursor inside the circle previews one arrow on the ray toward the cursor. A cursor
            // outside previews the full diameter with two arrows.
            if (pos.DistanceTo(center) < raduis)
            {
                // A cursor exactly on the center would give a zero direction to normalize, so it
                // is nudged diagonally by one unit.
                if (pos == center)
                {
                    pos = new Vector2(center.X + 1, center.Y + 1);
                }
                // A ray from the center meets the circle once, at the end on the cursor's side.
                var ray = new Ray2d(center, (pos - center).Normalize());
                var chordpoints = Intersect2d.CircleWithRay(Circle2d.CreateCR(center, raduis), ray);

                // With no intersection there is nothing to anchor the arrow, so the preview draws
                // nothing.
                if(chordpoints.Count() == 0)
                {
                    return;
                }

                // This unit vector points from the arrow point toward the cursor. The minimum
                // distance and the text offset below are measured along it.
                var normal = (pos - chordpoints.FirstOrDefault()).Normalize();

                // The text is kept at least 60 units from the arrow point so the preview never
                // stacks text on the arrowhead.
                if (pos.DistanceTo(chordpoints.FirstOrDefault()) < 60)
                {
                    pos = chordpoints.FirstOrDefault() + normal * 60;
                }

                // The text anchor is pulled 10 units back toward the circle from the leader end.
                txtpaint.Position = pos - normal * 10;
                // This is the angle from the center to the adjusted text point, in degrees between
                // -180 and 180.
                txtpaint.Rotation = (Math.Atan2(pos.Y - center.Y, pos.X - center.X) * 180 / Math.PI);

                //为了文字正常显示不颠倒
                if ((txtpaint.Rotation < 180 && txtpaint.Rotation > 90) || (txtpaint.Rotation < -90 && txtpaint.Rotation > -180))
                {
                    // Angles between 90 and 180 or between -90 and -180 would show the text upside
                    // down, so they get a half turn. For example, 135 becomes 315, which reads the
                    // same way as -45.
                    txtpaint.Rotation += 180;
                }
                // The single arrow sits at the intersection on the cursor's side and is built with
                // the center and the style's ArrowSize.
                Polygon2d arrow1 = ElementAction.CreateTriangle(chordpoints.FirstOrDefault(), center, dimStyle.ArrowSize);
                // The arrow is drawn with a fresh Matrix3 rather than a document transform.
                canvas.DrawCurve(paint, arrow1, new Matrix3());

                // The leader runs from the arrow point to the adjusted cursor point.
                canvas.DrawLine(texPaint, chordpoints.FirstOrDefault(), pos);
                // The label is the diameter rounded to two places, so a raduis of 12.345 shows as
                // ∅24.69.
                canvas.DrawText(txtpaint, "∅" + (Math.Round(raduis * 2, 2)), new Matrix3(), out var list1);
            }
            else
            {
                // Outside the circle the full line through the center is used, which gives both
                // ends of the diameter.
                XLine2d xline = new XLine2d(center, new Vector2(pos.X - center.X, pos.Y - center.Y));

                // Both intersections are used below, one for each arrow.
                List<Vector2> chordpoints = Intersect2d.CircleWithXLine(Circle2d.CreateCR(center, raduis), xline);

                // With no intersection the preview draws nothing.
                if (chordpoints.Count() == 0)
                {
                    return;
                }

                // The leader and text are placed on the side of the intersection nearer the
                // cursor.
                if (pos.DistanceTo(chordpoints.FirstOrDefault()) < pos.DistanceTo(chordpoints.LastOrDefault()))
                {
                    // The cursor is nearer the first intersection, so the offsets and the minimum
                    // distance are measured from that point.
                    var normal = (pos - chordpoints.FirstOrDefault()).Normalize();

                    // This uses the same 60-unit minimum as the inside case, measured from the
                    // nearer end.
                    if (pos.DistanceTo(chordpoints.FirstOrDefault()) < 60)
                    {
                        pos = chordpoints.FirstOrDefault() + normal * 60;
                    }

                    // As in the inside case, the anchor is pulled 10 units back toward the circle.
                    txtpaint.Position = pos - normal * 10;
                    // The angle is measured from the center to the adjusted point.
                    txtpaint.Rotation = (Math.Atan2(pos.Y - center.Y, pos.X - center.X) * 180 / Math.PI);

                    //为了文字正常显示不颠倒
                    if ((txtpaint.Rotation < 180 && txtpaint.Rotation > 90) || (txtpaint.Rotation < -90 && txtpaint.Rotation > -180))
                    {
                        // The same half turn keeps the label upright.
                        txtpaint.Rotation += 180;
                    }

                    // Each end of the diameter gets its own arrow triangle.
                    Polygon2d arrow1 = ElementAction.CreateTriangle(chordpoints.FirstOrDefault(), center, dimStyle.ArrowSize, false);
                    canvas.DrawCurve(paint, arrow1, new Matrix3());
                    // The second arrow sits at the other end of the diameter.
                    Polygon2d arrow2 = ElementAction.CreateTriangle(chordpoints.LastOrDefault(), center, dimStyle.ArrowSize, false);
                    canvas.DrawCurve(paint, arrow2, new Matrix3());

                    // In both outside branches the leader starts at the last intersection.
                    canvas.DrawLine(texPaint, chordpoints.LastOrDefault(), pos);
                    // The label text is built the same way in all three preview branches.
                    canvas.DrawText(txtpaint, "∅" + (Math.Round(raduis * 2, 2)), new Matrix3(), out var list2);
                    Console.WriteLine($"DrawTemp - TextString: ∅" + Math.Round(raduis,2));

                }
                else
                {
                    // The cursor is nearer the last intersection, so the offsets are measured from
                    // that point.
                    var normal = (pos - chordpoints.LastOrDefault()).Normalize();

                    // The minimum distance is measured from the last intersection in this branch.
                    if (pos.DistanceTo(chordpoints.LastOrDefault()) < 60)
                    {
                        pos = chordpoints.LastOrDefault() + normal * 60;
                    }

                    // The anchor is set back 10 units toward that point.
                    txtpaint.Position = pos - normal * 10;
                    // The angle is computed the same way as in the other branches.
                    txtpaint.Rotation = (Math.Atan2(pos.Y - center.Y, pos.X - center.X) * 180 / Math.PI);

                    //为了文字正常显示不颠倒
                    if ((txtpaint.Rotation < 180 && txtpaint.Rotation > 90) || (txtpaint.Rotation < -90 && txtpaint.Rotation > -180))
                    {
                        // The same upright rule applies here.
                        txtpaint.Rotation += 180;
                    }

                    // The arrows do not depend on which end is nearer the cursor, so they match
                    // the other outside branch.
                    Polygon2d arrow1 = ElementAction.CreateTriangle(chordpoints.FirstOrDefault(), center, dimStyle.ArrowSize, false);
                    canvas.DrawCurve(paint, arrow1, new Matrix3());
                    // This second arrow is likewise placed at the last intersection.
                    Polygon2d arrow2 = ElementAction.CreateTriangle(chordpoints.LastOrDefault(), center, dimStyle.ArrowSize, false);
                    canvas.DrawCurve(paint, arrow2, new Matrix3());

                    // The leader is drawn from the last intersection to the adjusted cursor point.
                    canvas.DrawLine(texPaint, chordpoints.LastOrDefault(), pos);
                    // The label is the same rounded diameter as in the other branches.
                    canvas.DrawText(txtpaint, "∅" + (Math.Round(raduis * 2, 2)), new Matrix3(), out var list3);
                }
            }
        }

        /// <summary>
        /// The dimension from the latest SetDragGrip call, which DrawDragGrip previews. It stays
        /// null until the first call.
        /// </summary>
        private DimDiametric _dim;
        /// <summary>
        /// The grip name from the latest call with isEnd false. Both SetDragGrip and DrawDragGrip
        /// choose their branch by it.
        /// </summary>
        private string _gripName;
        /// <summary>
        /// The cursor from the latest call with isEnd false, used only for the drag preview.
        /// </summary>
        private Vector2 _position;
        /// <summary>
        /// The grip name is taken from the non-final calls, so a final call with no earlier drag
        /// matches no branch.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            // The final edit reads the current points from this element, not from _dim.
            DimDiametric dimension = element as DimDiametric;
            // _dim is updated on every call, including the final one.
            _dim = dimension;

            // While dragging, only the grip name and cursor are stored for the preview. The
            // dimension itself changes only on the final call.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                // During the drag nothing is written to the element, so its stored points stay as
                // they were.
                return;
            }

            // The whole dimension turns about the center until the chord point lies toward the
            // cursor, and its length stays the same. With center (0,0), chord point (5,0) and
            // cursor (0,7), the chord point becomes (0,5) and the far end (5,0) mirrored, (-5,0),
            // becomes (0,-5).
            if (_gripName == "ChordPoint")
            {
                //绕圆心旋转尺寸线和尺寸文本
                double ang = Vector2.SignedAngleInRadian(dimension.ChordPoint - dimension.Center, position - dimension.Center);
                // Each point is cloned before rotating, so the new values go only into the
                // DiametricData below.
                Vector2 ChordPoint = dimension.ChordPoint.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));
                Vector2 FarChordPoint = dimension.FarChordPoint.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));
                // The text rotates by the same angle, so it keeps its place relative to the
                // dimension line.
                Vector2 TextLocation = dimension.TextLocation.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));

                DiametricData diaData = new DiametricData();
                diaData.ChordPoint = ChordPoint;
                diaData.FarChordPoint = FarChordPoint;
                diaData.TextLocation = TextLocation;
                // All three points are replaced together through a new DiametricData.
                dimension.DiametricData = diaData;
            }
            // The far end moves exactly to the cursor. The chord point is scaled by the ratio of
            // the distances from the center, then turned by the same angle. With center (0,0), far
            // end (-5,0), chord point (5,0) and cursor (0,-10), the ratio is 2, so the chord point
            // becomes (10,0) and then (0,10).
            if (_gripName == "FarChordPoint")
            {
                //旋转尺寸线和尺寸文本
                double ratio = position.DistanceTo(dimension.Center) / dimension.FarChordPoint.DistanceTo(dimension.Center);
                double ang = Vector2.SignedAngleInRadian(dimension.FarChordPoint - dimension.Center, position - dimension.Center);
                // LerpVectors with the center and the chord point sets the clone to center +
                // (chord - center) × ratio before the rotation.
                Vector2 ChordPoint = dimension.ChordPoint.Clone().LerpVectors(dimension.Center, dimension.ChordPoint, ratio).ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));
                Vector2 TextLocation = dimension.TextLocation.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));

                DiametricData diaData = new DiametricData();
                diaData.ChordPoint = ChordPoint;
                // Here the cursor position itself is stored, not a copy.
                diaData.FarChordPoint = position;
                diaData.TextLocation = TextLocation;
                // This branch writes through SetProps while the other grips assign DiametricData
                // directly.
                element.SetProps((DimDiametric.PN_DimData, diaData));
            }
            // The two line ends turn about the center by the angle from the old text direction to
            // the cursor, and the text goes exactly to the cursor.
            if (_gripName == "TextLocation")
            {
                //旋转尺寸线和尺寸文本
                double ang = Vector2.SignedAngleInRadian(dimension.TextLocation - dimension.Center, position - dimension.Center);
                Vector2 ChordPoint = dimension.ChordPoint.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));
                Vector2 FarChordPoint = dimension.FarChordPoint.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(dimension.Center, ang));

                DiametricData diaData = new DiametricData();
                diaData.ChordPoint = ChordPoint;
                diaData.FarChordPoint = FarChordPoint;
                // A copy of the cursor is stored as the new text location.
                diaData.TextLocation = position.Clone();

                dimension.DiametricData = diaData;
            }
        }

        /// <summary>
        /// 获取夹点控制点
        /// </summary>
        /// <param name="element"></param>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // Three grips are returned in a fixed order, and their names are the strings the grip
            // branches compare against.
            DimDiametric dimension = element as DimDiametric;
            List<ControlGrip> list = new List<ControlGrip>();

            // Each grip starts at the dimension's current point.
            ControlGrip grip_ChordPoint = new ControlGrip() { Element = dimension, Name = "ChordPoint", Position = dimension.ChordPoint };
            list.Add(grip_ChordPoint);

            ControlGrip grip_FarChordPoint = new ControlGrip() { Element = dimension, Name = "FarChordPoint", Position = dimension.FarChordPoint };
            list.Add(grip_FarChordPoint);

            ControlGrip grip_TextLocation = new ControlGrip() { Element = dimension, Name = "TextLocation", Position = dimension.TextLocation };
            list.Add(grip_TextLocation);

            // The list is returned as an array in the order ChordPoint, FarChordPoint,
            // TextLocation.
            return list.ToArray();
        }
        /// <summary>
        /// This previews the grip edit that SetDragGrip will apply when the drag ends, using the
        /// stored grip name and cursor.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // Until SetDragGrip has run there is no dimension to preview.
            if (_dim == null)
                return;

            // The preview works on a clone so the stored dimension stays unchanged until the drag
            // ends.
            DimDiametric dim = _dim.Clone() as DimDiametric;

            // The chord point, far end and text location all turn about the center, as in the
            // final ChordPoint edit.
            if (_gripName == "ChordPoint")
            {
                // An auxiliary orange line shows the pull from the grip's original place to the
                // cursor.
                canvas.DrawLine(Constants.AuxOrangePaint, _position, _dim.ChordPoint);

                // The angle is measured on the unmodified _dim, from its chord point to the
                // cursor.
                double ang = Vector2.SignedAngleInRadian(_dim.ChordPoint - _dim.Center, _position - _dim.Center);

                // The chord point and far end are rotated in place, while the text location is
                // reassigned from the call's result.
                dim.ChordPoint.ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));
                dim.TextLocation = dim.TextLocation.ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));
                dim.FarChordPoint.ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));

            }
            if (_gripName == "FarChordPoint")
            {
                // The auxiliary line joins the cursor to the far end's original place.
                canvas.DrawLine(Constants.AuxOrangePaint, _position, _dim.FarChordPoint);

                // This uses the same ratio and rotation as the final FarChordPoint edit, so the
                // preview matches the committed result.
                double ratio = _position.DistanceTo(_dim.Center) / _dim.FarChordPoint.DistanceTo(_dim.Center);
                double ang = Vector2.SignedAngleInRadian(_dim.FarChordPoint - _dim.Center, _position - _dim.Center);

                // The chord point is first scaled away from the center by the ratio, then rotated
                // on the next line.
                dim.ChordPoint.LerpVectors(dim.Center, dim.ChordPoint, ratio);
                dim.ChordPoint.ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));
                dim.TextLocation = dim.TextLocation.Clone().ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));

                // The far end follows the cursor exactly.
                dim.FarChordPoint = _position;
            }
            if (_gripName == "TextLocation")
            {
                // The auxiliary line joins the cursor to the text's original place.
                canvas.DrawLine(Constants.AuxOrangePaint, _position, _dim.TextLocation);

                // The angle from the old text direction to the cursor turns the two line ends.
                double ang = Vector2.SignedAngleInRadian(_dim.TextLocation - _dim.Center, _position - _dim.Center);

                dim.ChordPoint.ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));
                dim.FarChordPoint.ApplyMatrix3(new Matrix3().MakeRotationAround(_dim.Center, ang));

                // The text sits at the cursor, as in the final TextLocation edit.
                dim.TextLocation = _position;
            }

            // The preview is drawn with an identity matrix.
            this.Draw(canvas, dim, Matrix3.Identity);
        }

        /// <summary>
        /// This starts from the base list, drops one entry and inserts the line and arrow entries
        /// for this dimension type.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            // The entries below are spliced into the list the base class returns.
            List<PropertyObserver> list = base.GetPropertyObservers();
            // This drops the ninth entry of the base list, so it depends on the order the base
            // class builds.
            list.RemoveAt(8);
            // The entries appear in the panel in the order listed. Each setter casts the element
            // to LcDim and stores the chosen value.
            var arrow = new List<PropertyObserver>()
            {
                new()
                {
                    // Arrows1 edits ArrowType_Start, which Draw uses for the far-end arrow.
                    // Arrows2 edits ArrowType_End, which Draw uses at the chord point.
                    Name = "Arrows1",
                    DisplayName = "箭头1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> new[]{ "实心闭合", "建筑标记" },
                    Getter = ele => (ele as LcDim).ArrowType_Start,
                    Setter = (ele, value) => (ele as LcDim).ArrowType_Start = value.ToString(),
                },
                new()
                {
                    Name = "Arrows2",
                    DisplayName = "箭头2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> new[]{ "实心闭合", "建筑标记" },
                    Getter = ele => (ele as LcDim).ArrowType_End,
                    Setter = (ele, value) => (ele as LcDim).ArrowType_End = value.ToString(),
                },
                new()
                {
                    Name = "ArrowsSize",
                    DisplayName = "箭头大小",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).ArrowSize,
                    Setter = (ele, value) =>
                    {
                        // Text that does not parse is ignored with no message. Zero and negative
                        // values are refused with an error box.
                        if (double.TryParse(value.ToString(), out double doubleValue))
                        {
                            // A value that parses is stored only when it is strictly positive.
                            if (doubleValue > 0)
                            {
                                (ele as LcDim).ArrowSize =  doubleValue;
                            }
                            else
                            {
                                // The value that was entered is discarded, and the current size is
                                // kept.
                                AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                            }
                        }
                    },
                },
                new()
                {
                    Name = nameof(LcDim.CenterMarkType),
                    DisplayName = "圆心标记",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele => ValueFrom.DimCenterMarkMap.Values.ToArray(),
                    Getter = ele => ValueFrom.DimCenterMarkMap[(ele as LcDim).CenterMarkType],
                    Setter = (ele, value) => (ele as LcDim).CenterMarkType = ValueFrom.DimCenterMarkMap.FirstOrDefault(c=>c.Value == value.ToString()).Key,
                },
                new()
                {
                    Name = nameof(LcDim.CenterMarkSize),
                    DisplayName = "圆心标记大小",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).CenterMarkSize,
                    Setter = (ele, value) =>
                    {
                        // CenterMarkSize follows the same rule as ArrowSize, so 2.5 is stored
                        // while 0 or -1 brings up the error box.
                        if (double.TryParse(value.ToString(), out double doubleValue))
                        {
                            // Only values above zero are stored.
                            if (doubleValue > 0)
                            {
                                (ele as LcDim).CenterMarkSize = doubleValue;
                            }
                            else
                            {
                                // The current center mark size stays unchanged.
                                AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                            }
                        }
                    },
                },
                new()
                {
                    Name = nameof(LcDim.LineWeight_DimensionLine),
                    DisplayName = "尺寸线线宽",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).LineWeight_DimensionLine,
                    Setter = (ele, value) => (ele as LcDim).LineWeight_DimensionLine = value.ToString(),
                },
                new()
                {
                    Name = nameof(LcDim.IsHide_Dimension1),
                    DisplayName = "尺寸线1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_Dimension1 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_Dimension1 = value == (object)"关",
                },
                new()
                {
                    Name = nameof(LcDim.IsHide_Dimension2),
                    DisplayName = "尺寸线2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_Dimension2 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_Dimension2 = value == (object)"关",
                },
                new()
                {
                    Name = nameof(LcDim.Color_DimensionLine),
                    DisplayName = "尺寸线颜色",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> ValueFrom.ColorList.Keys.ToArray(),
                    Getter = ele => ValueFrom.ColorList.FirstOrDefault(c=>c.Value == (ele as LcDim).Color_DimensionLine).Key,
                    Setter = (ele, value) => (ele as LcDim).Color_DimensionLine = ValueFrom.ColorList[value.ToString()],
                },
                new()
                {
                    Name = nameof(LcDim.LineType_DimensionLine),
                    DisplayName = "尺寸线的线型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Source = ele => Linetypes,
                    PropType = PropertyType.Array,
                    Getter = ele => (ele as LcDim).LineType_DimensionLine,
                    Setter = (ele, value) => (ele as LcDim).LineType_DimensionLine = value.ToString(),
                },
                  new()
                {
                    Name = "IsHide_ExtensionLine",
                    DisplayName = "尺寸界线",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_ExtensionLine1 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_ExtensionLine1 = value.ToString() == "关"? true: false,
                },
                new()
                {
                    Name = nameof(LcDim.Color_ExtensionLine),
                    DisplayName = "尺寸界线颜色",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele=> ValueFrom.ColorList.Keys.ToArray(),
                    Getter = ele => ValueFrom.ColorList.FirstOrDefault(c=>c.Value == (ele as LcDim).Color_ExtensionLine).Key,
                    Setter = (ele, value) => (ele as LcDim).Color_ExtensionLine = ValueFrom.ColorList[value.ToString()],
                },
                new()
                {
                    Name = nameof(LcDim.LineWeight_ExtensionLine),
                    DisplayName = "尺寸界线宽度",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).LineWeight_ExtensionLine,
                    Setter = (ele, value) => (ele as LcDim).LineWeight_ExtensionLine = value.ToString(),
                },
                new()
                {
                    Name = "LineType_ExtensionLine",
                    DisplayName = "尺寸界线类型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Source = ele => Linetypes,
                    PropType = PropertyType.Array,
                    Getter = ele => (ele as LcDim).LineType_ExtensionLine1,
                    Setter = (ele, value) => (ele as LcDim).LineType_ExtensionLine1 = value.ToString(),
                },
                new()
                {
                    Name = nameof(LcDim.ExceedingLength_ExtensionLine),
                    DisplayName = "尺寸界线范围",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).ExceedingLength_ExtensionLine,
                    Setter = (ele, value) =>
                    {
                        // ExceedingLength_ExtensionLine follows the same rule, so text that cannot
                        // be parsed leaves it as it was.
                        if (double.TryParse(value.ToString(), out double doubleValue))
                        {
                            // The value must be strictly positive.
                            if (doubleValue > 0)
                            {
                                (ele as LcDim).ExceedingLength_ExtensionLine = doubleValue;
                            }
                            else
                            {
                                // The previous length is kept after the message.
                                AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                            }
                        }
                    },
                },
                new()
                {
                    Name = nameof(LcDim.OffsetLength_ExtensionLine),
                    DisplayName = "尺寸界线偏移",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).OffsetLength_ExtensionLine,
                    Setter = (ele, value) =>
                    {
                        // OffsetLength_ExtensionLine follows the same parse and positive-value
                        // rule as the other numeric entries.
                        if (double.TryParse(value.ToString(), out double doubleValue))
                        {
                            // A value of 0 does not pass this test and brings up the error box.
                            if (doubleValue > 0)
                            {
                                (ele as LcDim).OffsetLength_ExtensionLine = doubleValue;
                            }
                            else
                            {
                                // The previous offset is kept.
                                AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                            }
                        }
                    },
                }

            };
            // The line and arrow entries go in at index 2, after the first two base entries.
            list.InsertRange(2, arrow);

            // The result holds the first two base entries, then the fifteen line and arrow
            // entries, then the rest of the base list without the removed entry.
            return list;
        }
    }


}
