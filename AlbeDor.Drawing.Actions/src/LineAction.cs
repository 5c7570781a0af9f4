/*
 * Drives the interactive line command and supplies line-specific copying, stretching, grip editing
 * and property editing. ExecCreate runs nested prompt loops for the first point, second point,
 * third point and later points. Each confirmed segment is appended as a start/end pair to points
 * and added to the active element set through AddLine. firstPoint is shared with DrawTemp and
 * DrawAuxLines, which draw a rubber-band preview from it to the cursor. During a grip drag,
 * SetDragGrip records the grip name and position in fields that DrawDragGrip reads, and the line
 * itself changes only when the drag ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using AlbeDor.MathLib;

using Line = AlbeDor.Core.Elements.LcLine;
using ThreeJs4Net;
using AlbeDor.Drawing;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions;

/// <summary>
/// 直线
/// </summary>
public class LineAction : Curve2dAction
{
    /// <summary>
    /// Holds one creation method with four prompts. Steps[0] asks for the first point and Steps[1]
    /// for the second. Steps[2] is shown after a segment exists, and Steps[3] adds the close option
    /// once two segments exist.
    /// </summary>
    private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
      {new LcCreateMethod
      {
        Name = "2P",
        Description="两点创建直线",
        Steps = new LcCreateStep[]{
        new LcCreateStep(){ Name="Step0", Options ="指定第一个点:" },
        new LcCreateStep(){ Name="Step1", Options ="指定下一点或 [放弃(U)]:" },
        new LcCreateStep(){ Name="Step2", Options ="指定下一点或[退出(E) 放弃(U)]:" },
        new LcCreateStep(){ Name="Step3", Options ="指定下一点或[闭合(C) 退出(X) 放弃(U)]:" }
        }

      }
      };
    public LineAction() { }
    public LineAction(IDocumentEditor docEditor)
        : base(docEditor)
    {
        commandCtrl.WriteInfo("命令：Line");
    }
    /// <summary>
    /// Registers a shared instance, built with the parameterless constructor, both in
    /// ElementActions.Line and in the document's action table under the Line type.
    /// </summary>
    internal static void Initilize()
    {
        ElementActions.Line = new LineAction();
        LcDocument.ElementActions.Add(BuiltinElementType.Line, ElementActions.Line);
    }

    /// <summary>
    /// Start of the segment being entered. While it is null, DrawTemp and DrawAuxLines draw
    /// nothing.
    /// </summary>
    private Vector2 firstPoint { get; set; } = null;
    private Vector2 secondPoint { get; set; }
    private PointInputer inputer { get; set; }
    /// <summary>
    /// Flat list of segment endpoints stored in pairs, so segment k sits at indices 2k and 2k+1.
    /// Undo and CreateElements both rely on this pairing.
    /// </summary>
    private List<Vector2> points;
    private List<Curve2d> Segments { get; set; }
    private bool abandon;
    /// <summary>
    /// 直线命令执行
    /// </summary>
    public async void ExecCreate(string[] args = null)
    {
        await StartCreating();
        points = new List<Vector2>();
        inputer = new PointInputer(docEditor);
        var curMethod = CreateMethods[0];
    Loop:
        while (true)
        {
            var cStep = curMethod.Steps[0];
            inputer.InputSystem.DynamicInput.SetInputCoordinate();
            var inputRes = await inputer.Execute(cStep.Options);
            abandon = false;
            if (inputer.isCancelled)
            {
                Cancel();
                break;
            }
            // With no typed value, a picked Extent becomes the start. An option keyword is
            // rejected. Empty input continues from the document's PrePoint, but only when the
            // active set already holds elements.
            if (inputRes.ValueX == null)
            {
                if (inputRes.Extent != null)
                {
                    firstPoint = (Vector2)inputRes.Extent;
                }
                else if (inputRes.Option != null)
                {
                    commandCenter.WriteInfo("点无效");
                    continue;
                }
                else
                {
                    if (vportRt.ActiveElementSet.Elements.Count == 0)
                    {
                        commandCenter.WriteInfo("没有直线或圆弧可连接");
                        continue;
                    }
                    firstPoint = docRt.Document.PrePoint.Clone();
                }
            }
            else
            {
                firstPoint = (Vector2)inputRes.ValueX;
            }
        Loop2:
            while (true)
            {
                var cStep2 = curMethod.Steps[1];
                // Steps[1] is used while fewer than two points are recorded, and Steps[2] once at
                // least one segment exists.
                if (points.Count >= 2)
                    cStep2 = curMethod.Steps[2];
                inputer.InputSystem.DynamicInput.SetInputLengthAngle();
                var inputRes2 = await inputer.Execute(cStep2.Options);
                abandon = false;
                if (inputer.isCancelled)
                {
                    Cancel();
                    break;
                }
                if (inputRes2.ValueX == null)
                {

                    // A pick equal to firstPoint is not taken as the end, so no zero-length
                    // segment is added. With no option given it ends the command.
                    if (inputRes2.Extent != null && (Vector2)inputRes2.Extent != firstPoint)
                    {
                        secondPoint = (Vector2)inputRes2.Extent;
                    }
                    else if (inputRes2.Option == null)
                    {
                        break;
                    }
                    else
                    {
                        // Undo at this stage clears firstPoint, which stops the preview, and
                        // returns to the first-point prompt. Any other keyword prints a message
                        // and asks again.
                        if (inputRes2.Option.ToUpper() == "U")
                        {
                            if (points.Count == 1)
                            {
                                abandon = true;
                                points.Remove(points[points.Count - 1]);
                                firstPoint = null;

                                commandCenter.WriteInfo("已放弃所有线段。");
                                goto Loop;
                            }
                            else
                            {
                                firstPoint = null;
                                goto Loop;
                            }
                        }
                        commandCtrl.WriteInfo("需要点或选项关键字");
                        continue;
                    }

                }
                else
                {

                    secondPoint = (Vector2)inputRes2.ValueX;

                }
                // Clones are stored because firstPoint and secondPoint are reassigned and shared
                // as the chain advances; the list keeps its own copies.
                points.Add(firstPoint.Clone());
                points.Add(secondPoint.Clone());
                AddLine(firstPoint, secondPoint);

                // Chains the segments: the end just entered becomes the start of the next one.
                firstPoint = secondPoint;

                //确定第二个点以后，第三个点及以后的点
            Loop3:
                while (true)
                {
                    var cStep3 = curMethod.Steps[2];
                    inputer.InputSystem.DynamicInput.SetInputLengthAngle();
                    var inputRes3 = await inputer.Execute(cStep3.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        break;
                    }
                    if (inputRes3.ValueX == null)
                    {
                        if (inputRes3.Extent != null && (Vector2)inputRes3.Extent != firstPoint)
                        {
                            secondPoint = (Vector2)inputRes3.Extent;
                        }

                        else if (inputRes3.Option == null)
                        {
                            // Empty input, like E below, breaks here and then through each outer
                            // loop to EndCreating, leaving the segments already added in place.
                            break;
                        }
                        else if (inputRes3.Option.ToUpper() == "E")
                        {
                            break;
                        }
                        else if (inputRes3.Option.ToUpper() == "U")
                        {
                            // Undo is handled here only with exactly one segment (two points). It
                            // drops both points and the last element in the active set, then
                            // resumes from the start point. In other cases the input is ignored
                            // and the loop prompts again.
                            if (points.Count == 2)
                            {
                                // Example: points [A,B] leaves firstPoint = A and an empty list.
                                // The loop then asks again for the second point of that segment.
                                firstPoint = points[points.Count - 2];
                                points.RemoveRange(points.Count - 2, 2);
                                // The last element of the active set is taken to be the line most
                                // recently added by AddLine.
                                var lastElement = vportRt.ActiveElementSet.Elements.LastOrDefault();

                                vportRt.ActiveElementSet.RemoveElement(lastElement);
                                goto Loop2;
                            }
                        }
                        else
                        {
                            commandCtrl.WriteInfo("需要点或选项关键字");
                            continue;
                        }
                    }
                    else
                    {

                        secondPoint = (Vector2)inputRes3.ValueX;
                    }
                    points.Add(firstPoint.Clone());
                    points.Add(secondPoint.Clone());
                    AddLine(firstPoint, secondPoint);
                    firstPoint = secondPoint;
                    while (true)
                    {
                        // This stage repeats for every point from the fourth on, and its prompt
                        // offers close (C).
                        var cStep4 = curMethod.Steps[3];
                        inputer.InputSystem.DynamicInput.SetInputLengthAngle();
                        var inputRes4 = await inputer.Execute(cStep4.Options);
                        if (inputer.isCancelled)
                        {
                            Cancel();
                            break;
                        }
                        if (inputRes4.ValueX == null)
                        {
                            if (inputRes4.Extent != null && (Vector2)inputRes4.Extent != firstPoint)
                                secondPoint = (Vector2)inputRes4.Extent;
                            else if (inputRes4.Option == null)
                            {
                                break;
                            }
                            else if (inputRes4.Option.ToUpper() == "C")
                            {
                                // Closing joins the last recorded end back to the first start; for
                                // example, [A,B,B,C] adds a line from A to C. That closing line is
                                // not added to points, and the command then ends.
                                AddLine(points[0].Clone(), points[points.Count - 1].Clone());
                                break;
                            }
                            else if (inputRes4.Option.ToUpper() == "X")
                            {
                                break;
                            }
                            else if (inputRes4.Option.ToUpper() == "U")
                            {
                                // Removes the last pair and its element, then resumes from the
                                // previous end. Example: [A,B,B,C,C,D] becomes [A,B,B,C] with
                                // firstPoint = C and stays here. [A,B,B,C] becomes [A,B] with
                                // firstPoint = B and jumps back to the third-point stage, whose
                                // prompt has no close option.
                                if (points.Count > 3)
                                {
                                    points.Remove(points[points.Count - 1]);
                                    points.Remove(points[points.Count - 1]);
                                    var lastElement = vportRt.ActiveElementSet.Elements.LastOrDefault();

                                    vportRt.ActiveElementSet.RemoveElement(lastElement);
                                    firstPoint = points[points.Count - 1];
                                    if (points.Count == 2)
                                        goto Loop3;
                                    else
                                        continue;
                                }
                            }
                            else
                            {
                                commandCtrl.WriteInfo("需要点或选项关键字");
                                continue;
                            }
                        }
                        else
                        {
                            secondPoint = (Vector2)inputRes4.ValueX;
                        }
                        points.Add(firstPoint.Clone());
                        points.Add(secondPoint.Clone());
                        AddLine(firstPoint, secondPoint);
                        firstPoint = secondPoint;
                    }
                    break;
                }
                break;
            }
            break;
        }
        inputer = null;
        EndCreating();
    }

    /// <summary>
    /// With global offset on, both ends shift along the left-hand perpendicular of the direction by
    /// GlobalOffSetLength. Example: (0,0)→(10,0) has direction (1,0) and perpendicular (0,1), so a
    /// length of 5 adds a line from (0,5) to (10,5). The points list still holds the unshifted
    /// input.
    /// </summary>
    public void AddLine(Vector2 start, Vector2 end)
    {
        if (ViewportRuntime.IsGlobalOffSet)
        {
            Vector2 normalize = (end - start).Normalize();
            Vector2 newNormalize = new Vector2(-normalize.Y, normalize.X);
            vportRt.ActiveElementSet.AddLine(start.Clone() + newNormalize * ViewportRuntime.GlobalOffSetLength, end.Clone() + newNormalize * ViewportRuntime.GlobalOffSetLength);
        }
        else
        {
            vportRt.ActiveElementSet.AddLine(start.Clone(), end.Clone());
        }

    }
    /// <summary>
    /// Besides the base cancel, removes the pending prompt from the command line.
    /// </summary>
    public override void Cancel()
    {
        base.Cancel();
        commandCtrl.DeletePrompt();
    }
    /// <summary>
    /// Adds one model-space line per pair in points, then records the direction and end of the last
    /// pair. Example: [A,B,B,C] adds AB and BC, sets CreateNormalize to the normalized C−B and sets
    /// LastEnd to C. It needs a non-empty, even-length list.
    /// </summary>
    public void CreateElements()
    {
        for (int i = 0; i < points.Count; i += 2)
        {
            var start = points[i];
            var end = points[i + 1];
            docRt.Document.ModelSpace.AddLine(start, end);
        }
        vportRt.CreateNormalize = (points[points.Count - 1] - points[points.Count - 2]).Normalize();
        vportRt.LastEnd = points[points.Count - 1];
    }
    /// <summary>
    /// Adds a copy whose two endpoints are mapped through the matrix.
    /// </summary>
    public override void CreateElement(LcElement element, Matrix3 matrix3)
    {
        var e = element as Line;
        var p1 = matrix3.MultiplyPoint(e.Start);
        var p2 = matrix3.MultiplyPoint(e.End);
        vportRt.ActiveElementSet.AddLine(p1, p2);
    }
    /// <summary>
    /// The endpoints are mapped by the matrix, the same way as in the plain transform overload.
    /// </summary>
    public override void CreateMirrorElement(LcElement element, Matrix3 matrix3, double mirrAngel)
    {
        var e = element as Line;
        var p1 = matrix3.MultiplyPoint(e.Start);
        var p2 = matrix3.MultiplyPoint(e.End);
        vportRt.ActiveElementSet.AddLine(p1, p2);
    }
    /// <summary>
    /// Adds a copy scaled by the matrix that Matrix3.GetScale builds from the base point and the
    /// uniform factor.
    /// </summary>
    public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
    {
        var e = element as LcLine;
        var matrix = Matrix3.GetScale(basePoint, scaleFactor);
        vportRt.ActiveElementSet.AddLine(matrix.MultiplyPoint(e.Start), matrix.MultiplyPoint(e.End));
    }
    public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix3)
    {
        var e = element as Line;
        var p1 = matrix3.MultiplyPoint(e.Start);
        var p2 = matrix3.MultiplyPoint(e.End);
        vportRt.ActiveElementSet.AddLine(p1, p2);
    }


    /// <summary>
    /// The scale matrix here is built from a per-axis vector and the line's bounding box, then
    /// applied to both endpoints.
    /// </summary>
    public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
    {
        var e = element as LcLine;
        var matrix3 = Matrix3.GetScale(basePoint, scaleVector, e.BoundingBox);
        vportRt.ActiveElementSet.AddLine(matrix3.MultiplyPoint(e.Start), matrix3.MultiplyPoint(e.End));
    }

    /// <summary>
    /// The guide line length is 60 divided by the viewport scale, so it varies inversely with the
    /// scale; a scale of 2 gives 30. The angle guide uses the same start and cursor point.
    /// </summary>
    public override void DrawAuxLines(LcCanvas2d canvas)
    {
        if (firstPoint != null)
        {
            Vector2 MovePoint = inputer?.InputP;
            DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, firstPoint, MovePoint);
            DrawingGauxiliaryAngle(canvas, firstPoint, MovePoint);
        }
    }

    /// <summary>
    /// Mirrors the offset rule of AddLine. With offset on, it previews the shifted line, draws gray
    /// connectors from both raw ends to their shifted positions, and draws the raw line in gray.
    /// </summary>
    public override void DrawTemp(LcCanvas2d canvas)
    {
        if (firstPoint != null)
        {
            Vector2 MovePoint = inputer?.InputP;
            var pen = GetAuxDrawPen();
            if (ViewportRuntime.IsGlobalOffSet)
            {
                Vector2 normalize = (MovePoint - firstPoint).Normalize();
                Vector2 newNormalize = new Vector2(-normalize.Y, normalize.X);

                canvas.DrawLine(pen, firstPoint + newNormalize * ViewportRuntime.GlobalOffSetLength, MovePoint + newNormalize * ViewportRuntime.GlobalOffSetLength);
                canvas.DrawLine(Constants.AuxGrayPaint, firstPoint, firstPoint + newNormalize * ViewportRuntime.GlobalOffSetLength);
                canvas.DrawLine(Constants.AuxGrayPaint, MovePoint, MovePoint + newNormalize * ViewportRuntime.GlobalOffSetLength);
                canvas.DrawLine(Constants.AuxGrayPaint, firstPoint, MovePoint);
            }
            else
            {
                canvas.DrawLine(pen, firstPoint, MovePoint);
            }
        }
    }
    /// <summary>
    /// Only an endpoint inside the box moves by translate. When both ends are inside, two previews
    /// are drawn, each moving one end.
    /// </summary>
    public override void DrawStretch(LcCanvas2d canvas, LcElement element, Vector2 translate, Box2 box)
    {
        var line = element as Line;
        var pen = Constants.auxElementPen;
        if (box.ContainsPoint(line.Start))
            canvas.DrawLine(pen, line.Start + translate, line.End);
        if (box.ContainsPoint(line.End))
            canvas.DrawLine(pen, line.Start, line.End + translate);
    }
    /// <summary>
    /// Builds the Start, Mid and End grips. Start and End carry a drag handle and an extend handle;
    /// Start gets a reversed clone of the line, End an unreversed one, and Mid has no handles. For
    /// a line inside an LcGroup, this also marks the line as selected and changed.
    /// </summary>
    public override ControlGrip[] GetControlGrips(LcElement element)
    {
        var line = element as LcLine;
        var grips = new List<ControlGrip>();
        var gripStart = new ControlGrip()
        {
            Element = line,
            Name = "Start",
            Position = line.Start,
            Handles = new()
            {
                new DragGripActionHandle() //拖动
                {
                    Name="拉伸"
                },
                new LineExtendGripHandle(line.Line.Clone().Reverse() as Line2d) //延伸
            }
        };
        grips.Add(gripStart);
        var gripMid = new ControlGrip()
        {
            Element = line,
            Name = "Mid",
            Position = line.Mid,

        };
        grips.Add(gripMid);
        var gripEnd = new ControlGrip()
        {
            Element = line,
            Name = "End",
            Position = line.End,
            Handles = new()
            {
                new DragGripActionHandle() //拖动
                {
                    Name="拉伸"
                },
                new LineExtendGripHandle(line.Line.Clone() as Line2d) //延伸
            }
        };
        grips.Add(gripEnd);
        //控制夹点选中状态下，只会选中clickElement
        if (line.Parent is LcGroup)
        {
            ((LcLine)element).IsSelected = true;
            ((LcLine)element).IsSelectChange = true;
            ((LcLine)element).DirtyType = DirtyType.Change;
        }
        return grips.ToArray();
    }

    /// <summary>
    /// Drag state shared by SetDragGrip and DrawDragGrip. It holds the line, the dragged grip's
    /// name and the current position.
    /// </summary>
    private string _gripName;
    private Vector2 _position;
    private LcLine _line;
    public override void StartDragGrip(LcElement element, ControlGrip grip)
    {
        base.StartDragGrip(element, grip);
    }

    /// <summary>
    /// While dragging, only the name and position are stored for the preview. When the drag ends,
    /// the position is written to the property that matches the grip name, and other names change
    /// nothing.
    /// </summary>
    public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
    {
        var line = element as LcLine;
        _line = line;
        if (!isEnd)
        {
            _gripName = grip.Name;
            _position = position;
        }
        else
        {
            var offset = position;
            if (grip.Name == "Start")
            {
                line.SetProps((LcLine.PN_Start, offset));
            }
            else if (grip.Name == "Mid")
            {
                line.SetProps((LcLine.PN_Mid, offset));

            }
            else if (grip.Name == "End")
            {
                line.SetProps((LcLine.PN_End, offset));
            }
        }
    }

    /// <summary>
    /// The matrix is the inverse of the current UCS, or a default Matrix3 when none is set. A Mid
    /// drag moves both ends by the same offset: a mid at (5,0) dragged to (5,2) shifts start and
    /// end by (0,2). An orange line joins the old grip spot to the new one.
    /// </summary>
    public override void DrawDragGrip(LcCanvas2d canvas)
    {
        if (_line == null)
            return;
        Vector2 start = _line.Start;
        Vector2 mid = _line.Mid;
        Vector2 end = _line.End;

        Matrix3 matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();

        if (_gripName == "Start")
        {
            start = _position;
            canvas.DrawLine(Constants.AuxOrangePaint, _line.Start, start, matrix);
        }
        else if (_gripName == "Mid")
        {
            var offset = _position - mid;
            mid = _position;
            start = _line.Start + offset;
            end = _line.End + offset;
            canvas.DrawLine(Constants.AuxOrangePaint, _line.Mid, mid, matrix);
        }
        else if (_gripName == "End")
        {
            end = _position;
            canvas.DrawLine(Constants.AuxOrangePaint, _line.End, end, matrix);
        }
        canvas.DrawLine(GetDrawPen(_line, true), start, end, matrix);
    }

    /// <summary>
    /// The four coordinate entries have setters that rebuild the endpoint and keep its other
    /// coordinate. DeltaX, DeltaY, Length and Angle have only getters, so they are read-only.
    /// </summary>
    public override List<PropertyObserver> GetPropertyObservers()
    {
        return new List<PropertyObserver>
        {
            new PropertyObserver() {
                Name ="StartX",
                DisplayName ="起点 X 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).Start.X,
                Setter = (ele, value) => {
                    var elem = ele as LcLine;
                    var start = new Vector2(Convert.ToDouble(value), elem.Start.Y);
                    elem.SetProps((LcLine.PN_Start, start));
                }
            },

            new PropertyObserver() {
                Name ="StartY",
                DisplayName ="起点 Y 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).Start.Y,
                Setter = (ele, value) => {
                    var elem = ele as LcLine;
                    var y = Convert.ToDouble(value);
                    var start = new Vector2(elem.Start.X, y);
                    elem.SetProps((LcLine.PN_Start, start));

                }
            },

            new PropertyObserver() {
                Name ="EndX",
                DisplayName ="端点 X 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).End.X,
                Setter = (ele, value) => {
                    var elem = ele as LcLine;
                    var end = new Vector2(Convert.ToDouble(value), elem.End.Y);
                    elem.SetProps((LcLine.PN_End, end));
                }
            },

            new PropertyObserver() {
                Name ="EndY",
                DisplayName ="端点 Y 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).End.Y,
                Setter = (ele, value) => {
                    var elem = ele as LcLine;
                    var y = Convert.ToDouble(value);
                    var end = new Vector2(elem.End.X, y);
                    elem.SetProps((LcLine.PN_End, end));

                }
            },

            new PropertyObserver() {
                Name ="DeltaX",
                DisplayName ="增量X",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).DeltaX,
            },
            new PropertyObserver() {
                Name ="DeltaY",
                DisplayName ="增量Y",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).DeltaY,
            },

            new PropertyObserver() {
                Name ="Length",
                DisplayName ="长度",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).Length,
            },


            new PropertyObserver() {
                Name ="Angle",
                DisplayName ="角度",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele => (ele as LcLine).Angle *180 / Math.PI,
            }
        };
    }
}
