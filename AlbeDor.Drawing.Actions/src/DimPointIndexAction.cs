/*
 * Interactive creation, preview and display of a point-index annotation element. ExecCreate asks
 * for up to four points in turn through a PointInputer, then builds a DimPointIndex with two
 * preview text objects and inserts it into the active element set. While the points are being
 * picked, DrawAuxLines and DrawTemp draw a preview from the points set so far plus the live
 * cursor. Draw renders a stored element as a circle, a leader to a turn point, a horizontal text
 * line and a row of numbered bubbles; DrawRotate and DrawMirror redraw the same shape under a
 * transform. Grip editing has two phases: SetDragGrip stores the drag state that DrawDragGrip
 * previews on a translucent clone, and writes the final value into the element when the drag ends.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// One shared instance is registered by Initilize as the action for every DimPointIndex
    /// element, so the drawing, grip and property members must work from the element passed in, not
    /// from the creation fields.
    /// </summary>
    public class DimPointIndexAction : ElementAction
    {
        /// <summary>
        /// Two creation methods that share four step slots. Method 0 serves the Line and Circle
        /// types: index point, range, turn point, text position. Method 1 serves the other types:
        /// two corners of a range, then turn point and text position. ExecCreate skips slot 1 for
        /// the Line type.
        /// </summary>
        static LcCreateMethod[] CreateMethods = new LcCreateMethod[2]
        {
            new LcCreateMethod()
            {
                Name = "创建指向索引",
                Description = "创建指向索引",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep{ Name = Constants.CreateStep0 , Options = "请给出索引节点的位置:" },
                    new LcCreateStep{ Name = Constants.CreateStep1 , Options = "请给出索引节点的范围:" },
                    new LcCreateStep{ Name = Constants.CreateStep2 , Options = "请给出转折点位置:" },
                    new LcCreateStep{ Name = Constants.CreateStep3 , Options = "请给出文字索引号位置:" },
                },
            },
            new LcCreateMethod()
            {
                Name = "创建指向索引",
                Description = "创建指向索引",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep{ Name = Constants.CreateStep0 , Options = "请点取索引范围的第一个角点:" },
                    new LcCreateStep{ Name = Constants.CreateStep1 , Options = "请点取索引范围的另一个角点:" },
                    new LcCreateStep{ Name = Constants.CreateStep2 , Options = "请给出转折点位置:" },
                    new LcCreateStep{ Name = Constants.CreateStep3 , Options = "请给出文字索引号位置:" },
                },
            }
        };
        /// <summary>
        /// Selects the create method and the preview branches. The default is Circle, so creation
        /// uses method 0 and includes the range step.
        /// </summary>
        DimPointIndexType indexType = DimPointIndexType.Circle;
        /// <summary>
        /// indexNumber and indexSymbol become the strings of the two preview texts, and both are
        /// also passed to the new element.
        /// </summary>
        string indexNumber = "1";
        string indexSymbol = "-";
        int dimScale = 100;

        public DimPointIndexAction()
        {
        }

        /// <summary>
        /// Editor-bound constructor used for an interactive command; it echoes the command name to
        /// the command line.
        /// </summary>
        public DimPointIndexAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：DimPointIndex");
        }

        /// <summary>
        /// Stores one shared instance, built without an editor, and maps
        /// BuiltinElementType.DimPointIndex to it in LcDocument.ElementActions, so element drawing
        /// and grip calls are routed here.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimPointIndex = new DimPointIndexAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimPointIndex, ElementActions.DimPointIndex);
        }

        /// <summary>
        /// Points captured step by step during creation. The preview methods test which of them are
        /// set to tell how far creation has progressed.
        /// </summary>
        Vector2 indexPoint, rangePoint, turnPoint, textPoint;
        /// <summary>
        /// Preview texts created after step 0. DrawTemp moves and draws them, and they are passed
        /// to the element when it is created.
        /// </summary>
        LcText auxNumber, auxSymbol;
        /// <summary>
        /// Created in ExecCreate. DrawTemp and DrawAuxLines read its InputP as the live cursor, so
        /// they depend on ExecCreate having started.
        /// </summary>
        PointInputer PointInputer{ get; set; }
        /// <summary>
        /// Runs the whole pick sequence as async void, so callers cannot await it. Every exit,
        /// whether cancelled, given a null value or completed, jumps to CreateEnd, so EndCreating
        /// always follows StartCreating.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();

            LcCreateMethod createMethod;
            // Line and Circle use the index, range and turn prompts; every other type uses the
            // two-corner prompts.
            if(indexType == DimPointIndexType.Line || indexType == DimPointIndexType.Circle)
               createMethod = SetCurMethod(CreateMethods, 0);
            else createMethod = SetCurMethod(CreateMethods, 1);

            PointInputer = new PointInputer(docEditor);
            //Step0 索引节点位置
            var step = SetCurStep(createMethod, 0);
            var vr = await PointInputer.Execute(step.Options, false);

            // A cancel calls Cancel before ending. A result with no value but no cancel ends
            // quietly without calling Cancel.
            if (vr.IsCancelled)
            {
                Cancel();
                goto CreateEnd;
            }
            if (vr.ValueX == null)
                goto CreateEnd;
            indexPoint = (Vector2)vr.ValueX;
            //给文字设置
            auxNumber = docRt.Document.CreateObject<LcText>();
            auxSymbol = docRt.Document.CreateObject<LcText>();
            auxNumber.TextString = indexNumber;
            auxNumber.Height = 500;
            auxNumber.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
            auxNumber.AlignmentMode = Alignment.MiddleCenter;
            auxSymbol.TextString = indexSymbol;
            auxSymbol.Height = 500;
            auxSymbol.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
            auxSymbol.AlignmentMode = Alignment.MiddleCenter;
            //给Step1
            if(indexType != DimPointIndexType.Line)
            {
                step = SetCurStep(createMethod, 1);
                // The input coordinate is reset before each later step, as it is before steps 2
                // and 3.
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                vr = await PointInputer.Execute(step.Options, false);

                if (vr.IsCancelled)
                {
                    Cancel();
                    goto CreateEnd;
                }
                if (vr.ValueX == null)
                    goto CreateEnd;
                rangePoint = (Vector2)vr.ValueX;
            }

            //给Step2
            step = SetCurStep(createMethod, 2);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            vr = await PointInputer.Execute(step.Options, false);

            if (vr.IsCancelled)
            {
                Cancel();
                goto CreateEnd;
            }
            if (vr.ValueX == null)
                goto CreateEnd;
            turnPoint = (Vector2)vr.ValueX;
            //如果类型是带指引线的，修正索引范围
            if(indexType == DimPointIndexType.Circle)
            {
                var interPoints = Intersect2d.LineWithCircle(new Line2d(indexPoint, turnPoint), new Circle2d(indexPoint, indexPoint.DistanceTo(rangePoint)));
                if (interPoints != null)
                    rangePoint = interPoints[0];
            }

            //给Step3
            step = SetCurStep(createMethod, 3);
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            vr = await PointInputer.Execute(step.Options, false);

            if (vr.IsCancelled)
            {
                Cancel();
                goto CreateEnd;
            }
            if (vr.ValueX == null)
                goto CreateEnd;
            // The text point takes the turn point's Y so the text line is horizontal. For example,
            // a pick at (2000,850) with the turn point at (1000,700) gives (2000,700).
            textPoint = ((Vector2)vr.ValueX).SetY(turnPoint.Y);

            //创建指向索引
            var ele = docRt.Document.CreateObject<DimPointIndex>(indexType, indexPoint, rangePoint, turnPoint, textPoint, 
                indexNumber, auxNumber, indexSymbol, auxSymbol);
            vportRt.ActiveElementSet.InsertElement(ele);

        CreateEnd:
            EndCreating();
        }

        /// <summary>
        /// Draws an orange rubber line from the index point to the cursor, but only while the
        /// needed later points are still unset. Both Circle branches draw the same line.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (indexPoint == null)
                return;

            var p = PointInputer.InputP;
            
            switch (indexType)
            {
                case DimPointIndexType.Line:
                    if (turnPoint == null)
                        canvas.DrawLine(Constants.AuxOrangePaint, indexPoint, p);
                    break;
                case DimPointIndexType.Circle:
                    if (rangePoint == null)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, indexPoint, p);
                        return;
                    }
                    if (turnPoint == null)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, indexPoint, p);
                        return;
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Draws the preview in three phases: before the range point is set, after it is set but
        /// before the turn point, and after the turn point.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            var p = PointInputer.InputP;

            if (indexPoint != null)
            {
                var pen = GetAuxDrawPen();
                // First phase. Line previews the leader, a tail 1500 long and one bubble of radius
                // 500. With the cursor at (0,0), the tail ends at (1500,0), ip is (500,0), the
                // bubble centre is (1000,0), and the number and symbol sit at (1000,250) and
                // (1000,-250). Circle previews only a circle whose radius is the cursor's distance
                // from the index point.
                if (rangePoint == null)
                {
                    switch (indexType)
                    {
                        case DimPointIndexType.Line:
                            canvas.DrawLine(pen, indexPoint, p);
                            // Clones are offset so that p stays the cursor position for the draws
                            // that follow.
                            canvas.DrawLine(pen, p, p.Clone().Add(1500, 0));
                            var ip = p.Clone().Add(500, 0);
                            canvas.DrawArc(pen, ip.Clone().Add(500, 0), 500, 0, Math.PI * 2, false);
                            auxNumber.ResetLocation(ip + new Vector2(500, 250));
                            auxSymbol.ResetLocation(ip + new Vector2(500, -250));
                            (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                            (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);
                            break;
                        case DimPointIndexType.Circle:
                            canvas.DrawArc(pen, indexPoint, p.DistanceTo(indexPoint), 0, Math.PI * 2, false);
                            break;
                        default:
                            break;
                    }
                    return;
                }
                // Second phase. Circle keeps the fixed circle and starts the leader where it meets
                // that circle, or at the index point if there is no intersection. It then adds the
                // same tail and bubble at the cursor as the first phase.
                if (turnPoint == null)
                {
                    switch (indexType)
                    {
                        case DimPointIndexType.Line:
                            canvas.DrawLine(pen, indexPoint, p);
                            canvas.DrawLine(pen, p, p.Clone().Add(1500, 0));
                            var ip = p.Clone().Add(500, 0);
                            canvas.DrawArc(pen, ip.Clone().Add(500, 0), 500, 0, Math.PI * 2, false);
                            auxNumber.ResetLocation(ip + new Vector2(500, 250));
                            auxSymbol.ResetLocation(ip + new Vector2(500, -250));
                            (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                            (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);
                            break;
                        case DimPointIndexType.Circle:
                            canvas.DrawArc(pen, indexPoint, rangePoint.DistanceTo(indexPoint), 0, Math.PI * 2, false);
                            var interPoints = Intersect2d.LineWithCircle(new Line2d(indexPoint, p), new Circle2d(indexPoint, indexPoint.DistanceTo(rangePoint)));
                            if (interPoints != null)
                                canvas.DrawLine(pen, interPoints[0], p);
                            else canvas.DrawLine(pen, indexPoint, p);
                            canvas.DrawLine(pen, p, p.Clone().Add(1500, 0));
                            ip = p.Clone().Add(500, 0);
                            canvas.DrawArc(pen, ip.Clone().Add(500, 0), 500, 0, Math.PI * 2, false);
                            auxNumber.ResetLocation(ip + new Vector2(500, 250));
                            auxSymbol.ResetLocation(ip + new Vector2(500, -250));
                            (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                            (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);
                            break;
                        default:
                            break;
                    }
                    return;
                }
                // Final phase. The cursor is projected onto the turn point's Y as dp, so only the
                // cursor's X moves the bubble along the text line.
                switch (indexType)
                {
                    case DimPointIndexType.Line:
                        canvas.DrawLine(pen, indexPoint, turnPoint);
                        var dp = p.Clone().SetY(turnPoint.Y);
                        canvas.DrawLine(pen, turnPoint, dp.Clone().Add(1000, 0));
                        canvas.DrawArc(pen, dp.Clone().Add(500, 0), 500, 0, Math.PI * 2, false);
                        auxNumber.Location = dp + new Vector2(500, 250);
                        auxSymbol.Location = dp + new Vector2(500, -250);
                        (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                        (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);
                        break;
                    case DimPointIndexType.Circle:
                        canvas.DrawArc(pen, indexPoint, rangePoint.DistanceTo(indexPoint), 0, Math.PI * 2, false);
                        var interPoints = Intersect2d.LineWithCircle(new Line2d(indexPoint, turnPoint), new Circle2d(indexPoint, indexPoint.DistanceTo(rangePoint)));
                        if (interPoints != null)
                            canvas.DrawLine(pen, interPoints[0], turnPoint);
                        else canvas.DrawLine(pen, indexPoint, turnPoint);
                        dp = p.Clone().SetY(turnPoint.Y);
                        // The bubble sits on whichever side of the turn point the cursor is on.
                        // With the turn point at (1000,700) and the cursor at (400,900), dp is
                        // (400,700), so it is on the left: the line runs to (-600,700), the bubble
                        // centre is (-100,700) and the number is at (-100,950).
                        if (dp.X >= turnPoint.X)
                        {
                            canvas.DrawLine(pen, turnPoint, dp.Clone().Add(1000, 0));
                            canvas.DrawArc(pen, dp.Clone().Add(500, 0), 500, 0, Math.PI * 2, false);
                            auxNumber.Location = dp + new Vector2(500, 250);
                            auxSymbol.Location = dp + new Vector2(500, -250);
                        }
                        else
                        {
                            canvas.DrawLine(pen, turnPoint, dp.Clone().Add(-1000, 0));
                            canvas.DrawArc(pen, dp.Clone().Add(-500, 0), 500, 0, Math.PI * 2, false);
                            auxNumber.Location = dp + new Vector2(-500, 250);
                            auxSymbol.Location = dp + new Vector2(-500, -250);
                        }
                        (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                        (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Renders a stored element. Only the Circle type draws anything here.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var ele = element as DimPointIndex;
            var pen = GetDrawPen(ele, true);
            switch (ele.PointIndexType)
            {
                case DimPointIndexType.Line:
                    break;
                case DimPointIndexType.Circle:
                    canvas.DrawArc(pen, ele.IndexPoint, ele.RangePoint.DistanceTo(ele.IndexPoint), 0, Math.PI * 2, false, matrix);
                    //当转折点到索引点的距离小于索引范围点到索引范围点时，绘制转折点到索引点的离开
                    if (ele.IndexPoint.DistanceTo(ele.TurnPoint) <= ele.IndexPoint.DistanceTo(ele.RangePoint))
                    {
                        canvas.DrawLine(pen, ele.IndexPoint, ele.TurnPoint, matrix);
                    }
                    //否则绘制索引范围点到转折点的离线
                    else
                    {
                        canvas.DrawLine(pen, ele.RangePoint, ele.TurnPoint, matrix);
                    }
                    //绘制转折线和索引点与文字
                    canvas.DrawLine(pen, ele.TurnPoint, ele.TextIndexPoint, matrix);
                    //绘制索引点和文字
                    var indexNumGaps = ele.Diameter * ele.DimScale;
                    if (ele.TextIndexPoint.X < ele.TurnPoint.X) indexNumGaps = -indexNumGaps;
                    var tempP1 = new Vector2(ele.TextIndexPoint.X + indexNumGaps, ele.TextIndexPoint.Y);
                    var tempP2 = new Vector2(ele.TextIndexPoint.X + indexNumGaps / 2, ele.TextIndexPoint.Y);
                    for (int i = 0; i < ele.IndexNum; i++)
                    {
                        // Each bubble's translation is combined with the caller's matrix. The
                        // circle, both texts and the segment are all drawn through it, so the
                        // texts keep their stored offset inside each bubble.
                        var tempM = matrix * new Matrix3().MakeTranslation(indexNumGaps * i, 0);
                        canvas.DrawArc(pen, tempP2, ele.Diameter * ele.DimScale / 2, 0, Math.PI * 2, false, tempM);
                        (ele.TextIndexNumber.RtAction as ElementAction).Draw(canvas, ele.TextIndexNumber, tempM);
                        (ele.TextIndexSymbol.RtAction as ElementAction).Draw(canvas, ele.TextIndexSymbol, tempM);
                        canvas.DrawLine(pen, ele.TextIndexPoint, tempP1, tempM);

                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Drag state written by SetDragGrip while a drag is in progress and read by DrawDragGrip.
        /// _dim stays null until the first drag.
        /// </summary>
        string _gripName;
        Vector2 _position;
        DimPointIndex _dim;
        /// <summary>
        /// Previews the drag on a clone with Transparency "80", so the stored element changes only
        /// when SetDragGrip receives isEnd. An orange line links the grip's old position to the
        /// cursor.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_dim == null)
                return;
            var dim = _dim.Clone() as DimPointIndex;
            dim.Transparency = "80";

            if (_gripName == "IndexPoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.IndexPoint, _position);
                dim.IndexPoint = _position;
            }
            if (_gripName == "RangePoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.RangePoint, _position);
                dim.RangePoint = _position;
            }
            if (_gripName == "TurnPoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.TurnPoint, _position);
                dim.TurnPoint = _position;
            }
            if (_gripName == "TextIndexPoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.TextIndexPoint, _position);
                // The previewed text point keeps the turn point's Y, which keeps the text line
                // horizontal.
                dim.TextIndexPoint = _position.Clone().SetY(_dim.TurnPoint.Y);
            }
            if(_gripName == "IndexNum")
            {
                canvas.DrawLine(Constants.AuxOrangePaint, _dim.IndexNumPoint, _position);
                // The bubble count is the floor of the horizontal distance from the text point
                // divided by the pitch, plus one. With a pitch of 1000, a drag 2500 away gives 3
                // bubbles, and anything under 1000 gives 1.
                var bubbleCount = (int)(Math.Abs(_position.X - _dim.TextIndexPoint.X) / (_dim.Diameter * _dim.DimScale)) + 1;
                dim.IndexNum = bubbleCount;
            }
            Draw(canvas, dim, Matrix3.Identity);
        }
        /// <summary>
        /// Circle adds an IndexPoint grip, plus a RangePoint grip only when the turn point is
        /// strictly outside the circle, which is when Draw starts the leader at the range point.
        /// Every type gets TurnPoint, TextIndexPoint and IndexNum grips.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var ele = element as DimPointIndex;
            List<ControlGrip> grips = new List<ControlGrip>();
            switch (ele.PointIndexType)
            {
                case DimPointIndexType.Line:
                    
                    break;
                case DimPointIndexType.Circle:
                    var grip = new ControlGrip() { Element = ele, Name = "IndexPoint", Position = ele.IndexPoint };
                    grips.Add(grip);
                    if (ele.IndexPoint.DistanceTo(ele.TurnPoint) > ele.IndexPoint.DistanceTo(ele.RangePoint))
                    {
                        var grip1 = new ControlGrip() { Element = ele, Name = "RangePoint", Position = ele.RangePoint };
                        grips.Add(grip1);
                    }
                    break;
                default:
                    break;
            }
            var grip2 = new ControlGrip() { Element = ele, Name = "TurnPoint", Position = ele.TurnPoint };
            grips.Add(grip2);
            var grip3 = new ControlGrip() { Element = ele, Name = "TextIndexPoint", Position = ele.TextIndexPoint };
            grips.Add(grip3);
            var grip4 = new ControlGrip() { Element = ele, Name = "IndexNum", Position = ele.IndexNumPoint };
            grips.Add(grip4);
            return grips.ToArray();
        }
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var ele = element as DimPointIndex;
            
            // While dragging, this only records the state for DrawDragGrip. The element is written
            // only when isEnd is true.
            if (isEnd == false)
            {
                _gripName = grip.Name;
                _position = position;
                _dim = ele;
                return;
            }
            if (grip.Name == "IndexPoint")
            {
                ele.IndexPoint = position;
            }
            if (grip.Name == "RangePoint")
            {
                ele.RangePoint = position;
            }
            if (grip.Name == "TurnPoint")
            {
                ele.TurnPoint = position;
            }
            if (grip.Name == "TextIndexPoint")
            {
                // Projects the drop displacement onto the direction from the turn point to the
                // text point, so the text point slides along its existing line. With the turn
                // point at (1000,700), the text point at (2000,700) and a drop at (2600,900), dir
                // is (1,0), the dot product is 600 and the text point becomes (2600,700).
                var dir = (ele.TextIndexPoint - ele.TurnPoint).Normalize();
                var v = (position - ele.TextIndexPoint).Dot(dir) * dir;
                ele.TextIndexPoint = ele.TextIndexPoint + v;
            }
            if (grip.Name == "IndexNum")
            {
                // Uses the same bubble-count rule as the DrawDragGrip preview.
                var bubbleCount = (int)(Math.Abs(position.X - ele.TextIndexPoint.X) / (ele.Diameter * ele.DimScale)) + 1;
                ele.IndexNum = bubbleCount;
            }
        }
        /// <summary>
        /// Draws the circle and leader through the rotation matrix. The text line is rebuilt from
        /// the transformed turn point using the untransformed offset, so the bubble row stays
        /// horizontal.
        /// </summary>
        public override void DrawRotate(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var ele = element as DimPointIndex;
            var pen = GetDrawPen(ele, true);
            switch (ele.PointIndexType)
            {
                case DimPointIndexType.Line:
                    break;
                case DimPointIndexType.Circle:
                    canvas.DrawArc(pen, ele.IndexPoint, ele.RangePoint.DistanceTo(ele.IndexPoint), 0, Math.PI * 2, false, matrix);
                    //当转折点到索引点的距离小于索引范围点到索引范围点时，绘制转折点到索引点的离开
                    if (ele.IndexPoint.DistanceTo(ele.TurnPoint) <= ele.IndexPoint.DistanceTo(ele.RangePoint))
                    {
                        canvas.DrawLine(pen, ele.IndexPoint, ele.TurnPoint, matrix);
                    }
                    //否则绘制索引范围点到转折点的离线
                    else
                    {
                        canvas.DrawLine(pen, ele.RangePoint, ele.TurnPoint, matrix);
                    }
                    var angle = matrix.GetAngle();
                    //两个点的相对位置不变
                    var offSetV = ele.TextIndexPoint -  ele.TurnPoint;
                    var tempPoint = ele.TurnPoint.Clone().ApplyMatrix3(matrix);
                    Vector2 tempPoint1;
                    Matrix3 m3;
                    // For angles in (π/2, 3π/2] the offset is reversed so the row extends the
                    // other way. For example, an offset of (1000,0) rotated by π gives tempPoint1
                    // = tempPoint - (1000,0).
                    if (angle > Math.PI/2 && angle <= Math.PI*3/2)
                    {
                        tempPoint1 = tempPoint - offSetV;
                        // Moves the texts to one pitch beyond tempPoint1 in the reversed
                        // direction. In Draw the texts sit half a pitch past the text point, so
                        // after this shift they land half a pitch left of tempPoint1, which is the
                        // centre of the first reversed bubble.
                        m3 = Matrix3.GetMove(ele.TextIndexPoint, tempPoint1 - offSetV.Normalize() * ele.Diameter * ele.DimScale);
                    }
                    else
                    {
                        tempPoint1 = tempPoint + offSetV;
                        m3 = Matrix3.GetMove(ele.TextIndexPoint, tempPoint1);
                    }
                    
                    canvas.DrawLine(pen, tempPoint, tempPoint1);
                    //绘制索引点和文字
                    var tempV = (tempPoint1 - tempPoint).Normalize();
                    var tempP1 = tempPoint1 + tempV * ele.Diameter * ele.DimScale;
                    var tempP2 = tempPoint1 + tempV * ele.Diameter * ele.DimScale / 2;
                    for (int i = 0; i < ele.IndexNum; i++)
                    {
                        // Steps each bubble along X only, with the sign of tempV.X so the row
                        // follows the line direction. The texts combine this step with m3.
                        var tempM =  new Matrix3().MakeTranslation(tempV.X * ele.Diameter * ele.DimScale * i, 0);
                        canvas.DrawArc(pen, tempP2, ele.Diameter * ele.DimScale / 2, 0, Math.PI * 2, false, tempM);
                        (ele.TextIndexNumber.RtAction as ElementAction).Draw(canvas, ele.TextIndexNumber, m3 * tempM);
                        (ele.TextIndexSymbol.RtAction as ElementAction).Draw(canvas, ele.TextIndexSymbol, m3 * tempM);
                        canvas.DrawLine(pen, tempPoint1, tempP1);

                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Mirrors the shape the same way as DrawRotate, but the choice depends on the mirror axis
        /// angle. Near-vertical axes, with angles in (π/4, 3π/4] or (5π/4, 7π/4] such as (0,1) at
        /// π/2, reverse the text line.
        /// </summary>
        public override void DrawMirror(LcCanvas2d canvas, LcElement element, Matrix3 matrix, Vector2 axisDir)
        {
            var ele = element as DimPointIndex;
            var pen = GetDrawPen(ele, true);
            switch (ele.PointIndexType)
            {
                case DimPointIndexType.Line:
                    
                    break;
                case DimPointIndexType.Circle:
                    canvas.DrawArc(pen, ele.IndexPoint, ele.RangePoint.DistanceTo(ele.IndexPoint), 0, Math.PI * 2, false, matrix);
                    //当转折点到索引点的距离小于索引范围点到索引范围点时，绘制转折点到索引点的离开
                    if (ele.IndexPoint.DistanceTo(ele.TurnPoint) <= ele.IndexPoint.DistanceTo(ele.RangePoint))
                    {
                        canvas.DrawLine(pen, ele.IndexPoint, ele.TurnPoint, matrix);
                    }
                    //否则绘制索引范围点到转折点的离线
                    else
                    {
                        canvas.DrawLine(pen, ele.RangePoint, ele.TurnPoint, matrix);
                    }
                    //计算M3
                    var angle = axisDir.Angle();
                    //两个点的相对位置不变
                    var offSetV = ele.TextIndexPoint - ele.TurnPoint;
                    var tempPoint = ele.TurnPoint.Clone().ApplyMatrix3(matrix);
                    Vector2 tempPoint1;
                    Matrix3 m3;
                    if (angle > Math.PI / 4 && angle <= 3 * Math.PI / 4 || angle > Math.PI * 5 / 4 && angle <= Math.PI * 7 / 4)
                    {
                        tempPoint1 = tempPoint - offSetV;
                        // The reversed text shift is one pitch along negative X, not along the
                        // offset direction.
                        m3 = Matrix3.GetMove(ele.TextIndexPoint, tempPoint1 - new Vector2(ele.Diameter * ele.DimScale,0));
                    }
                    else
                    {
                        tempPoint1 = tempPoint + offSetV;
                        m3 = Matrix3.GetMove(ele.TextIndexPoint, tempPoint1);
                    }

                    canvas.DrawLine(pen, tempPoint, tempPoint1);
                    //绘制索引点和文字
                    var tempV = (tempPoint1 - tempPoint).Normalize();
                    var tempP1 = tempPoint1 + tempV * ele.Diameter * ele.DimScale;
                    var tempP2 = tempPoint1 + tempV * ele.Diameter * ele.DimScale / 2;
                    for (int i = 0; i < ele.IndexNum; i++)
                    {
                        var tempM = new Matrix3().MakeTranslation(tempV.X * ele.Diameter * ele.DimScale * i, 0);
                        canvas.DrawArc(pen, tempP2, ele.Diameter * ele.DimScale / 2, 0, Math.PI * 2, false, tempM);
                        (ele.TextIndexNumber.RtAction as ElementAction).Draw(canvas, ele.TextIndexNumber, m3 * tempM);
                        (ele.TextIndexSymbol.RtAction as ElementAction).Draw(canvas, ele.TextIndexSymbol, m3 * tempM);
                        canvas.DrawLine(pen, tempPoint1, tempP1);

                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Exposes DimScale as the single editable property, with Double as its type.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>()
            {
                new PropertyObserver()
                {
                    Name = "DimScale",
                    DisplayName = "出图比例",
                    CategoryName = "General",
                    CategoryDisplayName = "常规",
                    PropType = PropertyType.Double,
                    Getter = ele => (ele as DimPointIndex).DimScale,
                    Setter = (ele, value) =>
                    {
                        // A new value is kept only if it parses as an int and is positive. Inputs
                        // such as "2.5", "0" or "-1" are ignored, and the old value stays.
                        if (int.TryParse(value.ToString(), out int newValue))
                        {
                            if(newValue > 0)
                                (ele as DimPointIndex).DimScale = newValue;
                        }
                    },
                },
            };
        }
    }
}
