/*
 * Breaks elements into their component parts in the drawing. ExecCreate gathers the targets, using
 * the current selection when it is not empty and otherwise prompting until the user confirms, then
 * passes the list to ExplodeEle. ExplodeEle asks each element for its parts through
 * ExplodeLcElement, inserts them into the viewport's active element set and removes the original.
 * StartAction runs before any input and EndAction after exploding, while a cancelled prompt calls
 * Cancel and returns before anything is exploded.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class ExplodeAction : ViewPortRtAction, ITransformDrawer
    {
        #region 指令的基本信息
        /// <summary>
        /// There is one creation method, and the Options text of its only step is the prompt shown
        /// by elementSetInputer.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
            new LcCreateMethod()
            {
                Name = "EXPL",
                Description = "EXPLODE",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){Name = "Step0", Options = "EXPLODE 选择对象：" },
                }
            }
        };
        #endregion
        #region 对象属性

        #endregion

        #region 内部变量
        private ElementSetInputer elementSetInputer;

        private ElementInputerOnce elementInputerOnce;

        private PointInputer pointInputer;
        #endregion

        #region 相关方法
        public ExplodeAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：EXPLODE");
        }

        /// <summary>
        /// Holds the targets collected in ExecCreate; it is rebuilt on each call and later picks
        /// add only elements not already in it.
        /// </summary>
        private List<LcElement> explodeEles;

        public async void ExecCreate(string[] args = null)
        {
            var curMethod = CreateMethods[0];

            this.elementSetInputer = new ElementSetInputer(docEditor);

            this.pointInputer = new PointInputer(docEditor);

            this.elementInputerOnce = new ElementInputerOnce(docEditor);

            this.explodeEles = new List<LcElement>();

            StartAction();

            // A non-empty preselection is used as it is, with no prompt.
            if(docRt.Action.SelectedElements.Count > 0)
            {
                explodeEles.AddRange(docRt.Action.SelectedElements);
            }
            else
            {
                // Each pass prompts once, and picks build up until a confirm or a cancel ends the
                // loop.
                while (true)
                {
                    var stepConfig = curMethod.Steps[0];
                    elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var result = await elementSetInputer.Execute(stepConfig.Options);
                    if (elementSetInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // If the pick is empty and its option is a space or an empty string, selection
                    // ends. Any other option prompts again without a message. Only a null result
                    // reports that zero objects were found.
                    if (result == null || (result.ValueX as List<LcElement>).Count == 0)
                    {
                        if (result != null)
                        {
                            if (result.Option == " ")
                            {
                                break;
                            }
                            else if (result.Option == "")
                            {
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        commandCtrl.WriteInfo("选择对象或：指定对角点：找到0个");
                    }
                    else
                    {
                        var selectEles = (List<LcElement>)result.ValueX;
                        // The Contains check keeps an element picked twice from being exploded
                        // twice.
                        explodeEles.AddRange(selectEles.Where(x => !explodeEles.Contains(x)));
                    }
                }
            }

            // This also runs when nothing was collected; an empty list simply does nothing.
            ExplodeEle(explodeEles,vportRt,docRt);

            EndAction();
        }

        public static void ExplodeEle(List<LcElement> lcElements, ViewportRuntime vportRt, DocumentRuntime docRt)
        {
            foreach (var ele in lcElements)
            {
                // A null or empty result means the element cannot be exploded, so a message box is
                // shown for that element and it stays in place.
                var explode = ele.ExplodeLcElement();
                if (explode != null && explode.Count() > 0)
                {
                    bool failed = false;
                    foreach (var element in explode)
                    {
                        // If one part fails, a 3-second toast shows its Id, type name and error,
                        // and the loop goes on with the remaining parts.
                        try
                        {
                            vportRt.ActiveElementSet.InsertElement(element);
                        }
                        catch (Exception ex)
                        {
                            failed = true;
                            AppRuntime.UISystem.ShowWarningToast("元素炸开报错", $"{element.Id}_{element.Type.Name}_{ex.Message}", 3000);
                        }
                    }
                    // The original is removed only when every part was inserted; when some part
                    // failed it is left beside the parts that were added, so nothing is lost.
                    if (!failed)
                        vportRt.ActiveElementSet.RemoveElement(ele);
                }
                else
                {
                    AppRuntime.UISystem.ShowMessageBox("元素无法炸开！");
                }
            }
        }
        #endregion

        #region 绘制拖动坐标系
        /// <summary>
        /// This returns null and DrawCache is empty, so the action adds no transform or cached
        /// drawing.
        /// </summary>
        public Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            return null;
        }

        public void DrawCache(LcCanvas2d canvas)
        {
        }

        public bool NeedUpdateCache { get; set; }
        #endregion
    }
}
