/*
 * Applies one of three modes to the selected elements by passing 1, 10 or 100 to each element's
 * SetIntEger. When nothing is preselected, it asks the user for elements. An option reply of 0, 1
 * or 2 sets the mode instead, with no elements chosen, so nothing is changed in that run. The mode
 * lives in a static field, so it carries over to later runs and other instances. A cancelled
 * prompt ends through Cancel and skips EndAction.
 */
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    class IntEgerAction : ViewPortRtAction
    {

        public LcDocument lcDocument;
        /// <summary>
        /// Shared by all instances and kept between runs. It starts at 0, which maps to
        /// SetIntEger(1). Values other than 0, 1 and 2 are never assigned here.
        /// </summary>
        public static int integer;

        private Vector2 firstPoint { get; set; }
     
    
        

        public IntEgerAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：IntEger");
            this.lcDocument = docRt.Document;
        }

        public async void ExecCreate(string[] args)
        {
            // 参数说明：[必须参数]必须参数可通过在命令行直接传入的，[可选参数]可在命令启动后，通过命令行输入传入的。

            this.currExcuteName = "IntEgerAction";
            StartAction();// 开始命令

            List<LcElement> elements = this.docRt.Action.SelectedElements;//[必须参数]传入的待测试元素列表

            int elementsCount = lcDocument.ModelSpace.Elements.Count;
            // The prompt is shown only when the selection is empty. A preselection is used as it
            // is.
            if (elements.Count == 0)
            {
                //外部参数输入
                var  msg = $"选择需要规整的元素<规整模式>{integer}:";
                var inputer = new ElementSetInputer(docEditor);//元素选择输入器
                var inputResult = await inputer.Execute(msg);
                if (inputer.isCancelled)//需要对取消选择做处理
                {
                    Cancel();
                    return;
                }
                // An empty result counts as an option reply. A bare Enter leaves Option null and
                // keeps the previous mode.
                if (inputResult.ValueX == null  || (inputResult.ValueX as List<LcElement>).Count==0)
                {
                    // 根据输入结果类型不同做不同处理
                    if (inputResult.Option != null )
                    {
                        if(inputResult.Option == "0")
                        {
                            integer = 0;
                        }else if (inputResult.Option == "1")
                        {
                            integer = 1;
                        }else if(inputResult.Option.ToUpper() == "2")
                        {
                            integer = 2;
                        }
                        // “回车”输入单个回车时，使用之前选择的数据，inputResult.Option就是null
                    }
                }
                else
                {
                    // Picked elements are appended to the selected-element list, skipping any
                    // already in it.
                    foreach (LcElement e in inputResult.ValueX as List<LcElement>)
                    {
                        if (!elements.Contains(e))
                        {
                            elements.Add(e);
                        }
                    }
                }
                inputer = null;
            }

            // 参数判断并赋值
            foreach (LcElement element in elements)
            {
                // Mode 1, for example, calls SetIntEger(10) on every element.
                if (integer == 0)
                {
                   element.SetIntEger(1);
                }else if (integer == 1)
                {
                    element.SetIntEger(10);
                }else if (integer == 2)
                {
                    element.SetIntEger(100);
                }
            }
             EndAction();
        }


       

        /// <summary>
        /// The pattern needs one or more ASCII digits and nothing else. "12" matches, while "",
        /// "-1" and "1.5" do not.
        /// </summary>
        public static bool IsNumeric(string input)
        {
            string pattern = "^[0-9]+$";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(input);
        }
    }
   

}
