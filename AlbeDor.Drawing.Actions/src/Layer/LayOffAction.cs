/*
 * Runs the LAYOFF command, which turns off the layer of each element the user picks until Enter or
 * cancel ends the loop. ExecLayOff creates both inputers and then hands each picked layer to
 * TurnOffLayer, or to HandleCurrentLayer when it is the document's active layer. An active layer
 * is only turned off after TrySwitchCurrentLayer has made another layer active. Every change
 * refreshes the document's layers and reloads the layer panel if it is open.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Layer
{
    /// <summary>
    /// 关闭图层命令：LAYOFF。
    /// </summary>
    public class LayOffAction : ViewPortRtAction
    {
        /// <summary>
        /// ExecLayOff reads the prompts by position: Steps[0] asks for an element and Steps[1] asks
        /// for confirmation when the picked element is on the current layer.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name="LAYOFF",
                Description="关闭图层",
                Steps=new LcCreateStep[]
                {
                    new LcCreateStep(){Name="Step0",Options="LAYOFF 选择要关闭图层上的对象或按 Enter 结束:"},
                    new LcCreateStep(){Name="Step1",Options="LAYOFF 选择对象在当前图层上。是否将该图层关闭?[是(Y) 否(N)]："},
                }
            },
        };

        /// <summary>
        /// Both inputers are created at the start of ExecLayOff, so HandleCurrentLayer depends on
        /// that method having run first.
        /// </summary>
        private ElementInputerOnce ElementInputer { get; set; }
        private CmdTextInputer CmdTextInputer { get; set; }

        public LayOffAction()
        { }

        public LayOffAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Echoes the command name to the command line as soon as the action is built.
            commandCtrl.WriteInfo("命令：LAYOFF");
        }

        /// <summary>
        /// 选择图元后关闭图元所在图层。
        /// </summary>
        public async void ExecLayOff(string[] args = null)
        {
            currExcuteName = nameof(ExecLayOff);
            StartAction();
            var currMethod = CreateMethods[0];
            ElementInputer = new ElementInputerOnce(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);
            while (true)
            {
                InputResult input = await ElementInputer.Execute(currMethod.Steps[0].Options);
                // A null result and either cancel flag all take the same exit, which writes the
                // prompt followed by the cancel marker.
                if (input == null || input.IsCancelled || ElementInputer.isCancelled)
                {
                    commandCtrl.WriteInfo(currMethod.Steps[0].Options + " *取消*");
                    break;
                }
                else
                {
                    var contetxt = input.ValueX;
                    // A missing value with a blank or whitespace option is Enter and ends the
                    // command; a null option or any other text re-prompts.
                    if (contetxt == null)
                    {
                        if (input.Option == null)
                        {
                            continue;
                        }
                        else if (string.IsNullOrWhiteSpace(input.Option))
                        {
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    if (contetxt is LcElement element)
                    {
                        var layer = element.GetLayerValue();
                        if (layer != null)
                        {
                            // The active layer cannot be turned off directly, so the user is asked
                            // to confirm a switch first.
                            if (layer == docRt.Document.ActiveLayer)
                            {
                                await HandleCurrentLayer(currMethod.Steps[1].Options, layer);
                            }
                            else
                            {
                                TurnOffLayer(layer);
                            }
                        }
                    }
                }
            }
            // Runs on both break paths, so the action is ended whether the user cancels or presses
            // Enter.
            EndAction();
        }

        /// <summary>
        /// 当前层不能关闭，需要先切换为其他可用图层。
        /// </summary>
        private async System.Threading.Tasks.Task HandleCurrentLayer(string prompt, LcLayer currentLayer)
        {
            while (true)
            {
                var input = await CmdTextInputer.Execute(prompt);
                if (input == null || CmdTextInputer.isCancelled)
                {
                    return;
                }

                // Empty input counts as the default N. Any text other than Y, 是, N or 否 loops back
                // to the prompt; for example "x" asks again.
                var text = input.ValueX?.Trim().ToUpper();
                if (string.IsNullOrEmpty(text))
                {
                    text = "N";
                }

                if (text == "Y" || text == "是")
                {
                    // The switch must succeed before turning off, so the document never keeps an
                    // active layer that is off.
                    if (!TrySwitchCurrentLayer(currentLayer, out var newCurrentLayer))
                    {
                        commandCtrl.WriteInfo("没有可切换的图层，无法关闭当前图层。");
                        return;
                    }

                    commandCtrl.WriteInfo("当前图层已切换为 " + newCurrentLayer.Name);
                    TurnOffLayer(currentLayer);
                    return;
                }

                if (text == "N" || text == "否")
                {
                    return;
                }
            }
        }

        private bool TrySwitchCurrentLayer(LcLayer currentLayer, out LcLayer newCurrentLayer)
        {
            // Prefers layer "0" when it is not the layer being turned off and is neither off nor
            // frozen. Otherwise it takes the first other layer that is on and unfrozen; with none,
            // nothing changes.
            newCurrentLayer = docRt.Document.Layers
                .FirstOrDefault(x => x.Name == "0" && x != currentLayer && !x.IsOff && !x.IsFrozen);

            if (newCurrentLayer == null)
            {
                newCurrentLayer = docRt.Document.Layers
                    .FirstOrDefault(x => x != currentLayer && !x.IsOff && !x.IsFrozen);
            }

            if (newCurrentLayer == null)
            {
                return false;
            }

            docRt.Document.ActiveLayer = newCurrentLayer;
            // Both layers are refreshed because both change state: one stops being active and the
            // other becomes active.
            docRt.Document.RefreshLayers(currentLayer, newCurrentLayer);
            NotifyLayerUi("SetCurLayer");
            return true;
        }

        /// <summary>
        /// 设置图层关闭状态并刷新渲染。
        /// </summary>
        private void TurnOffLayer(LcLayer layer)
        {
            // A layer that is already off only gets a message; nothing is refreshed.
            if (layer.IsOff)
            {
                commandCtrl.WriteInfo("图层 " + layer.Name + " 已关闭。");
                return;
            }

            layer.IsOff = true;
            // The selection is cleared, presumably so that no selected elements remain on a layer
            // that is now hidden.
            docRt.Action.ClearSelects();
            docRt.Document.RefreshLayers(layer);
            NotifyLayerUi("IsOff");
            commandCtrl.WriteInfo("已关闭图层 " + layer.Name);
        }

        private void NotifyLayerUi(string changeType)
        {
            //通知打开着的图层面版更新
            if (LayerManageAction.LayerManage != null && !LayerManageAction.LayerManage.IsDisposed)
            {
                // The panel is reloaded only when it exists and has not been disposed.
                LayerManageAction.LayerManage.ReloadLayers(docEditor);
            }
        }
    }
}
