/*
 * Draws component instances in 2D and provides their ribbon buttons, property-panel entries,
 * Position-grip dragging and several interactive commands. Drawing goes through DrawComDefault,
 * which takes each shape group from ComponentScale3dHelper and draws its outline, hatches,
 * selection highlight and embedded elements. The pen comes from the group's style, or else from a
 * material-derived layer, or else the default pen. Some fields are shared between a command and
 * its preview: ExecChangeXNormal sets Sp, Inputer and SelEles, which DrawAuxLines reads, and
 * InsertCom sets pInputer and tmpComIns, which DrawTemp reads. Two forms are static and shared by
 * every instance: the component selection runtime and the material form.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Base action for component instances. Subclasses override the virtual hooks (in-place edit
    /// object, edit-start and edit-end callbacks, grip-drag steps and view-ref buttons) and reuse
    /// the drawing, property and command code below.
    /// </summary>
    public class ComponentInstance2dAction : ElementAction, IViewRefDrawingTabMenu, IComponentInstance2dAction
    {
        /// <summary>
        /// The parameterless constructor is the one Initilize uses for the registered shared
        /// action. The second constructor binds the action to a document editor through the base
        /// class.
        /// </summary>
        public ComponentInstance2dAction() { }
        public ComponentInstance2dAction(IDocumentEditor docEditor) : base(docEditor) { }
        /// <summary>
        /// Creates one action object and stores it in ElementActions.GeneralComponentInstance. It
        /// also maps BuiltinElementType.GeneralComponentInstance to that same object in the
        /// document-wide action table, so lookups by type and by the static field both return it.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.GeneralComponentInstance = new ComponentInstance2dAction();
            LcDocument.ElementActions.Add(BuiltinElementType.GeneralComponentInstance, ElementActions.GeneralComponentInstance);
        }
        /// <summary>
        /// Both Draw overloads forward to the matching DrawComDefault overload, one with a
        /// transform matrix and one with a plain offset, passing this action's viewport runtime.
        /// The element is cast with "as", so the shared drawing code receives the instance through
        /// the IComponentInstance interface.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DrawComDefault(canvas, this, vportRt, element as IComponentInstance, matrix);
        }
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            DrawComDefault(canvas, this, vportRt, element as IComponentInstance, offset);
        }
        #region 右键菜单
        /// <summary>
        /// Returns a new empty list at this level, so a view ref gets no extra buttons for
        /// component instances unless a subclass overrides this.
        /// </summary>
        public virtual List<TabButtonGroup> GetViewEditTabButtons(LcViewRef viewRef, Vector2 point, LcElement eleInView)
        {
            return new List<TabButtonGroup>();
        }
        #endregion
        /// <summary>
        /// Keeps every group from the base action and appends one group with two command buttons.
        /// Because IsCommand is true, each button's Name is the command it triggers. REFEDIT is
        /// also what GetDoubleClickCmd returns.
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var groups = base.GetTabButtonGroups();
            TabButtonGroup a = new TabButtonGroup()
            {
                Name = "ComponentInstance",
                Text = "构件实例",
                Buttons = new List<TabButton>()
                {
                    new TabButton(){Name="REFEDIT",Text="构件在位编辑",IsCommand=true},
                    new TabButton(){Name="LocateCom3D",Text="定位空间视口",IsCommand=true},
                }
            };
            groups.Add(a);
            return groups;
        }
        /// <summary>
        /// 获取构件在位编辑视口类型
        /// </summary>
        /// <param name="com"></param>
        /// <returns></returns>
        public virtual ViewportEditingObject GetInstanceEditObj(IComponentInstance com)
        {
            return null;
        }
        //在原地编辑前
        public virtual void OnActionStart(DocumentRuntime docRt, IComponentInstance com)
        {
        }
        //在原地编辑后
        public virtual void OnActionEnd(DocumentRuntime docRt, IComponentInstance com)
        {
        }
        /// <summary>
        /// Every double-click on an instance gives REFEDIT, whatever the hit location or polygon,
        /// so double-click and the first tab button run the same command.
        /// </summary>
        public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
        {
            return "REFEDIT";
        }
        #region 倾斜轴
        /// <summary>
        /// State shared with DrawAuxLines. The flag turns the preview on, Sp is the picked start of
        /// the tilt axis, and Inputer's live InputP gives the moving end point.
        /// </summary>
        bool isChangeXNormal = false;
        Vector2 Sp=null;
        Vector2 Ep=null;
        /// <summary>
        /// Holds the distinct component instances picked in the selection step; it is null outside
        /// the command.
        /// </summary>
        private List<LcComponentInstance> SelEles;
        PointInputer Inputer;
        /// <summary>
        /// Sets XNormal on the selected instances from a two-point axis. Because the method is
        /// async void, its caller cannot await or observe it. The finally block resets
        /// isChangeXNormal even if an awaited prompt throws, so the preview never stays on.
        /// </summary>
        public async void ExecChangeXNormal(string[] args = null)
        {
            try
            {
                // Names the running command and clears any earlier snap reference point.
                // StartAction opens the action that EndAction closes at the end of this method.
                currExcuteName = "ChangeXNormal";
                docRt.Document.SnapPrePoint=null;
                StartAction();
                isChangeXNormal = true;
                Inputer = new(docEditor);
                ElementSetInputer eleInp = new(docEditor);
                bool isCancelled = false;
                // Repeats the element prompt until at least one LcComponentInstance is picked. A
                // selection that holds only other element types starts a fresh, empty list and
                // asks again.
                do
                {
                    SelEles=new List<LcComponentInstance>();
                    var rslt = await eleInp.Execute("请选择要修改的元素：");
                    // A cancelled prompt, or a result without a value, ends the selection step and
                    // sets isCancelled so the axis loop below is skipped.
                    if (eleInp.isCancelled)
                    {
                        Cancel();
                        isCancelled = true;
                        break;
                    }
                    if (rslt == null || rslt.ValueX == null)
                    {
                        Cancel();
                        isCancelled = true;
                        break;
                    }
                    // ValueX is cast to List<LcElement>. Elements that are not LcComponentInstance
                    // are dropped, and the Contains check keeps an instance from being added
                    // twice.
                    foreach (var item in (List<LcElement>)rslt.ValueX)
                    {
                        if(item is LcComponentInstance ins && !SelEles.Contains(ins))
                        {
                            SelEles.Add(ins);
                        }
                    }
                } while (SelEles.Count==0);
                // The loop body applies the axis and breaks, so it completes at most once. It only
                // repeats through continue, when the start-point prompt returns a result with no
                // value.
                while (!isCancelled)
                {
                    Sp = null;
                    Ep = null;
                    // Switches dynamic input to angle entry before each point prompt.
                    Inputer.InputSystem.DynamicInput.SetInputAngle();
                    var result = await Inputer.Execute($"请选择水平倾角旋转轴起点：", false);
                    if (Inputer.isCancelled)
                    {
                        Cancel();
                        break;
                    }
                    if (result == null)
                    {
                        Cancel();
                        break;
                    }
                    if (result.ValueX == null)
                    {
                        continue;
                    }
                    Sp = (Vector2)result.ValueX;
                    // Asks for the end point again while the result has no value. Cancelling, or a
                    // null result, sets isCancelled so the outer loop also stops.
                    do
                    {
                        Inputer.InputSystem.DynamicInput.SetInputAngle();
                        result = await Inputer.Execute($"请选择水平倾角旋转轴终点", false);
                        if (Inputer.isCancelled || result == null)
                        {
                            Cancel();
                            isCancelled = true;
                            break;
                        }
                    } while (result.ValueX == null);
                    if (isCancelled)
                    {
                        break;
                    }
                    Ep = (Vector2)result.ValueX;
                    // The axis direction is Ep minus Sp, turned into a 3D vector and normalized.
                    // For example, Sp (0,0) and Ep (3,4) give (0.6,0.8). When both points are
                    // equal, the result equals the origin and the next line replaces it with the X
                    // axis.
                    Vector3 vector = Ep.Clone().Sub(Sp).ToVector3().Normalize();
                    if(vector.Equals(Vector3.Origin)) { vector = Vector3.XAxis; }
                    // Every selected instance gets the same direction vector object.
                    foreach (var item in SelEles)
                    {
                        item.XNormal = vector;
                    }
                    break;
                }
                // Clears the inputer, selection and points so DrawAuxLines stops drawing. This
                // code also runs after a cancel, because the cancel paths only break out of the
                // loops, and it then calls EndAction.
                eleInp = null;
                Inputer = null;
                SelEles = null;
                Sp = null;
                Ep = null;
                isFinish = false;
                EndAction();
            }
            finally
            {
                isChangeXNormal = false;
            }
        }
        #endregion
        /// <summary>
        /// Draws the base aux lines first. While the tilt command has a start point and a live
        /// cursor, it draws a rubber-band line and a ghost of each selected instance using the
        /// cursor-based direction, with the same zero-length fallback to the X axis.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            base.DrawAuxLines(canvas);
            if (isChangeXNormal&&Sp!=null&&Inputer.InputP!=null)
            {
                canvas.DrawLine(Constants.DraggingPen,Sp,Inputer.InputP);
                Vector3 vector = Inputer.InputP.Clone().Sub(Sp).ToVector3().Normalize();
                if (vector.Equals(Vector3.Origin)) { vector = Vector3.XAxis; }
                foreach (var item in SelEles)
                {
                    // Draws a clone, so the preview's XNormal never touches the document element;
                    // only the confirmed end point in ExecChangeXNormal changes the real
                    // instances.
                    LcComponentInstance com = item.Clone() as LcComponentInstance;
                    com.XNormal = vector;
                    var shapes=com.GetShapesToDraw().SelectMany(cs => cs.Curve2ds);
                    canvas.DrawCurves(Constants.DraggingPen,shapes, (Matrix3)null);
                }
            }
        }
        /// <summary>
        /// Adds a Position grip at the instance position (as a 2D point) before the base grips.
        /// Elements that are not LcComponentInstance get only the base grips.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            ListEx<ControlGrip> list = new();
            var com = element as LcComponentInstance;
            if (com != null)
            {
                var position = new ControlGrip
                {
                    Element = com,
                    Name = "Position",
                    Position = com.Position.ToVector2()
                };
                list.Add(position);
            }
            var baseDrag=base.GetControlGrips(element);
            if(baseDrag!=null)
                list.AddRange(baseDrag);
            return list.ToArray();
        }
        /// <summary>
        /// Drag state shared with DrawDragGrip. A non-null _component means a drag is in progress,
        /// and _position is the latest unsnapped cursor point.
        /// </summary>
        string _gripName;
        Vector2 _position;
        LcComponentInstance _component;
        /// <summary>
        /// Calls made while dragging only record the state. SetDragingPositionGripStart runs once,
        /// on the first Position call while no drag is active. The final call applies the drop
        /// point and clears _component and _gripName, which ends the preview.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var comInstance = element as LcComponentInstance;
            if (!isEnd)
            {
                if (_component == null && grip.Name == "Position")
                {
                    SetDragingPositionGripStart(comInstance);
                }
                _component = comInstance;
                _gripName = grip.Name;
                _position = position;
                return;
            }
            Vector2 dragPoint = position;
            // When snapping has a current point, that point replaces the raw cursor position as
            // the drop location.
            if (vportRt.SnapRt?.Current != null)
            {
                dragPoint = vportRt.SnapRt.Current.SnapPoint;
            }
            if (grip.Name == "Position")
            {
                SetDragingPositionGripEnd(dragPoint, comInstance);
            }
            _component = null;
            _gripName = null;
        }
        /// <summary>
        /// Draws nothing unless a drag is active, and draws a preview only for the Position grip.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_component == null) return;
            if (_gripName == "Position")
            {
                DrawDragingPositionGrip(canvas, _position, _component);
            }
        }
        #region 拖动构件实例夹点
        /// <summary>
        /// Empty hook called once when a Position drag begins.
        /// </summary>
        public virtual void SetDragingPositionGripStart(LcComponentInstance comInstance)
        {
        }
        /// <summary>
        /// Draws the instance shapes shifted by the cursor's distance from the instance. For
        /// example, position (100,50) and cursor (130,40) give offset (30,-10).
        /// </summary>
        public virtual void DrawDragingPositionGrip(LcCanvas2d canvas, Vector2 dragPoint, LcComponentInstance comInstance)
        {
            Vector2 dragOffset = dragPoint - comInstance.Position.ToVector2();
            var shapes = comInstance.GetShapesToDraw().SelectMany(cs => cs.Curve2ds);
            canvas.DrawCurves(Constants.DraggingPen, shapes, dragOffset);
        }

        /// <summary>
        /// Moves the instance in X and Y and keeps its Z. Dropping at (130,40) an instance at
        /// (100,50,3) gives (130,40,3).
        /// </summary>
        public virtual void SetDragingPositionGripEnd(Vector2 dragPoint, LcComponentInstance comInstance)
        {
            comInstance.Position = dragPoint.ToVector3(comInstance.Position.Z);
        }
        #endregion
        #region 绘制构件
        /// <summary>
        /// For each shape group, this overload draws the outline (unless the group is only for
        /// hatching), then the hatches, then the selection highlight, then the embedded elements.
        /// Everything is shifted by offset. This is also the overload DrawTemp uses for the insert
        /// preview.
        /// </summary>
        public static void DrawComDefault(LcCanvas2d canvas, ElementAction action, ViewportRuntime viewportRt, IComponentInstance comIns, Vector2 offset)
        {
            var curEle = comIns as LcElement;
            LcPaint pen = action.GetDrawPen(comIns as LcElement, true);
            Curve2dGroupCollection shapeDrawInfo = ComponentScale3dHelper.GetShapesToDraw(comIns);
            // Embedded elements are drawn through matrix-taking calls, so the offset is turned
            // into a translation. Offset is cloned before being passed in.
            Matrix3 textMatrix3 = Matrix3.GetTranslate(offset.Clone());
            foreach (var curve2dCs in shapeDrawInfo)
            {
                // The pen is reset to the default for each group, so a style or layer pen from one
                // group does not carry into the next.
                var pen1 = pen;
                var curves = curve2dCs.Curve2ds;
                // Groups marked OnlyForHatch skip outline drawing, but their hatches and selection
                // highlight are still drawn.
                if (!curve2dCs.OnlyForHatch)
                {
                    // A group style takes priority. Without one, the pen comes from the layer
                    // linked to the group's projection type and the instance's 2D material for
                    // that group name, falling back to the default pen.
                    if (curve2dCs.Style != null)
                    {
                        pen1 = GetStylePaint(viewportRt.DocEditor.DocRt, comIns, curve2dCs.Style);
                    }
                    else
                    {
                        pen1 = GetComDrawPen(viewportRt.DocEditor.DocRt, comIns, curve2dCs.ProjectionType, comIns.GetSolidMaterial2d(curve2dCs.Name)?.Uuid, pen);
                    }
                    // Skips the outline when the curve list is null, empty, or starts with a null
                    // entry.
                    if (curves != null && curves.Count > 0 && curves.FirstOrDefault() != null)
                    {
                        canvas.DrawCurves(pen1, curves, offset);
                    }
                }
                if (curve2dCs.Hatchs?.Count > 0)
                {
                    // The hatch action comes from the shared action table and is bound to this
                    // action's editor on every call before it draws.
                    HatchAction hatchAction = LcDocument.ElementActions[BuiltinElementType.Hatch] as HatchAction;
                    if (hatchAction != null)
                    {
                        hatchAction.SetDocEditor(action.DocEditor);
                    }
                    for (int n = 0; n < curve2dCs.Hatchs.Count; n++)
                    {
                        var zhatch = curve2dCs.Hatchs[n];
                        // Each hatch takes the owner's selection flag and runtime status, so the
                        // hatch action draws it in the same state as the instance.
                        zhatch.IsSelected = curEle.IsSelected;
                        zhatch.RtStatus=curEle.RtStatus;
                        hatchAction.Draw(canvas, zhatch, offset);
                    }
                }
                // The highlight is drawn after the outline and hatches so it sits on top. Deleted
                // elements never get it.
                if (curEle.IsSelected && curEle.RtStatus!=ElementStatus.Deleted && curves != null && curves.Count > 0 && curves.FirstOrDefault() != null)
                {
                    canvas.DrawCurves(Constants.SelectedPen, curves, offset);
                }
                //绘制图元
                if (curve2dCs.Elements?.Count > 0)
                {
                    // For embedded elements, a group style is resolved again. Otherwise pen1 keeps
                    // the value from the outline step, which is the default pen for OnlyForHatch
                    // groups.
                    if (curve2dCs.Style != null)
                    {
                        pen1 = GetStylePaint(viewportRt.DocEditor.DocRt, comIns, curve2dCs.Style);
                    }
                    foreach (var ele in curve2dCs.Elements)
                    {
                        // Each embedded element is initialized with the document before it is
                        // drawn.
                        ele.Initilize(viewportRt.DocEditor.DocRt.Document);
                        if (ele is LcSolid solid)
                        {
                            // Solids are drawn as stroked outlines with a cloned pen, so changing
                            // the style does not alter the pen shared by the group.
                            var pen2 = pen1.Clone();
                            pen2.Style = LcPaintStyle.Stroke;
                            Curve2d[] curves1 = solid.GetCurves();
                            canvas.DrawCurves(pen2, curves1, textMatrix3);
                        }
                        else if (ele is LcText text)
                        {
                            // Text keeps its own text paint but takes its color from the group
                            // pen.
                            LcTextPaint txtPen = TextAction.GetPaint(text);
                            txtPen.Color = pen1.Color.Clone();
                            canvas.DrawText2(txtPen, text.Contents, textMatrix3);
                        }
                        else if (ele is LcPolyLine line)
                        {
                            LcPaint pen2 = pen1.Clone();
                            canvas.DrawCurve(pen2, line.PolyLine, textMatrix3);
                        }
                    }
                }
            }
        }

        #endregion
        #region 获取画笔
        /// <summary>
        /// Builds a paint from a 2D render style, resolving ByLayer and ByBlock values. The layer
        /// is the one named by the style if the document has it, and the element's layer otherwise.
        /// </summary>
        public static LcPaint GetStylePaint(DocumentRuntime docRt,IComponentInstance comIns, LcRenderStyle2d style)
        {
            var ele=comIns as LcElement;
            Color color = style.Color;
            string lintTypeName = style.LineTypeName;
            LcLayer layer= style.LayerName!=null? (ele.Document.Layers.GetByName(style.LayerName) ?? ele.GetLayerValue()) : ele.GetLayerValue();
            // Local resolver that also overwrites the captured lintTypeName. Null or ByBlock
            // becomes the element's line type name. Either continuous name gives null. ByLayer
            // gives the layer's line type, except that null, ByLayer or a continuous name on the
            // layer gives null. Any other name is returned as is.
            string GetLineTypeName()
            {
                if (lintTypeName == null || lintTypeName.Equals("ByBlock", StringComparison.CurrentCultureIgnoreCase))
                {
                    lintTypeName = ele.GetLineType()?.Name;
                }
                if (lintTypeName != null && lintTypeName.Equals("Continuous", StringComparison.CurrentCultureIgnoreCase) || lintTypeName == "连续")
                {
                    return null;
                }
                if (lintTypeName != null && lintTypeName.Equals("ByLayer", StringComparison.CurrentCultureIgnoreCase))
                {
                    string layerLineType = layer.LineTypeName;
                    if (layerLineType == null
                        || layerLineType.Equals("ByLayer", StringComparison.CurrentCultureIgnoreCase)
                        || layerLineType.Equals("Continuous", StringComparison.CurrentCultureIgnoreCase)
                        || layerLineType == "连续")
                    {
                        return null;
                    }
                    return layerLineType;
                }
                return lintTypeName;
            }
            // ByLayer takes the layer color. Null or ByBlock takes the element's own color value.
            // Any other color uses its ARGB value.
            uint colorValue = 0;
            if (color == Color.ByLayer)
            {
                colorValue = layer.Color;
            }
            else if (color == null || color == Color.ByBlock)
            {
                colorValue = ele.GetColorValue();
            }
            else
            {
                colorValue = color.GetHexARGB();
            }

            // Transparency is scaled by 100 and truncated, so 0.5 becomes 50.
            int opacity = (int)(style.Transparency * 100);
            string lineTypeName = GetLineTypeName();
            // The element's line type scale is multiplied by 1000 as is, with no substitute for
            // zero.
            return GetPaint(docRt, colorValue, opacity, lineTypeName, ele.LineTypeScale * 1000);
        }

        /// <summary>
        /// Resolves a pen from the first line layer MaterialInfo2dManager returns for the
        /// definition's major, category, material id and projection type, for the plane view. An
        /// empty layer name, or a name the document lacks, returns the default pen unchanged.
        /// </summary>
        public static LcPaint GetComDrawPen(DocumentRuntime docRt, IComponentInstance comIns,ProjectionType prjType, string matId,LcPaint defaultPen)
        {
            var majorName=comIns.Definition.Major;
            var categoryName=comIns.Definition.CategoryName;
            var layer = MaterialInfo2dManager.GetLineLayers(majorName, ViewType.PlaneGraph, categoryName,matId, prjType, "").FirstOrDefault();
            if(string.IsNullOrEmpty(layer)) return defaultPen;
            var ele = comIns as LcElement;
            LcLayer layr2 = ele.Document.Layers.GetByName(layer);
            if (layr2 == null) return defaultPen;
            uint color = layr2.Color;
            int transparency = layr2.Transparency;
            // A locked layer has its transparency replaced by LcDocument.Alpha.
            if (layr2?.IsLocked==true)
            {
                transparency = LcDocument.Alpha;
            }
            //线型
            string linetype = ele.Document.LineTypes[layr2.LineTypeId]?.Name;
            double linetypeScale = ele.LineTypeScale;
            // A zero scale becomes 1 before scaling by 1000, so 0 gives 1000 and 0.5 gives 500.
            linetypeScale = linetypeScale == 0 ? 1.0 : linetypeScale;
            linetypeScale *= 1000;
            return GetPaint(docRt, color, transparency, linetype, linetypeScale);
        
        }

        /// <summary>
        /// This matrix overload differs from the offset overload. It skips a whole group when its
        /// curve list is null, draws outlines without the empty or null-first check, draws only
        /// text among embedded elements, and keeps the text paint's own color without initializing
        /// the element first.
        /// </summary>
        public static void DrawComDefault(LcCanvas2d canvas, ElementAction action, ViewportRuntime viewportRt, IComponentInstance comIns, Matrix3 matrix)
        {
            var curEle = comIns as LcElement;
            LcPaint pen = action.GetDrawPen(comIns as LcElement, true);
            Curve2dGroupCollection shapeDrawInfo = ComponentScale3dHelper.GetShapesToDraw(comIns);
            foreach (var curve2dCs in shapeDrawInfo)
            {
                var pen1 = pen;
                var curves = curve2dCs.Curve2ds;
                if (curves != null)
                {
                    if (!curve2dCs.OnlyForHatch)
                    {
                        if (curve2dCs.Style != null)
                        {
                            pen1 = GetStylePaint(viewportRt.DocEditor.DocRt, comIns, curve2dCs.Style);
                        }
                        else
                        {
                            pen1 = GetComDrawPen(viewportRt.DocEditor.DocRt, comIns,curve2dCs.ProjectionType, comIns.GetSolidMaterial2d(curve2dCs.Name)?.Uuid, pen);
                        }
                        canvas.DrawCurves(pen1, curves, matrix);
                    }
                    //绘制填充
                    if (curve2dCs.Hatchs?.Count > 0)
                    {
                        HatchAction hatchAction = LcDocument.ElementActions[BuiltinElementType.Hatch] as HatchAction;
                        if (hatchAction != null)
                        {
                            hatchAction.SetDocEditor(action.DocEditor);
                        }
                        for (int n = 0; n < curve2dCs.Hatchs.Count; n++)
                        {
                            var zhatch = curve2dCs.Hatchs[n];
                            zhatch.IsSelected = curEle.IsSelected;
                            zhatch.RtStatus=curEle.RtStatus;
                            hatchAction.Draw(canvas, zhatch, matrix);
                        }
                    }
                    if (curEle.IsSelected && curEle.RtStatus!=ElementStatus.Deleted && curves != null && curves.Count > 0 && curves.FirstOrDefault() != null)
                    {
                        canvas.DrawCurves(Constants.SelectedPen, curves, matrix);
                    }
                    //绘制图元
                    if (curve2dCs.Elements?.Count > 0)
                    {
                        foreach (var ele in curve2dCs.Elements)
                        {
                            if(ele is LcText text)
                            {
                                LcTextPaint txtPen = TextAction.GetPaint(text);
                                canvas.DrawText2(txtPen, text.Contents, matrix);
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region 构件属性
        /// <summary>
        /// Starts from the base observers and adds Bottom. Tilt, scale, text, angle and provider
        /// entries are added only when this action is not a DirectComponentAction. Definition
        /// entries are added in every case.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            var propObservers = base.GetPropertyObservers();
            propObservers.Add(new PropertyObserver()
            {
                Name = "Bottom",
                DisplayName = "底高度",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = ele =>
                {
                    // Bottom is the Z of the instance's 3D transform position.
                    return (ele as IComponentInstance).Transform3d.Position.Z;
                },
                Setter = (ele, value) =>
                {
                    IComponentInstance com = ele as IComponentInstance;
                    double newBottom = Convert.ToDouble(value);
                    // For LcComponentInstance, Position is replaced with a clone that has the new
                    // Z, so the update goes through that property's setter. Other implementations
                    // get the Z write and a cache reset wrapped in explicit before and after
                    // change notifications.
                    if (com is LcComponentInstance rtBim)
                    {
                        rtBim.Position = rtBim.Position.Clone().SetZ(newBottom);
                        return;
                    }
                    (com as LcElement).OnPropertyChangedBefore("Bottom", com.Transform3d.Position.Z, newBottom);
                    LcElement ele1 = com as LcElement;
                    com.Transform3d.Position.Z = newBottom;
                    com.ResetCache();
                    ele1.OnPropertyChangedAfter("Bottom", com.Transform3d.Position.Z, newBottom);
                }
            });
            // DirectComponentAction and its subclasses do not get the instance-transform and
            // provider entries below.
            if (this is not DirectComponentAction)
            {
                List<PropertyObserver> insPropObservers = new List<PropertyObserver>()
                {
                    new PropertyObserver()
                    {
                        Name = nameof(LcComponentInstance.XAngle),
                        DisplayName = "水平倾角",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Double,
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).XAngle;
                        },
                        Setter = (ele, value) =>
                        {
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            // A value that does not parse as a double leaves the property
                            // unchanged; the same rule applies to each numeric setter in this
                            // list.
                            if (double.TryParse(value.ToString(), out double angle))
                            {
                                comInstance.XAngle = angle;
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name = nameof(LcComponentInstance.XScale),
                        DisplayName = "X比例",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Double,
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).XScale;
                        },
                        Setter = (ele, value) =>
                        {
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            if (double.TryParse(value.ToString(), out double newVal))
                            {
                                comInstance.XScale = newVal;
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name = nameof(LcComponentInstance.YScale),
                        DisplayName = "Y比例",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Double,
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).YScale;
                        },
                        Setter = (ele, value) =>
                        {
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            if (double.TryParse(value.ToString(), out double newVal))
                            {
                                comInstance.YScale = newVal;
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name = nameof(LcComponentInstance.TextContent),
                        DisplayName = "文字",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.String,
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).TextContent;
                        },
                        Setter = (ele, value) =>
                        {
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            // A null value is ignored; anything else is stored as its string form.
                            if (value != null)
                            {
                                comInstance.TextContent = value.ToString();
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name =nameof(LcComponentInstance.RotationAngle_2d),
                        DisplayName = "二维斜角",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Double,
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).RotationAngle_2d;
                        },
                        Setter = (ele, value) =>
                        {
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            if (double.TryParse(value.ToString(), out double newVal))
                            {
                                comInstance.RotationAngle_2d = newVal;
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name =nameof(LcComponentInstance.RotationAngle_3d),
                        DisplayName = "三维斜角",
                        CategoryName = "Geometry",
                        CategoryDisplayName = "几何图形",
                        PropType = PropertyType.Double,
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).RotationAngle_3d;
                        },
                        Setter = (ele, value) =>
                        {
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            if (double.TryParse(value.ToString(), out double newVal))
                            {
                                comInstance.RotationAngle_3d = newVal;
                            }
                        }
                    },
                };
                // Provider pickers list names from the definition's 2D and 3D providers. Picking
                // one can switch the paired provider.
                List<PropertyObserver> comPropObservers = new List<PropertyObserver>()
                {
                    new PropertyObserver()
                    {
                        Name = "ShapeProviders",
                        DisplayName = "二维表达",
                        CategoryName = "ComponentProvider",
                        CategoryDisplayName = "构件图形",
                        PropType = PropertyType.Array,
                        Source = ele =>
                        {
                            return ((ele as LcComponentInstance).Definition).Shape2dProviders.Select(s => s.Name).ToList();
                        },
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).ShapeName;
                        },
                        Setter = (ele, value) =>
                        {
                            // After a shape is chosen, its Relative3dName, when not empty, also
                            // selects the solid. For example, a shape linked to a solid switches
                            // SolidName to that solid's name.
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            comInstance.ShapeName = value as string;
                            string relative3d = comInstance.GetCurShapeProvider()?.Relative3dName;
                            if (!string.IsNullOrEmpty(relative3d))
                            {
                                comInstance.SolidName = relative3d;
                            }
                        }
                    },
                    new PropertyObserver()
                    {
                        Name = "SolidProviders",
                        DisplayName = "三维表达",
                        CategoryName = "ComponentProvider",
                        CategoryDisplayName = "构件图形",
                        PropType = PropertyType.Array,
                        Source = ele =>
                        {
                            return ((ele as LcComponentInstance).Definition).Solid3dProviders.Select(s => s.Name).ToList();
                        },
                        Getter = ele =>
                        {
                            return (ele as LcComponentInstance).SolidName;
                        },
                        Setter = (ele, value) =>
                        {
                            // The reverse link: a chosen solid's Relative2dName, when not empty,
                            // also sets ShapeName.
                            LcComponentInstance comInstance = ele as LcComponentInstance;
                            comInstance.SolidName = value as string;
                            string relative2d = comInstance.GetCurSolidProvider()?.Relative2dName;
                            if (!string.IsNullOrEmpty(relative2d))
                            {
                                comInstance.ShapeName = relative2d;
                            }
                        }
                    },
                };
                propObservers.AddRange(insPropObservers);
                propObservers.AddRange(comPropObservers);
            }
            // Category, subcategory, name and major have no Setter. Only cutting height, view
            // scale and missing projection can be written.
            List<PropertyObserver> comDefObservers = new List<PropertyObserver>()
            {
                new PropertyObserver()
                {
                    Name ="ComCategoryName",
                    DisplayName = "类别",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    Getter = ele =>
                    {
                        return (ele as IComponentInstance).Definition.CategoryName;
                    }
                },
                new PropertyObserver()
                {
                    Name ="ComSubCategoryName",
                    DisplayName = "子类别",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    Getter = ele =>
                    {
                        return (ele as IComponentInstance).Definition.SubCategoryName;
                    }
                },
                new PropertyObserver()
                {
                    Name ="ComName",
                    DisplayName = "名称",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    Getter = ele =>
                    {
                        return (ele as IComponentInstance).Definition.DisplayName;
                    }
                },
                new PropertyObserver()
                {
                    Name ="ComMajor",
                    DisplayName = "专业",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    Getter = ele =>
                    {
                        return (ele as IComponentInstance).Major;
                    },
                },
                //剖切高度
                new PropertyObserver()
                {
                    Name = nameof(IComponentInstance.CuttingHeight),
                    DisplayName = "剖切高度",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    PropType = PropertyType.Double,
                    Getter = ele =>
                    {
                        return (ele as IComponentInstance).CuttingHeight;
                    }, Setter = (ele, value) =>
                    {
                        if (double.TryParse(value.ToString(), out double newVal))
                        {
                            (ele as IComponentInstance).CuttingHeight = newVal;
                        }
                    }
                },
                //视图比例
                new PropertyObserver()
                {
                    Name = nameof(IComponentInstance.ViewScale),
                    DisplayName = "视图比例",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    PropType = PropertyType.Int,
                    Getter = ele =>
                    {
                        return (ele as IComponentInstance).ViewScale;
                    }, Setter = (ele, value) =>
                    {
                        // View scale must parse as an int, so "100" is accepted and "100.5" is
                        // ignored.
                        if (int.TryParse(value.ToString(), out int newVal))
                        {
                            (ele as IComponentInstance).ViewScale = newVal;
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name =nameof(IComponentInstance.Missing2DProjection),
                    DisplayName = "缺失二维投影",
                    CategoryName = "ComponentBaseProperty",
                    CategoryDisplayName = "构件属性",
                    PropType = PropertyType.Array,
                    Source = _ => EnumManager.GetAllDescriptions<ProjectionMode>(),
                    Getter = ele =>
                    {
                        return EnumExtend<ProjectionMode>.GetDescriptionByEnum((ele as IComponentInstance).Missing2DProjection);
                    },
                    Setter = (ele, value) =>
                    {
                        // Scans every ProjectionMode value and assigns the first one whose
                        // description equals the chosen text. Text that matches nothing leaves the
                        // value unchanged.
                        var vStr = value?.ToString();
                        var vals = Enum.GetValues(typeof(ProjectionMode));
                        foreach (ProjectionMode item in vals)
                        {
                            if (EnumExtend<ProjectionMode>.GetDescriptionByEnum(item) == vStr)
                            {
                                (ele as IComponentInstance).Missing2DProjection = item;
                                break;
                            }
                        }
                    }
                },
            };
            propObservers.AddRange(comDefObservers);
            return propObservers;
        }
        #endregion
        #region 构件实例创建
        /// <summary>
        /// Only creates a ComUIManager for the current document runtime and shows its control.
        /// </summary>
        public async void ExcuteCreate1(string[] args)
        {
            ComUIManager m = new ComUIManager(docRt);

            m.ShowControl();
        }
        /// <summary>
        /// Shows the selection runtime, then reads ConfirmComDef as it stands when ShowControl
        /// returns. If a definition is set, it is inserted and then cleared, so it is not reused.
        /// </summary>
        public async void ExcuteCreate(string[] args)
        {
            SelectInsertCom();
            var comDef = comSlRt.ConfirmComDef;
            if (comDef == null) return;
            InsertCom(comDef);
            comSlRt.ConfirmComDef = null;
        }

        /// <summary>
        /// Inserts the definition currently being edited into other documents picked in a dialog.
        /// On OK, a single argument equal to "close" (in any letter case) closes the related 3D
        /// form. If documents were returned, the first one's editor becomes active and this action
        /// rebinds docEditor and vportRt to it before inserting.
        /// </summary>
        public async void InsertComToDoc(string[] args)
        {
            IDocumentEditor editor;
            LcComponentDefinition comDef;
            GeometryProviderSource provider;
            DocumentManager.GetCurrEditCom(out editor, out comDef, out provider);
            if (comDef == null) return;
            InsertComToDocRuntime insertDocRt = new InsertComToDocRuntime(docRt, comDef);
            if (insertDocRt.ShowControl() == LcDialogResult.OK)
            {
                if (args.Count() == 1 && args.FirstOrDefault().ToLower() == "close")
                {
                    (DocumentManager.ActiveDocEditor.EidtorControl as IDrawingEditControl).CloseRelated3dForm(false);
                }
                var drts = insertDocRt.Docs;
                if (drts.Count() > 0)
                {
                    DocumentManager.SetActiveDocEditor(drts.FirstOrDefault().ActiveEditRt as DrawingEditRuntime);
                    docEditor = DocumentManager.ActiveDocEditor;
                    vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
                    InsertCom(comDef);
                }
            }
        }
        /// <summary>
        /// Repeated placement loop. Each pass creates a fresh instance, asks for a point, moves the
        /// instance there and inserts it into the active element set. Cancelling, a null result, or
        /// a null instance ends the loop. Input that is not a point starts the pass again with a
        /// new instance.
        /// </summary>
        public async void InsertCom(LcComponentDefinition comDef)
        {
            StartCreating();
            // Computed before the definition is swapped for the document's version. Providers
            // chosen in the selection runtime apply only when this is the definition confirmed
            // there. Otherwise the first shape provider and the last solid provider are used.
            bool fromCatalog = comSlRt != null && comSlRt.ConfirmComDef == comDef;
            comDef = docRt.GetUseComDef(comDef);
            var shape = (fromCatalog ? comSlRt.Shape2dProvder : null) ?? comDef.Shape2dProviders.FirstOrDefault();
            var solid = (fromCatalog ? comSlRt.Solid3dProvider : null) ?? comDef.Solid3dProviders.LastOrDefault();
            while (true)
            {
                (tmpComIns as IElement3d)?.ResetCache();
                var comInstance = comDef.CreateInstance();
                if (comInstance == null) break;
                if(comInstance is LcComponentInstance insComIns)
                {
                    insComIns.ShapeName = shape?.Name;
                    insComIns.SolidName = solid?.Name;
                }
                // tmpComIns and pInputer are what DrawTemp reads to draw the instance following
                // the cursor.
                tmpComIns = comInstance;
                pInputer = new PointInputer(docEditor);
                var comIns = await pInputer.Execute("选择要插入的位置", false);
                if (comIns == null || comIns.IsCancelled) break;
                if (comIns.ValueX is not Vector2 insertPoint) continue;
                // Copies the picked point into the instance position, so the inserted element is
                // the same object that was previewed.
                tmpComIns.Transform3d.Position.Copy(insertPoint);
                vportRt.ActiveElementSet.InsertElement(tmpComIns as LcElement);
            }
            // Clearing the inputer stops DrawTemp, which needs both the inputer's point and
            // tmpComIns.
            pInputer = null;
            EndCreating();
        }
        /// <summary>
        /// Shared action object used where no editor-specific instance is needed.
        /// </summary>
        public static ComponentInstance2dAction Instance=new();
        PointInputer pInputer;
        IComponentInstance tmpComIns;
        /// <summary>
        /// Static, so one selection runtime and its event subscriptions serve every action
        /// instance.
        /// </summary>
        static ComSelectRuntime comSlRt;
        /// <summary>
        /// The runtime and its three subscriptions are created only on the first call. Every call
        /// rebinds the runtime to the current document runtime and shows it.
        /// </summary>
        public void SelectInsertCom()
        {
            if (comSlRt == null)
            {
                comSlRt = new ComSelectRuntime();
                DocumentManager.ActiveEditorChanged += DocumentManager_ActiveEditorChanged;
                comSlRt.ConfirmAfter += ComSlRt_ConfirmAfter;
                comSlRt.Destroy += ComSlRt_Destroy;
            }
            comSlRt.SetDocRt(docRt);
            comSlRt.ShowControl();
        }

        /// <summary>
        /// Unsubscribes the active-editor handler when the selection runtime is destroyed. comSlRt
        /// itself keeps its reference.
        /// </summary>
        private void ComSlRt_Destroy(ComSelectRuntime obj)
        {
            DocumentManager.ActiveEditorChanged -= DocumentManager_ActiveEditorChanged;
        }

        /// <summary>
        /// A confirmed selection runs the InsertComponent command through the active command
        /// center.
        /// </summary>
        private static void ComSlRt_ConfirmAfter(ComSelectRuntime obj)
        {
            CommandCenter.ActiveInstance.Execute("InsertComponent");
        }


        /// <summary>
        /// Reruns SelectInsertCom whenever the active editor changes, so the selection runtime
        /// follows the new document.
        /// </summary>
        public static void DocumentManager_ActiveEditorChanged(IDocumentEditor obj)
        {
            CommandCenter.ActiveInstance.Execute("SelectInsertCom");
        }
        /// <summary>
        /// Preview during insertion. The temporary instance is initialized with the document on
        /// every frame and drawn at the cursor using the offset overload.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            Vector2 arg0 = pInputer?.InputP;
            if (arg0 != null && tmpComIns != null)
            {
                ViewportRuntime vportRuntime = (docEditor as DrawingEditRuntime).ActiveViewportRt;
                (tmpComIns as LcElement).Initilize(docRt.Document);
                DrawComDefault(canvas, this, vportRuntime, tmpComIns, arg0);
            }
        }
        #endregion
        /// <summary>
        /// One material form shared by all action instances.
        /// </summary>
        private static ISetSolidMaterialForm SetMaterialForm = null;
        /// <summary>
        /// A form is created and docked only when none exists or the current one is hidden. Its
        /// before and after events wrap each material change in StartAction and EndAction on the
        /// active editor, so every change is recorded as a single action.
        /// </summary>
        public void SetComponentMaterial()
        {
            if (SetMaterialForm == null || !SetMaterialForm.Visible)
            {
                SetMaterialForm = AppRuntime.UISystem.CreateWindow<ISetSolidMaterialForm>();
                AppRuntime.UISystem.ShowDock(SetMaterialForm, LcDockState.DockRight, 450);
                SetMaterialForm.MaterialChangBefore += (coms, name, mat) =>
                {
                    currExcuteName= nameof(SetComponentMaterial);
                    SetDocEditor(DocumentManager.ActiveDocEditor);
                    StartAction();
                };

                SetMaterialForm.MaterialChangAfter += (coms, name, mat) =>
                {
                    EndAction();
                };
                BindComponentMaterialChange(docEditor);
            }
        }

        /// <summary>
        /// Loads the form with the selected component instances and subscribes to selection changes
        /// on that document. ActiveRtChanged is removed before it is added, so it is registered at
        /// most once.
        /// </summary>
        private static void BindComponentMaterialChange(IDocumentEditor docEditor)
        {
            SetMaterialForm.SetSolidMaterialObjs(docEditor.DocRt.Action.SelectedElements.OfType<IComponentInstance>(), docEditor.DocRt);

            //选择对象改变，重新设置显示的材料列表
            docEditor.DocRt.Action.SelectsChanged += SeleChanged;
            //画布切换事件
            DocumentManager.ActiveRtChanged -= ActiveRtChanged;
            DocumentManager.ActiveRtChanged += ActiveRtChanged;
        }



        /// <summary>
        /// Moves the selection subscription from the old runtime to the new one, then reloads the
        /// form from the new runtime's selection.
        /// </summary>
        private static void ActiveRtChanged(DocumentRuntime oldRt, DocumentRuntime newRt)
        {
            oldRt.Action.SelectsChanged -= SeleChanged;
            newRt.Action.SelectsChanged += SeleChanged;
            SetMaterialForm.SetSolidMaterialObjs(newRt.Action.SelectedElements.OfType<IComponentInstance>(), newRt);
        }

        private static void SeleChanged(AlbeDor.Runtime.IDocumentEditor sender, SelectedEventArgs e)
        {
            ReSetComponents(sender);
        }



        /// <summary>
        /// Refreshes only while the form exists and is visible, so selection changes after the form
        /// is hidden do nothing.
        /// </summary>
        private static void ReSetComponents(IDocumentEditor docEditor)
        {
            if (SetMaterialForm != null && SetMaterialForm.Visible)
            {

                SetMaterialForm.SetSolidMaterialObjs(docEditor.DocRt.Action.SelectedElements.OfType<IComponentInstance>(), docEditor.DocRt);
            }
        }

    }
}
