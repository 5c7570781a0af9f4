/*
 * Runs a match-properties command: the user picks one source element, then repeatedly selects
 * targets that take on the source's properties. Which properties are copied is decided by a
 * MatchpropSet loaded from MatchPropSet.json, or by one built with seven options on when that file
 * is absent. MATCHPROP drives the picking through ElementInputerOnce and ElementSetInputer, offers
 * an S option that opens a settings dialog, and gathers every changed target in
 * ALLMathpropElements. Through ITransformDrawer, DrawTrans redraws those targets. EndAction clears
 * the command state and leaves only the source element selected.
 */
using System;
using System.Collections.Generic;
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Linq;
using System.Threading;
using ThreeJs4Net;
using System.Runtime.CompilerServices;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using System.Xml.Linq;
using AlbeDor.Runtime.Interface;
using AlbeDor.Drawing.Actions.Action;
using Newtonsoft.Json;
using System.IO;

namespace AlbeDor.Drawing.Actions
{
    public class MatchpropAction : ViewPortRtAction, ITransformDrawer
    {

        ElementSetInputer ElementSetInputer { get; set; }
        ElementInputerOnce ElementInputerOnce { get; set; }
        CmdTextInputer CmdTextInputer { get; set; }
        TextInputer TextInputer { get; set; }
        PointInputer PointInputer { get; set; }


        protected CancellationTokenSource cts;
        protected bool isFinish = false;

