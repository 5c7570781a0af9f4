/*
 * Runs the interactive commands that create and edit a point-by-point chained linear dimension,
 * and draws its previews, grips and drag feedback. ExecCreate collects a first point, a second
 * point and a dimension-line position. It then accepts further points projected onto the baseline,
 * keeping DimPoints sorted along it and DimTexts one entry shorter, and CreateDimPointByPoint
 * finally adds the element. ExecEdit edits a clone of a hidden host element through its Create and
 * Delete methods and copies the result back at the end. DrawTemp and DrawAuxLines read the same
 * fields the commands fill during input, and pick what to preview from Status and from which
 * fields are still null. Grip dragging keeps the dragged element and a translucent clone in fields
 * shared by SetDragGrip and DrawDragGrip.
 */
using ThreeJs4Net;
using AlbeDor.MathLib;
using System.Collections.Generic;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.Runtime;
using System;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Core;
using AlbeDor.Runtime.Interface;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// One shared instance serves every command, so the fields below hold the state of whichever
    /// command is running and are reset by Cancel or at the end of each command.
    /// </summary>
    public class DimPointByPointAction : DimAction
    {
        /// <summary>
        /// First picked point; together with DimPoint2 it fixes the baseline direction that every
        /// later point is projected onto, and its null state tells DrawTemp that no creation is
        /// under way.
        /// </summary>
        private Vector2 DimPoint1;
        /// <summary>
        /// Second picked point; while it is null, the previews stretch the dimension from DimPoint1
        /// to the cursor.
        /// </summary>
        private Vector2 DimPoint2;
        /// <summary>
        /// Set once the dimension-line position is fixed; while it is null the previews stay in the
        /// position-picking stage, and undo sets it back to null to return there.
        /// </summary>
        private Vector2 DimLinePoint;
        /// <summary>
        /// Foot of the perpendicular from the latest pick onto the DimPoint1–DimPoint2 line, so
        /// every added point lies exactly on the baseline.
        /// </summary>
        private Vector2 InsertPoint;
        /// <summary>
        /// Anchor of the rubber-band line and of the document's snap pre-point. In create it is the
        /// last dimension point; in edit it lies on the dimension line.
        /// </summary>
        private Vector2 RefPoint;
        /// <summary>
        /// Dimension points in order along the baseline; DimTexts[i] labels the interval from
        /// DimPoints[i] to DimPoints[i + 1].
        /// </summary>
        private List<Vector2> DimPoints;
        private List<LcText> DimTexts;
        /// <summary>
        /// Undo stack of the indexes at which points were inserted; option U pops the latest one.
        /// </summary>
        private Stack<int> InsertIndex;
        /// <summary>
        /// Method 0 is the four-step create dialogue and method 1 the three-step edit dialogue;
        /// SetCurMethod and SetCurStep select them by index, and each step's Options string is
        /// shown as the prompt.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods =
        {
            new LcCreateMethod
            {
                Name = "创建逐点标注",
                Description = "创建逐点标注",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){Name="Step0",Options="指定逐点标注起点或 <选择对象>:" },
                    new LcCreateStep(){Name="Step1",Options="指定第二个点:" },
                    new LcCreateStep(){Name="Step2",Options="请点取尺寸线位置或「更正尺寸线方向(D)]:" },
                    new LcCreateStep(){Name="Step3",Options="请输入其他标注点或[撤消上一标注点(U)]:" }
                }
            },
            new LcCreateMethod
            {
                Name = "逐点标注编辑",
                Description = "增补标注点",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){  Name="Step0", Options = "点取待增补的标注点的位置或[参考点(R)]<退出>:"},
                    new LcCreateStep(){ Name="Step1",Options="参考点:"},
                    new LcCreateStep(){ Name="Step2",Options="点取待增补的标注点的位置或[参考点(R) 撤消上一标注点(U)]<退出>:"}
                }
            }
        };
        /// <summary>
        /// Shared with the drawing methods, which read the cursor from InputP; the commands also
        /// read PressKey from it to detect Enter.
        /// </summary>
        PointInputer PointInputer;
        /// <summary>
        /// In create, the element under construction; in edit, a clone whose Host is the original,
        /// hidden element.
        /// </summary>
        DimPointByPoint DimPointByPoint;
        /// <summary>
        /// Preview label drawn by DrawTemp only before the dimension line is placed.
        /// </summary>
        LcText AuxText;
        /// <summary>
        /// "Edit" makes DrawTemp and DrawAuxLines preview the clone and a line from RefPoint; every
        /// other value uses the create-stage previews.
        /// </summary>
        private string Status = "Create";
        /// <summary>
        /// Saved orthogonality setting, restored after each dimension-line pick.
        /// </summary>
        private bool oldOrtho;

        /// <summary>
        /// Used only by Initilize to register the shared instance.
        /// </summary>
        public DimPointByPointAction() : base() { }
        public DimPointByPointAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // DrawTemp reads this style by name, so it is created on the document when missing.
            if (!docRt.Document.DimStyles.Has("_FY_ARCH"))
            {
                DimPointByPoint.Create_FY_ARCH(docRt.Document);
            }
        }
        /// <summary>
        /// Registers the shared instance both as the element's action and in the document's action
        /// table for the element type.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimPointByPoint = new DimPointByPointAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimPointByPoint, ElementActions.DimPointByPoint);
        }
        /// <summary>
        /// Being async void, this returns to the caller at the first await. The command ends either
        /// through Cancel or through CreateDimPointByPoint followed by EndCreating.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            var curMethod = SetCurMethod(CreateMethods, 0);
            commandCtrl.WriteInfo("命令：DimPointByPoint");
            PointInputer = new PointInputer(docEditor);
            oldOrtho = ViewportRuntime.IsOrthogonality;
            InputResult iptRtn0;
            // Step 0 loops until a point arrives; an option keyword simply re-prompts, while
            // cancel or an empty reply ends the command.
            while (true)
            {
                var step0 = SetCurStep(curMethod, 0);
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                iptRtn0 = await PointInputer.Execute(step0.Options);
                if (iptRtn0.IsCancelled)
                {
                    Cancel();
                    return;
                }
                else
                {
                    if (iptRtn0.ValueX != null)
                    {
                        break;
                    }
                    else
                    {
                        if (iptRtn0.Option != null)
                        {
                            continue;
                        }
                        else
                        {
                            Cancel();
                            return;
                        }
                    }
                }

            }
            // The element and the preview text are created before DimPoint1 is set, so DrawTemp,
            // which tests DimPoint1, never finds AuxText null.
            DimPointByPoint = docRt.Document.CreateObject<DimPointByPoint>();
            AuxText = docRt.Document.CreateObject<LcText>();

            AuxText.Layer = DimPointByPoint.Layer;
            AuxText.Color = DimPointByPoint.TextColor;
            // Text height is the style height scaled by DimScale; text offsets below are scaled
            // the same way.
            AuxText.Height = DimPointByPoint.TextHeight * DimPointByPoint.DimScale;
            AuxText.TextStyleName = DimPointByPoint.TextStyle;
            AuxText.AlignmentMode = Alignment.MiddleCenter;

            DimPoints = new List<Vector2>();
            DimTexts = new List<LcText>();

            DimPoint1 = (Vector2)iptRtn0.ValueX;
            DimPoints.Add(DimPoint1);

            var step1 = SetCurStep(curMethod, 1);
            PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
            var iptRtn1 = await PointInputer.Execute(step1.Options);
            // Only a point is accepted here; cancel, Enter or any keyword abandons the whole
            // command.
            if (iptRtn1.IsCancelled || iptRtn1.ValueX == null)
            {
                Cancel();
                return;
            }
            DimPoint2 = (Vector2)iptRtn1.ValueX;
            DimPoints.Add(DimPoint2);
            RefPoint = DimPoint2;

            // The label is the distance rounded with Math.Round's default banker's rounding, so a
            // distance of 1234.6 shows "1235" and one of 1234.5 shows "1234".
            AuxText.TextString = Math.Round(DimPoint1.DistanceTo(DimPoint2)).ToString();
            // This loop reruns step 2 when undo removes every point added after the first two.
            do
            {
                // Orthogonality is switched off so the dimension-line position can be picked
                // anywhere, then restored right after the pick.
                ViewportRuntime.IsOrthogonality = false;
                var step2 = SetCurStep(curMethod, 2);
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var iptRtn2 = await PointInputer.Execute(step2.Options);
                ViewportRuntime.IsOrthogonality = oldOrtho;
                // A cancelled result ends the command only when PointInputer is null; otherwise it
                // falls through and the cursor position is used.
                if (iptRtn2.IsCancelled && PointInputer == null)
                {
                    Cancel();
                    return;
                }
                Vector2 p;
                // With no point value, such as after Enter or a keyword, the current cursor
                // position becomes the dimension-line position.
                if (iptRtn2.ValueX == null)
                {
                    p = PointInputer.InputP;
                }
                else
                {
                    p = (Vector2)iptRtn2.ValueX;
                }

                // dLineDir is the unit baseline direction and up its left normal (a +90° turn).
                // When the normal comes out as zero, UnitY is used instead.
                var dLineDir = (DimPoint2 - DimPoint1).Normalize();
                var up = dLineDir.Clone().RotateAround(Vector2.Zero, Math.PI / 2).Normalize();
                if (up == Vector2.Zero) up = Vector2.UnitY;

                // The pick is projected onto the line through DimPoint1 along the normal, so only
                // its perpendicular distance counts. For example, with DimPoint1 (0,0), DimPoint2
                // (100,0) and a pick at (40,-30), temp is (0,-30), eLineDir is (0,-1) and
                // eLineLenth is 30.
                var temp = Line2d.FindFoot(DimPoint1, DimPoint1 + up * 10, p);
                var eLineDir = (temp - DimPoint1).Normalize();
                var eLineLenth = DimPoint1.DistanceTo(temp);
                var scale = DimPointByPoint.DimScale;
                var textOffset = DimPointByPoint.TextOffset * scale;

                // The element receives the live lists before the first text is added;
                // CreateDimPointByPoint assigns them again when the command ends.
                DimPointByPoint.DimLinePoint = temp;
                DimPointByPoint.DimPoints = DimPoints;
                DimPointByPoint.DimTexts = DimTexts;

                // The baseline angle in degrees; for angles in (90, 270] the text is turned by 180
                // so it never reads upside down.
                var rotation = MathEx.RadianToDegree(dLineDir.Angle());

                var text = new LcText();
                text.Layer = DimPointByPoint.Layer;
                text.Height = DimPointByPoint.TextHeight * DimPointByPoint.DimScale;
                text.TextStyleName = DimPointByPoint.TextStyle;
                text.AlignmentMode = Alignment.MiddleCenter;
                text.TextString = Math.Round(DimPoint1.DistanceTo(DimPoint2)).ToString();
                text.Color = DimPointByPoint.TextColor;
                DimPointByPoint.SetText(text);

                DimTexts.Add(text);

                // The label sits at the midpoint of the dimension line, shifted by half its height
                // plus the offset. The four branches always shift toward the side that is up for
                // the text as read. In the example above, the cross product is -1 and the rotation
                // is 0, so the text goes to (50, -30 + h/2 + offset), above the line.
                if (rotation > 90 && rotation <= 270)
                {
                    if (dLineDir.Cross(eLineDir) > 0)//左侧标注
                    {
                        text.Location = ((DimPoint1 + eLineDir * eLineLenth) + (DimPoint2 + eLineDir * eLineLenth)) / 2 - eLineDir * (text.Height / 2 + textOffset);
                    }
                    else
                    {
                        text.Location = ((DimPoint1 + eLineDir * eLineLenth) + (DimPoint2 + eLineDir * eLineLenth)) / 2 + eLineDir * (text.Height / 2 + textOffset);
                    }
                    text.Rotation = rotation - 180;
                }
                else
                {
                    if (dLineDir.Cross(eLineDir) > 0)//左侧标注
                    {
                        text.Location = ((DimPoint1 + eLineDir * eLineLenth) + (DimPoint2 + eLineDir * eLineLenth)) / 2 + eLineDir * (text.Height / 2 + textOffset);
                    }
                    else
                    {
                        text.Location = ((DimPoint1 + eLineDir * eLineLenth) + (DimPoint2 + eLineDir * eLineLenth)) / 2 - eLineDir * (text.Height / 2 + textOffset);
                    }
                    text.Rotation = rotation;
                }

                // Setting DimLinePoint switches the previews to drawing the element itself, and
                // the undo stack starts empty on every pass through step 2.
                DimLinePoint = temp;
                InsertIndex = new Stack<int>();

                // The snap pre-point follows RefPoint so relative input and the rubber band start
                // at the last dimension point.
                docRt.Document.SnapPrePoint = RefPoint;
                var restart = false;
                do
                {
                    var step3 = SetCurStep(curMethod, 3);
                    PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                    var iptRtn3 = await PointInputer.Execute(step3.Options);
                    if (iptRtn3.IsCancelled && PointInputer == null)
                    {
                        Cancel();
                        return;
                    }
                    if (iptRtn3.ValueX == null)
                    {
                        // Enter or a missing option finishes point entry, and the element is then
                        // added.
                        if (PointInputer.PressKey == "Enter" || iptRtn3.Option == null)
                        {
                            break;
                        }
                        else if (iptRtn3.Option.ToUpper() == "U")
                        {
                            // With only the first two points left, undo removes their label,
                            // clears DimLinePoint and reruns step 2; both points are kept.
                            if (DimPoints.Count <= 2)
                            {
                                DimTexts.RemoveAt(0);
                                DimLinePoint = null;
                                restart = true;
                                break;
                            }
                            // The popped index tells where the point sits. A first point takes its
                            // label and moves the dimension-line start to the new first point, a
                            // last point takes the last label, and a middle point merges its two
                            // neighbouring intervals into one label.
                            var index = InsertIndex.Pop();
                            if (index == 0 || index == DimPoints.Count - 1)
                            {
                                if (index == 0)
                                {
                                    DimPointByPoint.DimLinePoint = DimPoints[1] + eLineDir * eLineLenth;
                                    DimTexts.RemoveAt(index);
                                }
                                else
                                {
                                    DimTexts.RemoveAt(index - 1);
                                }
                            }
                            else
                            {
                                Vector2 dp0 = DimPoints[index - 1];
                                Vector2 dp2 = DimPoints[index + 1];
                                // A label is placed by translating the first label by the shift
                                // from the first interval's midpoint to the target interval's
                                // midpoint, which keeps every label at the same offset from the
                                // dimension line.
                                Vector2 fp = (DimPoints[0] + DimPoints[1]) / 2;
                                // Example: with points at x = 0, 50 and 100 and index 1 undone,
                                // label 1 becomes "100" at the midpoint of 0–100, and label 0 is
                                // removed.
                                DimTexts[index].Location = DimTexts[0].Location + (dp0 + dp2) / 2 - fp;
                                DimTexts[index].TextString = Math.Round(dp0.DistanceTo(dp2)).ToString();

                                DimTexts.RemoveAt(index - 1);

                            }
                            DimPoints.RemoveAt(index);
                            RefPoint = DimPoints.Last();
                            docRt.Document.SnapPrePoint = RefPoint;
                            continue;
                        }
                        else
                        {
                            // A blank keyword ends point entry like Enter; any other unknown
                            // keyword only prints the message and re-prompts.
                            if (iptRtn3.Option.Trim() == "") break;
                            commandCtrl.WriteInfo("需要点或选项关键字");
                        }
                    }
                    else
                    {
                        var insertP = (Vector2)iptRtn3.ValueX;

                        InsertPoint = Line2d.FindFoot(DimPoint1, DimPoint2, insertP);
                        var invalid = false;
                        // A projected point that Similarity, with tolerance argument 1, matches to
                        // an existing point is rejected, and RefPoint is reset to the last point.
                        foreach (var item in DimPoints)
                        {
                            if (InsertPoint.Similarity(item, 1))
                            {
                                commandCtrl.WriteInfo("点取位置不合适！");
                                RefPoint = DimPoints.Last();
                                docRt.Document.SnapPrePoint = RefPoint;
                                invalid = true;
                                break;
                            }
                        }
                        if (invalid) continue;
                        text = new LcText();
                        text.Layer = DimPointByPoint.Layer;
                        text.Height = DimPointByPoint.TextHeight * scale;
                        text.TextStyleName = DimPointByPoint.TextStyle;
                        text.AlignmentMode = Alignment.MiddleCenter;
                        // Every added label copies the first label's rotation, so all labels read
                        // the same way.
                        text.Rotation = DimTexts[0].Rotation;
                        text.Color = DimPointByPoint.TextColor;

                        DimPointByPoint.SetText(text);

                        // If the direction from the current first point to the new point differs
                        // from dLineDir, the new point lies before the first one and becomes the
                        // new DimPoints[0].
                        var temp1 = (InsertPoint - DimPoints.First()).Normalize();

                        if (!temp1.Similarity(dLineDir))
                        {
                            // fp is taken before the insert so the new label is shifted relative
                            // to the old first interval.
                            var fp = (DimPoints[0] + DimPoints[1]) / 2;
                            DimPoints.Insert(0, InsertPoint);

                            text.Location = DimTexts[0].Location + (DimPoints[0] + DimPoints[1]) / 2 - fp;
                            text.TextString = Math.Round(DimPoints[0].DistanceTo(DimPoints[1])).ToString();

                            DimTexts.Insert(0, text);

                            InsertIndex.Push(0);

                            // The dimension-line anchor moves to the new first point, at the same
                            // offset from the baseline.
                            DimPointByPoint.DimLinePoint = DimPoints[0] + eLineDir * eLineLenth;
                        }
                        else
                        {
                            // The new point goes before the first existing point that is farther
                            // from DimPoints[0]. Example: with points at 0, 50 and 100 and an
                            // insert at 70, index is 2, the new label shows "20" and label 1
                            // becomes "30".
                            var index = 1;

                            var dst = DimPoints[0].DistanceTo(InsertPoint);
                            for (; index < DimPoints.Count; index++)
                            {
                                if (DimPoints[0].DistanceTo(DimPoints[index]) > dst) break;
                            }

                            // Past the last point, the new label spans from the last point to the
                            // new one, and Insert at index - 1 appends it to DimTexts.
                            if (index == DimPoints.Count)
                            {
                                var fp = (DimPoints[0] + DimPoints[1]) / 2;
                                text.Location = DimTexts[0].Location + (DimPoints.Last() + InsertPoint) / 2 - fp;
                                text.TextString = Math.Round(DimPoints.Last().DistanceTo(InsertPoint)).ToString();
                            }
                            else
                            {
                                var dp0 = DimPoints[index - 1];
                                var dp1 = DimPoints[index];

                                var fp = (DimPoints[0] + DimPoints[1]) / 2;
                                text.Location = DimTexts[0].Location + (dp0 + InsertPoint) / 2 - fp;
                                text.TextString = Math.Round(dp0.DistanceTo(InsertPoint)).ToString();

                                DimTexts[index - 1].Location = DimTexts[0].Location + (dp1 + InsertPoint) / 2 - fp;
                                DimTexts[index - 1].TextString = Math.Round(dp1.DistanceTo(InsertPoint)).ToString();
                            }
                            DimPoints.Insert(index, InsertPoint);
                            DimTexts.Insert(index - 1, text);
                            InsertIndex.Push(index);
                        }

                        // RefPoint returns to the last point even when the new point was put in
                        // front.
                        RefPoint = DimPoints.Last();
                        docRt.Document.SnapPrePoint = RefPoint;
                    }
                } while (true);
                if (restart) continue;
                break;
            } while (true);

            // Clearing these fields stops DrawTemp and DrawAuxLines from previewing after the
            // element is added.
            CreateDimPointByPoint();
            DimPoint1 = null;
            DimPoint2 = null;
            InsertPoint = null;
            DimPoints = null;
            DimTexts = null;
            DimLinePoint = null;
            InsertIndex = null;
            PointInputer = null;
            DimPointByPoint = null;
            EndCreating();
        }

        /// <summary>
        /// Inserts extra points into an existing element. Edits go to a clone, so Cancel leaves the
        /// original unchanged, and on exit the clone's lists are copied back onto the host.
        /// </summary>
        public async void ExecEdit(string[] args = null)
        {
            commandCtrl.WriteInfo("命令：DimPointByPointEdit");
            // Switches the previews to the clone and to the rubber band from RefPoint.
            Status = "Edit";
            await StartCreating();
            var curMethod = SetCurMethod(CreateMethods, 1);
            PointInputer = new PointInputer(docEditor);
            InsertIndex = new Stack<int>();

            // Without a selection, exactly one picked element is required, and it must be a
            // DimPointByPoint.
            if (docRt.Action.SelectedElements.Count == 0)
            {
                ElementSetInputer setInputer = new ElementSetInputer(docEditor);
                var _iptRtn = await setInputer.Execute("请选择要编辑的元素");
                if (_iptRtn.IsCancelled)
                {
                    Cancel();
                    return;
                }
                else
                {
                    var eles = _iptRtn.ValueX as List<LcElement>;
                    if (eles.Count == 0 || eles.Count > 1 || !(eles[0] is DimPointByPoint))
                    {
                        Cancel();
                        return;
                    }
                    var temp = eles[0] as DimPointByPoint;
                    // RefPoint starts on the dimension line above the last point.
                    RefPoint = temp.DimPoints.Last() + temp.ELineDir * temp.ELineLenth;
                    // The original is hidden and kept as Host, so both Cancel and the end of the
                    // command can show it again.
                    DimPointByPoint = temp.Clone() as DimPointByPoint;
                    temp.Visible = false;
                    DimPointByPoint.Host = temp;
                }
            }
            else
            {
                // With a selection already present, only the first selected element is used, and
                // it must be a DimPointByPoint, as a picked one must.
                var temp = docRt.Action.SelectedElements[0] as DimPointByPoint;
                if (temp == null)
                {
                    Cancel();
                    return;
                }
                RefPoint = temp.DimPoints.Last() + temp.ELineDir * temp.ELineLenth;
                docRt.Document.SnapPrePoint = RefPoint;
                DimPointByPoint = temp.Clone() as DimPointByPoint;
                temp.Visible = false;
                DimPointByPoint.Host = temp;
            }
            do
            {
                // The variable named dLineDir holds the element's ELineDir, so adding it times
                // eLineLenth to a point lands on the dimension line.
                var dLineDir = DimPointByPoint.ELineDir;
                var eLineLenth = DimPointByPoint.ELineLenth;
                var step0 = SetCurStep(curMethod, 0);
                PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                var iptRtn0 = await PointInputer.Execute(step0.Options);
                // Enter pressed in the drawing comes back cancelled, with PressKey set, and takes
                // the default below.
                if (iptRtn0.IsCancelled && PointInputer.PressKey != "Enter")
                {
                    Cancel();
                    return;
                }
                // Any reply other than a point and other than the empty default leaves inputRef
                // true, so the dialogue goes on to the reference-point step.
                var inputRef = true;
                if (iptRtn0.ValueX != null)
                {
                    var ep0 = (Vector2)iptRtn0.ValueX;
                    // Create returns the index where the point was inserted, or -1 when the
                    // position is refused.
                    var index = DimPointByPoint.Create(ep0);
                    if (index == -1)
                    {
                        commandCtrl.WriteInfo("点取位置不合适!");
                        continue;
                    }
                    InsertIndex.Push(index);

                    RefPoint = DimPointByPoint.DimPoints[index] + dLineDir * eLineLenth;
                    docRt.Document.SnapPrePoint = RefPoint;
                    inputRef = false;
                }
                // Enter or an empty reply takes the prompt's default, exit, and keeps the edits.
                else if (string.IsNullOrWhiteSpace(iptRtn0.Option)) break;
                else if (iptRtn0.Option != null && iptRtn0.Option != "R")
                {
                    commandCtrl.WriteInfo("需要点或选项关键字");
                }

                var restart = false;
                do
                {
                    if (inputRef)
                    {
                        var refPicked = false;
                        // The reference-point prompt repeats until a point is clicked. Enter takes
                        // the cursor position without counting as a click, and every other reply
                        // re-prompts.
                        do
                        {
                            var step1 = SetCurStep(curMethod, 1);
                            PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                            var iptRtn1 = await PointInputer.Execute(step1.Options);
                            if (iptRtn1.IsCancelled && PointInputer == null)
                            {
                                Cancel();
                                return;
                            }
                            if (iptRtn1.ValueX == null)
                            {
                                if (PointInputer.PressKey == "Enter")
                                {
                                    RefPoint = PointInputer.InputP;
                                    break;
                                }
                                commandCtrl.WriteInfo("点无效");
                                continue;
                            }
                            else
                            {
                                RefPoint = (Vector2)iptRtn1.ValueX;
                                docRt.Document.SnapPrePoint = RefPoint;
                                refPicked = true;
                                break;
                            }
                        } while (true);

                        // Unless a reference point was clicked and at least one point has been
                        // added, control goes back to step 0.
                        if (!refPicked || InsertIndex.Count <= 0)
                        {
                            restart = true;
                            break;
                        }
                    }
                    inputRef = false;

                    // In step 2, each click is inserted and pushed on the undo stack. Enter or a
                    // missing option ends the editing, R goes back to the reference-point step,
                    // and U deletes the latest insert.
                    do
                    {
                        var step2 = SetCurStep(curMethod, 2);
                        PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                        var iptRtn2 = await PointInputer.Execute(step2.Options);
                        if (iptRtn2.IsCancelled && PointInputer == null)
                        {
                            Cancel();
                            return;
                        }
                        if (iptRtn2.ValueX == null)
                        {
                            if (PointInputer.PressKey == "Enter" || iptRtn2.Option == null) break;
                            if (iptRtn2.Option == "R")
                            {
                                inputRef = true;
                                break;
                            }
                            else if (iptRtn2.Option == "U")
                            {
                                var index = InsertIndex.Pop();
                                DimPointByPoint.Delete(index);
                                // After undo, RefPoint follows the previous insert; when none is
                                // left, the dialogue returns to step 0 with RefPoint above the
                                // last point.
                                if (InsertIndex.Count > 0)
                                {
                                    RefPoint = DimPointByPoint.DimPoints[InsertIndex.Peek()] + dLineDir * eLineLenth;
                                    docRt.Document.SnapPrePoint = RefPoint;
                                    continue;
                                }
                                else
                                {
                                    RefPoint = DimPointByPoint.DimPoints.Last() + dLineDir * eLineLenth;
                                    docRt.Document.SnapPrePoint = RefPoint;
                                    restart = true;
                                    break;
                                }
                            }
                            else
                            {
                                // An unknown keyword prints the message and then leaves the loop
                                // the same way Enter does, ending the edit.
                                commandCtrl.WriteInfo("需要点或选项关键字");
                                break;
                            }
                        }
                        var ep2 = (Vector2)iptRtn2.ValueX;
                        var index2 = DimPointByPoint.Create(ep2);
                        if (index2 == -1)
                        {
                            commandCtrl.WriteInfo("点取位置不合适!");
                            continue;
                        }
                        InsertIndex.Push(index2);

                        RefPoint = DimPointByPoint.DimPoints[index2] + dLineDir * eLineLenth;
                        docRt.Document.SnapPrePoint = RefPoint;
                    } while (true);
                } while (inputRef);

                if (restart) continue;
                break;
            } while (true);
            (DimPointByPoint.Host as DimPointByPoint).DimPoints = DimPointByPoint.DimPoints;
            (DimPointByPoint.Host as DimPointByPoint).DimLinePoint = DimPointByPoint.DimLinePoint;
            (DimPointByPoint.Host as DimPointByPoint).DimTexts = DimPointByPoint.DimTexts;
            (DimPointByPoint.Host as DimPointByPoint).IsDefaultTexts = DimPointByPoint.IsDefaultTexts;
            (DimPointByPoint.Host as DimPointByPoint).IsDefaultTextStrings = DimPointByPoint.IsDefaultTextStrings;
            DimPointByPoint.Host.Visible = true;
            PointInputer = null;
            DimPointByPoint = null;
            RefPoint = null;
            EndCreating();

        }

        /// <summary>
        /// Edits one label's string in a dialog placed over the label. args[0] is the label index,
        /// and the first selected element is used.
        /// </summary>
        public async void ExecTextEdit(string[] args)
        {
            Status = "TextEdit";
            DimPointByPoint = docRt.Action.SelectedElements[0] as DimPointByPoint;
            if (DimPointByPoint == null) return;
            await StartCreating();
            int index = int.Parse(args[0]);
            var text = DimPointByPoint.DimTexts[index];
            // The label position goes from world coordinates to viewport control coordinates and
            // then to screen coordinates, where the dialog is placed.
            var sp = vportRt.ConvertWcsToSrc(text.Location);
            sp = vportRt.Control.PointToScreen(sp);

            ITextEditWindow form = (ITextEditWindow)AppRuntime.UISystem.CreateWindow("TextEditWindow", new object[] { text.TextString });
            form.SetLocation((int)sp.X, (int)sp.Y);
            if (AppRuntime.UISystem.ShowDialog(form) == LcDialogResult.Cancel)
            {
                Cancel();
                return;
            }
            string result = form.TextString;

            // The change goes straight onto the selected element, with no clone or host.
            DimPointByPoint.UpdateDimTextString(index, result);
            DimPointByPoint = null;
            EndCreating();
        }
        /// <summary>
        /// Acts at once on the first selected element, without the StartCreating and EndCreating
        /// pair.
        /// </summary>
        public void ExecResetText(string[] args)
        {
            Status = "ResetText";
            DimPointByPoint = docRt.Action.SelectedElements[0] as DimPointByPoint;
            if (DimPointByPoint == null) return;
            DimPointByPoint.ResetTextsString();
            DimPointByPoint = null;
        }
        /// <summary>
        /// Likewise restores the label positions on the first selected element at once.
        /// </summary>
        public void ExecResetPoint(string[] args)
        {
            Status = "ResetPoint";
            DimPointByPoint = docRt.Action.SelectedElements[0] as DimPointByPoint;
            if (DimPointByPoint == null) return;
            DimPointByPoint.ResetTextsLocation();
            DimPointByPoint = null;
        }
        /// <summary>
        /// Splits one interval into equal parts: the pick must hit the element within the
        /// select-box radius, and GetIntervalIndex must find the interval under it.
        /// </summary>
        public async void ExecAverageDim(string[] args)
        {
            Status = "AverageDim";
            DimPointByPoint = docRt.Action.SelectedElements[0] as DimPointByPoint;
            if (DimPointByPoint == null) return;
            await StartCreating();
            PointInputer = new PointInputer(docEditor);
            var iptRtn0 = await PointInputer.Execute("请选择需要等分的尺寸区间<退出>:");
            if (iptRtn0.IsCancelled || iptRtn0.ValueX == null)
            {
                Cancel();
                return;
            }
            var p = (Vector2)iptRtn0.ValueX;
            var hitPoly = ViewportRuntime.GetHitPolygon(p, vportRt.SelectBoxRadiusWcs, out Box2 selBox);
            if (!DimPointByPoint.IntersectWithBox(hitPoly))
            {
                Cancel();
                return;
            }

            int index = DimPointByPoint.GetIntervalIndex(p);
            if (index == -1)
            {
                Cancel();
                return;
            }
            CmdTextInputer textInputer = new CmdTextInputer(docEditor);
            while (true)
            {
                var iptRtn1 = await textInputer.Execute("输入等分数:");
                // A null or empty reply cancels, and a non-integer reply prints the message and
                // asks again.
                if (iptRtn1 == null || iptRtn1.ValueX == "")
                {
                    Cancel();
                    return;
                }

                if (int.TryParse(iptRtn1.ValueX, out int count))
                {
                    DimPointByPoint.AverageInterval(index, count);
                }
                else
                {
                    commandCtrl.WriteInfo("需要整数值:");
                    continue;
                }
                break;
            }
            textInputer = null;
            PointInputer = null;
            DimPointByPoint = null;
            EndCreating();
        }

        /// <summary>
        /// Clears all command state; during an edit it also shows the hidden host again and
        /// detaches it, so the clone's changes are dropped.
        /// </summary>
        public override void Cancel()
        {
            DimPoint1 = null;
            DimPoint2 = null;
            InsertPoint = null;
            RefPoint = null;
            DimPoints = null;
            DimTexts = null;
            DimLinePoint = null;
            InsertIndex = null;
            PointInputer = null;
            if (DimPointByPoint != null && DimPointByPoint.Host != null)
            {
                DimPointByPoint.Host.Visible = true;
                DimPointByPoint.Host = null;
            }
            DimPointByPoint = null;
            base.Cancel();
            EndCreating();
        }

        /// <summary>
        /// Marks every label as default in both its string and its position flags, one flag per
        /// label, then adds the element to the active element set.
        /// </summary>
        public void CreateDimPointByPoint()
        {
            DimPointByPoint.DimPoints = DimPoints;
            DimPointByPoint.DimTexts = DimTexts;

            var isDefaulteTexts = new List<bool>();
            var isDefaulteTextStrings = new List<bool>();
            for (int i = 0; i < DimTexts.Count; i++)
            {
                isDefaulteTexts.Add(true);
                isDefaulteTextStrings.Add(true);
            }
            DimPointByPoint.IsDefaultTexts = isDefaulteTexts;
            DimPointByPoint.IsDefaultTextStrings = isDefaulteTextStrings;
            vportRt.ActiveElementSet.AddLcDim(DimPointByPoint);
        }

        /// <summary>
        /// For each interval it draws the extension line and arrow at the start point, the
        /// dimension-line segment and the label; the last point's extension line and arrow are
        /// drawn after the loop. Extension lines run from offsetLine to eLineLength + exLineLength
        /// along eLineDir, so with values 2, 30 and 3 they span 2 to 33.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var ele = element as DimPointByPoint;
            double exLineLength = ele.ExceedingLength_ExtensionLine * ele.DimScale;
            double offsetLine = ele.OffsetLength_ExtensionLine * ele.DimScale;
            var eLineDir = ele.ELineDir;
            var eLineLength = ele.ELineLenth;
            var dLineDir = ele.DLineDir;

            var arrowSize = ele.ArrowSize * ele.DimScale;

            var dimPen = GetDimensionLineDrawPen(ele, false);
            var textRotation = MathEx.RadianToDegree(dLineDir.Angle());

            // At least one dimension point is needed, since index c - 1 is drawn after the loop.
            int c = ele.DimPoints.Count;
            for (int i = 0; i < c - 1; i++)
            {
                canvas.DrawLine(dimPen, ele.DimPoints[i] + eLineDir * offsetLine, ele.DimPoints[i] + eLineDir * (eLineLength + exLineLength), matrix);
                canvas.DrawLine(dimPen, ele.DimPoints[i] + eLineDir * eLineLength, ele.DimPoints[i + 1] + eLineDir * eLineLength, matrix);

                var arrowShape = GetArrowShape(ele.ArrowType_Start, ele.DimPoints[i] + eLineDir * eLineLength, arrowSize, textRotation);
                canvas.DrawCurve(dimPen, arrowShape, matrix);
                (ele.DimTexts[i].RtAction as ElementAction).Draw(canvas, ele.DimTexts[i], matrix);
            }
            canvas.DrawLine(dimPen, ele.DimPoints[c - 1] + eLineDir * offsetLine, ele.DimPoints[c - 1] + eLineDir * (eLineLength + exLineLength), matrix);
            var arrowShape2 = GetArrowShape(ele.ArrowType_Start, ele.DimPoints[c - 1] + eLineDir * eLineLength, arrowSize, textRotation);
            canvas.DrawCurve(dimPen, arrowShape2, matrix);
        }

        /// <summary>
        /// Outside edit, the preview depends on the stage. Before the second point it stretches a
        /// dimension from DimPoint1 to the cursor, before the dimension line is placed it follows
        /// the cursor's offset, and afterwards it draws the element itself.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (Status == "Edit")
            {
                if (DimPointByPoint != null)
                {
                    Draw(canvas, DimPointByPoint, Matrix3.Identity);
                }
            }
            else
            {
                if (DimPoint1 != null)
                {
                    var curP = PointInputer.InputP;
                    var dimPen = GetAuxDimensionLineDrawPen();
                    var dimStyle = docRt.Document.DimStyles["_FY_ARCH"];
                    // Preview sizes use the style values times a fixed factor of 100 rather than
                    // the element's DimScale.
                    var exLineLength = dimStyle.ExceedingLength_ExtensionLine * 100;
                    var offsetLine = dimStyle.OffsetLength_ExtensionLine * 100;
                    var textoffset = dimStyle.TextOffset * 100;
                    var arrowSize = dimStyle.ArrowSize * 100;
                    if (DimPoint2 == null)
                    {
                        // In this stage eLineDir is always the left normal of the drag direction,
                        // so the cross-product side test used elsewhere is not needed.
                        var dLineDir = (curP - DimPoint1).Normalize();
                        var eLineDir = (dLineDir.Clone().RotateAround(Vector2.Zero, Math.PI / 2)).Normalize();
                        if (eLineDir == Vector2.Zero)
                        {
                            eLineDir = Vector2.UnitY;
                        }
                        // Before the second point, the dimension line is drawn at this fixed
                        // distance from the points.
                        double eLineLength = 595;
                        double rotation = MathEx.RadianToDegree(dLineDir.Angle());

                        canvas.DrawLine(dimPen, DimPoint1 + eLineDir * offsetLine, DimPoint1 + eLineDir * (eLineLength + exLineLength));
                        canvas.DrawLine(dimPen, curP + eLineDir * offsetLine, curP + eLineDir * (eLineLength + exLineLength));
                        canvas.DrawLine(dimPen, DimPoint1 + eLineDir * eLineLength, curP + eLineDir * eLineLength);

                        var arrowShape1 = GetArrowShape(dimStyle.ArrowType_Start, DimPoint1 + eLineDir * eLineLength, arrowSize, rotation);
                        var arrowShape2 = GetArrowShape(dimStyle.ArrowType_Start, curP + eLineDir * eLineLength, arrowSize, rotation);
                        canvas.DrawCurve(dimPen, arrowShape1, (Matrix3)null);
                        canvas.DrawCurve(dimPen, arrowShape2, (Matrix3)null);

                        AuxText.TextString = Math.Round(DimPoint1.DistanceTo(curP)).ToString();
                        if (rotation > 90 && rotation <= 270)
                        {
                            AuxText.Location = ((DimPoint1 + eLineDir * eLineLength) + (curP + eLineDir * eLineLength)) / 2 - eLineDir * (AuxText.Height / 2 + textoffset);
                            AuxText.Rotation = rotation - 180;
                        }
                        else
                        {
                            AuxText.Location = ((DimPoint1 + eLineDir * eLineLength) + (curP + eLineDir * eLineLength)) / 2 + eLineDir * (AuxText.Height / 2 + textoffset);
                            AuxText.Rotation = rotation;
                        }
                        (AuxText.RtAction as ElementAction).Draw(canvas, AuxText, Matrix3.Identity);
                    }
                    else
                    {
                        if (DimLinePoint == null)
                        {
                            var dLineDir = (DimPoint2 - DimPoint1).Normalize();
                            var eLineDir = (dLineDir.Clone().RotateAround(Vector2.Zero, Math.PI / 2)).Normalize();
                            if (eLineDir == Vector2.Zero)
                            {
                                eLineDir = Vector2.UnitY;
                            }
                            // Same projection as in ExecCreate step 2, with the cursor standing in
                            // for the pick, so the preview matches what a click would produce.
                            var temp = Line2d.FindFoot(DimPoint1, DimPoint1 + eLineDir * 10, curP);
                            var eLineVec = (temp - DimPoint1).Normalize();
                            var eLineLength = temp.DistanceTo(DimPoint1);
                            double rotation = MathEx.RadianToDegree(dLineDir.Angle());

                            canvas.DrawLine(dimPen, DimPoint1 + eLineVec * offsetLine, DimPoint1 + eLineVec * (eLineLength + exLineLength));
                            canvas.DrawLine(dimPen, DimPoint2 + eLineVec * offsetLine, DimPoint2 + eLineVec * (eLineLength + exLineLength));
                            canvas.DrawLine(dimPen, DimPoint1 + eLineVec * eLineLength, DimPoint2 + eLineVec * eLineLength);

                            var arrowShape1 = GetArrowShape(dimStyle.ArrowType_Start, DimPoint1 + eLineVec * eLineLength, arrowSize, rotation);
                            var arrowShape2 = GetArrowShape(dimStyle.ArrowType_Start, DimPoint2 + eLineVec * eLineLength, arrowSize, rotation);
                            canvas.DrawCurve(dimPen, arrowShape1, (Matrix3)null);
                            canvas.DrawCurve(dimPen, arrowShape2, (Matrix3)null);

                            if (rotation > 90 && rotation <= 270)
                            {
                                if (dLineDir.Cross(eLineVec) > 0)//左侧标注
                                {
                                    AuxText.Location = ((DimPoint1 + eLineVec * eLineLength) + (DimPoint2 + eLineVec * eLineLength)) / 2 - eLineVec * (AuxText.Height / 2 + textoffset);
                                }
                                else
                                {
                                    AuxText.Location = ((DimPoint1 + eLineVec * eLineLength) + (DimPoint2 + eLineVec * eLineLength)) / 2 + eLineVec * (AuxText.Height / 2 + textoffset);
                                }
                                AuxText.Rotation = rotation - 180;
                            }
                            else
                            {
                                if (dLineDir.Cross(eLineVec) > 0)//左侧标注
                                {
                                    AuxText.Location = ((DimPoint1 + eLineVec * eLineLength) + (DimPoint2 + eLineVec * eLineLength)) / 2 + eLineVec * (AuxText.Height / 2 + textoffset);
                                }
                                else
                                {
                                    AuxText.Location = ((DimPoint1 + eLineVec * eLineLength) + (DimPoint2 + eLineVec * eLineLength)) / 2 - eLineVec * (AuxText.Height / 2 + textoffset);
                                }
                                AuxText.Rotation = rotation;
                            }
                            (AuxText.RtAction as ElementAction).Draw(canvas, AuxText, Matrix3.Identity);
                        }
                        else
                        {
                            Draw(canvas, DimPointByPoint, Matrix3.Identity);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The orange rubber band runs from the anchor of the current stage to the cursor: from
        /// DimPoint1, from the cursor's foot on the baseline, or from RefPoint.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (Status == "Edit")
            {
                if (RefPoint != null)
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, RefPoint, PointInputer.InputP);
                }
            }
            else
            {
                if (DimPoint1 != null)
                {
                    if (DimPoint2 == null)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, DimPoint1, PointInputer.InputP);
                    }
                    else
                    {
                        if (DimLinePoint == null)
                        {
                            canvas.DrawLine(Constants.AuxOrangePaint, PointInputer.InputP, Line2d.FindFoot(DimPoint1, DimPoint2, PointInputer.InputP));
                        }
                        else
                        {
                            canvas.DrawLine(Constants.AuxOrangePaint, RefPoint, PointInputer.InputP);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives 2n + 1 grips for n points: one per point, one per label, and the two ends of the
        /// dimension line. The index after the underscore in each name is parsed back by the drag
        /// methods.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var ele = element as DimPointByPoint;
            var result = new List<ControlGrip>();
            // This dLineDir variable holds ELineDir, so the DimLinePoint grips sit on the
            // dimension line.
            var dLineDir = ele.ELineDir;
            var eLineLenth = ele.ELineLenth;
            int lastIndex = ele.DimPoints.Count - 1;
            for (int i = 0; i < lastIndex; i++)
            {
                ControlGrip grip0 = new ControlGrip
                {
                    Element = element,
                    Name = "DimPoint_" + i.ToString(),
                    Position = ele.DimPoints[i],
                };
                result.Add(grip0);
                ControlGrip grip3 = new ControlGrip
                {
                    Element = element,
                    Name = "TextLocation_" + i.ToString(),
                    Position = ele.DimTexts[i].Location,
                };
                result.Add(grip3);
            }
            ControlGrip grip1 = new ControlGrip
            {
                Element = element,
                Name = "DimPoint_" + lastIndex.ToString(),
                Position = ele.DimPoints[lastIndex],
            };
            result.Add(grip1);
            ControlGrip grip2 = new ControlGrip
            {
                Element = element,
                Name = "DimLinePoint_Start",
                Position = ele.DimPoints[0] + dLineDir * eLineLenth,
            };
            result.Add(grip2);

            ControlGrip grip22 = new ControlGrip
            {
                Element = element,
                Name = "DimLinePoint_End",
                Position = ele.DimPoints[lastIndex] + dLineDir * eLineLenth,
            };
            result.Add(grip22);
            return result.ToArray();
        }

        /// <summary>
        /// Drag state shared between SetDragGrip and DrawDragGrip; a non-null _dimPointByPoint
        /// marks a drag in progress.
        /// </summary>
        DimPointByPoint _dimPointByPoint;
        DimPointByPoint newDim;
        ControlGrip _grip;
        Vector2 _position;
        /// <summary>
        /// The first non-final call records the element and, except for label grips, a clone on
        /// layer "0" with transparency "70" for the preview. Later calls only update the grip and
        /// the position.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var ele = element as DimPointByPoint;
            if (!isEnd)
            {
                _grip = grip;
                _position = position;
                if (_dimPointByPoint == null)
                {
                    _dimPointByPoint = ele;
                    if (!_grip.Name.StartsWith("TextLocation"))
                    {
                        newDim = ele.Clone() as DimPointByPoint;
                        newDim.Layer = "0";
                        newDim.Transparency = "70";
                        foreach (var item in newDim.DimTexts)
                        {
                            item.Transparency = "70";
                        }
                    }
                }
            }
            else
            {
                // On the final call the real element is updated by grip kind; both DimLinePoint
                // grips go to UpdateDimLinePoint, and the drag marker is cleared.
                var names = grip.Name.Split('_');
                if (names[0] == "DimPoint")
                {
                    var index = int.Parse(names[1]);
                    ele.UpdateDimPoint(index, position, false);
                }
                else if (names[0] == "TextLocation")
                {
                    var index = int.Parse(names[1]);
                    ele.UpdateDimTextLocation(index, position);
                }
                else
                {
                    ele.UpdateDimLinePoint(position, false);
                }
                _dimPointByPoint = null;
            }
        }
        
        /// <summary>
        /// Draws a line from the grip to the cursor, plus a preview that depends on the grip kind.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            canvas.DrawLine(Constants.AuxOrangePaint, _grip.Position, _position);
            var names = _grip.Name.Split('_');
            if (names[0] == "DimPoint")
            {
                var index = int.Parse(names[1]);
                // The clone is drawn when UpdateDimPoint returns true; otherwise the unchanged
                // element is drawn.
                if(newDim.UpdateDimPoint(index, _position, false, true))
                    Draw(canvas, newDim, Matrix3.Identity);
                else
                    Draw(canvas, _dimPointByPoint, Matrix3.Identity);
            }
            else if (names[0] == "TextLocation")
            {
                var index = int.Parse(names[1]);
                // A label drag draws only that label, translated by the drag offset: a grip at
                // (10,10) and a cursor at (15,12) give a shift of (5,2).
                Matrix3 mat1 = new Matrix3().SetTranslateVector(_position - _grip.Position);
                (_dimPointByPoint.DimTexts[index].RtAction as ElementAction).Draw(canvas, _dimPointByPoint.DimTexts[index], mat1);
            }
            else
            {
                newDim.UpdateDimLinePoint(_position, false);
                Draw(canvas, newDim, Matrix3.Identity);
            }
        }

        public override List<PropertyObserver> GetPropertyObservers()
        {
            List<PropertyObserver> propertyObservers = new List<PropertyObserver>
            {
                new PropertyObserver
                {
                    Name = "DimStyle",
                    DisplayName = "标注样式",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    PropType = PropertyType.Array,
                    Source = (LcElement ele) => ele.Document.DimStyles.Select(d=>d.Name).ToArray(),
                    Getter = (LcElement ele) => (ele as LcDim).DimStyleName,
                    Setter = (LcElement ele, object value) => { (ele as LcDim).DimStyleName = value.ToString(); }
                },
                new PropertyObserver
                {
                    Name = "DimScale",
                    DisplayName = "出图比例",
                    CategoryName = "Data",
                    CategoryDisplayName = "数据",
                    Getter = (LcElement ele) => (ele as LcDim).DimScale,
                    Setter = (LcElement ele, object value) => {
                        // A value that cannot be parsed as a double is ignored, and the scale
                        // stays as it was.
                        if(double.TryParse(value.ToString(),out var r))
                            (ele as LcDim).DimScale = r; }
                },
            };
            return propertyObservers;
        }

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            // Adds this element's group after the base groups; each button name is issued as a
            // command because IsCommand is set.
            var result = base.GetTabButtonGroups();
            TabButtonGroup tabGroup = new TabButtonGroup
            {
                Name = "DimPointByPoint",
                Text = "逐点标注",
                Buttons = new List<TabButton>
                {
                    new TabButton
                    {
                        Name = "DIMPOINTBYPOINTEDIT",
                        Text = "增补尺寸",
                        IsCommand = true
                    },
                    new TabButton
                    {
                        Name = "ResetDimText",
                        Text = "文字复值",
                        IsCommand = true
                    },
                    new TabButton
                    {
                        Name = "ResetDimPoint",
                        Text = "文字复位",
                        IsCommand = true
                    },
                    new TabButton
                    {
                        Name = "AverageDim",
                        Text = "等分区间",
                        IsCommand = true,
                    },
                }
            };
            result.Add(tabGroup);
            return result;
        }

        /// <summary>
        /// A double-click on a label returns a text-edit command whose suffix is the first hit
        /// label's index, for example "DimPointByPointTextEdit_2"; anywhere else it returns the
        /// point-adding edit command.
        /// </summary>
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            var dimPoint = ele as DimPointByPoint;
            for (int i = 0; i < dimPoint.DimTexts.Count; i++)
            {
                if (dimPoint.DimTexts[i].IntersectWithBox(hitPoly))
                {
                    return "DimPointByPointTextEdit_" + i.ToString();
                }
            }
            return "DIMPOINTBYPOINTEDIT";
        }

        /// <summary>
        /// Clears the drag marker so the next SetDragGrip captures the element and makes a fresh
        /// clone.
        /// </summary>
        public override void ResetDragEle()
        {
            _dimPointByPoint = null;
        }
    }
}
