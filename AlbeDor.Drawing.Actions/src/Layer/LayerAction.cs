/*
 * Implements the LAYISO and LAYUNISO commands. LAYISO isolates the layers of chosen elements by
 * locking or turning off every other layer, and LAYUNISO restores them later. ExecIsolation acts
 * at once on an existing selection, or else walks the user through the prompt steps in
 * CreateMethods, whose settings branch can change the static isoMode and alpha. IsoSelects applies
 * the isolation and records each layer it changed in the static isoLayers, which ExecUnIsolation
 * later walks to undo the change according to isoMode. Because isoMode, alpha and isoLayers are
 * static, the settings and the record are shared by all instances of the action.
 */
using AlbeDor.Runtime;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.MathLib;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
namespace AlbeDor.Drawing.Actions.Layer
{
    public class LayerAction : ViewPortRtAction
    {
        #region 图层隔离 & 取消图层隔离

        /// <summary>
        /// LOCK makes IsoSelects lock the other layers, while OFF and FROZEN both make it turn them
        /// off; FROZEN is only set from the Step3 viewport prompt.
        /// </summary>
        enum IsoMode { LOCK, OFF, FROZEN }  //枚举： 锁定，关，视口冻结

        /// <summary>
        /// Static, so it starts as LOCK, the first enum value, and keeps whatever the settings
        /// prompts last chose for every later LAYISO or LAYUNISO run.
        /// </summary>
        private static IsoMode isoMode;                 //图层隔离模式
        /// <summary>
        /// Fade value kept between runs; the Step2 prompt only replaces it with an integer from 0
        /// to 90 and copies the same value to LcDocument.Alpha.
        /// </summary>
        public static int alpha = 50;                   //透明度
        /// <summary>
        /// Index 0 drives LAYISO and index 1 drives LAYUNISO, and their steps are read by position.
        /// The Step1, Step2 and Step3 texts take GetIsoMode, alpha and GetIsoModeSecond once, when
        /// this static field is initialized, so later changes to isoMode or alpha do not alter
        /// these strings.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {   
                Name ="LAYISO",
                Description = "图层隔离",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep()
                    {
                        Name ="Step0",
                        Options = "LAYISO 选择要隔离的图层上的对象或 [设置(s)]:"
                    },
                     new LcCreateStep()
                    {
                        Name ="Step1",
                        Options =  "LAYISO 输入未隔离图层的设置 [关闭(O) 锁定和淡入(L) ] "+ GetIsoMode()
                    },
                     new LcCreateStep()
                    {
                        Name ="Step2",
                        Options = "LAYISO 输入淡入度值（0 - 90) <"+ alpha.ToString()+">: "
                    },
                     new LcCreateStep()
                    {
                        Name ="Step3",
                        Options = "LAYISO 在图纸空间视口使用 [ 视口冻结(V) 关（O) ] " + GetIsoModeSecond()
                    }
                }
            },
            new LcCreateMethod()
            {
                Name ="LAYUNISO",
                Description = "取消隔离",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep()
                    {
                        Name ="Step0",
                        Options = "已恢复由 LAYISO 命令隔离的图层。"
                    }
                }
            }
        };

        //图层隔离输入器
        private ElementSetInputer ElementSetInputer { get; set; }
        //命令文本输入器
        private CmdTextInputer CmdTextInputer { get; set; }

        protected CancellationTokenSource cts;
        protected bool isFinish;

        /// <summary>
        ///  存储 设置为隔离的图层集合
        /// </summary>
        public static List<LcLayer> isoLayers = new List<LcLayer>();

        public LayerAction() { }
        /// <summary>
        /// Announces the LAYISO command as soon as the action is built with an editor, whichever
        /// Exec method is called next.
        /// </summary>
        public LayerAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：LAYISO");
        }

        /// <summary>
        /// 图层隔离
        /// </summary>
        /// <param name="args"></param>
        public async void ExecIsolation(string[] args = null)
        {
            // With elements already selected, the isolation happens at once and no prompt is
            // shown; IsoSelects returns false only for an empty selection, which falls through to
            // the interactive loop.
            if (IsoSelects(this.docRt.Action.SelectedElements))
            {

                return;
            }

            await StartAction($"{nameof(ExecIsolation)}");

            LcCreateMethod curMethod = CreateMethods[0];

            ElementSetInputer = new ElementSetInputer(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);

            // Accumulates elements over repeated Step0 rounds, so picks made before and after a
            // trip through the settings prompts are isolated together.
            List<LcElement> InputElements = new List<LcElement>();

            while (true)
            {
                var step0 = curMethod.Steps[0];

                var result0 = await ElementSetInputer.Execute(step0.Options);
                // Cancelling at Step0 abandons the whole command without isolating anything
                // gathered so far.
                if (ElementSetInputer.isCancelled)
                {
                    CmdTextInputer.Cancel();
                    commandCtrl.WriteInfo(step0.Options + " *取消*");
                    EndAction();
                    return;
                }

                foreach (var item in (List<LcElement>)result0.ValueX)
                {
                    if (!InputElements.Contains(item))
                    {
                        InputElements.Add(item);
                    }
                }

                // A null option means the pick ended without a keyword, which stops prompting. An
                // S or an empty option opens the settings, and any other option repeats Step0.
                if (result0.Option == null)
                {
                    break;
                }

                else if (result0.Option.ToUpper() == "S" || result0.Option.Length == 0)
                {
                    bool cancelled = false;
                    bool setAlpha = false;
                    do
                    {
                        // Any answer other than L, O or empty input asks Step1 again.
                        var step1 = curMethod.Steps[1];
                        var result1 = await CmdTextInputer.Execute(step1.Options);
                        if (CmdTextInputer.isCancelled)
                        {
                            cancelled = true;
                            break;
                        }

                        // Empty input keeps the current mode: it leads to the fade prompt only
                        // when isoMode is already LOCK, and to the viewport prompt otherwise.
                        if (result1.ValueX == null)
                        {
                            setAlpha = isoMode == IsoMode.LOCK;
                            break;
                        }

                        else if (result1.ValueX.ToUpper() == "L")
                        {
                            setAlpha = true;
                            break;
                        }

                        else if (result1.ValueX.ToUpper() == "O")
                        { break; }

                    } while (true);

                    // Cancelling the mode prompt returns to Step0 without touching isoMode or
                    // alpha.
                    if (cancelled)
                    {
                        continue;
                    }

                    //锁定和淡入：读入淡入度值
                    if (setAlpha)
                    {
                        while (true)
                        {
                            var step2 = curMethod.Steps[2];
                            var result2 = await CmdTextInputer.Execute(step2.Options);
                            if (CmdTextInputer.isCancelled)
                            {
                                cancelled = true;
                                break;
                            }

                            if (result2.ValueX == null)
                                break;

                            int value;
                            // For example, 45 sets alpha to 45, while 95 or a non-number prints
                            // the range message and asks again; empty input keeps the old value.
                            if (int.TryParse(result2.ValueX, out value) && value >= 0 && value <= 90)
                            {
                                LcDocument.Alpha = alpha = value;
                                break;
                            }
                            commandCtrl.WriteInfo("需输入 0 和 90 之间的整数.");
                        }

                        // Choosing L, or accepting a LOCK default, sets the mode to LOCK once the
                        // fade prompt completes, and a cancel there leaves the mode as it was.
                        // Either way control returns to Step0.
                        if (!cancelled)
                        {
                            isoMode = IsoMode.LOCK;
                        }
                        continue;
                    }

                    //关闭：读入图纸空间视口的设置
                    do
                    {
                        // Reached after O, or after empty input when the mode is not LOCK. Empty
                        // input and O both give OFF and V gives FROZEN; other text asks again, and
                        // a cancel keeps the previous mode. The outer loop then returns to Step0.
                        var step3 = curMethod.Steps[3];
                        var result3 = await CmdTextInputer.Execute(step3.Options);
                        if (CmdTextInputer.isCancelled)
                        {
                            break;
                        }

                        if (result3.ValueX == null)
                        {
                            isoMode = IsoMode.OFF;
                            break;
                        }

                        else if (result3.ValueX.ToUpper() == "V")
                        {
                            isoMode = IsoMode.FROZEN;
                            break;
                        }

                        else if (result3.ValueX.ToUpper() == "O")
                        {
                            isoMode = IsoMode.OFF;
                            break;
                        }

                    } while (true);
                }
            }

            // Runs when Step0 ends with a plain pick; if nothing was gathered, IsoSelects returns
            // false and no layer changes.
            IsoSelects(InputElements);

            EndAction();
        }

        //取消图层隔离
        public async void ExecUnIsolation(string[] args = null)
        {
            await StartAction($"{nameof(ExecUnIsolation)}");
            LcCreateMethod CreateMethod = CreateMethods[1];

            // Only layers that IsoSelects changed are restored. The property cleared follows
            // isoMode as it is now: LOCK clears IsLocked, and OFF and FROZEN clear IsOff,
            // mirroring how IsoSelects set them.
            foreach (var item in isoLayers)
            {
                if (isoMode == IsoMode.LOCK)
                {
                    item.IsLocked = false;
                }
                else
                {
                    item.IsOff = false;
                }
                docRt.Document.RefreshLayers(item);
            }

            // After this, a second LAYUNISO finds nothing to restore.
            isoLayers.Clear();

            commandCtrl.WriteInfo(CreateMethod.Steps[0].Options);

            EndAction();

        }


        /// <summary>
        /// Returns true only when there was at least one element to isolate. Only then is isoLayers
        /// cleared, so a second isolation drops the record of the first.
        /// </summary>
        private bool IsoSelects(List<LcElement> elements)
        {
            var doc = this.docRt.Document;

            var selectedLayers = new List<LcLayer>();
            int countLayers = 0;
            if (elements.Count > 0)
            {
                isoLayers.Clear();
                foreach (LcElement item in elements)
                {
                    // Collects the distinct layers of the elements; for example, three elements on
                    // two layers give two entries.
                    LcLayer layer = item.GetLayerValue();
                    if (!selectedLayers.Contains(layer))
                    {
                        selectedLayers.Add(layer);
                    }
                }
                foreach (var item in doc.Layers)
                {
                    // Selected layers keep their state. countLayers counts those that are not the
                    // active layer, so the check below can tell whether the active layer is among
                    // them.
                    if (selectedLayers.Contains(item))
                    {
                        if (item != doc.ActiveLayer)
                        {
                            countLayers += 1;
                        }
                    }
                    else
                    {
                        // Other layers that are already locked or off are not recorded, so
                        // LAYUNISO will not unlock them or turn them on.
                        if (isoMode == IsoMode.LOCK)
                        {
                            if (!item.IsLocked)
                            {
                                item.IsLocked = true;
                                isoLayers.Add(item);
                            }
                        }
                        else
                        {
                            if (!item.IsOff)
                            {
                                item.IsOff = true;
                                isoLayers.Add(item);
                            }
                        }
                        this.docRt.Document.RefreshLayers(item);
                    }
                }

                // Equality means no selected layer is active, so the first selected layer becomes
                // current. With A and B selected and C active, countLayers is 2 and A becomes
                // current; with A active it is 1 and A stays current.
                if (countLayers == selectedLayers.Count)
                {
                    this.docRt.Document.ActiveLayer = selectedLayers[0];
                }
                commandCtrl.WriteInfo("当前设置：锁定图层，fade = " + alpha.ToString());
                commandCtrl.WriteInfo("找到 " + elements.Count.ToString() + " 个");
                if (selectedLayers.Count == 1)
                {
                    commandCtrl.WriteInfo("已隔离图层 " + selectedLayers[0].Name);
                }
                else
                {
                    commandCtrl.WriteInfo("已隔离 " + selectedLayers.Count.ToString() + " 个图层。图层 " + doc.ActiveLayer.Name + " 为当前图层");
                }

                // Clearing the selection stops the next ExecIsolation from isolating the same
                // elements again at once through its selection shortcut.
                this.docRt.Action.ClearSelects();
                return true;
            }


            return false;
        }


        /// <summary>
        /// 开始动作
        /// </summary>
        /// <param name="excuteName"></param>
        /// <returns></returns>
        private async Task StartAction(string excuteName)
        {
            // Stores the command name in currExcuteName before the base StartAction runs; nothing
            // is awaited, so the returned task is already complete when the method returns.
            currExcuteName = excuteName;
            StartAction();
        }


        /// <summary>
        /// Builds the default suffix of the Step1 prompt: L when the mode is LOCK, and O for both
        /// OFF and FROZEN.
        /// </summary>
        private static string GetIsoMode()
        {
            if (isoMode == IsoMode.LOCK)
            {
                return "<锁定和淡入(L)>: ";
            }
            else
            {
                return "<关(O)>: ";
            }
        }
        /// <summary>
        /// Builds the default suffix of the Step3 prompt: V only when the mode is FROZEN, and O
        /// otherwise.
        /// </summary>
        private static string GetIsoModeSecond()
        {
            if (isoMode == IsoMode.FROZEN)
            {
                return "<视口冻结(V)>: ";
            }
            else
            {
                return "<关(O)>: ";
            }
        }

        #endregion

    }
}
