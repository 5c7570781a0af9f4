/*
 * Handles block-reference elements: the insert command, drawing with attributes, grips, grip
 * dragging, the drag preview and the property panel. GetControlGrips names each grip InsertPoint,
 * or DynLin: or DynRot: followed by a parameter id, and SetDragGrip and DrawDragGrip branch on
 * those prefixes. A drag is a run of non-end SetDragGrip calls followed by one end call. The first
 * non-end call for a dynamic grip stores a baseline in the _dyn fields, and later calls only
 * update the mouse position. The end call turns the total movement into a new parameter value or a
 * translation, then clears the session, while DrawDragGrip reads the same fields to draw the
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using ThreeJs4Net;

using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.DynamicBlocks;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

using static AlbeDor.Runtime.Constants;
using AlbeDor.Drawing;

namespace AlbeDor.Drawing.Actions
{
    public class BlockRefAction : ContainerRefAction
    {
        public static string CommandName;

        /// <summary>
        /// Index 0 describes the Create method with no steps; the other two slots are null, so code
        /// indexing past the first entry must check for null.
        /// </summary>
        public static LcCreateMethod[] CreateMethods =
        {
            new LcCreateMethod(){ Name = "Create", Steps=new LcCreateStep[]{ } },
            null,
            null
        };

        /// <summary>
        /// _gripName and _position hold the grip and mouse position of the latest SetDragGrip call.
        /// </summary>
        private String _gripName;
        private Vector2 _position, _endDrag;
        /// <summary>
        /// The reference being dragged; DrawDragGrip draws nothing while this is null.
        /// </summary>
        private LcBlockRef _blockRef;

        // Parameter metadata of the grip being dragged ("DynLin"/"DynRot" grips).
        private LcDynamicBlockParameter _dynParamMeta;
        // Anchor point in block-local space for linear-stretch parameters.
        private Vector2 _dynAnchorLocal;
        // Drag-start mouse position in block-local space.
        private Vector2 _dynStartLocal;
        // The parameter value at drag-start; the drag result is applied as a delta to it.
        private double _dynStartNumeric;
        // Session flag used to prevent re-capturing drag-start baselines on duplicated callbacks.
        private bool _dynDragSessionActive = false;
        private string _dynDragSessionGripName = null;


        #region constructors

        static BlockRefAction()
        {

        }

        internal static void Initilize()
        {
            ElementActions.BlockRef = new BlockRefAction();
            LcDocument.ElementActions.Add(BuiltinElementType.BlockRef, ElementActions.BlockRef);
        }

        /// <summary>
        /// Used by Initilize to build the shared instance registered for the BlockRef element type,
        /// without a document editor.
        /// </summary>
        protected BlockRefAction() { }

        public BlockRefAction(IDocumentEditor docRt) : base(docRt)
        {
        }

        #endregion

        #region methods

        /// <summary>
        /// Places a reference to a block of the drawing, named in the arguments or typed, at a
        /// picked point.
        /// </summary>
        public async void ExecInsert(string[] args = null)
        {
            currExcuteName = "InsertBlock";
            StartAction();
            var name = args?.FirstOrDefault();
            // A name in the first argument skips the prompt; a missing, empty or whitespace
            // argument falls back to asking, and cancelling that prompt ends the command before
            // any lookup.
            if (string.IsNullOrWhiteSpace(name))
            {
                var nameInputer = new CmdTextInputer(docEditor);
                var text = await nameInputer.Execute("输入块名:");
                if (nameInputer.isCancelled) { EndAction(); return; }
                name = text?.ValueX?.Trim();
            }
            // Names are compared ordinally ignoring case, so typing door finds a block named DOOR;
            // the first match in the collection is taken.
            var block = docRt.Document.Blocks.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            if (block == null)
            {
                commandCtrl.WriteInfo("未找到块：" + name);
                EndAction();
                return;
            }
            var pointInputer = new PointInputer(docEditor);
            var result = await pointInputer.Execute("指定插入点:");
            if (!pointInputer.isCancelled && result?.ValueX != null)
            {
                // The new reference gets a translation-only matrix placed at the picked point; a
                // cancelled prompt or a null point creates nothing.
                var blockRef = docRt.Document.CreateObject<LcBlockRef>(block);
                blockRef.Matrix = Matrix3.GetTranslate((Vector2)result.ValueX);
                vportRt.ActiveElementSet.InsertElement(blockRef);
            }
            EndAction();
        }

        /// <summary>
        /// After the base drawing, each attribute is drawn through its own RtAction, which must be
        /// an ElementAction; it is first set to this action's viewport and gets the same matrix, so
        /// attributes follow the block's transform and any drag-preview offset.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            base.Draw(canvas, element, matrix);

            foreach (var att in (element as LcBlockRef).AttributeCollection)
            {
                var atd = att.RtAction as ElementAction;
                atd.SetViewport(vportRt);
                atd.Draw(canvas, att, matrix);
            }
        }

        /// <summary>
        /// The insert-point grip is always first and sits at the translation part of the block
        /// matrix; dynamic grips follow in parameter order, each placed by mapping its block-local
        /// GripLocalX/Y through the block matrix.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var blockRef = element as LcBlockRef;

            var ret = new List<ControlGrip>();
            var grip = new ControlGrip()
            {
                Element = blockRef,
                Name = "InsertPoint",
                Position = blockRef.Matrix.GetTranslateVector(),
            };
            ret.Add(grip);

            // For dynamic blocks, add a secondary grip for every linear-stretch parameter that
            // has a non-zero direction (GripDirX/Y are not both zero).
            if (blockRef?.IsDynamicBlock == true)
            {
                var def = blockRef.Block?.DynamicDefinition;
                if (def?.Parameters != null)
                {
                    foreach (var dynParam in def.Parameters)
                    {
                        // A Linear parameter whose direction components are both at or below 1e-12
                        // gets no grip, matching the drag end, which changes nothing on a
                        // zero-length axis; Rotation parameters need no direction.
                        if (dynParam.Kind == LcDynamicParameterKind.Linear &&
                            (Math.Abs(dynParam.GripDirX) > 1e-12 || Math.Abs(dynParam.GripDirY) > 1e-12))
                        {
                            var applePos = blockRef.Matrix.MultiplyPoint(
                                new Vector2(dynParam.GripLocalX, dynParam.GripLocalY));
                            ret.Add(new ControlGrip()
                            {
                                Element = blockRef,
                                Name = "DynLin:" + dynParam.Id,
                                Position = applePos,
                                // Attach the parameter object so SetDragGrip can avoid re-searching
                                // the definition collection.
                                Data = dynParam,
                            });
                        }
                        // Polar-rotation parameter: single rotation grip at (GripLocalX, GripLocalY).
                        else if (dynParam.Kind == LcDynamicParameterKind.Rotation)
                        {
                            var rotPos = blockRef.Matrix.MultiplyPoint(
                                new Vector2(dynParam.GripLocalX, dynParam.GripLocalY));
                            ret.Add(new ControlGrip()
                            {
                                Element = blockRef,
                                Name = "DynRot:" + dynParam.Id,
                                Position = rotPos,
                                Data = dynParam,
                            });
                        }
                    }
                }
            }

            return ret.ToArray();
        }

        // ── Verbose trace switch ──────────────────────────────────────────────────
        // Enable at runtime by setting the environment variable LC_DYN_VERBOSE_LOG=1
        // before launching the host process (e.g. from a test harness or the shell).
        private static bool IsVerboseDynGripLogEnabled()
        {
            // The variable is read on every call, so each trace line checks its current value;
            // only 1 or true, in any case, turn tracing on.
            var env = System.Environment.GetEnvironmentVariable("LC_DYN_VERBOSE_LOG");
            return string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Called with isEnd false while the grip moves and once with isEnd true on release;
        /// RtStatus is set to Hidden on every call, including the end call, and DrawDragGrip draws
        /// the preview meanwhile.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var container = element as LcContainerRef;
            _blockRef = container as LcBlockRef;

            element.RtStatus = ElementStatus.Hidden;
            if (!isEnd)
            {
                // The grip name and mouse position are updated on every move before any guard
                // runs, so the preview keeps following the mouse even when the baseline is left
                // untouched.
                _gripName = grip.Name;
                _position = position;
                _dynParamMeta = grip.Data as LcDynamicBlockParameter;

                // For linear-stretch grips: capture the drag-start baseline on the first mouse event
                // of this session:
                //  1. _dynAnchorLocal  – block-local anchor (GripLocalX/Y), stable throughout the
                //     session so DrawDragGrip always sees the same anchor point.
                //  2. _dynStartLocal   – mouse position converted to block-local space.
                if (grip.Name.StartsWith("DynLin:", StringComparison.Ordinal))
                {
                    // A baseline is captured only when the reference has per-instance state, the
                    // grip carries its parameter and the block has a dynamic definition.
                    if (_blockRef?.DynamicInstanceState != null && _dynParamMeta != null)
                    {
                        var dynDef = _blockRef.Block?.DynamicDefinition;
                        if (dynDef != null)
                        {
                            // Idempotency guard: some end callbacks can arrive as duplicated
                            // non-end deliveries. Keep the original session baseline.
                            if (_dynDragSessionActive && string.Equals(_dynDragSessionGripName, grip.Name, StringComparison.Ordinal))
                            {
                                if (IsVerboseDynGripLogEnabled())
                                    System.Diagnostics.Debug.WriteLine($"[DYN_SESSION] SetDragGrip:IgnorePendingSession grip={grip.Name} mouseLocal={_dynStartLocal.X:F4},{_dynStartLocal.Y:F4}");
                                return;
                            }

                            // Read the per-instance committed value of the parameter.
                            _dynStartNumeric = _blockRef.DynamicInstanceState.GetParameterValue(_dynParamMeta.Id, dynDef);
                            _dynAnchorLocal = new Vector2(_dynParamMeta.GripLocalX, _dynParamMeta.GripLocalY);
                            // Mapping the mouse with the inverse matrix measures later movement in
                            // the block's own units; on a reference scaled by 2, a 10-unit world
                            // move becomes 5 local units.
                            _dynStartLocal = container.MatrixInverse.MultiplyPoint(position);
                            // Recording the grip name together with the flag turns every later
                            // non-end call for this grip into an early return until the end call
                            // resets both.
                            _dynDragSessionActive = true;
                            _dynDragSessionGripName = grip.Name;

                        }
                    }
                }
                else if (grip.Name.StartsWith("DynRot:", StringComparison.Ordinal))
                {
                    if (_blockRef?.DynamicInstanceState != null && _dynParamMeta != null)
                    {
                        var dynDef = _blockRef.Block?.DynamicDefinition;
                        if (dynDef != null)
                        {
                            // Idempotency guard: duplicated non-end callbacks must not overwrite
                            // the baseline captured at session start.
                            if (_dynDragSessionActive && string.Equals(_dynDragSessionGripName, grip.Name, StringComparison.Ordinal))
                            {
                                if (IsVerboseDynGripLogEnabled())
                                    System.Diagnostics.Debug.WriteLine($"[DYN_SESSION] SetDragGrip:IgnorePendingSessionRot grip={grip.Name} mouseLocal={_dynStartLocal.X:F4},{_dynStartLocal.Y:F4}");
                                return;
                            }

                            _dynStartNumeric = _blockRef.DynamicInstanceState.GetParameterValue(_dynParamMeta.Id, dynDef);
                            // No anchor is stored for rotation; the pivot is read from the
                            // parameter's GripLocalX/Y at the drag end and in DrawDragGrip.
                            _dynStartLocal = container.MatrixInverse.MultiplyPoint(position);
                            _dynDragSessionActive = true;
                            _dynDragSessionGripName = grip.Name;

                        }
                    }
                }
                // Non-end calls for the InsertPoint grip only record the name and position; the
                // move itself happens on the end call.
                return;
            }

            // ── Drag End ─────────────────────────────────────────────────────────────
            if (grip.Name.StartsWith("DynLin:", StringComparison.Ordinal) && _blockRef != null)
            {
                if (_blockRef.Block?.DynamicDefinition != null && _dynParamMeta != null)
                {
                    // Convert the landing point to block-local space.
                    var localEnd = container.MatrixInverse.MultiplyPoint(position);

                    // Build the local drag direction from the parameter metadata.
                    // Nothing is changed if the axis is degenerate.
                    var dragDir = new Vector2(_dynParamMeta.GripDirX, _dynParamMeta.GripDirY);
                    var axisLen = Math.Sqrt(dragDir.X * dragDir.X + dragDir.Y * dragDir.Y);
                    // With a zero-length axis the parameter stays unchanged, but the session is
                    // still reset below.
                    if (axisLen > 1e-12)
                    {
                        // Normalise the direction to avoid accidental scale amplification.
                        dragDir = new Vector2(dragDir.X / axisLen, dragDir.Y / axisLen);

                        // Project the local-space mouse displacement (from _dynStartLocal to localEnd)
                        // onto the axis.
                        var dx = localEnd.X - _dynStartLocal.X;
                        var dy = localEnd.Y - _dynStartLocal.Y;
                        // Example: GripDir (3, 4) has length 5 and becomes (0.6, 0.8). A local
                        // move from (0, 0) to (10, 5) projects to 10*0.6 + 5*0.8 = 10, so a start
                        // value of 20 becomes 30. Movement across the axis adds nothing, and
                        // movement against it lowers the value.
                        var proj = dx * dragDir.X + dy * dragDir.Y;

                        // Apply the projection and re-evaluate the dynamic block.
                        _blockRef.SetDynamicParameterAndEvaluate(_dynParamMeta.Id, _dynStartNumeric + proj);
                    }
                }
            }
            else if (grip.Name.StartsWith("DynRot:", StringComparison.Ordinal) && _blockRef != null)
            {
                if (_blockRef.Block?.DynamicDefinition != null && _dynParamMeta != null)
                {
                    // Convert landing point to block-local space.
                    var localEnd = container.MatrixInverse.MultiplyPoint(position);

                    // Compute the angle delta around the pivot at GripLocalX/Y.
                    var pivot = new Vector2(_dynParamMeta.GripLocalX, _dynParamMeta.GripLocalY);
                    // Example: with pivot (0, 0), a start at (1, 0) is 0 rad and an end at (0, 1)
                    // is π/2, giving +90 degrees, so a start value of 30 becomes 120. The raw
                    // difference is used unwrapped and can lie anywhere between -360 and 360
                    // degrees.
                    var startAngle = Math.Atan2(_dynStartLocal.Y - pivot.Y, _dynStartLocal.X - pivot.X);
                    var endAngle   = Math.Atan2(localEnd.Y - pivot.Y, localEnd.X - pivot.X);
                    var deltaDeg = MathEx.RadianToDegree(endAngle - startAngle);

                    _blockRef.SetDynamicParameterAndEvaluate(_dynParamMeta.Id, _dynStartNumeric + deltaDeg);
                }
            }
            else if (grip.Name == "InsertPoint")
            {
                // The translation is the release point minus the current insert point, so the
                // insert point lands exactly on the release point; an insert point of (5, 5)
                // released at (8, 1) moves by (3, -4).
                var translate = position - container.InsertPoint;
                element.Translate(translate);
                // Only this branch sets DirtyType directly in this method.
                container.DirtyType = DirtyType.Change;
            }

            // Reset dynamic drag-session state only after the end callback has completed
            // any required state write/evaluate.
            _dynDragSessionActive = false;
            _dynDragSessionGripName = null;
        }

        /// <summary>
        /// Draws the preview between drag events: it sets the reference to Selected and draws in
        /// the current UCS through its inverse matrix, or through a default Matrix3 when there is
        /// no UCS.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_blockRef == null) return;

            var workMatrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            _blockRef.RtStatus = ElementStatus.Selected;

            Vector2 offset;
            if (_gripName != null && _gripName.StartsWith("DynLin:", StringComparison.Ordinal))
            {
                // Anchor is in block-local space (_dynAnchorLocal = GripLocalX/Y captured at session
                // start).  Transforming it with the block's current matrix (Matrix.MultiplyPoint) gives
                // its world-space position.
                var anchor = _blockRef.Matrix.MultiplyPoint(_dynAnchorLocal);
                // For dynamic grips the block is drawn unchanged, with a guide line from the
                // world-space anchor to the mouse; the new parameter value only takes effect in
                // SetDragGrip's end call.
                canvas.DrawLine(Constants.AuxOrangePaint, anchor, _position, workMatrix);
                Draw(canvas, _blockRef, workMatrix);
                return;
            }
            else if (_gripName != null && _gripName.StartsWith("DynRot:", StringComparison.Ordinal) && _dynParamMeta != null)
            {
                var rotPivot = _blockRef.Matrix.MultiplyPoint(
                    new Vector2(_dynParamMeta.GripLocalX, _dynParamMeta.GripLocalY));
                // The rotation guide starts at the pivot mapped through the current block matrix,
                // not at a stored anchor.
                canvas.DrawLine(Constants.AuxOrangePaint, rotPivot, _position, workMatrix);
                Draw(canvas, _blockRef, workMatrix);
                return;
            }
            {
                // For the insert-point grip, the offset from insert point to mouse is composed
                // onto the work matrix, so the block and its attributes are drawn where the end
                // call will put them; an insert point of (5, 5) with the mouse at (8, 1) draws
                // shifted by (3, -4).
                offset = _position - _blockRef.InsertPoint;
                canvas.DrawLine(Constants.AuxOrangePaint, _blockRef.InsertPoint, _position, workMatrix);


                workMatrix = Matrix3.Multiply(workMatrix, Matrix3.GetTranslate(offset));
            }

            Draw(canvas, _blockRef, workMatrix);
        }
        #endregion

        public override List<PropertyObserver> GetPropertyObservers()
        {
            // The first four getters cast without a null check and expect an LcBlockRef with a
            // block. The dynamic-block getters use null-conditional access and show - for null,
            // empty or whitespace values. Scale and rotation are read back from the block matrix.
            var ret = new List<PropertyObserver>() {
                new PropertyObserver(){
                    Name = "BlockName",
                    DisplayName="块名",
                    CategoryName="Geometry",
                    CategoryDisplayName="块",
                    Getter = ele => (ele as LcBlockRef).Block.Name,
                },
                new PropertyObserver(){
                    Name = "XScale",
                    DisplayName="X比例",
                    CategoryName="Geometry",
                    CategoryDisplayName="块",
                    Getter = ele => (ele as LcBlockRef).Matrix.GetScaleVector().X,
                },
                new PropertyObserver(){
                    Name = "YScale",
                    DisplayName="Y比例",
                    CategoryName="Geometry",
                    CategoryDisplayName="块",
                    Getter = ele => (ele as LcBlockRef).Matrix.GetScaleVector().Y,
                },
                new PropertyObserver(){
                    Name = "Rotation",
                    DisplayName="旋转",
                    CategoryName="Geometry",
                    CategoryDisplayName="块",
                    Getter = ele => (ele as LcBlockRef).Matrix.GetAngle(),
                },
                new PropertyObserver(){
                    Name = "IsDynamicBlock",
                    DisplayName="动态块",
                    CategoryName="DynamicBlock",
                    CategoryDisplayName="动态块",
                    Getter = ele => (ele as LcBlockRef)?.IsDynamicBlock == true ? "是" : "否",
                },
                new PropertyObserver(){
                    Name = "ImportCapability",
                    DisplayName="动态导入级别",
                    CategoryName="DynamicBlock",
                    CategoryDisplayName="动态块",
                    Getter = ele => (ele as LcBlockRef)?.Block?.DynamicDefinition?.ImportCapability is string cap && !string.IsNullOrWhiteSpace(cap) ? cap : "-",
                },
                new PropertyObserver(){
                    Name = "IsParamOnly",
                    DisplayName="参数仅模式(param_only)",
                    CategoryName="DynamicBlock",
                    CategoryDisplayName="动态块",
                    Getter = ele => Core.DynamicBlocks.DwgDynamicImportMapper.IsParamOnly(ele as LcBlockRef) ? "是" : "否",
                },
                new PropertyObserver(){
                    Name = "ImportNote",
                    DisplayName="动态导入说明",
                    CategoryName="DynamicBlock",
                    CategoryDisplayName="动态块",
                    Getter = ele => (ele as LcBlockRef)?.Block?.DynamicDefinition?.DwgImportNote is string note && !string.IsNullOrWhiteSpace(note) ? note : "-",
                },
                new PropertyObserver(){
                    Name = "ImportReasonCode",
                    DisplayName="动态导入原因码",
                    CategoryName="DynamicBlock",
                    CategoryDisplayName="动态块",
                    Getter = ele => (ele as LcBlockRef)?.Block?.DynamicDefinition?.ImportReasonCode is string reason && !string.IsNullOrWhiteSpace(reason) ? reason : "-",
                },
            };
            return ret;
        }

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            // Returns the base groups with one more group appended, holding a single button that
            // runs the BEdit command.
            var ret = base.GetTabButtonGroups();

            var blockRef = new TabButtonGroup()
            {
                Name = "BlockRef",
                Text = "块编辑",
                Buttons = new List<TabButton>() {
                    new TabButton(){Name="BEdit",Text="块编辑器",IsCommand=true},
                }
            };
            ret.Add(blockRef);

            return ret;
        }
    }
}
