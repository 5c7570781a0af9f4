/*
 * Implements the section-index annotation as an editor action: an interactive four-step creation
 * command, rendering of the finished element, grip editing with a live preview, rotate and mirror
 * previews, property-panel bindings and a ribbon tab button. ExecCreate collects the index point,
 * turn point, text point and section direction into fields one prompt at a time, and DrawTemp and
 * DrawAuxLines read those fields plus the live cursor to draw the stage-appropriate rubber band.
 * Grip editing is split between SetDragGrip, which records the grip and position and clones the
 * element once per drag, and DrawDragGrip, which applies the pending change to that clone and
 * draws it. ExecCreate must assign PointInputer before the preview methods run, since both
 * dereference it once indexPoint is set.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.DimActions
{
    /// <summary>
    /// One instance, built with the parameterless constructor, is registered as the runtime action
    /// for the element type and is used for drawing and grip editing, while command instances are
    /// built with an editor and drive creation.
    /// </summary>
    public class DimSectIndexAction : ElementAction
    {
        /// <summary>
        /// A single creation method with four prompts; ExecCreate selects them by index 0 to 3 in
        /// order, so adding or reordering steps must stay in step with those SetCurStep calls.
        /// </summary>
        private static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "创建剖切索引",
                Description = "创建剖切索引",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep() {Name = "Step0", Options = "请给出索引节点的位置:" },
                    new LcCreateStep() {Name = "Step1", Options = "请给出转折点位置:" },
                    new LcCreateStep() {Name = "Step2", Options = "请给出文字索引号位置:" },
                    new LcCreateStep() {Name = "Step3", Options = "请给出剖视方向:" },
                }
            }
        };

        /// <summary>
        /// Default label strings used both for the preview texts and for the element created at the
        /// end of ExecCreate.
        /// </summary>
        string indexNumber = "1";
        string indexSymbol = "-";

        /// <summary>
        /// Input points stay null until their prompt is answered; DrawTemp and DrawAuxLines test
        /// which of them are null to decide which creation stage to preview.
        /// </summary>
        Vector2 indexPoint;
        Vector2 turnPoint;
        Vector2 textPoint;
        /// <summary>
        /// Preview text objects created after the first point; they are positioned and drawn by
        /// DrawTemp and then handed to the new element's constructor.
        /// </summary>
        LcText auxNumber;
        LcText auxSymbol;
        /// <summary>
        /// Unit vector perpendicular to the index-to-turn leader, derived from the fourth pick and
        /// negated before it is stored.
        /// </summary>
        Vector2 sectDir;

        public DimSectIndexAction() { }
        public DimSectIndexAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Echoes the command name to the command line when an editor-bound instance is
            // created.
            commandCtrl.WriteInfo("命令：DimSectIndex");
        }

        /// <summary>
        /// Creates the shared prototype instance and registers it under the element type so
        /// elements of that type find this action for drawing, grips and properties.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimSectIndex = new DimSectIndexAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimSectIndex, ElementActions.DimSectIndex);
        }

        /// <summary>
        /// Set at the start of ExecCreate and reused for all four prompts; its InputP is the live
        /// cursor that the preview methods read.
        /// </summary>
        PointInputer PointInputer { get; set; }
        /// <summary>
        /// Awaits each point prompt in sequence; cancelling any prompt calls Cancel and stops, and
        /// the element is only created and inserted after all four answers are collected.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();

            var curMethod = SetCurMethod(CreateMethods, 0);
            PointInputer = new PointInputer(docEditor);

            var step0 = SetCurStep(curMethod, 0);
            var res0 = await PointInputer.Execute(step0.Options);
            if (res0.IsCancelled)
            {
                Cancel();
                return;
            }
            // A prompt that completes without a point ends the command here, leaving the steps
            // after it unrun.
            if (res0.ValueX == null) return;
            indexPoint = (Vector2)res0.ValueX;


            // The preview texts are created as soon as the index point exists, because DrawTemp
            // positions and draws them from the very next stage onward.
            auxNumber = docRt.Document.CreateObject<LcText>();
            auxSymbol = docRt.Document.CreateObject<LcText>();

            auxNumber.TextString = indexNumber;
            // Height 500 with bottom-centre alignment places the number just above and the symbol
            // just below the centre of the 1000-unit preview circle, given their offsets of +250
            // and -250 in DrawTemp.
            auxNumber.Height = 500;
            auxNumber.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
            auxNumber.AlignmentMode = Core.Enums.Alignment.BottomCenter;

            auxSymbol.TextString = indexSymbol;
            auxSymbol.Height = 500;
            auxSymbol.TextStyleName = docRt.Document.ActiveTextStyle.StyleName;
            auxSymbol.AlignmentMode = Core.Enums.Alignment.BottomCenter;

            var step1 = SetCurStep(curMethod, 1);
            var res1 = await PointInputer.Execute(step1.Options);
            if (res1.IsCancelled)
            {
                Cancel();
                return;
            }
            if (res1.ValueX == null) return;

            turnPoint = (Vector2)res1.ValueX;

            var step2 = SetCurStep(curMethod, 2);
            var res2 = await PointInputer.Execute(step2.Options);
            if (res2.IsCancelled)
            {
                Cancel();
                return;
            }
            if (res2.ValueX == null) return;
            // Only X is taken from the pick; Y is forced to the turn point's height, so the leader
            // tail from turn point to text is always horizontal.
            textPoint = ((Vector2)res2.ValueX).SetY(turnPoint.Y);

            #region 剖视方向输入
            var step3 = SetCurStep(curMethod, 3);
            var res3 = await PointInputer.Execute(step3.Options);
            if (res3.IsCancelled)
            {
                Cancel();
                return;
            }
            if (res3.ValueX == null) return;

            // Removes from the direction pick its component along the leader, leaving the part
            // perpendicular to it, and then flips it. Example: index (0,0), turn (0,1000) gives
            // v=(0,1); a pick at (500,500) gives v3≈(0.707,0.707), v4=(1,0), and sectDir=(-1,0).
            var v3 = ((Vector2)res3.ValueX - indexPoint).Normalize();
            var v = (turnPoint - indexPoint).Normalize();
            var v4 = (v3 - v3.Dot(v) * v).Normalize();
            sectDir= -v4;
            // The preview texts are passed in, so the element takes ownership of the same LcText
            // objects that were drawn during creation.
            var dim = docRt.Document.CreateObject<DimSectIndex>(
                        indexPoint, turnPoint, textPoint, sectDir, indexNumber, indexSymbol, auxNumber, auxSymbol);
            // Every newly created section index is put on this fixed layer name, regardless of the
            // current layer.
            dim.Layer = "AD-INDX";
            // The element is inserted into the active viewport's element set before EndCreating
            // closes the command.
            vportRt.ActiveElementSet.InsertElement(dim);
            #endregion
            EndCreating();
        }

        /// <summary>
        /// Draws an orange guide from the index point to the cursor while the turn point is still
        /// being picked, and again once the text point has been set.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (indexPoint != null)
            {
                var inputP = PointInputer.InputP;
                if (turnPoint == null)
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, indexPoint, inputP);
                }
                else
                {
                    if (textPoint != null)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, indexPoint, inputP);
                    }
                }
            }
        }

        /// <summary>
        /// Previews the annotation in three stages keyed off which points are still null: before
        /// the turn point, before the text point, and while the direction is being picked; the
        /// first two stages return early.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (indexPoint != null)
            {
                Vector2 inputP = PointInputer.InputP;
                var drawPen = GetAuxDrawPen();
                if (turnPoint == null)
                {
                    canvas.DrawLine(drawPen, indexPoint, inputP);
                    // Turn point not chosen yet: the cursor acts as the turn point, with a
                    // 1500-unit tail to the right and a circle of radius 500 centred 1000 to the
                    // right, so the circle spans 500 to 1500 along the tail.
                    canvas.DrawLine(drawPen,
                        inputP, inputP.Clone().Add(new Vector2(1500, 0)));

                    var rightLinePoint = inputP.Clone().Add(new Vector2(500, 0));
                    canvas.DrawArc(drawPen, rightLinePoint.Clone().Add(new Vector2(500, 0)), 500, 0, Math.PI * 2, false);

                    // Number sits 250 above and symbol 250 below the circle centre, which is
                    // rightLinePoint plus 500 in X.
                    auxNumber.Location = rightLinePoint + new Vector2(500, 250);
                    (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);

                    auxSymbol.Location = rightLinePoint + new Vector2(500, -250);
                    (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);

                    // Provisional section mark: the leader direction rotated by -π/4 then stripped
                    // of its along-leader part gives a unit side vector. For a leader along (0,1)
                    // the rotated vector is about (0.707,0.707), the side vector is (1,0), and the
                    // mark runs from index+(150,0) for 500 units along the leader.
                    var dir2 = inputP - indexPoint;
                    var dir = dir2.Clone().Normalize();
                    var dir3 = dir2.Clone().RotateAround(new Vector2(0,0),-Math.PI/4).Normalize();
                    var xdir = (dir3 - dir3.Dot(dir) * dir).Normalize();
                    var p1 = indexPoint + xdir * 150;
                    var p2 = p1 + dir * 500;
                    var dimMid = new Polyline2d();
                    dimMid.Curve2ds.Add(new Line2d(p1, p2));
                    // The (50, 50) width pair makes the mark render as a thick stroke rather than
                    // a hairline.
                    dimMid.LineWidths.Add((50, 50));
                    canvas.DrawCurve(drawPen, dimMid, (Matrix3)null);
                    return;
                }
                if (textPoint == null)
                {
                    canvas.DrawLine(drawPen,indexPoint, turnPoint);

                    // The text position follows the cursor in X only and stays on the turn point's
                    // Y, matching what ExecCreate stores for the third pick.
                    var textPos = inputP.Clone().SetY(turnPoint.Y);
                    // The cursor's side of the turn point decides which way the tail and circle
                    // go: to the right when at or past the turn point, otherwise mirrored to the
                    // left with the same 1000-unit tail and 500 radius.
                    if (textPos.X >= turnPoint.X)
                    {
                        canvas.DrawLine(drawPen,
                        turnPoint, textPos.Clone().Add(new Vector2(1000, 0)));
                        canvas.DrawArc(drawPen, textPos.Clone().Add(new Vector2(500, 0)), 500, 0, Math.PI * 2, false);
                        auxNumber.Location = textPos + new Vector2(500, 250);
                        auxSymbol.Location = textPos + new Vector2(500, -250);
                    }
                    else
                    {
                        canvas.DrawLine(drawPen,
                        turnPoint, textPos.Clone().Add(new Vector2(-1000, 0)));
                        canvas.DrawArc(drawPen,textPos.Clone().Add(new Vector2(-500, 0)), 500, 0, Math.PI * 2, false);
                        auxNumber.Location = textPos + new Vector2(-500, 250);
                        auxSymbol.Location = textPos + new Vector2(-500, -250);
                    }
                    (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                    (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);

                    // Same provisional mark as the first stage, but the leader direction is now
                    // fixed by the chosen turn point instead of the cursor.
                    var dir2 = turnPoint - indexPoint;
                    var dir = dir2.Clone().Normalize();
                    var dir3 = dir2.Clone().RotateAround(new Vector2(0,0),-Math.PI/4).Normalize();
                    var xdir = (dir3 - dir3.Dot(dir) * dir).Normalize();
                    var p1 = indexPoint + xdir * 150;
                    var p2 = p1 + dir * 500;
                    var dimMid = new Polyline2d();
                    dimMid.Curve2ds.Add(new Line2d(p1, p2));
                    dimMid.LineWidths.Add((50, 50));
                    canvas.DrawCurve(drawPen, dimMid, (Matrix3)null);
                    return;
                }


                canvas.DrawLine(drawPen, indexPoint, turnPoint);

                // All three points are known; the tail and circle side is fixed by the stored text
                // point rather than the cursor.
                if (textPoint.X >= turnPoint.X)
                {
                    canvas.DrawLine(drawPen,
                       turnPoint, textPoint.Clone().Add(new Vector2(1000, 0)));
                    canvas.DrawArc(drawPen, textPoint.Clone().Add(new Vector2(500, 0)), 500, 0, Math.PI * 2, false);
                    auxNumber.Location = textPoint + new Vector2(500, 250);
                    auxSymbol.Location = textPoint + new Vector2(500, -250);
                }
                else
                {
                    canvas.DrawLine(drawPen,
                       turnPoint, textPoint.Clone().Add(new Vector2(-1000, 0)));
                    canvas.DrawArc(drawPen, textPoint.Clone().Add(new Vector2(-500, 0)), 500, 0, Math.PI * 2, false);
                    auxNumber.Location = textPoint + new Vector2(-500, 250);
                    auxSymbol.Location = textPoint + new Vector2(-500, -250);
                }
                (auxNumber.RtAction as ElementAction).Draw(canvas, auxNumber, Matrix3.Identity);
                (auxSymbol.RtAction as ElementAction).Draw(canvas, auxSymbol, Matrix3.Identity);

                // The mark's side now follows the cursor: it uses the negated perpendicular
                // component of the cursor direction, the same formula ExecCreate uses for sectDir,
                // so the preview matches the element that will be created.
                var dir1 = (turnPoint - indexPoint).Clone().Normalize();
                var inputdir = (inputP - indexPoint).Normalize();
                var xdir1 = - (inputdir - inputdir.Dot(dir1) * dir1).Normalize();
                var p3 = indexPoint + xdir1 * 150;
                var p4 = p3 + dir1 * 500;
                var dimMid1 = new Polyline2d();
                dimMid1.Curve2ds.Add(new Line2d(p3, p4));
                dimMid1.LineWidths.Add((50, 50));
                canvas.DrawCurve(drawPen, dimMid1, (Matrix3)null);
            }
        }

        /// <summary>
        /// Renders a finished element: two leader segments, IndexNum circles with their texts, and
        /// the thick section mark, each passed through the caller's matrix.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dim = element as DimSectIndex;
            var drawPen = GetDrawPen(dim);


            canvas.DrawLine(drawPen,
                dim.IndexPoint, dim.TurnPoint, matrix);
            canvas.DrawLine(drawPen,
                dim.TurnPoint, dim.TextIndexPoint, matrix);
            // OffsetXDir sets which way the circles extend from TextIndexPoint. Example: Diameter
            // 1000 and OffsetXDir 1 put the first circle centre 500 to the right and the divider
            // end 1000 to the right.
            var offset = dim.Diameter * dim.OffsetXDir;
            Vector2 offsetPoint = new Vector2(dim.TextIndexPoint.X + offset, dim.TextIndexPoint.Y);
            Vector2 circlePoint = new Vector2(dim.TextIndexPoint.X + offset / 2, dim.TextIndexPoint.Y);
            // Each repetition is shifted by one more offset, so IndexNum 3 draws circles centred
            // at +500, +1500 and +2500, each with the texts and a horizontal line across its
            // diameter.
            for (int i = 0; i < dim.IndexNum; i++)
            {
                var matrix2 = matrix * new Matrix3().MakeTranslation(offset * i, 0);
                canvas.DrawArc(drawPen,
                    circlePoint, dim.Diameter / 2, 0, Math.PI * 2, false, matrix2);
                (dim.TextIndexNumber.RtAction as ElementAction).Draw(canvas, dim.TextIndexNumber, matrix2);
                (dim.TextIndexSymbol.RtAction as ElementAction).Draw(canvas, dim.TextIndexSymbol, matrix2);
                canvas.DrawLine(drawPen,
                    dim.TextIndexPoint, offsetPoint, matrix2); 
            }
            // The section mark is drawn from the element's own start and end points with the same
            // 50-unit width used in the previews.
            var refbasePolyline = new Polyline2d();
            refbasePolyline.Curve2ds.Add(new Line2d(dim.SectPointStart, dim.SectPointEnd));
            refbasePolyline.LineWidths.Add((50, 50));
            canvas.DrawCurve(drawPen, refbasePolyline, matrix);

        }

        /// <summary>
        /// Drag state shared by SetDragGrip and DrawDragGrip: _dim is the element being edited,
        /// newDim is its translucent working copy, and _gripName and _position hold the latest grip
        /// and cursor.
        /// </summary>
        Vector2 _position;
        DimSectIndex _dim;
        DimSectIndex newDim;
        string _gripName;

        /// <summary>
        /// Draws an orange line from the grip's original position to the cursor, applies the
        /// pending change to newDim only, and then draws newDim; the real element is changed only
        /// in SetDragGrip's end phase.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_dim == null) return;

            if (_gripName == "IndexPoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint,
                    _dim.IndexPoint, _position);
                newDim.IndexPoint = _position;
            }

            if (_gripName == "TurnPoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint,
                    _dim.TurnPoint, _position);
                newDim.TurnPoint = _position;
            }

            if (_gripName == "TextIndexPoint")
            {
                canvas.DrawLine(Constants.AuxOrangePaint,
                    _dim.TextIndexPoint, _position);
                // The text point is locked to the turn point's height, keeping the tail horizontal
                // during the drag.
                newDim.TextIndexPoint = _position.Clone().SetY(_dim.TurnPoint.Y);
            }
            if(_gripName == "SectPointStart")
            {
                canvas.DrawLine(Constants.AuxOrangePaint,
                    _dim.SectPointStart, _position);
                // If the path from the old start point to the cursor crosses the infinite line
                // through IndexPoint along Dir, the section direction is flipped so the mark moves
                // to the other side.
                var crossLine = new XLine2d(_dim.IndexPoint, _dim.Dir);
                if(Intersect2d.LineWithXLine(new Line2d(_dim.SectPointStart, _position), crossLine, 0.001) != null)
                {
                    // Each call negates newDim's current direction, so the preview direction
                    // depends on how many redraws saw a crossing.
                    newDim.SectDir = -newDim.SectDir;
                }
            }
            if(_gripName == "SectPointEnd")
            {
                canvas.DrawLine(Constants.AuxOrangePaint,
                    _dim.SectPointEnd, _position);
                // Only the cursor movement along Dir counts; the new length is the distance from
                // start to the projected end, capped at the leader length. Example: leader length
                // 1000 and projected length 1200 give 1000.
                var dirDistance = (_position - _dim.SectPointEnd).Dot(_dim.Dir) * _dim.Dir;
                var lenth = (_dim.SectPointEnd + dirDistance - _dim.SectPointStart).Length();
                var maxLen = (_dim.TurnPoint - _dim.IndexPoint).Length();
                if (lenth > maxLen)
                {
                    newDim.SectLenth = maxLen;
                }
                else
                {
                    newDim.SectLenth = lenth;
                }
            }
            if (_gripName == "IndexNum")
            {
                canvas.DrawLine(Constants.AuxOrangePaint,
                    _dim.IndexNumPoint, _position);
                // Circle count is the horizontal cursor distance from the text point in whole
                // diameters plus one. Example: Diameter 1000 and 2500 units away give 2 + 1 = 3;
                // anything under one diameter gives 1.
                var fn = (int)(Math.Abs(_position.X - _dim.TextIndexPoint.X) / _dim.Diameter) + 1;
                newDim.IndexNum = fn;
            }

            Draw(canvas, newDim, Matrix3.Identity);
        }

        /// <summary>
        /// Returns the grips for an element; the turn and text points share one grip when they
        /// coincide, otherwise each has its own, and the index, circle-count and section-mark end
        /// grips are always present.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var dim = element as DimSectIndex;
            var gripList = new List<ControlGrip>();
            var indexPointGrip = new ControlGrip()
            {
                Element = dim,
                Name = "IndexPoint",
                Position = dim.IndexPoint,
            };
            gripList.Add(indexPointGrip);
            // Uses value equality of the two points, so a separate text-point grip appears only
            // when the points differ.
            if (dim.TurnPoint == dim.TextIndexPoint)
            {
                var wingRightGrip = new ControlGrip()
                {
                    Element = dim,
                    Name = "TurnAndText",
                    Position = dim.TurnPoint,
                };
                gripList.Add(wingRightGrip);
            }
            else
            {
                var turnPointGrip = new ControlGrip()
                {
                    Element = dim,
                    Name = "TurnPoint",
                    Position = dim.TurnPoint,
                };
                gripList.Add(turnPointGrip);
                var textIndexPoint = new ControlGrip()
                {
                    Element = dim,
                    Name = "TextIndexPoint",
                    Position = dim.TextIndexPoint,
                };
                gripList.Add(textIndexPoint);
            }
            var IndexNumGrip = new ControlGrip()
            {
                Element = dim,
                Name = "IndexNum",
                Position = dim.IndexNumPoint,
            };
            gripList.Add(IndexNumGrip);
            var startPointGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectPointStart",
                Position = dim.SectPointStart,
            };
            gripList.Add(startPointGrip);
            var endPointGrip = new ControlGrip()
            {
                Element = dim,
                Name = "SectPointEnd",
                Position = dim.SectPointEnd,
            };
            gripList.Add(endPointGrip);
            return gripList.ToArray();
        }

        /// <summary>
        /// During a drag, records the grip name and position and clones the element once at the
        /// start; at the end, applies the change to the real element with the same rules
        /// DrawDragGrip previews.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var dim = element as DimSectIndex;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                // Cloning only when _dim is null keeps one working copy for the whole drag; the
                // copy is drawn at 50 transparency.
                if (_dim == null)
                {
                    _dim = dim;
                    newDim = (dim.Clone() as DimSectIndex);
                    newDim.Transparency = "50";
                }
            }
            else
            {
                if (grip.Name == "IndexPoint")
                {
                    dim.IndexPoint = position;
                }

                if(grip.Name == "TurnAndText")
                {
                    // The shared grip moves only the turn point; the text point is left where it
                    // was.
                    dim.TurnPoint = position;
                }

                if (grip.Name == "TurnPoint")
                {
                    dim.TurnPoint = position;
                }

                if (grip.Name == "TextIndexPoint")
                {
                    // Projects the move onto (OffsetXDir, 0), so only X changes and Y stays on the
                    // tail line.
                    Vector2 XDir = new Vector2(dim.OffsetXDir, 0);
                    Vector2 offset = (position - dim.TextIndexPoint).Dot(XDir) * XDir;
                    dim.TextIndexPoint = dim.TextIndexPoint + offset;
                }
                if (grip.Name == "IndexNum")
                {
                    var fn = (int)(Math.Abs(position.X - dim.TextIndexPoint.X) / dim.Diameter) + 1;
                    dim.IndexNum = fn;
                }
                if (grip.Name == "SectPointStart")
                {
                    var crossLine = new XLine2d(dim.IndexPoint, dim.Dir);
                    // Flips the direction once when the segment from the old start point to the
                    // drop position crosses the leader line, using a 0.001 tolerance.
                    if (Intersect2d.LineWithXLine(new Line2d(dim.SectPointStart, position), crossLine, 0.001) != null)
                    {
                        dim.SectDir = -dim.SectDir;
                    }
                }
                if (grip.Name == "SectPointEnd")
                {
                    var dirDistance = (position - dim.SectPointEnd).Dot(dim.Dir) * dim.Dir;
                    var lenth = (dim.SectPointEnd + dirDistance - dim.SectPointStart).Length();
                    var maxLen = (dim.TurnPoint - dim.IndexPoint).Length();
                    if (lenth > maxLen)
                    {
                        dim.SectLenth = maxLen;
                    }
                    else
                    {
                        dim.SectLenth = lenth;
                    }
                }
                // Clearing _dim makes the next drag clone a fresh copy from the updated element.
                _dim = null;
            }
        }

        /// <summary>
        /// Rotation preview: the leader and section mark are drawn through the matrix, while the
        /// horizontal tail keeps its original vector, so it is not rotated and is attached to the
        /// rotated turn point.
        /// </summary>
        public override void DrawRotate(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dim = element as DimSectIndex;
            var drawPen = GetDrawPen(dim);
            var drawPen2 = drawPen.Clone();
            drawPen2.IsStroke = false;
            canvas.DrawLine(drawPen,
                dim.IndexPoint, dim.TurnPoint, matrix);

            var refbasePolyline = new Polyline2d();
            refbasePolyline.Curve2ds.Add(new Line2d(dim.SectPointStart, dim.SectPointEnd));
            refbasePolyline.LineWidths.Add((50, 50));
            canvas.DrawCurve(drawPen, refbasePolyline, matrix);
            var angle = matrix.GetAngle();

            var direction = dim.TextIndexPoint - dim.TurnPoint;
            var turnPointR = dim.TurnPoint.Clone().ApplyMatrix3(matrix);

            Vector2 turnPoint;
            Matrix3 matrixText;
            // When the rotation angle falls in (π/2, 3π/2], the tail is laid out on the opposite
            // side of the rotated turn point and the text is moved back one diameter along the
            // tail.
            if (angle > Math.PI / 2 && angle <= Math.PI / 2 + Math.PI)
            {
                turnPoint = turnPointR - direction;
                matrixText = Matrix3.GetMove(dim.TextIndexPoint, turnPoint - direction.Normalize()*dim.Diameter);
            }
            else
            {
                turnPoint = turnPointR + direction;
                matrixText = Matrix3.GetMove(dim.TextIndexPoint, turnPoint);
            }
            canvas.DrawLine(drawPen,turnPointR, turnPoint);
            // Unit vector along the drawn tail; circles and text are placed from it rather than
            // from the stored OffsetXDir.
            direction = (turnPoint - turnPointR).Normalize();
            var offsetPoint = turnPoint + direction * dim.Diameter;
            var circlePoint = turnPoint + direction * dim.Diameter / 2;
            for (int i = 0; i < dim.IndexNum; i++)
            {
                // Repetitions are shifted along X by the tail's X component times the diameter,
                // with no rotation matrix applied.
                var matrix2 = new Matrix3().MakeTranslation(direction.X * dim.Diameter * i, 0);
                canvas.DrawArc(drawPen,
                    circlePoint, dim.Diameter / 2, 0, Math.PI * 2, false, matrix2);
                (dim.TextIndexNumber.RtAction as ElementAction).Draw(canvas, dim.TextIndexNumber, matrixText*matrix2);
                (dim.TextIndexSymbol.RtAction as ElementAction).Draw(canvas, dim.TextIndexSymbol, matrixText * matrix2);
                canvas.DrawLine(drawPen,
                    turnPoint, offsetPoint);
            }
        }
        /// <summary>
        /// Mirror preview, built like DrawRotate, except that the choice of tail side depends on
        /// the mirror axis angle rather than a rotation angle.
        /// </summary>
        public override void DrawMirror(LcCanvas2d canvas, LcElement element, Matrix3 matrix, Vector2 axisDir)
        {
            var dim = element as DimSectIndex;
            var drawPen = GetDrawPen(dim);
            var drawPen2 = drawPen.Clone();
            drawPen2.IsStroke = false;
            canvas.DrawLine(drawPen,
                dim.IndexPoint, dim.TurnPoint, matrix);

            var refbasePolyline = new Polyline2d();
            refbasePolyline.Curve2ds.Add(new Line2d(dim.SectPointStart, dim.SectPointEnd));
            refbasePolyline.LineWidths.Add((50, 50));
            canvas.DrawCurve(drawPen, refbasePolyline, matrix);
            var axisangle = axisDir.Angle();

            var direction = dim.TextIndexPoint - dim.TurnPoint;
            var turnPointR = dim.TurnPoint.Clone().ApplyMatrix3(matrix);

            Vector2 turnPoint;
            Matrix3 matrixText;


            // An axis angle in (π/4, 3π/4] or (5π/4, 7π/4] puts the tail on the opposite side and
            // moves the text one diameter back along X.
            if ((axisangle > Math.PI / 4 && axisangle <= Math.PI * 0.75)
                || (axisangle > Math.PI * 1.25 && axisangle <= Math.PI * 1.75))
            {
                turnPoint = turnPointR - direction;
                matrixText = Matrix3.GetMove(dim.TextIndexPoint, turnPoint - new Vector2(dim.Diameter,0));
            }
            else
            {
                turnPoint = turnPointR + direction;
                matrixText = Matrix3.GetMove(dim.TextIndexPoint, turnPoint);
            }
            canvas.DrawLine(drawPen, turnPointR, turnPoint);
            direction = (turnPoint - turnPointR).Normalize();
            var offsetPoint = turnPoint + direction * dim.Diameter;
            var circlePoint = turnPoint + direction * dim.Diameter / 2;
            for (int i = 0; i < dim.IndexNum; i++)
            {
                var matrix2 = new Matrix3().MakeTranslation(direction.X * dim.Diameter * i, 0);
                canvas.DrawArc(drawPen,
                    circlePoint, dim.Diameter / 2, 0, Math.PI * 2, false, matrix2);
                (dim.TextIndexNumber.RtAction as ElementAction).Draw(canvas, dim.TextIndexNumber, matrixText * matrix2);
                (dim.TextIndexSymbol.RtAction as ElementAction).Draw(canvas, dim.TextIndexSymbol, matrixText * matrix2);
                canvas.DrawLine(drawPen,
                    turnPoint, offsetPoint);
            }
        }
        /// <summary>
        /// Binds the element's editable fields to the property panel; each setter casts the target
        /// to DimSectIndex and checks its input before assigning.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>
            {
                new PropertyObserver()
                {
                    Name = "IndexTextStyleName",
                    DisplayName="索引文字样式",
                    CategoryName="Text",
                    CategoryDisplayName="文字",
                    PropType = PropertyType.Array,
                    Source = (ele)=>
                    {
                        // The dropdown lists every text style name registered in the element's
                        // document.
                        return ele.Document.TextStyles.textStylesByName.Keys.ToArray();
                    },
                    Getter = (ele) =>
                    {
                        return (ele as DimSectIndex).IndexTextStyleName;
                    },
                    Setter = (ele, value) =>
                    {
                        (ele as DimSectIndex).IndexTextStyleName = value.ToString();
                    }
                },
                new PropertyObserver()
                {
                    Name = "IndexSymbol",
                    DisplayName="图号",
                    CategoryName="Text",
                    CategoryDisplayName="文字",
                    Getter = (ele) =>
                    {
                        return (ele as DimSectIndex).IndexSymbol;
                    },
                    Setter = (ele, value) =>
                    {
                        // An empty string is ignored, so the symbol cannot be cleared through this
                        // setter.
                        if (value.ToString() == "") return;
                        (ele as DimSectIndex).IndexSymbol=value.ToString();
                    }
                },
                new PropertyObserver()
                {
                    Name = "IndexNumber",
                    DisplayName="索引编号",
                    CategoryName="Text",
                    CategoryDisplayName="文字",
                    Getter = (ele) =>
                    {
                        return (ele as DimSectIndex).IndexNumber;
                    },
                    Setter = (ele, value) =>
                    {
                        if (value.ToString() == "") return;
                        (ele as DimSectIndex).IndexNumber=value.ToString();
                    }
                },
                new PropertyObserver()
                {
                    Name = "Diameter",
                    DisplayName="圆圈直径",
                    CategoryName="Appearance",
                    CategoryDisplayName="外观",
                    Getter = (ele) =>
                    {
                        return (ele as DimSectIndex).Diameter;
                    },
                    Setter = (ele, value) =>
                    {
                        // Non-numeric input is ignored, and so is any value of zero or below, so
                        // the diameter always stays positive through this setter.
                        if (double.TryParse(value.ToString(), out double result))
                        {
                            if(result>0)
                            (ele as DimSectIndex).Diameter= result;
                        }
                        
                    }
                },
                new PropertyObserver()
                {
                    Name = "LeftDim",
                    DisplayName="左标注",
                    CategoryName="Text",
                    CategoryDisplayName="文字",
                    Getter = (ele) =>
                    {
                        return (ele as DimSectIndex).LeftDim;
                    },
                    Setter = (ele, value) =>
                    {
                        // Input that does not parse as a boolean leaves the flag unchanged.
                        if (bool.TryParse(value.ToString(), out bool result))
                        {
                            (ele as DimSectIndex).LeftDim = result;
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name = "RightDim",
                    DisplayName="右标注",
                    CategoryName="Text",
                    CategoryDisplayName="文字",
                    Getter = (ele) =>
                    {
                        return (ele as DimSectIndex).RightDim;
                    },
                    Setter = (ele, value) =>
                    {
                        if (bool.TryParse(value.ToString(), out bool result))
                        {
                            (ele as DimSectIndex).RightDim = result;
                        }
                    }
                },
            };
        }

        /// <summary>
        /// Appends one group, after the base groups, with a single command button named SectToView.
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var btnGroups = base.GetTabButtonGroups();
            var typeGroup = new TabButtonGroup()
            {
                Name = "Sect",
                Text = "剖切定位",
                Buttons = new List<TabButton>()
                {
                    new TabButton(){Name="SectToView", Text="定位到剖切详图",IsCommand=true},
                }
            };
            btnGroups.Add(typeGroup);
            return btnGroups;
        }

        /// <summary>
        /// Drops the reference to the element being dragged, so the next SetDragGrip starts a new
        /// working copy.
        /// </summary>
        public override void ResetDragEle()
        {
            _dim = null;
        }

    }
}
