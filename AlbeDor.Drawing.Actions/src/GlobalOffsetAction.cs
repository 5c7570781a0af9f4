/*
 * A viewport action for an editor document that also acts as a transform drawer, so it can paint a
 * live preview while a point is being picked. GetMatchpropSet loads a set of property flags from a
 * JSON file beside the application, or builds a default set. EndAction tears down viewport and
 * command state and then restores the element held in selectedElement to the selection. DrawTrans
 * is the preview callback: it draws a translucent red line from basePoint to the pointer position
 * held by PointInputer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;
using ThreeJs4Net;
using Newtonsoft;
using Newtonsoft.Json;

namespace AlbeDor.Drawing.Actions
{
    public class GlobalOffsetAction : ViewPortRtAction, ITransformDrawer
    {
        public static string CommandName;
        /// <summary>
        /// The first entry registers the command name, a description and one step with its prompt
        /// options; the remaining array slots are null.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
            new LcCreateMethod()
            {
                Name = "GlobalOffset",
                Description = "格式刷",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options = "当前全局偏移已" }
                }
            },
            null,
            null,
            null,
            null
        };
        #region private filed

        private ElementSetInputer ElementSetInputer { get; set; }

        private ElementInputerOnce ElementInputerOnce { get; set; }

        private CmdTextInputer CmdTextInputer { get; set; }

        private TextInputer TextInputer { get; set; }

        private PointInputer PointInputer { get; set; }

        protected CancellationTokenSource cts;

        MatchpropSet MatchpropSetInfog { get; set; }


        protected bool isFinish = false;
        private string CurrentTransform;

        private Vector2 basePoint;

        private Vector2 endPoint;

        private Vector2 rotatePoint;

        private Vector2 referBasePoint;

        private Vector2 referEndPoint;

        private Vector2 referPBasePoint;

        private Vector2 referPEndPoint;

        private double rotateAngle;

        private double scaleRatio;

        private double number;

        private double referAngle;

        private double referLength;

        private double scaleReferLength;

        private bool referDrawLine1;

        private bool referDrawLine2;

        private bool referPDrawLine;

        private bool referDraw = false;

        private bool referScale = false;

        private List<LcElement> MathpropElements;

        private List<LcElement> ALLMathpropElements;

        private LcElement selectedElement;

        private LcElement offSetLcElement;

        public GlobalOffsetAction(IDocumentEditor docEditor) : base(docEditor) { }
        public GlobalOffsetAction() { }

        /// <summary>
        /// Hides the base method so that chained calls keep the GlobalOffsetAction type; the
        /// viewport itself is stored by base.SetViewPort.
        /// </summary>
        public new GlobalOffsetAction SetViewport(ViewportRuntime vportRt)
        {
            base.SetViewPort(vportRt);
            return this;
        }
        #endregion

        #region Process
        public async void GlobalOffset(string[] args)
        {

        }

        /// <summary>
        /// On return, MatchpropSetInfog comes from the JSON file if that file exists and has
        /// content. If the file exists but is empty, MatchpropSetInfog keeps its previous value,
        /// which may be null.
        /// </summary>
        public void GetMatchpropSet()
        {
            // The path is built by plain concatenation, so it depends on BaseDirectory ending in a
            // directory separator.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "MatchPropSet.json"))
            {
                string dataString = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "MatchPropSet.json");
                if (dataString.Length > 0)
                {
                    MatchpropSetInfog = JsonConvert.DeserializeObject<MatchpropSet>(dataString);
                }
            }
            else
            {
                // With no file present, all seven flags default to true, so every property
                // category is matched.
                MatchpropSetInfog = new MatchpropSet();
                MatchpropSetInfog.LineType = true;
                MatchpropSetInfog.LineTypeScale = true;
                MatchpropSetInfog.LineWeight = true;
                MatchpropSetInfog.Color = true;
                MatchpropSetInfog.PlotStyleName = true;
                MatchpropSetInfog.Transparency = true;
                MatchpropSetInfog.Layer = true;
            }

        }
        #endregion END Process

        #region Action(Base)

        /// <summary>
        /// currExcuteName is set before the base StartAction runs, so the name is already available
        /// during start-up.
        /// </summary>
        public new void StartAction(string excuteName)
        {
            currExcuteName = excuteName;

            StartAction();

        }

        /// <summary>
        /// Teardown order: detach the preview drawer and status, cancel the running action, reset
        /// the cursor and InAction flag, cancel the base action, then clear dragging, grips and
        /// selection.
        /// </summary>
        public new void EndAction()
        {
            vportRt.SetTransformDrawer(null);
            vportRt.ClearStatus();
            commandCtrl.Prompt(string.Empty);
            vportRt.CancelCurrentAction();
            vportRt.CurrentAction = null;

            vportRt.CursorType = LcCursorType.None;
            vportRt.CursorAddon = CursorAddonType.None;
            vportRt.CommandCenter.InAction = false;
            base.Cancel();
            this.docRt.Action.SetSelectsToDragging(false);
            vportRt.ClearElementGrips();
            this.docRt.Action.ClearSelects();
            // The element picked during the command is put back into the selection set after
            // teardown has cleared it, so it stays selected after the command ends.
            if (selectedElement != null)
            {
                selectedElement.IsSelected = true;
                selectedElement.IsSelectChange = false;
                this.docRt.Action.SelectedElements.Add(selectedElement);
            }
        }

        public void DrawCache(LcCanvas2d canvas)
        {

        }

        public bool NeedUpdateCache { get; set; }
        #endregion

        #region ITransformDrawer
        /// <summary>
        /// The line goes from basePoint to PointInputer.InputP, which is null-propagated, so no
        /// PointInputer yields a null end point. The paint is red with alpha 20 in sRGB, stroked
        /// only.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {

            if (basePoint != null)
            {
                var endPoint = PointInputer?.InputP;
                LcPaint lcPaint = new LcPaint()
                {
                    Color = new Color().Set(0xffff0000).SetAlpha(20, ColorSpace.SRGB),
                    IsStroke = true,
                };
                canvas.DrawLine(lcPaint, basePoint, endPoint);

            }

            // No transform matrix is returned; this drawer only paints the preview line.
            return null;
        }
        #endregion
    }
}
