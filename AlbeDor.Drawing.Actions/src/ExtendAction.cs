/*
 * Runs the EXTEND drawing command, which lengthens lines, rays, arcs, open ellipses, polylines and
 * components built on a straight base line until they meet boundary objects. ExecCreate collects
 * the boundaries, either picked or taken from the filtered preselection. It then collects either
 * the objects to extend or a fence of points, and finishes with CreateExtend, which edits the
 * geometry. While input is pending the viewport calls DrawTrans, which repeats the same search on
 * every frame but only draws the would-be extensions in gray. Both routes use GetInterPoints,
 * which calls FindingIntersectionPoints for each boundary and candidate pair; in pick mode the
 * CreatExtension overloads then store their targets in fields shared across the class. In pick
 * mode the end nearer the cursor moves, while in fence mode the side is judged from the hits and
 * the fence crossings themselves.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using Vector2 = AlbeDor.MathLib.Vector2;
using Vector3 = AlbeDor.MathLib.Vector3;
using AlbeDor.Core;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Interactive EXTEND command. Boundaries come either from picking or from a fence polyline
    /// (option F). The shared fields pointsS, pointsE and intersectionPoint1/2 carry results from
    /// the CreatExtension overloads to the code that applies or previews them, so the call must
    /// come first.
    /// </summary>
    class ExtendAction : ViewPortRtAction, ITransformDrawer
    {
        public static string CommandName = "EXTEND";
        /// <summary>
        /// Holds one creation method whose four steps ExecCreate reads by index. Step 0 prompts for
        /// boundaries, step 1 for the objects to extend or an option, step 2 for the first fence
        /// point and step 3 for each further fence point. Reordering the steps changes which prompt
        /// each stage of the command shows, and a shorter array would make those index reads throw.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new[]
        {
            new LcCreateMethod()
            {
                Name = "EX",
                Description = "EXTEND",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name="Step0", Options="EXTEND 选择对象或<全部选择>:"},
                    new LcCreateStep(){ Name="Step1", Options="EXTEND [栏选(F)窗交(C)投影(P)边(E)]:"},
                    new LcCreateStep(){ Name="Step2", Options="EXTEND 制定第一个栏选点或拾取/拖动光标："},
                    new LcCreateStep(){ Name="Step3", Options="EXTEND 指定下一个栏选点或 [放弃(U)]："},
                }
            }
        };
        #region 输入器
        /// <summary>
        /// Recreated at the start of every ExecCreate, so each run starts with a fresh inputer. The
        /// same instance serves both the boundary prompt and the object prompt, one after the
        /// other.
        /// </summary>
        private ElementSetInputer ElementInputers { get; set; }
        private CmdTextInputer CmdTextInputer { get; set; }
        #endregion

        public ExtendAction() : base() { }
        /// <summary>
        /// Target point for the start side of whichever element is being processed. The
        /// CreatExtension overloads and the inline fence code write it, and CreateExtend and
        /// DrawTrans read it right afterwards. Because it lives on the instance, its value only
        /// means something directly after the call or block that filled it for the current element.
        /// The fence loops and the polyline and ray overloads set it to null before filling it.
        /// </summary>
        private Vector2 intersectionPoint1;
        /// <summary>
        /// Target point for the end side, filled and read the same way as intersectionPoint1. The
        /// ray overload never writes it, since a ray only ever moves its start.
        /// </summary>
        private Vector2 intersectionPoint2;
        /// <summary>
        /// Used both to read fence points and, through InputP, as the cursor position.
        /// CreateExtend, DrawTrans, IsCloseToSP and the CreatExtension overloads all compare
        /// element ends against that one point. This is what keeps the preview and the committed
        /// change on the same end of each element.
        /// </summary>
        private PointInputer PointInputer;
        /// <summary>
        /// Boundary objects. The first prompt fills it; when boundaries come from the preselection,
        /// DrawTrans and CreateExtend rebuild it instead. GetInterPoints also appends exploded
        /// polyline pieces to it while it runs and takes them out again before returning.
        /// </summary>
        private List<LcElement> firstselectedElements = new List<LcElement>();
        /// <summary>
        /// Objects to extend in pick mode, built once from the second prompt's result with
        /// duplicates removed. Fence mode never reads it.
        /// </summary>
        private List<LcElement> secondselectedElements = new List<LcElement>();
        /// <summary>
        /// Filtered preselection: curves, plus DirectComponents whose base curve is a Line2d.
        /// Whenever result0.ValueX is null, this list supplies the boundaries, minus any element
        /// that is being extended in the same pass.
        /// </summary>
        private List<LcElement> totalSelectedElements = new List<LcElement>();

        /// <summary>
        /// Pairs each object to extend with the boundary hits found for it, in the shape
        /// GetInterPoints returns. Only CreateExtend stores into this field, while DrawTrans keeps
        /// its results in locals. Inside the fence block of CreateExtend a local of the same name
        /// hides this field, so there the bare name means fence crossings and this.elementAndPoints
        /// means boundary hits.
        /// </summary>
        private List<Tuple<LcElement, List<Vector2>>> elementAndPoints = new List<Tuple<LcElement, List<Vector2>>>();

        /// <summary>
        /// Hit list of the candidate GetInterPoints is currently working on. Each candidate gets a
        /// new list, so once the call returns this field refers to the last candidate's list.
        /// </summary>
        public List<Vector2> pointsSss = new List<Vector2>();
        /// <summary>
        /// Hits lying nearer the start of the current element; pointsE below holds those nearer its
        /// end. The line, arc, ellipse and polyline CreatExtension overloads replace both with new
        /// lists on entry, and the fence code does the same per pair. They therefore only describe
        /// the element handled most recently.
        /// </summary>
        public List<Vector2> pointsS = new List<Vector2>();
        public List<Vector2> pointsE = new List<Vector2>();
        private Vector2 moveendPoint;

        public ExtendAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令 ：EX");
        }
       /// <summary>
       /// Result of the boundary prompt. A null ValueX is read in CreateExtend and DrawTrans as the
       /// sign that no boundaries were picked, which switches both of them to using
       /// totalSelectedElements as the boundary source.
       /// </summary>
       InputResult result0=new InputResult();
        /// <summary>
        /// Static, so one value is shared by every ExtendAction instance. "F" makes CreateExtend
        /// and DrawTrans take their fence branches. The object prompt sets it to a space each time
        /// it is shown, and cancelling at a next-point prompt clears it.
        /// </summary>
        private static string cmdName;
        /// <summary>
        /// Command flow: choose boundaries (or use the preselection), then choose the objects to
        /// extend or switch to fence mode, then apply. It registers itself as the transform drawer
        /// so the viewport calls DrawTrans for the live preview.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            currExcuteName = "Extend";
            StartAction();

            result0 = new InputResult();
            var curMethod = CreateMethods[0];
            // Both lists are recreated so that boundaries and preselection from an earlier run of
            // this same instance are not carried into this one. secondselectedElements is
            // recreated later, just before it is filled.
            firstselectedElements = new List<LcElement>();
            totalSelectedElements = new List<LcElement>();
            ElementInputers = new ElementSetInputer(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);
            PointInputer = new PointInputer(docEditor);
                //预选择part
                if (docRt.Action.SelectedElements.Count >= 1)
            {
                // 过滤
                var filteredList = docRt.Action.SelectedElements.Where(n => n is LcCurve2d || (n is DirectComponent && ((DirectComponent)n).BaseCurve is Line2d)).ToList();
                // Only curves and components on a straight base line are kept from the
                // preselection. If none of the selected objects qualify, the boundary prompt is
                // shown just as when nothing was preselected, and the selection is left as it is.
                if (filteredList.Count>0)
                {
                    totalSelectedElements.AddRange(filteredList);
                    // An empty option marks the preselected path. result0.ValueX stays null, and
                    // later code uses that to fall back to totalSelectedElements.
                    result0.Option = "" ;
                    // The selection is cleared only after its objects were copied into
                    // totalSelectedElements, which from here on is the only record of them.
                    docRt.Action.ClearSelects();
                }else
                {
                    // The prompt repeats until something is picked or an option is entered. A null
                    // or cancelled result ends the command.
                    do
                    {
                        // Each pass reads step 0 again and puts dynamic input back into its plain
                        // state before prompting, so every repeat of the prompt starts the same
                        // way.
                        var firstStep = curMethod.Steps[0];
                        ElementInputers.InputSystem.DynamicInput.SetInputUnState();
                        result0 = await ElementInputers.Execute(firstStep.Options);
                        moveendPoint= ElementInputers.InputP;
                        // A cancel flagged by the inputer returns at once, while a null or
                        // cancelled result also calls EndAction before returning. In both cases
                        // Cancel is called without await.
                        if (ElementInputers.isCancelled)
                        {
#pragma warning disable CS4014
                            Cancel(); 
#pragma warning restore CS4014
                            return;
                        }
                        if (result0 == null || result0.IsCancelled)
                        {
#pragma warning disable CS4014
                            Cancel();
#pragma warning restore CS4014
                            EndAction();
                            return;
                        }
                        // ValueX is cast without a null check. A result carrying only an option
                        // must leave it as an empty or null-safe sequence.
                        firstselectedElements.AddRange((IEnumerable<LcElement>)result0.ValueX);

                    } while (firstselectedElements.Count <= 0 && result0.Option == null);
                }
            }else
            {
                // Without any preselection the boundaries must be picked here. The loop ends once
                // something is picked or any option, even an empty one, is entered, so the
                // boundary list can still be empty when the object prompt starts. result0.ValueX
                // then holds whatever the inputer returned, and that value decides whether the
                // preselection fallback applies later.
                do
                {
                    var firstStep = curMethod.Steps[0];
                    ElementInputers.InputSystem.DynamicInput.SetInputUnState();
                    result0 = await ElementInputers.Execute(firstStep.Options);
                    moveendPoint = ElementInputers.InputP;
                    if (ElementInputers.isCancelled)
                    {
#pragma warning disable CS4014
                        Cancel();
#pragma warning restore CS4014
                        return;
                    }
                    if (result0 == null || result0.IsCancelled)
                    {
#pragma warning disable CS4014
                        Cancel();
#pragma warning restore CS4014
                        EndAction();
                        return;
                    }
                    firstselectedElements.AddRange((IEnumerable<LcElement>)result0.ValueX);

                } while (firstselectedElements.Count <= 0 && result0.Option == null);
            }

            // Declared outside the loop because pick mode reads result1.ValueX again after the
            // fence branch has been skipped.
            InputResult result1 = null;
            // The loop repeats while a crossing window selects nothing. An empty or space option
            // ends the command, and F switches to fence input.
            while (true)
            {
                // The preview drawer is registered before every object prompt, so DrawTrans runs
                // while the user hovers or types. The space assigned next keeps DrawTrans on its
                // pick-mode branch until F is chosen.
                vportRt.SetTransformDrawer(this);
                cmdName = " ";
                var secondStep = curMethod.Steps[1];
                ElementInputers.InputSystem.DynamicInput.SetInputUnState();
                result1 = await ElementInputers.Execute(secondStep.Options);
                if (ElementInputers.isCancelled)
                {
#pragma warning disable CS4014
                    Cancel();
#pragma warning restore CS4014
                    return;
                }
                if (result1 == null || result1.IsCancelled)
                {
#pragma warning disable CS4014
                    Cancel();
#pragma warning restore CS4014
                    EndAction();
                    return;
                }
                // ValueX is assumed to be a List<LcElement> here. Any other type becomes null
                // through the as-cast, and Count would then throw.
                if (result1.ValueX != null && (result1.ValueX as List<LcElement>).Count != 0)
                {
                    // A non-empty pick ends the loop. The same list is read again from
                    // result1.ValueX after the fence branch.
                    break;
                }
                else
                {
                    // Options other than an empty entry, a space or F pass both tests without
                    // effect, and the prompt is simply shown again.
                    if (result1.Option != null)
                    {
                        // An empty entry or a space ends the command here with nothing changed.
                        if (result1.Option == ""||result1.Option==" ")
                        {
                            EndAction();
                            return;
                        }else if (result1.Option.ToUpper()=="F")
                        {
                            // Fence mode is switched on before any point exists, so DrawTrans
                            // takes the fence branch with an empty FieldSP and draws nothing until
                            // the first point is given.
                            cmdName = "F";
                            // A fresh list, so no fence points from an earlier run are kept.
                            FieldSP= new List<Vector2>();
                            break;
                        }
                    }else
                    {
                        // No objects and no option means a crossing window caught nothing. The
                        // message is written and the prompt repeats.
                        commandCtrl.WriteInfo("窗交窗口中未包括任何对象。");
                    }
                }
            }

            // Fence mode collects points until an empty entry. The extension is applied only if at
            // least two points, one fence segment, were given.
            if (cmdName == "F")
            {
                // From here on only PointInputer prompts, and its InputP is also what DrawTrans
                // uses as the moving end of the fence.
                var thirdStep = curMethod.Steps[2];
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                InputResult result = await PointInputer.Execute(thirdStep.Options, false);
                if (PointInputer.isCancelled)
                {
#pragma warning disable CS4014
                    Cancel(); 
#pragma warning restore CS4014
                    return;
                }
                // If the first point input returns no point and a non-empty option, the code
                // continues to the next-point prompt with an empty fence.
                if (result.ValueX == null)
                {
                    // An empty entry at the first fence prompt ends the command with nothing
                    // changed.
                    if (result.Option == "")
                    {
                        EndAction();
                        return;
                    }
                }
                else
                {
                    FieldSP.Add(result.ValueX as Vector2);
                }
                // Each accepted point is appended to FieldSP, which DrawTrans reads on every
                // frame, so the preview gains a fixed fence segment with every point.
                while (true)
                {
                    var fourthStep = curMethod.Steps[3];
                    PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    InputResult result2 = await PointInputer.Execute(fourthStep.Options, false);
                    if (PointInputer.isCancelled)
                    {
#pragma warning disable CS4014
                        Cancel(); 
#pragma warning restore CS4014
                        // cmdName is cleared on cancel, so any later DrawTrans call takes the
                        // pick-mode branch instead of the fence branch.
                        cmdName = "";
                        return;
                    }
                    if (result2.ValueX == null)
                    {
                        // Pressing Enter with fewer than two points ends the command without
                        // extending anything.
                        if ((result2.Option == "" || result2.Option == " ") && FieldSP.Count >= 2)
                        {
                            CreateExtend();
                        }
                        // Any other entry without a point, such as the U option, also leaves the
                        // loop here without extending anything.
                        break;
                    }
                    else
                    {
                        FieldSP.Add(result2.ValueX as Vector2);
                    }
                }
                // Fence mode always ends here, so the pick-mode code below never runs after a
                // fence.
                EndAction();
                return;
            }

             //边
            secondselectedElements = new List<LcElement>();
            List<LcElement> tmpsecondselectedElements = new List<LcElement>();
            // Duplicates in the picked set are collapsed, so each object is extended only once.
            tmpsecondselectedElements.AddRange((IEnumerable<LcElement>)result1.ValueX);
            foreach (var activeElement in tmpsecondselectedElements)
            {
                if (!secondselectedElements.Contains(activeElement))
                {
                    secondselectedElements.Add(activeElement);
                }
            }
             // Applies the extension, then removes the preview drawer before ending.
             CreateExtend();
            vportRt.SetTransformDrawer(null);
            EndAction();
        }
        /// <summary>
        /// Fence vertices in input order. It stays null until F is chosen, and both CreateExtend
        /// and DrawTrans test it for null before use.
        /// </summary>
        List<Vector2> FieldSP;
        protected void DetachEvents()
        {
        }
        /// <summary>
        /// Commits the extension. In fence mode every element crossed by the fence segments is
        /// extended. Otherwise the picked objects are extended toward the cursor end. Geometry is
        /// changed through SetProps or direct angle assignment.
        /// </summary>
        public void CreateExtend()
        {
            // The cursor position from the point inputer decides which end is extended.
            // PointInputer must already exist, which ExecCreate ensures.
            var moveendP= PointInputer.InputP;
            // Fence mode needs at least two points, which make one segment. With fewer points
            // CreateExtend changes nothing in fence mode.
            if (cmdName == "F")
            {
                // 记录每一次栏选的点
                if (FieldSP!=null && FieldSP.Count>=2)
                {
                    // Without explicit boundaries, the list starts empty. It is filled from the
                    // preselection further down.
                    if (result0.ValueX == null)
                    {
                        firstselectedElements =new List<LcElement>();
                    }
                    List<Line2d> lines = new List<Line2d>();
                    List<LcElement> allinterselectedElements = new List<LcElement>();
                    // This local hides the field of the same name until the end of this block. It
                    // records every fence crossing, one entry per element and segment.
                    List<Tuple<LcElement, List<Vector2>>> elementAndPoints = new List<Tuple<LcElement, List<Vector2>>>();

                    // 对于每个线段，找到与之相交的 LcElement 对象，并将该线段和找到对象添加到列表中
                    for (int i = 0; i < FieldSP.Count - 1; i++)
                    {
                        // Consecutive fence points form one segment each, so n points give n-1
                        // segments; three points give two.
                        Line2d line = new Line2d(FieldSP[i], FieldSP[i + 1]);
                        // The first segment requires a non-empty crossing list, later segments
                        // only a non-null one, so on those an element with an empty list is still
                        // recorded. An element crossed by several segments is recorded once for
                        // each.
                        if (i==0)
                        {
                            // Every element of the active set is tested against the segment.
                            // Elements already in the boundary list are skipped, so a boundary
                            // never becomes an object to extend.
                            foreach (var element in vportRt.ActiveElementSet.Elements)
                            {
                                if (Intersect2d.LineWithCurve(line, element.GetCurve())!=null)
                                {
                                    if (!firstselectedElements.Contains(element) && Intersect2d.LineWithCurve(line, element.GetCurve()).Count()!=0)
                                    {
                                        var points =Intersect2d.LineWithCurve(line, element.GetCurve());
                                        var lines1=Tuple.Create(element, points);
                                        elementAndPoints.Add(lines1);
                                        allinterselectedElements.Add(element);
                                        lines.Add(line);
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var element in vportRt.ActiveElementSet.Elements)
                            {
                                if (Intersect2d.LineWithCurve(line, element.GetCurve()) != null)
                                {
                                    if (!firstselectedElements.Contains(element))
                                    {
                                        var points = Intersect2d.LineWithCurve(line, element.GetCurve());
                                        var lines1 = Tuple.Create(element, points);
                                        elementAndPoints.Add(lines1);
                                        allinterselectedElements.Add(element);
                                        lines.Add(line);
                                    }
                                }
                            }
                        }
                    }
                    // Crossed elements are taken out of the boundary list, so an element is never
                    // both extended and used as its own boundary.
                    if (elementAndPoints != null && elementAndPoints.Count > 0)
                    {
                        List<LcElement> tmpfirstselectedElements = new List<LcElement>();
                        // With no explicit boundaries, the preselection becomes the boundary list
                        // only once the fence has crossed something.
                        if (result0.ValueX == null)
                        {
                            firstselectedElements.AddRange(totalSelectedElements);
                        }
                        foreach (var item in elementAndPoints)
                        {
                            // Crossed elements were filtered out of the boundary list when they
                            // were recorded, so this Remove only affects preselected objects added
                            // just above. Remove drops the first occurrence only, and an element
                            // still listed after that stays a boundary and is not extended. The
                            // crossed elements collected here become the candidates passed to
                            // GetInterPoints, where the cursor decides which polyline end is
                            // considered.
                            firstselectedElements.Remove(item.Item1);
                            if (!firstselectedElements.Contains(item.Item1))
                            {
                                tmpfirstselectedElements.Add(item.Item1);
                            }
                        }
                        // 获取线段与元素交点的信息
                        this.elementAndPoints = GetInterPoints(firstselectedElements, tmpfirstselectedElements, moveendP);
                    }
                    // If the fence crossed nothing, the field was not reassigned above. It then
                    // still holds the pairs from any earlier assignment, or the empty list it
                    // starts with.
                    if (this.elementAndPoints != null)
                    {
                        foreach (var pair in this.elementAndPoints)
                        {
                            if (pair != null)
                            {
                                List<Vector2> pointsss = new List<Vector2>();
                                // All per-element results are cleared before each pair, so targets
                                // left by the previous element cannot be applied to this one.
                                intersectionPoint1 = null;
                                intersectionPoint2 = null;
                                pointsS = new List<Vector2>();
                                pointsE = new List<Vector2>();
                                // Fence mode handles lines, rays, arcs and open ellipses. Crossed
                                // objects of other types match none of these branches and stay as
                                // they are.
                                if (pair.Item1 is LcLine)
                                {
                                    LcLine midLine = pair.Item1 as LcLine;
                                    // Hits are only sorted when the line has any. With none, both
                                    // targets stay null and the line is left unchanged.
                                    if (pair.Item2.Count > 0)
                                    {
                                        foreach (var item in pair.Item2)
                                        {
                                            if (pair!= null)
                                            {
                                                // Hits on the existing line are skipped. The rest
                                                // are split by which end they are nearer, and the
                                                // nearest beyond each end is chosen.
                                                if (!Line2d.IsPointOn(midLine.Start, midLine.End, item, 0.001))
                                                {
                                                    pointsss.Add(item);
                                                }
                                            }
                                        }
                                        foreach (var item in pointsss)
                                        {
                                            // Example: for a line from (0,0) to (10,0) with
                                            // remaining hits (-3,0), (-8,0) and (14,0), the first
                                            // two are nearer the start and go to pointsS, and
                                            // (14,0) goes to pointsE. A hit exactly halfway goes
                                            // to pointsE because the comparison is strict.
                                            double first = Vector2.Distance(item, midLine.Start);
                                            double second = Vector2.Distance(item, midLine.End);
                                            if (first < second)
                                            {
                                                pointsS.Add(item);
                                            }
                                            else
                                            {
                                                pointsE.Add(item);
                                            }
                                        }
                                    }
                                    if (pointsS !=null && pointsS.Count != 0)
                                    {
                                        // The start target is the pointsS hit nearest the start.
                                        // In the example (-3,0) at distance 3 beats (-8,0) at
                                        // distance 8, so the line stops at the first boundary
                                        // beyond its start.
                                        double dis = Vector2.Distance(pointsS[0], midLine.Start);
                                        intersectionPoint1 = pointsS[0];
                                        foreach (var item in pointsS)
                                        {
                                            var dis1 = Vector2.Distance(item, midLine.Start);
                                            if (dis1 < dis)
                                            { dis = dis1; intersectionPoint1 = item; }
                                        }
                                    }
                                    if (pointsE != null && pointsE.Count != 0)
                                    {
                                        // Likewise, the end target is the pointsE hit nearest the
                                        // end, (14,0) in the example.
                                        double dis = Vector2.Distance(pointsE[0], midLine.End);
                                        intersectionPoint2 = pointsE[0];
                                        foreach (var item in pointsE)
                                        {
                                            var dis1 = Vector2.Distance(item, midLine.End);
                                            if (dis1 < dis)
                                            { dis = dis1; intersectionPoint2 = item; }
                                        }
                                    }
                                    // Every hit sets the end it lies nearer to. If both sides have
                                    // hits, both ends of the line are extended.
                                    foreach (var item in pair.Item2)
                                    {
                                        double distanceToLineStart = Vector2.Distance(item, midLine.Start);
                                        double distanceToLineEnd = Vector2.Distance(item, midLine.End);
                                        if (distanceToLineStart < distanceToLineEnd)
                                        {
                                            if (intersectionPoint1 != null)
                                            {
                                                // The numeric keys passed to SetProps are used as
                                                // they stand, and the end each one updates follows
                                                // from the side chosen here.
                                                midLine.SetProps((LcLine.PN_Start, intersectionPoint1));
                                            }
                                        }
                                        else
                                        {
                                            if (intersectionPoint2 != null)
                                            {
                                                midLine.SetProps((LcLine.PN_End, intersectionPoint2));
                                            }
                                        }
                                    }
                                }
                                else if (pair.Item1 is LcRay)
                                {
                                    LcRay midRay = pair.Item1 as LcRay;
                                    if (pair.Item2.Count > 0)
                                    {
                                        foreach (var item in pair.Item2)
                                        {
                                            if (pair != null)
                                            {
                                                // Hits that Ray.IsPointOn accepts within 0.001 are
                                                // dropped, and the start point moves to the nearest
                                                // remaining hit.
                                                if (!midRay.Ray.IsPointOn(item, 0.001))
                                                {
                                                    pointsss.Add(item);
                                                }
                                            }
                                        }
                                    }
                                    // With no hit left off the ray, the ray is left unchanged.
                                    if (pointsss.Count > 0)
                                    {
                                        double dis = Vector2.Distance(pointsss[0], midRay.StartPoint);
                                        intersectionPoint1 = pointsss[0];
                                        foreach (var p in pointsss)
                                        {
                                            double dis1 = Vector2.Distance(p, midRay.StartPoint);
                                            if (dis1 < dis)
                                            { dis = dis1; intersectionPoint1 = p; }
                                        }
                                        // A ray extends only from its start point, toward the
                                        // nearest hit not already on it.
                                        midRay.SetProps((LcRay.PN_Start, intersectionPoint1));
                                        continue;
                                    }
                                }
                                else if (pair.Item1 is LcArc)
                                {
                                    LcArc midarc = pair.Item1 as LcArc;

                                    if (pair.Item2.Count > 0)
                                    {
                                        foreach (var item in pair.Item2)
                                        {
                                            // Hits already on the arc within 0.001 are dropped.
                                            // For an arc candidate the hits come from its full
                                            // circle, so the remaining ones lie on that circle
                                            // outside the arc.
                                            if (!midarc.Arc.IsPointOn(item, 0.001))
                                            {
                                                pointsss.Add(item);
                                            }
                                        }
                                        foreach (var item in pointsss)
                                        {
                                            // With one hit, that point serves as the target for
                                            // both ends of the arc.
                                            if (pointsss.Count == 1)
                                            {
                                                pointsS.Add(item);
                                                pointsE.Add(item);
                                            }
                                            else
                                            {
                                                // With two or more hits, each goes to the end it is
                                                // nearer by straight-line distance. With exactly
                                                // one, the branch above puts it in both lists.
                                                double dis1 = Vector2.Distance(item, midarc.Startp);
                                                double dis2 = Vector2.Distance(item, midarc.Endp);
                                                if (dis1 < dis2)
                                                {
                                                    pointsS.Add(item);
                                                }
                                                else
                                                {
                                                    pointsE.Add(item);
                                                }
                                            }
                                        }
                                    }
                                    if (pointsS != null && pointsS.Count!=0)
                                    {
                                        // Each target is the hit nearest its end, as for lines.
                                        // With a single hit both targets are that same point.
                                        double dis1 = Vector2.Distance(pointsS[0], midarc.Startp);
                                        intersectionPoint1 = pointsS[0];
                                        foreach (var item in pointsS)
                                        {
                                            double dis2 = Vector2.Distance(item, midarc.Startp);
                                            if (dis2 < dis1)
                                            { dis1 = dis2; intersectionPoint1 = item; }
                                        }
                                    }
                                    if (pointsE != null && pointsE.Count != 0)
                                    {
                                        double dis1 = Vector2.Distance(pointsE[0], midarc.Endp);
                                        intersectionPoint2 = pointsE[0];
                                        foreach (var item in pointsE)
                                        {
                                            double dis2 = Vector2.Distance(item, midarc.Endp);
                                            if (dis2 < dis1)
                                            { dis1 = dis2; intersectionPoint2 = item; }
                                        }
                                    }
                                    // This loop walks the fence crossings of this arc, not the
                                    // boundary hits, so the side is judged by where the fence
                                    // crossed it. An arc listed once per crossing segment runs the
                                    // assignment again for each listing.
                                    foreach (var item in elementAndPoints)
                                    {
                                        if (item.Item1 == pair.Item1)
                                        {
                                            foreach (var item1 in item.Item2)
                                            {

                                                // The side of the hit is judged by the line through
                                                // the centre and the arc midpoint. A hit on the same
                                                // side as the start point moves the start, and one
                                                // on the other side moves the end.
                                                if (GeoUtil.PointLocationWithLine(midarc.Midp, midarc.Center, midarc.Startp) == GeoUtil.PointLocationWithLine(midarc.Midp, midarc.Center, item1))
                                                {
                                                    if (intersectionPoint1 != null)
                                                    {
                                                        midarc.SetProps((10134, intersectionPoint1));
                                                    }
                                                }
                                                else
                                                {
                                                    if (intersectionPoint2 != null)
                                                    {
                                                        midarc.SetProps((10135, intersectionPoint2));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    continue;
                                }
                                else if (pair.Item1 is LcEllipse)
                                {
                                    // Closed ellipses are skipped, so a full ellipse is never
                                    // extended by the fence.
                                    LcEllipse midellipse = pair.Item1 as LcEllipse;
                                    if (!midellipse.Ellipse.IsClosed)
                                    {
                                        Vector2 startp = new Vector2();
                                        Vector2 endp = new Vector2();
                                        if (pair.Item2.Count > 0)
                                        {
                                            foreach (var item in pair.Item2)
                                            {
                                                if (!Ellipse2d.IsPointOnEllipse2d(item, midellipse.Ellipse, 0.001))
                                                {
                                                    pointsss.Add(item);
                                                }
                                            }
                                            foreach (var item in pointsss)
                                            {
                                                // The end points depend only on the ellipse but are
                                                // read inside the per-hit loop. The values left
                                                // after the loop are what the side tests below
                                                // compare against, and they are the default vector
                                                // when no hit remained.
                                                startp = Ellipse2d.GetEllipseSP(midellipse.Ellipse);
                                                endp = Ellipse2d.GetEllipseEP(midellipse.Ellipse);
                                                double dis1 = Vector2.Distance(item, startp);
                                                double dis2 = Vector2.Distance(item, endp);

                                                if (dis1 < dis2)
                                                {
                                                    pointsS.Add(item);
                                                }
                                                else
                                                {
                                                    pointsE.Add(item);
                                                }
                                            }
                                        }
                                        // Targets are chosen as for arcs: the remaining hit
                                        // nearest each end point.
                                        if (pointsS != null && pointsS.Count != 0)
                                        {
                                            double dis1 = Vector2.Distance(pointsS[0], startp);
                                            intersectionPoint1 = pointsS[0];
                                            foreach (var item in pointsS)
                                            {
                                                double dis2 = Vector2.Distance(item, startp);
                                                if (dis2 < dis1)
                                                { dis1 = dis2; intersectionPoint1 = item; }
                                            }
                                        }
                                        if (pointsE != null && pointsE.Count != 0)
                                        {
                                            double dis1 = Vector2.Distance(pointsE[0], endp);
                                            intersectionPoint2 = pointsE[0];
                                            foreach (var item in pointsE)
                                            {
                                                double dis2 = Vector2.Distance(item, endp);
                                                if (dis2 < dis1)
                                                { dis1 = dis2; intersectionPoint2 = item; }
                                            }
                                        }
                                        // As with arcs, the fence crossings of this ellipse choose
                                        // the side, here by which end point each crossing is
                                        // nearer. A tie goes to the end side.
                                        foreach (var item in elementAndPoints)
                                        {
                                            if (item.Item1 == pair.Item1)
                                            {
                                                foreach (var item1 in item.Item2)
                                                {
                                                    if (Vector2.Distance(item1, startp) < Vector2.Distance(item1, endp))
                                                    {
                                                        if (intersectionPoint1 != null)
                                                        {
                                                            // The angle is measured relative to the ellipse
                                                            // rotation and folded into [0, 2π) by adding 2π
                                                            // before the modulo. For example, a point angle of
                                                            // 0.5 with rotation 1.0 gives 5.78 (2π - 0.5).
                                                            midellipse.StartAngle = ((intersectionPoint1 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (intersectionPoint2 != null)
                                                        {
                                                            // Same folding as the start angle. Example: a point
                                                            // angle of 2.0 with rotation 0.5 gives (2.0 - 0.5 +
                                                            // 2π) mod 2π = 1.5.
                                                            midellipse.EndAngle = ((intersectionPoint2 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // 边
                if (secondselectedElements != null)
                {

                    this.elementAndPoints = new List<Tuple<LcElement, List<Vector2>>>();
                    // Without explicit boundaries, every preselected object that is not itself
                    // being extended serves as a boundary.
                    if (result0.ValueX == null)
                    {
                        // 获取 selectedElements 中不在 curveElements 中的元素，并将它们存储一个新的List
                        var notInCurveElements = totalSelectedElements.Where(x => !secondselectedElements.Contains(x)).ToList();

                        // 将不在 curveElements 中的元素添加到 firstselectedElements 中
                        foreach (var element in notInCurveElements.ToList())
                        {
                            // firstselectedElements is not cleared first, so it may already hold
                            // boundaries set by DrawTrans in a pick-mode frame. Those stay, and
                            // the remaining preselected objects are merged in without duplicates.
                            if (!firstselectedElements.Contains(element))
                            {
                                firstselectedElements.Add(element);
                            }
                        }
                    }
                    // GetInterPoints appends exploded polyline pieces to firstselectedElements
                    // while it runs and removes them before returning, so afterwards the boundary
                    // list is back to its prior content.
                    this.elementAndPoints = GetInterPoints(firstselectedElements, secondselectedElements, moveendP);

                }
                if (elementAndPoints != null)
                {
                    // Each pair is handled on its own. The shared targets are refreshed by the
                    // CreatExtension call in each branch before they are read.
                    foreach (var pair in elementAndPoints)
                    {
                        if (pair != null)
                        {
                            if (pair.Item1 is LcLine)
                            {
                                LcLine line = pair.Item1 as LcLine;
                                // CreatExtension must run first because it fills pointsS, pointsE
                                // and the intersection fields read below.
                                CreatExtension(line, pair.Item2);// 靠近起点
                                // Example: for a line from (0,0) to (10,0) and the cursor at
                                // (2,1), the start is about 2.24 away and the end about 8.06, so
                                // the start moves to intersectionPoint1. A tie in distance moves
                                // the end.
                                double distanceToLineStart = Vector2.Distance(moveendP, line.Start);
                                double distanceToLineEnd = Vector2.Distance(moveendP, line.End);
                                if (distanceToLineStart < distanceToLineEnd)
                                {
                                    // The Count check runs before the null check, so the null test
                                    // never protects the access.
                                    if (pointsS.Count != 0 && pointsS != null)
                                    {
                                        line.SetProps((LcLine.PN_Start, intersectionPoint1));
                                    }
                                }
                                else
                                {
                                    if (pointsE.Count != 0 && pointsE != null)
                                    {
                                        line.SetProps((LcLine.PN_End, intersectionPoint2));
                                    }
                                }
                            }
                            else if (pair.Item1 is LcArc)
                            {
                                LcArc midarc = pair.Item1 as LcArc;
                                CreatExtension(midarc, pair.Item2);
                                // As for lines, the straight-line distance from the cursor to the
                                // arc's end points picks the end, and a tie picks the end side.
                                double distanceToLineStart = Vector2.Distance(moveendP, midarc.Startp);
                                double distanceToLineEnd = Vector2.Distance(moveendP, midarc.Endp);
                                if (distanceToLineStart < distanceToLineEnd)
                                {
                                    if (pointsS.Count != 0 && pointsS != null)
                                    {
                                        midarc.SetProps((10134, intersectionPoint1));
                                    }
                                }
                                else
                                {
                                    if (pointsE.Count != 0 && pointsE != null)
                                    {
                                        midarc.SetProps((10135, intersectionPoint2));
                                    }
                                }
                            }
                            else if (pair.Item1 is LcRay)
                            {
                                LcRay midRay = pair.Item1 as LcRay;
                                // The ray overload clears intersectionPoint1 first, so a ray with
                                // no usable hit is left unchanged.
                                CreatExtension(midRay, pair.Item2);
                                if (intersectionPoint1 != null)
                                {
                                    midRay.SetProps((LcRay.PN_Start, intersectionPoint1));
                                }
                            }
                            else if (pair.Item1 is LcEllipse)
                            {
                                LcEllipse midellipse = pair.Item1 as LcEllipse;
                                // Closed ellipses are not extended in pick mode either.
                                if (!midellipse.Ellipse.IsClosed)
                                {
                                    CreatExtension(midellipse, pair.Item2);
                                    // The end points are read after CreatExtension, from the
                                    // ellipse's current angles, and are compared with the cursor
                                    // to choose the angle to replace.
                                    Vector2 startp = Ellipse2d.GetEllipseSP(midellipse.Ellipse);
                                    Vector2 endp = Ellipse2d.GetEllipseEP(midellipse.Ellipse);
                                    double distanceStartp = Vector2.Distance(moveendP, startp);
                                    double distanceEndp = Vector2.Distance(moveendP, endp);
                                    if (distanceStartp < distanceEndp)
                                    {
                                        if (pointsS.Count != 0 && pointsS != null)
                                        {
                                            midellipse.StartAngle = ((intersectionPoint1 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI);

                                        }
                                    }
                                    else
                                    {
                                        if (pointsE.Count != 0 && pointsE != null)
                                        {
                                            midellipse.EndAngle = ((intersectionPoint2 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI);
                                        }
                                    }
                                }

                            }
                            else if (pair.Item1 is LcPolyLine)
                            {
                                LcPolyLine lcPolyLine = pair.Item1 as LcPolyLine;
                                CreatExtension(lcPolyLine, pair.Item2);
                                // Only the segment at the end nearer the cursor is replaced. index
                                // stays 0 for the start side.
                                var isSp = IsCloseToSP(lcPolyLine, moveendP);
                                Vector2 tmppoints = new Vector2();
                                var index = 0;
                                Curve2d cure2d = null;
                                if (isSp)
                                {
                                    // Only Line2d and Arc2d end segments are handled. For any
                                    // other type cure2d stays null and nothing is written back to
                                    // the polyline.
                                    if (lcPolyLine.Curve2ds[0].Type == Curve2dType.Line2d)
                                    {
                                        if (intersectionPoint1 != null)
                                        {
                                            var line = lcPolyLine.Curve2ds[0] as Line2d;
                                            // The offset from the segment's current end to the
                                            // target is added to that end in ResetExtendLine.
                                            tmppoints = intersectionPoint1.Clone().Sub(line.Start);


                                            // Example: a first segment from (0,0) to (10,0) with
                                            // target (-4,0) gives an offset of (-4,0). Adding it
                                            // moves the start to (-4,0), while the segment end
                                            // stays at (10,0).
                                            cure2d = ResetExtendLine(0, lcPolyLine, tmppoints, isStart: true);
                                        }
                                    }
                                    else if (lcPolyLine.Curve2ds[0].Type == Curve2dType.Arc2d)
                                    {
                                        if (intersectionPoint1 != null)
                                        {
                                            var arc = lcPolyLine.Curve2ds[0] as Arc2d;
                                            // The offset is taken from the arc's Startp, so once
                                            // ResetExtendArc adds it the start lands exactly on
                                            // the target.
                                            tmppoints = intersectionPoint1.Clone().Sub(arc.Startp);


                                            cure2d = ResetExtendArc(0, lcPolyLine, tmppoints, isStart: true);
                                        }
                                    }
                                }
                                else
                                {
                                    // index is set to the last segment before the type tests, so
                                    // the write-back below replaces that segment.
                                    index = lcPolyLine.Curve2ds.Count - 1;
                                    if (lcPolyLine.Curve2ds.Last().Type == Curve2dType.Line2d)
                                    {
                                        if (intersectionPoint2 != null)
                                        {
                                            // Example: a last segment ending at (10,0) with target
                                            // (15,0) gives an offset of (5,0), which moves the end
                                            // to (15,0).
                                            tmppoints = intersectionPoint2.Clone().Sub((lcPolyLine.Curve2ds.Last() as Line2d).End);


                                            cure2d = ResetExtendLine(lcPolyLine.Curve2ds.Count - 1, lcPolyLine, tmppoints, isEnd: true);
                                        }
                                    }
                                    else if (lcPolyLine.Curve2ds.Last().Type == Curve2dType.Arc2d)
                                    {
                                        if (intersectionPoint2 != null)
                                        {
                                            var arc = lcPolyLine.Curve2ds.Last() as Arc2d;
                                            tmppoints = intersectionPoint2.Clone().Sub(arc.Endp);
                                            cure2d = ResetExtendArc(index, lcPolyLine, tmppoints, isEnd: true);
                                        }
                                    }
                                }
                                if (cure2d != null)
                                {
                                    // Writes the new segment back only if one was produced,
                                    // meaning an intersection existed on the chosen side.
                                    lcPolyLine.Curve2ds.SetLcItem(index, cure2d);
                                }

                            }
                            else if (pair.Item1 is DirectComponent)
                            {
                                DirectComponent dimLine = pair.Item1 as DirectComponent;
                                if (dimLine != null)
                                {
                                    // Only a straight base curve can be extended here. Otherwise
                                    // the component is left untouched.
                                    Line2d baseCurve = dimLine.BaseCurve as Line2d;
                                    if (baseCurve != null)
                                    {
                                        // The base line is copied into a temporary LcLine so the
                                        // line logic can compute the new ends. The component gets
                                        // the result through SetProps.
                                        LcLine line = new LcLine(baseCurve.Start.Clone(),baseCurve.End.Clone());

                                        // The temporary line's ends are clones, so the calculation
                                        // and the SetProps calls below act on that line only. The
                                        // component itself changes through the single SetProps on
                                        // its base curve.
                                        CreatExtension(line, pair.Item2);// 靠近起点
                                        double distanceToLineStart = Vector2.Distance(moveendP, line.Start);
                                        double distanceToLineEnd = Vector2.Distance(moveendP, line.End);
                                        if (distanceToLineStart < distanceToLineEnd)
                                        {
                                            if (pointsS.Count != 0 && pointsS != null)
                                            {
                                                line.SetProps((LcLine.PN_Start, intersectionPoint1));
                                            }
                                        }
                                        else
                                        {
                                            if (pointsE.Count != 0 && pointsE != null)
                                            {
                                                line.SetProps((LcLine.PN_End, intersectionPoint2));
                                            }
                                        }
                                        // line.Curve is read after the SetProps calls above, so
                                        // the component receives the base line with its new end.
                                        dimLine.SetProps((DirectComponent.PN_BaseCurve, line.Curve));
                                        // After the base curve changes, the cached 3D nodes of the
                                        // boundary elements are marked dirty and their caches
                                        // reset so the model is redrawn.
                                        dimLine.OnBatchInsertAfter();
                                        firstselectedElements.ForEach((n) =>
                                        {
                                            var nds = docRt.Document.Model3dSpace.GetEleNodes(n);
                                            foreach (ModelNode nd in nds)
                                            {
                                                nd.DirtyType = DirtyType.Change;
                                                nd.Component.ResetCache();
                                            }
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Preview drawn on every cursor move. It repeats the selection and intersection logic of
        /// CreateExtend but only draws the extended parts in gray and never changes the elements.
        /// It always returns null.
        /// </summary>
        public virtual Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            // The fence branch rebuilds everything from FieldSP and the cursor on each call. Apart
            // from drawing, its only lasting effects are on firstselectedElements and the shared
            // target fields.
            if (cmdName == "F")
            {
                // With no explicit boundaries each frame starts from an empty boundary list. The
                // preselection is added back below only if the fence crosses something.
                if (result0.ValueX == null)
                {
                    firstselectedElements = new List<LcElement>();
                }
                // In fence mode the cursor acts as a moving last fence point. The rubber-band
                // segment from the last fixed point to the cursor counts for intersections too.
                Vector2 moveendP = PointInputer.InputP;
                if (FieldSP != null)
                {
                    // With one fixed point only the rubber band is drawn; with more, every fixed
                    // segment and then the rubber band. With no point yet, nothing is drawn and no
                    // intersections are computed.
                    if (FieldSP.Count == 1)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, FieldSP[0], moveendP);
                    }
                    if (FieldSP.Count > 1)
                    {
                        for (int j = 0; j < FieldSP.Count-1; j++)
                        {
                            canvas.DrawLine(Constants.AuxOrangePaint, FieldSP[j], FieldSP[j+1]);
                        }
                        canvas.DrawLine(Constants.AuxOrangePaint, FieldSP[FieldSP.Count-1], moveendP);
                    }
                    if (FieldSP.Count >= 1)
                    {
                        // With one fixed point the segment loop below does not run, and only the
                        // rubber-band segment can find crossings.
                        List<Line2d> lines = new List<Line2d>();
                        List<LcElement> allinterselectedElements = new List<LcElement>();
                        List<Tuple<LcElement, List<Vector2>>> elementAndPoints = new List<Tuple<LcElement, List<Vector2>>>();

                        // 对于每个线段，找到与之相交的 LcElement 对象，并将该线段和找到对象添加到列表中
                        for (var i = 0; i < FieldSP.Count - 1; i++)
                        {
                            Line2d line = new Line2d(FieldSP[i], FieldSP[i + 1]);
                            if (i == 0)
                            {
                                foreach (var element in vportRt.ActiveElementSet.Elements)
                                {
                                    if (Intersect2d.LineWithCurve(line, element.GetCurve()) != null)
                                    {
                                        if (!firstselectedElements.Contains(element) && Intersect2d.LineWithCurve(line, element.GetCurve()).Count() != 0)
                                        {
                                            var points = Intersect2d.LineWithCurve(line, element.GetCurve());
                                            var lines1 = Tuple.Create(element, points);
                                            elementAndPoints.Add(lines1);
                                            allinterselectedElements.Add(element);
                                            lines.Add(line);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (var element in vportRt.ActiveElementSet.Elements)
                                {
                                    if (Intersect2d.LineWithCurve(line, element.GetCurve()) != null)
                                    {
                                        if (!firstselectedElements.Contains(element))
                                        {
                                            var points = Intersect2d.LineWithCurve(line, element.GetCurve());
                                            var lines1 = Tuple.Create(element, points);
                                            elementAndPoints.Add(lines1);
                                            allinterselectedElements.Add(element);
                                            lines.Add(line);
                                        }
                                    }
                                }
                            }
                        }
                        // The segment to the cursor is tested as well, so elements it crosses are
                        // previewed before the point is fixed.
                        Line2d line2d = new Line2d(FieldSP.Last(), moveendP);
                        foreach (var element in vportRt.ActiveElementSet.Elements)
                        {
                            if (Intersect2d.LineWithCurve(line2d, element.GetCurve()) != null)
                            {
                                if (!firstselectedElements.Contains(element) && Intersect2d.LineWithCurve(line2d, element.GetCurve()).Count() != 0)
                                {
                                    var points = Intersect2d.LineWithCurve(line2d, element.GetCurve());
                                    var lines1 = Tuple.Create(element, points);
                                    elementAndPoints.Add(lines1);
                                    allinterselectedElements.Add(element);
                                    lines.Add(line2d);
                                }
                            }
                        }
                        // 获取线段与元素交点的信息
                        List<LcElement> tmpfirstselectedElements = new List<LcElement>();
                        if (elementAndPoints != null && elementAndPoints.Count > 0)
                        {
                            // Same boundary adjustment as in CreateExtend. Because the list was
                            // reset at the top of this frame under the same condition, the
                            // preselection is not added twice over successive frames. Crossings
                            // were recorded only for non-boundaries, so the Remove below only
                            // affects the preselected objects just added.
                            if (result0.ValueX == null)
                            {
                                firstselectedElements.AddRange(totalSelectedElements);
                            }
                            foreach (var item in elementAndPoints)
                            {
                                firstselectedElements.Remove(item.Item1);
                                if (!firstselectedElements.Contains(item.Item1))
                                {
                                    tmpfirstselectedElements.Add(item.Item1);
                                }
                            }
                        }
                        // Called even when nothing is crossed. It then gets an empty candidate
                        // list and draws nothing.
                        var elementAndPoints1 = GetInterPoints(firstselectedElements, tmpfirstselectedElements, moveendP);
                        // Each pair starts with cleared lists and targets, so nothing from the
                        // previous element or frame is drawn.
                        foreach (var pair in elementAndPoints1)
                        {
                            List<Vector2> pointss = new List<Vector2>();
                            intersectionPoint1 = null;
                            intersectionPoint2 = null;
                            pointsS = new List<Vector2>();
                            pointsE = new List<Vector2>();
                            if (pair.Item1 is LcLine)
                            {
                                LcLine midLine = pair.Item1 as LcLine;
                                if (pair.Item2.Count > 0)
                                {
                                    foreach (var item in pair.Item2)
                                    {
                                        if (pair != null)
                                        {
                                            if (!Line2d.IsPointOn(midLine.Start, midLine.End, item, 0.001))
                                            {
                                                pointss.Add(item);
                                            }
                                        }
                                    }
                                    foreach (var item in pointss)
                                    {
                                        double first = Vector2.Distance(item, midLine.Start);
                                        double second = Vector2.Distance(item, midLine.End);
                                        if (first < second)
                                        {
                                            pointsS.Add(item);
                                        }
                                        else
                                        {
                                            pointsE.Add(item);
                                        }
                                    }
                                }
                            if (pointsS != null && pointsS.Count != 0)
                            {
                                double dis = Vector2.Distance(pointsS[0], midLine.Start);
                                intersectionPoint1 = pointsS[0];
                                foreach (var item in pointsS)
                                {
                                    var dis1 = Vector2.Distance(item, midLine.Start);
                                    if (dis1 < dis)
                                    { dis = dis1; intersectionPoint1 = item; }
                                }
                            }
                            if (pointsE != null && pointsE.Count != 0)
                            {
                                double dis = Vector2.Distance(pointsE[0], midLine.End);
                                intersectionPoint2 = pointsE[0];
                                foreach (var item in pointsE)
                                {
                                    var dis1 = Vector2.Distance(item, midLine.End);
                                    if (dis1 < dis)
                                    { dis = dis1; intersectionPoint2 = item; }
                                }
                            }
                            foreach (var item in pair.Item2)
                            {
                                double distanceToLineStart = Vector2.Distance(item, midLine.Start);
                                double distanceToLineEnd = Vector2.Distance(item, midLine.End);
                                if (distanceToLineStart < distanceToLineEnd)
                                {
                                    if (intersectionPoint1 != null)
                                    {
                                        // Only the added piece, from the target to the current
                                        // end, is drawn in gray. The existing line is not redrawn.
                                        canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint1, midLine.Start);
                                    }
                                }
                                else
                                {
                                    if (intersectionPoint2 != null)
                                    {
                                        canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint2, midLine.End);
                                    }
                                }
                            }
                            }
                            else if (pair.Item1 is LcRay)
                            {
                                LcRay midRay = pair.Item1 as LcRay;
                                if (pair.Item2.Count > 0)
                                {
                                    foreach (var item in pair.Item2)
                                    {
                                        if (pair != null)
                                        {
                                            if (!midRay.Ray.IsPointOn(item, 0.001))
                                            {
                                                pointss.Add(item);
                                            }
                                        }
                                    }
                                }
                                if (pointss.Count > 0)
                                {
                                    double dis = Vector2.Distance(pointss[0], midRay.StartPoint);
                                    intersectionPoint1 = pointss[0];
                                    foreach (var p in pointss)
                                    {
                                        double dis1 = Vector2.Distance(p, midRay.StartPoint);
                                        if (dis1 < dis)
                                        { dis = dis1; intersectionPoint1 = p; }
                                    }
                                    // The gray piece runs from the nearest hit to the ray's start
                                    // point, which is the part the committed change would add.
                                    canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint1, midRay.StartPoint);
                                    continue;
                                }
                            }
                            else if (pair.Item1 is LcArc)
                            {
                                LcArc midarc = pair.Item1 as LcArc;
                                // arc starts as a blank Arc2d with IsClockwise false and is
                                // replaced only when CreatePCE runs below.
                                Arc2d arc = new Arc2d();
                                arc.IsClockwise = false;
                                pointsS = new List<Vector2>();
                                pointsE = new List<Vector2>();
                                if (pair.Item2.Count > 0)
                                {
                                    foreach (var item in pair.Item2)
                                    {
                                        if (!midarc.Arc.IsPointOn(item, 0.001))
                                        {
                                            pointss.Add(item);
                                        }
                                    }
                                    foreach (var item in pointss)
                                    {
                                        if (pointss.Count == 1)
                                        {
                                            pointsS.Add(item);
                                            pointsE.Add(item);
                                        }
                                        else
                                        {
                                            double dis1 = Vector2.Distance(item, midarc.Startp);
                                            double dis2 = Vector2.Distance(item, midarc.Endp);
                                            if (dis1 < dis2)
                                            {
                                                pointsS.Add(item);
                                            }
                                            else
                                            {
                                                pointsE.Add(item);
                                            }
                                        }
                                    }
                                }
                                if (pointsS != null && pointsS.Count!=0)
                                {
                                    double dis1 = Vector2.Distance(pointsS[0], midarc.Startp);
                                    intersectionPoint1 = pointsS[0];
                                    foreach (var item in pointsS)
                                    {
                                        double dis2 = Vector2.Distance(item, midarc.Startp);
                                        if (dis2 < dis1)
                                        { dis1 = dis2; intersectionPoint1 = item; }
                                    }
                                }
                                if (pointsE != null && pointsE.Count != 0)
                                {
                                    double dis1 = Vector2.Distance(pointsE[0], midarc.Endp);
                                    intersectionPoint2 = pointsE[0];
                                    foreach (var item in pointsE)
                                    {
                                        double dis2 = Vector2.Distance(item, midarc.Endp);
                                        if (dis2 < dis1)
                                        { dis1 = dis2; intersectionPoint2 = item; }
                                    }
                                }
                                // Walks this arc's fence crossings, the rubber-band one included,
                                // to choose which end to preview.
                                foreach (var item in elementAndPoints)
                                {
                                    if (item.Item1 == pair.Item1)
                                    {
                                        // With fewer than two hits, only the end on the hit's side
                                        // is previewed. With two or more, both ends move to the
                                        // intersection points.
                                        if (item.Item2.Count < 2)
                                        {
                                            foreach (var item1 in item.Item2)
                                            {
                                                if (GeoUtil.PointLocationWithLine(midarc.Midp, midarc.Center, midarc.Startp) == GeoUtil.PointLocationWithLine(midarc.Midp, midarc.Center, item1))
                                                {
                                                    // The preview arc takes the start target as its
                                                    // start and keeps the old end, built from point,
                                                    // centre and end.
                                                    if (intersectionPoint1 != null)
                                                        arc = Arc2d.CreatePCE(intersectionPoint1, midarc.Center, midarc.Endp, false);
                                                }
                                                else
                                                {
                                                    if (intersectionPoint2 != null)
                                                        arc = Arc2d.CreatePCE(midarc.Startp, midarc.Center, intersectionPoint2, false);
                                                }
                                            }
                                        }
                                    else if (pair.Item2.Count >= 2 && intersectionPoint1 != null && intersectionPoint2 != null)
                                        {
                                            arc = Arc2d.CreatePCE(intersectionPoint1, midarc.Center, intersectionPoint2, false);
                                        }
                                        // An arc that was never set up by CreatePCE keeps a null
                                        // centre and is not drawn.
                                        if (arc.Center != null)
                                        {
                                            canvas.DrawArc(Constants.AuxGrayPaint , arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise);
                                        }
                                    }
                                }
                                continue;
                            }
                            else if (pair.Item1 is LcEllipse)
                            {
                                LcEllipse midellipse = pair.Item1 as LcEllipse;
                                // Only open ellipses get a preview, matching the commit.
                                if (!midellipse.Ellipse.IsClosed)
                                {
                                    Vector2 startp = new Vector2();
                                    Vector2 endp = new Vector2();
                                    if (pair.Item2.Count > 0)
                                    {
                                        foreach (var item in pair.Item2)
                                        {
                                            if (!Ellipse2d.IsPointOnEllipse2d(item, midellipse.Ellipse, 0.001))
                                            {
                                                pointss.Add(item);
                                            }
                                        }
                                        foreach (var item in pointss)
                                        {
                                            startp = Ellipse2d.GetEllipseSP(midellipse.Ellipse);
                                            endp = Ellipse2d.GetEllipseEP(midellipse.Ellipse);
                                            double dis1 = Vector2.Distance(item, startp);
                                            double dis2 = Vector2.Distance(item, endp);

                                            if (dis1 < dis2)
                                            {
                                                pointsS.Add(item);
                                            }
                                            else
                                            {
                                                pointsE.Add(item);
                                            }
                                        }
                                    }
                                // Targets are chosen as in the commit: the remaining hit nearest
                                // each ellipse end point.
                                if (pointsS != null && pointsS.Count != 0)
                                {
                                    double dis1 = Vector2.Distance(pointsS[0], startp);
                                    intersectionPoint1 = pointsS[0];
                                    foreach (var item in pointsS)
                                    {
                                        double dis2 = Vector2.Distance(item, startp);
                                        if (dis2 < dis1)
                                        { dis1 = dis2; intersectionPoint1 = item; }
                                    }
                                }
                                if (pointsE != null && pointsE.Count != 0)
                                {
                                    double dis1 = Vector2.Distance(pointsE[0], endp);
                                    intersectionPoint2 = pointsE[0];
                                    foreach (var item in pointsE)
                                    {
                                        double dis2 = Vector2.Distance(item, endp);
                                        if (dis2 < dis1)
                                        { dis1 = dis2; intersectionPoint2 = item; }
                                    }
                                }
                                foreach (var item in elementAndPoints)
                                {
                                    if (item.Item1 == pair.Item1)
                                    {
                                        foreach (var item1 in item.Item2)
                                        {
                                            if (Vector2.Distance(item1, startp) < Vector2.Distance(item1, endp))
                                            {
                                                // The preview ellipse keeps the current end angle
                                                // and takes its start angle from the target, with
                                                // the same rotation-relative folding as the commit.
                                                // The end-side branch does the reverse.
                                                if (intersectionPoint1 != null)
                                                {
                                                    canvas.DrawEllipse(Constants.AuxGrayPaint, midellipse.Center, midellipse.RadiusX, midellipse.RadiusY, ((intersectionPoint1 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI), midellipse.EndAngle, midellipse.Rotation, false);

                                                }
                                            }
                                            else
                                            {
                                                if (intersectionPoint2 != null)
                                                {
                                                    canvas.DrawEllipse(Constants.AuxGrayPaint, midellipse.Center, midellipse.RadiusX, midellipse.RadiusY, midellipse.StartAngle, ((intersectionPoint2 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI), midellipse.Rotation, false);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            }
                        }
                    }
                }
            }
            else
            {
                var moveendP = PointInputer.InputP;
                // Outside fence mode, the candidates are the curves currently under the cursor
                // selection in the viewport.
                var curveElements = vportRt.GetDrawTransSelectCurve();

                List<LcElement> allinterselectedElements = new List<LcElement>();
                if (curveElements != null && curveElements.Count > 0)
                {                    // 获取 selectedElements 中的元素，并将它们存储一个新的列表
                    
                    // Without explicit boundaries, hovered curves are candidates and the remaining
                    // preselected objects are boundaries. Otherwise hovered curves that are
                    // already boundaries are excluded.
                    if (result0.ValueX == null)
                    {
                        // Rebuilt on pick-mode frames where something is hovered and no boundaries
                        // were picked. This is the same field CreateExtend later reads as its
                        // boundary list.
                        firstselectedElements = new List<LcElement>();
                       allinterselectedElements.AddRange(curveElements);

                        // 获取 selectedElements 中不在 curveElements 中的元素，并将它们存储一个新的List
                        var notInCurveElements = totalSelectedElements.Where(x => !allinterselectedElements.Contains(x)).ToList();

                        // 将不在 curveElements 中的元素添加到 firstselectedElements 中
                        foreach (var element in notInCurveElements.ToList())
                        {
                            if (!firstselectedElements.Contains(element))
                            {
                                firstselectedElements.Add(element);
                            }
                        }
                    }
                    else
                    {
                        // With explicit boundaries the boundary list is left unchanged. Hovered
                        // curves that are already boundaries are only kept out of the candidates.
                        foreach (var element in curveElements)
                        {
                            if (!firstselectedElements.Contains(element))
                            {
                                allinterselectedElements.Add(element);
                            }
                        }
                    }
                }
                // 获取线段与元素交点的信息
                var elementAndPoints = GetInterPoints(firstselectedElements, allinterselectedElements, moveendP);
                // Unlike the fence branch, this loop uses the CreatExtension overloads, which read
                // the same InputP and so pick the same end as the distance checks below.
                foreach (var pair in elementAndPoints)
                {
                    
                    // Pairs without hits are skipped, so hovering an object that meets no boundary
                    // draws nothing for it.
                    if (pair != null && pair.Item2 != null && pair.Item2.Count > 0)
                    {

                        if (pair.Item1 is LcLine)
                        {
                            LcLine line = pair.Item1 as LcLine;
                            // CreatExtension picks and stores the target for the end nearer the
                            // cursor. The same comparison is then repeated here to choose what to
                            // draw.
                            CreatExtension(line, pair.Item2);// 靠近起点
                            double distanceToLineStart = Vector2.Distance(moveendP, line.Start);
                            double distanceToLineEnd = Vector2.Distance(moveendP, line.End);
                            if (distanceToLineStart < distanceToLineEnd)
                            {
                                if (pointsS.Count != 0 && pointsS != null &&intersectionPoint1!=null)
                                {
                                    canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint1, line.Start);
                                }
                            }
                            else
                            {
                                if (pointsE.Count != 0 && pointsE != null && intersectionPoint2 != null)
                                {
                                    canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint2, line.End);
                                }
                            }
                        }
                        else if (pair.Item1 is LcArc)
                        {
                            LcArc midarc = pair.Item1 as LcArc;
                            Arc2d arc = new Arc2d();
                            arc.IsClockwise = false;
                            CreatExtension(midarc, pair.Item2);
                            double distanceToLineStart = Vector2.Distance(moveendP, midarc.Startp);
                            double distanceToLineEnd = Vector2.Distance(moveendP, midarc.Endp);
                            // The gray arc is built from the target, the centre and the old end
                            // when the cursor is nearer the start. Otherwise it is built from the
                            // old start, the centre and the target.
                            if (distanceToLineStart < distanceToLineEnd)
                            {
                                if (pointsS.Count != 0 && pointsS != null && intersectionPoint1 != null)
                                    arc = Arc2d.CreatePCE(intersectionPoint1, midarc.Center, midarc.Endp, false);
                            }
                            else
                            {
                                if (pointsE.Count != 0 && pointsE != null && intersectionPoint2 != null)
                                arc = Arc2d.CreatePCE(midarc.Startp, midarc.Center, intersectionPoint2, false);
                            }
                            if (arc.Center != null)
                            {
                                canvas.DrawArc(Constants.AuxGrayPaint, arc.Center, arc.Radius, arc.StartAngle, arc.EndAngle, arc.IsClockwise);
                            }
                        }
                        else if (pair.Item1 is LcRay)
                        {
                            LcRay midRay = pair.Item1 as LcRay;
                            CreatExtension(midRay, pair.Item2);
                            // The preview draws from the hit toward a far point on the ray, 1e8
                            // units along its direction from the origin.
                            Vector2 endp = midRay.Ray.Origin.Clone().AddScaledVector(midRay.Direction, 100000000);
                            if (intersectionPoint1 != null)
                            {
                                canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint1, endp);
                            }
                        }
                        else if (pair.Item1 is LcEllipse)
                        {
                            LcEllipse midellipse = pair.Item1 as LcEllipse;
                            if (!midellipse.Ellipse.IsClosed)
                            {
                                CreatExtension(midellipse, pair.Item2);
                                Vector2 startp = Ellipse2d.GetEllipseSP(midellipse.Ellipse);
                                Vector2 endp = Ellipse2d.GetEllipseEP(midellipse.Ellipse);
                                double distanceStartp = Vector2.Distance(moveendP, startp);
                                double distanceEndp = Vector2.Distance(moveendP, endp);
                                // As in the commit, the cursor's distance to the two ellipse end
                                // points chooses which angle the preview replaces.
                                if (distanceStartp < distanceEndp)
                                {
                                    if (pointsS.Count != 0 && pointsS != null)
                                    {
                                        canvas.DrawEllipse(Constants.AuxGrayPaint, midellipse.Center, midellipse.RadiusX, midellipse.RadiusY, ((intersectionPoint1 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI), midellipse.EndAngle, midellipse.Rotation, false);

                                    }
                                }
                                else
                                {
                                    if (pointsE.Count != 0 && pointsE != null)
                                    {
                                        canvas.DrawEllipse(Constants.AuxGrayPaint, midellipse.Center, midellipse.RadiusX, midellipse.RadiusY, midellipse.StartAngle, ((intersectionPoint2 - midellipse.Center).Angle() - midellipse.Rotation + 2 * Math.PI) % (2 * Math.PI), midellipse.Rotation, false);
                                    }
                                }
                            }
                        }
                        else if (pair.Item1 is LcPolyLine)
                        {
                            LcPolyLine lcPolyLine = pair.Item1 as LcPolyLine;
                            CreatExtension(lcPolyLine, pair.Item2);
                            var isSp = IsCloseToSP(lcPolyLine, moveendP);
                            Vector2 tmppoints = new Vector2();
                            // A line end segment previews just the added piece, while an arc end
                            // segment previews the whole recomputed segment from ResetExtendArc.
                            if (isSp)
                            {
                                if (lcPolyLine.Curve2ds[0].Type == Curve2dType.Line2d)
                                {
                                    if (intersectionPoint1 != null)
                                    {
                                        canvas.DrawLine(Constants.AuxGrayPaint,  intersectionPoint1,(lcPolyLine.Curve2ds[0] as Line2d).Start);
                                    }
                                }
                                else if (lcPolyLine.Curve2ds[0].Type == Curve2dType.Arc2d)
                                {
                                    if (intersectionPoint1 != null)
                                    {
                                        // The offset here is taken from the arc's end point while
                                        // the start is being moved. This differs from the offset
                                        // used when the extension is committed.
                                        tmppoints = intersectionPoint1.Clone().Sub((lcPolyLine.Curve2ds[0] as Arc2d).Endp);
                                        var cure2d = ResetExtendArc(0, lcPolyLine, tmppoints, isStart: true);
                                        canvas.DrawArc(Constants.AuxGrayPaint, cure2d.Center, cure2d.Radius, cure2d.StartAngle, cure2d.EndAngle, cure2d.IsClockwise);
                                    }
                                }
                            }
                            else
                            {
                                if (lcPolyLine.Curve2ds.Last().Type == Curve2dType.Line2d)
                                {
                                    if (intersectionPoint2 != null)
                                    {
                                        canvas.DrawLine(Constants.AuxGrayPaint, intersectionPoint2, (lcPolyLine.Curve2ds.Last() as Line2d).End);
                                    }
                                }
                                else if (lcPolyLine.Curve2ds.Last().Type == Curve2dType.Arc2d)
                                {
                                    if (intersectionPoint2 != null)
                                    {
                                        tmppoints = intersectionPoint2.Clone().Sub((lcPolyLine.Curve2ds.Last() as Arc2d).Endp);
                                        // At the end side the offset is measured from Endp, as
                                        // when committing, so the previewed end lands on the
                                        // target.
                                        var cure2d = ResetExtendArc(lcPolyLine.Curve2ds.Count - 1, lcPolyLine, tmppoints, isEnd: true);
                                        canvas.DrawArc(Constants.AuxGrayPaint, cure2d.Center, cure2d.Radius, cure2d.StartAngle, cure2d.EndAngle, cure2d.IsClockwise);
                                    }
                                }
                            }
                        }
                        else if (pair.Item1 is DirectComponent)
                        {
                            DirectComponent dimLine = pair.Item1 as DirectComponent;
                            if (dimLine != null)
                            {
                                Line2d baseCurve = dimLine.BaseCurve as Line2d;
                                if (baseCurve != null)
                                {
                                    LcLine line = new LcLine(baseCurve.Start, baseCurve.End);

                                    CreatExtension(line, pair.Item2);// 靠近起点
                                    double distanceToLineStart = Vector2.Distance(moveendP, line.Start);
                                    double distanceToLineEnd = Vector2.Distance(moveendP, line.End);
                                    // The preview works on a clone, so the real component's base
                                    // curve stays unchanged until the command is committed.
                                    var newdimLine = dimLine.Clone() as DirectComponent;



                                    // The clone's base curve becomes only the added piece, from
                                    // the target to the nearer end, so the drawn shape covers just
                                    // the extension. When neither condition holds, the clone keeps
                                    // its full base curve and the whole component is drawn in
                                    // gray.
                                    if (distanceToLineStart < distanceToLineEnd)
                                    {
                                        if (pointsS.Count != 0 && pointsS != null && intersectionPoint1 != null)
                                        {
                                            newdimLine.BaseCurve = new Line2d(intersectionPoint1, line.Start.Clone());
                                        }
                                    }
                                    else
                                    {
                                        if (pointsE.Count != 0 && pointsE != null && intersectionPoint2 != null)
                                        {
                                            newdimLine.BaseCurve = new Line2d(intersectionPoint2, line.End.Clone());
                                        }
                                    }
                                    // If the clone yields no shapes, a null list is passed to
                                    // DrawCurves.
                                    ListEx<Curve2d> list = (newdimLine.GetShapesToDraw().FirstOrDefault())?.Curve2ds;
                                    // Only the curves of the first shape from GetShapesToDraw are
                                    // drawn.
                                    canvas.DrawCurves(Constants.AuxGrayPaint, list); ;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
        public void DrawCache(LcCanvas2d canvas) { }

        public bool NeedUpdateCache { get; set; }




        /// <summary>
        /// the first is LcElement,the second is Points list
        /// <para>e.g.(Tuple&lt;LcElement, List&lt;Vector2&gt;&gt;>)</para>
        /// </summary>
        /// <param name="firstselectedElements"></param>
        /// <param name="secondselectedElements"></param>
        /// <param name="movePoint"></param>
        /// <returns></returns>
        private List<Tuple<LcElement, List<Vector2>>> GetInterPoints(List<LcElement> firstselectedElements,List<LcElement> secondselectedElements,Vector2 movePoint) 
        {
            // The result has one entry per candidate, in candidate order, even when no hits were
            // found. A candidate listed twice gets two entries.
            List<Tuple<LcElement, List<Vector2>>> elementAndPoints = new List<Tuple<LcElement, List<Vector2>>>();
            
            // Holds the exploded pieces currently added to firstselectedElements, so they can be
            // removed again.
            List<LcElement> tmpList=new List<LcElement>();

            foreach (var selectedElement in secondselectedElements)
            {
                // pointsSss is replaced for every candidate, so each tuple holds its own list and
                // later candidates do not append to earlier ones.
                pointsSss = new List<Vector2>();
                // When a polyline is to be extended, its own exploded pieces join the boundaries,
                // except the piece at the end nearer the cursor. This lets the far part of the
                // same polyline stop the extension. The caller's first list is changed in place
                // while candidates are processed, and the pieces are taken out again at the end.
                if (selectedElement is LcPolyLine pline)
                {
                    List<LcElement> eleexpt = GetLcPolyLineExplodeEles(pline, movePoint);
                    tmpList.AddRange(eleexpt);
                    firstselectedElements.AddRange(eleexpt);
                }
                else if (tmpList.Count > 0)
                {
                    // Pieces are removed only when a non-polyline candidate follows or after the
                    // loop. With consecutive polyline candidates, the pieces of earlier ones
                    // therefore remain boundaries for later ones.
                    foreach (var item in tmpList)
                    {
                        firstselectedElements.Remove(item);
                    }
                    tmpList=new List<LcElement>();
                }
                // Every boundary is intersected with the candidate. The hits from all boundaries
                // go into one list, in boundary order, without removing duplicates.
                foreach (var activeElement in firstselectedElements)
                {
                    List<Vector2> updatePoints = FindingIntersectionPoints(activeElement,selectedElement,movePoint);
                    if (updatePoints != null && updatePoints.Count != 0)
                    {
                        pointsSss.AddRange(updatePoints);
                    }
                }
                
                var pair = Tuple.Create(selectedElement ,pointsSss);
                elementAndPoints.Add(pair);
            }
            foreach (var item in tmpList)
            {
                firstselectedElements.Remove(item);
            }
            return elementAndPoints;
        }

        /// <summary>
        /// lcpolyline-&gt;arc 延长
        /// </summary>
        /// <param name="index"></param>      
        /// <param name="lcPolyLine"></param>
        /// <param name="vector"></param>
        /// <param name="isStart"></param>
        /// <param name="isEnd"></param>
        /// <returns></returns>
        private Arc2d ResetExtendArc(int index, LcPolyLine lcPolyLine, Vector2 vector, bool isStart = false, bool isEnd = false)
        {
            // Works on a clone, so the polyline keeps its original arc until the caller stores the
            // result.
            Arc2d arc2D = (lcPolyLine.Curve2ds[index] as Arc2d).Clone() as Arc2d;
            // Both flags may be set, in which case the start moves first. Center and Radius are
            // kept, so the moved point is taken to lie on the arc's circle. In the commit path it
            // does, since polyline arc targets come from intersecting that full circle.
            if (isStart)
            {
                // The start or end point is shifted by the given offset, and the angle is
                // recomputed with Atan2 folded into [0, 2π). For example, a point at (0,-1) about
                // the origin gives -π/2, which becomes 3π/2.
                arc2D.Startp = arc2D.Startp + vector;
                // Atan2 takes the y difference first, then the x difference, and returns a value
                // in (-π, π], which the next lines fold into [0, 2π).
                var startRadian = Math.Atan2(arc2D.Startp.Y - arc2D.Center.Y, arc2D.Startp.X - arc2D.Center.X);
                if (startRadian < 0)
                {
                    startRadian += Math.PI * 2;
                }
                arc2D.StartAngle = startRadian;
            }
            if (isEnd)
            {
                arc2D.Endp = arc2D.Endp + vector;
                var endRadian = Math.Atan2(arc2D.Endp.Y - arc2D.Center.Y, arc2D.Endp.X - arc2D.Center.X);
                if (endRadian < 0)
                {
                    endRadian += Math.PI * 2;
                }
                arc2D.EndAngle = endRadian;
            }
            // The midpoint is recomputed after the ends move, so later side tests based on Midp
            // follow the new span.
            arc2D.Midp = arc2D.GetMidPoint(arc2D.IsClockwise);

            return arc2D;
        }
        /// <summary>
        /// lcpolyline-&gt;line 延长
        /// </summary>
        /// <param name="index"></param>
        /// <param name="lcPolyLine"></param>
        /// <param name="vector"></param>
        /// <param name="isStart"></param>
        /// <param name="isEnd"></param>
        /// <returns></returns>
        private Line2d ResetExtendLine(int index, LcPolyLine lcPolyLine, Vector2 vector, bool isStart = false, bool isEnd = false)
        {
            // A new Line2d is returned with the shifted end. The polyline segment is replaced only
            // when the caller stores it.
            Line2d line = lcPolyLine.Curve2ds[index] as Line2d;
            // The segment at index is read as a Line2d, so callers test its type first. Example:
            // an end at (10,0) with offset (5,0) becomes (15,0).
            Line2d line2d = new Line2d(line.Start, line.End);
            if (isEnd)
            {
                line2d.End = line2d.End + vector;
            }
            if (isStart)
            {
                // Moving the start adds the offset in the same way. Both flags may be set, in
                // which case the end moves first.
                line2d.Start = line2d.Start + vector;
            }
            return line2d;
        }
        /// <summary>
        /// Splits the intersection hits of a line into those nearer its start and those nearer its
        /// end. It then stores, in intersectionPoint1 or intersectionPoint2, the hit closest to
        /// whichever end the cursor is nearer.
        /// </summary>
        public void CreatExtension(LcLine lcline, List<Vector2> points)
        {
            List<Vector2> pointsss = new List<Vector2>();
            pointsS = new List<Vector2>();
            pointsE = new List<Vector2>();

            // Example: for a line from (0,0) to (10,0) with hits (5,0), (-3,0), (-8,0) and (14,0),
            // (5,0) lies on the segment and is dropped. (-3,0) and (-8,0) go to pointsS, and
            // (14,0) goes to pointsE. Null hits are skipped as well.
            if (points != null && points.Count > 0)
            {
                foreach (var item in points)
                {
                    // Hits already on the current segment (tolerance 0.001) are ignored, so only
                    // points beyond an end can become an extension target.
                    if (item != null && !Line2d.IsPointOn(lcline.Start, lcline.End, item, 0.001))
                    {
                        pointsss.Add(item);
                    }
                }
                foreach (var item in pointsss)
                {
                    double first = Vector2.Distance(item, lcline.Start);
                    double second = Vector2.Distance(item, lcline.End);
                    if (first < second)
                    {
                        pointsS.Add(item);
                    }
                    else
                    {
                        pointsE.Add(item);
                    }
                }
            }
            // The side to extend is chosen by the cursor position. If the pointer is nearer the
            // start, only the start side is updated.
            Vector2 moveendP = PointInputer?.InputP;
            double distanceToLineStart = Vector2.Distance(moveendP, lcline.Start);
            double distanceToLineEnd = Vector2.Distance(moveendP, lcline.End);
            
            // A tie in cursor distance falls to the end side.
            if (distanceToLineStart < distanceToLineEnd)
            {
                if (pointsS.Count > 0)
                {
                    // Despite the name, this keeps the hit with the smallest distance to the end.
                    // The extension therefore stops at the first boundary met, not the last.
                    Vector2 FarthestPoint = pointsS[0];
                    // With the example hits and the cursor nearer the start, (-3,0) at distance 3
                    // beats (-8,0) at distance 8, so intersectionPoint1 becomes (-3,0).
                    double maxDistance = Vector2.Distance(pointsS[0], lcline.Start);
                    foreach (var point in pointsS)
                    {
                        double distance = Vector2.Distance(point, lcline.Start);
                        if (distance < maxDistance)
                        {
                            maxDistance = distance;
                            FarthestPoint = point;
                        }
                       
                        // The field is written only when hits exist on that side. Otherwise it
                        // keeps the value from an earlier element or an earlier frame.
                        intersectionPoint1 = FarthestPoint;
                    }
                }
            }
            else
            {
                if (pointsE.Count > 0)
                {
                    Vector2 FarthestPoint = pointsE[0];
                    double maxDistance = Vector2.Distance(pointsE[0], lcline.End);
                    foreach (var point in pointsE)
                    {
                        double distance = Vector2.Distance(point, lcline.End);
                        if (distance < maxDistance)
                        {
                            maxDistance = distance;
                            FarthestPoint = point;
                        }
                        intersectionPoint2 = FarthestPoint;
                    }
                }
            }
        }
        /// <summary>
        /// Works like the line version but measures against the ellipse's start and end points. The
        /// end points are read only inside the loop, so with no remaining hits they stay at the
        /// default vector.
        /// </summary>
        public void CreatExtension(LcEllipse lcEllipse, List<Vector2> points)
        {
            List<Vector2> pointsss = new List<Vector2>();
            pointsS = new List<Vector2>();
            pointsE = new List<Vector2>();
            if (points != null && points.Count > 0)
            {
                foreach (var item in points)
                {
                    // Hits already on the ellipse within 0.001 are dropped. For an open candidate
                    // the hits come from the full ellipse that FindingIntersectionPoints builds.
                    if (item != null && !Ellipse2d.IsPointOnEllipse2d(item, lcEllipse.Ellipse, 0.001))
                    {
                        pointsss.Add(item);
                    }
                }
                Vector2 startp = new Vector2();
                Vector2 endp = new Vector2();
                foreach (var item in pointsss)
                {
                    startp = Ellipse2d.GetEllipseSP(lcEllipse.Ellipse);
                    endp = Ellipse2d.GetEllipseEP(lcEllipse.Ellipse);
                    double dis1 = Vector2.Distance(item, startp);
                    double dis2 = Vector2.Distance(item, endp);

                    if (dis1 < dis2)
                    {
                        pointsS.Add(item);
                    }
                    else
                    {
                        pointsE.Add(item);
                    }
                }
                // The cursor test sits inside the hits check. An ellipse with no hits therefore
                // leaves both intersection fields as they were.
                Vector2 moveendP = PointInputer?.InputP;
                double distanceStartp = Vector2.Distance(moveendP, startp);
                double distanceEndp = Vector2.Distance(moveendP, endp);
                // A tie in cursor distance falls to the end side, as for lines.
                if (distanceStartp < distanceEndp)
                {
                    if (pointsS.Count > 0)
                    {
                        Vector2 FarthestPoint = pointsS[0];
                        double maxDistance = Vector2.Distance(pointsS[0], startp);
                        foreach (var point in pointsS)
                        {
                            double distance = Vector2.Distance(point, startp);
                            if (distance < maxDistance)
                            {
                                maxDistance = distance;
                                FarthestPoint = point;
                            }    
                            intersectionPoint1 = FarthestPoint;
                        }
                    }
                }
                else
                {
                    if (pointsE.Count > 0)
                    {
                        Vector2 FarthestPoint = pointsE[0];
                        double maxDistance = Vector2.Distance(pointsE[0], endp);
                        foreach (var point in pointsE)
                        {
                            double distance = Vector2.Distance(point, endp);
                            if (distance < maxDistance)
                            {
                                maxDistance = distance;
                                FarthestPoint = point;
                            }
                            intersectionPoint2 = FarthestPoint;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For polylines only the first or last segment matters. Hits lying on that segment are
        /// dropped, and duplicates are skipped.
        /// </summary>
        public void CreatExtension(LcPolyLine lcPolyLine, List<Vector2> points)
        {
        List<Vector2> pointsss = new List<Vector2>();
            pointsS = new List<Vector2>();
            pointsE = new List<Vector2>();
            intersectionPoint1 = null;
            intersectionPoint2 = null;
            Vector2 moveendP = PointInputer?.InputP;
            // IsCloseToSP uses the same cursor point as the callers, so this overload works on the
            // same end segment that they later replace or preview.
            var isSp = IsCloseToSP(lcPolyLine, moveendP);
            Curve2d curve2D = null;
            if (isSp)
            {
                curve2D = lcPolyLine.Curve2ds.FirstOrDefault();
            }
            else
            {
                curve2D = lcPolyLine.Curve2ds.LastOrDefault();
            }

            if (points != null && points.Count > 0)
            {
                foreach (var item in points)
                {
                    if (item !=null&&!curve2D.IsPointOn(item, 0.001) && !pointsss.Contains(item))
                    {
                        pointsss.Add(item);
                    }
                }
                // If nothing lies beyond the chosen end, the method returns with both intersection
                // fields left null.
                if (pointsss.Count == 0)
                {
                    return;
                }
                // The target is the remaining hit nearest the first vertex on the start side, or
                // nearest the last vertex on the end side. Example: first vertex (0,0) with hits
                // (-2,0) and (-6,0) gives intersectionPoint1 (-2,0).
                if (isSp)
                {
                    Vector2 FarthestPoint = pointsss[0];
                    double maxDistance = Vector2.Distance(pointsss[0], LcPolyLine.GetStart(lcPolyLine.Curve2ds[0]));
                    foreach (var point in pointsss)
                    {
                        double distance = Vector2.Distance(point, LcPolyLine.GetStart(lcPolyLine.Curve2ds[0]));
                        if (distance < maxDistance)
                        {
                            maxDistance = distance;
                            FarthestPoint = point;
                        }
                        intersectionPoint1 = FarthestPoint;
                    }
                }
                else
                {
                    Vector2 FarthestPoint = pointsss[0];
                    double maxDistance = Vector2.Distance(pointsss[0], LcPolyLine.GetEnd(lcPolyLine.Curve2ds.Last()));
                    foreach (var point in pointsss)
                    {
                        double distance = Vector2.Distance(point, LcPolyLine.GetEnd(lcPolyLine.Curve2ds.Last()));
                        if (distance < maxDistance)
                        {
                            maxDistance = distance;
                            FarthestPoint = point;
                        }
                        intersectionPoint2 = FarthestPoint;
                    }
                }
            }
        }
        /// <summary>
        /// For an arc with a single remaining hit, that hit goes to both the start and end lists.
        /// The one point can then serve whichever end the cursor picks.
        /// </summary>
        public void CreatExtension(LcArc lcArc, List<Vector2> points)
        {
            List<Vector2> pointsss = new List<Vector2>();
            pointsS = new List<Vector2>();
            pointsE = new List<Vector2>();

            // points is used without a null check here, unlike the line and ellipse versions.
            if (points.Count > 0)
            {
                foreach (var item in points)
                {
                    if (!lcArc.Arc.IsPointOn(item, 0.001))
                    {
                        pointsss.Add(item);
                    }
                }
                foreach (var item in pointsss)
                {
                    if (pointsss.Count == 1)
                    {
                        pointsS.Add(item);
                        pointsE.Add(item);
                    }
                    else
                    {
                        double dis1 = Vector2.Distance(item, lcArc.Startp);
                        double dis2 = Vector2.Distance(item, lcArc.Endp);
                        if (dis1 < dis2)
                        {
                            pointsS.Add(item);
                        }
                        else
                        {
                            pointsE.Add(item);
                        }
                    }
                }
            }
            Vector2 moveendP = PointInputer?.InputP;
            double distanceToLineStart = Vector2.Distance(moveendP, lcArc.Startp);
            double distanceToLineEnd = Vector2.Distance(moveendP, lcArc.Endp);

            // The cursor's straight-line distance to the arc's end points picks the side, and a
            // tie picks the end.
            if (distanceToLineStart < distanceToLineEnd)
            {
                if (pointsS.Count != 0)
                {
                    Vector2 FarthestPoint = pointsS[0];
                    double maxDistance = Vector2.Distance(pointsS[0], lcArc.Startp);
                    foreach (var point in pointsS)
                    {
                        double distance = Vector2.Distance(point, lcArc.Startp);
                        if (distance < maxDistance)
                        {
                            maxDistance = distance;
                            FarthestPoint = point;
                        }                        
                        intersectionPoint1 = FarthestPoint;
                    }
                }
            }
            else
            {
                if (pointsE.Count != 0)
                {
                    Vector2 FarthestPoint = pointsE[0];
                    double maxDistance = Vector2.Distance(pointsE[0], lcArc.Endp);
                    foreach (var point in pointsE)
                    {
                        double distance = Vector2.Distance(point, lcArc.Endp);
                        if (distance < maxDistance)
                        {
                            maxDistance = distance;
                            FarthestPoint = point;
                        }
                        intersectionPoint2 = FarthestPoint;
                    }
                }
            }            
        }
        /// <summary>
        /// A ray has only one free end, so only intersectionPoint1 is set: the hit closest to the
        /// ray's start point. The pointsS and pointsE lists are left unchanged.
        /// </summary>
        public void CreatExtension(LcRay lcRay, List<Vector2> points)
        {
            List<Vector2> pointsss = new List<Vector2>();
            // Cleared first, so with no hit off the ray it stays null and callers skip the change.
            intersectionPoint1 = null;
            if (points.Count > 0)
            {
                foreach (var item in points)
                {
                    if (item != null && !lcRay.Ray.IsPointOn(item, 0.001))
                    {
                        pointsss.Add(item);
                    }
                }
            }
            if (pointsss.Count > 0)
            {
                Vector2 FarthestPoint = pointsss[0];
                // Example: with start (0,0) and remaining hits (-2,0) and (-5,0),
                // intersectionPoint1 becomes (-2,0), the nearest one.
                double maxDistance = Vector2.Distance(pointsss[0], lcRay.StartPoint);
                foreach (var point in pointsss)
                {
                    double distance = Vector2.Distance(point, lcRay.StartPoint);
                    if (distance < maxDistance)
                    {
                        maxDistance = distance;
                        FarthestPoint = point;
                    }
                    intersectionPoint1 = FarthestPoint;
                }
            }
        }     

        /// <summary>
        /// Returns true only for a polyline whose first vertex is strictly nearer the cursor than
        /// its last vertex. Any other element, or an exact tie, returns false.
        /// </summary>
        private bool IsCloseToSP(LcElement element, Vector2 movePoint)
        {
            if (element is LcPolyLine pline)
            {
                // Example: first vertex (0,0), last vertex (10,0) and cursor (4,3) give distances
                // 5 and about 6.71, so the result is true.
                Vector2 startP = LcPolyLine.GetStart(pline.Curve2ds[0]);
                Vector2 endP = LcPolyLine.GetEnd(pline.Curve2ds.Last());
                var dis1 = Vector2.Distance(movePoint, startP);
                var dis2 = Vector2.Distance(movePoint, endP);
                if (dis1 < dis2)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// 炸开多段线
        /// </summary>
        /// <param name="lcPolyLine"></param>
        /// <param name="movePoint"></param>
        /// <returns></returns>
        private List<LcElement> GetLcPolyLineExplodeEles(LcPolyLine lcPolyLine, Vector2 movePoint)
        {
            // Drops the piece at the end being extended, so the remaining pieces can act as
            // boundaries for that end.
            var isSp = IsCloseToSP(lcPolyLine, movePoint);
            // Example: a polyline exploded into three pieces keeps pieces 1 and 2 when the cursor
            // is nearer its first vertex, and pieces 0 and 1 when it is nearer the last.
            List<LcElement> plineExplode = lcPolyLine.ExplodeLcElement();
            if (isSp)
            {
                plineExplode.RemoveAt(0);
            }
            else
            {
                plineExplode.RemoveAt(plineExplode.Count - 1);
            }
            return plineExplode;
        }

        // FindingIntersectionPoints方法实现交点的查找功能
        public List<Vector2> FindingIntersectionPoints(LcElement element1,LcElement element2,Vector2 movePoint)
        {
            // Stays empty and is returned as it is when either element has an unsupported type or
            // a component's base curve is not a Line2d.
            List<Vector2> points = new List<Vector2>();
            Curve2d curve;
            Curve2d curve2;
            #region 为第一个element创建Curve2d对象
            // A line boundary becomes an XLine2d through its start along its direction, and an arc
            // boundary becomes the full Circle2d of its centre and radius. For a non-polyline
            // candidate the result is not filtered afterwards, so a hit anywhere on that circle
            // counts, even beyond the arc's own span.
            if (element1 is LcLine line1)
            {
                curve = (new XLine2d(line1.Start, line1.Line.Dir));
            }
            else if (element1 is LcArc arc1)
            {
                curve = new Circle2d()
                {
                    Center = arc1.Center,
                    Radius = arc1.Radius
                };
            }
            else if (element1 is LcRay ray1)
            {
                curve = new XLine2d(ray1.StartPoint, ray1.Direction);
            }
            else if (element1 is LcEllipse el1)
            {
                if (!el1.Ellipse.IsClosed)
                {
                   // The boundary ellipse is rebuilt from its centre, radii and rotation. The
                   // start and end angles are set to zero here, while the extended ellipse below
                   // uses 0..2π.
                   curve = new Ellipse2d(el1.Center.X, el1.Center.Y, el1.RadiusX, el1.RadiusY, 0, 0, el1.IsClockwise, el1.Rotation);

                }
                else
                {
                    // A closed boundary ellipse is used as it is.
                    curve = el1.Ellipse;
                }
            }
            else if(element1 is LcPolyLine lcPolyLine)
            {

                curve = (lcPolyLine.Clone() as LcCurve2d).Curve;
            }
            else if (element1 is LcCurve2d lcCurve2D)
            {
                // Other curve elements use their own Curve unchanged.
                curve = lcCurve2D.Curve;
            }
            else if (element1 is DirectComponent dimLine)
            {
                Line2d baseCurve = dimLine.BaseCurve as Line2d;
                if (baseCurve != null)
                {
                    // A component boundary becomes an XLine2d through the start of its base curve,
                    // along the base curve's direction.
                    curve = new XLine2d(baseCurve.Start, baseCurve.Dir);
                }
                else return points;
            }
            else return points;
            #endregion
            #region 为第二个element创建Curve2d对象
            // For a polyline, only the end segment nearer the cursor is extended. A line end is
            // cast outward along its own direction from that end, and an arc end is replaced by
            // its full circle.
            if (element2 is LcPolyLine lcPolyLine1)
            {
                var isSp = IsCloseToSP(lcPolyLine1, movePoint);
                List<Vector2> lcPolyLineSpPoints = new List<Vector2>();
                List<Vector2> lcPolyLineEpPoints = new List<Vector2>();
                LcPolyLine lcP= element2 as LcPolyLine;
                // Both end segments are read up front, but only the one on the cursor's side is
                // used below.
                Curve2d cure2DS = (lcP).Curve2ds[0];
                Curve2d cure2DE = lcP.Curve2ds.Last();
                if (isSp)
                {
                    if(cure2DS is Line2d)
                    {
                        // The direction points from the segment's end back toward its start. Cast
                        // from the start vertex, the ray therefore runs away from the polyline.
                        // For example, a segment from (0,0) to (10,0) gives (-1,0).
                        var v= (LcPolyLine.GetStart(lcP.Curve2ds[0]) - LcPolyLine.GetEnd(lcP.Curve2ds[0])).Normalize();
                        lcPolyLineSpPoints = GetInterPoints(0, curve, lcP, v);
                    }
                    else
                    {
                        Arc2d arc2d = (Arc2d)cure2DS;
                        // For an arc end segment the whole circle is intersected, so hits on both
                        // sides come back. CreatExtension later drops those lying on the segment
                        // itself.
                        lcPolyLineSpPoints = Intersect2d.CircleWithCurve(new Circle2d() { Center = arc2d.Center, Radius = arc2d.Radius }, curve);
                    }
                }
                else
                {
                    if (cure2DE is Line2d)
                    {
                        // At the end side the direction is start-to-end, so the ray continues past
                        // the last vertex. For example, a segment from (0,0) to (10,0) gives
                        // (1,0).
                        var v = (LcPolyLine.GetEnd(lcP.Curve2ds.Last()) - LcPolyLine.GetStart(lcP.Curve2ds.Last())).Normalize();
                        lcPolyLineEpPoints = GetInterPoints(lcP.Curve2ds.Count - 1,curve, lcP, v);
                    }
                    else
                    {
                        Arc2d arc2d = (Arc2d)cure2DE;
                        lcPolyLineEpPoints = Intersect2d.CircleWithCurve(new Circle2d() { Center = arc2d.Center, Radius = arc2d.Radius }, curve);
                    }
                }
                // When the boundary is a bounded curve, hits that are not on its real extent
                // within 0.001 are dropped. This way a polyline only stops at boundaries it
                // actually meets.
                if (element1 is LcCurve2d lcCurve2D)
                {
                    RefreshPoints(ref lcPolyLineSpPoints, lcCurve2D.Curve); 
                    RefreshPoints(ref lcPolyLineEpPoints, lcCurve2D.Curve);
                }
                if (lcPolyLineSpPoints.Count!= 0)
                {
                    points.AddRange(lcPolyLineSpPoints);
                }
                // Points from the end side are added only if they are not already present, which
                // avoids listing a shared point twice.
                List<Vector2> tmpList = lcPolyLineEpPoints.Where(x => !points.Contains(x)).ToList();
                if (tmpList.Count>0)
                {
                    points.AddRange(tmpList);
                }

            }
            else
            {
                // A non-polyline candidate is replaced in the same way: a line by an XLine2d
                // through its start toward its end, an arc by its full circle, a ray by an XLine2d
                // along its direction, and an open ellipse by the ellipse from 0 to 2π.
                if (element2 is LcLine line2)
                {
                    curve2 = (new XLine2d(line2.Start, (line2.End-line2.Start).Normalize()));
                }
                else if (element2 is LcArc arc2)
                {
                    curve2 = new Circle2d()
                    {
                        Center = arc2.Center,
                        Radius = arc2.Radius
                    };
                }
                else if (element2 is LcRay ray2)
                {
                    curve2 = new XLine2d(ray2.StartPoint, ray2.Direction);
                }
                else if (element2 is LcEllipse el2)
                {
                    if (!el2.Ellipse.IsClosed)
                    {
                        curve2 = new Ellipse2d(el2.Center.X, el2.Center.Y, el2.RadiusX, el2.RadiusY, 0, 2 * Math.PI, el2.IsClockwise, el2.Rotation);
                    }
                    else
                    {
                        curve2 = el2.Ellipse;
                    }
                }
                else if (element2 is LcCurve2d lcCurve2D)
                {
                    curve2 = lcCurve2D.Curve;
                }
                else if (element2 is DirectComponent dimLine)
                {
                    Line2d baseCurve = dimLine.BaseCurve as Line2d;
                    if (baseCurve != null)
                    {
                        curve2 = new XLine2d(baseCurve.Start, (baseCurve.Dir));
                    }
                    else return points;
                }
                else return points;
                // points is replaced here by every crossing of the two curves built above.
                points = Intersect2d.CurveWithCurve(curve, curve2);
            }
            #endregion

            // With more than one segment, a ray is cast from the end point of the indexed segment.
            // With a single segment, an infinite line is used instead, so hits on both sides
            // count. With no segments, the result is an empty list.
            List<Vector2> GetInterPoints(int index, Curve2d curve1, LcPolyLine lcPolyLine, Vector2 by)
            {
                List<Vector2> interPoints = new List<Vector2>();
                
                if (lcPolyLine.Curve2ds.Count>1)
                {
                    // The origin is the end of the indexed segment. For index 0 that is the
                    // segment's second vertex, so the ray first passes over the segment itself.
                    // Example: a first segment from (0,0) to (10,0) gives origin (10,0) and
                    // direction (-1,0). For the last index the origin is the last vertex.
                    interPoints = Intersect2d.RayWithCurve(new Ray2d() { Origin = LcPolyLine.GetEnd(lcPolyLine.Curve2ds[index]), Direction = by }, curve1);
                }
                else if (lcPolyLine.Curve2ds.Count == 1)
                {
                    interPoints = Intersect2d.XLineWithCurve(new XLine2d() {Direction = by,Origin = LcPolyLine.GetEnd(lcPolyLine.Curve2ds[index]) }, curve1);
                }
               
                return interPoints;
            }
          return points;
        }

        /// <summary>
        /// Removes in place every point that is not on the given curve within 0.001. The index is
        /// stepped back after each removal so that the element shifted into that slot is still
        /// checked.
        /// </summary>
        void RefreshPoints(ref List<Vector2> points, Curve2d curve) {
            for (int j = 0; j < points.Count; j++)
            {
                if (!curve.IsPointOn(points[j], 0.001))
                {
                    // Example: for [a, b, c] with only c on the curve, a is removed at j=0 and j
                    // steps back to 0. b is then removed the same way, and c is checked and kept.
                    points.RemoveAt(j);
                    j--;
                }
            }
        }
    }
}
