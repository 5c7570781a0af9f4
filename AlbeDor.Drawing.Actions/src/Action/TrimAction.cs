/*
 * Runs an interactive trim command: the user picks cutting edges, then a crossing window or a
 * fence, and each curve or component that the window or fence reaches is split at its
 * intersections with the edges and loses the pieces that were hit. ExecCreate drives the prompts
 * as a label-and-goto state machine. BoxSelectedTrimResult pairs each hit element with its cut
 * points, and ExecuteTrim then replaces the originals with the kept pieces through the per-shape
 * trim methods. DrawTrans calls the same per-shape methods on every frame to draw the pieces that
 * would be removed. Those methods go through FieldElements, which splits a curve with
 * LinesBaseOnInterPoints and SortPoints and sorts the pieces by the window or fence. The static
 * cmdName, the shared fields box, lines, selectedElements and drawElements, and the paired undo
 * stacks tie these steps together, so cmdName must be set before any trim or preview runs.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using ThreeJs4Net;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// Holds one trim session. The cutting edges, the current candidates and the undo stacks are
    /// instance fields that ExecCreate, the trim helpers and the preview all read, while the static
    /// helpers below take their inputs as parameters, apart from cmdName.
    /// </summary>
    public class TrimAction:ViewPortRtAction,ITransformDrawer
    {
        /// <summary>
        /// ExecCreate reads these steps by position, so their order must not change.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
                new LcCreateMethod{Name="TR",Description="TRIM",
                    Steps=new LcCreateStep[]
                    {
                      new LcCreateStep{ Name="Step0", 
                                          Options="TRIM选择对象或<全部选择>："
                                      },
                      new LcCreateStep{ Name="Step1",
                                          Options="TRIM[栏选(F)放弃(U)]："
                                      },
                      new LcCreateStep{ Name="Step2",
                                          Options="TRIM选择要删除的对象或<退出>："
                                      },
                      new LcCreateStep{ Name="Step3",
                                          Options="TRIM指定第一个栏选点或拾取/拖动光标："
                                      },
                       new LcCreateStep{ Name="Step4",
                                          Options="TRIM指定下一个栏选点或[放弃(U)]："
                                      },
                        new LcCreateStep{ Name="Step5",
                                          Options="TRIM指定第一个角点："
                                      },
                         new LcCreateStep{ Name="Step6",
                                          Options="TRIM指定第一个角点：指定对角点：指定对角点："
                                      }
                    }
                 }
        };

        #region 变量定义
        /// <summary>
        /// These are parallel undo stacks: entry k of each holds what trim k added and what it
        /// removed.
        /// </summary>
        private List<List<LcElement>> afterTrimEles = new List<List<LcElement>>();
        /// <summary>
        /// Pieces inserted by the trim in progress. SelectElementSET gives it a new list before
        /// each trim, ExecuteTrim fills it, and the finished list is pushed onto afterTrimEles.
        /// </summary>
        private List<LcElement> afterTrimEle = new List<LcElement>();
        /// <summary>
        /// Originals removed by the trim in progress. ExecuteTrim fills it alongside afterTrimEle,
        /// and SelectElementSET pushes it onto beforeTrimEles.
        /// </summary>
        private List<LcElement> beforeTrimEle = new List<LcElement>();
        /// <summary>
        /// Removed originals for each trim. Index k here and index k in afterTrimEles always
        /// describe the same trim, because both are appended and popped together.
        /// </summary>
        private List<List<LcElement>> beforeTrimEles = new List<List<LcElement>>();
        private List<LcElement> trimElelments;
        /// <summary>
        /// Elements to be trimmed: those inside the crossing window or crossed by the fence.
        /// DrawTrans rebuilds this list on every frame, and the fence and window paths of
        /// ExecCreate rebuild it before they trim.
        /// </summary>
        private List<LcElement> boxSelectedElements;
        /// <summary>
        /// Cutting edges, without duplicates. Elements that a trim replaces are removed from it, so
        /// later trims in the same session cut only against edges that are still present.
        /// </summary>
        private List<LcElement> selectedElements;
        /// <summary>
        /// Window of the last crossing selection. It is set to null in fence mode, where the fence
        /// segments take its place. The window-based helpers call box.ToPolygon() and so need it
        /// set.
        /// </summary>
        private Box2 box;
        
        /// <summary>
        /// Each tuple pairs an element with its cut points. It is null when no candidate had any
        /// cut point, and DrawTrans overwrites it on every frame.
        /// </summary>
        private List<Tuple<LcElement, List<Vector2>>> selectedTrimResult;
        /// <summary>
        /// ExecCreate creates the three inputers anew on each run. The fence prompts and the first
        /// crossing corner share PointInputer, whose InputP DrawTrans uses as the moving end of the
        /// live fence segment.
        /// </summary>
        private ElementSetInputer ElementSetInputer;
        private ElementSelectLastInputer ElementSelectInputer;
        /// <summary>
        /// First corners picked after the C option. Each pick appends to the list, and the list is
        /// not cleared between prompts.
        /// </summary>
        private List<Vector2> CrossWindowPoints = new List<Vector2>();
        private ElementInputerOnce ElementInputerOnce;
        private PointInputer PointInputer;

        /// <summary>
        /// Parallel to interPs: interPs[i] holds the cut points of lcElements[i]. SelectElementSET
        /// fills both from selectedTrimResult, and ExecuteTrim walks them by index.
        /// </summary>
        private List<LcElement> lcElements;
        private List<List<Vector2>> interPs;
        /// <summary>
        /// Static, and read by the static FieldElements. "F" selects fence behaviour in every
        /// method that checks it.
        /// </summary>
        private static string cmdName;
        /// <summary>
        /// Fence points in click order. Segment k runs from FieldSP[k] to FieldSP[k+1], and a new
        /// list is made each time the F option is chosen.
        /// </summary>
        private List<Vector2> FieldSP;
        /// <summary>
        /// Fence segments from the last completed fence. ExecuteTrim passes this field to the
        /// per-shape methods. The polyline method tests pieces against it whenever it holds
        /// segments, and FieldElements uses it when cmdName is F.
        /// </summary>
        private List<Line2d> lines;
        /// <summary>
        /// Full circles and closed ellipses from the last window trim that had fewer than two cut
        /// points and so were left out of the trim.
        /// </summary>
        private List<LcElement> circleOrEllipse;
        /// <summary>
        /// Elements hidden by the most recent preview frame. The next frame, or a cancel during the
        /// fence or second-corner prompt, makes them visible again, and ExecuteTrim shows each
        /// element it is about to trim.
        /// </summary>
        private List<LcElement> drawElements = new List<LcElement>();

        #endregion
        /// <summary>
        /// Name of the step whose prompt is open. DrawTrans draws nothing while it is Step0, that
        /// is, while the cutting edges are being picked. EndAction clears it.
        /// </summary>
        private string _methodName;
        /// <summary>
        /// Only passes the editor to the base class. All session state is set up by ExecCreate.
        /// </summary>
        public TrimAction(IDocumentEditor docEditor) : base(docEditor)
        {

        }
        #region 方法
        /// <summary>
        /// Runs the whole command as a state machine on labels and goto. SelectElementSetStep
        /// collects edges, End asks how to pick the elements to trim, Point1 and Point2 take a
        /// fence, CrossWindowPoints1 and CrossWindowPoints2 take an explicit window, EndWhile trims
        /// what a window covers, and EndAction finishes. A fence or window trim ends the command;
        /// an undo, an unrecognised option or an empty window returns to End.
        /// </summary>
        public async void ExecCreate(string[] args)
        {
            // StartAction records the command name Trim before the base start runs.
            this.StartAction();
            // The viewport flag stays set while a window selection may be made. The fence option
            // and EndAction clear it.
            vportRt.IsTrimAction = true;
            var cm = CreateMethods[0];
            // New inputers are made for each run, so the isCancelled flags read below belong to
            // objects created for this run.
            ElementSetInputer = new(docEditor);
            ElementSelectInputer = new(docEditor);
            PointInputer = new AlbeDor.Drawing.PointInputer(docEditor, null);
            ElementInputerOnce = new ElementInputerOnce(docEditor);
            // Only these per-run lists are reset here. The undo stacks afterTrimEles and
            // beforeTrimEles are left as they are.
            selectedTrimResult = new();
            boxSelectedElements = new();
            selectedElements = new();
            // Elements already selected become the cutting edges, and edge picking is skipped.
            if(docRt.Action.SelectedElements.Count>0)
            {
                // The preselection is copied into this list, so later removals from
                // selectedElements do not change docRt.Action.SelectedElements.
                selectedElements.AddRange(docRt.Action.SelectedElements);
                goto End;
            }
        // Edge picking loops here until a space answer, an empty answer, or a cancel.
        SelectElementSetStep:
            var stepX = cm.Steps[0];
            _methodName = stepX.Name;
            ElementSetInputer.InputSystem.DynamicInput.SetInputUnState(); //重置光标格式
            var resultX = await ElementSetInputer.Execute(stepX.Options);
            // A cancel while picking edges ends the command with nothing trimmed.
            if (ElementSetInputer.isCancelled)
            {
                this.Cancel();
                return;
            }
            else if (resultX == null || (resultX.ValueX as List<LcElement>).Count == 0)
            {
                // The pick returned no elements, so only its option decides what happens next.
                if (resultX != null)
                {
                    // A space or an empty answer finishes picking edges. Any other option just
                    // asks again.
                    if (resultX.Option == " ")
                        goto End;
                    else if (resultX.Option == "")
                        goto End;
                    else
                        goto SelectElementSetStep;
                }
                else
                {
                    // A null result carries no option to check. It is reported with a zero-found
                    // message and the prompt repeats.
                    commandCtrl.WriteInfo("选择对象或<全部选择>：指定对角点：找到0个");
                    goto SelectElementSetStep;
                }
            }
            else
            {
                // Edges accumulate across repeated picks without duplicates.
                foreach (var e in (resultX.ValueX as List<LcElement>))
                {
                    // Contains uses the element's equality, so an edge picked twice keeps one
                    // entry.
                    if (!selectedElements.Contains(e))
                        selectedElements.Add(e);
                }
                // After the new edges are added, the same prompt repeats so more edges can be
                // picked.
                goto SelectElementSetStep;
            }

        // Every pass through End resets the candidate list, the per-trim lists and cmdName. An
        // empty cmdName works as window mode in FieldElements and BoxSelectedTrimLine, because
        // they test only for F.
        End:
            boxSelectedElements.Clear();
            lcElements = new();
            interPs = new();
            cmdName = "";
            var step0 = cm.Steps[1];
            _methodName = step0.Name;
            ElementSelectInputer.InputSystem.DynamicInput.SetInputUnState(); //重置光标格式
            var result0 = await ElementSelectInputer.Execute(step0.Options);
            // Cancelling with nothing picked ends the command.
            if (ElementSelectInputer.isCancelled)
            { 
                // When the prompt is cancelled the result is still read. Only a cancel with no
                // element list ends the command, and anything else falls through to the checks
                // below.
                if((result0.ValueX == null)|| ((result0.ValueX as List<LcElement>).Count==0))
                {
                    this.Cancel();
                    return;
                }
                
            } 
            // No value means the answer was an option keyword rather than a window.
            if (result0.ValueX == null)
            {                  
                if (result0.Option != null)
                {
                    // ToUpper lets C, F and U be typed in either case. C switches to picking the
                    // window corners one at a time.
                    if (result0.Option.ToUpper() == "C")
                    {
                        cmdName = "C";
                        goto CrossWindowPoints1; 
                    }
                    else if (result0.Option.ToUpper() == "F")
                    {
                        cmdName = "F";
                        // Fence mode uses no box, and the box-based selection behaviour is turned
                        // off.
                        box = null;
                        vportRt.IsTrimAction = false;
                        FieldSP = new List<Vector2>();
                        // Point1 takes the first fence point.
                        goto Point1; //栏选                            
                    }
                    else if (result0.Option.ToUpper()=="U")
                    {
                        // Undo reverts the last trim and returns to the trim prompt.
                        UndoStack();
                        goto End;
                    }
                    else if (result0.Option == "")
                        goto EndAction;
                    else if (result0.Option == " ")
                        goto EndAction;
                    else
                        goto End;
                }
                else
                {
                    // A null option is reported with a message, and the trim prompt repeats.
                    commandCtrl.WriteInfo("窗交窗口中未包括任何对象。");
                    goto End;
                }
            }
            else
            {
                // A window arrives as the value. It is cast with as, so a value of any other type
                // gives a null box.
                box = result0.ValueX as Box2;
                goto EndWhile;
            }
        // First fence point. Cancelling here ends the command at once.
        Point1:
            var step3 = cm.Steps[3];
            _methodName = step3.Name;
            PointInputer.InputSystem.DynamicInput.SetInputEditValue();
            var result3 = await PointInputer.Execute(step3.Options, false);
            if (PointInputer.isCancelled)
            {
                this.Cancel();
                return;
            }
            else if (result3.ValueX == null)
            {
                // A space or an empty answer before the first fence point ends the command.
                if (result3.Option == "") goto EndAction;
                if (result3.Option == " ") goto EndAction;
            }
            else
            {
                // Any other option with no point falls through to Point2 without adding a point. A
                // point that is given is cast with as.
                FieldSP.Add(result3.ValueX as Vector2);
            }
        // The first point accepted here completes a two-point fence, which is trimmed, and the
        // command then ends. U undoes and asks again.
        Point2:
            var step4 = cm.Steps[4];
            _methodName = step4.Name;
            PointInputer.InputSystem.DynamicInput.SetInputEditValue();
            var result4 = await PointInputer.Execute(step4.Options, false);
            if (PointInputer.isCancelled)
            { 
                // Elements hidden by the preview are shown again before cancelling.
                foreach(LcElement lc in drawElements)
                {
                    // Restores what the live fence preview hid, so no element stays invisible
                    // after the cancel.
                    lc.Renderable = true;
                }
                
                this.Cancel();
                return;
            }
            else if (result4.ValueX == null)
            {
                // U pops the last recorded trim and asks for the point again, with the fence
                // points unchanged.
                if (result4.Option?.ToUpper() == "U")
                {
                    UndoStack();
                    goto Point2;
                }
                // Any other option, an empty answer included, ends the command without trimming.
                goto EndAction;
            }
            else
            {
                FieldSP.Add(result4.ValueX as Vector2);
                // Every fence segment collects the curves and components it crosses. The trim then
                // runs once over all of them.
                if(FieldSP.Count >= 2)
                {
                    // The segment and candidate lists are rebuilt from all fence points, so
                    // nothing from an earlier fence remains.
                    lines = new();
                    boxSelectedElements = new();
                    for (int i = 0; i < FieldSP.Count - 1; i++)
                    {
                        Line2d line = new Line2d(FieldSP[i], FieldSP[i + 1]);
                        // Only curve elements and components are candidates. A null intersection
                        // result counts as zero points, so an element is kept only when the
                        // segment really crosses it.
                        List<LcElement> lcList = vportRt.ActiveElementSet.Elements.Where(x => (x is LcCurve2d || x is AlbeDor.Core.Elements.DirectComponent) && (Intersect2d.LineWithCurve(line, x.GetCurve())?.Count ?? 0) != 0)?.ToList();
                        if (lcList?.Count > 0)
                        {
                            foreach (LcElement lc in lcList)
                            {
                                if (!boxSelectedElements.Contains(lc))
                                {
                                    boxSelectedElements.Add(lc);
                                }
                            }
                        }
                        lines.Add(line);
                    }
                    // The circles and ellipses with too few cuts are returned in c, but fence mode
                    // does not report them.
                    selectedTrimResult = BoxSelectedTrimResult(selectedElements, boxSelectedElements, out var c);
                    if(selectedTrimResult != null)
                    {
                        // SelectElementSET trims and records the undo entry.
                        SelectElementSET();
                    }
                }
                // A fence performs a single trim and then ends the command.
                goto EndAction;
            }
        // First corner of the window. Anything other than a point repeats this prompt with a
        // message.
        CrossWindowPoints1:
            var stepX1 = cm.Steps[5];
            _methodName = stepX1.Name;
            PointInputer.InputSystem.DynamicInput.SetInputEditValue();
            var resultX1 = await PointInputer.Execute(stepX1.Options, false);
            if (PointInputer.isCancelled)
            {
                this.Cancel();
                return;
            }
            else if (resultX1.ValueX != null)
            {
                // The value is cast directly here, while the fence points are cast with as.
                CrossWindowPoints.Add((Vector2)resultX1.ValueX);
            }
            else
            {
                commandCtrl.WriteInfo("需要点或栏选(F)");
                goto CrossWindowPoints1;
            }
        // Second corner. The selection inputer returns the window as the value.
        CrossWindowPoints2:
            var stepX2 = cm.Steps[6];
            _methodName = stepX2.Name;
            ElementSelectInputer.InputSystem.DynamicInput.SetInputUnState(); //重置光标格式
            var resultX2 = await ElementSelectInputer.Execute(stepX2.Options);
            if (ElementSelectInputer.isCancelled)
            {
                // Elements hidden by the preview are shown again before cancelling, as in the
                // fence prompt.
                foreach(LcElement lc in drawElements)
                {
                    lc.Renderable = true;
                }
                this.Cancel();
                return;
            }
            else if (resultX2.ValueX != null)
            {
                // afterTrimEle gets a new list here, and SelectElementSET replaces it again before
                // trimming.
                box = resultX2.ValueX as Box2;
                afterTrimEle = new List<LcElement>();
            }
            else
            {
                commandCtrl.WriteInfo("窗口说明无效。");
                goto CrossWindowPoints2;
            }
        // Window trim: every curve or component touching the window polygon becomes a candidate.
        EndWhile:
            boxSelectedElements = vportRt.ActiveElementSet.Elements.Where(x => (x is LcCurve2d || x is AlbeDor.Core.Elements.DirectComponent) && x.IntersectWithBox(box.ToPolygon()))?.ToList();
            // An empty window returns to the trim prompt instead of trimming.
            if ((boxSelectedElements?.Count ?? 0) == 0) goto End;
            selectedTrimResult = BoxSelectedTrimResult(selectedElements, boxSelectedElements, out var circleOrEllipseEle);
            circleOrEllipse = new List<LcElement>();
            circleOrEllipse.AddRange(circleOrEllipseEle);
            // Closed curves with fewer than two cuts get one message for each kind present, not
            // one per element.
            if(circleOrEllipse!=null)
            {
                if (circleOrEllipse.Exists(x => x is LcCircle))
                {
                    commandCtrl.WriteInfo("圆必须相交两次。");
                }
                if (circleOrEllipse.Exists(x => x is LcEllipse))
                {
                    commandCtrl.WriteInfo("曲线必须至少与剪切边相交两次。");
                }
                List<LcElement> listC = circleOrEllipse.FindAll(x => x is LcCircle);
                List<LcElement> listE = circleOrEllipse.FindAll(x => x is LcEllipse);
                foreach (var s in listC)
                {
                    // Circles and ellipses with too few cuts are deselected and redrawn, so they
                    // do not stay highlighted.
                    s.IsSelected = false;
                    s.SetStatus(ElementStatus.Normal, true);
                    s.DirtyType = DirtyType.View;
                }
                foreach (var s in listE)
                {
                    s.IsSelected = false;
                    s.SetStatus(ElementStatus.Normal, true);
                    s.DirtyType = DirtyType.View;
                }
            }
            // Trimming runs whenever some candidate kept cut points after filtering.
            if (selectedTrimResult != null)
            {                    
                SelectElementSET();
            }
            else
            {
                commandCtrl.WriteInfo("选择要修剪的对象，或按住Shift键选择要延伸的对象，或");
            }
        // Both exit paths reach here: the viewport flag is cleared, the action ends, and
        // _methodName is cleared.
        EndAction:
            vportRt.IsTrimAction = false;
            this.EndAction();
            _methodName = null;
            return;
        }

        /// <summary>
        /// Trims the current result and then drops the trimmed elements from the cutting edges,
        /// because they are no longer in the drawing.
        /// </summary>
        private void SelectElementSET()
        {
            // Splits the result into the parallel lists that ExecuteTrim reads.
            lcElements = selectedTrimResult.Select(x => x.Item1).ToList();
            interPs = selectedTrimResult.Select(x => x.Item2).ToList();
            // Fresh lists, so the undo entry pushed below holds only this trim.
            afterTrimEle = new List<LcElement>();
            beforeTrimEle = new List<LcElement>();
            ExecuteTrim();
            // Pieces created by the trim are not added as edges. Only the removed originals are
            // taken out of the edge list.
            foreach (LcElement lc in lcElements)
            {
                if (selectedElements.Contains(lc))
                {
                    selectedElements.Remove(lc);
                }
            }
            // Both stacks are pushed together, so UndoStack can pop them as a pair.
            afterTrimEles.Add(afterTrimEle);
            beforeTrimEles.Add(beforeTrimEle);
        }
        #endregion
        #region 挡板
        /// <summary>
        /// Pairs each window- or fence-hit element with its cut points against the cutting edges.
        /// Points are de-duplicated, and NaN or null points are dropped.
        /// </summary>
        public static List<Tuple<LcElement, List<Vector2>> > BoxSelectedTrimResult(List<LcElement> selectedElements, List<LcElement> boxSelectedElements, out List<LcElement> circleOrEllipseEle)
        {
            // b is set once a polyline lying on its only edge gets its first vertex as a cut, and
            // it stays set for the rest of this call.
            bool b = false;
            circleOrEllipseEle = new List<LcElement>();
            List<Tuple<LcElement, List<Vector2>>> selectedTrimResult = new List<Tuple<LcElement, List<Vector2>>>();
            // trimLc grows by the whole edge list for each candidate, but index i always falls in
            // the first copy, so trimLc[i] is selectedElements[i].
            List<LcElement> trimLc = new List<LcElement>();
            // Each candidate is tested against every edge, and the cut points from all edges go
            // into one list. A candidate that is also an edge gets no points from itself when
            // JudgeSameLine matches the curve with itself.
            foreach (var lcB in boxSelectedElements)
            {
                List<Vector2> inter = new List<Vector2>();
                for (int i = 0; i < selectedElements.Count; i++)
                {
                    var lcS = selectedElements[i];
                    trimLc.Add(lcS);
                    #region
                    var curveB = lcB.GetCurve();
                    var curveS = trimLc[i].GetCurve();
                    // If the curve on either side is null, that pair adds no cut points.
                    if (curveB != null && curveS != null)
                    {
                        var interP = Intersect2d.CurveWithCurve(curveB, curveS);

                        // A curve lying exactly on a cutting edge gives no cut points from it.
                        if (!JudgeSameLine(curveB, curveS))
                        {
                            for (int k = 0; interP?.Count > k; k++)
                            {
                                var point = interP[k];
                                // Null points and NaN coordinates are skipped, and Contains keeps
                                // a point that several edges produce only once.
                                if (point != null && !double.IsNaN(point.X) && !double.IsNaN(point.Y) && inter.Contains(point) != true)
                                {
                                    inter.Add(point);
                                }
                            }
                        }
                        else
                        {
                            // The one exception is a polyline lying on its only cutting edge with
                            // no other elements: its first vertex is used as the cut and `b` is
                            // set. `b` then skips the polyline check below.
                            if (curveB is Polyline2d polyline2D && selectedElements.Count + boxSelectedElements.Count == 2)
                            {
                                inter.Add(polyline2D.Curve2ds.FirstOrDefault().GetPoints().FirstOrDefault());
                                b = true;
                            }

                        }
                    }

                    #endregion
                }
                // A closed ellipse or a circle needs at least two cuts to be trimmed. Otherwise it
                // is reported back through `circleOrEllipseEle`.
                if (lcB is LcEllipse && ((LcEllipse)lcB).Ellipse.IsClosed || lcB is LcCircle)
                {
                    // A full circle or closed ellipse with zero or one cut cannot be split into a
                    // trimmed piece and a kept piece, so it is set aside.
                    if ( inter.Count < 2)
                    {
                        circleOrEllipseEle.Add(lcB);
                        continue;
                    }
                }
                // A candidate with no cut points at all is left out of the result.
                if (inter.Count != 0)
                {
                    selectedTrimResult.Add(new Tuple<LcElement, List<Vector2>>(lcB, inter));
                }
            }
            var lcElement = selectedTrimResult?.Select(x => x.Item1).ToList();
            var vector2s = selectedTrimResult?.Select(x => x.Item2).ToList();

            // An element whose only sorted points are its own two ends has no interior cut and is
            // dropped. `i--` keeps the three parallel lists in step after removal.
            if (lcElement?.Count != 0)
            {
                // Example: a line from (0,0) to (10,0) whose only cut points are (0,0) and (10,0)
                // sorts to exactly those two points. They match Start and End, so the line is
                // removed from the result.
                for (int i = 0; i < lcElement.Count; i++)
                {
                    if (lcElement[i] is LcLine)
                    {
                        var line2 = SortPoints(vector2s[i], ((LcLine)lcElement[i]).Line, out var afterd);
                        // The cut points collapse to exactly Start and End, so nothing lies
                        // between them to trim.
                        if (line2.Count == 2 && line2.First().Equals(((LcLine)lcElement[i]).Start) && line2.Last().Equals(((LcLine)lcElement[i]).End))
                        {
                            selectedTrimResult.RemoveAt(i);
                            lcElement.RemoveAt(i);
                            vector2s.RemoveAt(i);
                            i--;
                        }
                    }
                    else if (lcElement[i] is LcArc)
                    {
                        // Arcs use the same end test, with Startp and Endp.
                        var arc2 = SortPoints(vector2s[i], ((LcArc)lcElement[i]).Arc, out var afterd);
                        if (arc2.Count == 2 && arc2.First().Equals(((LcArc)lcElement[i]).Startp) && arc2.Last().Equals(((LcArc)lcElement[i]).Endp))
                        {
                            selectedTrimResult.RemoveAt(i);
                            lcElement.RemoveAt(i);
                            vector2s.RemoveAt(i);
                            i--;
                        }
                    }
                    else if (lcElement[i] is LcEllipse && !((LcEllipse)lcElement[i]).Ellipse.IsClosed)
                    {
                        // Only open ellipses are tested here, since full ellipses were already
                        // required to have two cuts.
                        var ellipse2 = SortPoints(vector2s[i], ((LcEllipse)lcElement[i]).Ellipse, out var afterd);
                        if (ellipse2.Count == 2 && Ellipse2d.GetEllipseSP(((LcEllipse)lcElement[i]).Ellipse).Equals(ellipse2.First()) && Ellipse2d.GetEllipseEP(((LcEllipse)lcElement[i]).Ellipse).Equals(ellipse2.Last()))
                        {
                            selectedTrimResult.RemoveAt(i);
                            lcElement.RemoveAt(i);
                            vector2s.RemoveAt(i);
                            i--;
                        }
                    }
                    else if (lcElement[i] is LcPolyLine && !b)
                    {
                        // Polylines compare with Similarity instead of exact equality. The test is
                        // skipped once b is set, so the first-vertex cut added above is not
                        // undone.
                        var polyline2 = SortPoints(vector2s[i], ((LcPolyLine)lcElement[i]).PolyLine, out var afterd);
                        if (polyline2.Count == 2 && (polyline2.First().Similarity(LcPolyLine.GetStart(((LcPolyLine)lcElement[i]).PolyLine.Curve2ds.First()))) && (polyline2.Last().Similarity(LcPolyLine.GetEnd(((LcPolyLine)lcElement[i]).PolyLine.Curve2ds.Last()))))
                        {
                            selectedTrimResult.RemoveAt(i);
                            lcElement.RemoveAt(i);
                            vector2s.RemoveAt(i);
                            i--;
                        }
                    }
                    else if (lcElement[i] is AlbeDor.Core.Elements.DirectComponent com)
                    {
                        
                        // Components are tested only when their base curve is a Line2d. Other
                        // components stay in the result unchanged.
                        if(com.BaseCurve is Line2d line)
                        {
                            var dirLine2 = SortPoints(vector2s[i], line, out var afterd);
                            if (dirLine2.Count == 2 && dirLine2.First().Equals(line.Start) && dirLine2.Last().Equals(line.End))
                            {
                                selectedTrimResult.RemoveAt(i);
                                lcElement.RemoveAt(i);
                                vector2s.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                }
            }
            else
            {
                // This branch is reached only when no element had any cut point, which signals the
                // callers to skip trimming.
                selectedTrimResult = null;
            }
            

            // Returns null when no candidate had cut points, and otherwise the filtered list. That
            // list can be empty if every entry was dropped by the end test, and in that case
            // SelectElementSET still runs and records an empty undo entry.
            return selectedTrimResult;
        }

        #region 执行挡板
        /// <summary>
        /// Replaces each hit element with its trimmed pieces. New elements go to `afterTrimEle` and
        /// removed originals to `beforeTrimEle`, for undo.
        /// </summary>
        private void ExecuteTrim()
        {
            // lcElements and interPs must have the same length. Both come from SelectElementSET.
            for (int i = 0; i < lcElements.Count; i++)
            {
                var lc = lcElements[i];
               
                // Visibility hidden by the preview is restored before the element is replaced or
                // left in place.
                lc.Renderable = true;
                var inter = interPs[i];
                // These far points are kept so that the pieces can be compared with them after
                // trimming.
                Vector2 endp = new Vector2();
                Vector2 StartP = new Vector2();
                Vector2 Endp = new Vector2();
                // Lines, rays and construction lines all go through the line trim, applied to a
                // finite LcLine.
                if (lc is LcLine || lc is LcXLine || lc is LcRay)
                {
                    LcLine lcLine = new LcLine();
                    if (lc is LcLine)
                    {
                        lcLine = (LcLine)lc;
                    }
                    else if (lc is LcRay)
                    {
                        // Rays and construction lines are stretched by 1e8 along their direction
                        // into finite lines so the line trim can handle them.
                        endp = ((LcRay)lc).Ray.Origin.Clone().AddScaledVector(((LcRay)lc).Direction, 100000000);
                        // Example: a ray from (0,0) with direction (1,0) becomes the line from
                        // (0,0) to (1e8,0).
                        lcLine = new LcLine(((LcRay)lc).StartPoint, endp);
                    }
                    else if (lc is LcXLine)
                    {
                        StartP = ((LcXLine)lc).XLine.Origin.Clone().AddScaledVector(((LcXLine)lc).Direction, -100000000);
                        Endp = ((LcXLine)lc).XLine.Origin.Clone().AddScaledVector(((LcXLine)lc).Direction, 100000000);
                        // The construction line is built from the +1e8 point to the −1e8 point, so
                        // pieces touching either far end can be recognised below.
                        lcLine = new LcLine(Endp, StartP);
                    }
                    // The pointer press position chooses the side in the one-cut case of
                    // BoxSelectedTrimLine.
                    var lines = BoxSelectedTrimLine(lcLine, inter, box, this.lines, this.PointerPressedWorldPostion, out var trimLc);
                    // The original is removed only when some piece was both kept and removed.
                    // Otherwise the element stays as it was.
                    if (lines.Count != 0 && trimLc.Count != 0)
                    {
                        if (lc is LcRay)
                        {
                            foreach (var l in lines)
                            {
                                // A piece that still reaches the far point becomes a ray again.
                                // Other pieces become plain lines.
                                if (l.End == endp)
                                {
                                    // The new ray runs from the piece's start through the far
                                    // point, so it keeps the original direction.
                                    LcRay ray = docRt.Document.CreateObject<LcRay>(l.Start, endp);
                                    afterTrimEle.Add(ray);
                                    vportRt.ActiveElementSet.InsertElement(ray);
                                    continue;
                                }
                                LcLine line = docRt.Document.CreateObject<LcLine>(l.Start, l.End);
                                afterTrimEle.Add(line);
                                vportRt.ActiveElementSet.InsertElement(line);
                            }
                        }
                        else if (lc is LcXLine)
                        {
                            foreach (var l in lines)
                            {
                                // Pieces touching either far end of a construction line become
                                // rays pointing outward. Pieces in between become lines.
                                if (l.Start == Endp)
                                {
                                    // The piece leaving the +1e8 end becomes a ray from its inner
                                    // end toward that far point.
                                    LcRay ray = docRt.Document.CreateObject<LcRay>(l.End, l.Start);
                                    afterTrimEle.Add(ray);
                                    vportRt.ActiveElementSet.InsertElement(ray);
                                    continue;
                                }
                                else if (l.End == StartP)
                                {
                                    // The piece reaching the −1e8 end becomes a ray from its inner
                                    // end toward that far point.
                                    LcRay ray = docRt.Document.CreateObject<LcRay>(l.Start, l.End);
                                    afterTrimEle.Add(ray);
                                    vportRt.ActiveElementSet.InsertElement(ray);
                                    continue;
                                }
                                LcLine line = docRt.Document.CreateObject<LcLine>(l.Start, l.End);
                                afterTrimEle.Add(line);
                                vportRt.ActiveElementSet.InsertElement(line);
                            }
                        }
                        else
                        {
                            foreach (var l in lines)
                            {
                                // A plain line is replaced by one new line for each kept piece.
                                LcLine line = docRt.Document.CreateObject<LcLine>(l.Start, l.End);
                                afterTrimEle.Add(line);
                                vportRt.ActiveElementSet.InsertElement(line);
                            }
                        }
                        // The original is recorded for undo before it leaves the element set.
                        beforeTrimEle.Add(lc);
                        vportRt.ActiveElementSet.RemoveElement(lc);
                    }
                }
                else
                {
                    if (lc is LcCircle)
                    {
                        LcCircle circle = (LcCircle)lc;
                        // Here lines is the fence-segment field. The kept arcs are added as new
                        // arcs, and the removed pieces in trimLc are not used.
                        var arcs = BoxSelectedTrimCircle(circle, inter, box, lines, out var trimLc);
                        foreach (var arc in arcs)
                        {
                            // AddArc returns the new element, which is recorded for undo.
                            var val = vportRt.ActiveElementSet.AddArc(arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.Startp, arc.Endp, arc.Midp);
                            afterTrimEle.Add(val);
                        }
                    }
                    else if (lc is LcArc)
                    {
                        LcArc arc = (LcArc)lc;
                        // Arcs follow the same path as circles: kept arcs are added and the
                        // removed pieces are ignored.
                        var arcs = BoxSelectedTrimArc(arc, inter, box, lines, out var trimLc);
                        foreach (var arc2 in arcs)
                        {
                            var val = vportRt.ActiveElementSet.AddArc(arc2.Center, arc2.Radius, arc2.StartAngle, arc2.EndAngle, arc2.Startp, arc2.Endp, arc2.Midp);
                            afterTrimEle.Add(val);
                        }
                    }
                    else if (lc is LcPolyLine)
                    {
                        LcPolyLine polyline = (LcPolyLine)lc;
                        // The return value, which holds the removed groups, is not needed here.
                        // The kept polylines come back through polylines.
                        BoxSelectedTrimPolyLine(polyline, inter, box, lines, out var polylines);
                        foreach (var polyline2 in polylines)
                        {
                            var val = vportRt.ActiveElementSet.AddPolyline(polyline2.Curve2ds.Clone(), polyline2.IsClosed);
                            afterTrimEle.Add(val);
                        }
                    }
                    else if (lc is LcEllipse)
                    {
                        LcEllipse ellipse = (LcEllipse)lc;
                        // Each kept ellipse piece is added with the original's centre, rotation,
                        // radii and direction, and its own angles.
                        var ellipses = BoxSelectedTrimEllipse(ellipse, inter, box, lines, out var trimLc);
                        foreach (Ellipse2d ellipse2 in ellipses)
                        {
                            var val = vportRt.ActiveElementSet.AddEllipse(ellipse2.Center, ellipse2.Rotation, ellipse2.RadiusX, ellipse2.RadiusY, ellipse2.StartAngle, ellipse2.EndAngle, ellipse2.IsClockwise);
                            afterTrimEle.Add(val);
                        }
                    }
                    else if (lc is AlbeDor.Core.Elements.DirectComponent com)
                    {
                        if(com.BaseCurve is Line2d line)
                        {
                            // The component's base line is trimmed as a plain line.
                            LcLine dirLc = new LcLine(line.Start, line.End);
                            var dirLines = BoxSelectedTrimLine(dirLc, inter, box, lines, this.PointerPressedWorldPostion, out var dirTrimLc);
                            if (dirLines.Count == 0 || dirTrimLc.Count == 0)
                            {
                                // With no kept pieces or no removed pieces, the component stays as
                                // it is.
                                continue;
                            }
                            else
                            {
                                foreach (var d in dirLines)
                                {
                                    // A trimmed component is cloned for each kept segment and only
                                    // its base line is replaced, so the clones keep its other
                                    // properties.
                                    var newcom = com.Clone() as AlbeDor.Core.Elements.DirectComponent;
                                    // Each kept segment becomes a clone of the component whose
                                    // base curve is a clone of that segment.
                                    newcom.BaseCurve = d.Clone();
                                    afterTrimEle.Add(newcom);
                                    vportRt.ActiveElementSet.InsertElement(newcom);
                                }
                                beforeTrimEle.Add(lc);
                                vportRt.ActiveElementSet.RemoveElement(lc);
                                continue;
                            }
                        }
                        // Components with any other base curve are skipped and stay in place.
                        continue;
                    }
                    // Circles, arcs, polylines and ellipses are always removed once listed, even
                    // if no pieces were added.
                    beforeTrimEle.Add(lc);
                    vportRt.ActiveElementSet.RemoveElement(lc);
                    // Grips are cleared after each removal of a circle, arc, polyline or ellipse.
                    vportRt.ClearElementGrips();
                }



            }
        }
        #endregion

        #endregion
        #region 瞬时图形
        /// <summary>
        /// Nothing is cached. The whole preview is drawn by DrawTrans.
        /// </summary>
        public void DrawCache(LcCanvas2d canvas)
        {
            
        }
        public bool NeedUpdateCache { get; set; }
        /// <summary>
        /// Draws the live preview and always returns null. Elements about to be trimmed are hidden,
        /// and the pieces to be removed are drawn with the break paint.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            // These locals hold the far points for rays and construction lines, as in ExecuteTrim.
            // inter is passed as the side point to BoxSelectedTrimLine.
            Vector2 lineEndPoint = new Vector2();
            Vector2 newLineEnd = new Vector2();
            Vector2 inter = new Vector2();
            // Fence segments for this frame only, including the one that follows the cursor. In
            // window mode it stays empty, so the helpers use the window instead.
            List<Line2d> lines = new List<Line2d>();
            // No preview while the cutting edges are still being picked.
            if (selectedElements == null || _methodName == "Step0")
            {
                return null;
            }
            var p = PointInputer?.InputP;
            // The preview uses the viewport's current drag box, not the box field.
            var box = vportRt.DrawTransBox2;
            // The previous preview hid some elements, so they are shown again before this frame
            // decides what to hide.
            foreach(var d in drawElements)
            {
                d.Renderable = true;
            }
            if(cmdName == "F")
            {
                if ((FieldSP?.Count ?? 0) == 0)
                {
                    return null;
                }
                else
                {
                    // The shared candidate list is cleared and refilled with everything that any
                    // fence segment crosses, the live segment included.
                    boxSelectedElements.Clear();
                    for (int k = 0; k < FieldSP.Count; k++)
                    {
                        Line2d line = new Line2d();
                        List<LcElement> lcList;
                        // With n fence points there are n segments: n−1 fixed ones and the live
                        // one to the cursor.
                        if (k == FieldSP.Count - 1)
                        {
                            // The last fence segment follows the cursor.
                            line = new Line2d(FieldSP[k], p);
                            canvas.DrawLine(Constants.AuxOrangePaint, FieldSP[k], p);
                            
                        }
                        else
                        {
                            line = new Line2d(FieldSP[k], FieldSP[k + 1]);
                            canvas.DrawLine(Constants.AuxOrangePaint, FieldSP[k], FieldSP[k+1]);
                        }
                        lcList = vportRt.ActiveElementSet.Elements.Where(x => (x is LcCurve2d || x is AlbeDor.Core.Elements.DirectComponent) && (Intersect2d.LineWithCurve(line, x.GetCurve())?.Count ?? 0) != 0).ToList();
                        if (lcList?.Count > 0)
                        {
                            foreach (var lc in lcList)
                            {
                                if (!boxSelectedElements.Contains(lc))
                                {
                                    boxSelectedElements.Add(lc);
                                }
                            }
                        }
                        lines.Add(line);
                    }
                }
            }
            else
            {
                // In window mode the viewport supplies the curves under the current drag box.
                boxSelectedElements = vportRt.GetDrawTransSelectCurve();
                // In mode "R", every curve under the window is hidden, with no trim preview.
                if(cmdName == "R")
                {
                    foreach(var d in boxSelectedElements)
                    {
                        d.Renderable = false;
                    }
                    return null;
                }
            }
            if (boxSelectedElements.Count != 0)
            {
                // This overwrites the shared selectedTrimResult. ExecCreate recomputes it on both
                // trim paths before trimming, so the value left by a preview frame is not the one
                // trimmed.
                selectedTrimResult = BoxSelectedTrimResult(selectedElements, boxSelectedElements, out var a);
                List<LcElement> lcElements = new List<LcElement>();
                List<List<Vector2>> vectors = new List<List<Vector2>>(); 
                if (selectedTrimResult != null)
                {
                    // drawElements is replaced only when there is a result. Otherwise the previous
                    // list, already shown again above, is kept.
                    drawElements = new List<LcElement>();
                    lcElements = selectedTrimResult.Select(x => x.Item1).ToList();
                    vectors = selectedTrimResult.Select(x => x.Item2).ToList();
                    drawElements.AddRange(lcElements);
                }
                else
                {
                    return null;
                }
                for (int i = 0; i < lcElements?.Count; i++)
                {
                    var lc = lcElements[i];
                    // Every listed element is hidden for this frame, and only its removed pieces
                    // are drawn, in the break paint.
                    lc.Renderable = false;
                    var vector = vectors[i];
                    if (lc is LcLine || lc is LcRay || lc is LcXLine)
                    {
                        LcLine lcLine = new LcLine();
                        if (lc is LcLine)
                        {
                            lcLine = (LcLine)lc;
                        }
                        else if (lc is LcRay)
                        {
                            lineEndPoint = ((LcRay)lc).Ray.Origin.Clone().AddScaledVector(((LcRay)lc).Direction, 100000000);
                            lcLine = new LcLine(((LcRay)lc).StartPoint, lineEndPoint);
                        }
                        else if (lc is LcXLine)
                        {
                            lineEndPoint = ((LcXLine)lc).XLine.Origin.Clone().AddScaledVector(((LcXLine)lc).Direction, -100000000);
                            newLineEnd = ((LcXLine)lc).XLine.Origin.Clone().AddScaledVector(((LcXLine)lc).Direction, 100000000);
                            lcLine = new LcLine(newLineEnd, lineEndPoint);
                        }
                        // The local inter vector takes the place of the pointer press position
                        // that ExecuteTrim passes.
                        var trimLines = BoxSelectedTrimLine(lcLine, vector, box, lines, inter, out var trimLc);
                        if (trimLines.Count == 0)
                        {
                            // If a line yields no kept pieces it is shown again and the preview
                            // stops for this frame.
                            lc.Renderable = true;
                            return null;
                        }
                        foreach (var d in trimLc)
                        {
                            // Each removed line piece is drawn in the break paint.
                            canvas.DrawLine(Constants.BreakAuxPaint, d.Start, d.End);
                        }
                    }
                    else
                    {
                        if (lc is LcCircle)
                        {
                            LcCircle circle = (LcCircle)lc;
                            // Only the removed arcs in trimLc are drawn. The kept arcs that the
                            // call returns are discarded.
                            BoxSelectedTrimCircle(circle, vector, box, lines, out var trimLc);
                            canvas.DrawCurves(Constants.BreakAuxPaint, trimLc, (Matrix3)null);
                        }
                        else if (lc is LcArc)
                        {
                            LcArc arc = (LcArc)lc;
                            BoxSelectedTrimArc(arc, vector, box, lines, out var trimLc);
                            canvas.DrawCurves(Constants.BreakAuxPaint, trimLc, (Matrix3)null);
                        }
                        else if (lc is LcPolyLine)
                        {
                            LcPolyLine polyline = (LcPolyLine)lc;
                            // The polyline preview draws the removed groups, which are the return
                            // value, not the remaining polylines.
                            var polylines = BoxSelectedTrimPolyLine(polyline, vector, box, lines, out var trimLc);
                            // Each removed group is drawn one curve at a time.
                            foreach (var curveGroup in polylines)
                            {
                                foreach(var curve in curveGroup)
                                    canvas.DrawCurve(Constants.BreakAuxPaint, curve, (Matrix3)null);
                            }
                        }
                        else if (lc is LcEllipse)
                        {
                            LcEllipse ellipse = (LcEllipse)lc;
                            BoxSelectedTrimEllipse(ellipse, vector, box, lines, out var trimLc);
                            canvas.DrawCurves(Constants.BreakAuxPaint, trimLc, (Matrix3)null);
                        }
                        else if (lc is AlbeDor.Core.Elements.DirectComponent com)
                        {
                            if(com.BaseCurve is Line2d line)
                            {
                                LcLine dirLc = new LcLine(line.Start, line.End);
                                // A component's base line is trimmed as a plain line, the same way
                                // as in ExecuteTrim.
                                var dirLines = BoxSelectedTrimLine(dirLc, vector, box, lines, inter, out var trimLc);
                                if(dirLines.Count == 0)
                                {
                                    lc.Renderable = true;
                                    return null;
                                }
                                else
                                {
                                    foreach (var curve in trimLc)
                                    {
                                        // A clone of the component that carries a removed segment
                                        // as its base curve. It is built only for drawing and is
                                        // never inserted.
                                        var newcom = com.Clone() as AlbeDor.Core.Elements.DirectComponent;
                                        newcom.BaseCurve = curve.Clone();
                                        // The removed part of a component is previewed using the
                                        // first shape of a clone built on that part.
                                        var shape = newcom.GetShapesToDraw().FirstOrDefault();
                                        canvas.DrawCurves(Constants.BreakAuxPaint, shape?.Curve2ds, (Matrix3)null);
                                    }
                                }

                            }
                        }
                        
                    }
                }
                
            }
            else return null;
            // Always null: DrawTrans draws directly on the canvas and returns no transform.
            return null;
            
        }
        #endregion
        public override void StartAction()
        {
            // The command name is set before the base start runs.
            currExcuteName = "Trim";
            base.StartAction();
        }
        #region 修剪线条
        /// <summary>
        /// Returns the line pieces that remain. `trimLine` receives the pieces that are removed,
        /// which the preview draws.
        /// </summary>
        public List<Line2d> BoxSelectedTrimLine(LcElement lc, List<Vector2> lcInter, Box2 box, List<Line2d> lines, Vector2 BoxSelectTrimPoint, out List<Line2d> trimLine)
        {
            // after holds the pieces hit by the window or fence, with their indices. curvesNotnull
            // is every piece in order along the line, interNotNull the sorted points including the
            // line's ends, and count the number of hit pieces in window mode.
            var after = FieldElements(lc, lcInter, box, lines, out var notSelect, out var curvesNotnull, out var index, out var interNotNull, out var count);
            List<Curve2d> curves = after.Select(x => x.Item1).ToList();
            List<int> indexAfter = after.Select(x => x.Item2).ToList();
            List<Line2d> trimedLine = new List<Line2d>();
            trimLine = new List<Line2d>();
            if (cmdName == "F")
            {
                List<List<Line2d>> afterLine = new List<List<Line2d>>();
                // The inner loop collects a run of unhit pieces, and the outer i++ then steps over
                // the hit piece that ended it. Example: pieces p0, p1, p2, p3 with p1 hit give the
                // runs p0 and p2–p3, kept as two lines.
                for (var i = 0; i < curvesNotnull.Count; i++)
                {
                    var line1 = new List<Line2d>();

                    // In fence mode, runs of consecutive unselected pieces are merged into single
                    // kept lines, each spanning from the first piece's start to the last piece's
                    // end.
                    for (; i < curvesNotnull.Count && !curves.Contains(curvesNotnull[i]); i++)
                    {
                        line1.Add(curvesNotnull[i] as Line2d);
                    }
                    if(line1.Count > 0)
                    {
                        afterLine.Add(line1);
                    }
                }
                foreach(List<Line2d> afterLine2 in afterLine)
                {
                    trimedLine.Add(new Line2d(afterLine2.First().Start, afterLine2.Last().End));
                }
                // In fence mode every hit piece is reported as removed.
                foreach(Curve2d curves2 in curves)
                {
                    trimLine.Add(curves2 as Line2d);
                }
            }
            else
            {
                // Example: the line (0,0)–(10,0) cut at 3 and 7 has pieces 0–3, 3–7 and 7–10. A
                // window on 3–7 keeps 0–3 and 7–10 and removes 3–7. Counts other than one or two
                // add no pieces, so the caller leaves the line unchanged.
                if (count == 1)
                {
                    // With one piece in the window: if it begins at the line's start, only the
                    // remainder up to End is kept. Otherwise the part before it is kept, plus the
                    // part after it unless it ends at End.
                    if ((curves[0] as Line2d).Start == (lc as LcLine).Start)
                    {
                        trimedLine.Add(new Line2d((curves[0] as Line2d).End, (lc as LcLine).End));
                        trimLine.Add(new Line2d((lc as LcLine).Start, (curves[0] as Line2d).Start));
                    }
                    else
                    {
                        trimedLine.Add(new Line2d((lc as LcLine).Start, (curves[0] as Line2d).Start));
                        trimLine.Add(new Line2d((curves[0] as Line2d).Start, (curves[0] as Line2d).End));
                        if ((curves[0] as Line2d).End != (lc as LcLine).End)
                        {
                            trimedLine.Add(new Line2d((curves[0] as Line2d).End, (lc as LcLine).End));
                        }
                    }
                }
                else if (count == 2)
                {

                    // Three sorted points mean start, one cut, and end. The side of the line the
                    // pointer lies on decides which half is removed.
                    if (interNotNull.Count == 3)
                    {
                        // A positive side value keeps the cut-to-End half and removes
                        // Start-to-cut. Any other value keeps Start-to-cut and removes the rest.
                        if (GeoUtil.PointLocationWithLine((lc as LcLine).Start, (lc as LcLine).End, BoxSelectTrimPoint) > 0)
                        {
                            trimedLine.Add(new Line2d(interNotNull[1], (lc as LcLine).End));
                            trimLine.Add(new Line2d((lc as LcLine).Start, interNotNull[1]));
                        }
                        else
                        {
                            trimedLine.Add(new Line2d((lc as LcLine).Start, interNotNull[1]));
                            trimLine.Add(new Line2d(interNotNull[1], (lc as LcLine).End));
                        }
                    }
                    else if (Math.Abs(indexAfter[0] - indexAfter[1]) == 1)
                    {
                        // Pair at the start: the part from the second cut to End is always kept. A
                        // negative side also keeps Start to the first cut and removes only the
                        // span between the cuts; any other side removes everything from Start to
                        // the second cut.
                        if (indexAfter[0] == 0)
                        {
                            trimedLine.Add(new Line2d(interNotNull[2], (lc as LcLine).End));
                            if (GeoUtil.PointLocationWithLine((lc as LcLine).Start, (lc as LcLine).End, BoxSelectTrimPoint) < 0)
                            {
                                trimedLine.Add(new Line2d((lc as LcLine).Start, interNotNull[1]));
                                trimLine.Add(new Line2d(interNotNull[1], interNotNull[2]));
                            }
                            else
                            {
                                trimLine.Add(new Line2d((lc as LcLine).Start, interNotNull[2]));
                            }
                        }
                        else if (indexAfter[1] + 2 == interNotNull.Count)
                        {
                            trimedLine.Add(new Line2d((lc as LcLine).Start, interNotNull[interNotNull.Count - 3]));
                            if (GeoUtil.PointLocationWithLine((lc as LcLine).Start, (lc as LcLine).End, BoxSelectTrimPoint) > 0)
                            {
                                trimedLine.Add(new Line2d(interNotNull[interNotNull.Count - 2], (lc as LcLine).End));
                                trimLine.Add(new Line2d(interNotNull[interNotNull.Count - 3], interNotNull[interNotNull.Count - 2]));
                            }
                            else
                            {
                                trimLine.Add(new Line2d(interNotNull[interNotNull.Count - 3], (lc as LcLine).End));
                            }
                        }
                        else
                        {
                            trimedLine.Add(new Line2d((lc as LcLine).Start, interNotNull[indexAfter[0]]));
                            trimedLine.Add(new Line2d(interNotNull[indexAfter[1] + 1], (lc as LcLine).End));
                            trimLine.Add(new Line2d(interNotNull[indexAfter[0]], interNotNull[indexAfter[1] + 1]));
                        }
                    }
                    else
                    {
                        // Two pieces that are not adjacent: the stretch between them is kept, and
                        // the outer remainders are kept only if the pieces are not at the line's
                        // ends.
                        trimedLine.Add(new Line2d((curves[0] as Line2d).End, (curves[1] as Line2d).Start));
                        trimLine.Add(curves[0] as Line2d);
                        trimLine.Add(curves[1] as Line2d);
                        // indexAfter[1] equal to the last piece index means the second hit piece
                        // already reaches End, so nothing remains after it.
                        if (indexAfter[1] != curvesNotnull.Count - 1)
                        {
                            trimedLine.Add(new Line2d((curves[1] as Line2d).End, (lc as LcLine).End));
                        }
                        if (indexAfter[0] != 0)
                        {
                            trimedLine.Add(new Line2d((lc as LcLine).Start, (curves[0] as Line2d).Start));
                        }
                    }
                }

            }

            // Returns the kept pieces. An empty list tells both callers to leave the element
            // unchanged.
            return trimedLine;
        }

        #endregion
        #region 圆弧挡板
        /// <summary>
        /// Trims a circle and returns the kept arcs. trimLine receives the removed pieces for the
        /// preview. curves1 holds the unhit pieces, which are kept.
        /// </summary>
        public List<Arc2d> BoxSelectedTrimCircle(LcElement lc, List<Vector2> lcInter, Box2 box, List<Line2d> lines, out List<Curve2d> trimLine)
        {
            List<Tuple<Curve2d, double, int>> tuples = new List<Tuple<Curve2d, double, int>>();
            List<Tuple<Curve2d, int>> curves1;
            List<Arc2d> arcs = new List<Arc2d>();
            var curves = FieldElements(lc, lcInter, box, lines, out curves1, out var curvesNotnull, out var index, out var interNotNull, out var count);
            List<Curve2d> point;
            List<Vector2> vectors;
            if (curves.Count == curvesNotnull.Count)
            {
                for (int i = 0; i < curvesNotnull.Count; i++)
                {
                    tuples.Add(new Tuple<Curve2d, double, int>(curvesNotnull[i], curvesNotnull[i].Length, i));
                }
                // When every piece of the circle lies inside the window, the longest piece is
                // moved to the kept list so the trim never removes the whole circle.
                curves1.Add(new Tuple<Curve2d, int>(tuples.OrderByDescending(x => x.Item2).Select(x => x.Item1).ToList()[0] as Arc2d, tuples.OrderByDescending(x => x.Item2).Select(x => x.Item3).ToList()[0]));
                // This index is valid in `curves` only because the counts are equal, which means
                // every piece was selected and both lists share the same order.
                curves.RemoveAt(curves1.Select(x => x.Item2).ToList()[0]);
            }
            // point holds the kept arcs in order around the circle.
            point = curves1.Select(x => x.Item1).ToList();
            trimLine = curves.Select(x => x.Item1).ToList();
            vectors = new List<Vector2>();
            // Walks the kept arcs as a ring and records each gap as a pair: the end of one kept
            // arc, then the start of the next. Arcs that touch add nothing.
            for (int i = 0; i < point.Count; i++)
            {
                if (i == point.Count - 1)
                {
                    if ((point[i] as Arc2d).Endp != (point[0] as Arc2d).Startp)
                    {
                        vectors.Add((point[i] as Arc2d).Endp);
                        vectors.Add((point[0] as Arc2d).Startp);
                    }
                }
                else
                {
                    if ((point[i] as Arc2d).Endp != (point[i + 1] as Arc2d).Startp)
                    {
                        vectors.Add((point[i] as Arc2d).Endp);
                        vectors.Add((point[i + 1] as Arc2d).Startp);
                    }
                }

            }
            // Rebuilds the kept arcs from the gap pairs. With gaps [e0,s1,e1,s2], i=0 builds s1→e1
            // and skips to i=2, which builds s2→e0 and wraps to the first entry.
            for (int i = 0; i < vectors.Count - 1; i++)
            {
                // Example: one kept arc from s0 to e0 gives the gaps [e0, s0]. The loop's only
                // pass takes the else branch and rebuilds s0→e0. If the kept arcs close up with no
                // gap, nothing is rebuilt and the list is empty.
                if (i != vectors.Count - 2)
                {
                    arcs.Add(Arc2d.CreatePCE(vectors[i + 1], (lc as LcCircle).Center, vectors[i + 2], false));
                    i = i + 1;
                }
                else
                {
                    arcs.Add(Arc2d.CreatePCE(vectors[i + 1], (lc as LcCircle).Center, vectors[0], false));
                }
            }
            return arcs;
        }
        #endregion
        #region 圆弧修剪
        /// <summary>
        /// Trims an arc the same way as a circle, returning the kept arcs and passing the removed
        /// pieces out through trimLine.
        /// </summary>
        public List<Arc2d> BoxSelectedTrimArc(LcElement lc, List<Vector2> lcInter, Box2 box, List<Line2d> lines, out List<Curve2d> trimLine)
        {
            var curves = FieldElements(lc, lcInter, box, lines, out var curves1, out var curvesNotnull, out var index, out var interNotNull, out var count);
            List<Tuple<Curve2d, double, int>> tuples = new List<Tuple<Curve2d, double, int>>();
            List<Arc2d> arcs = new List<Arc2d>();
            List<Curve2d> point;
            List<Vector2> vectors;
            // Same rule as for circles: if the window covers every piece of the arc, the longest
            // piece is kept.
            if (curves.Count == curvesNotnull.Count)
            {
                for (int i = 0; i < curvesNotnull.Count; i++)
                {
                    tuples.Add(new Tuple<Curve2d, double, int>(curvesNotnull[i], curvesNotnull[i].Length, i));
                }
                curves1.Add(new Tuple<Curve2d, int>(tuples.OrderByDescending(x => x.Item2).Select(x => x.Item1).ToList()[0] as Arc2d, tuples.OrderByDescending(x => x.Item2).Select(x => x.Item3).ToList()[0]));
                curves.RemoveAt(curves1.Select(x => x.Item2).ToList()[0]);
            }
            point = curves1.Select(x => x.Item1).ToList();
            trimLine = curves.Select(x => x.Item1).ToList();
            vectors = new List<Vector2>();
            // Gap pairs are collected as for a circle, including the pair from the last kept piece
            // back to the first.
            for (int i = 0; i < point.Count; i++)
            {
                if (i == point.Count - 1)
                {
                    if ((point[i] as Arc2d).Endp != (point[0] as Arc2d).Startp)
                    {
                        vectors.Add((point[i] as Arc2d).Endp);
                        vectors.Add((point[0] as Arc2d).Startp);
                    }
                }
                else
                {
                    if ((point[i] as Arc2d).Endp != (point[i + 1] as Arc2d).Startp)
                    {
                        vectors.Add((point[i] as Arc2d).Endp);
                        vectors.Add((point[i + 1] as Arc2d).Startp);
                    }
                }

            }
            for (int i = 0; i < vectors.Count - 1; i++)
            {
                // Pairing depends on whether a gap point is the arc's own end point. The end point
                // does not wrap back to the start the way a circle does.
                if (vectors[i] != (lc as LcArc).Endp)
                {
                    if (i + 1 != vectors.Count - 1)
                    {
                        arcs.Add(Arc2d.CreatePCE(vectors[i + 1], (lc as LcArc).Center, vectors[i + 2], false));
                        i = i + 1;
                    }
                    else
                    {
                        // Example: an arc S→E cut at c1, with the window on c1→E, keeps S→c1. The
                        // gaps are [c1, S]; c1 is not Endp, so this branch rebuilds S→c1.
                        arcs.Add(Arc2d.CreatePCE(vectors[i + 1], (lc as LcArc).Center, vectors[0], false));
                    }
                }
                else
                {
                    if (i + 1 == vectors.Count - 1)
                    {
                        arcs.Add(Arc2d.CreatePCE(vectors[i + 1], (lc as LcArc).Center, vectors[0], false));
                    }
                    else
                    {
                        arcs.Add(Arc2d.CreatePCE(vectors[i + 1], (lc as LcArc).Center, vectors[i + 2], false));
                        i = i + 1;
                    }
                }
            }
            return arcs;

        }
        #endregion
        #region 多段线挡板
        /// <summary>
        /// Returns the groups of polyline pieces that are removed. `drawPolyLine2d` receives the
        /// polylines that remain, rebuilt from the runs left between them.
        /// </summary>
        public List<List<Curve2d>> BoxSelectedTrimPolyLine(LcPolyLine lcPolyLine, List<Vector2> lcInter, Box2 box, List<Line2d> lines, out List<Polyline2d> drawPolyLine2d)
        {
            // drawPolyLine2d receives the polylines left after the removed groups are taken out.
            drawPolyLine2d = new List<Polyline2d>();
            List<List<Curve2d>> curves2s = new List<List<Curve2d>>();
            // One tuple per polyline segment: the segment, its position, and the cut points lying
            // on it, sorted along it.
            var jsxd = LinesBaseOnInterPoints(lcPolyLine.Curve, lcInter);
            var curves = jsxd.Select(x => x.Item1).ToList();
            var inter = jsxd.Select(x => x.Item3).ToList();
            List<List<Curve2d>> curves2 = new List<List<Curve2d>>();
            // Builds curves2, a list of groups, where each group is a run of pieces between two
            // cuts, in order along the polyline. index2 is the number of groups that existed
            // before this segment.
            for (int i = 0; i < curves.Count; i++)
            {
                int index2 = curves2.Count;
                Line2d line2D = new Line2d();
                Arc2d arc2 = new Arc2d();
                List<Vector2> vectors = new List<Vector2>();
                if (inter[i].Count != 0)
                {
                    Vector2 startP = new Vector2();
                    Vector2 endp = new Vector2();
                    if (curves[i] is Line2d)
                    {
                        var line = curves[i] as Line2d;
                        startP = line.Start;
                        endp = line.End;
                    }
                    else
                    {
                        arc2 = curves[i] as Arc2d;
                        startP = arc2.Startp;
                        endp = arc2.Endp;
                    }
                    vectors.AddRange(inter[i]);

                    for (int j = 0; j < vectors.Count; j++)
                    {
                        // Cut points lying on a segment's own ends are dropped so they do not
                        // create zero-length pieces.
                        if (vectors[j].Equals(startP) || vectors[j].Equals(endp))
                        {
                            vectors.Remove(vectors[j]);
                            j--;
                        }
                    }

                    if (vectors.Count != 0)
                    {
                        List<Tuple<Vector2, double>> tuples = new List<Tuple<Vector2, double>>();
                        if (curves[i] is Line2d)
                        {
                            // A line segment with n interior cuts gives n+1 pieces: start to first
                            // cut, cut to cut, and last cut to end.
                            for (int j = 0; j <= vectors.Count; j++)
                            {
                                Line2d line2d = new Line2d();
                                if (j == 0)
                                {
                                    line2d.Start = startP;
                                    line2d.End = vectors[j];
                                }
                                else if (j == vectors.Count)
                                {
                                    line2d.Start = vectors[j - 1];
                                    line2d.End = endp;
                                }
                                else
                                {
                                    line2d.Start = vectors[j - 1];
                                    line2d.End = vectors[j];
                                }
                                // A segment that does not start at a cut continues the current
                                // group. One that starts at a cut opens a new group.
                                if (!inter[i].Contains(startP))
                                {
                                    if (index2 == 0)
                                    {
                                        // On the first segment, the first piece opens group 0 and
                                        // every later piece opens a new group.
                                        if (curves2.Count() == 0)
                                        {
                                            List<Curve2d> curves1 = new List<Curve2d>();
                                            curves1.Add(line2d);
                                            curves2.Add(curves1);
                                        }
                                        else if (curves2.Count() > j + index2)
                                        {
                                            if (curves2[j + index2 - 1] != null)
                                            {
                                                curves2[j + index2 - 1].Add(line2d);
                                            }
                                        }
                                        else
                                        {
                                            List<Curve2d> curves1 = new List<Curve2d>();
                                            curves1.Add(line2d);
                                            curves2.Add(curves1);
                                        }

                                    }
                                    else
                                    {
                                        // Here j=0 extends the last group, and each later piece
                                        // finds no group at j+index2−1 yet and opens a new one.
                                        // Example: index2=2 and two cuts give three pieces; the
                                        // first joins group 1 and the others open groups 2 and 3.
                                        if (curves2.Count() >= j + index2)
                                        {
                                            if (curves2[j + index2 - 1] != null)
                                            {
                                                curves2[j + index2 - 1].Add(line2d);
                                            }
                                        }
                                        else
                                        {
                                            List<Curve2d> curves1 = new List<Curve2d>();
                                            curves1.Add(line2d);
                                            curves2.Add(curves1);
                                        }
                                    }
                                }
                                else
                                {
                                    // A segment that starts at a cut puts each of its pieces in a
                                    // new group.
                                    List<Curve2d> curves1 = new List<Curve2d>();
                                    curves1.Add(line2d);
                                    curves2.Add(curves1);
                                }

                            }
                        }
                        else
                        {
                            // Arc segments are split at the cut points with the start and end
                            // added. Each new piece keeps the original arc's direction and has its
                            // midpoint recomputed.
                            vectors.Insert(0, startP);
                            vectors.Add(endp);
                            Arc2d arc2d = new Arc2d();
                            for (int j = 0; j < vectors.Count - 1; j++)
                            {
                                arc2d = Arc2d.CreatePCE(vectors[j], arc2.Center, vectors[j + 1], false);
                                if (arc2.IsClockwise)
                                {
                                    arc2d.IsClockwise = true;
                                }
                                else
                                {
                                    arc2d.IsClockwise = false;
                                }
                                arc2d.Midp = arc2d.GetMidPoint(arc2d.IsClockwise);
                                // Arc pieces follow the same index rules as line pieces, without
                                // the start-at-a-cut test.
                                if (index2 == 0)
                                {
                                    if (curves2.Count() == 0)
                                    {
                                        List<Curve2d> curves1 = new List<Curve2d>();
                                        curves1.Add(arc2d);
                                        curves2.Add(curves1);
                                    }
                                    else if (curves2.Count() > j + index2)
                                    {
                                        if (curves2[j + index2 - 1] != null)
                                        {
                                            curves2[j + index2 - 1].Add(arc2d);
                                        }
                                    }
                                    else
                                    {
                                        List<Curve2d> curves1 = new List<Curve2d>();
                                        curves1.Add(arc2d);
                                        curves2.Add(curves1);
                                    }

                                }
                                else
                                {
                                    if (curves2.Count() >= j + index2)
                                    {
                                        if (curves2[j + index2 - 1] != null)
                                        {
                                            curves2[j + index2 - 1].Add(arc2d);
                                        }
                                    }
                                    else
                                    {
                                        List<Curve2d> curves1 = new List<Curve2d>();
                                        curves1.Add(arc2d);
                                        curves2.Add(curves1);
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // Every cut on this segment was one of its own ends. On the first segment
                        // the whole segment opens a group.
                        if (i == 0)
                        {
                            List<Curve2d> curves1 = new List<Curve2d>();
                            curves1.Add(curves[i]);
                            curves2.Add(curves1);
                        }
                        else if (!inter[i].Contains(startP))
                        {
                            if (curves2.Count() > (index2 + 1) / 2)
                            {
                                if (curves2[(index2 + 1) / 2] != null)
                                {
                                    curves2[(index2 + 1) / 2].Add(curves[i]);
                                }
                            }
                            else
                            {
                                List<Curve2d> curves1 = new List<Curve2d>();
                                curves1.Add(curves[i]);
                                curves2.Add(curves1);
                            }
                        }
                        else
                        {
                            List<Curve2d> curves1 = new List<Curve2d>();
                            curves1.Add(curves[i]);
                            curves2.Add(curves1);
                        }
                    }

                }
                else
                {
                    // A segment with no cuts continues the current run. Because index2 equals the
                    // group count, the middle branch is always taken once a group exists, so the
                    // last group is extended.
                    if (curves2.Count() == 0)
                    {
                        List<Curve2d> curves1 = new List<Curve2d>();
                        curves1.Add(curves[i]);
                        curves2.Add(curves1);
                    }
                    else if (curves2.Count() >= index2)
                    {
                        if (curves2[index2 - 1] != null)
                        {
                            curves2[index2 - 1].Add(curves[i]);
                        }
                    }
                    else
                    {
                        List<Curve2d> curves1 = new List<Curve2d>();
                        curves1.Add(curves[i]);
                        curves2.Add(curves1);
                    }
                }

            }
            // A group is removed if any of its curves crosses a fence segment or, without a fence,
            // touches the window polygon.
            for (int i = 0; i < curves2.Count; i++)
            {
                for (int j = 0; j < curves2[i].Count; j++)
                {
                    // Fence segments take precedence whenever the field holds any. Otherwise the
                    // window polygon is used, so box must be set.
                    if (lines != null && lines.Count != 0)
                    {
                        for (int k = 0; k < lines.Count; k++)
                        {
                            if (Intersect2d.LineWithCurve(lines[k], curves2[i][j]) != null && Intersect2d.LineWithCurve(lines[k], curves2[i][j]).Count != 0)
                            {
                                curves2s.Add(curves2[i]);
                                break;
                            }

                        }
                    }
                    else
                    {
                        if (Intersect2d.PolygonWithCurve(box.ToPolygon().Points, curves2[i][j]) != null)
                        {
                            curves2s.Add(curves2[i]);
                            break;
                        }
                    }

                }

            }
            // Example: groups g0, g1, g2, g3 with g1 removed give the kept runs g0 and g2+g3. The
            // outer i++ steps over the removed group that ended the inner loop.
            var keptGroups = new List<Tuple<List<Curve2d>, int>>();
            for (int i = 0; i < curves2.Count; i++)
            {
                List<Curve2d> aft = new List<Curve2d>();
                // Consecutive groups that are not removed are joined into one run, which becomes
                // one kept polyline.
                for (; i < curves2.Count && !curves2s.Contains(curves2[i]); i++)
                {
                    aft.AddRange(curves2[i]);
                }
                if (aft.Count > 0)
                {
                    keptGroups.Add(new Tuple<List<Curve2d>, int>(aft, i));
                }
            }

            List<List<Curve2d>> curveGroups = new List<List<Curve2d>>();
            for (int i = 0; i < keptGroups.Count; i++)
            {
                List<Curve2d> curve2Ds = keptGroups[i].Item1;
                List<Tuple<Curve2d, int>> tuples = new List<Tuple<Curve2d, int>>();
                for (int j = 0; j < curve2Ds.Count; j++)
                {
                    // Each kept piece starts as a clone, so merging changes the clone and not the
                    // curves from the split.
                    tuples.Add(new Tuple<Curve2d, int>(curve2Ds[j].Clone(), j));
                    for (int k = j + 1; k < curve2Ds.Count; k++)
                    {
                        // Neighbouring pieces that continue each other are merged into one clone.
                        // The clone keeps the first piece's start and takes the later piece's end,
                        // so no extra vertices remain where the cuts were.
                        var judge = JudgeJoinLineOrNot(curve2Ds[j], curve2Ds[k]);
                        if (!judge)
                        {
                            break;
                        }
                        else
                        {
                            if (curve2Ds[j] is Line2d)
                            {
                                (tuples[tuples.Count - 1].Item1 as Line2d).End.Set((curve2Ds[k] as Line2d).End.X, (curve2Ds[k] as Line2d).End.Y);
                            }
                            else
                            {
                                (tuples[tuples.Count - 1].Item1 as Arc2d).Endp.Set((curve2Ds[k] as Arc2d).Endp.X, (curve2Ds[k] as Arc2d).Endp.Y);
                                (tuples[tuples.Count - 1].Item1 as Arc2d).EndAngle = (curve2Ds[k] as Arc2d).EndAngle;
                                (tuples[tuples.Count - 1].Item1 as Arc2d).Midp = (tuples[tuples.Count - 1].Item1 as Arc2d).GetMidPoint((tuples[tuples.Count - 1].Item1 as Arc2d).IsClockwise);
                            }
                            // Example: pieces A, B and C on one line merge into one clone running
                            // from A's start to C's end. If C did not continue B, the loop breaks
                            // and the outer j++ starts a new piece at C.
                            j++;
                            continue;
                        }
                    }
                }
                // Each kept run becomes a new Polyline2d built from the merged clones.
                Polyline2d polyline2D = new Polyline2d();
                polyline2D.Curve2ds = tuples.Select(x => x.Item1).ToList();
                drawPolyLine2d.Add(polyline2D);
            }
            // On a closed polyline, the last kept run can end where the first begins. The two are
            // joined so the remainder across the seam becomes one polyline.
            if (lcPolyLine.IsClosed && drawPolyLine2d.Count >= 2)
            {
                var first = drawPolyLine2d.First().Curve2ds[0];
                var last = drawPolyLine2d.Last().Curve2ds.Last();
                Vector2 firstSP = new Vector2();
                Vector2 lastEP = new Vector2();
                if (first is Line2d)
                {
                    firstSP = (first as Line2d).Start;
                }
                else
                {
                    firstSP = (first as Arc2d).Startp;
                }
                if (last is Line2d)
                {
                    lastEP = (last as Line2d).End;
                }
                else
                {
                    lastEP = (last as Arc2d).Endp;
                }
                if (firstSP.Equals(lastEP))
                {
                    // The last run's curves go in front of the first run's, so the joined polyline
                    // still runs in order across the seam.
                    drawPolyLine2d.First().Curve2ds.InsertRange(0, drawPolyLine2d.Last().Curve2ds);
                    drawPolyLine2d.RemoveAt(drawPolyLine2d.Count - 1);
                }

            }
            // Returns the removed groups. DrawTrans draws them, and ExecuteTrim uses only
            // drawPolyLine2d.
            return curves2s;
        }

        /// <summary>
        /// True when two lines touch end-to-start within 1e-10 and point the same way, or when two
        /// arcs share direction, a centre within 1, and a radius equal to nine decimals.
        /// </summary>
        public static bool JudgeJoinLineOrNot(Curve2d curve, Curve2d curve1)
        {
            if (curve is Line2d)
            {
                if (curve1 is Line2d)
                {
                    Line2d line = curve as Line2d;
                    Line2d line2d = curve1 as Line2d;
                    // Directions are compared by their Atan2 angle, so a line and its reverse
                    // differ by π and do not join.
                    if (line2d.Start.Similarity(line.End, 1e-10) && (Math.Abs(Math.Atan2(line2d.End.Y - line2d.Start.Y, line2d.End.X - line2d.Start.X) - Math.Atan2(line.End.Y - line.Start.Y, line.End.X - line.Start.X)) < 1e-10))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else { return false; }

            }
            else if (curve is Arc2d)
            {
                if (curve1 is Arc2d)
                {
                    Arc2d arc = curve as Arc2d;
                    Arc2d arc1 = curve1 as Arc2d;
                    // The centre tolerance is an absolute distance of 1, and the start and end
                    // angles are not compared.
                    if (arc.IsClockwise == arc1.IsClockwise && arc.Center.Similarity(arc1.Center, 1))
                    {
                        // The radii are rounded to nine decimal places before comparing, so tiny
                        // float differences still count as the same circle.
                        if (double.Parse(arc.Radius.ToString("0.000000000")) == double.Parse(arc1.Radius.ToString("0.000000000")))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Tests whether two curves coincide. Lines must match end for end in the same order;
        /// circles, rays, construction lines and ellipses need exact equality.
        /// </summary>
        public static bool JudgeSameLine(Curve2d curve, Curve2d curve1)
        {
            if (curve is Line2d)
            {
                if (curve1 is Line2d)
                {

                    Line2d line = curve as Line2d;
                    Line2d line2d = curve1 as Line2d;
                    // Reversed lines do not count as the same.
                    if (line.Start.Equals(line2d.Start) && line.End.Equals(line2d.End))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else { return false; }

            }
            else if (curve is Arc2d)
            {
                if (curve1 is Arc2d)
                {
                    Arc2d arc = curve as Arc2d;
                    Arc2d arc1 = curve1 as Arc2d;
                    // Arcs are matched by direction, centre within 1, and radius to nine decimals,
                    // as in JudgeJoinLineOrNot. Their angles are not compared, so two arcs of one
                    // circle match.
                    if (arc.IsClockwise == arc1.IsClockwise && arc.Center.Similarity(arc1.Center, 1))
                    {
                        if (double.Parse(arc.Radius.ToString("0.000000000")) == double.Parse(arc1.Radius.ToString("0.000000000")))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (curve is Polyline2d)
            {
                if(!(curve1 is Polyline2d))
                {
                    return false;
                }
                else
                {
                    var polyline = curve as Polyline2d;
                    var polyline2 = curve1 as Polyline2d;
                    // Compares segment by segment, so the second polyline must have at least as
                    // many segments as the first.
                    for (int i = 0; i < polyline.Curve2ds.Count; i++)
                    {
                        // Each pair of segments is tested by the same rules, recursively.
                        if (!JudgeSameLine(polyline.Curve2ds[i], polyline2.Curve2ds[i]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                
            }
            else if(curve is Circle2d)
            {
                if(!(curve1 is Circle2d))
                {
                    return false;
                }
                else
                {
                    var centre = curve as Circle2d;
                    var centre2 = curve1 as Circle2d;
                    // Circles need the same radius and centre, with no tolerance.
                    if(centre.Radius.Equals(centre2.Radius) && centre.Center.Equals(centre2.Center))
                    {
                        return true;
                    }
                    return false;
                }               
            }
            else if(curve is Ray2d)
            {
                if(!(curve1 is Ray2d))
                {
                    return false;
                }
                else
                {
                    var ray = curve as Ray2d;
                    var ray2 = curve1 as Ray2d;
                    if(ray.Origin.Equals(ray2.Origin) && ray.Direction.Equals(ray2.Direction))
                    {
                        return true;
                    }
                    return false;
                }
            }
            else if(curve is XLine2d)
            {
                if(!(curve1 is XLine2d))
                {
                    return false;
                }
                else
                {
                    var line1 = curve as XLine2d;
                    var line2 = curve1 as XLine2d;
                    if(line1.Origin.Equals(line2.Origin) && line1.Direction.Equals(line2.Direction))
                    {
                        return true;
                    }
                    return false;
                }
            }
            else if(curve is Ellipse2d)
            {
                if(!(curve1 is Ellipse2d))
                {
                    return false;
                }
                else
                {
                    var ellipse = curve as Ellipse2d;
                    var ellipse2 = curve1 as Ellipse2d;
                    // Ellipses must match in closed flag, centre, rotation, both radii and both
                    // angles, all exactly.
                    if(ellipse.IsClosed == ellipse2.IsClosed && ellipse.Center.Equals(ellipse2.Center))
                    {
                        if(ellipse.Rotation.Equals(ellipse2.Rotation))
                        {
                            if(ellipse.RadiusX.Equals(ellipse2.RadiusX))
                            {
                                if(ellipse.RadiusY.Equals(ellipse2.RadiusY))
                                {
                                    if(ellipse.StartAngle.Equals(ellipse2.StartAngle))
                                    {
                                        if(ellipse.EndAngle.Equals(ellipse2.EndAngle))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                        
                    }
                }
            }
            // Any other curve type, or an ellipse that differs in any field, returns false.
            return false;
        }
        #endregion
        #region 线性修剪
        /// <summary>
        /// Trims an ellipse and returns the kept pieces as Ellipse2d. trimLine receives the removed
        /// pieces.
        /// </summary>
        public List<Curve2d> BoxSelectedTrimEllipse(LcElement lc, List<Vector2> lcInter, Box2 box, List<Line2d> lines, out List<Curve2d> trimLine)
        {
            AlbeDor.Core.Elements.LcEllipse el = (AlbeDor.Core.Elements.LcEllipse)lc;
            List<Tuple<Curve2d, double, int>> tuples = new List<Tuple<Curve2d, double, int>>();
            List<Curve2d> select = new List<Curve2d>();
            List<Tuple<Curve2d, int>> curve, curve1;
            List<Curve2d> curves;
            List<int> index;
            List<Vector2> interP;
            int count;
            // curve holds the hit pieces, curve1 the unhit ones, and curves every piece in order.
            curve = FieldElements(lc, lcInter, box, lines, out curve1, out curves, out index, out interP, out count);
            List<Curve2d> trimmedLine;
            List<double> angles;
            if (curve.Count == curves.Count)
            {
                for (int i = 0; i < curves.Count; i++)
                {
                    tuples.Add(new Tuple<Curve2d, double, int>(curves[i], curves[i].Length, i));
                }
                // For a full ellipse covered entirely by the window, the longest piece is kept so
                // something remains.
                curve1.Add(new Tuple<Curve2d, int>(tuples.OrderByDescending(x => x.Item2).Select(x => x.Item1).ToList()[0] as AlbeDor.MathLib.Ellipse2d, tuples.OrderByDescending(x => x.Item2).Select(x => x.Item3).ToList()[0]));
                curve.RemoveAt(curve1.Select(x => x.Item2).ToList()[0]);
            }
            // trimmedLine holds the kept pieces. The gaps between them are collected as angle
            // pairs below.
            trimmedLine = curve1.Select(x => x.Item1).ToList();
            trimLine = curve.Select(x => x.Item1).ToList();
            angles = new List<double>();
            for (int i = 0; i < trimmedLine.Count; i++)
            {
                if (i == trimmedLine.Count - 1)
                {
                    // Angles are reduced modulo 2π before comparing, so an end at 2π matches a
                    // start at 0.
                    if ((trimmedLine[i] as AlbeDor.MathLib.Ellipse2d).EndAngle % (2 * Math.PI) != (trimmedLine[0] as AlbeDor.MathLib.Ellipse2d).StartAngle)
                    {
                        angles.Add((trimmedLine[i] as AlbeDor.MathLib.Ellipse2d).EndAngle % (2 * Math.PI));
                        angles.Add((trimmedLine[0] as AlbeDor.MathLib.Ellipse2d).StartAngle % (2 * Math.PI));
                    }
                }
                else
                {
                    if ((trimmedLine[i] as AlbeDor.MathLib.Ellipse2d).EndAngle % (2 * Math.PI) != (trimmedLine[i + 1] as AlbeDor.MathLib.Ellipse2d).StartAngle % (2 * Math.PI))
                    {
                        angles.Add((trimmedLine[i] as AlbeDor.MathLib.Ellipse2d).EndAngle % (2 * Math.PI));
                        angles.Add((trimmedLine[i + 1] as AlbeDor.MathLib.Ellipse2d).StartAngle % (2 * Math.PI));
                    }
                }

            }
            double a = 0, b = 0;
            // A zero difference modulo 2π marks a full ellipse, whose kept pieces wrap from the
            // last gap back to the first.
            if (Math.Abs(el.StartAngle - el.EndAngle) % (2 * Math.PI) == 0)
            {
                // Example: the gaps [e0, s1, e1, s2] rebuild s1→e1 and then s2→e0, wrapping to the
                // first entry, as for a circle.
                for (int i = 0; i < angles.Count - 1; i++)
                {
                    if (i != angles.Count - 2)
                    {
                        a = angles[i + 1];
                        b = angles[i + 2];
                        i = i + 1;
                    }
                    else
                    {
                        a = angles[i + 1];
                        b = angles[0];
                    }
                    // Makes the end angle follow the start angle. For example, a=5.5, b=0.5 gives
                    // b=0.5+2π≈6.78.
                    if (b < a)
                    {
                        b += 2 * Math.PI;
                    }
                    if (a < 0)
                    {
                        a += 2 * Math.PI;
                    }
                    if (b < 0)
                    {
                        b += 2 * Math.PI;
                    }
                    // Equal angles mean a full turn, not an empty arc.
                    if (b == a)
                    {
                        b += 2 * Math.PI;
                    }
                    // Each kept piece keeps the original centre, radii, direction and rotation,
                    // with new start and end angles.
                    var ellipse = new Ellipse2d(el.Center.X, el.Center.Y, el.RadiusX, el.RadiusY, a, b, el.IsClockwise, el.Rotation);
                    select.Add(ellipse);

                }
            }
            else
            {
                // For an open ellipse, the pairing depends on whether a gap starts at the
                // ellipse's own end angle, within 1e-10.
                for (int i = 0; i < angles.Count - 1; i++)
                {
                    // For an open ellipse, a gap that starts at the ellipse's own end angle pairs
                    // differently, because the ends do not join.
                    if (Math.Abs(angles[i] - (el.EndAngle % (2 * Math.PI))) < 1e-10)
                    {
                        if (i + 1 != angles.Count - 1)
                        {
                            a = angles[i + 1];
                            b = angles[i + 2];
                            i = i + 1;
                        }
                        else
                        {
                            a = angles[i + 1];
                            b = angles[0];
                        }
                    }
                    else
                    {
                        if (i + 1 == angles.Count - 1)
                        {
                            a = angles[i + 1];
                            b = angles[0];
                        }
                        else
                        {
                            a = angles[i + 1];
                            b = angles[i + 2];
                            i = i + 1;
                        }
                    }
                    if (b < a)
                    {
                        b += 2 * Math.PI;
                    }
                    if (a < 0)
                    {
                        a += 2 * Math.PI;
                    }
                    if (b < 0)
                    {
                        b += 2 * Math.PI;
                    }
                    if (b == a)
                    {
                        b += 2 * Math.PI;
                    }
                    // The kept open-ellipse piece gets the same normalised angles as in the full
                    // case.
                    var ellipse = new Ellipse2d(el.Center.X, el.Center.Y, el.RadiusX, el.RadiusY, a, b, el.IsClockwise, el.Rotation);
                    select.Add(ellipse);
                }
            }
            return select;
        }
        /// <summary>
        /// Cuts a curve into pieces between the sorted cut points. Each tuple holds a piece, its
        /// position, and the sorted point list it came from.
        /// </summary>
        public static List<Tuple<Curve2d, int, List<Vector2>>> LinesBaseOnInterPoints(Curve2d lc, List<Vector2> vectors)
        {
            Vector2 start = new Vector2();
            Vector2 end = new Vector2();
            List<Tuple<Curve2d, int, List<Vector2>>> curveAndPoints = new List<Tuple<Curve2d, int, List<Vector2>>>();
            List<Vector2> beforeBoxSelectedTrimElement = new List<Vector2>();
            List<double> iii = new List<double>();
            // Polylines skip the overall sort, because each segment sorts its own points below.
            // iii keeps the sort keys, which the full-ellipse branch uses as angles.
            if (!(lc is Polyline2d))
            {
                beforeBoxSelectedTrimElement = SortPoints(vectors, lc, out var d);
                iii = d;
            }
            List<double> bbb = new List<double>();
            Curve2d curve2d = null;
            // Each line piece joins two consecutive sorted points.
            if (lc is Line2d)
            {
                // A line with n sorted points, end points included, yields n-1 segments.
                for (int i = 0; i < beforeBoxSelectedTrimElement.Count - 1; i++)
                {
                    curveAndPoints.Add(new Tuple<Curve2d, int, List<Vector2>>(new Line2d(beforeBoxSelectedTrimElement[i], beforeBoxSelectedTrimElement[i + 1]), i, beforeBoxSelectedTrimElement));
                }
            }
            else if (lc is Circle2d)
            {
                Arc2d arc2d = new Arc2d();
                for (int i = 0; i < beforeBoxSelectedTrimElement.Count; i++)
                {
                    if (i != beforeBoxSelectedTrimElement.Count - 1)
                    {
                        arc2d = Arc2d.CreatePCE(beforeBoxSelectedTrimElement[i], (lc as Circle2d).Center, beforeBoxSelectedTrimElement[i + 1], false);
                    }
                    else
                    {
                        // On a circle, the last piece wraps from the last point back to the first,
                        // so n points give n arcs.
                        arc2d = Arc2d.CreatePCE(beforeBoxSelectedTrimElement[i], (lc as Circle2d).Center, beforeBoxSelectedTrimElement[0], false);
                    }
                    curveAndPoints.Add(new Tuple<Curve2d, int, List<Vector2>>(arc2d, i, beforeBoxSelectedTrimElement));
                }
            }
            else if (lc is Arc2d)
            {
                // An arc does not wrap, so n points give n-1 pieces.
                for (int i = 0; i < beforeBoxSelectedTrimElement.Count - 1; i++)
                {
                    Arc2d arc2d = new Arc2d();
                    // Each arc piece runs from one sorted point to the next, around the arc's
                    // centre.
                    arc2d = Arc2d.CreatePCE(beforeBoxSelectedTrimElement[i], (lc as Arc2d).Center, beforeBoxSelectedTrimElement[i + 1], false);
                    curveAndPoints.Add(new Tuple<Curve2d, int, List<Vector2>>(arc2d, i, beforeBoxSelectedTrimElement));
                }
            }
            else if (lc is Polyline2d)
            {
                var polyLine = lc as Polyline2d;
                if (polyLine != null)
                {
                    // For each segment, the crossings with every other segment are gathered first,
                    // and then the points lying on this segment are sorted.
                    for (int i = 0; i < polyLine.Curve2ds.Count; i++)
                    {
                        curve2d = polyLine.Curve2ds[i];
                        start = curve2d.GetPoints().FirstOrDefault();
                        end = curve2d.GetPoints().LastOrDefault();
                        for (int j = 0; j < polyLine.Curve2ds.Count; j++)
                        {
                            Curve2d curveAfter = polyLine.Curve2ds[j];
                            if (j != i)
                            {
                                // Where polyline segments cross each other, the crossings are
                                // added as extra cut points. These points are appended to the
                                // caller's list.
                                var inter = Intersect2d.CurveWithCurve(curve2d, curveAfter);
                                if (inter != null)
                                {
                                    foreach (var p in inter)
                                    {

                                        // A crossing at this segment's own start or end is
                                        // skipped, as is any point already in the list.
                                        if (p != null && !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !vectors.Contains(p) && !Object.Equals(start, p) && !Object.Equals(end, p))
                                        {
                                            vectors.Add(p);
                                        }
                                    }
                                }
                            }

                        }
                        var beforeBoxSelectedTrimElementNotNull = new List<Tuple<Vector2, double>>();
                        foreach (var vector in vectors)
                        {
                            if (curve2d is Line2d)
                            {
                                // A point counts as lying on a segment within 1e-4, and the
                                // segment's own end points are excluded.
                                if ((curve2d as Line2d).IsPointOn(vector, 1e-4) && !Object.Equals(start, vector) && !Object.Equals(end, vector))
                                {
                                    // Points on a line segment are ordered by their distance from
                                    // its start.
                                    beforeBoxSelectedTrimElementNotNull.Add(new Tuple<Vector2, double>(vector, Vector2.Distance(vector, (curve2d as Line2d).Start)));
                                }
                            }
                            else if (curve2d is Arc2d)
                            {
                                if ((curve2d as Arc2d).IsPointOn(vector, 1e-4) && !Object.Equals(start, vector) && !Object.Equals(end, vector))
                                {
                                    // Points on an arc segment are ordered by their dot product
                                    // with the start-to-end chord. This is a projection, not an
                                    // arc length.
                                    double x1, y1, x2, y2, dotProduct;
                                    x1 = end.X - start.X;
                                    y1 = end.Y - start.Y;
                                    x2 = vector.X - start.X;
                                    y2 = vector.Y - start.Y;
                                    dotProduct = x1 * x2 + y1 * y2;
                                    beforeBoxSelectedTrimElementNotNull.Add(new Tuple<Vector2, double>(vector, dotProduct));
                                }
                            }
                        }
                        // The points on the segment, sorted by their keys, without its own ends.
                        var v = beforeBoxSelectedTrimElementNotNull.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();
                        // The segment's end points are re-added only when they are themselves cut
                        // points. The first and last pieces therefore start at a cut only when one
                        // exists there.
                        if (vectors.Contains(start))
                        {
                            v.Insert(0, start);
                        }
                        if (vectors.Contains(end))
                        {
                            v.Add(end);
                        }
                        // Unlike the other curve kinds, each polyline tuple carries its own point
                        // list.
                        curveAndPoints.Add(new Tuple<Curve2d, int, List<Vector2>>(curve2d, i, v));
                    }
                }
            }
            else if (lc is Ellipse2d)
            {
                // A full ellipse is split using the angle keys from SortPoints. Each piece runs to
                // the next angle, and the last wraps to the first.
                if (Math.Abs(((Ellipse2d)lc).StartAngle - ((Ellipse2d)lc).EndAngle) % (2 * Math.PI) == 0)
                {
                    // Example: a full ellipse with keys 0.5 and 4 gives the pieces 0.5→4 and
                    // 4→0.5+2π.
                    for (int i = 0; i < iii.Count; i++)
                    {
                        Ellipse2d ellipse = new Ellipse2d();
                        ellipse.Center = ((Ellipse2d)lc).Center;
                        ellipse.Rotation = ((Ellipse2d)lc).Rotation;
                        ellipse.RadiusX = ((Ellipse2d)lc).RadiusX;
                        ellipse.RadiusY = ((Ellipse2d)lc).RadiusY;
                        double xs = iii[i];
                        double sds = 0;
                        if (i != iii.Count - 1)
                        {
                            sds = iii[i + 1];

                        }
                        else
                        {
                            sds = iii[0];
                        }
                        // An equal or smaller end angle is pushed one turn forward, so every piece
                        // has a positive sweep.
                        if (sds < xs || sds == xs)
                        {
                            sds = sds + 2 * Math.PI;
                        }
                        ellipse.StartAngle = xs;
                        ellipse.EndAngle = sds;
                        curveAndPoints.Add(new Tuple<Curve2d, int, List<Vector2>>(ellipse, i, beforeBoxSelectedTrimElement));
                    }
                }
                else
                {
                    // For an open ellipse, the sorted points, ends included, are turned into
                    // angles, and each pair of consecutive angles bounds one piece.
                    for (int i = 0; i < beforeBoxSelectedTrimElement.Count; i++)
                    {
                        double angle = (beforeBoxSelectedTrimElement[i] - ((Ellipse2d)lc).Center).Angle();
                        // The angle is taken relative to the ellipse rotation and normalised into
                        // [0,2π). For example, −0.5 with rotation 0 becomes 2π−0.5≈5.78.
                        angle = ((angle - ((Ellipse2d)lc).Rotation) + 2 * Math.PI) % (2 * Math.PI);
                        bbb.Add(angle);
                    }
                    for (int i = 0; i < bbb.Count - 1; i++)
                    {
                        Ellipse2d ellipse = new Ellipse2d();
                        ellipse.Center = ((Ellipse2d)lc).Center;
                        ellipse.Rotation = ((Ellipse2d)lc).Rotation;
                        ellipse.RadiusX = ((Ellipse2d)lc).RadiusX;
                        ellipse.RadiusY = ((Ellipse2d)lc).RadiusY;
                        double xs = bbb[i];
                        double sds = bbb[i + 1];
                        if (sds < xs || sds == xs)
                        {
                            sds = sds + 2 * Math.PI;
                        }
                        ellipse.StartAngle = xs;
                        ellipse.EndAngle = sds;
                        curveAndPoints.Add(new Tuple<Curve2d, int, List<Vector2>>(ellipse, i, beforeBoxSelectedTrimElement));
                    }
                }
            }
            return curveAndPoints;
        }
        /// <summary>
        /// Orders a copy of the cut points along the curve and returns them, with afterDouble
        /// receiving the matching keys. For lines, arcs, open ellipses and polylines, the curve's
        /// own ends are removed from the copy and re-added, so each appears once. Example: the line
        /// (0,0)–(10,0) with cuts (7,0) and (3,0) yields (0,0), (3,0), (7,0), (10,0) with keys 0,
        /// 3, 7, 10.
        /// </summary>
        public static List<Vector2> SortPoints(List<Vector2> beforePoints, Curve2d lc, out List<double> afterDouble)
        {
            List<Tuple<Vector2, double>> tuples = new List<Tuple<Vector2, double>>();
            var beforeBoxSelectdTrimElement = new List<Vector2>();
            afterDouble = new List<double>();
            List<Vector2> vector2s = new List<Vector2>();
            // The points are copied into a new list, so removing ends below leaves the caller's
            // list unchanged.
            foreach (var c in beforePoints)
            {
                vector2s.Add(c);
            }
            if (lc is Line2d)
            {
                Line2d line2d = (Line2d)lc;
                for (int i = 0; i < vector2s.Count; i++)
                {
                    if (vector2s[i] == line2d.Start || vector2s[i] == line2d.End)
                    {
                        vector2s.Remove(vector2s[i]);
                        i--;
                    }
                }
                vector2s.Add(line2d.Start);
                vector2s.Add(line2d.End);
                for (int i = 0; i < vector2s.Count; i++)
                {
                    // Line points are keyed by their distance from Start. The end points are
                    // removed first and then re-added, so each appears exactly once.
                    tuples.Add(new Tuple<Vector2, double>(vector2s[i], Vector2.Distance(line2d.Start, vector2s[i])));
                }

            }
            else if (lc is Circle2d)
            {
                for (int i = 0; i < vector2s.Count; i++)
                {
                    // Circle points are keyed by their polar angle in degrees, in [0,360),
                    // measured from the positive X axis around the centre.
                    tuples.Add(new Tuple<Vector2, double>(vector2s[i], (Math.Atan2(vector2s[i].Y - (lc as Circle2d).Center.Y, vector2s[i].X - (lc as Circle2d).Center.X) * 180 / Math.PI + 360) % 360));
                }

            }
            else if (lc is Arc2d)
            {
                Arc2d arc2d = (Arc2d)lc;
                for (int i = 0; i < vector2s.Count; i++)
                {
                    if (vector2s[i] == arc2d.Startp || vector2s[i] == arc2d.Endp)
                    {
                        vector2s.Remove(vector2s[i]);
                        i--;
                    }
                }
                // Arc ends are removed and re-added in the same way as line ends.
                vector2s.Add(arc2d.Startp);
                vector2s.Add(arc2d.Endp);
                foreach (var v in vector2s)
                {
                    // Arc points are keyed by the length of the arc from the start point to that
                    // point.
                    Arc2d arc = Arc2d.CreatePCE(arc2d.Startp, arc2d.Center, v, false);
                    tuples.Add(new Tuple<Vector2, double>(v, arc.Length));
                }
            }
            else if (lc is Ellipse2d)
            {
                Ellipse2d ellipse2D = (Ellipse2d)lc;
                // Open ellipse: the ends are removed and re-added, and each point gets an
                // approximate length measured from the starting angle.
                if (Math.Abs(((Ellipse2d)lc).StartAngle - ((Ellipse2d)lc).EndAngle) % (2 * Math.PI) != 0)
                {
                    double b = 0, c = 0, angle = 0;
                    // Measuring starts from the end angle on clockwise ellipses and from the start
                    // angle otherwise, so points sort along the drawing direction.
                    var tans = ellipse2D.IsClockwise ? ellipse2D.EndAngle : ellipse2D.StartAngle;
                    tans = tans % (2 * Math.PI);
                    for (int i = 0; i < vector2s.Count; i++)
                    {
                        if (vector2s[i] == Ellipse2d.GetEllipseSP(ellipse2D) || vector2s[i] == Ellipse2d.GetEllipseEP(ellipse2D))
                        {
                            vector2s.Remove(vector2s[i]);
                            i--;
                        }

                    }
                    vector2s.Add(Ellipse2d.GetEllipseSP(ellipse2D));
                    vector2s.Add(Ellipse2d.GetEllipseEP(ellipse2D));
                    foreach (var v in vector2s)
                    {
                        double a = (((v - ((Ellipse2d)lc).Center).Angle() - ((Ellipse2d)lc).Rotation) + 2 * Math.PI) % (2 * Math.PI);
                        // A point within 1e-10 of the starting angle is snapped to it, so the
                        // start sorts first instead of jumping a full turn ahead.
                        if (Math.Abs(a - tans) < 1e-10)
                        {
                            a = tans;
                        }
                        else if (a < tans)
                        {
                            // Angles behind the starting angle are moved forward one turn, so
                            // every key is measured in the same direction.
                            a = a + 2 * Math.PI;
                        }
                        // b is the larger radius and c the smaller, whichever axis each lies on.
                        if (ellipse2D.RadiusX < ellipse2D.RadiusY)
                        {
                            b = ellipse2D.RadiusY;
                            c = ellipse2D.RadiusX;
                        }
                        else
                        {
                            b = ellipse2D.RadiusX;
                            c = ellipse2D.RadiusY;
                        }
                        // This is an approximate arc length used only as a sort key. For b=2 and
                        // c=1, a full turn gives 2π·1+4·1≈10.28, and half a turn gives ≈5.14.
                        double d = (2 * Math.PI * c + 4 * (b - c)) * (a - tans) / (2 * Math.PI);
                        tuples.Add(new Tuple<Vector2, double>(v, d));
                    }
                }
                else
                {
                    // Full ellipse: no ends are added, and the key is the angle in radians
                    // relative to the rotation, in [0,2π).
                    for (int i = 0; i < vector2s.Count; i++)
                    {
                        var angle = (((vector2s[i] - ((Ellipse2d)lc).Center).Angle() - ((Ellipse2d)lc).Rotation) + 2 * Math.PI) % (2 * Math.PI);
                        tuples.Add(new Tuple<Vector2, double>(vector2s[i], angle));
                    }
                }
            }
            else if (lc is Polyline2d)
            {
                Polyline2d polyline2d = (Polyline2d)lc;
                for (int i = 0; i < vector2s.Count; i++)
                {
                    // Polyline ends are matched with Similarity, not exact equality.
                    if (vector2s[i].Similarity(LcPolyLine.GetStart((polyline2d.Curve2ds.First()))) || vector2s[i].Similarity(LcPolyLine.GetEnd((polyline2d.Curve2ds.Last()))))
                    {
                        vector2s.Remove(vector2s[i]);
                        i--;
                    }

                }
                vector2s.Add(LcPolyLine.GetStart((polyline2d.Curve2ds.First())));
                vector2s.Add(LcPolyLine.GetEnd((polyline2d.Curve2ds.Last())));
                for (int i = 0; i < vector2s.Count; i++)
                {
                    // Polyline points keep their list position as the key, so the two end points,
                    // appended last, sort after the intersection points.
                    tuples.Add(new Tuple<Vector2, double>(vector2s[i], i));
                }
            }
            // OrderBy is stable, so points with equal keys keep the order in which they were
            // added.
            var afterVector2s = tuples.OrderBy(x => x.Item2).Select(x => x.Item1).ToList();
            // These keys run parallel to the returned points. For a full ellipse they are the
            // angles that LinesBaseOnInterPoints uses to split it.
            afterDouble = tuples.OrderBy(x => x.Item2).Select(x => x.Item2).ToList();
            return afterVector2s;

        }
        /// <summary>
        /// Splits the element at its cut points and sorts the pieces into those hit by the fence or
        /// window and those that are not. The results depend on the shared `cmdName`.
        /// </summary>
        public static List<Tuple<Curve2d, int>> FieldElements(LcElement lc, List<Vector2> lcInter, Box2 box, List<Line2d> lines, out List<Tuple<Curve2d, int>> notSelectElements, out List<Curve2d> curves, out List<int> index, out List<Vector2> interP, out int count)
        {
            // count stays zero in fence mode. Only the window branch counts hit pieces.
            count = 0;

            // For polylines, this call can append self-crossings to lcInter.
            var jsxd = LinesBaseOnInterPoints(lc.GetCurve(), lcInter);
            curves = jsxd.Select(x => x.Item1).ToList();
            index = jsxd.Select(x => x.Item2).ToList();
            // All pieces share one sorted point list, so the first tuple's list is taken. This
            // requires at least one piece.
            interP = jsxd.Select(x => x.Item3).ToList()[0];
            List<Tuple<Curve2d, int>> selectElements = new List<Tuple<Curve2d, int>>();
            notSelectElements = new List<Tuple<Curve2d, int>>();
            for (int i = 0; i < curves.Count; i++)
            {
                if (cmdName == "F")
                {
                    // In fence mode, a piece is selected as soon as any fence segment crosses it.
                    // It is marked unselected only after the last fence segment has been tested.
                    for (int k = 0; k < lines.Count; k++)
                    {
                        Curve2d select = null;
                        Curve2d notSelect = null;
                        if (Intersect2d.LineWithCurve(lines[k], curves[i]) != null && Intersect2d.LineWithCurve(lines[k], curves[i]).Count != 0)
                        {
                            select = curves[i];
                            selectElements.Add(new Tuple<Curve2d, int>(select, index[i]));
                            break;
                        }
                        else
                        {
                            notSelect = curves[i];
                            // A piece that misses every fence segment is listed as unhit only
                            // after the last segment has been tested.
                            if (k == lines.Count - 1 && notSelect != null)
                            {
                                notSelectElements.Add(new Tuple<Curve2d, int>(notSelect, index[i]));
                            }
                            continue;
                        }
                    }
                }
                else
                {
                    // In window mode, `count` is the number of pieces touching the box polygon.
                    // The line trim picks its case from this number.
                    if (Intersect2d.PolygonWithCurve(box.ToPolygon().Points, curves[i]) != null)
                    {
                        count = count + 1;
                        selectElements.Add(new Tuple<Curve2d, int>(curves[i], index[i]));
                    }
                    else
                    {
                        notSelectElements.Add(new Tuple<Curve2d, int>(curves[i], index[i]));
                    }
                }

            }

            // Returns the hit pieces with their indices. notSelectElements holds the rest, in
            // piece order.
            return selectElements;
        }
        #endregion
        #region 撤销
        /// <summary>
        /// Undoes the last trim by removing the pieces it added and restoring the originals. Does
        /// nothing when there is nothing to undo.
        /// </summary>
        private void UndoStack()
        {
            if (afterTrimEles.Count != 0)
            {
                // The last entries of both stacks belong to the same trim.
                List<LcElement> afterTrimEle2 = afterTrimEles.Last();
                List<LcElement> beforTrimEle = beforeTrimEles.Last();
                // The added pieces are removed before the originals come back. The cutting-edge
                // list is not changed here, so originals taken out of it by SelectElementSET stay
                // out after the undo.
                vportRt.ActiveElementSet.RemoveElements(afterTrimEle2);
                afterTrimEles.RemoveAt(afterTrimEles.Count - 1);
                vportRt.ActiveElementSet.AddElements(beforTrimEle);
                beforeTrimEles.RemoveAt(beforeTrimEles.Count - 1);
            }
        }
        #endregion
    }
}
