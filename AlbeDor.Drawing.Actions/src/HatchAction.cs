/*
 * Runs the interactive hatch command and acts as the element action for hatch elements: drawing,
 * copying, property editing and grip editing. ExecCreate shows the setup dialog and then collects
 * a boundary, either from picked elements or from a picked point. Both paths flatten elements into
 * tagged curves through AddCurveToBoundaryCandidate and ask HatchToolsApi for loops, which are
 * stored in the shared BoundaryLoops field. CreateHatchElement then builds an LcHatch from those
 * loops and the dialog's pattern. For editing, GetControlGrips builds TempGripList with names that
 * encode each curve's kind and role and must run before a drag. SetDragGrip records the drag for
 * the DrawDragGrip preview, and when the drag ends it edits a clone of the loops and moves
 * connected neighbours through the Set* helpers.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using netDxf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Holds two kinds of mutable state on the instance: command state (picked elements, last
    /// computed loops, dialog reference) and drag state (the Temp* members), so one command or drag
    /// at a time is assumed per instance.
    /// </summary>
    public class HatchAction : ElementAction
    {
        /// <summary>
        /// Only polyline grip names use this separator between their four parts; line, arc and
        /// circle grip names join kind and role with a space and are never passed to ParseName.
        /// </summary>
        const string NameSep = "-";
        const string NameUnknown = "Unknown";
        /// <summary>
        /// Name of the single grip placed at the hatch's bounding-box centre; dragging it moves the
        /// whole hatch rather than one boundary curve.
        /// </summary>
        const string NameHatchCenter = "HatchCenter";
        const string NameCircle2d = "Circle2d";
        const string NameArc2d = "Arc2d";
        const string NameLine2d = "Line2d";
        const string NamePolyline2d = "Polyline2d";
        const string NameEllipse2d = "Ellipse2d";
        const string NameCenter = "Center";
        const string NameLeft = "Left";
        const string NameTop = "Top";
        const string NameRight = "Right";
        const string NameBottom = "Bottom";
        const string NameStart = "Start";
        const string NameEnd = "End";
        const string NameMid = "Mid";
        /// <summary>
        /// Assigned at the start of each ExecCreate; CreateHatchElement and both boundary searches
        /// call GetHatch on it, so they can only run after the dialog has been created.
        /// </summary>
        IHatchSetup HatchDlg;

        internal CmdTextInputer CmdTextInputer { get; set; }
        internal PointInputer PointInputer { get; set; }
        internal ElementSelectInputer ElementSetInputer { get; set; }
        /// <summary>
        /// Read after the dialog returns OK to choose between element selection and point picking;
        /// any other value ends the command, and it is set back to none when the command ends.
        /// </summary>
        public SelectBoundaryType NeedEntity;
        /// <summary>
        /// Elements gathered in entity mode; duplicates are rejected by List.Contains before
        /// adding, and the list is cleared when a selection yields no valid boundary.
        /// </summary>
        List<LcElement> ContourElements = new List<LcElement>();

        /// <summary>
        /// Replaced only when HatchToolsApi reports success, so after a failed search it still
        /// holds the loops of the last successful one.
        /// </summary>
        BoundaryLoops BoundaryLoops = new BoundaryLoops();
        List<Line2d> Patterns = new List<Line2d>();
        /// <summary>
        /// The hatch, grip and pointer position of the current drag, written by SetDragGrip on
        /// every update and read by DrawDragGrip to draw the preview.
        /// </summary>
        LcHatch TempHatch { get; set; }
        /// <summary>
        /// Position of the centre grip as computed by the last GetControlGrips call; both drag
        /// paths compare the dragged grip against it.
        /// </summary>
        Vector2 TempHatchCenter { get; set; }
        ControlGrip TempGrip { get; set; }
        /// <summary>
        /// Grips handed out by the last GetControlGrips call; SetSiblings and DrawSiblings search
        /// it for neighbouring curve endpoints.
        /// </summary>
        List<ControlGrip> TempGripList { get; set; }
        Vector2 TempPosition { get; set; }
        /// <summary>
        /// True once SetDragGrip has been called with isEnd, which stops DrawDragGrip from drawing
        /// a stale preview.
        /// </summary>
        bool TempEnd { get; set; }

        HatchPattern MainHatchPattern;//当前选择的pattern,应该由Dlg决定
        /// <summary>
        /// Static and rebuilt by every constructor call that takes a document editor; ExecCreate
        /// relies on index 0 being the element-selection method and index 1 the area method.
        /// </summary>
        public static LcCreateMethod[] CreateMethods;

        /// <summary>
        /// Both island settings are passed straight to HatchToolsApi, the mode as its integer enum
        /// value.
        /// </summary>
        public bool UseIslandMode = true;
        public IslandMode CurrentIslandMode = IslandMode.normal;
        /// <summary>
        /// Parameterless constructor used by Initilize to create the registered instance without a
        /// document editor.
        /// </summary>
        protected HatchAction()
        {
        }
        /// <summary>
        /// Writes the command name to the command line and rebuilds the static CreateMethods table
        /// for this command.
        /// </summary>
        public HatchAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Hatch");
            // Each method has a single step whose Options string is the prompt shown by the
            // inputers in ExecCreate.
            CreateMethods = new LcCreateMethod[]{
                    new LcCreateMethod
                    {
                        Name = "SelectHatchBoundary",
                        Description = "选取填充对象",
                        Steps = new LcCreateStep[]
                        {
                            new LcCreateStep
                            {
                                Name = "Step0",
                                Options = "HATCH指定对象 [完成(G)]:",
                            }
                        },
                    },
                   new LcCreateMethod
                    {
                        Name = "SelectHatchArea",
                        Description = "选取填充区域",
                        Steps = new LcCreateStep[]
                        {
                            new LcCreateStep
                            {
                                Name = "Step0",
                                Options = "HATCH指定区域:",
                            }
                        },
                    }
                };
        }


        /// <summary>
        /// Creates the shared hatch action and registers it in the document's element action table
        /// under the hatch element type.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.Hatch = new HatchAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Hatch, ElementActions.Hatch);
        }

        /// <summary>
        /// Runs the dialog, then loops picking boundaries. In point mode each successful pick
        /// creates a hatch and asks for the next point until cancelled; entity mode creates one
        /// hatch after "G" or an empty option.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // The action itself is passed to the dialog window as its constructor argument, so the
            // dialog can reach this instance's public members such as the island settings.
            HatchDlg = AppRuntime.UISystem.CreateWindow("HatchDlg", new object[] { this }) as IHatchSetup;
            // ShowDialog returns the dialog result; ExecCreate continues only for OK.
            var ret = AppRuntime.UISystem.ShowDialog(HatchDlg, null);
            
            // Timing and element counters are printed and reset on every invocation, including a
            // cancelled dialog.
            Console.WriteLine("total hatch element: " + total_hatch_ele);
            Console.WriteLine(watchEval.Result());
            Console.WriteLine(watchDraw.Result());
            Console.WriteLine(DebugTimer.HatchResult());
            watchEval.Reset();
            watchDraw.Reset();
            DebugTimer.HatchReset();
            total_hatch_ele = 0;

            // Results other than Cancel and OK fall through both branches and end the method
            // without creating inputers.
            if (ret == LcDialogResult.Cancel)
                return;
            else if (ret == LcDialogResult.OK)
            {
                //Hatch
                await StartCreating();
                // Inputers are created fresh for each command, after StartCreating has completed.
                this.CmdTextInputer = new CmdTextInputer(docEditor);
                this.PointInputer = new PointInputer(docEditor);
                this.ElementSetInputer = new ElementSelectInputer(docEditor);
                LcCreateMethod curMethod = null;
                
                // Entity mode enters the SelectEntity loop below; area mode jumps over it straight
                // to point picking.
                if (NeedEntity == SelectBoundaryType.entity)
                {
                    curMethod = CreateMethods[0];
                    // Entity mode starts from an empty selection; elements already chosen are
                    // skipped with a message, so each boundary element is added only once.
                    ContourElements.Clear();
                }
                else if (NeedEntity == SelectBoundaryType.area)
                {
                    // In area mode the element-selection loop is skipped entirely and each pick
                    // stands on its own.
                    curMethod = CreateMethods[1]; //选点就不用选多个元素拉
                    goto pickPoint;
                }
                else
                    return;
            SelectEntity://选择实体
                while (true)
                {
                    // The prompt text comes from the chosen create method's only step.
                    var step = curMethod.Steps[0];
                    // Switches dynamic input to its non-coordinate state before prompting for
                    // elements; point picking below switches it to coordinate input instead.
                    ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var select = await ElementSetInputer.Execute(step.Options);
                    // A cancelled selection or a null result both end the command through Cancel
                    // and the common end label.
                    if (select.IsCancelled)
                    {
                        Cancel();
                        goto end;
                    }
                    if (select == null)
                    {
                        Cancel();
                        goto end;
                    }
                    else if (select.ValueX == null)
                    {
                        // A selection with no value but a numeric option is ignored silently, any
                        // other option prints a message, and in both cases the prompt is shown
                        // again.
                        if (int.TryParse(select.Option, out var num))
                        { }
                        else
                            commandCenter.WriteInfo("点无效。");
                        goto SelectEntity;
                    }
                    else
                    {
                        // An option other than "G" or empty does not end selection; the code falls
                        // through and treats ValueX as a list of elements.
                        if (select.Option != null)
                        {
                            // "G" (any case) or an empty option ends selection; if no valid
                            // boundary results, the selection is cleared and picking starts again.
                            if (select.Option.ToUpper() == "G" || select.Option == "")//选择完毕
                            {
                                // The boundary is computed from the whole accumulated list at
                                // once, not per pick.
                                if (this.ContourElements.Count > 0)
                                {
                                    if (SelectBoundaryFromEntityUsingHatchTools(ContourElements))
                                        goto EntityFinished;
                                    else
                                    {
                                        commandCenter.WriteInfo("元素无有效边界，请重新选择。");
                                        ContourElements.Clear();
                                        continue;
                                    }
                                }
                                else
                                {
                                    commandCenter.WriteInfo("没有选择任何元素，请重新选择。");
                                    continue;
                                }
                            }
                        }
                        // ValueX must be a List<LcElement>; any other value prints an
                        // invalid-element message and the while loop prompts again.
                        var value = select.ValueX as List<LcElement>;
                        if (value != null)
                        {
                            // Example: picking A and B, then A and C, leaves the list as A, B, C,
                            // with one "already exists" message for the second A.
                            foreach (var item in value)
                            {
                                if (this.ContourElements.Contains(item))
                                {
                                    commandCenter.WriteInfo("元素已存在。");
                                    continue;
                                }
                                commandCenter.WriteInfo("元素添加。");
                                this.ContourElements.Add(item);
                            }
                            continue;
                        }
                        else
                            commandCenter.WriteInfo("元素无效。");
                    }
                }
            // In entity mode this creates one hatch and then ends the command.
            EntityFinished:;
                CreateHatchElement();
                
                if (NeedEntity == SelectBoundaryType.area)
                    goto pickPoint;
                goto end;

            // Area mode loops back here after every created hatch, so several areas can be hatched
            // in one command.
            pickPoint:;
                var step2 = curMethod.Steps[0];
                // Switches dynamic input to coordinate entry for point picking.
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var pick = await PointInputer.Execute(step2.Options, false);
                // As in element selection, a cancelled or null pick ends the command.
                if (pick.IsCancelled)
                {
                    Cancel();
                    goto end;
                }
                if (pick == null)
                {
                    Cancel();
                    goto end;
                }
                else if (pick.ValueX == null)
                {
                    // Any pick without a point re-prompts, whether or not an option was typed.
                    if (pick.Option == null)
                        goto pickPoint;
                    else
                        goto pickPoint;

                }
                else
                {
                    // The picked value is unboxed as a Vector2 and used as the start point of the
                    // boundary search.
                    Vector2 point = (Vector2)pick.ValueX;
                    // On failure BoundaryLoops may still hold earlier loops, but no hatch is
                    // created and the user is prompted again.
                    if (SeletcBounaryFromPointUsingHatchTools(point))
                        goto pickPointFinished;
                    commandCenter.WriteInfo("点无效。");
                    goto pickPoint;
                }

            pickPointFinished:;
                // A hatch is created only after a successful search, so BoundaryLoops holds loops
                // for this pick.
                CreateHatchElement();
                if (NeedEntity == SelectBoundaryType.area)
                    goto pickPoint;
            // Inputers are released and the boundary mode reset so a later ExecCreate starts from
            // a clean state.
            end:;
                // EndCreating runs only after the inputers are released, on every exit path that
                // reaches this label.
                CmdTextInputer = null;
                PointInputer = null;
                EndCreating();
                NeedEntity = SelectBoundaryType.none;
            }
        }
        /// <summary>
        /// The hatch takes the pattern from the dialog at creation time and shares the current
        /// BoundaryLoops object rather than a copy.
        /// </summary>
        void CreateHatchElement()
        {
            // The pattern is read from the dialog again here, so the hatch gets the dialog's
            // current pattern.
            MainHatchPattern = HatchDlg.GetHatch();
            // The hatch is created through the document, filled in, and only then inserted into
            // model space.
            var hatch = docRt.Document.CreateObject<LcHatch>();
            hatch.Pattern = MainHatchPattern;
            hatch.BoundaryLoops = BoundaryLoops;
            docRt.Document.ModelSpace.InsertElement(hatch);
            // Selections are cleared after insertion so picked boundary elements do not stay
            // selected.
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// Flattens an element into curves tagged with its Id. Block references are cloned and
        /// transformed by the block matrix, and groups are cloned, before recursing, so the
        /// originals are not changed. Unlisted element types add nothing.
        /// </summary>
        void AddCurveToBoundaryCandidate(LcElement element, LinkedList<LcObjectWrapper> list)
        {
            // Circles contribute their single curve via GetCurve; the other simple types
            // contribute the array from GetCurves.
            if (element is LcCircle)
            {
                LcCircle ele = element as LcCircle;
                LcObjectWrapper temp = new LcObjectWrapper(ele.Id, new Curve2d[]{element.GetCurve()});
                list.AddLast(temp);
                return;
            }

            if (element is LcArc)
            {
                LcArc ele = element as LcArc;
                LcObjectWrapper temp = new LcObjectWrapper(ele.Id, element.GetCurves());
                list.AddLast(temp);
                return;
            }
            if (element is LcEllipse)
            {
                LcEllipse ele = element as LcEllipse;
                LcObjectWrapper temp = new LcObjectWrapper(ele.Id, element.GetCurves());
                list.AddLast(temp);
                return;
            }
            if (element is LcLine)
            {
                LcLine ele = element as LcLine;
                LcObjectWrapper temp = new LcObjectWrapper(ele.Id, element.GetCurves());
                list.AddLast(temp);
                return;
            }
            if (element is LcPolyLine)
            {
                LcPolyLine ele = element as LcPolyLine;
                // A closed polyline contributes all of its curves unchanged.
                if (ele.IsClosed)
                {
                    LcObjectWrapper line0 = new LcObjectWrapper(ele.Id, element.GetCurves());
                    list.AddLast(line0);
                    return;
                }
                // Despite its name this flag is true when an open polyline contains any non-line
                // segment; in that case only line and arc segments are kept and other segment
                // kinds are dropped.
                var lineOnly = false;
                // The scan stops at the first segment that is not a line.
                foreach (var v in ele.Curve2ds)
                {
                    if (!(v is Line2d))
                    {
                        lineOnly = true; break;
                    }
                }
                if (lineOnly)
                {
                    // Example: an open polyline of a line, an arc and a third segment kind
                    // contributes only the line and the arc.
                    List<Curve2d> temp = new List<Curve2d>();
                    foreach (var v in ele.Curve2ds)
                    {
                        if (v is Line2d)
                        {
                            temp.Add(v as Line2d);
                        }
                        else if (v is Arc2d){
                            temp.Add(v as Arc2d);
                        }
                           
                    }
                    LcObjectWrapper line1 = new LcObjectWrapper(ele.Id, temp.ToArray());
                    list.AddLast(line1);
                    return;
                }
                else
                {
                    // An open polyline made only of line segments contributes all of its curves
                    // unchanged.
                    LcObjectWrapper line1 = new LcObjectWrapper(ele.Id, element.GetCurves());
                    list.AddLast(line1);
                    return;
                }
            }
            if (element is LcBlockRef)
            {
                LcBlockRef ele = element as LcBlockRef;
                // Nested block references and groups are handled by the recursive call, so their
                // curves are flattened too.
                foreach (var v in ele.Container.Elements)
                {
                    var ents = v.Clone();
                    // The block's matrix is applied to the clone, placing the contained geometry
                    // where the reference shows it.
                    ents.ApplyMatrix(ele.Matrix);
                    AddCurveToBoundaryCandidate(ents, list);
                }
                return;
            }
            if (element is LcGroup)
            {
                LcGroup ele = element as LcGroup;
                foreach (var v in ele.Elements)
                {
                    // Group members are cloned but not transformed, so their curves are used at
                    // their stored positions.
                    var ents = v.Clone();
                    
                    AddCurveToBoundaryCandidate(ents, list);
                }
            }
        }
        /// <summary>
        /// Static timers shared by every instance: Draw accumulates eval and draw time, and
        /// ExecCreate prints and resets both.
        /// </summary>
        public static DebugTimer watchEval = new DebugTimer("Eval in total");
        public static DebugTimer watchDraw = new DebugTimer("Draw in total");
        /// <summary>
        /// Number of hatch curves drawn for pattern fills since the last ExecCreate reset.
        /// </summary>
        public static int total_hatch_ele = 0;
        public static string CommandName = "";
        /// <summary>
        /// Converts every picked element into boundary candidates and asks HatchToolsApi for loops.
        /// A zero result keeps the previous BoundaryLoops but fails, so loops from an earlier pick
        /// are not taken as found.
        /// </summary>
        bool SelectBoundaryFromEntityUsingHatchTools(List<LcElement> cnadidates)
        {
            // Each element becomes one or more wrappers that tag its curves with an element Id.
            LinkedList<LcObjectWrapper> boundaryCandidates = new LinkedList<LcObjectWrapper
                >();
            foreach (var v in cnadidates)
            {
                AddCurveToBoundaryCandidate(v, boundaryCandidates);
            }
            // If no element yields curves, for example when every picked element is of an
            // unhandled type, the API is not called and the search fails.
            if (boundaryCandidates.Count != 0)
            {
                var resultLoop = new BoundaryLoops();
                // The pattern is refreshed from the dialog here as well as in CreateHatchElement.
                MainHatchPattern = HatchDlg.GetHatch();
                // The API fills resultLoop by reference and returns zero on failure; the field is
                // replaced only on a non-zero result.
                int result = HatchToolsApi.computeHatchBoundaryFromEntity(boundaryCandidates, ref resultLoop,
                    UseIslandMode, (int)CurrentIslandMode);
                if (result != 0)
                {
                    BoundaryLoops = resultLoop;
                }
                // Elements with no boundary among them fail even when an earlier pick left loops.
                return result != 0 && BoundaryLoops.numLoops() != 0;
            }
            return false;
        }
        /// <summary>
        /// Static loader shared by all instances; the pattern-name property reads its dictionary
        /// for choices and for the pattern to apply.
        /// </summary>
        static PreDefineLoader PreDefine = new PreDefineLoader();
        /// <summary>
        /// Candidates come only from elements on the active layer, and the search region is the
        /// visible viewport in world units.
        /// </summary>
        bool SeletcBounaryFromPointUsingHatchTools(Vector2 point)
        {
            LinkedList<LcObjectWrapper> boundaryCandidates = new LinkedList<LcObjectWrapper>();

            // Placeholder box replaced below by the viewport region once the viewport is known.
            Box2 region = new Box2(null, null);

            var vport = docRt.Document.ActiveViewport;
            // Viewport size in pixels is divided by the scale to get world size; a zero scale is
            // treated as 1 to avoid dividing by zero. Example: an 800×600 viewport at scale 2
            // gives a 400×300 region centred on the viewport centre.
            var pixelSize = vport.Scale != 0 ? vport.Scale : 1;

            double width = vport.Width / pixelSize;
            double height = vport.Height / pixelSize;
            // Half the world-size width and height, added to and subtracted from the centre to get
            // the region corners.
            Vector2 viewportHalfDiagonal = new Vector2(width, height) / 2;
            Vector2 viewportCenter = vport.Center;
            Vector2 min = viewportCenter - viewportHalfDiagonal;
            Vector2 max = viewportCenter + viewportHalfDiagonal;
            region = new Box2(min, max);

            // The same scale is passed as pixel density in both axes for the boundary search.
            HatchToolsApi.set_pixel_density(pixelSize, pixelSize);

            // Elements are filtered by comparing their layer name with the active layer's name.
            LcLayer currentLayer = docRt.Document.ActiveLayer;
            // The candidates come from the viewport's active element set, not from the picked
            // elements used in entity mode.
            foreach (var v in vportRt.ActiveElementSet.Elements)
            {
                if (v.Layer != currentLayer.Name)
                    continue;
                AddCurveToBoundaryCandidate(v, boundaryCandidates);
            }
            if (boundaryCandidates.Count != 0)
            {
                var resultLoop = new BoundaryLoops();
                // The picked point becomes the start point from which the API searches for an
                // enclosing boundary.
                Point2d startPoint = new Point2d();
                startPoint.XY = point;
                MainHatchPattern = HatchDlg.GetHatch();
                // Besides the candidates, the API receives the viewport region and the start
                // point; it fills resultLoop by reference and returns zero on failure.
                int result = HatchToolsApi.computeHatchBoundaryFromPoint(boundaryCandidates, region, startPoint, ref resultLoop,
                    UseIslandMode, (int)CurrentIslandMode);
                if (result != 0)
                {
                    BoundaryLoops = resultLoop;
                }
                // A point with no boundary around it fails even when an earlier pick left loops.
                return result != 0 && BoundaryLoops.numLoops() != 0;
            }
            return false;
        }

        /// <summary>
        /// Evaluates the hatch curves on every draw before painting; solid fills use the default
        /// pen, patterns the second pen variant and count toward total_hatch_ele.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            // Elements that are not hatches are ignored.
            var entity = element as LcHatch;
            if (entity == null)
                return;
            // EvalHatch runs before the empty check, so the curves it builds decide whether
            // anything is drawn.
            watchEval.Start();
            entity.EvalHatch();
            watchEval.Stop();
            // A hatch that evaluates to no curves draws nothing and skips the draw timer.
            if (entity.HatchCurves == null || entity.HatchCurves.Count == 0)
                return;
            watchDraw.Start();
            if (entity.IsSolidFill)
            {
                var hatchPen = GetDrawPen(entity);
                canvas.DrawCurves(hatchPen, entity.HatchCurves, matrix);
            }
            else
            {
                // Example: a hatch evaluating to 120 pattern lines adds 120 to the counter on each
                // draw, so redraws accumulate until the next ExecCreate resets it.
                total_hatch_ele += entity.HatchCurves.Count;
                var hatchPen = GetDrawPen(entity, true);
                canvas.DrawCurves(hatchPen, entity.HatchCurves, matrix);
            }
            watchDraw.Stop();
        }

        /// <summary>
        /// The source hatch is cloned and transformed, so the original is unchanged; the copy goes
        /// into the viewport's active element set.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            var entity = (element as LcHatch).Clone();
            entity.ApplyMatrix(matrix);
            vportRt.ActiveElementSet.InsertElement(entity);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            var entity = (element as LcHatch).Clone() as LcHatch;
            // Uniform scaling by scaleFactor about basePoint.
            var matrix = Matrix3.GetScale(scaleFactor, basePoint);
            entity.ApplyMatrix(matrix);
            vportRt.ActiveElementSet.InsertElement(entity);
        }


        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            var entity = (element as LcHatch).Clone() as LcHatch;
            // Per-axis scaling about basePoint; the source element's bounding box is also passed
            // to build the matrix.
            var matrix = Matrix3.GetScale(scaleVector, basePoint, element.BoundingBox);
            entity.ApplyMatrix(matrix);
            vportRt.ActiveElementSet.InsertElement(entity);
        }

        /// <summary>
        /// Exposes three hatch properties to the property panel: pattern name, pattern scale and
        /// rotation angle.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>()
            {
                new PropertyObserver
                {
                    Name = "PatternName",
                    DisplayName = "图案名称",
                    CategoryDisplayName = "填充",
                    PropType=PropertyType.Array,
                    Source = ele => {
                        // The choices are every pattern name in the predefined dictionary.
                        return PreDefine.HatchPatternDict.Keys.ToArray();
                    },
                    Getter =ele => {    return (ele as LcHatch).Pattern.Name; },
                    Setter = (ele,value) =>{ var hatch = ele as LcHatch;
                        // Uses a clone of the predefined pattern so editing its scale and angle
                        // does not alter the shared dictionary entry; the current scale and angle
                        // carry over to the new pattern.
                        var hatchPattern = PreDefine.HatchPatternDict.FirstOrDefault(c => c.Key == (string)value).Value.Clone();
                        hatchPattern.Scale = hatch.PatternScale;
                        hatchPattern.Angle= hatch.PatternAngle;
                        // The pattern is applied through SetProps with the pattern property key
                        // rather than by assigning the property directly.
                        hatch.SetProps((LcHatch.PN_Pattern, hatchPattern));
                    }
                },
                new PropertyObserver
                {
                    Name = "Scale",
                    DisplayName = "缩放比例",
                    CategoryDisplayName = "填充",
                    Getter =ele => {    return Math.Round((ele as LcHatch).PatternScale,4); },
                    Setter = (ele,value) =>{var scale = Convert.ToDouble(value); if(scale!=0)  (ele as LcHatch).PatternScale = scale;},
                },
                new PropertyObserver
                {
                    Name = "GlobalAngle",
                    DisplayName = "旋转角度",
                    CategoryDisplayName = "填充",
                    Getter =ele => {    return Math.Round((ele as LcHatch).PatternAngle*180/Math.PI,4); },
                    Setter = (ele,value) =>{var angle = Convert.ToDouble(value)*Math.PI/180;(ele as LcHatch).PatternAngle = angle;},
                },

            };
        }

        #region GRIP
        /// <summary>
        /// Compares components within an absolute tolerance of 1e-8, used to decide that two grips
        /// or endpoints coincide.
        /// </summary>
        bool VectorEq(Vector2 firstpoint, Vector2 secondpoint, double eps = 0.00000001)
        {
            // Both X and Y must be within eps; a difference over eps in either axis makes the
            // points unequal.
            return firstpoint.X.FloatEQ(secondpoint.X, eps) && firstpoint.Y.FloatEQ(secondpoint.Y, eps);
        }

        /// <summary>
        /// Index holds the loop index and IndexHatch the curve index within that loop; all drag
        /// code uses these two to find the curve again.
        /// </summary>
        ControlGrip MakeOnePoint(string name, Vector2 pos, int loopindex, int curveindex, LcElement element)
        {
            return MakeOnePoint(name, pos.X, pos.Y, loopindex, curveindex, element);
        }
        ControlGrip MakeOnePoint(string name, double x, double y, int loopindex, int curveindex, LcElement element)
        {
            return new ControlGrip
            {
                Element = element,
                Index = loopindex,
                IndexHatch = curveindex,
                Name = name,
                Position = new Vector2(x, y)
            };
        }
        /// <summary>
        /// Builds names of the form prefix-body-index-name, for example
        /// "Polyline2d-Line2d-3-Start"; ParseName splits on the same separator, so none of the
        /// parts may contain "-".
        /// </summary>
        string MakeName(string prefix, string body, int count, string name)
        {
            return prefix + NameSep + body + NameSep + count.ToString() + NameSep + name;
        }
        /// <summary>
        /// Result of ParseName; its defaults are what an unparsable name produces.
        /// </summary>
        class PointInfo
        {
            public PointInfo()
            {
                Prefix = NameUnknown;
                Body = NameUnknown;
                Index = 0;
                Name = NameUnknown;
            }
            public string Prefix { get; set; }
            public string Body { get; set; }
            public int Index { get; set; }
            public string Name { get; set; }
        }
        /// <summary>
        /// Names that do not split into exactly four parts give a PointInfo of "Unknown" parts and
        /// index 0. A non-numeric third part makes Int32.Parse throw.
        /// </summary>
        PointInfo ParseName(string name)
        {
            PointInfo info = new PointInfo();
            // Example: "Polyline2d-Arc2d-2-Mid" gives Prefix "Polyline2d", Body "Arc2d", Index 2
            // and Name "Mid".
            string[] parts = name.Split(new string[] { NameSep }, StringSplitOptions.None);
            if (parts.Length == 4)
            {
                info.Prefix = parts[0];
                info.Body = parts[1];
                info.Index = Int32.Parse(parts[2]);
                info.Name = parts[3];
            }
            return info;
        }
        /// <summary>
        /// Grip names encode the curve kind and role; drag code dispatches on StartsWith the kind
        /// and EndsWith the role, so renaming these constants changes behaviour. Ellipses get no
        /// grips.
        /// </summary>
        void MakeControlPoints(int loopindex, int curveindex, LcElement element, Curve2d curve, List<ControlGrip> grips)
        {
            // A line gets three grips, "Line2d Start", "Line2d Mid" and "Line2d End", all with the
            // same loop and curve index.
            if (curve.Type == Curve2dType.Line2d)
            {
                Line2d ent = curve as Line2d;
                if (ent == null)
                    return;

                grips.Add(MakeOnePoint(NameLine2d + " " + NameStart, ent.Start, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameLine2d + " " + NameMid, ent.Mid, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameLine2d + " " + NameEnd, ent.End, loopindex, curveindex, element));
            }
            else if (curve.Type == Curve2dType.Circle2d)
            {
                Circle2d circle = curve as Circle2d;
                if (circle == null)
                    return;
                // A circle gets a centre grip and four quadrant grips; for centre (0,0) and radius
                // 2 they sit at (-2,0), (0,2), (2,0) and (0,-2).
                grips.Add(MakeOnePoint(NameCircle2d + " " + NameCenter, circle.Center.X, circle.Center.Y, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameCircle2d + " " + NameLeft, circle.Center.X - circle.Radius, circle.Center.Y, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameCircle2d + " " + NameTop, circle.Center.X, circle.Center.Y + circle.Radius, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameCircle2d + " " + NameRight, circle.Center.X + circle.Radius, circle.Center.Y, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameCircle2d + " " + NameBottom, circle.Center.X, circle.Center.Y - circle.Radius, loopindex, curveindex, element));
            }
            else if (curve.Type == Curve2dType.Arc2d)
            {
                Arc2d ent = curve as Arc2d;
                if (ent == null)
                    return;
                // Start, end and mid points are stored on the arc itself so that later drags can
                // report where its endpoints were (PointMoving.From) when matching neighbours.
                ent.Startp = new Vector2(ent.Center.X + ent.Radius * Math.Cos(ent.StartAngle), ent.Center.Y + ent.Radius * Math.Sin(ent.StartAngle));
                ent.Endp= new Vector2(ent.Center.X + ent.Radius * Math.Cos(ent.EndAngle), ent.Center.Y + ent.Radius * Math.Sin(ent.EndAngle));
                ent.Midp = ent.GetMidPoint(false);
                grips.Add(MakeOnePoint(NameArc2d + " " + NameCenter, ent.Center, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameArc2d + " " + NameStart, ent.Startp, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameArc2d + " " + NameMid, ent.Midp, loopindex, curveindex, element));
                grips.Add(MakeOnePoint(NameArc2d + " " + NameEnd, ent.Endp, loopindex, curveindex, element));
            }
            else if (curve.Type == Curve2dType.Ellipse2d)
            {
                Ellipse2d ellipse = curve as Ellipse2d;
                if (ellipse == null)
                    return;
                var closed = ellipse.IsClosed;
            }
            else if (curve.Type == Curve2dType.Polyline2d)
            {
                Polyline2d polyline = curve as Polyline2d;
                if (polyline == null)
                    return;
                // Each polyline segment gets its own start, mid and end grips, with the segment
                // index j in the name so drags can find that segment again.
                for (int j = 0; j < polyline.Curve2ds.Count; j++)
                {
                    var ele = polyline.Curve2ds[j];
                    var start = LcPolyLine.GetStart(ele);
                    var end = LcPolyLine.GetEnd(ele);
                    // For segments that are neither lines nor arcs the mid stays at (0,0) and the
                    // name carries "Unknown" as its type.
                    var mid = new Vector2();
                    var typeName = NameUnknown;

                    if (ele.Type == Curve2dType.Line2d)
                    {
                            // A line segment's mid is the average of its ends; (0,0) to (4,2)
                            // gives (2,1).
                            mid = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                            typeName = NameLine2d;
                    }
                    else if (ele is Arc2d)
                    {
                        var arc = ele as Arc2d;
                        if (arc == null)
                            continue;
                        // Polyline arc mids use the arc's own direction, while single arcs and arc
                        // segments being dragged use GetMidPoint(false).
                        mid = arc.GetMidPoint(arc.IsClockwise);
                        typeName = NameArc2d;
                    }

                    grips.Add(MakeOnePoint(MakeName(NamePolyline2d, typeName, j, NameStart), start, loopindex, curveindex, element));
                    grips.Add(MakeOnePoint(MakeName(NamePolyline2d, typeName, j, NameMid), mid, loopindex, curveindex, element));
                    grips.Add(MakeOnePoint(MakeName(NamePolyline2d, typeName, j, NameEnd), end, loopindex, curveindex, element));
                
                }  
            }
        }

        /// <summary>
        /// Rebuilds TempGripList and TempHatchCenter on each call; drag code later compares against
        /// these, so they describe the grips last handed out. Grip Index is the loop index and
        /// IndexHatch the curve index within that loop.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // The list is replaced, not appended to, so grips from an earlier hatch or call are
            // dropped.
            TempGripList = new List<ControlGrip>();
            LcHatch hatch = element as LcHatch;
            if (hatch == null)
                return TempGripList.ToArray();
            // The centre grip carries loop index 0 and curve index 0 and is recognised only by its
            // name or position.
            ControlGrip grip = new ControlGrip
            {
                Element = hatch,
                Name = NameHatchCenter,
                Index = 0,
                IndexHatch = 0,
                Position = hatch.GetBoundingBox().Center
            };
            TempGripList.Add(grip);
            TempHatchCenter = grip.Position;
            // Null curves in a loop are skipped but keep their index, so IndexHatch still
            // addresses the right slot in the loop list.
            for (int i = 0; i < hatch.BoundaryLoops.numLoops(); i++)
            {
                // Loops are read by index, so grip Index values match positions in BoundaryLoops
                // at the time of this call.
                var loop = hatch.BoundaryLoops.getLoopListAt(i);
                for (int j = 0; j < loop.Count; j++)
                {
                    Curve2d curve = loop.ElementAt(j);
                    if (curve == null)
                        continue;
                    MakeControlPoints(i, j, hatch, curve, TempGripList);
                }

            }

            // When the hatch sits inside a group, it is flagged selected with a change dirty type
            // before the grips are returned.
            if(element.Parent is LcGroup)
            {
                LcElement ancient = (LcHatch)element;
                ancient.IsSelected = true;
                ancient.IsSelectChange = true;
                ancient.DirtyType = DirtyType.Change;
            }   
            return TempGripList.ToArray();
        }

        /// <summary>
        /// Preview only: draws the moved curves with the auxiliary paint and never modifies the
        /// hatch. Nothing is drawn once the drag has ended.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (TempEnd)
                return;
            if (TempHatch == null)
                return;
            var grip = TempGrip;
            // The loop is looked up from the dragged grip's loop index on the hatch's current,
            // unedited boundary.
            var loop = TempHatch.BoundaryLoops.getLoopListAt(grip.Index);
            var position = TempPosition;
            // The preview draws in the current UCS by using its inverse matrix, falling back to an
            // identity matrix when there is no UCS.
            var matrix = vportRt.CurrUcs?.InverseMatrix;
            if (matrix == null) { matrix = new Matrix3(); }

            // A drag counts as a move of the whole hatch either by the centre grip's name or when
            // the dragged grip sits exactly on the centre captured in GetControlGrips, so a
            // boundary grip that coincides with the centre moves everything.
            if (TempGrip.Name == NameHatchCenter || VectorEq(TempHatchCenter, TempGrip.Position))
            {
                // For a whole-hatch move the hatch curves are drawn shifted by the drag offset.
                var matrixZ = position - TempGrip.Position;
                // The offset vector is passed in place of a matrix, so the existing hatch curves
                // are drawn translated by it.
                canvas.DrawCurves(GetDrawPen(TempHatch, true), TempHatch.HatchCurves, matrixZ);
                return;
            }
            if (TempGrip.Name.StartsWith(NameCircle2d))
            {
                // The grip's curve index selects the circle inside the loop; if that slot holds
                // another curve kind nothing is drawn.
                var entity = loop[grip.IndexHatch] as Circle2d;
                if (entity == null)
                    return;
                if (TempGrip.Name.EndsWith(NameCenter))
                {
                    var center = TempPosition;
                    var radius = entity.Radius;
                    canvas.DrawArc(Constants.AuxOrangePaint, center, radius, 0, Math.PI * 2, false, matrix);
                }
                else
                {
                    var center = entity.Center;
                    // Example: centre (0,0) with the pointer at (3,4) previews a circle of radius
                    // 5.
                    var radius = Vector2.Distance(TempPosition, center);
                    canvas.DrawArc(Constants.AuxOrangePaint, center, radius, 0, Math.PI * 2, false, matrix);
                }
            }
            else if (TempGrip.Name.StartsWith(NameArc2d))
            {
                // Each Draw* helper previews its own curve and returns the endpoint movements it
                // caused, which DrawSiblings then applies to neighbours in the preview.
                var sibling = DrawArc(canvas, loop, grip, matrix, position);
                DrawSiblings(canvas, loop, grip, sibling, matrix);
            }
            else if (TempGrip.Name.StartsWith(NameLine2d))
            {
                var sibling = DrawLine(canvas, loop, grip, matrix, position);
                DrawSiblings(canvas, loop, grip, sibling, matrix);
            }
            else if (TempGrip.Name.StartsWith(NamePolyline2d))
            {
                var sibling = DrawPolyline(canvas, loop, grip, matrix, position);
                DrawSiblings(canvas, loop, grip, sibling, matrix);
            }
        }

        /// <summary>
        /// Previews neighbouring curves whose grips sat on a moved endpoint, using the same helpers
        /// as the dragged curve.
        /// </summary>
        private void DrawSiblings(LcCanvas2d canvas, List<Curve2d> loop, ControlGrip grip, List<PointMoving> mov, Matrix3 mat)
        {
            if (mov.Count == 0)
                return;
            var gripList = TempGripList;
            foreach (var v in mov)
            {
                foreach (var p in gripList)
                {
                    // Same neighbour rule as SetSiblings, but only draws the preview and changes
                    // nothing.
                    if (p != grip && p.Index == grip.Index && p.IndexHatch != grip.IndexHatch && VectorEq(p.Position, v.From))
                    {
                        var ele = loop[p.IndexHatch];
                        if (ele == null)
                            continue;
                        if (ele is Line2d)
                            DrawLine(canvas, loop, p, mat, v.To);
                        else if (ele is Arc2d)
                            DrawArc(canvas, loop, p, mat, v.To);
                        else if (ele is Polyline2d)
                            DrawPolyline(canvas, loop, p, mat, v.To);
                    }
                }
            }
        }
        /// <summary>
        /// Previews the dragged line and returns PointMoving pairs of old and new endpoint
        /// positions.
        /// </summary>
        private List<PointMoving> DrawLine(LcCanvas2d canvas, List<Curve2d> loop, ControlGrip grip, Matrix3 mat, Vector2 pos)
        {
            var ret = new List<PointMoving>();
            var entity = loop[grip.IndexHatch] as Line2d;
            if (entity == null)
                return ret;
            
            // A mid grip translates the whole line; start or end grips move one endpoint and
            // report only that endpoint as moved.
            if (grip.Name.EndsWith(NameMid))
            {
                // Example: a line from (0,0) to (4,0) has its mid at (2,0); dragging that grip to
                // (2,3) gives an offset of (0,3), a preview from (0,3) to (4,3), and two reported
                // moves.
                var matrix = pos - entity.Mid;
                var p0 = entity.Start + matrix;
                var p1 = entity.End + matrix;
                canvas.DrawLine(Constants.AuxOrangePaint, p0, p1, mat);

                ret.Add(new PointMoving(entity.Start, p0));
                ret.Add(new PointMoving(entity.End, p1));
            }
            else if (grip.Name.EndsWith(NameStart))
            {
                var p0 = pos;
                var p1 = entity.End;
                canvas.DrawLine(Constants.AuxOrangePaint, p0, p1, mat);
                ret.Add(new PointMoving(entity.Start, p0));
            }
            else // NameEnd
            {
                var p0 = entity.Start;
                var p1 = pos;
                canvas.DrawLine(Constants.AuxOrangePaint, p0, p1, mat);
                ret.Add(new PointMoving(entity.End, p1));
            }
            return ret;
        }
        /// <summary>
        /// Previews the dragged arc; its reported old positions are the Startp and Endp stored on
        /// the arc by MakeControlPoints.
        /// </summary>
        private List<PointMoving> DrawArc(LcCanvas2d canvas, List<Curve2d> loop, ControlGrip grip, Matrix3 mat, Vector2 pos)
        {
            var ret = new List<PointMoving>();
            var entity = loop[grip.IndexHatch] as Arc2d;
            if (entity == null)
                return ret;
            // A centre grip keeps radius and angles, so both endpoints move by the same offset as
            // the centre.
            if (grip.Name.EndsWith(NameCenter))
            {
                var center = pos;
                var radius = entity.Radius;
                // The endpoints are recomputed around the new centre with the unchanged radius and
                // angles.
                var start = new Vector2(center.X + entity.Radius * Math.Cos(entity.StartAngle), center.Y + entity.Radius * Math.Sin(entity.StartAngle));
                var end = new Vector2(center.X + entity.Radius * Math.Cos(entity.EndAngle), center.Y + entity.Radius * Math.Sin(entity.EndAngle));
                ret.Add(new PointMoving(entity.Startp, start));
                ret.Add(new PointMoving(entity.Endp, end));
                canvas.DrawArc(Constants.AuxOrangePaint, center, radius, entity.StartAngle, entity.EndAngle, false, mat);
            }
            else
            {
                Vector2 mid;
                Vector2 start;
                Vector2 end;
                // Dragging the mid grip reshapes the arc without moving its endpoints, so no
                // movement is reported and neighbours stay put.
                if (grip.Name.EndsWith(NameMid))
                {
                    mid = pos;
                    start = new Vector2(entity.Center.X + entity.Radius * Math.Cos(entity.StartAngle), entity.Center.Y + entity.Radius * Math.Sin(entity.StartAngle));
                    end = new Vector2(entity.Center.X + entity.Radius * Math.Cos(entity.EndAngle), entity.Center.Y + entity.Radius * Math.Sin(entity.EndAngle));
                }
                else if (grip.Name.EndsWith(NameStart))
                {
                    // When an endpoint is dragged, the current mid point is kept as the arc's
                    // third point.
                    mid = entity.GetMidPoint(false);
                    start = pos;
                    end = new Vector2(entity.Center.X + entity.Radius * Math.Cos(entity.EndAngle), entity.Center.Y + entity.Radius * Math.Sin(entity.EndAngle));
                    ret.Add(new PointMoving(entity.Startp, start));
                }
                else // EndA
                {
                    mid = entity.GetMidPoint(false);
                    start = new Vector2(entity.Center.X + entity.Radius * Math.Cos(entity.StartAngle), entity.Center.Y + entity.Radius * Math.Sin(entity.StartAngle));
                    end = pos;
                    ret.Add(new PointMoving(entity.Endp, end));
                }
                // For start, mid or end grips the arc is rebuilt through three points, with the
                // other two taken from the current angles and mid point.
                var newArc = Arc2d.CreateARC(start, mid, end);
                canvas.DrawArc(Constants.AuxOrangePaint, newArc.Center, newArc.Radius, newArc.StartAngle, newArc.EndAngle, newArc.IsClockwise, mat);
            }
            return ret;
        }
        private List<PointMoving> DrawPolyline(LcCanvas2d canvas, List<Curve2d> loop, ControlGrip grip, Matrix3 mat, Vector2 pos)
        {
            var ret = new List<PointMoving>();
            var entity = loop[grip.IndexHatch] as Polyline2d;
            if (entity == null)
                return ret;
            // The grip name gives the segment index and the role (Start, Mid or End) within the
            // polyline.
            var info = ParseName(grip.Name);
            var current = entity.Curve2ds[info.Index];
            // The dragged segment is previewed first; the movements it returns drive the preview
            // of the segments that touch it.
            var siblings = DrawPolylineElement(canvas, current, pos, info.Name, mat);

            // Movements consumed by a segment inside this polyline are not passed back out; only
            // those no inner segment shares are returned so DrawSiblings can apply them to other
            // curves of the loop.
            var usedList = new HashSet<PointMoving>();
            for (int i = 0; i < entity.Curve2ds.Count; i++)
            {
                if (i == info.Index)
                    continue;
                var other = entity.Curve2ds[i];
                var start = LcPolyLine.GetStart(other);
                var end = LcPolyLine.GetEnd(other);
                bool found = false;
                foreach (var p in siblings)
                {
                    // A segment whose start matches the moved point is previewed with a moved
                    // start; otherwise a match on its end moves the end.
                    if (VectorEq(p.From, start))
                    {
                        found = true;
                        DrawPolylineElement(canvas, other, p.To, NameStart, mat);
                        usedList.Add(p);
                        break;
                    }
                    else if (VectorEq(p.From, end))
                    {
                        found = true;
                        DrawPolylineElement(canvas, other, p.To, NameEnd, mat);
                        usedList.Add(p);
                        break;
                    }
                }
                if (!found)
                {
                    // Segments untouched by the drag are drawn as they are, so the whole polyline
                    // appears in the preview.
                    canvas.DrawCurve(Constants.AuxOrangePaint, other, mat);
                }
            }
            foreach (var p in siblings)
            {
                if (!usedList.Contains(p))
                    ret.Add(p);
            }
            return ret;
        }
        /// <summary>
        /// Previews one polyline segment with the given role moved to pos and returns the endpoint
        /// movements it caused.
        /// </summary>
        private List<PointMoving> DrawPolylineElement(LcCanvas2d canvas, Curve2d curve, Vector2 pos, string gripname, Matrix3 mat)
        {
            var ret = new List<PointMoving>();
            if (curve is Line2d)
            {
                var entity = curve as Line2d;
                if (entity == null)
                    return ret;
                Vector2 start = entity.Start;
                Vector2 end = entity.End;
                if (gripname == NameStart)
                {
                    start = pos;
                    ret.Add(new PointMoving(entity.Start, start));
                }
                else if (gripname == NameEnd)
                {
                    end = pos;
                    ret.Add(new PointMoving(entity.End, end));
                }
                else if (gripname == NameMid)
                {
                    // For a mid drag of a line segment both ends shift by the same offset; (0,0)
                    // to (2,2) dragged by its mid to (1,2) becomes (0,1) to (2,3).
                    var matrix = pos - ((start + end) / 2);
                    start = start + matrix;
                    end = end + matrix;
                    ret.Add(new PointMoving(entity.Start, start));
                    ret.Add(new PointMoving(entity.End, end));
                }
                canvas.DrawLine(Constants.AuxOrangePaint, start, end, mat);
            }
            else if (curve is Arc2d)
            {
                var entity = curve as Arc2d;
                if (entity == null)
                    return ret;
                var start = LcPolyLine.GetStart(curve);
                // For arc segments the start and end come from the polyline helpers and the mid
                // from GetMidPoint(false); the three points rebuild the arc below.
                var mid = entity.GetMidPoint(false);
                var end = LcPolyLine.GetEnd(curve);
                if (gripname == NameStart)
                {
                    var oldStart = start;
                    start = pos;
                    ret.Add(new PointMoving(oldStart, start));
                }
                else if (gripname == NameEnd)
                {
                    var oldEnd = end;
                    end = pos;
                    ret.Add(new PointMoving(oldEnd, end));
                }
                else if (gripname == NameMid)
                {
                    // Moving an arc segment's mid changes only its bulge and reports no endpoint
                    // movement.
                    mid = pos;
                }
                var newArc = Arc2d.CreateARC(start, mid, end);
                canvas.DrawArc(Constants.AuxOrangePaint, newArc.Center, newArc.Radius, newArc.StartAngle, newArc.EndAngle, newArc.IsClockwise, mat);
            }
            return ret;
        }

        /// <summary>
        /// Called repeatedly during a drag; every call refreshes the Temp* state, and only the
        /// final call with isEnd set changes the hatch.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            LcHatch hatch = element as LcHatch;
            if (hatch == null)
                return;

            TempHatch = hatch;
            TempGrip = grip;
            TempPosition = position;
            TempEnd = isEnd;

            // Intermediate calls only record state for DrawDragGrip; the boundary is changed once,
            // when the drag ends, using the current snap point if there is one.
            if (isEnd)
            {
                var pos = position;
                if (vportRt.SnapRt?.Current != null)
                {
                    // When a snap is active, the snapped point replaces the raw pointer position
                    // for the final edit.
                    pos = vportRt.SnapRt.Current.SnapPoint;
                }
                var redraw = false;
                // Edits go to a clone of the loops and are assigned back only when something
                // changed, so an early return on a type mismatch leaves the hatch as it was.
                var newLoop = hatch.BoundaryLoops.Clone();
                // Same centre test as DrawDragGrip; the move shifts both the pattern origin and
                // every loop by the drag offset so the pattern stays fixed relative to the
                // boundary.
                if (grip.Name == NameHatchCenter || VectorEq(TempHatchCenter, TempGrip.Position))
                {
                    // Example: a grip at (10,10) released at (15,12) gives an offset of (5,2),
                    // which is added to the pattern origin and to every loop.
                    var matrix = pos - grip.Position;

                    hatch.PatternOrigin = (hatch.PatternOrigin + matrix);
                    newLoop.Translate(matrix);
                    redraw = true;
                }
                else if (grip.Name.StartsWith(NameCircle2d))
                {
                    // The circle is looked up in the cloned loops, so the hatch's own loops stay
                    // unchanged until the assignment below.
                    var entity = newLoop.getLoopListAt(grip.Index)[grip.IndexHatch] as Circle2d;
                    if (entity == null)
                        return;
                    if (grip.Name.EndsWith(NameCenter))
                    {
                        entity.Center = pos;
                        redraw = true;
                    }
                    else
                    {
                        var radius = Vector2.Distance(pos, entity.Center);
                        // Any non-centre circle grip sets the radius to the distance from the
                        // release point to the centre.
                        entity.Radius = radius;
                        redraw = true;
                    }
                }
                else if (grip.Name.StartsWith(NameArc2d))
                {
                    var loop = newLoop.getLoopListAt(grip.Index);
                    // The arc is edited in the cloned loop first, then the movements it reports
                    // are applied to connected curves in the same loop.
                    var sibling = SetArc(loop, grip, pos);
                    SetSiblings(loop, grip, sibling);
                    redraw = true;
                }
                else if (grip.Name.StartsWith(NameLine2d))
                {
                    // Lines follow the same pattern: edit the dragged line, then move neighbours
                    // that shared its old endpoints.
                    var loop = newLoop.getLoopListAt(grip.Index);
                    var sibling = SetLine(loop, grip, pos);
                    SetSiblings(loop, grip, sibling);
                    redraw = true;
                }
                else if (grip.Name.StartsWith(NamePolyline2d))
                {
                    // For polylines, movements already used by segments of the same polyline are
                    // not passed on to other loop curves.
                    var loop = newLoop.getLoopListAt(grip.Index);
                    var sibling = SetPolyline(loop, grip, pos);
                    SetSiblings(loop, grip, sibling);
                    redraw = true;
                }
                // The bounding box is reset because the centre grip and later drags derive from
                // it.
                if (redraw)
                {
                    hatch.BoundaryLoops = newLoop;
                    hatch.ResetBoundingBox();
                }
                // Selections are cleared and editors refreshed at the end of every completed drag,
                // whether or not the boundary changed.
                this.docRt.Action.ClearSelects();
                this.docRt.RefreshDrawingEditors();
            }
        }

        /// <summary>
        /// Only one level of propagation: the movements returned by neighbour updates here are
        /// discarded.
        /// </summary>
        private void SetSiblings(List<Curve2d> loop, ControlGrip grip, List<PointMoving> mov)
        {
            if (mov.Count == 0)
                return;
            // The neighbour search uses the grips from the last GetControlGrips call, not grips
            // rebuilt from the edited loop.
            var gripList = TempGripList;
            foreach (var v in mov)
            {
                foreach (var p in gripList)
                {
                    // A neighbour is any other curve of the same loop whose grip sat exactly where
                    // a moved endpoint used to be; it gets the same new position so the loop stays
                    // connected. Matching relies on TempGripList from the last GetControlGrips
                    // call, so positions must still match the loop being edited.
                    if (p != grip && p.Index == grip.Index && p.IndexHatch != grip.IndexHatch && VectorEq(p.Position, v.From))
                    {
                        var ele = loop[p.IndexHatch];
                        if (ele == null)
                            continue;
                        if (ele is Line2d)
                            SetLine(loop, p, v.To);
                        else if (ele is Arc2d)
                            SetArc(loop, p, v.To);
                        else if (ele is Polyline2d)
                            SetPolyline(loop, p, v.To);
                    }
                }
            }
        }
        /// <summary>
        /// Changes the line in place and returns PointMoving pairs of old and new positions for
        /// every endpoint that moved.
        /// </summary>
        private List<PointMoving> SetLine(List<Curve2d> loop, ControlGrip grip, Vector2 pos)
        {
            var ret = new List<PointMoving>();
            var entity = loop[grip.IndexHatch] as Line2d;
            if (entity == null)
                return ret;
            if (grip.Name.EndsWith(NameMid))
            {
                var matrix = pos - entity.Mid;
                var p0 = entity.Start + matrix;
                var p1 = entity.End + matrix;
                // The old positions are recorded before Start and End are assigned, so From always
                // holds where the endpoint was.
                ret.Add(new PointMoving(entity.Start, p0));
                ret.Add(new PointMoving(entity.End, p1));
                entity.Start = p0;
                entity.End = p1;
            }
            else if (grip.Name.EndsWith(NameStart))
            {
                var p0 = pos;
                var p1 = entity.End;
                ret.Add(new PointMoving(entity.Start, p0));
                entity.Start = p0;
            }
            else // NameEnd
            {
                var p0 = entity.Start;
                var p1 = pos;
                ret.Add(new PointMoving(entity.End, p1));
                entity.End = p1;
            }
            return ret;
        }
        /// <summary>
        /// Edits the arc in place; example: radius 1, angles 0 to π/2, centre moved from (0,0) to
        /// (2,0) reports moves to (3,0) and (2,1).
        /// </summary>
        private List<PointMoving> SetArc(List<Curve2d> loop, ControlGrip grip, Vector2 pos)
        {
            var ret = new List<PointMoving>();
            var arc = loop[grip.IndexHatch] as Arc2d;
            if (arc == null)
                return ret;
            if (grip.Name.EndsWith(NameCenter))
            {
                var center = pos;
                // The radius is kept, so the new endpoints lie at the same angles around the new
                // centre.
                var radius = arc.Radius;
                var start = new Vector2(center.X + arc.Radius * Math.Cos(arc.StartAngle), center.Y + arc.Radius * Math.Sin(arc.StartAngle));
                var end = new Vector2(center.X + arc.Radius * Math.Cos(arc.EndAngle), center.Y + arc.Radius * Math.Sin(arc.EndAngle));
                ret.Add(new PointMoving(arc.Startp, start));
                ret.Add(new PointMoving(arc.Endp, end));

                // Only the centre is assigned; radius and angles are unchanged, which moves the
                // endpoints as reported above.
                arc.Center = new Vector2(center.X, center.Y);
            }
            else
            {
                Vector2 mid;
                Vector2 start;
                Vector2 end;
                if (grip.Name.EndsWith(NameMid))
                {
                    // A mid drag keeps both endpoints and reports nothing, so neighbouring curves
                    // are not moved.
                    mid = pos;
                    start = new Vector2(arc.Center.X + arc.Radius * Math.Cos(arc.StartAngle), arc.Center.Y + arc.Radius * Math.Sin(arc.StartAngle));
                    end = new Vector2(arc.Center.X + arc.Radius * Math.Cos(arc.EndAngle), arc.Center.Y + arc.Radius * Math.Sin(arc.EndAngle));
                }
                else if (grip.Name.EndsWith(NameStart))
                {
                    // For an endpoint drag the current mid point is kept as the third point of the
                    // rebuilt arc.
                    mid = arc.GetMidPoint(false);
                    start = pos;
                    end = new Vector2(arc.Center.X + arc.Radius * Math.Cos(arc.EndAngle), arc.Center.Y + arc.Radius * Math.Sin(arc.EndAngle));
                    ret.Add(new PointMoving(arc.Startp, start));
                }
                else // EndA
                {
                    mid = arc.GetMidPoint(false);
                    start = new Vector2(arc.Center.X + arc.Radius * Math.Cos(arc.StartAngle), arc.Center.Y + arc.Radius * Math.Sin(arc.StartAngle));
                    end = pos;
                    ret.Add(new PointMoving(arc.Endp, end));
                }
                // The rebuilt arc is copied into the existing object so the loop list keeps the
                // same instance at this index.
                var newArc = Arc2d.CreateARC(start, mid, end);
                arc.Copy(newArc);
                
            }
            return ret;
        }
        /// <summary>
        /// Edits one polyline segment in place, carries the move to touching segments of the same
        /// polyline, and returns only the movements left over.
        /// </summary>
        private List<PointMoving> SetPolyline(List<Curve2d> loop, ControlGrip grip, Vector2 pos)
        {
            var ret = new List<PointMoving>();
            var entity = loop[grip.IndexHatch] as Polyline2d;
            if (entity == null)
                return ret;
            var info = ParseName(grip.Name);
            // The segment index comes from the grip name, so it refers to the segment order at the
            // time the grips were made.
            var current = entity.Curve2ds[info.Index];
            var siblings = SetPolylineElement(current, pos, info.Name);

            // Same filtering as DrawPolyline: a movement used inside the polyline is not returned,
            // so neighbouring loop curves only see endpoints that leave the polyline.
            var usedList = new HashSet<PointMoving>();
            for (int i = 0; i < entity.Curve2ds.Count; i++)
            {
                if (i == info.Index)
                    continue;
                var other = entity.Curve2ds[i];
                var start = LcPolyLine.GetStart(other);
                var end = LcPolyLine.GetEnd(other);
                // The first matching movement wins; a segment whose start and end both match is
                // updated at one end only.
                foreach (var p in siblings)
                {
                    if (VectorEq(p.From, start))
                    {
                        // A touching segment gets the moved endpoint as its start; movements it
                        // returns in turn are discarded.
                        SetPolylineElement(other, p.To, NameStart);
                        usedList.Add(p);
                        break;
                    }
                    else if (VectorEq(p.From, end))
                    {
                        SetPolylineElement(other, p.To, NameEnd);
                        usedList.Add(p);
                        break;
                    }
                }
            }
            foreach (var p in siblings)
            {
                if (!usedList.Contains(p))
                    ret.Add(p);
            }
            return ret;
        }
        /// <summary>
        /// Edits one polyline segment in place and returns the endpoint movements, mirroring
        /// DrawPolylineElement but writing to the curve.
        /// </summary>
        private List<PointMoving> SetPolylineElement(Curve2d curve, Vector2 pos, string gripname)
        {
            var ret = new List<PointMoving>();
            if (curve is Line2d)
            {
                var entity = curve as Line2d;
                if (entity == null)
                    return ret;
                Vector2 start = entity.Start;
                Vector2 end = entity.End;
                if (gripname == NameStart)
                {
                    start = pos;
                    ret.Add(new PointMoving(entity.Start, start));
                }
                else if (gripname == NameEnd)
                {
                    end = pos;
                    ret.Add(new PointMoving(entity.End, end));
                }
                else if (gripname == NameMid)
                {
                    // Example: a segment from (0,0) to (2,0) dragged by its mid to (1,1) shifts
                    // both ends by (0,1), giving (0,1) to (2,1).
                    var matrix = pos - ((start + end) / 2);
                    start = start + matrix;
                    end = end + matrix;
                    ret.Add(new PointMoving(entity.Start, start));
                    ret.Add(new PointMoving(entity.End, end));
                }
                // Start and End are written after the movements are recorded, so From holds the
                // old positions.
                entity.Start = start;
                entity.End = end;
            }
            else if (curve is Arc2d)
            {
                var entity = curve as Arc2d;
                if (entity == null)
                    return ret;
                var start = LcPolyLine.GetStart(curve);
                var mid = entity.GetMidPoint(false);
                var end = LcPolyLine.GetEnd(curve);
                if (gripname == NameStart)
                {
                    var oldStart = start;
                    start = pos;
                    ret.Add(new PointMoving(oldStart, start));
                }
                else if (gripname == NameEnd)
                {
                    var oldEnd = end;
                    end = pos;
                    ret.Add(new PointMoving(oldEnd, end));
                }
                else if (gripname == NameMid)
                {
                    mid = pos;
                }
                // The arc is rebuilt through the three points and copied into the existing
                // segment, so the polyline keeps the same object at that index.
                var newArc = Arc2d.CreateARC(start, mid, end);
                entity.Copy(newArc);
            }
            return ret;
        }
        #endregion
    }
}
