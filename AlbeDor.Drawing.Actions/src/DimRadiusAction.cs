/*
 * Implements the interactive command, the rendering, the grip editing and the property list for
 * radius dimensions on arcs, circles and arc segments of polylines. ExecCreate asks for a curve
 * and then a point, derives the point where a ray from the centre through that point meets the
 * curve, and builds a DimRadial from centre, that point and the picked point. While the second
 * point is pending, DrawTemp previews the leader, arrow and "R" label from the remembered Arc2d or
 * Circle2d. Grip editing works in two phases: SetDragGrip records the grip name and position on
 * every move and commits them with SetProps only when the drag ends, while DrawDragGrip previews
 * the change on a clone. GetPropertyObservers reshapes the base property list by removing one
 * entry and splicing in line-and-arrow settings.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Action object for radial dimensions. Instances made with an editor run the create command,
    /// and the parameterless instance registered in Initilize serves drawing and grip calls.
    /// </summary>
    public class DimRadiusAction : DimAction
    {
        #region 静态字段
        /// <summary>
        /// 创建方法集合
        /// </summary>
        static readonly LcCreateMethod[] CreateMethods;
        #endregion

        #region 私有属性
        /// <summary>
        /// Arc picked in the first step, either an LcArc's arc or the first arc segment of a
        /// polyline near the pick. DrawTemp and the creation branch test it before DimCircle2d, so
        /// if both are set the arc is the one used.
        /// </summary>
        private Arc2d DimArc2d { get; set; }
        /// <summary>
        /// Circle picked in the first step; it is used only while DimArc2d is null.
        /// </summary>
        private Circle2d DimCircle2d { get; set; }
        /// <summary>
        /// Grip name recorded by SetDragGrip during a drag ("Center", "Intersection" or
        /// "TextPoint"), read again when the drag ends and by DrawDragGrip.
        /// </summary>
        private string DimRadialGridName { get; set; }
        /// <summary>
        /// Latest drag position; the end-of-drag commit uses this stored value, not the position
        /// argument of the final call.
        /// </summary>
        private Vector2 DimRadialGridPosition { get; set; }
        /// <summary>
        /// Clone of the element being dragged, replaced on each SetDragGrip call, so DrawDragGrip
        /// can move its points without touching the real element.
        /// </summary>
        private DimRadial DimRadial { get; set; }
        /// <summary>
        /// Second-step input; DrawTemp reads its InputP as the live cursor point.
        /// </summary>
        private PointInputer PointInputer { get; set; }
        private ElementInputerOnce ElementInputerOnce { get; set; }
        /// <summary>
        /// Document cached at construction; CreateDimElement creates the text object through it.
        /// </summary>
        private LcDocument LcDocument { get; set; }
        /// <summary>
        /// True between the first non-final SetDragGrip call and the final one; DrawDragGrip draws
        /// a preview only while it is set.
        /// </summary>
        private bool IsChange { get; set; }
        #endregion

        #region 构造函数
        /// <summary>
        /// Creates an instance without inputers or a cached document. Initilize registers such an
        /// instance, which is used only for Draw, grip and property calls.
        /// </summary>
        public DimRadiusAction() { }
        /// <summary>
        /// Echoes the command name to the command line and creates the two inputers used by the two
        /// steps of ExecCreate.
        /// </summary>
        public DimRadiusAction(IDocumentEditor docEditor) : base(docEditor)
        {
            this.commandCtrl.WriteInfo("命令 ：DRA");
            PointInputer = new PointInputer(docEditor);
            ElementInputerOnce = new ElementInputerOnce(docEditor);
            LcDocument = docRt.Document;
        }
        #endregion

        #region 静态构造函数
        /// <summary>
        /// Builds the single two-step create method: step 0 asks for a circle or arc, and step 1
        /// asks for the dimension line position.
        /// </summary>
        static DimRadiusAction()
        {
            CreateMethods = new LcCreateMethod[] {
                new LcCreateMethod {
                    Name = "创建半径标注",
                    Description = "创建半径标注",
                    Steps = new LcCreateStep[]{ 
                        new LcCreateStep { Name = "Step0", Options = "选择圆或圆弧:"},
                        new LcCreateStep { Name = "Step1", Options = "指示尺寸线位置:"},
                    },
                },
            };
        }
        #endregion

        #region 初始化
        /// <summary>
        /// Registers a parameterless instance both as ElementActions.DimRadial and as the
        /// document-level handler for BuiltinElementType.DimRadial, so DimRadial elements are drawn
        /// and edited through this class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimRadial = new DimRadiusAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimRadial, ElementActions.DimRadial);
        }
        #endregion

        #region 基本动作
        /// <summary>
        /// 用户输入
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            // async void, so callers cannot await the command. Every exit path either calls Cancel
            // or reaches EndCreating after the loop.
            await StartCreating();

            var curMethod = CreateMethods[0];

            // The loop ends only through a break after a dimension is created, or through a return
            // on cancel or null input. A rejected or unusable pick starts the selection again.
            while (true)
            {
                // 选择第一个对象
                var step = curMethod.Steps[0];
                // Switches dynamic input to its non-coordinate state for object picking; the
                // second step switches it back to coordinate entry.
                ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                var input = await ElementInputerOnce.Execute(step.Options);
                if (ElementInputerOnce.isCancelled)
                {
                    Cancel();
                    return;
                }
                if (input == null)
                {
                    Cancel();
                    return;
                }
                // A null ValueX with a non-null result skips creation, and the loop prompts for an
                // object again.
                if (input.ValueX != null)
                {
                    var element = (LcElement)input.ValueX;

                    #region 获取尺寸线对象
                    // When the element is an LcArc its arc is taken directly. A polyline
                    // contributes the first Arc2d segment within tolerance 10 of the pick point
                    // stored in input.Extent. A circle fills DimCircle2d. Any other element type
                    // prints a message and restarts the selection.
                    if (element is LcArc arc)
                    {
                        DimArc2d = arc.Arc;
                    }
                    else if (element is LcPolyLine polyline)
                    {
                        foreach (var curve in polyline.Curve2ds)
                        {
                            // Only arc segments are tested, so a pick on a straight polyline
                            // segment leaves both curve fields unchanged.
                            if (curve.Type == Curve2dType.Arc2d && curve.IsPointOn((Vector2)input.Extent, 10))
                            {
                                DimArc2d = (Arc2d)curve;
                                break;
                            }
                        }
                    }
                    else if (element is LcCircle circle)
                    {
                        DimCircle2d = circle.Circle;
                    }
                    else
                    {
                        commandCenter.WriteInfo("所选对象不是圆或圆弧。");
                        continue;
                    }
                    #endregion

                    // 尺寸线位置
                    InputResult input1;
                    // Repeats the point prompt while the result carries no value. A cancel or a
                    // null result ends the whole command.
                    do
                    {
                        var step1 = curMethod.Steps[1];
                        PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                        input1 = await PointInputer.Execute(step1.Options);
                        if (PointInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (input1 == null)
                        {
                            Cancel();
                            return;
                        }
                    }
                    while (input1.ValueX == null);

                    Vector2 p = (Vector2)input1.ValueX;

                    #region 创建对象
                    // The ray from the centre through p finds where the dimension line meets the
                    // curve. For example, with centre (0,0), radius 5 and p (20,0), the ray points
                    // along +X and startp is expected at (5,0). The dimension is then built from
                    // centre, that point and p.
                    if (DimArc2d != null)
                    {
                        Ray2d ray = new Ray2d(DimArc2d.Center, p - DimArc2d.Center);
                        Vector2 startp = Intersect2d.ArcOutWithRay(DimArc2d, ray)[0];
                        var dimRadial = docRt.Document.CreateObject<DimRadial>(DimArc2d.Center, startp, p);
                        // Attaches the text and adds the dimension to the active set; the break
                        // then leaves the outer loop, so one command creates one dimension.
                        CreateDimElement(dimRadial);
                        break;
                    }
                    else if (DimCircle2d != null)
                    {
                        Ray2d ray = new Ray2d(DimCircle2d.Center, p - DimCircle2d.Center);
                        Vector2 startp = Intersect2d.CircleWithRay(DimCircle2d, ray)[0];
                        var dimRadial = docRt.Document.CreateObject<DimRadial>(DimCircle2d.Center, startp, p);
                        CreateDimElement(dimRadial);
                        break;
                    }
                    #endregion
                }
            }

            EndCreating();
        }
        /// <summary>
        /// Besides the base cancellation, removes the prompt this command wrote to the command
        /// line.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }
        #endregion

        #region 逻辑方法
        /// <summary>
        /// Creates a new text object and ties it to the dimension: it sits at the dimension's text
        /// location, its height is TextHeight scaled by DimScale (2.5 at scale 10 gives 25), and it
        /// takes the dimension's colour and style and is centred. The dimension is then added to
        /// the viewport's active element set.
        /// </summary>
        private void CreateDimElement(DimRadial dimRadial)
        {
            var text = LcDocument.CreateObject<LcText>();
            dimRadial.DimText = text;
            dimRadial.DimText.Location = dimRadial.RadialData.TextLocation;
            dimRadial.DimText.Height = dimRadial.TextHeight * dimRadial.DimScale;
            text.Color = dimRadial.TextColor;
            text.TextStyleName = dimRadial.TextStyle;
            text.AlignmentMode = Alignment.Center;
            vportRt.ActiveElementSet.AddLcDim(dimRadial);
        }
        #endregion

        #region dim realize
        /// <summary>
        /// Element is cast without checking, so this expects a DimRadial. The leader and arrow are
        /// skipped when IsHide_Dimension2 is set, but the text is always drawn.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dim = element as DimRadial;
            var pen = GetDimensionLineDrawPen(dim);
            if (!dim.IsHide_Dimension2)
            {
                // The text is inside the circle when its distance from the centre is less than
                // Length. Then the line runs from the chord point toward the centre, ending 400
                // units past the text. For example, with centre (0,0), text (30,0) and Length 50,
                // endp is (-370,0). Otherwise the line starts at the centre and extends 400 units
                // beyond the text, away from the centre.
                if (dim.RadialData.TextLocation.DistanceTo(dim.Center) < dim.Length)
                {

                    var endp = dim.TextLocation + (dim.Center - dim.TextLocation).Normalize() * 400;
                    canvas.DrawLine(pen, dim.ChordPoint, endp, matrix);
                    DrawCADArrow(canvas, dim, matrix, dim.ArrowType_Start, dim.ChordPoint, dim.Rotation);
                }
                else
                {
                    var endp = dim.TextLocation + (dim.TextLocation - dim.Center).Normalize() * 400;
                    canvas.DrawLine(pen, dim.Center, endp, matrix);
                    DrawCADArrow(canvas, dim, matrix, dim.ArrowType_Start, dim.ChordPoint, dim.Rotation);
                }
            }
            DrawDimText(canvas, dim, matrix);
        }
        /// <summary>
        /// Previews the dimension for the live cursor point during step 1; it draws nothing until a
        /// curve has been chosen.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            var dimstyle = docRt.Document.ActiveDimStyle;
            Vector2 p = PointInputer.InputP;
            if (DimArc2d == null && DimCircle2d == null)
            {
                return;
            }
            var auxTextPen = GetAuxDimensionLineDrawPen();
            // Preview arrow size follows the active style: with ArrowSize 2.5 and DimScale 1,
            // longsize is 3.5 and shortsize is 3.5/9, about 0.39.
            double arrowSize = dimstyle.ArrowSize * dimstyle.DimScale;
            double longsize = 1.4 * arrowSize;
            double shortsize = longsize / 9;
            if (DimArc2d != null)
            {
                Ray2d ray = new Ray2d(DimArc2d.Center, p - DimArc2d.Center);
                Vector2 startp = Intersect2d.ArcOutWithRay(DimArc2d, ray)[0];
                // With the cursor inside the radius, the arrow angle is turned by 180 degrees and
                // the leader runs from the curve point toward the centre, ending one text height
                // past the cursor. Outside, the unturned angle is used and the leader runs from
                // the centre to one text height beyond the cursor.
                if (p.DistanceTo(DimArc2d.Center) < DimArc2d.Radius)
                {
                    var inputPointAngle = new Line2d(DimArc2d.Center, p).Angle * 180 / Math.PI + 180;
                    DrawAuxStartArrow(canvas, startp, inputPointAngle, longsize, shortsize);
                    var endp = p + (DimArc2d.Center - p).Normalize() * dimstyle.TextHeight;
                    canvas.DrawLine(auxTextPen, startp, endp);
                }
                else
                {
                    var inputPointAngle = new Line2d(DimArc2d.Center, p).Angle * 180 / Math.PI;
                    DrawAuxEndArrow(canvas, startp, inputPointAngle, longsize, shortsize);
                    var endp = p + (p - DimArc2d.Center).Normalize() * dimstyle.TextHeight;
                    canvas.DrawLine(auxTextPen, DimArc2d.Center, endp);
                }
                // The label sits at the cursor and follows the centre-to-cursor angle. When the
                // cursor's X is not greater than the centre's X, 180 degrees is added, which turns
                // the label over on the left side.
                var textPaint = new LcTextPaint
                {
                    Color = new Color(0xffffff),
                    FontName = "仿宋",
                    FontName2 = "仿宋",
                    Size = dimstyle.TextHeight * dimstyle.DimScale,
                    WordSpace = 5,
                    WidthFactor = 1,
                    Position = p,
                    Rotation = p.X > DimArc2d.Center.X ? new Line2d(DimArc2d.Center, p).Angle * 180 / Math.PI : new Line2d(DimArc2d.Center, p).Angle * 180 / Math.PI + 180,
                };
                // Label is "R" plus the radius rounded to two decimals, for example radius 12.3456
                // shows "R12.35".
                canvas.DrawText(textPaint, "R" + Math.Round(DimArc2d.Radius,2).ToString(), new Matrix3(), out _);
                // When IsRayIntersectingArc reports false for the cursor, an auxiliary arc is
                // drawn about the same centre between startp and whichever arc endpoint is closer
                // to the cursor.
                if (!Arc2d.IsRayIntersectingArc(p, DimArc2d))
                {
                    if (p.DistanceTo(DimArc2d.Startp) < p.DistanceTo(DimArc2d.Endp))
                    {
                        canvas.DrawCurve(auxTextPen, Arc2d.CreatePCE(startp, DimArc2d.Center, DimArc2d.Startp), new Matrix3());
                    }
                    else
                    {

                        canvas.DrawCurve(auxTextPen, Arc2d.CreatePCE(DimArc2d.Endp, DimArc2d.Center, startp), new Matrix3());
                    }
                }
            }
            else if (DimCircle2d != null)
            {
                // Same preview as the arc branch, but with no extension arc, since a circle has no
                // endpoints.
                Ray2d ray = new Ray2d(DimCircle2d.Center, p - DimCircle2d.Center);
                Vector2 startp = Intersect2d.CircleWithRay(DimCircle2d, ray)[0];
                if (p.DistanceTo(DimCircle2d.Center) < DimCircle2d.Radius)
                {
                    var inputPointAngle = new Line2d(DimCircle2d.Center, p).Angle * 180 / Math.PI + 180;
                    DrawAuxStartArrow(canvas, startp, inputPointAngle, longsize, shortsize);
                    var endp = p + (DimCircle2d.Center - p).Normalize() * dimstyle.TextHeight;
                    canvas.DrawLine(auxTextPen, startp, endp);
                }
                else
                {
                    var inputPointAngle = new Line2d(DimCircle2d.Center, p).Angle * 180 / Math.PI;
                    DrawAuxEndArrow(canvas, startp, inputPointAngle, longsize, shortsize);
                    var endp = p + (p - DimCircle2d.Center).Normalize() * dimstyle.TextHeight;
                    canvas.DrawLine(auxTextPen, DimCircle2d.Center, endp);
                }
                var textPaint = new LcTextPaint
                {
                    Color = new Color(0xffffff),
                    FontName = "仿宋",
                    FontName2 = "仿宋",
                    Size = dimstyle.TextHeight * dimstyle.DimScale,
                    WordSpace = 5,
                    WidthFactor = 1,
                    Position = p,
                    Rotation = p.X > DimCircle2d.Center.X ? new Line2d(DimCircle2d.Center, p).Angle * 180 / Math.PI : new Line2d(DimCircle2d.Center, p).Angle * 180 / Math.PI + 180,
                };
                canvas.DrawText(textPaint, "R" + Math.Round(DimCircle2d.Radius,2).ToString(), new Matrix3(), out _);
            }
        }
        #endregion

        #region 钳制
        /// <summary>
        /// Returns three grips in this order: the centre, the chord point under the name
        /// "Intersection", and the text location under "TextPoint". SetDragGrip and DrawDragGrip
        /// dispatch on these names.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            DimRadial dimRadial = element as DimRadial;
            List<ControlGrip> list = new List<ControlGrip>();
            ControlGrip cg_ld0 = new ControlGrip
            {
                Element = dimRadial,
                Name = "Center",
                Position = dimRadial.Center,
            };
            list.Add(cg_ld0);
            ControlGrip cg_textPoint = new ControlGrip
            {
                Element = dimRadial,
                Name = "Intersection",
                Position = dimRadial.ChordPoint,
            };
            list.Add(cg_textPoint);
           
            ControlGrip cg_location = new ControlGrip
            {
                Element = dimRadial,
                Name = "TextPoint",
                Position = dimRadial.RadialData.TextLocation,
            };
            list.Add(cg_location);
            return list.ToArray();
        }
        /// <summary>
        /// Called repeatedly during a drag. Every call re-clones the element into DimRadial for
        /// DrawDragGrip. Non-final calls only record the grip and position. The final call (isEnd)
        /// applies the recorded position to the real element through SetProps.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            DimRadial dim = element as DimRadial;

            DimRadial = dim.Clone() as DimRadial;

            if (!isEnd)
            {
                DimRadialGridName = grip.Name;
                DimRadialGridPosition = position;
                IsChange = true;
                return;
            }
            // Commit phase: clears the preview flag and uses the last recorded grip name and
            // position, not the arguments of this call.
            IsChange = false;
            if (DimRadialGridName == "Center")
            {
                dim.SetProps((DimRadial.PN_Center, DimRadialGridPosition));
            }
            if (DimRadialGridName == "Intersection")
            {
                dim.SetProps((DimRadial.PN_ChordPoint, DimRadialGridPosition));
            }
            // Moving the text keeps the radius but turns the chord point toward the new text
            // position. For example, with centre (0,0), chord point (10,0) and text dragged to
            // (0,20), the new chord point is (0,10).
            if (DimRadialGridName == "TextPoint")
            {
                var templd = new RadialData();
                templd.TextLocation = DimRadialGridPosition;
                templd.Center = dim.Center;
                double dist = dim.Center.DistanceTo(dim.ChordPoint);
                templd.ChonrdPoint = dim.Center + (DimRadialGridPosition - dim.RadialData.Center).Normalize() * dist;
                dim.SetProps((DimRadial.PN_DimData, templd));
            }

        }
        /// <summary>
        /// Draws the drag preview on the clone made by SetDragGrip. The clone's points are moved in
        /// place with translation matrices, then the clone is drawn with Draw, so the real element
        /// is not changed until the drag ends.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (DimRadial == null) return;
            if (IsChange)
            {
                // Centre drag: draws a guide from the old centre to the cursor and moves the
                // centre there. The chord point is then placed at the original radius from the new
                // centre, along the direction toward the text location.
                if (DimRadialGridName == "Center")
                {
                    double dist = DimRadial.Center.Clone().DistanceTo(DimRadial.ChordPoint);

                    canvas.DrawLine(Constants.AuxOrangePaint, DimRadial.Center, DimRadialGridPosition);
                    var matrix = Matrix3.GetMove(DimRadial.Center, DimRadialGridPosition);

                    DimRadial.Center.ApplyMatrix3(matrix);

                    Vector2 newChordPoint = DimRadialGridPosition + (DimRadial.RadialData.TextLocation - DimRadialGridPosition).Normalize() * dist;
                    var matrix1 = Matrix3.GetMove(DimRadial.ChordPoint, newChordPoint);
                    DimRadial.ChordPoint.ApplyMatrix3(matrix1);


                }
                // Chord drag: the chord point turns to the cursor direction at the same radius.
                // The text is placed at its old distance from the centre along that direction,
                // plus TextOffsetDir times TextOffset times DimScale.
                if (DimRadialGridName == "Intersection")
                {
                    double dist = DimRadial.Center.DistanceTo(DimRadial.ChordPoint);
                    double dist2 = DimRadial.Center.DistanceTo(DimRadial.RadialData.TextLocation);

                    canvas.DrawLine(Constants.AuxOrangePaint, DimRadial.ChordPoint, DimRadialGridPosition);
                    Vector2 newChordPoint = DimRadial.Center + (DimRadialGridPosition - DimRadial.RadialData.Center).Normalize() * dist;

                    var matrix1 = Matrix3.GetMove(DimRadial.ChordPoint, newChordPoint);
                    DimRadial.ChordPoint.ApplyMatrix3(matrix1);

                    Vector2 newTextLocation = DimRadial.Center + (DimRadialGridPosition - DimRadial.Center).Normalize() * dist2 + DimRadial.TextOffsetDir * DimRadial.TextOffset * DimRadial.DimScale;
                    var matrix2 = Matrix3.GetMove(DimRadial.DimText.Location, newTextLocation);
                    DimRadial.DimText.Location.ApplyMatrix3(matrix2);

                }
                // Text drag: the text follows the cursor, and the chord point turns to face it at
                // the unchanged radius.
                if (DimRadialGridName == "TextPoint")
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimRadial.DimText.Location, DimRadialGridPosition);
                    var matrix = Matrix3.GetMove(DimRadial.DimText.Location, DimRadialGridPosition);
                    DimRadial.DimText.Location.ApplyMatrix3(matrix);

                    double dist = DimRadial.Center.DistanceTo(DimRadial.ChordPoint);
                    Vector2 newChordPoint = DimRadial.Center + (DimRadialGridPosition - DimRadial.RadialData.Center).Normalize() * dist;

                    var matrix1 = Matrix3.GetMove(DimRadial.ChordPoint, newChordPoint);
                    DimRadial.ChordPoint.ApplyMatrix3(matrix1);
                }
                Draw(canvas, DimRadial, Matrix3.Identity);

            }
        }
        #endregion

        #region 属性编辑器
        /// <summary>
        /// Removes the entry at index 8 of the base list, then inserts the 14 line-and-arrow
        /// observers starting at index 2. This depends on the order of the base list.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            var propertyObservers = base.GetPropertyObservers();
            propertyObservers.RemoveAt(8);
            // Each observer casts the element to LcDim. Numeric setters ignore text that does not
            // parse and reject zero or negative values with an error box. Colour getters map a
            // value back to its name with FirstOrDefault, so an unlisted colour yields a null
            // name. The centre-mark setter falls back to the default key when the name is not in
            // DimCenterMarkMap.
            var dirmsetting = new List<PropertyObserver>
            {
                //直线和箭头
                new PropertyObserver
                {
                    // The arrow type is chosen from a fixed list of two names, and the chosen
                    // string is stored unchanged as ArrowType_Start, the same arrow type that Draw
                    // passes to DrawCADArrow.
                    Name = "Arrows1", DisplayName = "箭头1", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => new string[]{ "实心闭合","建筑标记"},
                    Getter = ele =>(ele as LcDim).ArrowType_Start,
                    Setter = (ele, value) => { (ele as LcDim).ArrowType_Start = value.ToString(); }
                },
                new PropertyObserver
                {
                    Name = "ArrowsSize", DisplayName = "箭头大小", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头",
                    Getter = ele =>(ele as LcDim).ArrowSize,
                    Setter = (ele, value) => { if (double.TryParse(value.ToString(), out var v)) { if (v > 0) (ele as LcDim).ArrowSize = v; else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } }
                },
                new PropertyObserver
                {
                    Name = "CenterMarkType", DisplayName = "圆心标记", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => ValueFrom.DimCenterMarkMap.Values.ToArray(),
                    Getter = ele =>ValueFrom.DimCenterMarkMap[(ele as LcDim).CenterMarkType],
                    Setter = (ele, value) => { (ele as LcDim).CenterMarkType = ValueFrom.DimCenterMarkMap.FirstOrDefault(c => c.Value == value.ToString()).Key; }
                },
                new PropertyObserver
                {
                    Name = "CenterMarkSize", DisplayName = "圆心标记大小", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头",
                    Getter = ele =>(ele as LcDim).CenterMarkSize,
                    Setter = (ele, value) => { if (double.TryParse(value.ToString(), out var v)) { if (v > 0) (ele as LcDim).CenterMarkSize = v; else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } }
                },
                new PropertyObserver
                {
                    Name = "LineWeight_DimensionLine", DisplayName = "尺寸线线宽", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头",
                    Getter = ele =>(ele as LcDim).LineWeight_DimensionLine,
                    Setter = (ele, value) => { (ele as LcDim).LineWeight_DimensionLine = value.ToString(); }
                },
                new PropertyObserver
                {
                    Name = "IsHide_Dimension1", DisplayName = "尺寸线1", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => ValueFrom.OpenOrClose,
                    Getter = ele =>(ele as LcDim).IsHide_Dimension1?"关":"开",
                    Setter = (ele, value) => { (ele as LcDim).IsHide_Dimension1 = value?.ToString() == "关"; }
                },
                new PropertyObserver
                {
                    Name = "Color_DimensionLine", DisplayName = "尺寸线颜色", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                    Getter = ele =>ValueFrom.ColorList.FirstOrDefault(c=>c.Value==(ele as LcDim).Color_DimensionLine).Key,
                    Setter = (ele, value) => { (ele as LcDim).Color_DimensionLine = ValueFrom.ColorList[value.ToString()]; }
                },
                new PropertyObserver
                {
                    Name = "LineType_DimensionLine", DisplayName = "尺寸线的线型", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => Linetypes,
                    Getter = ele =>(ele as LcDim).LineType_DimensionLine,
                    Setter = (ele, value) => { (ele as LcDim).LineType_DimensionLine = value.ToString(); }
                },
                new PropertyObserver
                {
                    Name = "IsHide_ExtensionLine", DisplayName = "尺寸界线", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => ValueFrom.OpenOrClose,
                    Getter = ele =>(ele as LcDim).IsHide_ExtensionLine1?"关":"开",
                    Setter = (ele, value) => { (ele as LcDim).IsHide_ExtensionLine1 = value.ToString() == "关"?true:false; }
                },
                new PropertyObserver
                {
                    Name = "LineWeight_ExtensionLine", DisplayName = "尺寸界线宽度", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头",
                    Getter = ele =>(ele as LcDim).LineWeight_ExtensionLine,
                    Setter = (ele, value) => { (ele as LcDim).LineWeight_ExtensionLine = value.ToString(); }
                },
                new PropertyObserver
                {
                    Name = "LineType_ExtensionLine", DisplayName = "尺寸界线类型", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => Linetypes,
                    Getter = ele =>(ele as LcDim).LineType_ExtensionLine1,
                    Setter = (ele, value) => { (ele as LcDim).LineType_ExtensionLine1 = value.ToString(); }
                },
                new PropertyObserver
                {
                    Name = "ExceedingLength_ExtensionLine", DisplayName = "尺寸界线范围", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头",
                    Getter = ele =>(ele as LcDim).ExceedingLength_ExtensionLine,
                    Setter = (ele, value) => { if (double.TryParse(value.ToString(), out var v)) { if (v > 0) (ele as LcDim).ExceedingLength_ExtensionLine = v; else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } }
                },
                new PropertyObserver
                {
                    Name = "Color_ExtensionLine", DisplayName = "尺寸界线颜色", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头", PropType = PropertyType.Array,
                    Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                    Getter = ele =>ValueFrom.ColorList.FirstOrDefault(c=>c.Value==(ele as LcDim).Color_ExtensionLine).Key,
                    Setter = (ele, value) => { (ele as LcDim).Color_ExtensionLine = ValueFrom.ColorList[value.ToString()]; }
                },
                new PropertyObserver
                {
                    Name = "OffsetLength_ExtensionLine", DisplayName = "尺寸界线偏移", CategoryName = "LineAndArrows", CategoryDisplayName = "直线和箭头",
                    Getter = ele =>(ele as LcDim).OffsetLength_ExtensionLine,
                    Setter = (ele, value) => { if (double.TryParse(value.ToString(), out var v)) { if (v > 0) (ele as LcDim).OffsetLength_ExtensionLine = v; else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } }
                },

            };
            // Index 2 places the inserted settings after the first two base entries, and the list
            // returned is the modified base list itself.
            propertyObservers.InsertRange(2, dirmsetting);
            return propertyObservers;
        }
        #endregion
    }
}