        public static string CommandName;
        /// <summary>
        /// MATCHPROP reads only the first method: Step0 prompts for the source and Step1 for
        /// targets or the S settings option.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]{
            new LcCreateMethod( )
            {
                Name = "matchprop",
                Description = "格式刷",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){Name="Step0", Options="选择源对象: "},
                    new LcCreateStep(){Name="Step1", Options="选择目标对象或 [设置(S)]:  "}
                }
            },
            null,
            null,
            null,
            null
        };
        private string CurrentTransform;
        private Vector2 basePoint;
        private Vector2 endPoint;
        private Vector2 rotatePoint;


        private Vector2 referBasePoint;
        private Vector2 referEndPoint;

        private Vector2 referPBasePoint;
        private Vector2 referPEndPoint;

        private double rotateAngle = 0;
        private double scaleRatio = 0;
        private double number = 0;
        private double referAngle = 0;
        private double referLength = 0;
        private double scaleReferLength = 0;

        private bool referDrawLine1;
        private bool referDrawLine2;
        private bool referPDrawLine;
        private bool referDraw;
        private bool referScale;
        

        /// <summary>
        /// Targets from the latest selection round; ALLMathpropElements collects every round so
        /// DrawTrans can redraw all of them.
        /// </summary>
        private List<LcElement> MathpropElements;
        private List<LcElement> ALLMathpropElements;
        private LcElement selectedElement;
        private LcElement offSetLcElement;


        private MatchpropSet MatchpropSetInfog { get; set; }

        public MatchpropAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }
        public MatchpropAction()
        {
           
        }

        public MatchpropAction SetViewport(ViewportRuntime vportRt)
        {
            base.SetViewPort(vportRt);
            return this;
        }

        public async void MATCHPROP(string[] args)
        {
            StartAction("MATCHPROP");
            CurrentTransform = "MATCHPROP";
            Vector2 center = new Vector2();
            var curMethod = CreateMethods[0];
            ElementInputerOnce = new ElementInputerOnce(docEditor);
            ElementSetInputer = new ElementSetInputer(docEditor);

            ALLMathpropElements = new List<LcElement>();
            // An existing selection supplies the source directly; if several elements are
            // selected, the first one is used.
            if (this.docRt.Action.SelectedElements.Count > 0)
            {
                selectedElement = this.docRt.Action.SelectedElements.First();
            }
            else
            {
                // Repeats until one element is picked; a cancel or a null result ends the command,
                // while a result with no element reports an invalid choice and asks again.
                while (true)
                {
                    selectedElement = null;
                    var step = curMethod.Steps[0];
                    ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    var res =await ElementInputerOnce.Execute(step.Options);
                    if (ElementInputerOnce.isCancelled)
                    {
                        EndAction();
                        return;
                    }
                    if (res == null)
                    {
                        EndAction();
                        return;
                    }
                    if (res.ValueX != null)
                    {
                        selectedElement = (LcElement)res.ValueX;
                        // The source joins the document selection and is flagged as selected
                        // before target picking begins.
                        this.docRt.Action.SelectedElements.Add(selectedElement);
                        selectedElement.IsSelected = true;
                        selectedElement.IsSelectChange = true;
                        break;
                    }
                    else
                    {
                        ElementInputerOnce.WriteInfo("无效选择", "", "");

                    }
                }
                
            }


            // The target loop has no normal exit; it repeats until a cancel or a null result, so
            // several batches can be matched in one command.
            while (true)
            {
                // Settings are reloaded every round, so a change to MatchPropSet.json is picked up
                // by the next selection.
                GetMatchpropSet();
                var step = curMethod.Steps[ 1];
                MathpropElements = new List<LcElement>();
                ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                var res = await ElementSetInputer.Execute(step.Options);
                // The ?. lets a null result reach the null check below instead of throwing on the
                // cast.
                MathpropElements = (List<LcElement>)res?.ValueX;
                if (ElementSetInputer.isCancelled)
                {
                    EndAction();
                    return;
                }
                if (res == null)
                {
                    EndAction();
                    return;
                }
                if (MathpropElements != null && MathpropElements.Count > 0)
                {
                    // The source is removed so it is never matched onto itself when a selection
                    // includes it.
                    MathpropElements.Remove(selectedElement);
                }
                else
                {

                    // With no targets, option S opens the settings dialog, and OK restarts the
                    // loop at once; any other dialog result or input falls through to the apply
                    // step, which does nothing for an empty or null list.
                    if (res.Option?.ToUpper() == "S")
                    {
                        var dlg = AppRuntime.UISystem.CreateWindow("MatchpropSetFrom", this) as IMatchprop;
                        if (AppRuntime.UISystem.ShowDialog(dlg) == LcDialogResult.OK)
                        {
                            continue;
                        }

                    }
                    else
                    {
                        ElementSetInputer.WriteInfo("无效选择", "", "");
                    }
                }
                if (MathpropElements != null)
                {

                    foreach (var item in MathpropElements)
                    {
                        // Each target copies the enabled properties from the source; targets
                        // marked Add keep that state, and all others become Change so they count
                        // as modified.
                        item.MatchpropElement(selectedElement, MatchpropSetInfog);
                        if (item.DirtyType != DirtyType.Add)
                        {
                            item.DirtyType = DirtyType.Change;
                        }
                    }
                    ALLMathpropElements.AddRange(MathpropElements);
                }

            }

        }
        /// <summary>
        /// The file path is the application's base directory plus the file name; an existing but
        /// empty file leaves MatchpropSetInfog as it was.
        /// </summary>
        public void GetMatchpropSet()
        {
            //从json文件反序列化
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "MatchPropSet.json"))
            {
                var txt = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "MatchPropSet.json");
                if (txt.Length > 0)
                {
                    var matchpropset = JsonConvert.DeserializeObject<Core.MatchpropSet>(txt);
                    this.MatchpropSetInfog = matchpropset;
                }
            }
            else
            {
                // Without the file, the seven listed options are switched on, so line type, line
                // type scale, line weight, color, plot style, transparency and layer are all
                // matched.
                this.MatchpropSetInfog = new MatchpropSet();
                this.MatchpropSetInfog.LineType = true;
                this.MatchpropSetInfog.LineTypeScale = true;
                this.MatchpropSetInfog.LineWeight = true;
                this.MatchpropSetInfog.Color = true;
                this.MatchpropSetInfog.PlotStyleName = true;
                this.MatchpropSetInfog.Transparency = true;
                this.MatchpropSetInfog.Layer = true;

            }
        }
        public void StartAction(string excuteName)
        {
            // currExcuteName records the command name before the base StartAction runs.
            this.currExcuteName = excuteName;
            StartAction();
        }


        public void EndAction()
        {
            // Removes the transform drawer, resets status, prompt, cursor and command state, and
            // cancels the current action before the selection is cleared.
            var vportRt = this.vportRt;
            this.vportRt.SetTransformDrawer(null);
            vportRt.ClearStatus();
            base.commandCtrl.Prompt(string.Empty);
            vportRt.CancelCurrentAction();
            vportRt.CurrentAction = null;
            vportRt.CursorType = LcCursorType.SelectElement;
            vportRt.CursorAddon = CursorAddonType.None;
            vportRt.CommandCenter.InAction = false;
            base.Cancel();
            this.docRt.Action.SetSelectsToDragging(false);
            vportRt.ClearElementGrips();
            this.docRt.Action.ClearSelects();
            // After the selection is cleared, the source is added back with IsSelectChange false,
            // so the command ends with only the source selected.
            if (selectedElement != null)
            {
                selectedElement.IsSelected = true;
                selectedElement.IsSelectChange = false;
                this.docRt.Action.SelectedElements.Add(selectedElement);
            }
        }

        #region IDrawer
        #region cache
        /// <summary>
        /// Nothing is cached; all drawing happens in DrawTrans.
        /// </summary>
        public void DrawCache(LcCanvas2d canvas)
        {

        }
        public bool NeedUpdateCache
        {
            get;
            set;
        }
        #endregion
        /// <summary>
        /// Redraws each matched element at zero offset through its own ElementAction, skipping
        /// those still marked Add, after setting it unselected with IsSelectChange true; no matrix
        /// is returned.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            if (this.ALLMathpropElements != null)
            {
                foreach (var element in ALLMathpropElements)
                {



                    if (element.DirtyType != DirtyType.Add)
                    {

                        element.IsSelected = false;
                        element.IsSelectChange = true;
                        ((ElementAction)element.RtAction).Draw(canvas, element, Vector2.Zero);
                    }

                }

            }
            return null;
        }
        #endregion


    }
}
