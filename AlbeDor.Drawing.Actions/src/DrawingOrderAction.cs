using AlbeDor.Core;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 前置管理（DRAWINGORDER）：选中的对象移到当前空间元素序列的最后（前置，最后绘制）或最前（后置）。
    /// </summary>
    public class DrawingOrderAction : ViewPortRtAction
    {
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[] {
            new LcCreateMethod()
            {
                Name = "DWO",
                Description = "DRAWINGORDER",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){Name = "Step0", Options = "DRAWINGORDER 选择对象：" },
                    new LcCreateStep(){Name = "Step1", Options = "DRAWINGORDER 输入对象排序选项[前置(F) 后置(B)]<前置>：" },
                }
            }
        };

        private ElementSetInputer elementSetInputer;
        private CmdTextInputer cmdTextInputer;

        public DrawingOrderAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：DRAWINGORDER");
        }

        public async void ExecCreate(string[] args = null)
        {
            var curMethod = CreateMethods[0];
            elementSetInputer = new ElementSetInputer(docEditor);
            cmdTextInputer = new CmdTextInputer(docEditor);
            var elements = new List<LcElement>();

            StartAction();
            if (docRt.Action.SelectedElements.Count > 0)
            {
                elements.AddRange(docRt.Action.SelectedElements);
            }
            else
            {
                while (true)
                {
                    elementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                    var result = await elementSetInputer.Execute(curMethod.Steps[0].Options);
                    if (elementSetInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    var picked = result?.ValueX as List<LcElement>;
                    if (picked == null || picked.Count == 0)
                    {
                        if (result != null && (result.Option == " " || result.Option == ""))
                        {
                            break;
                        }
                        continue;
                    }
                    elements.AddRange(picked.Where(x => !elements.Contains(x)));
                }
            }
            if (elements.Count == 0)
            {
                EndAction();
                return;
            }

            bool toFront;
            while (true)
            {
                var input = await cmdTextInputer.Execute(curMethod.Steps[1].Options);
                if (input == null || cmdTextInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                var text = input.ValueX?.Trim().ToUpper();
                if (string.IsNullOrEmpty(text) || text == "F")
                {
                    toFront = true;
                    break;
                }
                if (text == "B")
                {
                    toFront = false;
                    break;
                }
                commandCtrl.WriteInfo("无效的选项");
            }

            var space = vportRt.ActiveElementSet;
            // The elements keep their relative order: to the back they are inserted from index 0
            // upward, to the front they are appended in turn.
            var ordered = elements.Where(e => space.Elements.Contains(e)).OrderBy(e => space.Elements.IndexOf(e)).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                space.RemoveElement(ordered[i]);
                if (toFront)
                {
                    space.InsertElement(ordered[i]);
                }
                else
                {
                    space.InsertElement(i, ordered[i]);
                }
            }
            EndAction();
        }
    }
}
