/*
 * Runs an interactive command that puts a jogged radius dimension on a picked circle or arc, and
 * also draws, grips and edits such dimensions. ExecCreate asks in turn for the curve, a substitute
 * center, a text/dimension-line point and a jog position, and stores each result in instance
 * fields. While the prompts are open, DrawTemp reads those same fields to draw a live preview.
 * CreateDimElement then copies the fields into a new DimRadialLarge. Draw renders saved dimensions
 * as a straight line or a three-segment jog with an arrow, an optional arc extension and text.
 * GetPropertyObservers reshapes the base property list for this dimension type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// One class serves two roles: the interactive creation command, which uses the fields below,
    /// and the shared drawing, grip and property handler for DimRadialLarge elements, which works
    /// only from the element passed in.
    /// </summary>
    public class DimJoggedActio : Action.DimAction
    {
        #region 字段属性
        /// <summary>
        /// 命令名
        /// </summary>
        public static string CommandName = "DIJOGGED";

        /// <summary>
        /// There is a single create method with four steps. ExecCreate reads them by index 0 to 3,
        /// so their order must match the prompt sequence, and each Options string is the prompt
        /// text passed to the inputers.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] 
        {  new LcCreateMethod(){Name="DJO", Description="DIJOGGED",
            Steps = new LcCreateStep[]
            {  new LcCreateStep(){ Name="Step0",Options = "选择圆或圆弧:"},
               new LcCreateStep(){ Name="Step1",Options = "指示图示中心位置:"},
               new LcCreateStep(){ Name="Step2",Options ="指示尺寸线位置:"},
               new LcCreateStep(){ Name="Step3",Options= "指示折弯位置:"}
            },
        }
        };

        /// <summary>
        /// The picked entity. It is only used while step one checks whether it is an arc or a
        /// circle.
        /// </summary>
        LcElement element;
        /// <summary>
        /// The true center of the picked curve. Steps three and four and the preview measure from
        /// it, and it is saved as ChordPoint.
        /// </summary>
        Vector2 center;
        /// <summary>
        /// The radius of the picked curve. It is used to intersect the circle with the ray through
        /// the cursor and to build the preview text.
        /// </summary>
        double raduis;
        /// <summary>
        /// The substitute center picked in step two. When it equals the true center there is no
        /// jog, and the dimension becomes a single radial line.
        /// </summary>
        Vector2 centerPoint;
        /// <summary>
        /// Null until step three sets it. DrawTemp uses that null to choose between previewing step
        /// three and previewing step four.
        /// </summary>
        Vector2 textLocation ;
        /// <summary>
        /// The point on the circle nearest to the step-three pick, along the line through the
        /// center. The arrowhead is drawn here.
        /// </summary>
        Vector2 farChordPoint;
        /// <summary>
        /// The midpoint of the jog segment after step four's shift. It is exposed as a grip.
        /// </summary>
        Vector2 bendingPosition;
        /// <summary>
        /// The jog end on the substitute-center side. It is always the mirror of bendingPoint2
        /// through auxCenterPoint, so the jog segment passes through that midpoint.
        /// </summary>
        Vector2 bendingPoint1;
        Vector2 bendingPoint2;
        /// <summary>
        /// The midpoint of the substitute center and the far chord point. Step four measures the
        /// cursor's offset from here.
        /// </summary>
        Vector2 auxCenterPoint;
        /// <summary>
        /// The bend angle in degrees, taken from the active dimension style. It is converted to
        /// radians only inside Math.Tan.
        /// </summary>
        double auxBendingAngle;
        /// <summary>
        /// A unit vector along the axis from the far chord point toward the center. Both the jog
        /// and the step-four shift move along it.
        /// </summary>
        Vector2 unitFarToPro;
        /// <summary>
        /// The distance from the far chord point to bendingPoint2 along unitFarToPro. It caps the
        /// step-four shift at 0.9 of itself and sets the 5% text pull-back.
        /// </summary>
        double lenth;
        LcText auxText;
        /// <summary>
        /// Holds the start and end of a picked arc and stays empty for a circle. Draw uses a
        /// non-empty list to decide whether to draw an arc extension.
        /// </summary>
        List<Vector2> arcPoints = new List<Vector2>();

        /// <summary>
        /// Both inputers are created fresh by ExecCreate. DrawTemp reads the live cursor position
        /// from PointInputer.
        /// </summary>
        private PointInputer PointInputer { get; set; }
        private ElementInputerOnce elementInputerOnce { get; set; }
        #endregion

        #region 构造函数
        /// <summary>
        /// 初始化静态成员
        /// </summary>
        static DimJoggedActio()
        {

        }

        /// <summary>
        /// 重新初始化
        /// </summary>
        internal static void Initilize()
        {
            // Registers a new parameterless instance as the shared action for the DimJogged
            // element type, so documents find Draw, grips and observers through it. It has no
            // editor, so it is not meant for ExecCreate.
            ElementActions.DimJogged = new DimJoggedActio();
            AlbeDor.Core.LcDocument.ElementActions.Add(BuiltinElementType.DimJogged, ElementActions.DimJogged);
        }
        #endregion
        #region
        public DimJoggedActio()
        {

        }
        /// <summary>
        /// 用主系统dims量进行初始化
        /// </summary>
        /// <param name="docEditor"></param>
        public DimJoggedActio(IDocumentEditor docEditor) : base(docEditor)
        {
            // Echoes the command name to the command line as soon as an editor-bound instance is
            // created.
            docEditor.CommandCenter.WriteInfo("命令 ：DJO", false);
        }
        #endregion


        /// <summary>
        /// Chains four awaited prompts. A cancel at any prompt calls Cancel and returns without
        /// EndCreating. A null result at the first prompt calls Cancel and EndCreating. A null
        /// result at a later prompt calls Cancel, then leaves the loop so EndCreating runs at the
        /// end. Completing the fourth step creates the element.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // Awaited first so the creating state is entered before any prompt is shown or preview
            // is drawn.
            await base.StartCreating();
            var curMethod = CreateMethods[0];
            elementInputerOnce = new ElementInputerOnce(docEditor);
            PointInputer = new PointInputer(docEditor);


            // Repeats the selection prompt until a circle or arc is picked. A cancellation or a
            // null result ends the command; the loop is left once the geometry has been captured.
            while (true)
            {
                #region 第一步
                var step1 = curMethod.Steps[0];
                // Switches dynamic input out of coordinate mode because this step picks an entity,
                // not a point.
                elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                var r = await elementInputerOnce.Execute(step1.Options);


                // Cancellation is checked before the null result, so a cancelled pick never
                // reaches the type test.
                if (elementInputerOnce.isCancelled) { Cancel(); return; }
                if (r == null) { Cancel(); base.EndCreating(); return; }
                else
                if (r.ValueX != null)
                {
                    // The as-cast yields null for a non-LcElement value. That fails both type
                    // tests and falls through to the message.
                    element = r.ValueX as LcElement;
                    if ((element is LcArc) || (element is LcCircle))
                    {
                        if (element is LcArc)
                        {
                            raduis = (element as LcArc).Radius;
                            center = (element as LcArc).Center;
                            // Endpoint clones are stored only for arcs. A circle leaves arcPoints
                            // empty, which later turns off the arc extension in Draw.
                            arcPoints.Add((element as LcArc).Startp.Clone());
                            arcPoints.Add((element as LcArc).Endp.Clone());
                        }
                        else
                        {
                            raduis = (element as LcCircle).Radius;
                            center = (element as LcCircle).Center;
                        }

                        // The only normal exit from the selection loop. It happens after center
                        // and radius are set, so every later step can rely on them.
                        break;
                    }
                    else
                    {
                        // Any other entity reports the problem, and the loop asks again.
                        commandCtrl.WriteInfo("不是圆");
                    }
                }
                #endregion
            }

            // Every path through this body ends in break or return, so steps two to four run
            // exactly once. The loop only gives break a target.
            while (true)
            {

                #region 第二步
                var step2 = curMethod.Steps[1];

                //工具点输入后重新获得焦点
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

                var r1 = await PointInputer.Execute(step2.Options, false);


                if (PointInputer.isCancelled) { Cancel(); return; }
                // A null point cancels the command but still reaches EndCreating after the loop.
                if (r1 == null) { Cancel(); break; }
                else
                    if (r1.ValueX != null)
                {
                    // Setting this starts the preview, because DrawTemp only draws once
                    // centerPoint is non-null.
                    centerPoint = (Vector2)r1.ValueX;

                }
                else
                    if (r1.Option != null)
                {

                }
                #endregion

                #region 第三步
                var step3 = curMethod.Steps[2];
                // Created before the step-three await, because DrawTemp draws this text object
                // while that prompt is open.
                auxText = base.docRt.Document.CreateObject<LcText>();


                //工具点输入后重新获得焦点
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

                var r2 = await PointInputer.Execute(step3.Options, false);


                if (PointInputer.isCancelled) { Cancel(); return; }

                if (r2 == null) { Cancel(); break; }
                else
                    if (r2.ValueX != null)
                {
                    var point = (Vector2)r2.ValueX;
                    // The infinite line goes through the center in the direction of the pick, so
                    // it meets the circle at both ends of a diameter.
                    var line = new XLine2d(center, new Vector2(point.X - center.X, point.Y - center.Y));
                    var points = Intersect2d.CircleWithXLine(Circle2d.CreateCR(center, raduis), line);
                    // The nearer of the two intersections is kept. Example: center (0,0), radius
                    // 10, pick (20,0); the hits are (10,0) and (-10,0) at distances 10 and 30, so
                    // (10,0) is chosen.
                    farChordPoint = point.DistanceTo(points[0]) <= point.DistanceTo(points[1]) ? points[0] : points[1];

                    #region 画折弯
                    // With the substitute center at (0,4) and far chord point (10,0), this
                    // midpoint is (5,2).
                    auxCenterPoint = (centerPoint + farChordPoint) / 2;
                    auxBendingAngle = docRt.Document.ActiveDimStyle.BendAngle;
                    // When the override center coincides with the true center there is no jog.
                    // The text position is chosen: 0.7 of the way out if the pick is outside
                    // the circle, halfway if it is within a third of the radius, otherwise at the
                    // pick itself. The bend points sit at the center with zero length.
                    if (centerPoint == center)//圆心替代点
                    {
                        var dis = point - center;
                        // Example with radius 9: a pick 12 from the center puts the text 0.7 of
                        // the way to the far chord point, a pick 2 away (under 3) puts it halfway,
                        // and a pick 5 away uses the pick itself.
                        if (dis.Length() > raduis) textLocation = new Vector2().LerpVectors(center, farChordPoint, 0.7);
                        else
                            if (dis.Length() < raduis / 3) textLocation = new Vector2().LerpVectors(center, farChordPoint, 0.5);
                        else textLocation = point.Clone();
                        // The length is zero here, so step four's 0.9 cap keeps the bend points at
                        // the center for any nonzero projected offset.
                        unitFarToPro = (center - farChordPoint).Normalize();
                        lenth = 0;
                        bendingPoint1 = center.Clone();
                        bendingPoint2 = center.Clone();
                    }
                    else
                    {
                        // The jog geometry is computed whenever the override center lies apart
                        // from the true center, inside the circle or out.
                        if (centerPoint.DistanceTo(center) > 0)//圆心不与替代圆心重合
                        {
                            // The offset from the far chord point to the midpoint is projected
                            // onto the axis toward the center (Pro). The perpendicular remainder,
                            // divided by tan(bend angle), adds the extra reach that gives the jog
                            // its slope. Example: center (0,0), far (10,0), substitute center
                            // (0,4), 45°: xAC=(-5,2) and Pro=(-5,0); the perpendicular is
                            // sqrt(29-25)=2, so ortHeight=2 and lenth=7.
                            var xAC = auxCenterPoint - farChordPoint;
                            var xunitFarToCenter = (center - farChordPoint).Normalize();
                            var Pro = xAC.Dot(xunitFarToCenter) * xunitFarToCenter;
                            unitFarToPro = Pro.Clone().Normalize();
                            var ortHeight = Math.Sqrt(xAC.LengthSq() - Pro.LengthSq()) / Math.Tan(auxBendingAngle / 180 * Math.PI);
                            lenth = ortHeight + Pro.Length();
                            // Continuing the example, bendingPoint2 is (3,0) and bendingPoint1 is
                            // its mirror through (5,2), which is (7,4). The path is
                            // (0,4)→(7,4)→(3,0)→(10,0), with a 45° middle segment.
                            bendingPoint2 = farChordPoint + unitFarToPro * lenth;
                            bendingPoint1 = 2 * auxCenterPoint - bendingPoint2;
                            // The vector test is exact equality, so only a pick exactly on the
                            // axis beyond the circle places the text halfway along lenth. A pick
                            // farther than lenth from the far chord point snaps to bendingPoint2
                            // (e.g. 9 > 7 gives (3,0)), and a nearer pick is used as is.
                            if ((point - farChordPoint).Normalize() == (-unitFarToPro))
                                textLocation = farChordPoint + unitFarToPro * lenth / 2;
                            else if ((point - farChordPoint).Length() > lenth)
                                textLocation = bendingPoint2.Clone();
                            else textLocation = point.Clone();
                        }
                    }

                    #endregion
                }
                else
                    if (r2.Option != null)
                {

                }
                #endregion

                #region 第四步
                var step4 = curMethod.Steps[3];

                //工具点输入后重新获得焦点
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();

                var r3 = await PointInputer.Execute(step4.Options, false);

                if (PointInputer.isCancelled) { Cancel(); return; }

                if (r3 == null) { Cancel(); break; }
                else
                    if (r3.ValueX != null)
                {
                    // Only the component of the cursor offset along the axis is kept, so the jog
                    // slides along the dimension line without changing its slope.
                    var pro = ((Vector2)r3.ValueX - auxCenterPoint).Dot(unitFarToPro) * unitFarToPro;
                    // The shift is capped at 0.9·lenth. With lenth 7, a projection of 8 becomes
                    // 6.3, while a projection of 3 is used unchanged. Both bend points move by the
                    // same vector, so they stay mirrored through bendingPosition.
                    if (pro.Length() > lenth * 0.9)
                    {
                        bendingPosition = auxCenterPoint + pro.Clone().Normalize() * lenth * 0.9;
                        bendingPoint1 += pro.Clone().Normalize() * lenth * 0.9;
                        bendingPoint2 += pro.Clone().Normalize() * lenth * 0.9;
                    }
                    else
                    {
                        bendingPosition = auxCenterPoint + pro;
                        bendingPoint1 += pro;
                        bendingPoint2 += pro;
                    }
                    // If the shifted bendingPoint2 is now nearer the far chord point than the
                    // text, the text is pulled to 5% of lenth past bendingPoint2 toward the center
                    // (0.35 when lenth is 7).
                    if ((bendingPoint2 - farChordPoint).LengthSq() < (textLocation - farChordPoint).LengthSq())
                    {
                        textLocation = bendingPoint2 - unitFarToPro * lenth * 0.05;
                    }
                    // The element is built only here, after all four fields have been set by this
                    // run.
                    CreateDimElement();
                    break;
                }
                else
                    if (r3.Option != null)
                {

                }
                #endregion
                // Reached after a step-four option result. It ends the loop so the command
                // finishes without creating anything.
                break;
            }

            // Runs after creation, or after Cancel when a point prompt returned null. Cancelled
            // prompts have already returned.
            base.EndCreating();
        }

        /// <summary>
        /// Copies the command's fields into a new DimRadialLarge with its own text object and adds
        /// it to the active viewport set. The text takes height, color, style and rotation from the
        /// dimension itself, not from auxText.
        /// </summary>
        void CreateDimElement()
        {
            var doc = docRt.Document;
            var dim = doc.CreateObject<DimRadialLarge>();
            var text = doc.CreateObject<LcText>();
            dim.DimText = text;
            #region 属性赋值
            dim.CenterPosition = centerPoint;
            dim.FarChordPoint = farChordPoint;
            // ChordPoint stores the true center. Draw compares it with CenterPosition to choose
            // straight versus jogged, and uses it as the arc-extension center.
            dim.ChordPoint = center;
            
            dim.BendingPosition = bendingPosition;
            dim.BendingPoint1 = bendingPoint1;
            dim.BendingPoint2 = bendingPoint2;
            dim.TextLocation = textLocation;
            // Stays empty for a circle, which turns off the arc extension when drawing.
            dim.ArcPoints = arcPoints;

            text.Height = dim.TextHeight;
            text.Color = dim.TextColor;
            text.TextStyleName = dim.TextStyle;
            text.Rotation = dim.TextRotation;
            text.AlignmentMode = Core.Enums.Alignment.BottomCenter;
            #endregion
            vportRt.ActiveElementSet.AddLcDim(dim);
        }
        #region 操作函数

        public override void Cancel()
        {
            base.Cancel();
            // Removes the command-line prompt after the base cancellation.
            base.commandCtrl.DeletePrompt();
        }
        
        #endregion
        #region 绘图函数
        /// <summary>
        /// Draws only DimRadialLarge elements. The arrow is drawn only in the jogged branch, and
        /// the text is drawn in every case.
        /// </summary>
        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            if (element is DimRadialLarge item)
            {
                var lcPen = GetDimensionLineDrawPen(item);
                double angle;
                //画尺寸线
                if (item.CenterPosition == item.ChordPoint)
                {
                    canvas.DrawLine(lcPen, item.ChordPoint, item.FarChordPoint);
                    angle = (item.FarChordPoint - item.ChordPoint).Angle() * 180 / Math.PI;
                }
                else
                {
                    // IsHide_Dimension1 hides the substitute-center part (first two segments).
                    // IsHide_Dimension2 hides the last segment together with its arrow.
                    if (!item.IsHide_Dimension1)
                    {
                        canvas.DrawLine(lcPen, item.CenterPosition, item.BendingPoint1);
                        canvas.DrawLine(lcPen, item.BendingPoint1, item.BendingPoint2);
                    }
                   
                    // The direction from bendingPoint2 to the far chord point, in degrees, orients
                    // the arrowhead along the final segment.
                    angle = (item.FarChordPoint - item.BendingPoint2).Angle() * 180 / Math.PI;
                    if (!item.IsHide_Dimension2)
                    {
                        canvas.DrawLine(lcPen, item.BendingPoint2, item.FarChordPoint);
                        DrawCADArrow(canvas, item, matrix, item.ArrowType_Start,
                            item.FarChordPoint, angle);
                    }
                }

                //画圆弧尺寸线
                if (item.ArcPoints.Count > 0)
                {
                    // An extension is drawn only when the far chord point fails the test against
                    // the arc built from its start, center and end, that is, for a dimension
                    // placed past the arc.
                    if(!Intersect2d.IsPolygonWithArc(new Vector2[] { item.FarChordPoint}, Arc2d.CreatePCE(item.ArcPoints[0], item.ChordPoint, item.ArcPoints[1], false)))
                    {
                       Arc2d arc;
                        // The extension starts from whichever arc endpoint is nearer the far chord
                        // point. That endpoint is rotated about the center by one tenth of the
                        // signed angle between them, so with a 50° gap it moves 5°. The arc then
                        // runs from the far chord point to that rotated point.
                        if(item.FarChordPoint.DistanceTo(item.ArcPoints[0])<=
                            item.FarChordPoint.DistanceTo(item.ArcPoints[1]))
                        {
                            var rotateAngle = Vector2.SignedAngleInRadian((item.ArcPoints[0] - item.ChordPoint), (item.FarChordPoint - item.ChordPoint)) / 10;
                            var newP = item.ArcPoints[0].Clone().RotateAround(item.ChordPoint, rotateAngle);
                            arc = Arc2d.CreatePCE(item.FarChordPoint,item.ChordPoint, newP, false);
                        }
                        else
                        {
                            var rotateAngle = Vector2.SignedAngleInRadian((item.ArcPoints[1] - item.ChordPoint), (item.FarChordPoint - item.ChordPoint)) / 10;
                            var newP = item.ArcPoints[1].Clone().RotateAround(item.ChordPoint, rotateAngle);
                            arc = Arc2d.CreatePCE(item.FarChordPoint, item.ChordPoint, newP, false);
                        }
                        canvas.DrawCurve(lcPen, arc, matrix);
                    }
                }

                //画文字
                DrawDimText(canvas, item, matrix);

            }
        }
        /// <summary>
        /// Draws the in-command preview once a substitute center exists. Before step three, the far
        /// chord point and jog are rebuilt from the live cursor with the same rules as ExecCreate.
        /// Afterwards, only step four's shift is applied, and it goes to local copies so the stored
        /// bend points stay unshifted.
        /// </summary>
        public override void DrawTemp(ThreeJs4Net.LcCanvas2d canvas)
        {
            if (centerPoint != null)
            {
                // Unformatted radius text: a radius of 12.5 shows as "R12.5".
                auxText.TextString = "R" + raduis.ToString();
                auxText.Height = docRt.Document.ActiveDimStyle.TextHeight;
                auxText.Color = docRt.Document.ActiveDimStyle.TextColor;
                auxText.TextStyleName = docRt.Document.ActiveDimStyle.TextStyle;

                Vector2 aPoint, bPoint, txtPoint, foPoint;
                double angle;

                if (textLocation == null)
                {
                    #region 未落在圆弧上时
                    // The live cursor stands in for the step-three pick, so the preview follows
                    // the mouse before any click.
                    var point = PointInputer.InputP;
                    var line = new XLine2d(center, new Vector2(point.X - center.X, point.Y - center.Y));
                    var points = Intersect2d.CircleWithXLine(Circle2d.CreateCR(center, raduis), line);
                    foPoint = point.DistanceTo(points[0]) <= point.DistanceTo(points[1]) ? points[0] : points[1];


                    #region 画折弯
                    var apcPoint = (centerPoint + foPoint) / 2;
                    var bendingAngle = docRt.Document.ActiveDimStyle.BendAngle;
                    // Without a jog no guide lines are drawn, and only the preview text is shown.
                    if (centerPoint == center)//圆心替代点
                    {
                        var dis = point - center;
                        if (dis.Length() > raduis) txtPoint = new Vector2().LerpVectors(center, foPoint, 0.7);
                        else
                            if (dis.Length() < raduis / 3) txtPoint = new Vector2().LerpVectors(center, foPoint, 0.5);
                        else txtPoint = point.Clone();
                        // Radians here, converted to degrees when assigned to the text rotation.
                        angle = (foPoint - center).Angle();
                    }
                    else
                    {
                        var xAC = apcPoint - foPoint;
                        var xunitFarToCenter = (center - foPoint).Normalize();
                        var Pro = xAC.Dot(xunitFarToCenter) * xunitFarToCenter;
                        var xunitFarToPro = Pro.Clone().Normalize();
                        var ortHeight = Math.Sqrt(xAC.LengthSq() - Pro.LengthSq()) / Math.Tan(bendingAngle / 180 * Math.PI);
                        var apcToftLength = ortHeight + Pro.Length();
                        // Same construction as step three. Because bPoint and aPoint are locals,
                        // the preview never writes the stored bend points.
                        bPoint = foPoint + Pro.Normalize() * apcToftLength;
                        aPoint = 2 * apcPoint - bPoint;
                        if ((point - foPoint).Normalize() == (-xunitFarToPro))
                            txtPoint = foPoint + xunitFarToPro * apcToftLength / 2;
                        else if ((point - foPoint).Length() > apcToftLength)
                            txtPoint = bPoint.Clone();
                        else txtPoint = point.Clone();
                        angle = (foPoint - bPoint).Angle();
                        #region 辅助线
                        // Guide lines use the default pen and trace substitute center → jog → far
                        // chord point.
                        var Pen = Constants.defaultPen;
                        canvas.DrawLine(Pen, centerPoint, aPoint);
                        canvas.DrawLine(Pen, aPoint, bPoint);
                        canvas.DrawLine(Pen, bPoint, foPoint);
                        #endregion
                    }

                    auxText.Location = txtPoint;
                    auxText.AlignmentMode = Core.Enums.Alignment.BottomCenter;
                    auxText.Rotation = angle / Math.PI * 180;
                    (auxText.RtAction as ElementAction).Draw(canvas, auxText, Matrix3.Identity);


                    #endregion
                    #endregion
                }
                else
                {
                    #region 落在圆弧上后
                    // Mirrors step four: project the cursor onto the axis, cap at 0.9·lenth and
                    // offset the stored bend points. Only aPoint and bPoint receive the result.
                    var pro = ((PointInputer.InputP - auxCenterPoint).Dot(unitFarToPro)) * unitFarToPro;
                    if (pro.Length() > lenth * 0.9)
                    {
                        aPoint = bendingPoint1 + pro.Clone().Normalize() * lenth * 0.9;
                        bPoint = bendingPoint2 + pro.Clone().Normalize() * lenth * 0.9;
                    }
                    else
                    {
                        aPoint = bendingPoint1 + pro;
                        bPoint = bendingPoint2 + pro;
                    }
                    // Uses the same 5%-of-lenth pull-back rule as step four, so the preview text
                    // lands where the created text will.
                    if ((bPoint - farChordPoint).LengthSq() < (textLocation - farChordPoint).LengthSq())
                    {
                        txtPoint = bPoint - unitFarToPro * lenth * 0.05;
                    }
                    else
                    {
                        txtPoint = textLocation.Clone();
                    }
                    // Text rotation follows the final segment from the shifted jog end to the far
                    // chord point.
                    angle = (farChordPoint - bPoint).Angle();

                    #region 辅助图像
                    var Pen = Constants.defaultPen;
                    canvas.DrawLine(Pen, centerPoint, aPoint);
                    canvas.DrawLine(Pen, aPoint, bPoint);
                    canvas.DrawLine(Pen, bPoint, farChordPoint);
                    #endregion
                    auxText.Location = txtPoint;
                    auxText.AlignmentMode = Core.Enums.Alignment.BottomCenter;
                    auxText.Rotation = angle / Math.PI * 180;
                    (auxText.RtAction as ElementAction).Draw(canvas, auxText, Matrix3.Identity);


                    #endregion
                }

            }
        }
        #endregion

        #region 夹点绘制
        // 获取夹点集
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // Four grips are returned in fixed order: substitute center, jog midpoint, text
            // location and far chord point. Each grip is named after the property it mirrors.
            var dim = element as DimRadialLarge;
            var grips = new List<ControlGrip>();
           var gripA = new ControlGrip()
            {
                Element = dim,
                Name = "CenterPosition",
                Position = dim.CenterPosition,
            };
            grips.Add(gripA);

            var gripB = new ControlGrip()
            {
                Element = dim,
                Name =  "BendingPosition",
                Position = dim.BendingPosition,
            };
            grips.Add(gripB);

            var gripTL = new ControlGrip()
            {
                Element = dim,
                Name = "TextLocation",
                Position = dim.TextLocation,
            };
            grips.Add(gripTL);

            var gripCP = new ControlGrip()
            {
                Element = dim,
                Name = "FarChordPoint",
                Position = dim.FarChordPoint,
            };
            grips.Add(gripCP);
            return grips.ToArray();
        }

        private string _gripName;
        private Vector2 _position;
        private DimRadialLarge _dim;

        /// <summary>
        /// Only records the element and, while the drag is in progress, the latest position and
        /// grip name. No element property is changed in this method.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var dim = element as DimRadialLarge;
            _dim = dim;
            if (!isEnd)
            {
                _position = position;
                _gripName = grip.Name;
            }
        }

        public override void DrawDragGrip(ThreeJs4Net.LcCanvas2d canvas)
        {
        }
        #endregion
        #region 属性观察器

        /// <summary>
        /// 属性观察器
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            // Starts from the base list and removes its ninth entry. The base list needs at least
            // nine entries, or RemoveAt throws ArgumentOutOfRangeException.
            var Observer = base.GetPropertyObservers();
            Observer.RemoveAt(8);
            // The entries edit arrows, center mark, dimension and extension lines, the
            // center-position override, the jog position and the bend angle. The position and
            // angle setters replace only that one property and do not recompute the stored bend
            // points.
            List<PropertyObserver> propertyObservers =new List<PropertyObserver>()
            {
               new PropertyObserver()
                {
                    // Only ArrowType_Start is edited, which is the arrow type Draw passes to
                    // DrawCADArrow.
                    Name = "Arrows",
                    DisplayName = "箭头",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele => new[] { "实心闭合", "建筑标记" },
                    Getter = ele => (ele as LcDim).ArrowType_Start,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).ArrowType_Start = value.ToString();
                    },
                },
                new PropertyObserver()
                {
                    Name = "ArrowsSize",
                    DisplayName = "箭头大小",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).ArrowSize,
                    Setter = (ele, value) =>
                    {
                        // Text that does not parse is ignored silently. A parsed value of zero or
                        // less shows an error box and leaves the size unchanged.
                        if(double.TryParse(value.ToString(),out var r))
                        {
                            if(r>0)
                              (ele as LcDim).ArrowSize = r;
                            else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误",LcMessageBoxButtons.OK,LcMessageBoxIcon.Error);
                        }
                    },
                },
                new PropertyObserver()
                {
                    Name = "CenterMarkType",
                    DisplayName = "圆心标记",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele => (ValueFrom.DimCenterMarkMap.Values).ToArray(),
                    Getter = ele => ValueFrom.DimCenterMarkMap[(ele as LcDim).CenterMarkType],
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).CenterMarkType = ValueFrom.DimCenterMarkMap.FirstOrDefault(c=>c.Value == value.ToString()).Key;
                    },
                },
                new PropertyObserver()
                {
                    Name = "CenterMarkSize",
                    DisplayName = "圆心标记大小",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).CenterMarkSize,
                    Setter = (ele, value) =>
                    {
                        // Uses the same rule as the arrow size: unparseable input is ignored, and
                        // only positive values are stored.
                        if(double.TryParse(value.ToString(),out var s))
                        {
                            if (s > 0)
                                (ele as LcDim).CenterMarkSize = s;
                            else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                        }
                        
                    },
                },
                new PropertyObserver()
                {
                    Name = "LineWeight_DimensionLine",
                    DisplayName = "尺寸线线宽",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).LineWeight_DimensionLine,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).LineWeight_DimensionLine = value.ToString();
                    },
                },
                new PropertyObserver()
                {
                    Name = "IsHide_Dimension1",
                    DisplayName = "尺寸线",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source =ele => ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_Dimension1 ? "关" : "开",
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).IsHide_Dimension1 = value?.ToString() == "关" ? true : false;
                    },
                },
                new PropertyObserver()
                {
                    Name = "Color_DimensionLine",
                    DisplayName = "尺寸线颜色",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                    Getter = ele => ValueFrom.ColorList.FirstOrDefault(c => c.Value == (ele as LcDim).Color_DimensionLine).Key,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).Color_DimensionLine = ValueFrom.ColorList[(string)value];
                    },
                },
                new PropertyObserver()
                {
                    Name = "LineType_DimensionLine",
                    DisplayName = "尺寸线的线型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source =ele => Linetypes,
                    Getter = ele => (ele as LcDim).LineType_DimensionLine,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).LineType_DimensionLine = value.ToString();
                    },
                },
                new PropertyObserver()
                {
                    Name = "CenterPositionX",
                    DisplayName = "中心位置替代 X",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as DimRadialLarge).CenterPosition.X,
                    Setter = (ele, value) =>
                    {
                        (ele as DimRadialLarge).CenterPosition = new Vector2(Convert.ToDouble(value), (ele as DimRadialLarge).CenterPosition.Y);
                    },
                },
                  new PropertyObserver()
                {
                    Name = "CenterPositionY",
                    DisplayName = "中心位置替代 Y",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as DimRadialLarge).CenterPosition.Y,
                    Setter = (ele, value) =>
                    {
                        (ele as DimRadialLarge).CenterPosition = new Vector2((ele as DimRadialLarge).CenterPosition.X, Convert.ToDouble(value));
                    },
                },
                    new PropertyObserver()
                {
                    Name = "BendingPositionX",
                    DisplayName = "折弯位置 X",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as DimRadialLarge).BendingPosition.X,
                    Setter = (ele, value) =>
                    {
                        (ele as DimRadialLarge).BendingPosition = new Vector2(Convert.ToDouble(value), (ele as DimRadialLarge).BendingPosition.Y);
                    },
                },
                  new PropertyObserver()
                {
                    Name = "BendingPositionY",
                    DisplayName = "折弯位置 Y",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as DimRadialLarge).BendingPosition.Y,
                    Setter = (ele, value) =>
                    {
                        (ele as DimRadialLarge).BendingPosition = new Vector2((ele as DimRadialLarge).BendingPosition.X, Convert.ToDouble(value));
                    },
                },

                new PropertyObserver()
                {
                    Name = "IsHide_ExtensionLine",
                    DisplayName = "尺寸界线",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source =ele => ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_ExtensionLine1 ? "关" : "开",
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).IsHide_ExtensionLine1 = value.ToString() == "关" ? true : false;
                    },
                },
                new PropertyObserver()
                {
                    Name = "BendAngle",
                    DisplayName = "折弯角度",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as DimRadialLarge).BendAngle,
                    Setter = (ele, value) =>
                    {
                        (ele as DimRadialLarge).BendAngle = Convert.ToDouble(value);
                    },
                },
                 new PropertyObserver()
                {
                    Name = "Color_ExtensionLine",
                    DisplayName = "尺寸界线颜色",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                    Getter = ele => ValueFrom.ColorList.FirstOrDefault(c => c.Value == (ele as LcDim).Color_ExtensionLine).Key,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).Color_ExtensionLine = ValueFrom.ColorList[(string)value];
                    },
                },
                new PropertyObserver()
                {
                    Name = "LineWeight_ExtensionLine",
                    DisplayName = "尺寸界线宽度",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).LineWeight_ExtensionLine,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).LineWeight_ExtensionLine = value.ToString();
                    },
                },
                new PropertyObserver()
                {
                    Name = "LineType_ExtensionLine",
                    DisplayName = "尺寸界线类型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source =ele => Linetypes,
                    Getter = ele => (ele as LcDim).LineType_ExtensionLine1,
                    Setter = (ele, value) =>
                    {
                        (ele as LcDim).LineType_ExtensionLine1 = value.ToString();
                    },
                },
                new PropertyObserver()
                {
                    Name = "ExceedingLength_ExtensionLine",
                    DisplayName = "尺寸界线范围",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).ExceedingLength_ExtensionLine,
                    Setter = (ele, value) =>
                    {
                        // Only a positive parsed value replaces the extension-line exceeding
                        // length; otherwise an error box is shown.
                        if(double.TryParse(value.ToString(), out var r))
                        {
                            if(r>0)
                                (ele as LcDim).ExceedingLength_ExtensionLine = r;
                            else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                        }
                    },
                },
                new PropertyObserver()
                {
                    Name = "OffsetLength_ExtensionLine",
                    DisplayName = "尺寸界线偏移",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = ele => (ele as LcDim).OffsetLength_ExtensionLine,
                    Setter = (ele, value) =>
                    {
                        // Only a positive parsed value replaces the offset; otherwise an error box
                        // is shown.
                        if(double.TryParse(value.ToString(), out var r))
                        {
                            if(r>0)
                                (ele as LcDim).OffsetLength_ExtensionLine = r;
                            else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error);
                        }
                    },
                }
            };
            // The new entries go in at index 2, after the first two remaining base entries, so the
            // base list must still hold at least two after the removal.
            Observer.InsertRange(2, propertyObservers);
            return Observer;
        }


        #endregion



    }
}
