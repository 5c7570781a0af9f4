/*
 * Runs the rotated linear dimension command and provides drawing, grip editing and property-panel
 * entries for DimRotated elements. ExecCreate asks for two extension-line origins and a
 * dimension-line location through a PointInputer. It picks a horizontal (0) or vertical (90)
 * orientation from where the third point falls, then passes the new element to CreateDimElement,
 * which adds text, binds snapped elements and inserts it. While input is pending, DrawTemp
 * previews the dimension from the same XLine1Point, XLine2Point and Rotation state that ExecCreate
 * fills in. Grip edits work in pairs: SetDragGrip records a drag and applies it at the end, while
 * DrawDragGrip previews it on a cloned copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using AlbeDor.MathLib;
using AlbeDor.Drawing.Actions.Action;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{

    /// <summary>
    /// Two kinds of instance exist: one built with an editor for each command run, which uses the
    /// input and picked-point state below, and a parameterless one that Initilize registers as the
    /// element action for DimRotated.
    /// </summary>
    public class DimRotatedAction : DimAction
    {
        /// <summary>
        /// Reads points for the three creation steps; it is set to null once the command finishes,
        /// so DrawTemp must not run after that.
        /// </summary>
        private PointInputer PointInputer { get; set; }
        private LcDocument LcDocument { get; set; }
        /// <summary>
        /// Name of the grip from the most recent in-progress drag; SetDragGrip applies it when the
        /// drag ends.
        /// </summary>
        private string DimRotatedGridName { get; set; }
        /// <summary>
        /// Last cursor position reported while dragging; the end-of-drag branch writes this value,
        /// not the position passed with the final call.
        /// </summary>
        private Vector2 DimRotatedPosition { get; set; }
        /// <summary>
        /// Working clone that DrawDragGrip moves and draws so the real element stays unchanged
        /// until the drag ends.
        /// </summary>
        private DimRotated DimRotated { get; set; }
        /// <summary>
        /// True between the first in-progress drag call and the end call; DrawDragGrip draws
        /// nothing while it is false.
        /// </summary>
        private bool IsChange { get; set; }

        /// <summary>
        /// Origins and orientation chosen during creation; DrawTemp reads them and also rewrites
        /// Rotation as the cursor moves.
        /// </summary>
        Vector2 XLine1Point { get; set; }
        Vector2 XLine2Point { get; set; }
        Vector2 DimLinePoint { get; set; }
        double Rotation { get; set; }

        /// <summary>
        /// Elements the origins snapped to, if any; CreateDimElement binds the finished dimension
        /// to them with the matching picked point.
        /// </summary>
        private LcElement firstSnapElement;
        private LcElement secondSnapElement;

        /// <summary>
        /// Used only by Initilize, so this instance has no editor, input or document of its own.
        /// </summary>
        private DimRotatedAction() : base() { }

        public DimRotatedAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Echoes the command name to the command line when the command starts.
            commandCtrl.WriteInfo("命令：DimLinear");
            PointInputer = new PointInputer(docEditor, null);

            // Placeholders for the grip-drag preview state.
            DimRotatedPosition = new Vector2();
            DimRotated = new DimRotated();

            LcDocument = docRt.Document;
        }

        /// <summary>
        /// The single creation method, whose three steps give the prompt for the first origin, the
        /// second origin and the dimension-line location, in that order.
        /// </summary>
        static readonly LcCreateMethod[] CreateMethods = {
            new LcCreateMethod{
                Name = "创建线性标注",
                Description = "创建线性标注",
                Steps = new LcCreateStep[]{
                        new LcCreateStep(){
                            Name = "Step0", Options = "指定第一个尺寸界线原点或 <选择对象>:"
                        },
                        new LcCreateStep(){
                            Name = "Step1", Options = "指定第二条尺寸界线原点:"
                        },
                        new LcCreateStep(){
                            Name = "Step2",
                            Options = "指定尺寸线位置:"
                        },
                    }
            }
        };


        /// <summary>
        /// Registers a shared instance both in ElementActions and in the document's element-action
        /// table under BuiltinElementType.DimRotated.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimRotated = new DimRotatedAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimRotated, ElementActions.DimRotated);
        }

        /// <summary>
        /// Each step awaits one point. A cancel or missing point at steps 0 and 1 calls Cancel, and
        /// the method then reaches the shared cleanup at its end. Step 2 returns early from inside
        /// its loop. Every path sets PointInputer to null and calls EndCreating.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await base.StartCreating();

            var createMethod = CreateMethods[0];

            var step0 = createMethod.Steps[0];
            // Coordinate entry for the first origin, then length/angle entry for the second, which
            // is entered relative to the first.
            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            var dimResult = await PointInputer.Execute(step0.Options, false);
            if (PointInputer.isCancelled)
            {
                Cancel();
            }
            else if (dimResult == null || dimResult.ValueX == null)
            {
                Cancel();
            }
            else
            {
                if (dimResult.ValueX != null || dimResult.Option != null)
                {
                    XLine1Point = (Vector2)dimResult.ValueX;
                    // The snap element is read right after its point, before the next Execute call
                    // replaces it.
                    if (PointInputer.IsSnapElement)
                    {
                        firstSnapElement = PointInputer.SnapElement;
                    }
                }
                var step1 = createMethod.Steps[1];
                PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                dimResult = await PointInputer.Execute(step1.Options, false);
                if (PointInputer.isCancelled || dimResult == null)
                {
                    Cancel();
                }
                else
                {
                    if (dimResult.ValueX == null)
                    {
                        // A bare space as the option ends the command without Cancel, so no prompt
                        // deletion happens. Any other option prints a message, then cancels.
                        if (dimResult.Option == " ")
                        {
                            PointInputer = null;
                            EndCreating();
                            return;
                        }
                        else if (dimResult.Option != null)
                        {
                            commandCtrl.WriteInfo("需要点或选项关键字。");
                        }
                        Cancel();
                        PointInputer = null;
                        EndCreating();
                        return;
                    }
                    else
                    {
                        XLine2Point = (Vector2)dimResult.ValueX;
                        if (PointInputer.IsSnapElement)
                        {
                            secondSnapElement = PointInputer.SnapElement;
                        }
                    }

                    LcCreateStep step2;
                    InputResult dimResult2;
                    // Prompt again until the input yields a point. A cancel or
                    // a null result ends the whole command here, because the outer branches would
                    // otherwise still run EndCreating.
                    do
                    {
                        step2 = createMethod.Steps[2];
                        PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                        dimResult2 = await PointInputer.Execute(step2.Options, false);
                        if (PointInputer.isCancelled)
                        {
                            Cancel();
                            PointInputer = null;
                            EndCreating();
                            return;
                        }
                        if (dimResult2 == null)
                        {
                            Cancel();
                            PointInputer = null;
                            EndCreating();
                            return;
                        }
                    } while (dimResult2.ValueX == null);

                    // The loop above is left only with a point, so ValueX holds one here.
                    var dp = (Vector2)dimResult2.ValueX;
                    // Equal X means the origins are stacked vertically, so a vertical dimension is
                    // the only useful one. Equal Y gives a horizontal one. Otherwise the third
                    // point decides. For example, origins (0,0) and (10,5) with dp (4,8): 4 lies
                    // between 0 and 10, so Rotation is 0. If dp falls outside both ranges,
                    // Rotation keeps whatever value it already had, which may be the last value
                    // set by DrawTemp.
                    if (XLine1Point.X == XLine2Point.X)
                    {
                        Rotation = 90;
                    }
                    else if (XLine1Point.Y == XLine2Point.Y)
                    {
                        Rotation = 0;
                    }
                    else if ((dp.X > XLine1Point.X && dp.X < XLine2Point.X) || (dp.X < XLine1Point.X && dp.X > XLine2Point.X))
                    {
                        Rotation = 0;
                    }
                    else if ((dp.Y > XLine1Point.Y && dp.Y < XLine2Point.Y) || (dp.Y < XLine1Point.Y && dp.Y > XLine2Point.Y))
                    {
                        Rotation = 90;
                    }

                    // Puts the dimension-line point level with dp and above or beside the second
                    // origin. With the example above, Rotation 0 gives (10,8). With Rotation 90
                    // and dp (12,3), it gives (12,5).
                    DimLinePoint = Rotation == 0 ? new Vector2(XLine2Point.X, dp.Y) : new Vector2(dp.X, XLine2Point.Y);

                    // CreateObject receives the two origins and the dimension-line point in that
                    // order.
                    var dimRotated = docRt.Document.CreateObject<DimRotated>(new object[] { XLine1Point, XLine2Point, DimLinePoint });
                    CreateDimElement(dimRotated);
                }
            }

            PointInputer = null;

            EndCreating();
        }

        /// <summary>
        /// Besides the base cancel, clears the pending prompt from the command line.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Fills in the display parts of a newly created dimension, links it to snapped geometry
        /// and adds it to the active viewport's element set.
        /// </summary>
        public void CreateDimElement(DimRotated dimRotated)
        {
            var dimText = LcDocument.CreateObject<LcText>();
            dimRotated.DimText = dimText;
            // The text sits at the midpoint of the dimension line. For example, DimStartPoint
            // (0,8) and DimLinePoint (10,8) give (5,8).
            dimRotated.TextLocation = (dimRotated.DimStartPoint + dimRotated.DimLinePoint) / 2;

            // Text height is scaled by the dimension scale; a TextHeight of 2.5 with DimScale 100
            // gives 250.
            dimText.Height = dimRotated.TextHeight * dimRotated.DimScale;
            dimText.Color = dimRotated.TextColor;
            dimText.TextStyleName = dimRotated.TextStyle;
            dimText.AlignmentMode = Core.Enums.Alignment.TopCenter;


            // Each bound element receives the origin that was picked on it, so XLine1Point goes
            // with the first snap and XLine2Point with the second.
            if (firstSnapElement != null)
            {
                firstSnapElement.AddBingDimensionPs(dimRotated, XLine1Point);
            }
            if (secondSnapElement != null)
            {
                secondSnapElement.AddBingDimensionPs(dimRotated, XLine2Point);
            }
            vportRt.ActiveElementSet.InsertElement(dimRotated);
        }

        /// <summary>
        /// Renders a stored dimension: two half dimension lines with arrows, two extension lines,
        /// then the text, each part skipped when its hide flag is set.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dim = element as DimRotated;

            // x is how far an extension line runs past the dimension line, and y is the gap left
            // at the measured point. Both are multiplied by DimScale, so 1.25 at scale 100 gives
            // 125.
            double x = dim.ExceedingLength_ExtensionLine * dim.DimScale;
            double y = dim.OffsetLength_ExtensionLine * dim.DimScale;

            var dimLinePen = GetDimensionLineDrawPen(dim, false);
            if (!dim.IsHide_Dimension1)
            {
                // The two arrows face opposite ways: the end arrow is turned by 180 plus the
                // dimension's rotation.
                DrawCADArrow(canvas, dim, matrix, dim.ArrowType_Start, dim.DimStartPoint, dim.Rotation);
                canvas.DrawLine(dimLinePen, dim.DimLinePoint, dim.DimStartPoint, matrix);
            }

            if (!dim.IsHide_Dimension2)
            {
                DrawCADArrow(canvas, dim, matrix, dim.ArrowType_End, dim.DimLinePoint, 180 + dim.Rotation);
                canvas.DrawLine(dimLinePen, dim.DimStartPoint, dim.DimLinePoint, matrix);
            }

            var exLinePen = GetExtensionLine1DrawPen(dim, false);
            if (!dim.IsHide_ExtensionLine1)
            {
                // The direction points from the dimension line back toward the origin. Subtracting
                // y·dir starts the line y short of the origin, and subtracting x·dir ends it x
                // beyond the dimension line.
                var dn_direction = (dim.XLine1Point - dim.DimStartPoint).Normalize();
                canvas.DrawLine(exLinePen, dim.XLine1Point - dn_direction * y, dim.DimStartPoint - dn_direction * x, matrix);
            }

            var exLinePen2 = GetExtensionLine2DrawPen(dim, false);
            if (!dim.IsHide_ExtensionLine2)
            {
                var dn_direction = (dim.XLine2Point - dim.DimLinePoint).Normalize();
                canvas.DrawLine(exLinePen2, dim.XLine2Point - dn_direction * y, dim.DimLinePoint - dn_direction * x, matrix);
            }

            DrawDimText(canvas, dim, matrix);
        }

        /// <summary>
        /// Live preview during creation, drawn in three stages: nothing before the first origin, a
        /// rubber-band line from the first origin to the cursor after it, and a full provisional
        /// dimension once both origins exist.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            LcDimStyle style = docRt.Document.ActiveDimStyle;
            var tp = PointInputer.InputP;
            // The comparisons with null treat each picked point as unset until ExecCreate assigns
            // it.
            if (XLine1Point == null)
            {
                return;
            }
            else if (XLine1Point != null && XLine2Point == null)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, XLine1Point, tp);
                return;
            }
            else if (XLine1Point != null && XLine2Point != null)
            {
                // Same orientation choice as ExecCreate but from the cursor, without the equal-X
                // or equal-Y shortcuts. Setting Rotation here also changes the value that
                // ExecCreate falls back on.
                if ((tp.X > XLine1Point.X && tp.X < XLine2Point.X) || (tp.X < XLine1Point.X && tp.X > XLine2Point.X))
                {
                    Rotation = 0;
                }
                else if ((tp.Y > XLine1Point.Y && tp.Y < XLine2Point.Y) || (tp.Y < XLine1Point.Y && tp.Y > XLine2Point.Y))
                {
                    Rotation = 90;
                }

                // Projects each origin onto the cursor's row (Rotation 0) or column (90). For
                // example, origins (0,0) and (10,5) with the cursor at (4,8) and Rotation 0 give
                // (0,8) and (10,8).
                Vector2 XLine1Point1 = Rotation == 0 ? new Vector2(XLine1Point.X, tp.Y) : new Vector2(tp.X, XLine1Point.Y);
                Vector2 XLine2Point1 = Rotation == 0 ? new Vector2(XLine2Point.X, tp.Y) : new Vector2(tp.X, XLine2Point.Y);
                var x = style.ExceedingLength_ExtensionLine;
                var y = style.OffsetLength_ExtensionLine;
                var arrowSize = style.ArrowSize * style.DimScale;
                // Arrow geometry comes from the active style. For example, ArrowSize 2.5 at
                // DimScale 100 gives a size of 250, a line length of 350 and a short line of about
                // 38.89.
                var singleLineLength = arrowSize * 1.4;
                var shortLine = singleLineLength / 9;

                var dimLinePen = GetAuxDimensionLineDrawPen();
                if (!style.IsHide_Dimension1)
                {
                    DrawAuxStartArrow(canvas, XLine1Point1, Rotation, singleLineLength, shortLine);

                    // Each half of the dimension line runs from the cursor to a projected point,
                    // so the two halves meet under the cursor.
                    canvas.DrawLine(dimLinePen, tp, XLine1Point1, new Matrix3());
                }

                if (!style.IsHide_Dimension2)
                {
                    DrawAuxEndArrow(canvas, XLine2Point1, 180 + Rotation, singleLineLength, shortLine);

                    canvas.DrawLine(dimLinePen, tp, XLine2Point1, new Matrix3());
                }

                // Both preview extension lines use the first origin's direction, which points from
                // the origin toward the dimension line. They start y past the origin and end x
                // beyond the line.
                var dn_direction1 = (XLine1Point1 - XLine1Point).Normalize();
                var exLinePen = GetAuxExtensionLine1DrawPen();
                if (!style.IsHide_ExtensionLine1)
                {
                    canvas.DrawLine(exLinePen, XLine1Point + dn_direction1 * y, XLine1Point1 + dn_direction1 * x, new Matrix3());
                }

                var exLinePen2 = GetAuxExtensionLine2DrawPen();
                if (!style.IsHide_ExtensionLine2)
                {
                    canvas.DrawLine(exLinePen2, XLine2Point + dn_direction1 * y, XLine2Point1 + dn_direction1 * x, new Matrix3());
                }

                var textlocation = (XLine1Point1 + XLine2Point1) / 2;
                // The text is moved a fixed 440 along the dimension line, on X when horizontal and
                // on Y when vertical, and is rotated with the line.
                var textPosition = Rotation == 0 ? new Vector2(textlocation.X - 440, textlocation.Y) :
                    new Vector2(textlocation.X, textlocation.Y - 440);
                var textPaint = new LcTextPaint()
                {
                    Color = new Color(16777215),
                    FontName = "仿宋",
                    FontName2 = "仿宋",
                    Size = style.TextHeight * style.DimScale,
                    WordSpace = 5,
                    WidthFactor = 1,
                    Position = textPosition,
                    Rotation = Rotation,
                };
                // Shows the distance between the projected points to two decimals; the example
                // above gives "10.00".
                canvas.DrawText(textPaint, XLine1Point1.DistanceTo(XLine2Point1).ToString("0.00"), new Matrix3(), out _);
            }
        }
        /// <summary>
        /// Exposes five grips, and their names are the strings SetDragGrip and DrawDragGrip match
        /// on, so renaming one breaks that grip's editing.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var dim = element as DimRotated;
            List<ControlGrip> controlGrips = new List<ControlGrip>();

            var controlGripXLine1Point = new ControlGrip()
            {
                Element = dim,
                Name = "XLine1Point",
                Position = dim.XLine1Point
            };
            controlGrips.Add(controlGripXLine1Point);
            var controlGripXLine2Point = new ControlGrip()
            {
                Element = dim,
                Name = "XLine2Point",
                Position = dim.XLine2Point
            };
            controlGrips.Add(controlGripXLine2Point);

            var controlGripDimStartPoint = new ControlGrip()
            {
                Element = dim,
                Name = "DimStartPoint",
                Position = dim.DimStartPoint
            };
            controlGrips.Add(controlGripDimStartPoint);

            var controlGripDimLinePoint = new ControlGrip()
            {
                Element = dim,
                Name = "DimLinePoint",
                Position = dim.DimLinePoint
            };
            controlGrips.Add(controlGripDimLinePoint);
            var controlGripTextLocation = new ControlGrip()
            {
                Element = dim,
                Name = "TextLocation",
                Position = dim.TextLocation
            };
            controlGrips.Add(controlGripTextLocation);


            return controlGrips.ToArray();
        }

        /// <summary>
        /// Each call refreshes the preview clone from the element. Calls without isEnd only record
        /// the grip and position. The isEnd call clears IsChange and writes the recorded position
        /// to the real element through SetProps, according to which grip was dragged.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var dim = element as DimRotated;
            DimRotated = dim.Clone() as DimRotated;
            if (!isEnd)
            {
                DimRotatedGridName = grip.Name;
                DimRotatedPosition = position;
                IsChange = true;
            }
            else
            {
                IsChange = false;
                if (DimRotatedGridName == "XLine1Point")
                {
                    dim.SetProps((DimRotated.PN_XLine1Point, DimRotatedPosition));
                }
                if (DimRotatedGridName == "XLine2Point")
                {
                    dim.SetProps((DimRotated.PN_XLine2Point, DimRotatedPosition));
                }
                if (DimRotatedGridName == "DimLinePoint" || DimRotatedGridName == "DimStartPoint")
                {
                    // Both dimension-line grips set the value found by Line2d.FindFoot for the
                    // dragged position against the line through XLine2Point and DimLinePoint.
                    var foot = Line2d.FindFoot(dim.XLine2Point, dim.DimLinePoint, DimRotatedPosition);
                    dim.SetProps((103033, foot));
                }
                if (DimRotatedGridName == "TextLocation")
                {
                    // Marks the text as placed by hand, which stops DrawDragGrip from moving it
                    // back to its computed spot in later previews.
                    dim.IsTextPositionChange = true;
                    dim.RotatedData.TextLocation = DimRotatedPosition;
                    dim.SetProps((DimRotated.PN_TextLocation, DimRotatedPosition));
                }
            }
        }

        /// <summary>
        /// Applies the pending drag to the clone by moving the affected points in place with move
        /// matrices, draws an orange guide from the old point to the cursor, then draws the clone
        /// with the identity matrix.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (DimRotated == null)
            {
                return;
            }
            if (IsChange)
            {
                if (DimRotatedGridName == "XLine1Point")
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimRotated.XLine1Point, DimRotatedPosition);

                    Matrix3 xfm1 = Matrix3.GetMove(DimRotated.XLine1Point, DimRotatedPosition);
                    DimRotated.XLine1Point.ApplyMatrix3(xfm1);
                }

                if (DimRotatedGridName == "XLine2Point")
                {
                    // The start point is copied before the second origin moves. FindFoot then
                    // places the cursor on the line through that copy and DimLinePoint, and
                    // DimLinePoint moves there so the dimension line follows the new origin.
                    var dp = DimRotated.DimStartPoint.Clone();
                    canvas.DrawLine(Constants.AuxOrangePaint, DimRotated.XLine2Point, DimRotatedPosition);
                    Matrix3 xfm2 = Matrix3.GetMove(DimRotated.XLine2Point, DimRotatedPosition);
                    DimRotated.XLine2Point.ApplyMatrix3(xfm2);

                    var location = Line2d.FindFoot(dp, DimRotated.DimLinePoint, DimRotatedPosition);

                    Matrix3 xfm3 = Matrix3.GetMove(DimRotated.DimLinePoint, location);
                    DimRotated.DimLinePoint.ApplyMatrix3(xfm3);
                }

                if (DimRotatedGridName == "DimLinePoint" || DimRotatedGridName == "DimStartPoint")
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimRotated.DimLinePoint, DimRotatedPosition);

                    var point = Line2d.FindFoot(DimRotated.XLine2Point, DimRotated.DimLinePoint, DimRotatedPosition);

                    Matrix3 xfm = Matrix3.GetMove(DimRotated.DimLinePoint, point);
                    DimRotated.DimLinePoint.ApplyMatrix3(xfm);
                }

                if (DimRotatedGridName == "TextLocation")
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, DimRotated.DimText.Location, DimRotatedPosition);

                    Matrix3 xfm1 = Matrix3.GetMove(DimRotated.DimText.Location, DimRotatedPosition);

                    DimRotated.DimText.Location.ApplyMatrix3(xfm1);
                }

                // Unless the text was placed by hand, it is put back at ResetDimTextLocation after
                // every point change, so it follows the edited geometry.
                if (!DimRotated.IsTextPositionChange)
                {
                    Matrix3 xfm1 = Matrix3.GetMove(DimRotated.DimText.Location, DimRotated.ResetDimTextLocation());

                    DimRotated.DimText.Location.ApplyMatrix3(xfm1);
                }

                Draw(canvas, DimRotated, Matrix3.Identity);
            }
        }

        /// <summary>
        /// Extends the base property list for the panel. The base entry at index 8 is removed
        /// before the line and arrow entries are inserted at index 2, so the removal index refers
        /// to the base list's own order.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            var ret = base.GetPropertyObservers();
            ret.RemoveAt(8);
            var ret2 = new List<PropertyObserver>(){
                new PropertyObserver()
                {
                      // Arrow types are picked from a fixed two-item list, and the selected string
                      // is stored as is.
                      Name = "Arrows1",
                      DisplayName = "箭头1",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = ele => new string[]{"实心闭合","建筑标记"},
                      Getter = ele => ((ele as LcDim).ArrowType_Start),
                      Setter = (ele, value) => (ele as LcDim).ArrowType_Start = value.ToString(),
                },
                new PropertyObserver()
                {
                      Name = "Arrows2",
                      DisplayName = "箭头2",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = ele => new string[]{"实心闭合","建筑标记"},
                      Getter = ele => ((ele as LcDim).ArrowType_End),
                      Setter = (ele, value) => (ele as LcDim).ArrowType_End = value.ToString(),
                },
                 new PropertyObserver()
                 {
                     Name = "ArrowsSize",
                     DisplayName = "箭头大小",
                     CategoryName = "LineAndArrows",
                     CategoryDisplayName = "直线和箭头",
                     Getter = ele => ((ele as LcDim).ArrowSize),
                     Setter = (ele, value) => { if (double.TryParse(value.ToString(),out double x1)) {if (x1> 0) (ele as LcDim).ArrowSize = (x1); else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } },
                },
                new PropertyObserver()
                {
                      Name = "LineWeight_DimensionLine",
                      DisplayName = "尺寸线线宽",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      Getter = ele => ((ele as LcDim).LineWeight_DimensionLine),
                      Setter = (ele, value) => (ele as LcDim).LineWeight_DimensionLine = value.ToString(),
                },
                new PropertyObserver()
                {
                      Name = "LineWeight_ExtensionLine",
                      DisplayName = "尺寸界线宽度",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      Getter = ele => ((ele as LcDim).LineWeight_ExtensionLine),
                      Setter = (ele, value) => (ele as LcDim).LineWeight_ExtensionLine = value.ToString(),
                },
                new PropertyObserver()
                {
                    Name = "IsHide_Dimension1",
                    DisplayName = "尺寸线1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = opts => ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_Dimension1 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_Dimension1 = value?.ToString() == "关",
                },
                new PropertyObserver()
                {
                    Name = "IsHide_Dimension2",
                    DisplayName = "尺寸线2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = opts => ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_Dimension2 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_Dimension2 = value?.ToString() == "关",
                },
                new PropertyObserver()
                {
                      Name = "Color_DimensionLine",
                      DisplayName = "尺寸线颜色",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = opts => ValueFrom.ColorList.Keys.ToArray(),
                      Getter = ele => ValueFrom.ColorList.FirstOrDefault(c=>c.Value==(ele as LcDim).Color_DimensionLine).Key,
                      Setter = (ele, value) => (ele as LcDim).Color_DimensionLine = ValueFrom.ColorList[(string)value],
                },
                new PropertyObserver()
                {
                      Name = "LineType_DimensionLine",
                      DisplayName = "尺寸线的线型",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = opts => Linetypes,
                      Getter = ele => ((ele as LcDim).LineType_DimensionLine),
                      Setter = (ele, value) => (ele as LcDim).LineType_DimensionLine = value.ToString(),
                },
                new PropertyObserver()
                {
                      Name = "LineType_ExtensionLine1",
                      DisplayName = "尺寸界线1的线型",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = opts => Linetypes,
                      Getter = ele => ((ele as LcDim).LineType_ExtensionLine1),
                      Setter = (ele, value) => (ele as LcDim).LineType_ExtensionLine1 = value.ToString(),
                },
                new PropertyObserver()
                {
                      Name = "LineType_ExtensionLine2",
                      DisplayName = "尺寸界线2的线型",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = opts => Linetypes,
                      Getter = ele => ((ele as LcDim).LineType_ExtensionLine2),
                      Setter = (ele, value) => (ele as LcDim).LineType_ExtensionLine2 = value.ToString(),
                },

                new PropertyObserver()
                {
                    Name = "IsHide_ExtensionLine1",
                    DisplayName = "尺寸界线1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = opts => ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_ExtensionLine1 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_ExtensionLine1 = value.ToString()=="关"?true:false,
                },
                new PropertyObserver()
                {
                    Name = "IsHide_ExtensionLine2",
                    DisplayName = "尺寸界线2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = opts => ValueFrom.OpenOrClose,
                    Getter = ele => (ele as LcDim).IsHide_ExtensionLine2 ? "关":"开",
                    Setter = (ele, value) => (ele as LcDim).IsHide_ExtensionLine2 = value.ToString()=="关"?true:false,
                },
                new PropertyObserver()
                {
                      Name = "Color_ExtensionLine",
                      DisplayName = "尺寸界线颜色",
                      CategoryName = "LineAndArrows",
                      CategoryDisplayName = "直线和箭头",
                      PropType = PropertyType.Array,
                      Source = opts => ValueFrom.ColorList.Keys.ToArray(),
                      Getter = ele => ValueFrom.ColorList.FirstOrDefault(c=>c.Value==(ele as LcDim).Color_ExtensionLine).Key,
                      Setter = (ele, value) => (ele as LcDim).Color_ExtensionLine = ValueFrom.ColorList[(string)value],
                },
                 new PropertyObserver()
                 {
                     Name = "ExceedingLength_ExtensionLine",
                     DisplayName = "尺寸界线范围",
                     CategoryName = "LineAndArrows",
                     CategoryDisplayName = "直线和箭头",
                     Getter = ele => ((ele as LcDim).ExceedingLength_ExtensionLine),
                     Setter = (ele, value) => { if (double.TryParse(value.ToString(),out double x1)) {if (x1> 0) (ele as LcDim).ExceedingLength_ExtensionLine = (x1); else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } },
                },
                 new PropertyObserver()
                 {
                     Name = "OffsetLength_ExtensionLine",
                     DisplayName = "尺寸界线偏移",
                     CategoryName = "LineAndArrows",
                     CategoryDisplayName = "直线和箭头",
                     Getter = ele => ((ele as LcDim).OffsetLength_ExtensionLine),
                     Setter = (ele, value) => { if (double.TryParse(value.ToString(),out double x1)) {if (x1> 0) (ele as LcDim).OffsetLength_ExtensionLine = (x1); else AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Error); } },
                },
            };

            // The new entries appear as a block directly after the first two base entries.
            ret.InsertRange(2, ret2);
            return ret;
        }
    }

}
