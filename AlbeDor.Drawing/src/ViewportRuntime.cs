/*
 * Runs one drawing viewport. It holds a scene of nested groups: a screen-sized cursor, a UCS group
 * with the axis marker, and a WCS group with element renders, grips and previews. It turns control
 * events into selection, grip drags and commands, and converts between screen, draw, UCS and WCS
 * coordinates. OnRender advances the Render coroutine one step per frame. Render streams the
 * deactive and then the active element queues into an off-screen target; when a pass ends it swaps
 * targets and copies the finished image under the live overlays. Status flags, SelectedGrips and
 * ElementGrips are shared by input, cursor drawing and rendering. OnInit or Init must run before
 * anything renders.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using OpenTK.Graphics.OpenGL4;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
namespace AlbeDor.Drawing
{
    /// <summary>
    /// Instance state belongs to one viewport. The static members are shared by every instance:
    /// orthogonality, the global offset and its change event, the snap switch, and the two group
    /// selection switches.
    /// </summary>
    public class ViewportRuntime
    {
        private ViewportEditStatus _editStatus;
        /// <summary>
        /// Status saved when a middle-button pan starts. It is restored when that button is
        /// released and again when a context menu opened by PopupContextMenu closes.
        /// </summary>
        private ViewportStatus storeStatus;
        private SnapRuntime snapRuntime;
        public AngleSnapRuntime AngleSnapRt;
        private bool OnceSelect;

        /// <summary>
        /// Root of the scene graph. OnInit and Init create it, so it is null until one of them has
        /// run; the Enable setter and ChangeBackColor dereference it.
        /// </summary>
        internal Scene drawSpace;
        internal Group drawByUcs;
        internal Group drawByWcs;
        internal Group originXY;
        internal Group cursor;
        /// <summary>
        /// Objects in this list get their scale reset to 1/zoom in ApplyCameraToViewport. This
        /// keeps their size constant in pixels; OnInit and Init register originXY and cursor here.
        /// </summary>
        internal ListEx<Object3D> sizeByScr;
        internal Group drawTempGrp;
        internal Group drawAuxLines;
        internal Group drawTransformer;
        internal Group drawEleGrp;
        internal GripGroup drawGrips;
        internal Group drawSelectBox;
        internal Camera camera;
        internal WebGLRenderer renderer;
        internal RenderCanvas canvas3d;
        internal LcCanvasGlobal canvas2d;
        private Group drawTransTemp;

        /// <summary>
        /// Raised by the IsGlobalOffSet setter with a null sender, and only when the stored value
        /// actually changes.
        /// </summary>
        public static event System.EventHandler GlobalOffSeChanged;

        public static bool IsOrthogonality = true;

        private static bool _IsGlobalOffSet = false;
        /// <summary>
        /// Assigning the current value again does nothing, so subscribers see one event per real
        /// change.
        /// </summary>
        public static bool IsGlobalOffSet 
        { 
            get => _IsGlobalOffSet; 
            set 
            {
                if (_IsGlobalOffSet != value)
                {
                    _IsGlobalOffSet = value;
                    GlobalOffSeChanged?.Invoke(null, System.EventArgs.Empty);
                }
            } 
        }

        public static Vector2 GlobalOffSetXY = new Vector2(0, 0);
        public static double GlobalOffSetLength = 0;

        public static bool OpenSnap = true;

        public static bool EnableGroupSelect { get; set; } = true;
        public static bool EnableGroupBoundingBox { get; set; } = true;


        public IDrawingEditControl Control { get; set; }

        public ElementAction ActiveAction { get; set; }

        public ViewportStatus Status { get; set; }

        public List<LcDrawing> FloorEditIds { get; } = new List<LcDrawing>();

        public ViewportEditStatus ParentEditStatus { get; set; }
        /// <summary>
        /// The setter redraws the cursor on a real change because ChangeCursor reads EditStatus to
        /// choose between the plain crosshair and the crosshair with a pick box.
        /// </summary>
        public ViewportEditStatus EditStatus
        {
            get { return _editStatus; }
            set
            {
                if (_editStatus != value)
                {
                    _editStatus = value;
                    ChangeCursor();
                }
            }
        }

        public Vector2 CreateNormalize { get; set; }

        public Vector2 LastEnd { get; set; }

        public SnapRuntime SnapRt
        {
            get { return snapRuntime; }
            set { snapRuntime = value; }
        }

        /// <summary>
        /// Flag and point pair. OnMouseMove resets it to (false, null) on every move, so
        /// UpdateDrawEles draws the X marker only if something sets it again after that move.
        /// </summary>
        public (bool, Vector2) IsPolyLineDrawPoint { get; set; }


        /// <summary>
        /// A single getter-only instance that OnMouseDown updates in place with Copy. Holders of
        /// the reference therefore always read the latest press position.
        /// </summary>
        internal Vector2 PointerPressedPosition { get; } = new Vector2();


        internal Vector2 PointerPressedWorldPostion { get; set; }

        internal Vector2 PointerMovedScrPosition { get => cameraHelper.MouseScrPosition; }
        Vector2 pointerMovedWorldPosition;
        /// <summary>
        /// Converts the mouse's draw-space position to WCS on every read. When a RenderBox is set
        /// and the new point falls outside it, the previous inside value is returned instead, so
        /// the pointer stays at its last valid position.
        /// </summary>
        public Vector2 PointerMovedWorldPosition
        {
            get
            {
                var wcs = ConvertDrawToWcs(cameraHelper.MouseDrawPosition);
                // 避免世界坐标跑到渲染范围外，必须初始化pointerMovedWorldPosition
                if (RenderBox == null || RenderBox.ContainsPoint(wcs))
                {
                    pointerMovedWorldPosition = wcs;
                }
                // On the very first read the cached field is still null. The outside point is then
                // used anyway, or a zero vector if the conversion gave null; ConvertDrawToWcs
                // returns null only for a null input.
                if (pointerMovedWorldPosition == null)
                {
                    if (wcs != null)
                    {
                        pointerMovedWorldPosition = wcs;
                    }
                    else
                    {
                        pointerMovedWorldPosition = new Vector2();
                    }                
                }
                return pointerMovedWorldPosition;
            }
        }


        /// <summary>
        /// Derived through the scene transforms from the draw position. UCS coordinates therefore
        /// follow drawByUcs, which SetUcs rotates.
        /// </summary>
        internal Vector2 PointerMovedUCSPosition => ConvertDrawToUcs(PointerMovedDrawPosition);

        internal Vector2 PointerMovedDrawPosition => cameraHelper.MouseDrawPosition;


        internal Vector2 PointerReleasedPosition { get; } = new Vector2();

        internal Vector2 PointerReleasedWorldPosition { get; set; }

        internal Vector2 PointerWheelPosition { get; } = new Vector2();



        public LcViewport Viewport { get; private set; }

        public ViewportRenderer Renderer { get; private set; }

        public LcCursorType CursorType { get; set; }

        public CursorAddonType CursorAddon { get; set; }

        ElementSpace activeElementSpace;
        /// <summary>
        /// Switching spaces moves both change subscriptions. The old space's render group is
        /// returned from drawByWcs and the new one borrowed into it, so only the active space
        /// renders under the WCS transform. Assigning the same space is a no-op. A non-null value
        /// needs Renderer and drawByWcs, which the constructor creates before its first assignment.
        /// </summary>
        public ElementSpace ActiveElementSet
        {
            get { return activeElementSpace; }
            set
            {
                if (activeElementSpace == value) return;
                if (activeElementSpace != null)
                {
                    activeElementSpace.PropertyChangedAfter -= ElementSpace_PropertyChangedAfter;
                    activeElementSpace.ObjectChangedAfter -= ElementSpace_ObjectChangedAfter;
                    this.drawByWcs.RemoveBorrow(this.activeRenderGrp);
                    activeRenderMap = null;
                    activeRenderGrp = null;
                }
                activeElementSpace = value;
                if (activeElementSpace != null)
                {
                    activeElementSpace.ObjectChangedAfter += ElementSpace_ObjectChangedAfter;
                    activeElementSpace.PropertyChangedAfter += ElementSpace_PropertyChangedAfter;
                    activeRenderMap = Renderer.GetSpaceRenderMap(activeElementSpace);
                    activeRenderGrp = activeRenderMap.RenderGroup;
                    this.drawByWcs.Borrow(this.activeRenderGrp);
                }
            }
        }
        SpaceRenderMap activeRenderMap;
        RenderGroup activeRenderGrp;

        ElementSpace deactiveElementSet;
        /// <summary>
        /// Mirrors ActiveElementSet for a second, dimmed space. RenderDeActive streams its queue
        /// before the active one, and DrawRefEditMask covers its bounds with a translucent
        /// background-coloured rectangle.
        /// </summary>
        public ElementSpace DeactiveElementSet
        {
            get { return deactiveElementSet; }
            set
            {
                if (deactiveElementSet == value) return;
                if (deactiveElementSet != null)
                {
                    deactiveElementSet.PropertyChangedAfter -= ElementSpace_PropertyChangedAfter;
                    deactiveElementSet.ObjectChangedAfter -= ElementSpace_ObjectChangedAfter;
                    this.drawByWcs.RemoveBorrow(this.deactiveRenderGrp);
                    deactiveRenderMap = null;
                    deactiveRenderGrp = null;
                }
                deactiveElementSet = value;
                if (deactiveElementSet != null)
                {
                    deactiveElementSet.ObjectChangedAfter += ElementSpace_ObjectChangedAfter;
                    deactiveElementSet.PropertyChangedAfter += ElementSpace_PropertyChangedAfter;
                    deactiveRenderMap = Renderer.GetSpaceRenderMap(deactiveElementSet);
                    deactiveRenderGrp = deactiveRenderMap.RenderGroup;
                    this.drawByWcs.Borrow(this.deactiveRenderGrp);
                }
            }
        }
        SpaceRenderMap deactiveRenderMap;
        RenderGroup deactiveRenderGrp;

        private void ElementSpace_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
        }

        /// <summary>
        /// Any property change marks the object for a render-data rebuild. For elements it also
        /// resets the cached bounding box, so hit tests, spatial searches and grips see the new
        /// extent.
        /// </summary>
        private void ElementSpace_PropertyChangedAfter(object sender, PropertyChangedEventArgs e)
        {
            e.Object.DirtyType = DirtyType.UpdateRenderData;
            LcElement ele = e.Object as LcElement;
            if (ele != null)
            {
                ele.ResetBoundingBox();
            }
        }

        ICreateDrawer createDrawer;
        public ICreateDrawer CreateDrawer
        {
            get
            {
                return createDrawer;
            }
            set
            {
                createDrawer = value;
            }
        }

        IEditDrawer editDrawer;
        public IEditDrawer EditDrawer
        {
            get
            {
                return editDrawer;
            }
            set
            {
                editDrawer = value;
            }
        }

        ITransformDrawer transformDrawer;
        public ITransformDrawer TransformDrawer
        {
            get
            {
                return transformDrawer;
            }
            set
            {
                transformDrawer = value;
            }
        }

        #region Boundary
        /// <summary>
        /// When true, OnRender returns at once and ReSetCameraHelper picks the 3D camera helper
        /// instead of the 2D one.
        /// </summary>
        public bool IsRender3d = false; //投影渲染
        /// <summary>
        /// Null means unbounded. When set, OnMouseDown and OnMouseUp ignore points outside it,
        /// PointerMovedWorldPosition stays inside it, and GetBoundsPolygon returns it.
        /// </summary>
        public Box2 RenderBox;  //渲染区域
        /// <summary>
        /// Filled with four planes by BuildLevelEditPlane and handed to RenderMaterialManager on
        /// every DrawViewport.
        /// </summary>
        public ListEx<Plane> Clipplans = new ListEx<Plane>(); //裁剪面

        #endregion

        internal DragSelectAction dragSelectAction;
        internal DragGripAction dragGripAction;
        public bool IsCreateDrawing { get; set; }
        public bool IsEditDrawing { get; set; }
        public bool IsTransformDrawing { get; set; }
        public bool IsTrimAction { get; set; }
        public bool IsStretchAction { get; set; }

        public List<Tuple<Box2, bool>> StretchBox { get; set; }

        /// <summary>
        /// Maps each selected element to the box recorded when it was selected. AddStretchElements
        /// keeps the first box for an element, and deselection removes the entry.
        /// </summary>
        public Dictionary<LcElement, Box2> StretchElements { get; set; }
        /// <summary>
        /// RectSelect is checked first, so it wins when both flags are set. In InAction the box is
        /// a square of side 2 × SelectBoxRadiusWcs centred on the pointer: a radius of 0.5 at (10,
        /// 20) gives a min of (9.5, 19.5) and size 1 × 1. Any other status gives the empty
        /// Box2(null, null).
        /// </summary>
        public Box2 DrawTransBox2
        {
            get
            {
                var pt = PointerMovedWorldPosition;
                if (CheckStatus(ViewportStatus.RectSelect))
                {
                    return new Box2(null, null).SetFromPoints(new Vector2[] { pt, PointerPressedWorldPostion });
                }
                else if (CheckStatus(ViewportStatus.InAction))
                {
                    var dr = SelectBoxRadiusWcs;
                    return new Box2(new Vector2(pt.X - dr, pt.Y - dr), dr * 2, dr * 2);
                }

                return new Box2(null, null);
            }
        }

        public IPopupObject HoveredTip { get; set; }
        public CommandCenter CommandCenter { get; private set; }
        public ICommandControl CommandCtrl { get; private set; }
        public IDocumentEditor DocEditor { get; private set; }
        internal DocumentRuntime docRt;

        public Vector2 PrePoint { get; set; }
        public Vector2 SelectGripPoint { get; set; }
        internal ListEx<Inputer> Inputers { get; private set; }

        /// <summary>
        /// Builds the scene groups, the renderer and the grip drag action, takes the command centre
        /// from the editor, activates model space and attaches to the control; the control calls
        /// OnInit once its GL context exists. OnDestory undoes the attachments made here.
        /// </summary>
        public ViewportRuntime(IDocumentEditor docEditor, LcViewport viewport, IDrawingEditControl control)
        {
            this.DocEditor = docEditor;
            this.docRt = docEditor.DocRt;
            this.CommandCenter = docEditor.CommandCenter;
            this.CommandCtrl = docEditor.CommandCenter.Commander;
            this.Viewport = viewport;
            this.Control = control;
            this.Inputers = new ListEx<Inputer>();
            this.StretchElements = new Dictionary<LcElement, Box2>();

            drawByUcs = new Group();
            drawByWcs = new Group();
            originXY = new Group();
            cursor = new Group();
            sizeByScr = new ListEx<Object3D>();
            drawTempGrp = new Group();
            drawAuxLines = new Group();
            drawTransformer = new Group();
            drawEleGrp = new Group();
            drawGrips = new GripGroup();
            drawSelectBox = new Group();
            drawTransTemp = new Group();
            // The stream mesh, fixed frame state and mask objects are built here, before any scene
            // exists. The setters and render steps that run later can then use them without null
            // checks.
            drawEleStreamMesh = new StreamBufferMesh();
            fixedState = new FrameFixedState();
            RefEditMaskQueue = new StreamRenderQueue();
            RefEditMask = new RefEditMask();
            _viewportBox = new Box2();
            _viewporSize = new Vector2();

            DefaultTTF = new LcTextPaint()
            {
                Color = new Color(0xffffff, -1, -1),
                FontName = "仿宋",
                FontName2 = "仿宋",
                Size = 10,
                WordSpace = 3,
            };
            // DefaultSHX is the paint used for the X and Y axis labels that OnInit and Init draw.
            DefaultSHX = new LcTextPaint()
            {
                Color = new Color(0xffffff, -1, -1),
                FontName = "complex.shx",
                FontName2 = "hztxt.shx",
                Size = 10,
                WordSpace = 3,
            };

            // Renderer must exist before ActiveElementSet is assigned, because that setter calls
            // Renderer.GetSpaceRenderMap.
            this.Renderer = new ViewportRenderer(docRt, this);
            this.dragGripAction = new DragGripAction();
            // Editing starts in model space, the space ViewportEditingObject.ExiteEdit returns to;
            // LayoutRuntime replaces it with its layout.
            this.ActiveElementSet = docRt.Document.ModelSpace;

            // These two subscriptions are removed again in OnDestory.
            docRt.Action.SelectsChanged += Action_SelectsChanged;
            docRt.Action.PropertyUIChanged += PropertyUIChanged;
            // The field is set directly, not through Enable. That setter reads drawSpace.visible,
            // and drawSpace stays null until OnInit.
            this.enable = true;
            // The control keeps the handlers; it calls OnInit once its context is ready and
            // OnDestory when it is torn down.
            Control.AttachEvents(OnInit, OnDestory, OnMouseEvent, OnKeyDown, OnKeyUp, null, OnSizeChanged, OnRender);
        }

        bool enable;
        /// <summary>
        /// Disabling hides the whole scene and detaches the input and render handlers. Enabling
        /// detaches first and then attaches, so a handler is never registered twice. The resize,
        /// init and destroy handlers stay attached either way.
        /// </summary>
        public bool Enable
        {
            get { return enable; }
            set
            {
                if (value != enable)
                {
                    enable = value;
                    drawSpace.visible = value;

                    this.Control.DetachEvents(null, null, OnMouseEvent, OnKeyDown, OnKeyUp, null, null, OnRender);
                    if (value)
                    {
                        this.Control.AttachEvents(null, null, OnMouseEvent, OnKeyDown, OnKeyUp, null, null, OnRender);
                    }
                }
            }
        }


        #region Draw - properties

        public LcTextPaint DefaultTTF;

        public LcTextPaint DefaultSHX;

        //绘制元素
        StreamBufferMesh drawEleStreamMesh;
        public LcElement HoverElement;

        public ControlGrip HoverGrip;

        int renderedCounter;

        int batchIndex;
        int batchCount;
        int batchSize;

        WebGLRenderTarget copyTarget;
        bool isSwitch;
        WebGLRenderTarget renderTarget0;
        WebGLRenderTarget renderTarget1;

        FrameFixedState fixedState;
       
        IEnumerator RenderIEnumerator;
        #endregion



        /// <summary>
        /// Registers objects whose size should stay fixed on screen. ApplyCameraToViewport rescales
        /// them whenever the zoom changes.
        /// </summary>
        public void SetSizeByScr(params Object3D[] objs)
        {
            sizeByScr.PushNoRepeat(objs);
        }

        void PropertyUIChanged(List<LcElement> eles)
        {
        }

        /// <summary>
        /// A selection builds grips for the newly selected elements. A deselection disposes their
        /// grips and drops their stretch entries. When nothing remains selected it also sets
        /// SelectedGrips to null, which can switch the cursor back to the pick-box style.
        /// </summary>
        private void Action_SelectsChanged(IDocumentEditor sender, SelectedEventArgs args)
        {
            if (args.Selected)
            {
                SetElementGrips(args.Elements);
            }
            else
            {
                ClearElementGrips( args.Elements);
                if (docRt.Action.SelectedElements == null || docRt.Action.SelectedElements.Count == 0)
                {
                    SelectedGrips = null;
                }

                ClearStretchElements(args.Elements);
            }
        }

        /// <summary>
        /// For None the check is an equality, so it is true only when Status is exactly None. For
        /// any other value every bit of the argument must be set: with Status = RectSelect |
        /// InAction, CheckStatus(RectSelect) is true and CheckStatus(None) is false.
        /// </summary>
        public bool CheckStatus(ViewportStatus status)
        {
            if (status == ViewportStatus.None)
            {
                return status == this.Status;
            }
            else
            {
                return (status & this.Status) == status;
            }
        }


        /// <summary>
        /// By default the new status replaces all flags; with isClear false it is OR-ed in.
        /// </summary>
        public void SetStatus(ViewportStatus status, bool isClear = true)
        {
            var oldStatus = Status;
            if (isClear)
            {
                Status = status;
            }
            else
            {
                Status |= status;
            }
            // The cursor is redrawn only when bits inside the CursorStatus mask change, so
            // flipping unrelated flags costs nothing.
            if ((oldStatus & ViewportStatus.CursorStatus) != (Status & ViewportStatus.CursorStatus))
            {
                ChangeCursor();
            }
        }

        /// <summary>
        /// Clears only the given bits and leaves the other flags as they were.
        /// </summary>
        public void RemoveStatus(ViewportStatus status)
        {
            var oldStatus = Status;
            Status = Status & ~status;
            if ((oldStatus & ViewportStatus.CursorStatus) != (Status & ViewportStatus.CursorStatus))
            {
                ChangeCursor();
            }
        }

        public void ClearStatus()
        {
            Status = ViewportStatus.None;
        }


        /// <summary>
        /// Before OnInit the renderer is null, so only the Viewport size is stored and the method
        /// returns early.
        /// </summary>
        public void OnSizeChanged(Bounds bounds)
        {
            var iw = bounds.Width;
            var ih = bounds.Height;
            // The GL viewport origin is the bounds centre minus half the size, which is its
            // lower-left corner. Centre (400, 300) with size 800 × 600 gives (0, 0).
            var cp = bounds.Center.Clone().Sub(new Vector2(iw / 2, ih / 2));
            Viewport.Width = iw;
            Viewport.Height = ih;
            ChangeCursor();
            // Before a renderer exists, the camera, canvas and render targets have nothing to
            // resize.
            if (renderer == null)
            {
                return;
            }
            renderer.setViewport(cp.X, cp.Y, iw, ih);
            ResetCamera();
            canvas2d.Resize(Viewport.Width, Viewport.Height);
            RestartStreamRender();

            // The resolution changed, so any pass in progress is restarted. Both ping-pong targets
            // are then recreated at the new pixel size with 4 samples, after the old ones are
            // disposed.
            var rto = new RenderTargetOptions() { samples = 4 };
            if (renderTarget0 != null || renderTarget1 != null || copyTarget != null)
            {
                ReleaseRenderTargets();
            }
            renderTarget0 = new WebGLRenderTarget((int)Viewport.Width, (int)Viewport.Height, rto);
            renderTarget1 = new WebGLRenderTarget((int)Viewport.Width, (int)Viewport.Height, rto);

        }

        /// <summary>
        /// Makes the orthographic frustum span the viewport's pixel width and height around the
        /// camera. At zoom 1 one world unit maps to one pixel; camera.zoom then scales that.
        /// </summary>
        internal void ResetCamera()
        {
            var iw = Viewport.Width;
            var ih = Viewport.Height;
            var cam = camera as OrthographicCamera;

            cam.left = -iw / 2;
            cam.right = iw / 2;
            cam.top = ih / 2;
            cam.bottom = -ih / 2;
            camera.updateProjectionMatrix();
        }

        /// <summary>
        /// The control passes an event name. "Down" with one click goes to OnMouseDown and with two
        /// clicks to OnMouseDoubleDown; other click counts and unknown names are ignored.
        /// </summary>
        internal virtual void OnMouseEvent(string type, MouseEventRuntime e)
        {
            if (type == "Down")
            {
                if (e.Clicks == 1)
                {
                    OnMouseDown(e);
                }
                else if (e.Clicks == 2)
                {
                    OnMouseDoubleDown(e);
                }
            }
            else if (type == "Move")
            {
                OnMouseMove(e);
            }
            else if (type == "Up")
            {
                OnMouseUp(e);
            }
            else if (type == "Wheel")
            {
                OnMouseWheel(e);
            }
            else if (type == "HoverStart")
            {
                OnMouseHoverStart(e);
            }
            else if (type == "HoverEnd")
            {
                OnMouseHoverEnd(e);
            }
        }


        /// <summary>
        /// Builds the graph drawSpace → cursor, drawSelectBox, drawByUcs. Under drawByUcs sit
        /// originXY and drawByWcs, and drawByWcs holds drawEleGrp (the stream mesh), drawGrips,
        /// drawTempGrp, drawAuxLines, drawTransformer and drawTransTemp. It then applies the stored
        /// view and UCS.
        /// </summary>
        internal virtual void OnInit()
        {
            drawSpace = new Scene();

            // The constructor's near and far are widened right after. The camera looks down the Z
            // axis at the XY plane; in 2D mode SetCamera below resets Z to 100 through
            // Set2dCameraHepler.
            camera = new OrthographicCamera(-1, 1, 1, -1, 0.1, 2000);
            camera.near = 0.000001;
            camera.far = 1000000;
            camera.zoom = 1;
            camera.position.X = 650;
            camera.position.Y = 300;
            camera.position.Z = 1000;

            // The graphics context asks the control whether its GL context is current.
            var graphicsContext = new GraphicsContext(() => Control.IsCurrent);
            canvas3d = new RenderCanvas(graphicsContext).Set((int)Viewport.Width, (int)Viewport.Height);
            canvas2d = new LcCanvasGlobal().Resize(Viewport.Width, Viewport.Height) as LcCanvasGlobal;
            canvas2d.GetTextStyle = docRt.GetTextStyle;

            renderer = new WebGLRenderer(canvas3d);
            //渲染坐标
            canvas2d.DrawText(DefaultSHX, "X", new Matrix3().Translate( 50, 0), out _);
            canvas2d.DrawText(DefaultSHX, "Y", new Matrix3().Translate( 0, 50), out _);
            originXY.Add(canvas2d.GetRenderObjs().Values.SelectMany(o => o).ToObject3DArr());
            canvas2d.Clear();

            //绘制坐标
            canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(), new Vector2(50, 0)));
            canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(), new Vector2(0, 50)));
            canvas2d.DrawCurve(LcPaint.Default, new Rect2d() { Min = new Vector2(-6, -6), Max = new Vector2(6, 6) });
            originXY.Add(canvas2d.GetRenderObjs().Values.SelectMany(v => v).ToObject3DArr());
            canvas2d.Clear();
            // The background colour and cursor need canvas2d and drawSpace, so they run only after
            // both exist.
            InitBackColor();
            InitCursor();
            Renderer.Init();
            // Both groups keep a fixed pixel size from here on.
            SetSizeByScr(originXY);
            SetSizeByScr(cursor);
            drawSpace.Add(cursor);
            drawSpace.Add(drawSelectBox);
            drawSpace.Add(drawByUcs);

            // originXY sits under drawByUcs and not drawByWcs, so the marker follows the UCS
            // rotation but not the inverse UCS transform applied to the WCS group.
            drawByUcs.Add(originXY);
            drawByUcs.Add(drawByWcs);
            drawByWcs.Add(drawEleGrp);
            drawEleGrp.Add(drawEleStreamMesh);
            drawByWcs.Add(drawGrips);
            drawByWcs.Add(drawTempGrp);
            drawByWcs.Add(drawAuxLines);
            drawByWcs.Add(drawTransformer);
            drawByWcs.Add(drawTransTemp);
            InitGripSetting();
            // The camera is not applied here because ApplyViewPort on the next line sets its
            // position and zoom and then applies it.
            SetCamera(camera, false);
            // Restores the centre and scale stored on the Viewport, so the view reopens where it
            // was.
            ApplyViewPort(Viewport.Center, Viewport.Scale);
            SetUcs(docRt.Document.ActiveUCS);
            // Line and point smoothing are GL state and need the current context, which exists by
            // the time OnInit is called.
            GL.Enable(EnableCap.LineSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Enable((EnableCap)OpenTK.Graphics.OpenGL.EnableCap.PointSmooth);
            GL.Hint(HintTarget.PointSmoothHint, HintMode.Nicest);
        }

        //initCameraCenter初始视图中心点
        internal void Init(WebGLRenderer renderer, Vector2 initCameraCenter)
        {
            // Variant of OnInit for a viewport that shares an existing renderer and starts at a
            // given centre. It adds drawEleGrp after the overlay groups rather than first. It
            // calls ResetCamera after ApplyViewPort and subscribes to layout ratio changes; the
            // unsubscribe before subscribing keeps one handler when Init runs again.
            drawSpace = new Scene();

            camera = new OrthographicCamera(-1, 1, 1, -1, 0.1, 2000);
            camera.near = 0.000001;
            camera.far = 1000000;
            var graphicsContext = new GraphicsContext(() => Control.IsCurrent);
            canvas3d = new RenderCanvas(graphicsContext).Set((int)Viewport.Width, (int)Viewport.Height);
            canvas2d = new LcCanvasGlobal().Resize(Viewport.Width, Viewport.Height) as LcCanvasGlobal;

            this.renderer = renderer;
            //渲染坐标
            canvas2d.DrawText(DefaultSHX, "X", new Matrix3().Translate( 50, 0), out _);
            canvas2d.DrawText(DefaultSHX, "Y", new Matrix3().Translate( 0, 50), out _);
            originXY.Add(canvas2d.GetRenderObjs().Values.SelectMany(o => o).ToObject3DArr());
            canvas2d.Clear();

            //绘制坐标
            canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(), new Vector2(50, 0)));
            canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(), new Vector2(0, 50)));
            canvas2d.DrawCurve(LcPaint.Default, new Rect2d() { Min = new Vector2(-6, -6), Max = new Vector2(6, 6) });
            originXY.Add(canvas2d.GetRenderObjs().Values.SelectMany(v => v).ToObject3DArr());
            canvas2d.Clear();
            InitBackColor();
            InitCursor();
            Renderer.Init();
            SetSizeByScr(originXY);
            SetSizeByScr(cursor);
            drawSpace.Add(cursor);
            drawSpace.Add(drawSelectBox);
            drawSpace.Add(drawByUcs);

            drawByUcs.Add(originXY);
            drawByUcs.Add(drawByWcs);
            drawByWcs.Add(drawGrips);
            drawByWcs.Add(drawTempGrp);
            drawByWcs.Add(drawAuxLines);
            drawByWcs.Add(drawTransformer);
            drawByWcs.Add(drawTransTemp);
            drawByWcs.Add(drawEleGrp);
            drawEleGrp.Add(drawEleStreamMesh);

            InitGripSetting();
            SetCamera(camera, false);
            ApplyViewPort(initCameraCenter, Viewport.Scale);
            ResetCamera();
            SetUcs(docRt.Document.ActiveUCS);
            AppRuntime.ChangeLayoutRatio -= ChangeLayoutRatio;
            AppRuntime.ChangeLayoutRatio += ChangeLayoutRatio;
            GL.Enable(EnableCap.LineSmooth);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Enable((EnableCap)OpenTK.Graphics.OpenGL.EnableCap.PointSmooth);
            GL.Hint(HintTarget.PointSmoothHint, HintMode.Nicest);
        }
        /// <summary>
        /// Each subscription is removed before it is added, so repeated initialisation leaves
        /// exactly one handler.
        /// </summary>
        private void InitCursor()
        {
            ChangeCursor();
            DisplaySettings.CursorSizeChangedEvent -= ChangeCursorOrPickBoxSize;
            DisplaySettings.CursorSizeChangedEvent += ChangeCursorOrPickBoxSize;
            SelectionSettings.PickBoxSizeChangedEvent -= ChangeCursorOrPickBoxSize;
            SelectionSettings.PickBoxSizeChangedEvent += ChangeCursorOrPickBoxSize;          

        }

        private void ChangeCursorOrPickBoxSize(int o, int n)
        {
            ChangeCursor();
        }

        /// <summary>
        /// Drops the coroutine in progress and the last finished frame, so the next OnRender starts
        /// a fresh pass at the new mesh resolution.
        /// </summary>
        private void RestartStreamRender()
        {            
            this.RenderIEnumerator = null;
            copyTarget = null;
            drawEleStreamMesh.Restart();
            drawEleStreamMesh.SetResolution(Viewport.Width, Viewport.Height);
        }

        /// <summary>
        /// A ratio equal to the current zoom is ignored.
        /// </summary>
        private void ChangeLayoutRatio(double v)
        {
            if (v == camera.zoom)
            {
                return;
            }
            // -1 means the owning layout viewport's scale is used, read through
            // PViewportRuntime.LayoutRuntime.
            if (v == -1)
            {
                v = (this as PViewportRuntime).LayoutRuntime.Viewport.Scale;
            }
            camera.zoom = v;
            camera.updateProjectionMatrix();
        }

        /// <summary>
        /// Applies the current preference at once and again on every later change; the old-value
        /// argument is not used.
        /// </summary>
        private void InitBackColor()
        {
            DisplaySettings.BackGround2dColorChangedEvent -= ChangeBackColor;
            DisplaySettings.BackGround2dColorChangedEvent += ChangeBackColor;
            ChangeBackColor(0, AppRuntime.Preferences.Display.BackGround2dColor);
        }

        private void ChangeBackColor(int o, int n)
        {
            DrawSpace.background = new Color(n);
        }

        /// <summary>
        /// Rebuilds the cursor geometry in pixels; the cursor is in sizeByScr, so pixels map to the
        /// screen.
        /// </summary>
        private void ChangeCursor()
        {
            int halfPickBoxSize = AppRuntime.Preferences.Selection.PickBoxSize / 2;
            int cursorSize = AppRuntime.Preferences.Display.CursorSize;
            var sizePixel = 0.0;
            // A size of 100 makes each arm as long as the larger view dimension, so the lines
            // cross the whole view.
            if (cursorSize == 100)
            {
                sizePixel = Math.Max(Control.ViewWidth, Control.ViewHeight);
            }
            else
            {
                // Otherwise each arm is that percentage of half the larger dimension. At 5 in a
                // 1920 × 1080 view it is 5 / 100 × 1920 / 2 = 48 pixels. The pick box half-size is
                // the integer half of PickBoxSize, so 9 gives 4.
                sizePixel = cursorSize / 100.0 * Math.Max(Control.ViewWidth, Control.ViewHeight) / 2;
            }

            cursor.Clear(true);
            // While editing, or while grips are dragged or selected, a plain crosshair is drawn.
            // Otherwise the crosshair leaves a gap around a pick-box square.
            var isAuxLineOn = CheckStatus(ViewportStatus.Edit) || EditStatus != ViewportEditStatus.None;
            var isGripOn = CheckStatus(ViewportStatus.DragGrip) || (SelectedGrips != null && SelectedGrips.Count > 0);
            if (isAuxLineOn || isGripOn)
            {
                canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(-sizePixel, 0), new Vector2(sizePixel, 0)));
                canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(0, -sizePixel), new Vector2(0, sizePixel)));
            }
            else
            {
                canvas2d.DrawCurve(LcPaint.Default, new Rect2d() { Min = new Vector2(-halfPickBoxSize, -halfPickBoxSize), Max = new Vector2(halfPickBoxSize, halfPickBoxSize) });
                canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(-sizePixel, 0), new Vector2(-halfPickBoxSize, 0)));
                canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(halfPickBoxSize, 0), new Vector2(sizePixel, 0)));
                canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(0, -sizePixel), new Vector2(0, -halfPickBoxSize)));
                canvas2d.DrawCurve(LcPaint.Default, new Line2d(new Vector2(0, halfPickBoxSize), new Vector2(0, sizePixel)));

            }

            cursor.Add(canvas2d.GetRenderObjs().Values.SelectMany(v => v).ToObject3DArr());
            canvas2d.Clear();
            // Each cursor child is lifted one unit in Z so the cursor draws above geometry at Z 0.
            foreach (var s in cursor.children)
            {
                s.TranslateZ(1);
            }
        }

        /// <summary>
        /// Removes every handler this runtime registered with the control, the document and the
        /// settings events. It also disposes the render targets.
        /// </summary>
        internal void OnDestory()
        {
            Control.DetachEvents(OnInit, OnDestory, OnMouseEvent, OnKeyDown, OnKeyUp, null, OnSizeChanged, OnRender);
            docRt.Action.SelectsChanged -= Action_SelectsChanged;
            docRt.Action.PropertyUIChanged -= PropertyUIChanged;
            camera.ProjectionMatrixChanged -= ApplyCameraToViewport;
            AppRuntime.ChangeLayoutRatio -= ChangeLayoutRatio;
            DisplaySettings.CursorSizeChangedEvent -= ChangeCursorOrPickBoxSize;
            SelectionSettings.PickBoxSizeChangedEvent -= ChangeCursorOrPickBoxSize;
            SelectionSettings.GripSizeChangedEvent -= ChangeGripSize;
            DisplaySettings.BackGround2dColorChangedEvent -= ChangeBackColor;

            // The space subscriptions are removed here directly because the ActiveElementSet and
            // DeactiveElementSet setters are not called on teardown.
            ReleaseRenderTargets();
            // 取消对当前空间的文档变更订阅
            if (activeElementSpace != null)
            {
                activeElementSpace.PropertyChangedAfter -= ElementSpace_PropertyChangedAfter;
                activeElementSpace.ObjectChangedAfter -= ElementSpace_ObjectChangedAfter;
            }

            if (deactiveElementSet != null)
            {
                deactiveElementSet.PropertyChangedAfter -= ElementSpace_PropertyChangedAfter;
                deactiveElementSet.ObjectChangedAfter -= ElementSpace_ObjectChangedAfter;
            }
        }

        /// <summary>
        /// Presses outside RenderBox are ignored entirely, and the press position is not recorded
        /// for them.
        /// </summary>
        private void OnMouseDown(MouseEventRuntime e)
        {
            var wcs = ConvertScrToWcs(e.Location);
            if (!IsInRenderArea(wcs))
            {
                return;
            }

            // Recorded before any branching. HitSelectGrip, HitSelect, HitUnselect and
            // StartRectSelect all read these press positions.
            PointerPressedPosition.Copy(e.Location);
            PointerPressedWorldPostion = wcs;
            // Any click closes a context menu state, so the same click is then handled as an idle
            // click.
            if (CheckStatus(ViewportStatus.ContextMenu))
            {
                ClearStatus();
            }
            if (CheckStatus(ViewportStatus.None))
            {
                if (e.Button == LcMouseButtons.Left)
                {
                    // Grips take priority over elements: a press on a selected element's grip
                    // starts a grip drag instead of selecting.
                    var hitGrip = HitSelectGrip();
                    if (hitGrip != null)
                    {
                        // Index 0 selects each grip's first handle. The hover menu in HoverSelect
                        // sets other indices.
                        hitGrip.ForEach(g => g.HandleIdx = 0);
                        // PrePoint is passed as the conversion target, so the existing vector is
                        // overwritten rather than replaced.
                        PrePoint = ConvertScrToWcs(e.Location, this.PrePoint);
                        this.dragGripAction.SetDocEditor(DocEditor);
                        this.dragGripAction.Excute(hitGrip);
                        return;
                    }

                    LcElement hitEle = null;
                    if (e.KeyModifiers == LcKeyModifiers.Shift)
                    {
                        hitEle = HitUnselect();
                    }
                    else if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        CtrHitSelect();
                        return;
                    }
                    else
                    {
                        // A plain click selects the hit element. isFirstSelected comes back true
                        // when the element was not selected before the click.
                        var isFirstSelected = false;
                        hitEle = HitSelect(ref isFirstSelected);

                        //无论是否是编辑态都不处理
                        if (hitEle is LcBlockRef)
                        {
                            return;
                        }

                        // A hit on an element that was already selected starts dragging the
                        // selection. A first selection falls through to the null check below with
                        // hitEle set and ends the handler.
                        if (hitEle != null && !isFirstSelected)
                        {
                            OnMouseHoverEnd(e);
                            if (docRt.Document.Layers.Where(x => x.Name == hitEle.Layer).First().IsLocked)
                            {
                                return;//被锁定的层内的元素不能被选中
                            }
                            // Made on first use: its base reads the editor's active viewport,
                            // which is not yet this one while this runtime is being built.
                            this.dragSelectAction ??= new DragSelectAction(this);
                            this.dragSelectAction.SetDocEditor(DocEditor);
                            this.dragSelectAction.Excute();
                            return;
                        }
                    }

                    // Reached when Shift found no selected element to remove, or a plain click hit
                    // nothing; the press then becomes the first corner of a rectangle selection.
                    if (hitEle == null)
                    {
                        StartRectSelect();
                        return;
                    }
                }
                else if (e.Button == LcMouseButtons.Middle)
                {
                    // The status before panning is kept so that OnMouseUp can restore it.
                    storeStatus = Status;
                    SetStatus(ViewportStatus.MidButtonPan);
                }
            }

            else if (CheckStatus(ViewportStatus.RectSelect))
            {
                //框选结束，也是下一个框选的起点
                EndRectSelect();
                return;
            }
            else if (CheckStatus(ViewportStatus.CmdTextInInput))
            {
                return;
            }
        }


        /// <summary>
        /// A middle double-click fits the active space's bounding box to the view.
        /// </summary>
        private void OnMouseDoubleDown(MouseEventRuntime e)
        {
           // A left double-click on the only selected element asks its action for a command to run
           // with the hit polygon; an empty name runs nothing.
           if (e.Button == LcMouseButtons.Middle && e.Clicks > 1)
           {
                ResetZoom(ActiveElementSet.BoundingBox);
           }

            if ((docRt.Action.SelectedElements?.Count ?? 0) == 0)
            {
                return;
            }

            // With several elements selected a double-click runs nothing, because only a single
            // selected element's action is asked for a command.
            if (docRt.Action.SelectedElements.Count == 1)
            {
                if (e.Button == LcMouseButtons.Left)
                {
                    var ele = docRt.Action.SelectedElements[0];

                    if (ele.RtAction is ElementAction a)
                    {
                        var pt = ConvertScrToWcs(e.Location);

                        Polygon2d hitPoly = GetHitPolygon(pt, SelectBoxRadiusWcs, out Box2 hitBox);

                        var cmd = a.GetDoubleClickCmd(ele, pt, hitPoly);

                        if (!string.IsNullOrEmpty(cmd))
                        {
                            CommandCenter.Execute(cmd);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hover highlighting runs only while idle, so it never interferes with a running action,
        /// drag or rectangle selection.
        /// </summary>
        private void OnMouseHoverStart(MouseEventRuntime e)
        {
            if (CheckStatus(ViewportStatus.None))
            {
                HoverSelect();
            }

        }

        private void OnMouseHoverEnd(MouseEventRuntime e)
        {
            if (CheckStatus(ViewportStatus.None))
            {
                HoverUnselect();
            }
        }
        private void OnMouseMove(MouseEventRuntime e)
        {
            var editor = DocEditor as DrawingEditRuntime;
            //显示平面视口鼠标坐标
            IsPolyLineDrawPoint = (false, null);
            // The cursor group moves to the pointer on every move, and the status bar shows UCS
            // coordinates before any status check.
            var drawPoint = PointerMovedDrawPosition;
            cursor.position.X = drawPoint.X;
            cursor.position.Y = drawPoint.Y;

            var ucsPoint = PointerMovedUCSPosition;
            editor.ShowPosition(ucsPoint.X, ucsPoint.Y);
            if (CheckStatus(ViewportStatus.InAction))
            {
                return;
            }
            if (CheckStatus(ViewportStatus.Edit))
            {

                return;
            }

            if (CheckStatus(ViewportStatus.None))
            {

                return;
            }
            if (CheckStatus(ViewportStatus.CmdTextInInput))
            {

                return;
            }
            if (CheckStatus(ViewportStatus.RectSelect)
                || CheckStatus(ViewportStatus.MidButtonPan)
                || CheckStatus(ViewportStatus.Pasting))
            {

                return;
            }
        }

        /// <summary>
        /// No RenderBox means every point is inside.
        /// </summary>
        public bool IsInRenderArea(Vector2 point)
        {
            return (RenderBox == null) || RenderBox.ContainsPoint(point);
        }

        /// <summary>
        /// The box overload requires the whole box to be inside RenderBox, not just an overlap.
        /// </summary>
        public bool IsInRenderArea(Box2 box)
        {
            return (RenderBox == null) || RenderBox.ContainsBox(box);
        }


        /// <summary>
        /// Release positions are stored before the area check, so PopupContextMenu and RectSelects
        /// defaults see the latest release.
        /// </summary>
        private void OnMouseUp(MouseEventRuntime e)
        {
            var wcs = ConvertScrToWcs(e.Location);
            PointerReleasedWorldPosition = wcs;
            PointerReleasedPosition.Copy(e.Location);

            if (!IsInRenderArea(wcs))
            {
                return;
            }

            if (CheckStatus(ViewportStatus.CmdTextInInput))
            {

                return;
            }

            // Releasing after a middle-button pan restores the status saved in OnMouseDown.
            if (CheckStatus(ViewportStatus.MidButtonPan))
            {
                SetStatus(storeStatus);
            }

            // A right-button release becomes a context menu only if the pointer barely moved since
            // the press; see PopupContextMenu.
            if (e.Button == LcMouseButtons.Right)
            {
                var iscontext = PopupContextMenu();
                if (iscontext)
                {
                    SetStatus(ViewportStatus.ContextMenu);
                }
            }
        }

        /// <summary>
        /// Wheel handling is skipped while dragging a selection. For a negative delta nothing is
        /// shown once Scale drops below 0.000001, and for other deltas once it exceeds 50000.
        /// </summary>
        private void OnMouseWheel(MouseEventRuntime e)
        {
            if (!CheckStatus(ViewportStatus.DragSelection))
            {
                PointerWheelPosition.Copy(e.Location);
                if (e.DeltaY < 0)
                {
                    if (Viewport.Scale < 0.000001)
                    {
                        return;
                    }
                }
                else
                {
                    if (Viewport.Scale > 50000)
                    {
                        return;
                    }
                }

                // Shows the current scale with eight decimals in the control's info area.
                this.Control.ShowInfo("zoom", $"{Viewport.Scale.ToString("0.00000000")}");
            }
        }

        /// <summary>
        /// Shortcuts run only when idle. Escape cancels everything and then falls into the checks
        /// below, where it matches no shortcut and returns.
        /// </summary>
        internal virtual void OnKeyDown(KeyEventRuntime e)
        {
            if (e.KeyCode == 0x11)//KeyCode.CONTROL
            {
                if (CheckStatus(ViewportStatus.DragSelection))
                {
                    if (e.KeyModifiers == LcKeyModifiers.Control)
                    {
                        CursorAddon = CursorAddonType.Plus;
                    }
                    else
                    {
                        CursorAddon = CursorAddonType.None;
                    }
                }
            }
            else if (e.KeyCode == 27)//KeyCode.ESCAPE
            {
                CancelAll();
            }


            // Pure RectSelect is cancelled and the key still runs as a shortcut: Ctrl+Z while
            // drawing a selection rectangle cancels it and then runs UNDO. Any other non-idle
            // status swallows the key.
            if (!CheckStatus(ViewportStatus.None))
            {
                if (Status == ViewportStatus.RectSelect)
                {
                    CancelAll();
                }
                else
                {
                    return;
                }
            }
            // Keys with Ctrl alone map to undo, redo and clipboard commands. Ctrl+Shift gives the
            // base-point copy and block paste, and with no modifier only Delete acts.
            if (e.KeyModifiers == LcKeyModifiers.Control)
            {
                if (e.KeyCode == 90)//KeyCode.Z
                {
                    CommandCenter.Execute("UNDO");
                }
                else if (e.KeyCode == 89)//KeyCode.Y
                {
                    CommandCenter.Execute("REDO");
                }
                else if (e.KeyCode == 67)//KeyCode.C
                {
                    CommandCenter.Execute("copy");
                }
                else if (e.KeyCode == 88)//KeyCode.X
                {
                    CommandCenter.Execute("CUT");
                }
                else if (e.KeyCode == 86)//KeyCode.V
                {
                    CommandCenter.Execute("PASTE");
                }
                else if (e.KeyCode == 83)//KeyCode.S
                {
                    CommandCenter.Execute("SAVE");
                    return;
                }
                else if (e.KeyCode == 65)//KeyCode.A
                {
                    CommandCenter.Execute("SELALL");
                    return;
                }
            }
            else if(e.KeyModifiers == (LcKeyModifiers.Control | LcKeyModifiers.Shift))
            {
                if (e.KeyCode == 67)//KeyCode.C
                {
                    CommandCenter.Execute("COPYBASE");
                    return;
                }
                else if (e.KeyCode == 86)//KeyCode.V
                {
                    CommandCenter.Execute("PASTEBLOCK");
                    // The Pasting status replaces every other flag.
                    SetStatus(ViewportStatus.Pasting);
                    return;
                }
            }
            else
            {
                if (e.KeyCode == 0x2E)//KeyCode.DELETE
                {
                    CommandCenter.Execute("ERASE");
                    return;
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Releasing Ctrl during a drag selection updates the plus marker from the modifiers that
        /// are still held.
        /// </summary>
        internal virtual void OnKeyUp(KeyEventRuntime e)
        {
            if (e.KeyCode == 0x11 && CheckStatus(ViewportStatus.DragSelection))//KeyCode.CONTROL
            {
                if (e.KeyModifiers == LcKeyModifiers.Control)
                {
                    CursorAddon = CursorAddonType.Plus;
                }
                else
                {
                    CursorAddon = CursorAddonType.None;
                }
            }
            CheckStatus(ViewportStatus.None);
        }

        /// <summary>
        /// These groups are drawn live on every frame on top of the cached stream image, so they
        /// are never part of a streamed pass.
        /// </summary>
        private void SetDynamicGroupsVisible(bool visible)
        {
            cursor.visible = visible;
            drawSelectBox.visible = visible;
            drawTempGrp.visible = visible;
            drawAuxLines.visible = visible;
            drawTransformer.visible = visible;
            drawTransTemp.visible = visible;
        }
        /// <summary>
        /// Shows one batch of shader objects across all borrowed render groups and hides the rest.
        /// It returns the total visited and the number shown.
        /// </summary>
        ValueTuple<int, int> SetRenderGroupVisible(int batchIndex)
        {
            var sum = 0;
            var count = 0;
            drawByWcs.borrowChildren.ForEach(c => c.visible = true);
            for (int i = 0; i < drawByWcs.borrowChildren.Count; i++)
            {
                var child = drawByWcs.borrowChildren[i];
                for (int k = 0; k < child.children.Count; k++)
                {
                    var stream = child.children[k];
                    for (int j = 0; j < stream.children.Count; j++)
                    {
                        var shader = stream.children[j];
                        sum++;
                        // The index j restarts for each stream. With batchCount 100 and batchIndex
                        // 2, children 200 to 299 of every stream are visible.
                        if (j >= (batchIndex * this.batchCount) && j < ((batchIndex + 1) * this.batchCount))
                        {
                            shader.visible = true;
                            count++;
                        }
                        else
                        {
                            shader.visible = false;
                        }

                    }
                }
            }
            return (sum, count);
        }
        /// <summary>
        /// Hides every borrowed render group at its top level.
        /// </summary>
        void SetRenderGroupHide()
        {
            drawByWcs.borrowChildren.ForEach(c => c.visible = false);
        }

        /// <summary>
        /// Toggles only the grips and the axis marker.
        /// </summary>
        private void SetElementRelVisible(bool visible)
        {
            drawGrips.visible = visible;
            originXY.visible = visible;
        }


        /// <summary>
        /// Selects the ping-pong target a pass draws into: isSwitch false gives renderTarget1 and
        /// true gives renderTarget0. Render flips isSwitch when a pass finishes, so the next pass
        /// draws into the other target while copyTarget keeps showing the finished one.
        /// </summary>
        WebGLRenderTarget GetRenderTarget()
        {
            return isSwitch ? renderTarget0 : renderTarget1;
        }

        // 释放渲染目标
        void ReleaseRenderTargets()
        {
            // 清理临时渲染状态引用
            copyTarget = null;

            // The null-conditional calls allow this to run before any target exists, or twice.
            // Nulling the fields lets OnSizeChanged's check skip the release when nothing is
            // allocated.
            renderTarget0?.dispose();
            renderTarget1?.dispose();
            renderTarget0 = null;
            renderTarget1 = null;
        }


        /// <summary>
        /// Each call advances the pass by one step. After the last step the enumerator is dropped
        /// and the next call starts a new pass.
        /// </summary>
        internal virtual void OnRender()
        {
            if (IsRender3d) return;
            if(RenderIEnumerator == null)
            {
                RenderIEnumerator = Render().GetEnumerator();
            }
            if (!RenderIEnumerator.MoveNext())
            {
                RenderIEnumerator = null;
            }
        }

        /// <summary>
        /// Steps RenderCanvas. After each step that is not final, the live frame is drawn and the
        /// method yields, which ends this OnRender call. After the final step the back target
        /// becomes copyTarget, the targets swap, and that frame's RenderEverFrame copies the new
        /// image to screen.
        /// </summary>
        private IEnumerable Render()
        {
            var renderTimer = ViewportStreamRenderProfiler.StartTimer();
            var renderCanvasElapsed = TimeSpan.Zero;
            var frameSteps = 0;
            var completed = false;
            IEnumerator<bool> renderCanvasEnumerator = null;
            try
            {
                // Pass-wide renderer settings are set once per pass: stream mode, local clipping
                // for the clip planes, and drawing in scene order.
                this.Renderer.IsStreamRender = true;
                renderer.localClippingEnabled = true;
                renderer.sortObjects = false;
                // The target is chosen once per pass. Every streamed step of this pass writes into
                // it, even though isSwitch flips at the end.
                var renderTarget = GetRenderTarget();
                renderer.setRenderTarget(renderTarget);
                renderCanvasEnumerator = RenderCanvas().GetEnumerator();
                while (true)
                {
                    var renderCanvasTimer = ViewportStreamRenderProfiler.StartTimer();
                    var renderCanvasContinue = renderCanvasEnumerator.MoveNext();
                    renderCanvasTimer?.Stop();
                    renderCanvasElapsed += renderCanvasTimer?.Elapsed ?? TimeSpan.Zero;
                    if (!renderCanvasContinue)
                    {
                        break;
                    }
                    // True only for the last active step, when the whole image is complete.
                    var needDraw = renderCanvasEnumerator.Current;
                    frameSteps++;
                    if (needDraw)
                    {
                        // Recorded before the swap, so RenderEverFrame copies the target just
                        // finished and the next pass picks the other one.
                        copyTarget = renderTarget;
                        isSwitch = !isSwitch;
                    }
                    RenderEverFrame();
                    if (needDraw)
                    {
                        completed = true;
                        break;
                    }
                    else
                    {
                        yield return null;
                    }
                    // RenderEverFrame switched the renderer to the screen, so the back target is
                    // selected again before the next step.
                    renderer.setRenderTarget(renderTarget);
                }
            }
            finally
            {
                // The finally block also runs when the enumerator is disposed early, so the inner
                // enumerator is released and the profile is recorded for partial passes too.
                renderCanvasEnumerator?.Dispose();
                renderTimer?.Stop();
                ViewportStreamRenderProfiler.RecordRender(
                    renderTimer?.Elapsed ?? TimeSpan.Zero,
                    renderCanvasElapsed,
                    frameSteps,
                    completed);
            }
        }

        #region Streaming process define
      
       
        //帧相关参数

        bool _startDraw;//开始绘制

        /// <summary>
        /// Snapshot of the camera taken in BeginRender. Every chunk of a pass that spans many
        /// frames uses the same view, while the live overlays use the current camera.
        /// </summary>
        Camera fixCamera => fixedState.FixedCamera;

        /// <summary>
        /// Freezes the camera, queues, mask and view box for the pass. It renders the scene with
        /// every group hidden, then rebuilds overlays and element render data in DrawViewport and
        /// queues the edit mask.
        /// </summary>
        private void BeginRender()
        {
            var beginTimer = ViewportStreamRenderProfiler.StartTimer();
            try
            {
                var stateTimer = ViewportStreamRenderProfiler.StartTimer();
                // The clone keeps later panning or zooming from shifting chunks that are rendered
                // afterwards.
                fixedState.FixedCamera = camera.clone();
                fixedState.ActiveRenderQueue = this.activeRenderMap.RenderQueue;
                fixedState.DeactiveRenderQueue = this.deactiveRenderMap?.RenderQueue;
                fixedState.RefEditMask = this.RefEditMaskQueue;
                fixedState.ViewBox = _viewportBox;
                stateTimer?.Stop();
                ViewportStreamRenderProfiler.RecordBeginState(stateTimer?.Elapsed ?? TimeSpan.Zero);

                var visibilityTimer = ViewportStreamRenderProfiler.StartTimer();
                // Hidden groups make the next render write no geometry. It is the only render in a
                // pass that passes true as its third argument.
                SetAllVisible(false);
                visibilityTimer?.Stop();
                ViewportStreamRenderProfiler.RecordBeginSetVisible(visibilityTimer?.Elapsed ?? TimeSpan.Zero);

                var clearRenderTimer = ViewportStreamRenderProfiler.StartTimer();
                renderer.render(drawSpace, fixCamera,true);
                clearRenderTimer?.Stop();
                ViewportStreamRenderProfiler.RecordBeginClearRender(clearRenderTimer?.Elapsed ?? TimeSpan.Zero);

                var viewportTimer = ViewportStreamRenderProfiler.StartTimer();
                // Must follow the snapshot. It syncs the Viewport from the live camera and
                // rebuilds the overlay groups that RenderEverFrame shows on every frame.
                DrawViewport();
                viewportTimer?.Stop();
                ViewportStreamRenderProfiler.RecordBeginDrawViewport(viewportTimer?.Elapsed ?? TimeSpan.Zero);

                var maskTimer = ViewportStreamRenderProfiler.StartTimer();
                DrawRefEditMask();
                maskTimer?.Stop();
                ViewportStreamRenderProfiler.RecordBeginDrawRefEditMask(maskTimer?.Elapsed ?? TimeSpan.Zero);
                // ERDisplay is a percentage, so 30 gives a fade factor of 0.3.
                drawEleStreamMesh.XrefFade = AppRuntime.Preferences.Display.ERDisplay / 100.0;
            }
            finally
            {
                beginTimer?.Stop();
                ViewportStreamRenderProfiler.RecordBeginRender(beginTimer?.Elapsed ?? TimeSpan.Zero);
            }
        }
        /// <summary>
        /// Deactive chunks yield false until the deactive stream reports its end. That last
        /// deactive step is not yielded; the active steps then yield their own flags, and only the
        /// final one is true.
        /// </summary>
        private IEnumerable<bool> RenderCanvas()
        {
            BeginRender();

            // When no deactive space exists this loop yields nothing and the pass starts directly
            // with the active queue.
            foreach (var isEnd in RenderDeActive())
            {
                if (isEnd)
                {
                    break;
                }
                else
                {
                    yield return false;
                    continue;
                }
            }

            // The axis marker and active elements are drawn over the dimmed deactive content and
            // the edit mask already in the target.
            foreach (var end in RenderActive())
            {
                yield return end;
            }
        }
        /// <summary>
        /// Runs only when a deactive space is set. Each SwitchRenderData advances to the next
        /// chunk, and a render happens only if that chunk's data changed.
        /// </summary>
        private IEnumerable<bool> RenderDeActive()
        {
            if (fixedState.DeactiveRenderQueue != null)
            {
                renderedCounter = 0;
                Renderer.StreamCanvas.SetRenderQueues(drawEleStreamMesh, fixedState.ViewBox, fixedState.DeactiveRenderQueue, fixedState.RefEditMask);
                bool eof = false;
                do
                {
                    // eof becomes true on the last chunk, which is still rendered before the loop
                    // ends.
                    eof = drawEleStreamMesh.SwitchRenderData();
                    if (drawEleStreamMesh.RenderDataChanged)
                    {
                        SetAllVisible(false);
                        drawEleGrp.visible = true;
                        var activeTarget = GetRenderTarget();
                        renderer.setRenderTarget(activeTarget);

                        var sceneTimer = ViewportStreamRenderProfiler.StartTimer();
                        renderer.render(drawSpace, fixCamera,false);
                        sceneTimer?.Stop();
                        ViewportStreamRenderProfiler.RecordStreamSceneRender(sceneTimer?.Elapsed ?? TimeSpan.Zero);
                    }

                    // Counts the chunks processed in this pass.
                    renderedCounter++;
                    yield return eof;
                } while (!eof);
            }
        }
        /// <summary>
        /// Draws only the axis marker into the back target with the frozen camera, so the active
        /// elements render on top of it.
        /// </summary>
        private void RenderCoordinates()
        {
            SetAllVisible(false);
            originXY.visible = true;
            var overlayTimer = ViewportStreamRenderProfiler.StartTimer();
            renderer.render(drawSpace, fixCamera,false);
            overlayTimer?.Stop();
            ViewportStreamRenderProfiler.RecordOverlayRender(overlayTimer?.Elapsed ?? TimeSpan.Zero);
        }
        /// <summary>
        /// Streams the active queue into the current back target after the axis marker.
        /// </summary>
        private IEnumerable<bool> RenderActive()
        {
            RenderCoordinates();
            // Unlike the deactive call, no edit mask is passed here, so the mask is drawn only
            // with the deactive stream.
            Renderer.StreamCanvas.SetRenderQueues(drawEleStreamMesh, fixedState.ViewBox, fixedState.ActiveRenderQueue);
            bool eof = false;
            renderedCounter = 0;
            do
            {
                eof = drawEleStreamMesh.SwitchRenderData();
                if (drawEleStreamMesh.RenderDataChanged)
                {
                    SetAllVisible(false);
                    drawEleGrp.visible = true;
                    SetRenderTarget();
                    var sceneTimer = ViewportStreamRenderProfiler.StartTimer();
                    renderer.render(drawSpace, fixCamera,false);
                    sceneTimer?.Stop();
                    ViewportStreamRenderProfiler.RecordStreamSceneRender(sceneTimer?.Elapsed ?? TimeSpan.Zero);
                }
                renderedCounter++;
                // Grips are drawn after the last chunk, so they appear above every element in the
                // cached image.
                if (eof)
                {
                    RenderGrips();
                }
                yield return eof;
            }
            while (!eof);
        }

        /// <summary>
        /// Points the renderer at the current back target.
        /// </summary>
        private void SetRenderTarget()
        {
            var target = GetRenderTarget();
            renderer.setRenderTarget(target);
        }

        /// <summary>
        /// Draws only the grip group with the frozen camera into the back target.
        /// </summary>
        private void RenderGrips()
        {
            SetAllVisible(false);
            drawGrips.visible = true;
            var overlayTimer = ViewportStreamRenderProfiler.StartTimer();
            renderer.render(drawSpace, fixCamera, false);
            overlayTimer?.Stop();
            ViewportStreamRenderProfiler.RecordOverlayRender(overlayTimer?.Elapsed ?? TimeSpan.Zero);
        }


        /// <summary>
        /// Draws a live frame: the cursor moves to the pointer, only the dynamic groups are shown,
        /// the renderer targets the screen, the last finished image is copied, and the overlays
        /// render with the live camera.
        /// </summary>
        private void RenderEverFrame()
        {
            cursor.position.Copy(PointerMovedDrawPosition);
            SetAllVisible(false);

            SetDynamicGroupsVisible(true);
            if (this is LayoutRuntime layoutRt && (layoutRt.DocEditor as DrawingEditRuntime).ActiveViewportRt is PViewportRuntime)
            {
                cursor.visible = false;//当前视口为浮动视口，隐藏模型视口的光标
            }

            // A null target is the screen, so the copy and the overlay render below reach the
            // display.
            renderer.setRenderTarget(null);
            if (copyTarget != null)
            {
                var copyTimer = ViewportStreamRenderProfiler.StartTimer();
                ScreenCopier.Copy(renderer, copyTarget);
                copyTimer?.Stop();
                ViewportStreamRenderProfiler.RecordScreenCopy(copyTimer?.Elapsed ?? TimeSpan.Zero);
            }

            var sceneTimer = ViewportStreamRenderProfiler.StartTimer();
            // Uses the live camera, so overlays and the cursor track panning and zooming at once
            // even while the cached image is from an older pass.
            renderer.render(drawSpace, camera, false);
            sceneTimer?.Stop();
            ViewportStreamRenderProfiler.RecordEverFrameRender(sceneTimer?.Elapsed ?? TimeSpan.Zero);
        }
        
        #endregion
        /// <summary>
        /// Every streamed step hides all groups through this method and then shows only the one
        /// group it draws.
        /// </summary>
        private void SetAllVisible(bool visible)
        {
            originXY.visible = visible;
            drawGrips.visible = visible;
            drawEleGrp.visible = visible;
            SetDynamicGroupsVisible(visible);
        }

        /// <summary>
        /// World-space rectangle of the visible area, recomputed in ApplyCameraToViewport and
        /// frozen into each pass as its view box.
        /// </summary>
        private Box2 _viewportBox;

        private Vector2 _viewporSize;

        /// <summary>
        /// Queue holding the single mask rectangle, passed with the deactive stream.
        /// </summary>
        public StreamRenderQueue RefEditMaskQueue;
        RefEditMask RefEditMask;
        /// <summary>
        /// forceUcs comes from RenderOrigin and overrides CurrUcs in ActiveUcs. renderUcs is the
        /// UCS last applied to drawByWcs, which ApplyUcs and SetUcs compare against.
        /// </summary>
        LcUCS forceUcs;
        LcUCS renderUcs;

        /// <summary>
        /// Runs only when a deactive space with a bounding box is shown.
        /// </summary>
        internal void DrawRefEditMask()
        {
            var box = DeactiveElementSet?.BoundingBox;
            if(box != null)
            {
                // The previous mask is removed first, so the queue holds one rectangle at a time.
                this.RefEditMaskQueue.RemoveRenderObj(this.RefEditMask);
                this.Renderer.StreamCanvas.SetFillRenderQueue(RefEditMaskQueue);
                Color c = new Color(AppRuntime.Preferences.Display.BackGround2dColor);
                // The mask uses the background colour with opacity 1 − InEdit / 100. InEdit 70
                // gives 0.3, so the deactive content fades more as InEdit gets lower.
                c.A = 1 - AppRuntime.Preferences.Display.InEdit / 100.0;
                LcPaint p = new LcPaint() { Color = c, IsStroke = false };
                // The box is cloned so that the 10-unit expansion on every side does not change
                // the space's own bounding box.
                box = box.Clone();
                box.ExpandByScalar(10);
                this.RefEditMask.BoundingBox = box;
                this.Renderer.StreamCanvas.DrawRect(p, box.Min.X, box.Min.Y, box.Width, box.Height);
                this.Renderer.StreamCanvas.CommitLocalDraw(null, this.RefEditMask);
            }
        }
        /// <summary>
        /// Nothing is refreshed while the viewport is disabled.
        /// </summary>
        internal void DrawViewport()
        {
            if (!Enable)
            {
                return;
            }
            // Syncs the Viewport centre, scale and visible box from the live camera before any
            // overlay is drawn.
            ApplyCameraToViewport(camera);

            RenderMaterialManager.SetClipplane(Clipplans);


            UpdateDrawEles();

            SnapDrawEles();
            AngleSnapDrawEles();
            // The UCS transform is applied last, after every group has been rebuilt.
            ApplyUcs();

        }

        /// <summary>
        /// Snap markers go into a named child of drawByWcs that is created on first use and rebuilt
        /// on every call, so they sit in WCS.
        /// </summary>
        private void SnapDrawEles()
        {
            DrawCall(GetGroup(drawByWcs, nameof(SnapDrawEles)), () =>
            {
                if (SnapRt != null)
                {
                    if (SnapRt.HoverSnapPoints.Count > 0)
                    {
                        SnapRt.DrawSnapRefPoints(canvas2d);
                    }
                    if (SnapRt.RefCurves.Count > 0)
                    {
                        SnapRt.DrawSnapRefCurves(canvas2d);
                    }
                    if (SnapRt.Current != null)
                    {
                        SnapRt.DrawSnapPoint(canvas2d);
                    }
                }
            });
        }

        /// <summary>
        /// The angle clock is drawn under drawByUcs, so it follows the UCS rotation. It is drawn
        /// only while AngleSnapRt.SnapOff is true.
        /// </summary>
        private void AngleSnapDrawEles()
        {
            DrawCall(GetGroup(drawByUcs, nameof(AngleSnapDrawEles)), () =>
            {
                if (AngleSnapRt != null && AngleSnapRt.SnapOff)
                {
                    AngleSnapRt.DrawClock(canvas2d);
                }
            });
        }

        /// <summary>
        /// Rebuilds every per-frame overlay: the selection rectangle, element render data, create,
        /// edit and transform previews, the drag grip and the polyline marker.
        /// </summary>
        private void UpdateDrawEles()
        {
            //更新临时渲染元素
            drawSelectBox.Clear(true);
            // The rectangle runs from rectSelFisrt to the current pointer, both in WCS, while
            // selecting or while an element takes input.
            DrawCall(drawSelectBox, () =>
            {
                if (CheckStatus(ViewportStatus.RectSelect) || CheckStatus(ViewportStatus.ElementInInput))
                {
                    Renderer.DrawSelectRectByWcs(canvas2d, rectSelFisrt, PointerMovedWorldPosition);
                }


            });
            // Element render data is rebuilt here, inside BeginRender, before any chunk of the
            // pass streams.
            this.Renderer.DrawElements();

            if (GripsIsDirty)
            {
                GripsIsDirty = false;
            }

            if (IsCreateDrawing && createDrawer != null)
            {
                drawTempGrp.Clear(true);
                createDrawer.DrawTemp(canvas2d);
                drawTempGrp.Add(canvas2d.GetRenderObjs().Values.SelectMany(o => o).ToObject3DArr());
                canvas2d.Clear();

                drawAuxLines.Clear(true);
                createDrawer.DrawAuxLines(canvas2d);
                drawAuxLines.Add(canvas2d.GetRenderObjs().Values.SelectMany(o => o).ToObject3DArr());
                canvas2d.Clear();
            }
            // The edit preview shares drawTempGrp with the create preview. When both drawers are
            // active the edit output replaces the create output.
            if (IsEditDrawing && editDrawer != null)
            {
                drawTempGrp.Clear(true);
                editDrawer.DrawEditingTemp(canvas2d);
                drawTempGrp.Add(canvas2d.GetRenderObjs().Values.SelectMany(o => o).ToObject3DArr());
                canvas2d.Clear();
            }
            // The matrix from DrawTrans is decomposed onto drawTransTemp, so the cached preview
            // moves without being redrawn; a null matrix gives a default Matrix4.
            if (IsTransformDrawing && transformDrawer != null)
            {
                Matrix3 trans = null;
                DrawCall(drawTransformer, () =>
                {
                    trans = transformDrawer.DrawTrans(canvas2d);
                    (trans?.ToMatrix4() ?? new Matrix4()).Decompose(drawTransTemp.position, drawTransTemp.rotation, drawTransTemp.scale);
                });
                // The cached preview geometry is redrawn only when the drawer asks for it, and the
                // flag is reset first.
                if (transformDrawer.NeedUpdateCache)
                {
                    transformDrawer.NeedUpdateCache = false;
                    DrawCall(drawTransTemp, () =>
                    {
                        transformDrawer.DrawCache(canvas2d);
                    });
                }
            }


            // The drag grip preview lives in a named group under drawByUcs, rebuilt on every call
            // and empty unless a grip is being dragged.
            DrawCall(GetGroup(drawByUcs, "DrawDragGrip"), () =>
            {
                if (CheckStatus(ViewportStatus.DragGrip))
                {
                    this.Renderer.DrawDragGrip();
                }
            });

            // Two diagonals of a 200 × 200 square centred on the point form an X. They are not
            // collected here; they stay in canvas2d until the next DrawCall, from SnapDrawEles,
            // moves them into its group.
            if (IsPolyLineDrawPoint.Item1)
            {
                var pt = IsPolyLineDrawPoint.Item2;

                var box = new Box2(null, null).SetFromPoints(new Vector2[] { new Vector2(-100, -100), new Vector2(100, 100) });
                canvas2d.DrawLine(LcPaint.Default, box.LeftBottom.Add(pt), box.RightTop.Add(pt));
                canvas2d.DrawLine(LcPaint.Default, box.LeftTop.Add(pt), box.RightBottom.Add(pt));
            }
        }

        /// <summary>
        /// A forced UCS from RenderOrigin wins over the document's current one.
        /// </summary>
        public LcUCS ActiveUcs
        {
            get
            {
                return forceUcs ?? CurrUcs;
            }
        }
        /// <summary>
        /// Setting a point creates an axis-aligned UCS with its origin there, so WCS content is
        /// shifted by that origin. Null removes the override.
        /// </summary>
        public Vector2 RenderOrigin
        {
            get 
            {
                return forceUcs?.Origin;
            }
            set
            {
                if (value == null)
                {
                    forceUcs = null;
                }
                else
                {
                    forceUcs = new LcUCS() { };
                    forceUcs.Set(value.Clone(), Vector2.UnitX,Vector2.UnitY);
                }
            }
        }
        /// <summary>
        /// Sets up a level for editing from its first drawing frame: origin, render bounds, clip
        /// planes and the scene elevation. With no level or no frames, origin and bounds are
        /// cleared.
        /// </summary>
        public void BuildLevelEditPlane(LcLevel level)
        {
            //根据图框的基准点构造视口基础数据
            if (level==null || (level.DrawingFrames?.Count ?? 0) == 0)
            {
                RenderOrigin = null;
                RenderBox = null;

                return;
            }
            // The first base point in the active space that lies inside the frame becomes the
            // frame's base point and the render origin.
            var dwg = level.DrawingFrames.FirstOrDefault();
            foreach (var item in ActiveElementSet.Elements)
            {
                if ((item is LcBasePoint ptRef) && dwg.BoundingBox.ContainsPoint(ptRef.Point))
                {
                    dwg.BuildingBasePoint = ptRef;
                    break;
                }
            }
            RenderOrigin = dwg?.BuildingBasePoint?.Point;
            RenderBox = dwg?.BoundingBox;

            var rbox = RenderBox;
            // Bounds are taken relative to the origin and widened by 1 on every axis. A box from
            // (100, 100) to (500, 400) with origin (100, 100) gives min (−1, −1, −1) and max (401,
            // 301, 1).
            Vector3 min = rbox.Min.Clone().Sub(RenderOrigin).ToVector3().AddScalar(-1);
            Vector3 max = rbox.Max.Clone().Sub(RenderOrigin).ToVector3().AddScalar(1);

            // Two planes face +X and +Y through min, and two face −X and −Y through max, so the
            // four clip the drawing to the frame.
            Plane p1 = new Plane(Vector3.XAxis, 0).Translate(min);
            Plane p2 = new Plane(Vector3.YAxis, 0).Translate(min);
            Plane p3 = new Plane(Vector3.XAxis.Negate(), 0).Translate(max);
            Plane p4 = new Plane(Vector3.YAxis.Negate(), 0).Translate(max);

            Clipplans.Clear();
            Clipplans.Push(p1,p2,p3,p4);

            // Documents whose MajorName is "S" use S_Elevation; all others use Elevation.
            if (docRt.Document.MajorName != "S")
            {
                DrawSpace.position.Set(0, 0, level.Elevation);
            }
            else
            {
                DrawSpace.position.Set(0, 0, level.S_Elevation);
            }

            DrawSpace.rotation.Set(0, 0, 0, Euler.RotationOrders.XYZ);
            DrawSpace.scale.Set(1, 1, 1);
            // The camera helper is rebuilt after the scene transform changes.
            ReSetCameraHelper();
        }
        ElementSpace workPlaneSpace;
        public ElementSpace WorkPlanSpace { get { return workPlaneSpace; } }
        ElementSpace oldSpace;
        /// <summary>
        /// Moves the scene to the plane given by the matrix and switches editing to a reusable
        /// space that is emptied on every call. The previous space is remembered for
        /// DestroyWorkPlane.
        /// </summary>
        public void BuildWorkPlane(Matrix4 matrix)
        {
            matrix.Decompose(DrawSpace.position, DrawSpace.quaternion, DrawSpace.scale);
            if (workPlaneSpace == null)
            {
                workPlaneSpace = new ElementSpace();
                workPlaneSpace.Initilize(docRt.Document);
            }
            // Elements left from an earlier work plane are removed, so each plane starts empty.
            workPlaneSpace.RemoveElements(workPlaneSpace.Elements.ToArray());
            oldSpace = ActiveElementSet;
            ActiveElementSet = workPlaneSpace;
            activeRenderMap.Clear();
            ReSetCameraHelper();
        }

        /// <summary>
        /// Returns to the space that was active when BuildWorkPlane last ran.
        /// </summary>
        public void DestroyWorkPlane()
        {
            ActiveElementSet = oldSpace;
        }

        /// <summary>
        /// The handler is removed before being added, so switching cameras never leaves two
        /// subscriptions.
        /// </summary>
        public void SetCamera(Camera camera, bool applyCamera = true)
        {
            this.camera = camera;
            ReSetCameraHelper();
            cameraHelper?.SetCamera(camera);
            this.camera.ProjectionMatrixChanged -= ApplyCameraToViewport;
            this.camera.ProjectionMatrixChanged += ApplyCameraToViewport;
            if (applyCamera)
            {
                ApplyCameraToViewport(camera);
            }
        }
        /// <summary>
        /// Copies the camera's centre and zoom onto the Viewport and refreshes the visible world
        /// box.
        /// </summary>
        public void ApplyCameraToViewport(Camera c)
        {
            var cameraZoom = 1 / c.zoom;
            Viewport.Center.Set(c.position.X, c.position.Y);
            var ratio = canvas2d.ScrToWcsScale;
            // Screen-sized objects, the canvas scale and grip size are touched only when the
            // canvas scale differs from 1/zoom, that is, when the zoom changed.
            if (ratio != cameraZoom)
            {
                Viewport.Scale = c.zoom;
                //对sizeByScr组内固定尺寸元素进行补偿
                for (int i = 0; i < sizeByScr.Count; i++)
                {
                    sizeByScr[i].scale.Set(cameraZoom, cameraZoom, 1);
                }

                canvas2d.ReScale(cameraZoom, c.zoom);
                UpdateGripSize();
            }
            // The visible box is the pixel size times the world units per pixel: 800 × 600 pixels
            // at 0.5 gives 400 × 300 units centred on the camera.
            _viewporSize.Set(Viewport.Width * ratio, Viewport.Height * ratio);
            _viewportBox.SetFromCenterAndSize(Viewport.Center, _viewporSize);
        }

        /// <summary>
        /// Sets position and zoom on the camera and then syncs the Viewport from it.
        /// </summary>
        public void ApplyViewPort(Vector2 center, double scale)
        {
            camera.position.Copy(center);
            camera.zoom = scale;

            ApplyCameraToViewport(camera);
        }

        /// <summary>
        /// Applies the inverse of the active UCS matrix to drawByWcs, so WCS geometry sits in
        /// UCS-local terms under drawByUcs.
        /// </summary>
        private void ApplyUcs()
        {
            var ucs = ActiveUcs;
            var isChanged = false;

            if (ucs != renderUcs)
            {
                isChanged = true;
                renderUcs = ucs;
            }
            else
            {
                // With the same UCS instance, a re-apply happens only when it is marked dirty. A
                // change of instance, including to or from null, always re-applies.
                isChanged = ucs != null && ucs.DirtyType != DirtyType.None;
            }

            if (isChanged)
            {
                Vector3 position = new Vector3(0, 0, 0);
                Euler rotation = new Euler(0, 0, 0, Euler.RotationOrders.ZXY);
                Vector3 scale = new Vector3(1, 1, 1);
                if (ucs != null)
                {
                    // With no UCS the identity position, rotation and scale are applied.
                    ucs.InverseMatrix.ToMatrix4().Decompose(position, rotation, scale);
                }

                void applyUCS(Object3D grp)
                {
                    grp.position.Copy(position);
                    grp.rotation.Copy(rotation);
                    grp.scale.Copy(scale);
                }

                applyUCS(drawByWcs);
            }
        }

        /// <summary>
        /// Null when no UCS is active. WcsUcsMatrix below is the inverse direction.
        /// </summary>
        public Matrix3 UcsToWcsMatrix
        {
            get
            {
                return ActiveUcs?.Matrix ?? null;
            }
        }

        public Matrix3 WcsUcsMatrix
        {
            get
            {
                return ActiveUcs?.InverseMatrix ?? null;
            }
        }


        public LcUCS CurrUcs { get; private set; }
        /// <summary>
        /// 设置用户坐标系
        /// </summary>
        /// <param name="ucs">用户新坐标系</param>
        /// <param name="lockView">是否锁定视图</param>
        public void SetUcs(LcUCS ucs, bool lockView = true)
        {
            // Taken from renderUcs, the UCS last applied on screen, so the change is relative to
            // what is shown; identity when none.
            var oldInverMat = renderUcs?.InverseMatrix ?? new Matrix3();

            CurrUcs = ucs;
            // A UCS not in the document's list is used without changing ActiveUcsId.
            if (ucs != null&&docRt.Document.UCSs.Contains(ucs))
            {
                docRt.Document.ActiveUcsId = ucs.Id;
            }
            var newMat = ucs?.Matrix?.Clone() ?? new Matrix3();
            if (lockView)
            {
                //锁定视图的情况下，视图内的所有元素都按用户坐标系的方向进行旋转
                var outerMat = newMat.Premultiply(oldInverMat).ToMatrix4();
                // The new UCS matrix times the old inverse, applied on top of drawByUcs's current
                // matrix, gives the net rotation to add.
                outerMat.Premultiply(drawByUcs.matrix);
                outerMat.Decompose(drawByUcs.position, drawByUcs.rotation, drawByUcs.scale);

                // The cursor copies the rotation so the crosshair lines up with the new UCS axes.
                cursor.rotation.Copy(drawByUcs.rotation);
            }
            else
            {
                Plan();
            }
        }
        /// <summary>
        /// Resets drawByUcs and the cursor to identity, so the view is aligned with world axes
        /// again.
        /// </summary>
        public void Plan()
        {
            this.drawByUcs.position.Set(0, 0, 0);
            this.drawByUcs.rotation.Set(0, 0, 0, Euler.RotationOrders.XYZ);
            this.drawByUcs.scale.Set(1, 1, 1);
            cursor.rotation.Copy(drawByUcs.rotation);
        }

        /// <summary>
        /// Looks up a named child and creates it on first use; later calls reuse the same group.
        /// </summary>
        private Group GetGroup(Object3D drawParent, string grpName)
        {
            var grp = drawParent.GetObjectByName(grpName);
            if (grp == null)
            {
                grp = new Group() { name = grpName };
                drawParent.Add(grp);
            }
            return grp as Group;
        }
        /// <summary>
        /// Clears the group, runs the drawing into canvas2d, moves every render object now in the
        /// canvas into the group, and clears the canvas. Objects already in the canvas before the
        /// call also end up in this group.
        /// </summary>
        private void DrawCall(Group grp, Action action)
        {
            grp.Clear(true);
            action();
            var objs = canvas2d.GetRenderObjs().Values;
            grp.Add(objs.SelectMany(o => o).ToObject3DArr());
            canvas2d.Clear();
        }

        #region Selection process

        /// <summary>
        /// Half the pixel select box in world units. A box of 10 pixels at zoom 2 gives 10 / (2 ×
        /// 2) = 2.5.
        /// </summary>
        public double SelectBoxRadiusWcs => Constants.SelectBoxSize / (2 * camera.zoom);

        /// <summary>
        /// Grips are tried before elements. If one or more grips are under the pointer, a handle
        /// menu is shown instead of highlighting an element.
        /// </summary>
        private void HoverSelect()//当hoverDisplay开启时
        {
            var hitPoint = PointerMovedWorldPosition.Clone();

            if (HoverSelectGrip(hitPoint, SelectBoxRadiusWcs) == null)
            {
                var element = docRt.Action.HoverSelectElement(ActiveElementSet, hitPoint, SelectBoxRadiusWcs);
                HoverElement = element;
            }
            else
            {
                // One grip shows its own menu; several show an empty list. Picking an index sets
                // it on the first hovering grip and starts the grip drag with all of them.
                ListEx<string> menus = HoveringGrips.Count > 1 ? new ListEx<string>() : HoveringGrips[0].HandleMenus;
                this.Control.ShowGripMenus(menus, PointerMovedScrPosition.Clone(), idx =>
                {
                    this.HoveringGrips[0].HandleIdx = idx;
                    dragGripAction.SetDocEditor(DocEditor);
                    dragGripAction.Excute(HoveringGrips);
                    this.Control.ShowGripMenus(null, null, null);
                });
            }
        }

        /// <summary>
        /// Restores grip colours, removes the element hover and hides any tooltip.
        /// </summary>
        private void HoverUnselect()
        {
            HoverUnselectGrip();
            docRt.Action.HoverUnselectElement();
            if (HoveredTip != null)
            {
                HoveredTip.Hide();
            }
        }


        /// <summary>
        /// Cancels the running action, resets the cursor and snap, and clears dragging, grips and
        /// selection. It then returns to idle and echoes the prompt with a cancel marker.
        /// </summary>
        internal void CancelAll()
        {
            CancelCurrentAction();
            CursorType = LcCursorType.None;
            CursorAddon = CursorAddonType.None;
            SnapRt = null;
            //如果取消时有元素处于prepareSelected状态，将其回复为正常状态
            if (docRt.Action.SelectedElements.Count > 0)
            {
                docRt.Action.SetSelectsToDragging(false);
                ClearElementGrips();

                docRt.Action.ClearSelects();
            }
            ClearStatus();
            CommandCtrl.WriteInfo($"{CommandCtrl.GetPrompt()}*取消*");
        }
        /// <summary>
        /// Selects every element of the active space, including ones that are already selected.
        /// </summary>
        internal void SelectAll()
        {
            docRt.Action.SelectElements(DocEditor, ActiveElementSet.Elements.ToList());
        }

        /***********框选************/
        public Vector2 rectSelFisrt {get;set;}
        /// <summary>
        /// Second corner of the last rectangle selection, set by EndRectSelect.
        /// </summary>
        public Vector2 rectSelSec {get;set;}
        /// <summary>
        /// 开始绘制框选区域，与开始框选不是同一个步骤。框选：第一点->第二点 绘制框选区域：只包含第一点
        /// </summary>
        public void StartRectSelect()
        {
            // The press point becomes the first corner. RectSelect is added rather than replacing
            // the status.
            rectSelFisrt = PointerPressedWorldPostion;

            SetStatus(ViewportStatus.RectSelect, false);
            CursorType = LcCursorType.SelectElement;
        }

        /// <summary>
        /// The next press gives the second corner; the rectangle is then applied and the flag
        /// removed.
        /// </summary>
        public void EndRectSelect()
        {
            rectSelSec = PointerPressedWorldPostion;
            RemoveStatus(ViewportStatus.RectSelect);
            CursorType = LcCursorType.None;
            RectSelects(rectSelFisrt, rectSelSec);
        }

        /// <summary>
        /// Defaults to the last press and release points.
        /// </summary>
        public List<LcElement> RectSelects(Vector2 fp = null, Vector2 sp = null)
        {
            fp = fp ?? PointerPressedWorldPostion;
            sp = sp ?? PointerReleasedWorldPosition;

            // When the two points compare equal with ==, nothing is selected and null is returned.
            if (fp == sp)
            {
                return null;
            }
            // Points are converted to screen coordinates, so the rectangle stays axis-aligned on
            // screen even under a rotated UCS.
            fp = ConvertWcsToSrc(fp);
            sp = ConvertWcsToSrc(sp);

            Box2 box = new Box2(null, null).SetFromPoints(new Vector2[] { fp, sp });
            // Dragging toward larger screen X requires elements to lie fully inside. The other
            // direction also accepts elements that only cross the rectangle.
            var i = sp.X > fp.X;

            var eles = RectSelects(ActiveElementSet, box, i);


            // Only elements not yet selected are added. The returned list still contains every
            // element found.
            var targetEles = eles.FindAll(e => e.IsSelected == false);
            
            docRt.Action.SelectElements(DocEditor, targetEles);
            // The stretch box is the WCS bounding box of the screen rectangle's corners.
            var selectPoly = box.ToPolygon();
            for (int j = 0; j < selectPoly.Points.Length; j++)
            {
                Vector2 p = selectPoly.Points[j];
                ConvertScrToWcs(p, p);
            }
            selectPoly.Reset();
            AddStretchElements(targetEles, selectPoly.BoundingBox);

            return eles;
        }
        /// <summary>
        /// Turns the screen box into a WCS polygon by converting its corners in place. The spatial
        /// index narrows candidates to the polygon's bounding box, and each candidate is then
        /// tested exactly.
        /// </summary>
        public List<LcElement> RectSelects(ElementSpace container, Box2 scrBox, bool isInclude)
        {
            var selectPoly = scrBox.ToPolygon();
            for (int j = 0; j < selectPoly.Points.Length; j++)
            {
                Vector2 p = selectPoly.Points[j];
                ConvertScrToWcs(p, p);
            }
            selectPoly.Reset();

            var eles = new List<LcElement>();

            // The index search is coarse; the local dm function decides which elements are
            // included.
            var boundBoxEles = container.SpatialIndex.Search(selectPoly.BoundingBox);

            foreach (var bb in boundBoxEles)
            {
                var tempEle = bb as LcElement;

                bool intersect = tempEle.IntersectWithBox(selectPoly, null);
                if (dm(tempEle, null))
                {
                    eles.Add(tempEle);
                }
                if (intersect)
                {
                    // When group selection is off and a group crosses the rectangle, the result is
                    // that group's leaf hits alone and earlier matches are dropped.
                    if (tempEle is LcGroup && (!EnableGroupSelect))
                    {
                        return GetRectGroup(tempEle as LcGroup, selectPoly);
                    }
                }
            }

            return eles;

            //如果是虚线 只要相交即可
            bool dm(LcElement ele, List<RefChildElement> subSelects)
            {
                // In crossing mode an intersection is enough; in window mode the element must be
                // inside.
                if (!isInclude)
                {
                    return ele.IncludedByBox(selectPoly, subSelects) || ele.IntersectWithBox(selectPoly, subSelects);
                }
                return ele.IncludedByBox(selectPoly, subSelects);
            }
        }


        /// <summary>
        /// Builds a square of side 2 × selectSize around the point: (5, 5) with size 1 gives (4, 4)
        /// to (6, 6).
        /// </summary>
        public static Polygon2d GetHitPolygon(Vector2 hitPoint, double selectSize, out Box2 hitBox)
        {
            hitBox = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize), selectSize * 2, selectSize * 2);
            return hitBox.ToPolygon();
        }
        /// <summary>
        /// Returns the chosen element and whether it was unselected before, or null when nothing
        /// selectable is hit.
        /// </summary>
        public Tuple<LcElement, bool> HitSelect(ElementSpace container, Vector2 hitPoint, double selectSize)
        {
            Polygon2d polygon = GetHitPolygon(hitPoint, selectSize, out Box2 hitBox);
            var boundBoxEles = container.SpatialIndex.Search(hitBox);
            //已选中元素优先选择
            Dictionary<int, LcElement> orders = new Dictionary<int, LcElement>();


            // Candidates are keyed by their position in the container's element list and tried
            // from the highest index down, so the element added later wins when two overlap.
            List<long> elementIds = new List<long>();
            elementIds = container.Elements.Select(x => x.Id).ToList();
            foreach (var item in boundBoxEles)
            {
                LcElement ele = (LcElement)item;
                if (elementIds.IndexOf(ele.Id) > -1)
                {
                    orders.Add( elementIds.IndexOf(ele.Id), ele);
                }
            }

            foreach (var item in orders.OrderByDescending(x => x.Key))
            {
                LcElement ele = item.Value;
                if (!ele.GetSelectable())//层锁定将不可选择
                {
                    continue;
                }
                var intersect = ele.IntersectWithBox(polygon, null);
                if (intersect)
                {
                    // With group selection off, the deepest leaf hit inside the group is returned.
                    // If no leaf is hit the whole search returns null and no element further down
                    // is tried.
                    if (ele is LcGroup)
                    {
                        if (!EnableGroupSelect)
                        {
                            var retEle = GetHitGroup(ele as LcGroup, polygon);
                            if (retEle != null)
                            {
                                return new Tuple<LcElement, bool>(retEle, !retEle.IsSelected);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return new Tuple<LcElement, bool>(ele, !ele.IsSelected);
                        }
                    }
                    else
                    {
                        return new Tuple<LcElement, bool>(ele, !ele.IsSelected);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A Ctrl-click on an element passes the hit to that element's action. Otherwise the click
        /// is tested against view references in the active space.
        /// </summary>
        public void CtrHitSelect()
        {
            Vector2 hitPoint = ConvertScrToWcs(PointerPressedPosition);
            if (hitPoint == null)
            {
                return;
            }
            // The hit box is rebuilt below from the same radius, matching GetHitPolygon.
            var item = HitSelect(ActiveElementSet, hitPoint, SelectBoxRadiusWcs);
            if (item != null)
            {
                //已选择元素 交互元素操作，未选择不执行
                var ele = item.Item1;

                var hitBox = new Box2(new Vector2(hitPoint.X - SelectBoxRadiusWcs, hitPoint.Y - SelectBoxRadiusWcs), SelectBoxRadiusWcs * 2, SelectBoxRadiusWcs * 2);
                var hitPoly = hitBox.ToPolygon();

                if (ele.RtAction is ElementAction eleAction)
                {
                    eleAction.CtrlHitSelect(ele, hitPoint, hitPoly);
                }
                return;
            }
            // For a view reference under the point, HitViewEleRegion returns the path to the
            // element shown there.
            foreach (var viewPort in ActiveElementSet.Elements.OfType<LcViewRef>())
            {
                if (viewPort.BoundingBox.ContainsPoint(hitPoint))
                {
                    var vele = viewPort.HitViewEleRegion(hitPoint);
                    if (vele != null)
                    {
                        IElementSet children = DocEditor.DocRt.Document.ModelSpace;
                        LcElement _ele = null;
                        // The path is walked from its third entry through model space, stepping
                        // into container references and element sets. The walk stops at the first
                        // id the current set does not hold.
                        for (int i = 2; i < vele.ElePath.Count; i++)
                        {
                            var id = vele.ElePath[i];
                            if (!children.Elements.Contains(id))
                            {
                                break;
                            }

                            _ele = children.Elements[id];

                            if (_ele is IElementContainerRef containerRef)
                            {
                                children = containerRef.Container;
                            }
                            else if (_ele is IElementSet isSet)
                            {
                                children = isSet;
                            }
                        }

                        // If no id resolved, break leaves the loop over view references, so no
                        // later view is tried and nothing is selected.
                        if (_ele==null)
                        {
                            break;
                        }
                        docRt.Action.SelectElements(DocEditor, new List<LcElement> { _ele });
                        return;
                    }
                }

            }

        }

        /// <summary>
        /// Returns the first child in order that crosses the polygon, recursing into nested groups;
        /// null if none is hit.
        /// </summary>
        public LcElement GetHitGroup(LcGroup ele, Polygon2d testPoly2)
        {
            foreach (var item in ele.Elements)
            {
                var intersect = item.IntersectWithBox(testPoly2,null);
                if (intersect)
                {
                    if (item is LcGroup)
                    {
                        return GetHitGroup(item as LcGroup, testPoly2);
                    }
                    else
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the leaf children that cross the polygon. Once an intersecting nested group is
        /// met, the result is that group's collection alone.
        /// </summary>
        public List<LcElement> GetRectGroup(LcGroup ele, Polygon2d testPoly2)
        {
            List<LcElement> subEles = new List<LcElement>();
            foreach (var item in ele.Elements)
            {
                var intersect = item.IntersectWithBox(testPoly2,null);
                if (intersect)
                {
                    if (item is LcGroup)
                    {
                        return GetRectGroup(item as LcGroup, testPoly2);
                    }
                    else
                    {
                        subEles.Add(item);
                    }
                }
            }
            return subEles;
        }
        /// <summary>
        /// Scans every element from last to first with the box spanned by the two points, and keeps
        /// only unselected elements that cross it.
        /// </summary>
        public List<LcElement> HitSelect(ElementSpace container,Vector2 hitPoint1, Vector2 hitPoint2)
        {
            var hitEles = new List<LcElement>();
            var hitPoly = new Box2(hitPoint1.X, hitPoint1.Y, hitPoint2.X, hitPoint2.Y).ToPolygon();
            for (int i = container.Elements.Count - 1; i >= 0; i--)
            {
                var item = container.Elements[i];
                var isintersect = item.IntersectWithBox(hitPoly,null);
                if (isintersect)
                {
                    if (!item.IsSelected)
                    {
                        hitEles.Add(item);
                    }
                }
            }

            return hitEles;
        }

        /// <summary>
        /// Tests the press point against every grip, using the same radius as element hits.
        /// </summary>
        public ListEx<ControlGrip> HitSelectGrip()
        {
            var wcs = PointerPressedWorldPostion?.Clone();
            var retGrips = HitSelectGrip(wcs, SelectBoxRadiusWcs);

            if (retGrips == null)
            {
                return null;
            }
            return retGrips;
        }
        /// <summary>
        /// Removes the element under the press point from the selection and disposes its grips.
        /// </summary>
        public LcElement HitUnselect()
        {
            var hitPoint = PointerPressedWorldPostion.Clone();
            var element = HitUnselect(ActiveElementSet,hitPoint, SelectBoxRadiusWcs);
            if (element != null)
            {
                ClearElementGrips(new List<LcElement>() { element });
            }
            return element;
        }
        /// <summary>
        /// Only the topmost intersecting element counts. If it is selected it is deselected and
        /// returned; if not, null is returned without looking further down.
        /// </summary>
        public LcElement HitUnselect(ElementSpace container, Vector2 hitPoint, double selectSize)
        {
            for (int i = container.Elements.Count - 1; i >= 0; i--)
            {
                var item = container.Elements[i];
                var hitPoly = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize), selectSize * 2, selectSize * 2).ToPolygon();
                var intersect = item.IntersectWithBox(hitPoly,null);
                if (intersect)
                {
                    if (item.IsSelected)
                    {
                        docRt.Action.ClearSelects(DocEditor,new List<LcElement>() { item });
                        return item;
                    }
                    else 
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Flattens nested groups into their leaf elements; the groups themselves are not included.
        /// </summary>
        public List<LcElement> GetLcGroupElements(LcGroup lcGroup)
        {
            List<LcElement> eles = new List<LcElement>();
            foreach (var item in lcGroup.Elements)
            {
                if (item is LcGroup)
                {
                    eles.AddRange(GetLcGroupElements(item as LcGroup));
                }

                else
                {
                    eles.Add(item);
                }
            }
            return eles;
        }

        /// <summary>
        /// Hit-selects at the press point, selects the result, records its stretch box on a first
        /// selection, and reports whether this click selected it first.
        /// </summary>
        public LcElement HitSelect(ref bool isFirstSelected)
        {
            var wcs = ConvertScrToWcs(PointerPressedPosition);
            if (wcs == null)
            {
                return null;
            }
            var selectItem = HitSelect(ActiveElementSet, wcs, SelectBoxRadiusWcs);
            if (selectItem == null)
            {
                return null;
            }

            // With group bounding boxes off, the group's leaves are selected instead of the group,
            // and the stretch box is still the group's box.
            if (selectItem.Item1 is LcGroup)
            {
                if (!EnableGroupBoundingBox)
                {
                    //获取组外接框元素集合 赋予选中图元，可以框出组群子图元自身外接框的边界框
                    docRt.Action.SelectElements(DocEditor,GetLcGroupElements(selectItem.Item1 as LcGroup));
                    if (selectItem.Item2)
                    {
                        AddStretchElements(GetLcGroupElements(selectItem.Item1 as LcGroup), selectItem.Item1.BoundingBox);
                    }
                }
                else
                {
                    docRt.Action.SelectElements(DocEditor,new List<LcElement>() { selectItem.Item1 });
                    if (selectItem.Item2)
                    {
                        AddStretchElements(new List<LcElement>() { selectItem.Item1 }, selectItem.Item1.BoundingBox);
                    }
                }
            }
            else
            {
                // In single-select mode the previous selection is cleared before the new element
                // is selected.
                if (OnceSelect) docRt.Action.ClearSelects();
                docRt.Action.SelectElements(DocEditor,new List<LcElement>() { selectItem.Item1 });
                if (selectItem.Item2)
                {
                    AddStretchElements(new List<LcElement>() { selectItem.Item1 }, selectItem.Item1.BoundingBox);
                }
            }

            // If the element did not end up selected, null is returned and isFirstSelected is left
            // unchanged.
            if (!docRt.Action.SelectedElements.Contains(selectItem.Item1))
            {
                return null;
            }


            isFirstSelected = selectItem.Item2;

            return selectItem.Item1;
        }
        /// <summary>
        /// An element already in the map keeps its first box.
        /// </summary>
        public void AddStretchElements(List<LcElement> elements, Box2 box)
        {
            foreach (var item in elements)
            {
                if (!StretchElements.ContainsKey(item))
                    StretchElements.Add(item, box);
            }
        }
        /// <summary>
        /// Removes the given elements from the stretch map; elements not in it are skipped.
        /// </summary>
        public void ClearStretchElements(List<LcElement> elements)
        {
            foreach (var item in elements)
            {
                if (StretchElements.ContainsKey(item))
                    StretchElements.Remove(item);
            }
        }

        /// <summary>
        /// OnceSelect makes each plain click replace the selection, through HitSelect.
        /// </summary>
        public void OnceSelectOn()
        {
            OnceSelect = true;
        }

        public void OnceSelectOff()
        {
            OnceSelect = false;
        }

        /// <summary>
        /// Returns curves, and direct components whose base curve is a line, that cross
        /// DrawTransBox2.
        /// </summary>
        public List<LcElement> GetDrawTransSelectCurve()
        {
            var drawBox = DrawTransBox2;
            return ActiveElementSet.Elements
                .Where(x => (x is LcCurve2d)||(x is DirectComponent dc && dc.BaseCurve is Line2d))
                .Where(x => x.IntersectWithBox(drawBox.ToPolygon(),null)).ToList();
        }
        #endregion


        #region Grip procss
        /// <summary>
        /// The cursor is redrawn only when the grip count changes, because ChangeCursor switches to
        /// the plain crosshair whenever grips are selected.
        /// </summary>
        public ListEx<ControlGrip> SelectedGrips
        {
            get
            {
                return _selectedGrips;
            }
            set
            {
                var oldCount = _selectedGrips?.Count ?? 0;
                var newCount = (value)?.Count ?? 0;
                this._selectedGrips = value;
                if (oldCount != newCount)
                {
                    ChangeCursor();
                }
            }
        }

        ListEx<ControlGrip> _selectedGrips;
        /// <summary>
        /// Set when grips change and reset in UpdateDrawEles.
        /// </summary>
        internal bool GripsIsDirty { get; set; }

        /// <summary>
        /// HoveringGrips holds the grips currently under the pointer. HoveredGrips is a copy taken
        /// when a context menu closes.
        /// </summary>
        public ListEx<ControlGrip> HoveringGrips;
        public ListEx<ControlGrip> HoveredGrips;

        public bool IsGetGrip { get; set; }

        /// <summary>
        /// Grip size in world units: GripSize pixels times the world units per pixel. 8 pixels at
        /// 0.5 gives 4 units.
        /// </summary>
        public double GripWcsSize;
        /// <summary>
        /// A concurrent map from element to its grips. Acquiring and disposing the pooled light
        /// grips happens under a lock on drawGrips.
        /// </summary>
        internal ConcurrentDictionary<LcElement, ControlGrip[]> ElementGrips = new ConcurrentDictionary<LcElement, ControlGrip[]>();

        /// <summary>
        /// Sizes grips now and again on every grip size preference change.
        /// </summary>
        private void InitGripSetting()
        {
            UpdateGripSize();
            SelectionSettings.GripSizeChangedEvent -= ChangeGripSize;
            SelectionSettings.GripSizeChangedEvent += ChangeGripSize;
        }
        private void ChangeGripSize(int o, int n)
        {
            UpdateGripSize();
        }
        private void UpdateGripSize()
        {
            GripWcsSize = AppRuntime.Preferences.Selection.GripSize * canvas2d.ScrToWcsScale;
            UpdateGripTransform();
        }
        /// <summary>
        /// Repositions every existing light grip with its position, angle and the current world
        /// size.
        /// </summary>
        private void UpdateGripTransform()
        {
            foreach (var item in ElementGrips)
            {
                for (int i = 0; i < item.Value.Length; i++)
                {
                    var grip = item.Value[i];
                    grip.LightGrip.Transform(grip.Position, grip.Angle, GripWcsSize);
                }
            }
        }

        /// <summary>
        /// Returns the element's grips, or null when it has none.
        /// </summary>
        public ControlGrip[] GetElementActiveGrips(LcElement ele)
        {
            if (ElementGrips.TryGetValue(ele, out ControlGrip[] grips))
            {
                return grips;
            }
            return null;
        }

        public void ResetElementGrips(List<LcElement> elements)
        {
            elements.ForEach(ele =>
            {
                ResetElementGrip(ele);
            });
        }

        /// <summary>
        /// Rebuilds grips only for an element that had them and whose parent is the active space.
        /// </summary>
        internal void ResetElementGrip(LcElement ele)
        {
            if (ClearElementGrips(ele))
            {
                if (ele.Parent == ActiveElementSet)
                {
                    SetElementGrips(ele);
                }
            }
        }

        /// <summary>
        /// Lists longer than DealGripMaxElementsCount get no grips at all.
        /// </summary>
        internal void SetElementGrips(List<LcElement> elements)
        {
            //避免重负计算量过大卡死
            if (elements.Count > Constants.DealGripMaxElementsCount)
            {
                return;
            }
            // ElementGrips.Count is the number of elements with grips. Once it passes
            // DealMaxGripsCount, every selected element's grips are cleared.
            var isHasHeavySystem = false;
            foreach (var ele in elements)
            {
                SetElementGrips(ele);
                if (ElementGrips.Count > Constants.DealMaxGripsCount)
                {
                    isHasHeavySystem = true;
                    break;
                }
            }

            if (isHasHeavySystem)
            {
                ClearElementGrips();
            }
            else
            {
                GripsIsDirty = true;
            }


        }

        /// <summary>
        /// Grips are made only for elements in the active space, or in groups whose outermost group
        /// sits in it. They also need IsGetGrip set, a layer that is not locked, off or frozen, and
        /// a visible element.
        /// </summary>
        private void SetElementGrips(LcElement element)
        {
            if ((element.Parent != ActiveElementSet))
            {
                var parent = (element.Parent) as LcGroup;
                if (parent != null)
                {
                    var lastparent = parent.Parent;
                    while ((lastparent is LcGroup) && (lastparent != null))
                    {
                        lastparent = lastparent.Parent;
                    }
                    if (lastparent != ActiveElementSet)
                    {
                        return;
                    }
                }
            }
            // With IsGetGrip off no grips are built for any element.
            if (!IsGetGrip)
            {
                return;
            }
            if (element.GetLayerValue()?.IsLocked ?? false)
            {
                return;
            }

            if (element.GetLayerValue()?.IsOff ?? false)
            {
                return;
            }
            
            if (element.GetLayerValue()?.IsFrozen ?? false)
            {
                return;
            }

            if (!element.Visible)
            {
                return;
            }

            // GetControlGrips returns an empty array rather than null when there is no action or
            // no grips.
            var grips = GetControlGrips(element);
            if (grips == null)
            {
                if (ElementGrips.TryRemove(element, out ControlGrip[] oldGrips))
                {
                    lock (this.drawGrips)
                    {
                        Array.ForEach(oldGrips, g => g.Dispose());
                    }

                }
            }
            else
            {

                // Replacing an element's grips disposes the old set under the grip lock before the
                // new one is stored.
                ElementGrips.AddOrUpdate(element, grips, (e, oldGrips) =>
                {
                    lock (this.drawGrips)
                    {
                        Array.ForEach(oldGrips, g => g.Dispose());
                    }
                    return grips;
                });
            }

        }

        /// <summary>
        /// Takes a pooled light grip for the grip's shape, applies a colour (a default when none is
        /// set) and places it.
        /// </summary>
        private ControlGrip InitGrip(ControlGrip grip)
        {
            LightGrip gripCore = null;
            lock (this.drawGrips)
            {
                gripCore =drawGrips.AcquirGrip(grip.Shape);
            }
            // Grips without a colour get Constants.GripColor, which HoverUnselectGrip later
            // restores.
            if (grip.Color == null)
            {
                grip.Color = Constants.GripColor;
            }
            gripCore.SetColor(grip.Color);
            gripCore.Transform(grip.Position, grip.Angle, GripWcsSize);

            grip.LightGrip = gripCore;

            return grip;
        }
        /// <summary>
        /// Clears each element's grips and marks grips dirty once at the end.
        /// </summary>
        internal void ClearElementGrips(List<LcElement> elements)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                var ele =elements[i];
                ClearElementGrips(ele);
            }
            GripsIsDirty = true;
        }

        /// <summary>
        /// Returns true only when the element had grips, which ResetElementGrip uses to decide
        /// whether to rebuild.
        /// </summary>
        internal bool ClearElementGrips(LcElement ele)
        {
            lock (this.drawGrips)
            {
                if (ElementGrips.TryRemove(ele, out ControlGrip[] grip1))
                {
                    for (int i = 0; i < grip1.Length; i++)
                    {
                        grip1[i].Dispose();
                    }

                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Clears grips for the current selection; with nothing selected it also clears
        /// SelectedGrips.
        /// </summary>
        public void ClearElementGrips()
        {
            var elements = docRt.Action.SelectedElements;
            ClearElementGrips(elements);

            if (elements == null || elements.Count == 0)
            {
                SelectedGrips = null;
            }
            GripsIsDirty = true;
        }

        /// <summary>
        /// Collects every grip of every element that the square around the point touches, or
        /// returns null when none is hit.
        /// </summary>
        private ListEx<ControlGrip> HitSelectGrip(Vector2 hitPoint, double selectSize)//单个夹点编辑
        {
            ListEx<ControlGrip> grips = null;
            foreach (var item in ElementGrips)
            {
                for (int i = item.Value.Length - 1; i >= 0; i--)
                {
                    var grip = item.Value[i];

                    if (IsHitGrip(hitPoint, grip, selectSize))
                    {
                        if (grips == null) grips = new ListEx<ControlGrip>();
                        grips.Add(grip);
                    }
                }
            }

            return grips;
        }

        /// <summary>
        /// The grip's own test receives the world units per pixel, so its hit size can follow the
        /// screen.
        /// </summary>
        bool IsHitGrip(Vector2 hitPoint, ControlGrip grip, double selectSize)
        {
            var hitBox = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize)
                        , selectSize * 2
                        , selectSize * 2);

            return grip.IntersectWithBox(hitBox, canvas2d.ScrToWcsScale);
        }

        /// <summary>
        /// 夹点悬停编辑
        /// </summary>
        /// <param name="hitPoint"></param>
        /// <param name="selectSize"></param>
        /// <returns></returns>
        public ListEx<ControlGrip> HoverSelectGrip(Vector2 hitPoint, double selectSize)
        {
            // The list is rebuilt from scratch on every call.
            HoveringGrips = null;
            foreach (var item in ElementGrips)
            {
                for (int i = item.Value.Length - 1; i >= 0; i--)
                {
                    var grip = item.Value[i];
                    var hitBox = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize)
                    , selectSize * 2
                    , selectSize * 2);
                    if (!grip.IntersectWithBox(hitBox, canvas2d.ScrToWcsScale))
                    {
                        continue;
                    }

                    // A hovered grip is flagged, recoloured and marks grips dirty.
                    grip.IsHovered = true;
                    grip.LightGrip.SetColor(Constants.HoveredColor);
                    if (HoveringGrips == null)
                    {
                        HoveringGrips = new ListEx<ControlGrip>();
                    }
                    HoveringGrips.Add(grip);
                    GripsIsDirty = true;
                }
            }

            return HoveringGrips;
        }

        /// <summary>
        /// Restores each grip's own colour, hides the handle menu and clears the list.
        /// </summary>
        public void HoverUnselectGrip()
        {
            if (HoveringGrips != null)
            {
                HoveringGrips.ForEach(g =>
                {
                    g.IsHovered = false;

                    g?.LightGrip?.SetColor(g.Color);
                });
                this.Control.ShowGripMenus(null, null, null);
                HoveringGrips = null;
                GripsIsDirty = true;
            }
        }

        #endregion
        public Scene DrawSpace { get { return drawSpace; } }
        public LcCanvasGlobal Canvas2d { get { return canvas2d; } }
        /// <summary>
        /// Centres the camera on the box and sets zoom so the box fits the view on its tighter
        /// axis.
        /// </summary>
        public void ResetZoom(Box2 box)
        {
            var center = box.GetCenter(null);
            var wb = box.Width;
            var hb = box.Height;

            // A 2000 × 500 box in a 1000 × 500 view gives ratios 2 and 1; the larger wins, so zoom
            // is 0.5 and 2000 units span 1000 pixels.
            var w = wb / Control.ViewWidth;
            var h = hb / Control.ViewHeight;
            var sacle = Math.Max(w, h);
            camera.position.Copy(center);
            camera.zoom = 1 / sacle;
            camera.updateProjectionMatrix();
        }

        /// <summary>
        /// Recentres without changing zoom.
        /// </summary>
        public void ResetZoom(Vector2 boxCenter)
        {
            camera.position.Copy(boxCenter);
            camera.updateProjectionMatrix();
        }

        /// <summary>
        /// cameraHelper is the active helper, pointing at either the 2D or the 3D instance below.
        /// </summary>
        internal ICamera2dHelper cameraHelper;
        internal Camera2dControl camera2DHelper;
        internal Camera3dControl camera3DHelper;

        /// <summary>
        /// Disables the current helper, picks one from IsRender3d and enables it. Pointer positions
        /// and screen conversions come from whichever is active.
        /// </summary>
        private void ReSetCameraHelper()
        {
            if (cameraHelper != null)
            {
                cameraHelper.Enable = false;
            }

            if (IsRender3d)
            {
                Set3dCameraHelper();
            }
            else
            {
                Set2dCameraHepler();
            }

            cameraHelper.Enable = true;
        }

        /// <summary>
        /// The 2D helper is created once and reused. Each switch applies the zoom limits, clears
        /// the camera rotation and sets Z to 100.
        /// </summary>
        private void Set2dCameraHepler()
        {
            if (camera2DHelper == null)
            {
                camera2DHelper = new Camera2dControl(Control, camera);
            }
            cameraHelper = camera2DHelper;
            cameraHelper.MinZoom = Constants.MinZoom;
            cameraHelper.MaxZoom = Constants.MaxZoom;
            camera.rotation.Set(0, 0, 0, Euler.RotationOrders.XYZ);
            camera.position.Z = 100;

            camera.updateProjectionMatrix();
        }

        /// <summary>
        /// The 3D helper is created once; its plane is refreshed on every switch.
        /// </summary>
        private void Set3dCameraHelper()
        {
            if (camera3DHelper == null)
            {
                camera3DHelper = new Camera3dControl(Control, camera, drawSpace, drawByUcs);
            }
            camera3DHelper.UpdatePlane();
            cameraHelper = camera3DHelper;
        }

        /// <summary>
        /// Asks the element's action, bound to this viewport, for grips and gives each a light
        /// grip. Elements without an action or grips get an empty array.
        /// </summary>
        internal ControlGrip[] GetControlGrips(LcElement element)
        {
            var eleAction = element.RtAction as ElementAction;
            if (eleAction == null)
            {
                return new ControlGrip[0];
            }
            var grips = eleAction.SetViewport(this).GetControlGrips(element);

            if (grips != null)
            {
                Array.ForEach(grips, g => InitGrip(g));
            }
            else
            {
                return new ControlGrip[0];
            }
            return grips;
        }

        #region event
        /// <summary>
        /// Treats a right release within 2 pixels of the press, on both axes, as a click and opens
        /// the menu.
        /// </summary>
        private bool PopupContextMenu()
        {
            var dx = PointerReleasedPosition.X - PointerPressedPosition.X;
            var dy = PointerReleasedPosition.Y - PointerPressedPosition.Y;
            // On close, the saved status is restored and the hovered grips are copied for the
            // menu's commands.
            if (Math.Abs(dx) < 2 && Math.Abs(dy) < 2)
            {
                this.Control.PopupContextMenu(() =>
                {
                    SetStatus(storeStatus);
                    HoveredGrips = HoveringGrips?.ToListEx();
                });
                return true;
            }
            return false;
        }

        internal void PasteDone()
        {
        }
        internal void CommandExecute(LcCommand command)
        {
            if (command.Name.ToUpper() == "WCS" || command.Name.ToUpper() == "PLAN")
            {
            }

            else if (command.Name.ToUpper() == "NOPLAN")
            {
            }
        }
        #endregion


        /// <summary>
        /// Built on the first read and kept afterwards: the inverse of drawByWcs's world matrix
        /// times drawSpace's world matrix.
        /// </summary>
        Matrix4 _drawToWcsMat;
        private Matrix4 DrawToWcsMat
        {
            get
            {
                if (_drawToWcsMat == null)
                {
                    _drawToWcsMat = drawByWcs.matrixWorld.Clone().MultiplyMatrices(drawByWcs
                        .matrixWorld.Clone().Invert(), drawSpace.matrixWorld);
                }
                return _drawToWcsMat;
            }
        }

        /// <summary>
        /// Screen to draw space through the camera helper, then to WCS. The target may be the input
        /// itself, which RectSelects uses to convert polygon corners in place.
        /// </summary>
        public Vector2 ConvertScrToWcs(Vector2 p, Vector2 target = null)
        {
            var ret = cameraHelper.ConvertScrToDraw(p, target);
            return ConvertDrawToWcs(ret, target);
        }

        /// <summary>
        /// The inverse path: WCS to draw space, then to screen.
        /// </summary>
        public Vector2 ConvertWcsToSrc(Vector2 p, Vector2 target = null)
        {
            var ret = ConvertWcsToDraw(p, target);
            return cameraHelper.ConvertDrawToScr(ret, target);
        }
        /// <summary>
        /// Screen to draw space, then through the scene transforms to UCS.
        /// </summary>
        public Vector2 ConvertScrToUcs(Vector2 p, Vector2 target = null)
        {
            return ConvertDrawToUcs(cameraHelper.ConvertScrToDraw(p, target));
        }
        /// <summary>
        /// With no UCS the point passes through unchanged, either as the same object or copied into
        /// target or a clone.
        /// </summary>
        public Vector2 ConvertUcsToWcs(Vector2 p, Vector2 target = null)
        {
            LcUCS ucs = ActiveUcs;

            if (ucs == null)
            {
                // When the target is the input object itself, no copy is needed.
                if (target == p)
                {
                    return p;
                }

                return target?.Copy(p) ?? p.Clone();
            }
            else
            {
                target = target?.Copy(p) ?? p.Clone();
                target.ApplyMatrix3(ucs.Matrix);
                return target;
            }
        }
        public Vector2 ConvertWcsToUcs(Vector2 p, Vector2 target = null)
        {
            LcUCS ucs = ActiveUcs;

            if (ucs == null)
            {
                if (target == p)
                {
                    return p;
                }
                return target?.Copy(p) ?? p.Clone();
            }
            else
            {
                target = target?.Copy(p) ?? p.Clone();
                target.ApplyMatrix3(ucs.InverseMatrix);
                return target;
            }
        }
        /// <summary>
        /// Goes through world space: drawByUcs local to world, then world to drawSpace local.
        /// </summary>
        public Vector2 ConvertUcsToDraw(Vector2 p, Vector2 target = null)
        {
            target = target ?? p.Clone();
            var ret = drawSpace.WorldToLocal(drawByUcs.LocalToWorld(p.ToVector3()));
            return target.Set(ret.X, ret.Y);
        }

        public Vector2 ConvertDrawToUcs(Vector2 p, Vector2 target = null)
        {
            if (p == null) return null;
            target = target ?? p.Clone();
            var ret = drawByUcs.WorldToLocal(drawSpace.LocalToWorld(p.ToVector3()));
            return target.Set(ret.X, ret.Y);
        }

        /// <summary>
        /// WCS coordinates are local to drawByWcs, so drawByWcs local to world and then into
        /// drawSpace local gives the draw position.
        /// </summary>
        public Vector2 ConvertWcsToDraw(Vector2 p, Vector2 target = null)
        {
            target = target ?? p.Clone();
            Vector3 v = drawByWcs.LocalToWorld(p.ToVector3());
            v = drawSpace.WorldToLocal(v);
            return target.Set(v.X, v.Y);
        }

        /// <summary>
        /// A null input gives null, which PointerMovedWorldPosition relies on.
        /// </summary>
        public Vector2 ConvertDrawToWcs(Vector2 p, Vector2 target = null)
        {
            if (p == null) return null;
            target = target ?? p.Clone();
            Vector3 v = drawSpace.LocalToWorld(p.ToVector3());
            v = drawByWcs.WorldToLocal(v);
            return target.Set(v.X, v.Y);
        }
        public ViewPortRtAction CurrentAction { get; set; }

        /// <summary>
        /// Cancels the viewport action. During a grip drag only the status is cleared and the
        /// selection stays; otherwise the selection is cleared.
        /// </summary>
        public void CancelCurrentAction()
        {
            if (CurrentAction != null)
            {
                CurrentAction.Cancel();
            }
            // Returning here keeps the selection, so its grips stay after a cancelled drag.
            if (CheckStatus(ViewportStatus.DragGrip))
            {
                ClearStatus();
                return;
            }
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// A null drawer stops create drawing and clears both preview groups; a non-null one turns
        /// drawing on.
        /// </summary>
        public void SetCreateDrawer(ICreateDrawer drawer)
        {
            if (drawer == null)
            {
                this.IsCreateDrawing = false;
                drawAuxLines.Clear(true);
                drawTempGrp.Clear(true);
                CreateDrawer = null;
            }
            else
            {
                this.IsCreateDrawing = true;
                CreateDrawer = drawer;
            }
        }
        public void SetEditDrawer(IEditDrawer drawer)
        {
            if (drawer == null)
            {
                this.IsEditDrawing = false;
                drawAuxLines.Clear(true);
                drawTempGrp.Clear(true);
                EditDrawer = null;
            }
            else
            {
                IsEditDrawing = true;
                EditDrawer = drawer;
            }
        }

        /// <summary>
        /// Both transform groups are cleared in either case, so an earlier preview never stays on
        /// screen.
        /// </summary>
        public void SetTransformDrawer(ITransformDrawer drawer)
        {
            if (drawer == null)
            {
                IsTransformDrawing = false;
                this.transformDrawer = null;
                this.drawTransformer.Clear(true);
                this.drawTransTemp.Clear(true);
            }
            else
            {
                IsTransformDrawing = true;
                this.transformDrawer = drawer;
                this.drawTransformer.Clear(true);
                this.drawTransTemp.Clear(true);
            }
        }


        #region structure
        /// <summary>
        /// Returns RenderBox when set. Otherwise it converts the four screen corners to WCS, giving
        /// a rotated quadrilateral under a rotated UCS.
        /// </summary>
        public Polygon2d GetBoundsPolygon()
        {
            if (RenderBox != null)
            {
                return RenderBox.ToPolygon();
            }

            var viewport = Viewport;
            // The corners are taken in order (0, 0), (0, H), (W, H), (W, 0) in screen space.
            var pt1 = ConvertScrToWcs(Vector2.Zero);
            var pt2 = ConvertScrToWcs(new Vector2(0, viewport.Height));
            var pt3 = ConvertScrToWcs(new Vector2(viewport.Width, viewport.Height));
            var pt4 = ConvertScrToWcs(new Vector2(viewport.Width, 0));
            return new Polygon2d()
            {
                Points = new Vector2[] { pt1, pt2, pt3, pt4 }
            };
        }

        /// <summary>
        /// Uses the bounds polygon's bounding box to find elements, then asks each for its children
        /// inside that box along with their matrices. A cancellation returns what was gathered so
        /// far.
        /// </summary>
        internal Dictionary<LcElement, Matrix3> GetElementsInBounds(System.Threading.CancellationTokenSource cts = null)
        {
            var boundbBox = GetBoundsPolygon().BoundingBox;
            Dictionary<LcElement, Matrix3> retElements = new Dictionary<LcElement, Matrix3>();

            var boundBoxEles = ActiveElementSet.SpatialIndex.Search(boundbBox);
            foreach (var bb in boundBoxEles)
            {
                if (cts != null && cts.IsCancellationRequested)
                {
                    return retElements;
                }
                var ele = (LcElement)bb;
                var hitChildren = ele.GetChildElementsBybox(boundbBox);
                foreach (var item in hitChildren)
                {
                    // A child reached through several elements keeps the matrix from its first
                    // occurrence.
                    if (!retElements.ContainsKey(item.Key))
                    {
                        retElements.Add(item.Key, item.Value);
                    }
                }
            }
            return retElements;
        }
        #endregion
    }
}
