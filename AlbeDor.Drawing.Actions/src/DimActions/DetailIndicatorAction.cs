/*
 * Creates, draws and edits a detail indicator box: a rectangle with rounded corners, stroked with
 * a dashed line type and tied to a text position. ExecCreate prompts in turn for two opposite
 * corners and a text position. It keeps each answer in a field, so DrawTemp can preview whichever
 * stage is active, and then builds the four corners in order and inserts the new element. Draw
 * turns the stored corner list into fillet arcs and straight edges through
 * DetailIndicatorElements, then strokes them with a dash paint scaled by the shortest side.
 * GetControlGrips names one grip per edge midpoint plus one for the text point; SetDragGrip
 * records the drag, DrawDragGrip previews it on a clone, and the final SetDragGrip call moves the
 * dragged edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;

namespace AlbeDor.Drawing.Actions.DimActions
{
   /// <summary>
   /// Command state and grip-drag state live in instance fields, so the instance built by Initilize
   /// and any instance built with an editor each keep their own points and drag state.
   /// </summary>
   public class DetailIndicatorAction : DimAction
   {
        /// <summary>
        /// These are the three picked points. DrawTemp chooses its preview stage by which of them
        /// are still null, so they start null and are filled in order.
        /// </summary>
        private Vector2 XLine1Point { get; set; }
        private Vector2 XLine2Point { get; set; }
        private Vector2 DimLinePoint { get; set; }

        private List<Vector2> DimPointList { get; set; }
        /// <summary>
        /// Point prompts go through this inputer, and its InputP gives DrawTemp the cursor
        /// position; ExecCreate sets it to null when the command ends.
        /// </summary>
        private PointInputer PointInputer { get; set; }

        private LcDocument LcDocument { get; set; }

        /// <summary>
        /// This is set only when the matching corner came from a snap, taken from the inputer's
        /// SnapElement.
        /// </summary>
        private LcElement firstSnapElement;
        private LcElement secondSnapElement;

        /// <summary>
        /// SetDragGrip and DrawDragGrip share this drag state: the grip name, the last cursor
        /// position, a cloned box for previewing and whether a drag is in progress.
        /// </summary>
        private string DetailIndicatorGridName { get; set; }
        private Vector2 DetailIndicatorPosition { get; set; }
        private DetailIndicatorBox DetailIndicatorBox { get; set; }
        private bool IsChange { get; set; }

        /// <summary>
        /// There is one creation method, and ExecCreate reads its steps by index: Steps[0] and
        /// Steps[1] prompt for the two corners, and Steps[2] prompts for the text position.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]{
            new LcCreateMethod{
                Name = "创建详图指示框",
                Description = "创建详图指示框",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){
                        Name = "Step0",
                        Options = "指定详图框的第一个角点:",
                    },
                    new LcCreateStep(){
                        Name = "Step1",
                        Options = "指定详图框的第二个角点:",
                    },
                    new LcCreateStep(){
                        Name = "Step2",
                        Options = "指定详图框文本位置:",
                    },
                }
            }
        };

        /// <summary>
        /// Initilize uses this constructor to build the instance registered for the element type;
        /// it sets up no inputer and no box.
        /// </summary>
        private DetailIndicatorAction() 
        {
        }

        /// <summary>
        /// Sets up the inputer, the drag position and the placeholder box, and keeps the document
        /// from docRt for creating the text in CreateDimElement.
        /// </summary>
        public DetailIndicatorAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：DimLinear");
            PointInputer = new PointInputer(docEditor);    
            DetailIndicatorPosition = new Vector2();
            DetailIndicatorBox = new DetailIndicatorBox();
            LcDocument = docRt.Document;
        }


        /// <summary>
        /// Registers one shared instance as the action for the built-in detail indicator box type,
        /// both in ElementActions and in the document's action table.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DetailIndicatorBox = new DetailIndicatorAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DetailIndicatorBox, ElementActions.DetailIndicatorBox);
        }

        /// <summary>
        /// Runs the three prompts in order, and any cancel or missing point ends the command. The
        /// finally block clears the inputer and ends creation on every exit from the try, including
        /// the early returns.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            try
            {
                var curMethod = CreateMethods[0];
                var stepA = curMethod.Steps[0];
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var resultA = await PointInputer.Execute(stepA.Options);
                if (PointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else if (resultA == null || resultA.ValueX == null)
                {
                    Cancel();
                    return;
                }
                else
                {
                    // Only ValueX is cast here; a result without a point ends the command
                    // above.
                    if (resultA.ValueX != null || resultA.Option != null)
                    {
                        XLine1Point = (Vector2)resultA.ValueX;
                        if (XLine1Point != null && PointInputer.IsSnapElement == true)
                        {
                            firstSnapElement = PointInputer.SnapElement;
                        }
                    }
                }
                var stepB = curMethod.Steps[1];
                // The second corner uses length input, unlike the coordinate input of the first
                // and third prompts.
                PointInputer.InputSystem.DynamicInput.SetInputLengthLength();
                var resultB = await PointInputer.Execute(stepB.Options);
                if (PointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                else
                {
                    // A space option ends the command without calling Cancel, and another keyword
                    // prints a message and cancels the command.
                    if (resultB.ValueX != null)
                    {
                        XLine2Point = (Vector2)resultB.ValueX;
                        if (XLine2Point != null && PointInputer.IsSnapElement == true)
                        {
                            secondSnapElement = PointInputer.SnapElement;
                        }
                    }
                    else if (resultB.Option == " ")
                    {
                        return;
                    }
                    else if (resultB.Option != null)
                    {
                        commandCtrl.WriteInfo("需要点或选项关键字。");
                        Cancel();
                        return;
                    }
                }
                var stepC = curMethod.Steps[2];
                InputResult resultC;
                // Repeats the prompt until a point arrives; a cancel or a null result ends the
                // command.
                do
                {
                    PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    resultC = await PointInputer.Execute(stepC.Options);
                    if (PointInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (resultC == null)
                    {
                        Cancel();
                        return;
                    }
                } while (resultC.ValueX == null);

                DimLinePoint = (Vector2)resultC.ValueX;

                // Normalizes the two corners into min and max values so the point order doesn't
                // depend on pick order. For example, corners (30,50) and (10,20) give (10,20),
                // (30,20), (30,50), (10,50).
                var minx = Math.Min(XLine1Point.X, XLine2Point.X);
                var maxx = Math.Max(XLine1Point.X, XLine2Point.X);
                var miny = Math.Min(XLine1Point.Y, XLine2Point.Y);
                var maxy = Math.Max(XLine1Point.Y, XLine2Point.Y);
                var pointList = new List<Vector2>();

                pointList.Add(new Vector2(minx, miny));
                pointList.Add(new Vector2(maxx, miny));
                pointList.Add(new Vector2(maxx, maxy));
                pointList.Add(new Vector2(minx, maxy));

                // The document builds the box from the four corners and the text position;
                // CreateDimElement then attaches its text and inserts it.
                var detailBox = this.docRt.Document.CreateObject<DetailIndicatorBox>(pointList, DimLinePoint);
                CreateDimElement(detailBox);
            }
            finally
            {
                PointInputer = null;
                EndCreating();
            }
        }

        /// <summary>
        /// Besides the base cancel, this removes the current prompt from the command line.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Gives the box a new centered text whose height is TextHeight times DimScale (2.5 times
        /// 100 gives 250) and whose color and style come from the box. The text location starts at
        /// the origin, and the box is then inserted into the viewport's active element set.
        /// </summary>
        public void CreateDimElement(DetailIndicatorBox detailIndicatorBox)
        {
            var text = LcDocument.CreateObject<Core.Elements.LcText>();
            detailIndicatorBox.DimText = text;
            detailIndicatorBox.TextLocation = new Vector2(0, 0);
            text.Height = detailIndicatorBox.TextHeight * detailIndicatorBox.DimScale;
            text.Color = detailIndicatorBox.TextColor;
            text.TextStyleName = detailIndicatorBox.TextStyle;
            text.AlignmentMode = Core.Enums.Alignment.Center;
            vportRt.ActiveElementSet.InsertElement(detailIndicatorBox);
        }

        /// <summary>
        /// Strokes the box outline with corners rounded at a fillet radius of 10 and a dash scale
        /// of a tenth of the shortest side, so a 200 by 50 box gets a scale of 5.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var dimMLeader = element as DetailIndicatorBox;

            var shortestSide = GetShortestSide(dimMLeader.DimPointLists);
            LcPaint dash = this.DetailIndicatorPaint(dimMLeader.Document, shortestSide / 10);
            var elements = DetailIndicatorElements(dimMLeader.DimPointLists, 10);
            foreach (var ele in elements)
            {
                canvas.DrawCurve(dash, ele, matrix);
            }
        }
        /// <summary>
        /// Walks the closed polygon, pairing the last point with the first through the modulo, and
        /// returns the shortest edge length; an empty list gives double.MaxValue.
        /// </summary>
        public double GetShortestSide(List<Vector2> dimPointList)
        {
            double shortestSide = double.MaxValue;
            for (int i = 0; i < dimPointList.Count; i++)
            {
                Vector2 p1 = dimPointList[i];
                Vector2 p2 = dimPointList[(i + 1) % dimPointList.Count];
                double distance = Vector2.Distance(p1, p2);
                if (distance < shortestSide)
                {
                    shortestSide = distance;
                }
            }
            return shortestSide;
        }

        /// <summary>
        /// Previews by stage. Nothing is drawn before the first corner; a rubber-band rectangle
        /// with two guide lines is drawn while the second corner is pending; the box with a leader
        /// and a circle is drawn while the text position is pending.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            LcDimStyle dimStyle = this.docRt.Document.ActiveDimStyle;   
            var mousePoint = this.PointInputer.InputP;
            LcPaint linePaint = new LcPaint()
            {
                Color = MathLib.Color.Yellow,
                IsStroke = true,
            };

            if (XLine1Point == null)
            {
                return;
            }

            if (XLine1Point != null && XLine2Point == null)
            {
                // Uses the same corner normalization as ExecCreate, with the cursor in place of
                // the second corner.
                var minx = Math.Min(XLine1Point.X, mousePoint.X);
                var maxx = Math.Max(XLine1Point.X, mousePoint.X);
                var miny = Math.Min(XLine1Point.Y, mousePoint.Y);
                var maxy = Math.Max(XLine1Point.Y, mousePoint.Y);
                var pointList = new List<Vector2>();
                pointList.Add(new Vector2(minx, miny));
                pointList.Add(new Vector2(maxx, miny));
                pointList.Add(new Vector2(maxx, maxy));
                pointList.Add(new Vector2(minx, maxy));
                for (int i = 0; i < pointList.Count; i++)
                {
                    Vector2 p1 = pointList[i];
                    Vector2 p2 = pointList[(i + 1) % pointList.Count];
                    canvas.DrawLine(linePaint, p1, p2, Matrix3.Identity);
                }
                var endPoint1 = new Vector2(XLine1Point.X, mousePoint.Y);
                var endPoint2 = mousePoint;

                // The guide offset is -60 divided by the viewport scale, so at scale 2 it is -30;
                // only the first guide's result is kept in ElementAction.RectLengthLine2D.
                ElementAction.RectLengthLine2D = this.DrawingGauxiliaryLine(canvas, -60 / this.vportRt.Viewport.Scale, endPoint1, endPoint2);


                var endPoint3 = new Vector2(mousePoint.X, XLine1Point.Y);

                this.DrawingGauxiliaryLine(canvas, -60  / this.vportRt.Viewport.Scale, mousePoint, endPoint3);


            }
            else if (XLine1Point != null && XLine2Point != null && DimLinePoint == null)
            {
                var minx = Math.Min(XLine1Point.X, XLine2Point.X);
                var maxx = Math.Max(XLine1Point.X, XLine2Point.X);
                var miny = Math.Min(XLine1Point.Y, XLine2Point.Y);
                var maxy = Math.Max(XLine1Point.Y, XLine2Point.Y);

                var pointList = new List<Vector2>();
                pointList.Add(new Vector2(minx, miny));
                pointList.Add(new Vector2(maxx, miny));
                pointList.Add(new Vector2(maxx, maxy));
                pointList.Add(new Vector2(minx, maxy));

                // The edges are collected as straight lines so that the box point nearest the
                // cursor can be found.
                var curves = new List<Curve2d>();
                for (int i = 0; i < pointList.Count; i++)
                {
                    Vector2 p1 = pointList[i];
                    Vector2 p2 = pointList[(i + 1) % pointList.Count];
                    curves.Add(new Line2d(p1, p2));
                    canvas.DrawLine(linePaint, p1, p2, Matrix3.Identity);
                }

                Vector2 interPoint = CalculateElementInterPoint(curves, mousePoint);
                if (interPoint != null)
                {
                    // The leader runs from the nearest box point through the cursor to a point two
                    // radii past it. With the nearest point at (0,0) and the cursor at (100,0),
                    // circleCenter is (200,0), and the circle of radius 50 is centered at (150,0),
                    // touching the cursor.
                    double circleRadius = 50;
                    var circleCenter = mousePoint + (mousePoint - interPoint).Normalize() * circleRadius * 2;

                    canvas.DrawLine(linePaint, circleCenter, interPoint);
                    Circle2d circle = new Circle2d((circleCenter + mousePoint) / 2, circleRadius);
                   canvas.DrawCurve(linePaint, circle, (Vector2)null);
                }
            }
        }

        /// <summary>
        /// Builds a yellow screen-dash paint from the document's line type named DASH, whose
        /// Definition is read directly, so the document must hold that line type. A distance of
        /// zero falls back to a line type scale of 1.
        /// </summary>
        private LcPaint DetailIndicatorPaint(LcDocument document, double distance)
        {
            LcPaint arcPaint = new LcPaint()
            {
                Color = MathLib.Color.Yellow,
                IsStroke = true,
                IsScrDashLine = true,
            };
            LcLineType lineType = document.LineTypes.Where(x => x.Name == "DASH").ToList().FirstOrDefault();

            RenderLineType lt = new RenderLineType()
            {
                DrawCommands = lineType.Definition.DrawCommands,
                Length = lineType.Definition.Length,
                IsShape = lineType.Definition.IsShape,
                TextShapeInfo = lineType.Definition.TextShapeLTInfos
            };
            arcPaint.LineType = lt;
            arcPaint.LineTypeScale = distance == 0 ? 1 : distance;
            return arcPaint;
        }

        /// <summary>
        /// For each corner p2, with p3 the previous point and p1 the next, adds a fillet arc and
        /// then the straight edge from the arc's end to a point radius short of p1, so arcs and
        /// edges alternate around the closed polygon. Fewer than three points throw an exception.
        /// </summary>
        public static List<Curve2d> DetailIndicatorElements(List<Vector2> dimPointLists, double filletRadius)
        {
            var curve2ds = new List<Curve2d>();
            if (dimPointLists.Count < 3)
            {
                throw new ArgumentException("点的数量不能少于3个");
            }
            for (int i = 0; i < dimPointLists.Count; i++)
            {
                Vector2 p2 = dimPointLists[i];
                Vector2 p1 = dimPointLists[(i + 1) % dimPointLists.Count];
                Vector2 p3 = dimPointLists[(i - 1 + dimPointLists.Count) % dimPointLists.Count];

                double p1p2 = Vector2.Distance(p3, p2);
                double p2p3 = Vector2.Distance(p2, p1);
                // The fillet radius is capped at half the shorter adjacent edge: with filletRadius
                // 10 and edges of 100 and 8 it becomes 4.
                var radius = Math.Min(filletRadius, Math.Min(p1p2, p2p3) / 2);


                var v21 = p3 - p2;
                var v23 = p1 - p2;
                var vertical = (v21 + v23).Normalize();
                var beta = Math.Acos(Vector2.Dot(v21, v23));
                // When beta is within 0.000001 of 0 or pi, the corner gets no arc and the whole
                // edge to p1 is added as one line. For a rectangle corner the dot product is 0, so
                // beta is pi/2 and the arc branch is taken.
                if (beta < 0.000001 || beta > Math.PI - 0.000001)
                {
                    curve2ds.Add(new Line2d(p2, p1));
                    continue;
                }

                // centerL is radius times twice cos(beta/2); at beta = pi/2 that is about 1.414
                // times the radius. The arc is built by Arc2d.CreatePCE from the two points radius
                // along each edge and centerP.
                var centerL = radius * Math.Cos(beta / 2) * 2;
                var centerP = p2 + vertical * centerL;
                var p2p21 = p2 + v21.Normalize() * radius;
                var p2p23 = p2 + v23.Normalize() * radius;
                var arc = Arc2d.CreatePCE(p2p21, centerP, p2p23, false);
                curve2ds.Add(arc);

                // The edge stops radius short of p1, the same point where the next corner's fillet
                // starts as its p2p21.
                var p1p2p23 = p1 + (p2 - p1).Normalize() * radius;
                curve2ds.Add(new Line2d(p2p23, p1p2p23));
            }

            return curve2ds;
        }

        /// <summary>
        /// Returns the box point nearest the cursor. For lines this is the perpendicular foot, kept
        /// only if it lies on the segment within 0.001; for arcs it is the intersections with the
        /// line from the arc center to the cursor. With no candidate, the result stays
        /// Vector2.Zero.
        /// </summary>
        public static Vector2 CalculateElementInterPoint(List<Curve2d> boxEles, Vector2 mousePoint)
        {
            List<Line2d> lines = new List<Line2d>();
            List<Arc2d> arcs = new List<Arc2d>();
            foreach (var ele in boxEles)
            {
                if (ele is Line2d line2D)
                {
                    lines.Add(line2D);
                }
                if (ele is Arc2d arc2D)
                {
                    arcs.Add(arc2D);
                }

            }
            Vector2 closestPoint = Vector2.Zero;
            double minDistance = double.MaxValue;
            if (lines.Count > 0)
            {
                foreach (var line in lines)
                {
                    Vector2 direction = (line.End - line.Start).Normalize();
                    double projection = Vector2.Dot(mousePoint - line.Start, direction);
                    Vector2 foot = line.Start + direction * projection;
                    if (line.IsPointOn(foot, 0.001))
                    {
                        double distance = Vector2.Distance(foot, mousePoint);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            closestPoint = foot;
                        }
                    }
                }
            }
            if (arcs.Count > 0)
            {
                foreach (var arc in arcs)
                {
                    var vectors = Intersect2d.LineWithArc(new Line2d(arc.Center, mousePoint), arc);
                    if (vectors != null && vectors.Count > 0)
                    {
                        foreach (var vector in vectors)
                        {
                            double distance = Vector2.Distance(vector, mousePoint);
                            if (distance < minDistance)
                            {
                                minDistance = distance;
                                closestPoint = vector;
                            }
                        }
                    }
                }
            }

            return closestPoint;
        }
        /// <summary>
        /// Returns four text anchor points around the circle when circleCenter and interPoint share
        /// exactly the same Y or the same X, and null otherwise. With circleCenter (100,0),
        /// interPoint (0,0), radius 50 and textHeight 10, it gives (100,25), (100,-10), (0,12.5)
        /// and (0,-22.5).
        /// </summary>
        public static List<Vector2> CalculateTextLocation(Vector2 interPoint, Vector2 circleCenter, double circleRadius, double textHeight)
        {
            var list = new List<Vector2>();
            if (circleCenter.Y == interPoint.Y)
            {
                if (circleCenter.X > interPoint.X)
                {
                    list.Add(new Vector2(circleCenter.X, circleCenter.Y + circleRadius / 2));
                    list.Add(new Vector2(circleCenter.X, circleCenter.Y - textHeight));
                    list.Add(new Vector2(circleCenter.X - circleRadius * 2, circleCenter.Y + circleRadius / 4));
                    list.Add(new Vector2(circleCenter.X - circleRadius * 2, circleCenter.Y - textHeight - circleRadius / 4));

                }
                else
                {
                    list.Add(new Vector2(circleCenter.X, circleCenter.Y + circleRadius / 2));
                    list.Add(new Vector2(circleCenter.X, circleCenter.Y - textHeight));
                    list.Add(new Vector2(circleCenter.X + circleRadius * 2, circleCenter.Y + circleRadius / 4));
                    list.Add(new Vector2(circleCenter.X + circleRadius * 2, circleCenter.Y - textHeight - circleRadius / 4));
                }
            }
            else if (circleCenter.X == interPoint.X)
            {
                if (circleCenter.Y > interPoint.Y)
                {
                    list.Add(new Vector2(circleCenter.X + circleRadius / 2, circleCenter.Y));
                    list.Add(new Vector2(circleCenter.X - circleRadius / 2, circleCenter.Y - circleRadius / 8));
                    list.Add(new Vector2(circleCenter.X + circleRadius, circleCenter.Y - circleRadius - textHeight));
                    list.Add(new Vector2(circleCenter.X - circleRadius, circleCenter.Y - circleRadius - textHeight));
                }
                else
                {
                    list.Add(new Vector2(circleCenter.X + circleRadius / 2, circleCenter.Y));
                    list.Add(new Vector2(circleCenter.X - circleRadius / 2, circleCenter.Y - circleRadius / 8));
                    list.Add(new Vector2(circleCenter.X + circleRadius, circleCenter.Y + circleRadius + textHeight / 2));
                    list.Add(new Vector2(circleCenter.X - circleRadius, circleCenter.Y + circleRadius + textHeight / 2));
                }
            }
            else
            {
                return null;
            }
            return list;
        }
        /// <summary>
        /// Makes one grip per edge midpoint, named DimMidPoint_ followed by the edge's start index,
        /// which SetDragGrip parses back. A four-corner box gets five grips, with the DimLinePoint
        /// grip last.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var detailBox = element as DetailIndicatorBox;
            var gripList = new List<ControlGrip>();
            for (int i = 0; i < detailBox.DimPointLists.Count; i++)
            {
                var p1 = detailBox.DimPointLists[i];
                var p2 = detailBox.DimPointLists[(i + 1) % detailBox.DimPointLists.Count];
                var grip = new ControlGrip()
                {
                    Element = detailBox,
                    Name = "DimMidPoint_" + i,
                    Position = (p1 + p2) / 2,
                };
                gripList.Add(grip);
            }
            var dimLineGrip = new ControlGrip()
            {
                Element = detailBox,
                Name = "DimLinePoint",
                Position = detailBox.DimLinePoint,
            };

            gripList.Add(dimLineGrip);
            return gripList.ToArray();
        }

        /// <summary>
        /// Each call clones the element into DetailIndicatorBox for previewing, and calls before
        /// the end only store the grip name and position. The final call uses the last stored
        /// position rather than its own and shifts both ends of the dragged edge by the vector from
        /// the perpendicular foot to that position. Dropping DimMidPoint_0 of edge (0,0)-(100,0) at
        /// (50,20) moves it to (0,20)-(100,20). Only midpoint grips change the box.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var detailBox = element as DetailIndicatorBox;
            DetailIndicatorBox = detailBox.Clone() as DetailIndicatorBox;
            if (!isEnd)
            {
                DetailIndicatorGridName = grip.Name;
                DetailIndicatorPosition = position;
                IsChange = true;
                return;
            }
            IsChange = false;
            if (DetailIndicatorGridName.Split('_')[0] == "DimMidPoint")
            {
                string index = DetailIndicatorGridName.Split('_')[1];
                int nextIndex = (int.Parse(index) + 1) % detailBox.DimPointLists.Count;
                var p1 = detailBox.DimPointLists[int.Parse(index)];
                var p2 = detailBox.DimPointLists[nextIndex];

                var foot = Line2d.FindFoot(p1, p2, DetailIndicatorPosition);
                Matrix3 matrix3 = Matrix3.GetMove(foot, DetailIndicatorPosition);

                var moveP1 = detailBox.DimPointLists[int.Parse(index)].Clone().ApplyMatrix3(matrix3);
                var moveP2 = detailBox.DimPointLists[nextIndex].Clone().ApplyMatrix3(matrix3);


                // The list is cloned and the change is applied through SetProps instead of editing
                // the stored points directly.
                var dimPointLists = detailBox.DimPointLists.Clone();
                dimPointLists[int.Parse(index)] = moveP1;
                dimPointLists[nextIndex] = moveP2;

                detailBox.SetProps((DetailIndicatorBox.PN_DimPointLists, dimPointLists));
            }
        }
        /// <summary>
        /// Draws only while a drag is in progress, moving the edge on the clone made by the latest
        /// SetDragGrip call and drawing it through Draw.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (DetailIndicatorBox == null)
            {
                return;
            }
            if (IsChange)
            {
                if (DetailIndicatorGridName.Split('_')[0] == "DimMidPoint")
                {
                    string index = DetailIndicatorGridName.Split('_')[1];
                    int nextIndex = (int.Parse(index) + 1) % DetailIndicatorBox.DimPointLists.Count;
                    var p1 = DetailIndicatorBox.DimPointLists[int.Parse(index)];
                    var p2 = DetailIndicatorBox.DimPointLists[nextIndex];

                    var foot = Line2d.FindFoot(p1, p2, DetailIndicatorPosition);

                    // The move goes from the foot to the cursor, the same as in
                    // SetDragGrip. The preview points are changed in place on the clone.
                    Matrix3 matrix3 = Matrix3.GetMove(foot, DetailIndicatorPosition);
                    DetailIndicatorBox.DimPointLists[int.Parse(index)].ApplyMatrix3(matrix3);
                    DetailIndicatorBox.DimPointLists[nextIndex].ApplyMatrix3(matrix3);

                }
                Draw(canvas, DetailIndicatorBox, Matrix3.Identity);
            }
        }
        /// <summary>
        /// Offers two arrow-type properties, for the start and the end, each choosing from the same
        /// two names and read and written through LcDim; the list is copied into a second list
        /// before it is returned.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            var propertyObserver2 = new List<PropertyObserver>()
                {
                    new PropertyObserver()
                    {
                        Name = "Arrows1",
                        DisplayName = "箭头1",
                        CategoryName = "LineAndArrows",
                        CategoryDisplayName = "直线和箭头",
                        PropType = PropertyType.Array,
                        Source = (ele) => new string[]{"实心闭合","建筑标记"},
                        Getter = (ele) => (ele as LcDim).ArrowType_Start  ,
                        Setter = (ele,value) => (ele as LcDim).ArrowType_Start = value.ToString(),
                    },
                        new PropertyObserver()
                    {
                        Name = "Arrows2",
                        DisplayName = "箭头2",
                        CategoryName = "LineAndArrows",
                        CategoryDisplayName = "直线和箭头",
                        PropType = PropertyType.Array,
                        Source = (ele) => new string[]{"实心闭合","建筑标记"},
                        Getter = (ele) => (ele as LcDim).ArrowType_End ,
                        Setter = (ele,value) => (ele as LcDim).ArrowType_End = value.ToString(),
                    },
                };
            var propertyObserver1 = new List<PropertyObserver>();
            propertyObserver1.InsertRange(0, propertyObserver2);

            return propertyObserver1;

        }
    }
}
