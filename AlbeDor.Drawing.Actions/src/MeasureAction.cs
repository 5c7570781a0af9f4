/*
 * Runs an interactive MEASURE command that lets the user measure a distance, a radius, an angle or
 * an enclosed area and shows the result as a temporary overlay. ExecCreate is an asynchronous loop
 * that moves between the entries of CreateMethods. For each step it awaits point or element input
 * and stores the picked geometry and computed values in instance fields. DrawTrans reads those
 * same fields and the live cursor position to draw lines and labels chosen by drawType, so the
 * fields must be filled before drawType switches to a mode. The area mode collects polygon
 * vertices and sums trapezoids for area and perimeter, and also asks the hatch boundary tools for
 * a closed loop around its first point, built from curves on the active layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlbeDor.Runtime;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using ThreeJs4Net;

using Box2 = AlbeDor.MathLib.Box2;
using Vector2 = AlbeDor.MathLib.Vector2;
using Color = AlbeDor.MathLib.Color;
using AlbeDor.Core.Elements;
using Math = System.Math;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Measurement command action; docEditor, docRt and vportRt used below are not declared in this
    /// class and come through the ViewPortRtAction base, while ITransformDrawer is what exposes
    /// DrawTrans for the overlay.
    /// </summary>
    public class MeasureAction : ViewPortRtAction, ITransformDrawer
    {
        /// <summary>
        /// Command keyword for this action; it is a public static field, not a constant.
        /// </summary>
        public static String CommandName = "MEASURE";
        /// <summary>
        /// The step tables that drive ExecCreate. Order matters: ExecCreate addresses entries by
        /// index, with 0 navigation, 1 distance, 2 radius, 3 angle and 4 area, and GetMethod falls
        /// back to index 0. Each step's Options string is the prompt passed to the inputer, and the
        /// letters in brackets (L, R, A, E, and G in the area prompt) are the options ExecCreate
        /// checks for.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
            new LcCreateMethod() {
                // Navigation step: a typed option picks a mode, while a clicked point switches to
                // distance measuring.
                Name = "NAVIGATE",
                Description="导航",
                Steps= new LcCreateStep[] {
                    new LcCreateStep() { Name = "Step0", Options="NAVIGATE 指定测量方式[距离(L) 半径(R) 角度(A) 面积(E)]:"},
                }
            },
            new LcCreateMethod() {
                Name = "DISTANCE",
                Description="距离",
                Steps= new LcCreateStep[] {
                    new LcCreateStep() { Name="Step0", Options="DISTANCE 指定第一个点:"},
                    new LcCreateStep() { Name="Step1", Options="DISTANCE 指定第二个点:"}
                }
            },
            new LcCreateMethod() {
                Name = "RADIUS",
                Description="半径",
                Steps= new LcCreateStep[] {
                    new LcCreateStep() { Name="Step0", Options="RADIUS 选择圆或圆弧:"},
                }
            },
            new LcCreateMethod() {
                Name = "ANGLE",
                Description="角度",
                Steps= new LcCreateStep[] {
                    new LcCreateStep() { Name="Step0", Options="ANGLE 选择圆弧、圆、直线:"},
                    new LcCreateStep() { Name="Step1", Options="ANGLE 指定角的第二个端点:"}
                }
            },
            new LcCreateMethod() {
                Name = "AREA",
                Description="面积",
                Steps= new LcCreateStep[] {
                    new LcCreateStep() { Name="Step0", Options="AREA 指定一个点:"},
                    new LcCreateStep() { Name="Step1", Options="AREA 指定下一个点，输入(G)结束:"}
                }
            }
        };


        /// <summary>
        /// Selects which overlay DrawTrans renders; None draws nothing and is set whenever
        /// navigation picks a new mode, so the previous result disappears before the new one is
        /// ready.
        /// </summary>
        enum MeasureDrawType
        {
            None,
            Distance,
            Radius,
            Angle,
            Area
        }

        /// <summary>
        /// Point inputer created in ExecCreate and shared with DrawTrans, which reads its InputP as
        /// the live cursor position; it stays null until ExecCreate runs, hence the
        /// null-conditional read there.
        /// </summary>
        PointInputer PointInputer { get; set; }

        /// <summary>
        /// Geometry picked or derived by the current mode. Distance uses StartPoint and EndPoint;
        /// Radius uses StartPoint as the center and EndPoint on the curve; Angle uses CenterPoint
        /// as the vertex, StartPoint and EndPoint as the arm ends and MidPoint for the label;
        /// LinePoint1 to LinePoint4 hold the two picked lines' endpoints while the angle between
        /// lines is computed.
        /// </summary>
        private Vector2 StartPoint, EndPoint, CenterPoint, MidPoint, LinePoint1,LinePoint2,LinePoint3,LinePoint4;
        /// <summary>
        /// Vertices of the area polygon in click order; ResetArea recreates the list, and drawType
        /// only becomes Area after that call, so DrawArea never sees it unset.
        /// </summary>
        private List<Vector2> AreaPoints;
        /// <summary>
        /// Y reference for the trapezoid sum in CalcSubArea; set to the first area point's Y, or
        /// left at 0 when the area mode starts without a point.
        /// </summary>
        double BaseY = 0;
        /// <summary>
        /// Set once the user types G in the area mode; DrawArea then closes the polygon and shows
        /// area and perimeter instead of following the cursor.
        /// </summary>
        bool AreaDone = false;
        int index = 0;
        /// <summary>
        /// Closed loops found around the first area point by SeletcBounaryFromPointUsingHatchTools;
        /// the field is replaced only when that search reports a non-zero count.
        /// </summary>
        BoundaryLoops BoundaryLoops = new BoundaryLoops();

        /// <summary>
        /// Results shown by the overlays. Angle is in radians; Radius doubles as a flag in angle
        /// mode and is set to -1 when the first pick is a line; Distance is -1 while the second
        /// distance point is awaited.
        /// </summary>
        double Angle, Radius, Distance, Area, Circumference;
        /// <summary>
        /// Set at the start of ExecCreate to the navigation entry's name; the loop itself tracks
        /// its state in curMethod.
        /// </summary>
        string _methodName = null;

        /// <summary>
        /// Starts as None, so DrawTrans draws nothing until a measurement begins.
        /// </summary>
        MeasureDrawType drawType = MeasureDrawType.None;

        static MeasureAction()
        {
        }
        internal static void Initilize()
        {
        }
        public MeasureAction()
        {
        }
        /// <summary>
        /// Binds the action to a document editor; the inputers built in ExecCreate take docEditor
        /// from the base.
        /// </summary>
        public MeasureAction(IDocumentEditor docEditor)
            : base(docEditor)
        {
        }

        /// <summary>
        /// Looks up a CreateMethods entry by exact, case-sensitive name. Null or an unknown name
        /// yields the navigation entry, so "RADIUS" returns index 2 while "radius" returns
        /// NAVIGATE.
        /// </summary>
        LcCreateMethod GetMethod(string method)
        {
            if (method == null)
            {
                return CreateMethods[0];
            }
            else
            {
                var point = CreateMethods.FirstOrDefault(m => m.Name == method);
                if (point == null)
                {
                    return CreateMethods[0];
                }
                return point;
            }
        }

        /// <summary>
        /// Runs the whole command as a state loop over curMethod. Each pass handles one method,
        /// awaits its inputs, fills the shared fields and sets drawType, and most passes return to
        /// navigation so a new measurement can be chosen while the last result stays drawn. When an
        /// inputer reports cancellation the method calls Cancel and returns at once, skipping
        /// EndAction; a null input result calls Cancel and breaks out of the loop, after which
        /// EndAction runs. Being async void, it cannot be awaited by callers.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // The command name is set and the action started before any input is requested.
            currExcuteName = "Measure";
            StartAction();//开启命令

            // The loop always starts at navigation.
            LcCreateMethod curMethod = CreateMethods[0];
            _methodName = curMethod.Name;
            Console.WriteLine(_methodName);

            // These inputers are created once and reused on every pass: ElementInputerOnce returns
            // a picked element in ValueX with the pick position in Extent, and PointInputer
            // returns points in ValueX or typed options in Option.
            var ElementAndPointInputer = new ElementInputerOnce(docEditor);
            var ElementInputer = new ElementSetInputer(docEditor);
            PointInputer = new PointInputer(docEditor);

            while (curMethod != null)
            {
                // Distance mode: the first point starts a rubber-band line to the cursor and the
                // second point fixes the result.
                if (curMethod.Name == CreateMethods[1].Name)//两点、距离
                {
                    curMethod = CreateMethods[1];

                    var step0 = curMethod.Steps[0];
                    // Dynamic input is switched to coordinate entry before each point prompt.
                    PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    InputResult result = await PointInputer.Execute(step0.Options, false);
                    if (PointInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result == null)
                    {
                        Cancel();
                        break;
                    }
                    if (result.ValueX == null)
                    {
                        // With no first point the command goes back to navigation, and an
                        // earlier result stays on the canvas.
                        curMethod = CreateMethods[0];
                        continue;
                    }
                    else
                    {
                        // The value -1 tells DrawDistance to draw from StartPoint to the cursor
                        // and hide the label until the second point sets a real distance.
                        Distance = -1;
                        this.StartPoint = (Vector2)result.ValueX;
                    }

                    // Set after StartPoint so the first redraw already has a start for the rubber
                    // band.
                    drawType = MeasureDrawType.Distance;

                    var step1 = curMethod.Steps[1];
                    PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    InputResult result1 = await PointInputer.Execute(step1.Options, false);

                    if (PointInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result1 == null)
                    {
                        Cancel();
                        break;
                    }
                    // No second point: without an option the command returns to navigation, while
                    // any typed option moves to radius mode. StartPoint and Distance -1 stay, so
                    // the rubber band keeps following the cursor until drawType changes.
                    if (result1.ValueX == null)
                    {
                        if (result1.Option == null)
                        {
                            curMethod = CreateMethods[0];
                        }
                        else
                        {
                            curMethod = CreateMethods[2];
                        }
                    }
                    else
                    {
                        this.EndPoint = (Vector2)result1.ValueX;
                        // Example: StartPoint (0,0) and EndPoint (3,4) give Distance 5, labelled
                        // 5.00 at the midpoint (1.5,2).
                        Distance = Vector2.Distance(this.StartPoint,this.EndPoint);
                        curMethod = CreateMethods[0];
                    }
                }
                else if (curMethod.Name == CreateMethods[2].Name)//半径
                {
                    // Radius mode: the prompt repeats until an element is picked, and a pick that
                    // returns no element loops again.
                    curMethod = CreateMethods[2];
                    var step0 = curMethod.Steps[0];

                    InputResult result1 = null;
                    LcElement ele = null;
                    while (true)
                    {
                        ElementAndPointInputer.InputSystem.DynamicInput.SetInputUnState();
                        result1 = await ElementAndPointInputer.Execute(step0.Options);
                        if (ElementAndPointInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result1 == null)
                        {
                            break;
                        }
                        ele = result1.ValueX as LcElement;
                        if (ele != null)
                        {
                            break;
                        }
                    }
                    // A null result means the input ended, so the command is cancelled and the
                    // outer loop is left.
                    if (result1 == null)
                    {
                        Cancel();
                        break;
                    }

                    // Only arcs and circles produce a result; any other element leaves drawType as
                    // it was (None after navigation) and returns to navigation.
                    if (ele is LcArc || ele is LcCircle)
                    {
                        // Extent carries the pick position; EndPoint is that position projected
                        // onto the curve along the ray from the center. Example: center (0,0),
                        // radius 5 and pick (6,8) give direction (0.6,0.8) and EndPoint (3,4). For
                        // an arc the projection uses its full circle, so it can land outside the
                        // arc's span.
                        Vector2 point = (Vector2)result1.Extent;
                        if (ele is LcArc)
                        {
                            LcArc arc = ele as LcArc;
                            this.StartPoint = arc.Center;
                            this.Radius = arc.Radius;
                            this.EndPoint = arc.Center + (point - arc.Center).Normalize() * this.Radius;
                        }
                        else if (ele is LcCircle)
                        {
                            LcCircle circle = ele as LcCircle;
                            this.StartPoint = circle.Center;
                            this.Radius = circle.Radius;
                            this.EndPoint = circle.Center + (point - circle.Center).Normalize() * this.Radius;
                        }
                        drawType = MeasureDrawType.Radius;
                    }
                    curMethod = CreateMethods[0];
                }
                else if (curMethod.Name == CreateMethods[3].Name)//角度
                {
                    // Angle mode: an arc gives its swept angle directly, a circle needs a second
                    // point on it, and a line needs a second line, with the angle measured at
                    // their intersection.
                    curMethod = CreateMethods[3];
                    var step0 = curMethod.Steps[0];

                    LcElement ele = null;
                    // Repeats until the pick is an arc, circle or line; StartPoint keeps the pick
                    // position, which in the circle case becomes the first arm's end.
                    while (true)
                    {
                        InputResult result1 = await ElementAndPointInputer.Execute(step0.Options);
                        if (ElementAndPointInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result1 == null)
                        {
                            ele = null;
                            break;
                        }
                        if (result1.ValueX != null)
                        {
                            ele = (LcElement)result1.ValueX;
                            this.StartPoint = (Vector2)result1.Extent;
                            if (ele is LcArc || ele is LcCircle || ele is LcLine)
                            {
                                break;
                            }
                        }
                    }
                    if (ele == null)
                    {
                        Cancel();
                        break;
                    }

                    if (ele is LcArc)
                    {
                        LcArc arc = ele as LcArc;
                        this.CenterPoint = arc.Center;
                        Radius = arc.Radius;
                        // Swept angle from start to end angle, wrapped into [0, 2π). Example:
                        // StartAngle 300° and EndAngle 60° give -240°, plus 360° is 120°.
                        Angle = arc.EndAngle - arc.StartAngle;
                        if (Angle < 0)
                        {
                            Angle += Math.PI * 2;
                        }
                        // The arm ends come from the arc's own endpoints and the label sits at its
                        // midpoint, so no second pick is needed; continue skips the second step.
                        this.StartPoint = arc.Startp;
                        this.EndPoint = arc.Endp;
                        this.MidPoint = arc.Midp;

                        drawType = MeasureDrawType.Angle;
                        curMethod = CreateMethods[0];
                        continue;
                    }
                    else if (ele is LcCircle)
                    {
                        LcCircle circle = ele as LcCircle;
                        this.CenterPoint = circle.Center;
                        this.Radius = circle.Radius;
                    }
                    else
                    {
                        LcLine line = ele as LcLine;
                        // -1 marks the line case both for the second pick loop and for the branch
                        // after it; a circle leaves Radius positive.
                        this.Radius = -1;
                        this.LinePoint1 = line.Start;
                        this.LinePoint2 = line.End;
                    }

                    var step1 = curMethod.Steps[1];
                    LcElement ele2 = null;
                    // With a circle any picked element is accepted and only its pick position is
                    // used; with a line the loop repeats until another line is picked.
                    while (true)
                    {
                        InputResult result2 = await ElementAndPointInputer.Execute(step1.Options);
                        if (ElementAndPointInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result2 == null)
                        {
                            ele2 = null;
                            break;
                        }
                        if (result2.ValueX != null)
                        {
                            ele2 = (LcElement)result2.ValueX;
                            this.EndPoint = (Vector2)result2.Extent;
                            if (Radius > 0 || ele2 is LcLine)
                            {
                                break;
                            }
                        }
                    }
                    if (ele2 == null)
                    {
                        Cancel();
                        break;
                    }

                    // Circle case: EndPoint is snapped onto the circle along the second pick's
                    // direction, while StartPoint keeps the first pick position unchanged.
                    if (Radius > 0)
                    {
                        Vector2 point1 = this.StartPoint - this.CenterPoint;
                        Vector2 point2 = this.EndPoint - this.CenterPoint;

                        this.EndPoint = Vector2.Polar(this.CenterPoint, Radius, point2.Angle());

                        // The raw difference of polar angles is folded into [0, π], so the label
                        // shows the smaller angle between the arms. Example: arms at 350° and 10°
                        // give -340°, plus 360° is 20°; arms at 10° and 250° give 240°, folded to
                        // 120°.
                        double angle = point2.Angle() - point1.Angle();
                        this.Angle = angle;
                        if (this.Angle < 0)
                        {
                            this.Angle += Math.PI * 2;
                        }
                        if (this.Angle > Math.PI)
                        {
                            this.Angle = Math.PI * 2 - this.Angle;
                        }
                        // MidPoint rotates StartPoint about the center by half of the raw,
                        // unfolded difference, not by half of Angle.
                        this.MidPoint = Vector2.RotateInRadian(this.StartPoint, this.CenterPoint, angle / 2);

                        drawType = MeasureDrawType.Angle;
                    }
                    else
                    {
                        LcLine line = ele2 as LcLine;

                        this.LinePoint3 = line.Start;
                        this.LinePoint4 = line.End;

                        // Slopes of both lines; when they agree within double.Epsilon the lines
                        // count as parallel and the command returns to navigation with drawType
                        // still None, so nothing is drawn.
                        var k1 = (this.LinePoint1.Y - this.LinePoint2.Y) / (this.LinePoint1.X - this.LinePoint2.X);
                        var k2 = (this.LinePoint3.Y - this.LinePoint4.Y) / (this.LinePoint3.X - this.LinePoint4.X);
                        if (Math.Abs(k1 - k2) < double.Epsilon)
                        {
                            curMethod = CreateMethods[0];
                            continue;
                        }

                        // The vertex is the intersection of the two infinite lines, and each arm
                        // uses the endpoint of its line nearer to that vertex. Example: lines
                        // (0,0)-(2,2) and (0,2)-(2,0) meet at (1,1); every endpoint lies √2 away,
                        // so the ties pick LinePoint1 and LinePoint3.
                        CenterPoint = GetIntersectionOfTwoLines(LinePoint1, LinePoint2, LinePoint3, LinePoint4);
                        var L1S1Distance = Vector2.Distance(CenterPoint, LinePoint1);
                        var L1S2Distance = Vector2.Distance(CenterPoint, LinePoint2);
                        StartPoint = L1S1Distance > L1S2Distance ? LinePoint2 : LinePoint1;

                        double L2S1Distance = Vector2.Distance(CenterPoint, LinePoint3);
                        double L2S2Distance = Vector2.Distance(CenterPoint, LinePoint4);
                        EndPoint = L2S1Distance > L2S2Distance ? LinePoint4 : LinePoint3;

                        Vector2 point1 = this.StartPoint - this.CenterPoint;

                        // The angle is folded into [0, π] exactly as in the circle case.
                        double angle = (this.EndPoint - this.CenterPoint).Angle() - point1.Angle();
                        this.Angle = angle;
                        if (this.Angle < 0)
                        {
                            this.Angle += Math.PI * 2;
                        }
                        if (this.Angle > Math.PI)
                        {
                            this.Angle = Math.PI * 2 - this.Angle;
                        }
                        this.MidPoint = Vector2.RotateInRadian(this.StartPoint, this.CenterPoint, angle / 2);

                        drawType = MeasureDrawType.Angle;
                    }
                    curMethod = CreateMethods[0];
                }
                else if (curMethod.Name == CreateMethods[4].Name)//面积
                {
                    // Area mode: a first point resets the polygon, becomes its first vertex and
                    // BaseY, and seeds a hatch boundary search; later points are appended until G
                    // is typed.
                    curMethod = CreateMethods[4];
                    var step0 = curMethod.Steps[0];
                    InputResult result1=await PointInputer.Execute(step0.Options, false);

                    if (PointInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result1 == null)
                    {
                        Cancel();
                        break;
                    }
                    if (result1.ValueX != null)
                    {
                        ResetArea();
                        Vector2 point = (Vector2)result1.ValueX;
                        AreaPoints.Add(point);
                        BaseY = point.Y;
                        drawType = MeasureDrawType.Area;

                        // Looks for a closed boundary around the first point among active-layer
                        // curves; when one is found, its area and perimeter are computed into the
                        // locals here.
                        if(SeletcBounaryFromPointUsingHatchTools(point)){
                            //计算面积
                            double area, perimeter;
                            CalAreaFromBoundary(out area, out perimeter);
                        }
                    }
                    else
                    {
                        // With no first point the polygon starts empty and later clicks build it,
                        // while BaseY stays 0.
                        ResetArea();
                        drawType = MeasureDrawType.Area;
                    }

                    var step1 = curMethod.Steps[1];

                    // Each click appends a vertex and the overlay redraws from AreaPoints; options
                    // other than G are ignored and the prompt repeats. A null result cancels and
                    // clears curMethod so the outer loop ends.
                    while (true)
                    {
                        InputResult result2 = await PointInputer.Execute(step1.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result2 == null)
                        {
                            Cancel();
                            curMethod = null;
                            break;
                        }
                        if (result2.ValueX == null)
                        {
                            if (result2.Option != null)
                            {
                                if (result2.Option.ToUpper() == "G")
                                {
                                    // G closes the polygon, so DrawArea computes and labels area
                                    // and perimeter on every redraw; the polygon stays drawn after
                                    // returning to navigation until a new mode is picked.
                                    AreaDone = true;
                                    curMethod = CreateMethods[0];
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Vector2 point = (Vector2)result2.ValueX;
                            AreaPoints.Add(point);
                        }
                    }
                }
                else//导航
                {
                    // Navigation: L, R, A or E in any case choose a mode and clear the previous
                    // overlay, and any other option keeps curMethod at navigation so the prompt
                    // repeats. A clicked point goes to distance mode, which then asks for its
                    // first point again.
                    curMethod = CreateMethods[0];
                    var step0 = curMethod.Steps[0];
                    PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                    var result = await PointInputer.Execute(step0.Options, false);
                    if (PointInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    else if (result == null)
                    {
                        Cancel();
                        break;
                    }
                    else if (result.ValueX == null)
                    {
                        if (result.Option != null)
                        {
                            if (result.Option.ToUpper() == "L")//直线
                            {
                                drawType = MeasureDrawType.None;
                                curMethod = CreateMethods[1];
                            }
                            else if (result.Option.ToUpper() == "R")//半径
                            {
                                drawType = MeasureDrawType.None;
                                curMethod = CreateMethods[2];
                            }
                            else if (result.Option.ToUpper() == "A")//角度
                            {
                                drawType = MeasureDrawType.None;
                                curMethod = CreateMethods[3];
                            }
                            else if (result.Option.ToUpper() == "E")//面积
                            {
                                drawType = MeasureDrawType.None;
                                curMethod = CreateMethods[4];
                            }
                        }
                    }
                    else
                    {
                        curMethod = CreateMethods[1];
                    }
                }
            }

            // Reached only when the loop breaks or ends; the cancellation paths return earlier.
            EndAction();
        }

        /// <summary>
        /// Draws the overlay for the current drawType from the shared fields and the live cursor
        /// position, and always returns null.
        /// </summary>
        public virtual Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            // mp is null until ExecCreate creates PointInputer; the distance and area overlays
            // pass it on as a line end.
            Vector2 mp = PointInputer?.InputP;
            if (drawType == MeasureDrawType.Distance)
            {
                DrawDistance(canvas, mp);
            }
            else if (drawType == MeasureDrawType.Radius)
            {
                DrawRadius(canvas);
            }
            else if (drawType == MeasureDrawType.Angle)
            {
                DrawAngle(canvas);
            }
            else if (drawType == MeasureDrawType.Area)
            {
                DrawArea(canvas, mp);
            }
            return null;
        }

        public void DrawCache(LcCanvas2d canvas)
        {

        }
        public bool NeedUpdateCache { get; set; }

        #region DrawCache2d
        private void DrawAuxLine(LcCanvas2d canvas, Vector2 p0, Vector2 p1)
        {
            canvas.DrawLine(Constants.AuxOrangePaint, p0, p1);
        }
        #endregion

        /// <summary>
        /// While Distance is not positive (the -1 set after the first pick) the line runs to the
        /// cursor and no label is drawn; once it is set, the line is fixed and labelled with two
        /// decimals at its midpoint. Coincident points give Distance 0, so the line keeps following
        /// the cursor.
        /// </summary>
        private void DrawDistance(LcCanvas2d canvas, Vector2 mp)
        {
            Vector2 p0 = StartPoint;
            Vector2 p1 = mp;
            if (Distance > 0)
            {
                p1 = EndPoint;
            }
            canvas.DrawLine(Constants.auxElementPen, p0, p1);
            if (Distance > 0)
            {
                var text = Distance.ToString("0.00");

                Vector2 pos = (p0 + p1) / 2;
                // Each overlay builds this same fixed white label style.
                LcTextPaint paint = new LcTextPaint
                {
                    Color = new Color(0xffffff),
                    Size = 100,
                    WordSpace = 5,
                    Position = pos,
                    Rotation = 0,
                    Oblique = 0f,
                    WidthFactor = 20,
                    Backward = false,
                    UpsideDown = false,
                    FontName = "仿宋",
                    FontName2 = "仿宋"
                };
                canvas.DrawText2(paint, text, new Matrix3());
            }
        }

        /// <summary>
        /// Line from the center to the projected point, labelled with the radius at its midpoint;
        /// Radius uses default ToString formatting, unlike the two-decimal labels elsewhere.
        /// </summary>
        private void DrawRadius(LcCanvas2d canvas)
        {
            Vector2 pos = (EndPoint + StartPoint) / 2;
            LcTextPaint paint = new LcTextPaint
            {
                Color = new Color(0xffffff),
                Size = 100,
                WordSpace = 5,
                Position = pos,
                Rotation = 0,
                Oblique = 0f,
                WidthFactor = 20,
                Backward = false,
                UpsideDown = false,
                FontName = "仿宋",
                FontName2 = "仿宋"
            };
            var str = Radius.ToString();
            canvas.DrawLine(Constants.AuxGrayPaint, StartPoint, EndPoint);
            canvas.DrawText2(paint, str, new Matrix3());
        }

        /// <summary>
        /// Converts Angle from radians to degrees for the label, so π/3 becomes 60.00, and draws
        /// both arms from CenterPoint with the label at MidPoint.
        /// </summary>
        private void DrawAngle(LcCanvas2d canvas)
        {
            var text = (Angle * 180 / Math.PI).ToString("0.00");

            Vector2 pos = MidPoint;
            LcTextPaint paint = new LcTextPaint
            {
                Color = new Color(0xffffff),
                Size = 100,
                WordSpace = 5,
                Position = pos,
                Rotation = 0,
                Oblique = 0f,
                WidthFactor = 20,
                Backward = false,
                UpsideDown = false,
                FontName = "仿宋",
                FontName2 = "仿宋"
            };
            canvas.DrawLine(Constants.AuxGrayPaint, CenterPoint, StartPoint);
            canvas.DrawLine(Constants.AuxGrayPaint, CenterPoint, EndPoint);
            
            canvas.DrawText2(paint, text, new Matrix3());
        }

        /// <summary>
        /// Draws the polygon in progress. One vertex gives a line to the cursor, and two give a
        /// triangle through the cursor. With more, each edge is drawn plus either a rubber band
        /// from the first and last vertices to the cursor or, after G, the closing edge and the
        /// label. Area is recomputed on every draw once done.
        /// </summary>
        private void DrawArea(LcCanvas2d canvas, Vector2 mp)
        {
            if (AreaPoints.Count() < 1)
            {
                index = AreaPoints.Count();
                return;
            }
            if (AreaPoints.Count() == 1)
            {
                canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(0), mp);
                return;
            }
            if (AreaPoints.Count() == 2)
            {
                canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(0), mp);
                canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(1), mp);

                canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(0), AreaPoints.ElementAt(1));
                return;
            }

            // lindex is the last vertex: edges i to i+1 are drawn for earlier indices, and at the
            // last vertex the polygon either closes to the first or connects to the cursor.
            int lindex = AreaPoints.Count() - 1;
            for (int i = 0; i < AreaPoints.Count(); ++i)
            {
                if (i == lindex)
                {
                    if (AreaDone)
                    {
                        canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(0), AreaPoints.ElementAt(i));
                        CalculateArea();
                        // Label at the first vertex; a 2 by 2 square reads 面积:4.00, 周长:8.00.
                        string str = "面积:" + Area.ToString("0.00") + ", 周长:" + Circumference.ToString("0.00");
                        Vector2 pos = AreaPoints.ElementAt(0);
                        LcTextPaint paint = new LcTextPaint
                        {
                            Color = new Color(0xffffff),
                            Size = 100,
                            WordSpace = 5,
                            Position = pos,
                            Rotation = 0,
                            Oblique = 0f,
                            WidthFactor = 20,
                            Backward = false,
                            UpsideDown = false,
                            FontName = "仿宋",
                            FontName2 = "仿宋"
                        };
                        canvas.DrawText2(paint, str, new Matrix3());
                    }
                    else
                    {
                        canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(0), mp);
                        canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(i), mp);
                    }

                }
                else
                {
                    canvas.DrawLine(Constants.auxElementPen, AreaPoints.ElementAt(i + 1), AreaPoints.ElementAt(i));
                }
            }
        }

        /// <summary>
        /// 计算两个直线的夹角
        /// line1start，line1end组成直线1，
        /// line2start，line2end组成直线2
        /// </summary>
        public double GetDegreesByTwoLine(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            // Angle between the two direction vectors from their dot product divided by both
            // lengths, through Acos, in degrees within [0, 180]. Direction matters: (1,0) against
            // (0,1) gives 90, and (1,0) against (-1,0) gives 180. A zero-length line makes the
            // division 0/0, giving NaN.
            double x1 = line1start.X;
            double y1 = line1start.Y;
            double x2 = line1End.X;
            double y2 = line1End.Y;
            double x3 = line2start.X;
            double y3 = line2start.Y;
            double x4 = line2End.X;
            double y4 = line2End.Y;

            double ex = x2 - x1;
            double ey = y2 - y1;
            double wy = y4 - y3;
            double wx = x4 - x3;
            double cos = ex * wx + ey * wy;
            double lenE = Math.Sqrt(ex * ex + ey * ey);
            double lenW = Math.Sqrt(wx * wx + wy * wy);
            double result = Math.Acos(cos / (lenE * lenW));
            result = (result * 180) / Math.PI;
            return result;

        }

        /// <summary>
        /// 求两条直线的交点
        /// line1start和line1End组成直线1，
        /// line2start和line2End组成直线2，
        /// </summary>
        public Vector2 GetIntersectionOfTwoLines(Vector2 line1start, Vector2 line1End, Vector2 line2start, Vector2 line2End)
        {
            // Intersection of the two infinite lines by the determinant formula; the shared
            // denominator is zero for parallel lines, which gives infinite or NaN coordinates.
            double x1 = line1start.X;
            double y1 = line1start.Y;
            double x2 = line1End.X;
            double y2 = line1End.Y;
            double x3 = line2start.X;
            double y3 = line2start.Y;
            double x4 = line2End.X;
            double y4 = line2End.Y;
            // Example: (0,0)-(2,2) and (0,2)-(2,0) give denominator -8 and both numerators -8, so
            // the result is (1,1).
            double px = ((x1 * y2 - y1 * x2) * (x3 - x4) - (x1 - x2) * (x3 * y4 - y3 * x4)) / ((x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4));
            double py = ((x1 * y2 - y1 * x2) * (y3 - y4) - (y1 - y2) * (x3 * y4 - y3 * x4)) / ((x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4));
            return new Vector2(px, py);
        }

        /// <summary>
        /// Trapezoid sum over the closed polygon: each edge adds dx times the summed heights above
        /// BaseY, and fewer than three vertices leave both results at 0. Example:
        /// (0,0),(2,0),(2,2),(0,2) with BaseY 0 sums to -8, so Area is 4 and Circumference 8.
        /// </summary>
        void CalculateArea()
        {
            Area = 0;
            Circumference = 0;

            if (AreaPoints.Count() < 3)
            {
                return;
            }

            Vector2 previousPoint = AreaPoints.ElementAt(0);
            for (int i = 0; i < AreaPoints.Count(); i++)
            {
                // (i + 1) % Count makes the final pass use the closing edge from the last vertex
                // back to the first.
                Vector2 currentPoint = AreaPoints.ElementAt((i + 1) % AreaPoints.Count());

                Area += CalcSubArea(previousPoint, currentPoint);
                Circumference += previousPoint.DistanceTo(currentPoint);

                previousPoint = currentPoint;
            }

            Area = 0.5 * Math.Abs(Area);
        }
        /// <summary>
        /// Twice the signed trapezoid area between an edge and the line y = BaseY. Because the dx
        /// values of a closed loop sum to zero, the BaseY terms cancel in the total.
        /// </summary>
        private double CalcSubArea(Vector2 p1, Vector2 p2)
        {
            double dx = p2.X - p1.X;
            double baseY = BaseY;
            double p1y = p1.Y;
            double p2y = p2.Y;
            double dy = (p1y - baseY) + (p2y - baseY);
            return dx * dy;
        }

        /// <summary>
        /// Starts a fresh polygon with a new vertex list, cleared results and the done flag reset;
        /// it must run before DrawArea, which reads AreaPoints.
        /// </summary>
        private void ResetArea()
        {
            AreaPoints = new List<Vector2>();
            Area = 0;
            Circumference = 0;
            BaseY = 0;
            AreaDone = false;
        }

        /// <summary>
        /// Perimeter of a boundary loop: null entries are skipped, polylines are flattened into
        /// their segments, then line lengths and arc lengths are summed. A circle anywhere in the
        /// loop returns its circumference 2πr at once, ignoring the other curves.
        /// </summary>
        private double CalPerimeterFromLoop(CommonArray<Curve2d> loop)
        {
            double perimeter = 0;
            List<Curve2d> tempCurve2ds = new List<Curve2d>();
            foreach (Curve2d curve2d in loop)
            {
                if (curve2d == null)
                {
                    continue;
                }
                Polyline2d polyline2d = curve2d as Polyline2d;
                if (polyline2d != null)
                {
                    foreach (Curve2d curve in polyline2d.Curve2ds)
                    {
                        tempCurve2ds.Add(curve);
                    }
                    continue;
                }
                tempCurve2ds.Add(curve2d);
            }
            foreach (Curve2d curve2d in tempCurve2ds)
            {
                Circle2d cir = curve2d as Circle2d;
                if (cir != null)
                {
                    double circleArea = Math.PI * (cir.Radius * 2);
                    return circleArea;
                }
                else
                {
                    Line2d line = curve2d as Line2d;
                    if (line != null)
                    {
                        double x = line.End.X - line.Start.X;
                        double y = line.End.Y - line.Start.Y;
                        perimeter += Math.Sqrt(x * x + y * y);
                    }
                    else
                    {
                        Arc2d arc = curve2d as Arc2d;
                        if (arc != null)
                        {
                            double radius = arc.Radius; // 圆半径
                            double startAngle = arc.StartAngle; // 圆弧的起始角度，以弧度为单位
                            double endAngle = arc.EndAngle; // 圆弧的终止角度，以弧度为单位

                            // 计算圆弧的角度大小为两个角度的差值
                            double arcAngle = startAngle - endAngle;

                            // 如果角度为负数，则将其转换为正数
                            arcAngle = (arcAngle + 2 * Math.PI) % (2 * Math.PI);
                            // Arc length is the radius times the start-minus-end angle wrapped
                            // into [0, 2π); StartAngle π/2 and EndAngle 0 give π/2, so a radius of
                            // 2 adds π.
                            perimeter += radius * arcAngle;
                        }

                    }
                }
            }
            return perimeter;
        }

        /// <summary>
        /// Area enclosed by a boundary loop. After the same flattening, each line adds the cross
        /// product x1*y2 - x2*y1. Each arc adds r² times its swept angle plus a cross term of its
        /// center with its chord. The total is then halved and made positive, while a circle
        /// returns πr² at once.
        /// </summary>
        private double CalAreaFromLoop(CommonArray<Curve2d> loop)
        {
            double area = 0;
            List<Curve2d> tempCurve2ds = new List<Curve2d>();
            foreach (Curve2d curve2d in loop)
            {
                if (curve2d == null)
                {
                    continue;
                }
                Polyline2d polyline2d = curve2d as Polyline2d;
                if (polyline2d != null)
                {
                    foreach (Curve2d curve in polyline2d.Curve2ds)
                    {
                        tempCurve2ds.Add(curve);
                    }
                    continue;
                }
                tempCurve2ds.Add(curve2d);
            }
            foreach (Curve2d curve2d in tempCurve2ds)
            {
                Circle2d cir = curve2d as Circle2d;
                if (cir != null)
                {
                    double circleArea = Math.PI * (cir.Radius * cir.Radius);
                    return circleArea;

                }
                else
                {
                    Line2d line = curve2d as Line2d;
                    if (line != null)
                    {
                        double x1 = line.Start.X;
                        double y1 = line.Start.Y;
                        double x2 = line.End.X;
                        double y2 = line.End.Y;
                        area += x1 * y2 - x2 * y1;
                    }
                    else
                    {
                        Arc2d arc = curve2d as Arc2d;
                        if (arc != null)
                        {
                            // Works on a new Arc2d built from the same values, and the properties
                            // below are read from it.
                            Arc2d curr_arc = new Arc2d(arc.StartAngle, arc.EndAngle, arc.Center, arc.Radius, arc.IsClockwise);
                            double radius = curr_arc.Radius; // 圆半径
                            double startAngle = curr_arc.StartAngle; // 圆弧的起始角度，以弧度为单位
                            double endAngle = curr_arc.EndAngle; // 圆弧的终止角度，以弧度为单位

                            // 计算圆弧的角度大小为两个角度的差值
                            double arcAngle = endAngle - startAngle;

                            // 如果角度为负数，则将其转换为正数
                            arcAngle = (arcAngle + 2 * Math.PI) % (2 * Math.PI);
                            // Swept angle is end minus start wrapped into [0, 2π); start 0 and end
                            // π/2 give π/2, so a radius-2 arc contributes 4·π/2 = 2π before the
                            // cross term.
                            double arcArea = radius * radius * arcAngle;

                            double result = arcArea + (curr_arc.Center.X * (curr_arc.Endp.Y - curr_arc.Startp.Y) - curr_arc.Center.Y * (curr_arc.Endp.X - curr_arc.Startp.X));

                            area += result;
                        }
                    }
                }
            }


            // Halving turns the doubled sums into an area, and the absolute value removes the sign
            // set by the loop's direction.
            area *= 0.5;

            return Math.Abs(area);
        }

        /// <summary>
        /// Returns false with both outputs zero when no loops are stored; otherwise only the first
        /// loop, index 0, is measured and true is returned.
        /// </summary>
        private bool CalAreaFromBoundary(out double area,out double perimeter)
        {
            if (BoundaryLoops == null)
            {
                area = 0;
                perimeter = 0;
                return false;
            }

            if (BoundaryLoops.numLoops() == 0)
            {
                area = 0;
                perimeter = 0;
                return false;
            }
            CommonArray<Curve2d> loopEdges;
            BoundaryLoops.getLoopAt(0, out loopEdges);
            area = CalAreaFromLoop(loopEdges);
            perimeter = CalPerimeterFromLoop(loopEdges);
            return true;
        }

        /**
        * 使用HatchTools从指定点提取边界
        */
        private bool SeletcBounaryFromPointUsingHatchTools(Vector2 point)
        {
            // Builds candidate curves from active-element-set elements on the active layer. It
            // limits the search to the visible viewport box and asks the hatch tools for the loop
            // enclosing the given point. Returns whether BoundaryLoops holds any loop afterwards.
            LinkedList<AlbeDor.MathLib.Hatch.LcObjectWrapper> objects = new LinkedList<AlbeDor.MathLib.Hatch.LcObjectWrapper>();
            AlbeDor.MathLib.Box2 box2d = new MathLib.Box2(null, null);

            AlbeDor.Core.LcLayer curr_layer;

            var vport = docRt.Document.ActiveViewport;

            //保存hash区域的范围
            double zoom = vport.Scale == 0 ? 1.0 : vport.Scale;
            // The box covers what the viewport shows: size divided by scale (1 when scale is 0),
            // centered on the viewport center. Example: width 800, height 600, scale 2 and center
            // (100,50) give a box from (-100,-100) to (300,200).
            double width = vport.Width / zoom;
            double height = vport.Height / zoom;

            var pan_local = vport.Center;
            MathLib.Vector2 v1 = new MathLib.Vector2(pan_local.X - width / 2, pan_local.Y - height / 2);
            MathLib.Vector2 v2 = new MathLib.Vector2(pan_local.X + width / 2, pan_local.Y + height / 2);
            box2d = new MathLib.Box2(v1, v2);

            //填充图样考虑的最小间距，这里设置1个像素  否则太远的地方也可能出现间距过密的情况
            MathLib.Hatch.HatchToolsApi.set_pixel_density(zoom, zoom);

            //填充图样的图层
            curr_layer = docRt.Document.ActiveLayer;

            //遍历活跃集合元素
            foreach (var element in vportRt.ActiveElementSet.Elements)
            {
                // Elements are matched by layer name against the active layer, so elements on
                // other layers take no part in the boundary.
                if (element.Layer == curr_layer.Name)
                {
                    AddCurveToBoundaryCandidate(element, objects);
                }
            }
            if (objects.Count != 0)
            {
                AlbeDor.MathLib.Hatch.BoundaryLoops boundaryTemp = new AlbeDor.MathLib.Hatch.BoundaryLoops();
                AlbeDor.MathLib.Point2d point2 = new AlbeDor.MathLib.Point2d();
                point2.XY = point;

                // The result is written into boundaryTemp through ref and adopted only when the
                // returned count is non-zero.
                int outCount = AlbeDor.MathLib.Hatch.HatchToolsApi.computeHatchBoundaryFromPoint(objects, box2d, point2, ref boundaryTemp, true, 1);
                if (outCount != 0)
                {
                    this.BoundaryLoops = boundaryTemp;
                }
                // When nothing new is found, loops from an earlier search stay in BoundaryLoops
                // and decide the return value.
                return BoundaryLoops.numLoops() != 0;
            }
            // Without candidate curves the search is skipped and false is returned, leaving
            // BoundaryLoops as it was.
            return false;
        }

        private void AddCurveToBoundaryCandidate(LcElement element, LinkedList<AlbeDor.MathLib.Hatch.LcObjectWrapper> list)
        {
            // Wraps the element's curves with its Id for the hatch search and appends them to
            // list; element types not handled here add nothing, while block references and groups
            // recurse over clones of their children.
            if (element is LcCircle)
            {
                LcCircle ctemp = element as LcCircle;
                AlbeDor.MathLib.Hatch.LcObjectWrapper obj = new AlbeDor.MathLib.Hatch.LcObjectWrapper(ctemp.Id,
                    new AlbeDor.MathLib.Curve2d[] { ctemp.GetCurve() });
                list.AddLast(obj);
            }
            else if (element is LcArc)
            {
                LcArc arc1 = element as LcArc;
                AlbeDor.MathLib.Hatch.LcObjectWrapper arcWrapper = new AlbeDor.MathLib.Hatch.LcObjectWrapper(arc1.Id,
                    arc1.GetCurves());
                list.AddLast(arcWrapper);
            }
            else if (element is LcEllipse)
            {
                LcEllipse eleclipse2 = element as LcEllipse;
                AlbeDor.MathLib.Hatch.LcObjectWrapper ellipseWrapper = new AlbeDor.MathLib.Hatch.LcObjectWrapper(eleclipse2.Id,
                    eleclipse2.GetCurves());
                list.AddLast(ellipseWrapper);
            }
            else if (element is LcLine)
            {
                LcLine line1 =(element as LcLine);
                AlbeDor.MathLib.Hatch.LcObjectWrapper lineWrapper = new AlbeDor.MathLib.Hatch.LcObjectWrapper(line1.Id,
                    line1.GetCurves());
                list.AddLast(lineWrapper);
            }
            else if (element is LcPolyLine)
            {
                LcPolyLine pltemple = element as LcPolyLine;
                if (pltemple.IsClosed)
                {
                    AlbeDor.MathLib.Hatch.LcObjectWrapper polylineWrapper = new AlbeDor.MathLib.Hatch.LcObjectWrapper(pltemple.Id,
                        pltemple.GetCurves());
                    list.AddLast(polylineWrapper);
                }
                else
                {
                    // Open polyline: if any segment is not a line, only its Line2d and Arc2d
                    // segments are passed on, and an all-line open polyline uses GetCurves like
                    // the closed case.
                    bool match = false;

                    foreach (Curve2d curve2d in pltemple.Curve2ds)
                    {
                        if (!(curve2d is Line2d))
                        {
                            match = true;
                            break;
                        }
                    }
                    if (match)
                    {
                        List<Curve2d> curtempcurve = new List<Curve2d>();
                        foreach (Curve2d curve2dtemp in pltemple.Curve2ds)
                        {
                            if (curve2dtemp is Line2d)
                            {
                                curtempcurve.Add((Line2d)curve2dtemp);
                            }
                            else if (curve2dtemp is Arc2d)
                            {
                                curtempcurve.Add((Arc2d)curve2dtemp);
                            }
                        }
                        AlbeDor.MathLib.Hatch.LcObjectWrapper segmentsWrapper = new AlbeDor.MathLib.Hatch.LcObjectWrapper(pltemple.Id,
                            curtempcurve.ToArray());
                        list.AddLast(segmentsWrapper);
                        return;
                    }

                    AlbeDor.MathLib.Hatch.LcObjectWrapper polylineWrapper = new AlbeDor.MathLib.Hatch.LcObjectWrapper(pltemple.Id,
                        pltemple.GetCurves());
                    list.AddLast(polylineWrapper);
                }
            }
            else if (element is LcBlockRef)
            {
                LcBlockRef blockRefTemp = element as LcBlockRef;
                foreach (LcElement elementtemp in blockRefTemp.Container.Elements)
                {
                    // The block's matrix is applied to the result of Clone rather than to the
                    // container's element, and the transformed element is fed back through this
                    // method.
                    LcElement cloneE = elementtemp.Clone();
                    cloneE.ApplyMatrix(blockRefTemp.Matrix);
                    AddCurveToBoundaryCandidate(cloneE, list);
                }
            }
            else if (element is LcGroup)
            {
                // Group members are cloned and recursed without any matrix, so they keep their own
                // coordinates.
                foreach (LcElement element1 in ((LcGroup)element).Elements)
                {
                    LcElement cloneEle = element1.Clone();
                    AddCurveToBoundaryCandidate(cloneEle, list);
                }
            }
        }

    }
}
