/*
 * Runs a find-and-replace over text elements, driven from a dialog. ExecCreate creates the
 * "FindWindow" dialog, passing this action as its argument, and shows it. ExecFind chooses a pool
 * of elements from the window's location index and keeps each LcText whose text equals the search
 * string. It returns one display row per match and fills FindResultLcElements in the same order.
 * HighLightSelectElement and ChnageSelectElementContent address results by row index, so they rely
 * on that ordering until the next ExecFind.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using ThreadTask = System.Threading.Tasks.Task;

namespace AlbeDor.Drawing.Actions.Action
{
    public class FindAction : LcAction
    {

        protected DocumentRuntime docRt;
        public LcDocument lcDocument;
        public ViewportRuntime vportRt;
        protected IDocumentEditor docEditor;
        IFindWindow findWindow;
        ///<summary>提示输入一个点</summary>
        PointInputer PointInputer { get; set; }


        ElementSetInputer ElementSetInputer { get; set; }
        public List<LcElement> FindLcElements { get; set; } = new List<LcElement>();


        public List<LcElement> InputerElements { get; set; } = new List<LcElement>();

        public List<LcElement> FindResultLcElements { get; set; } = new List<LcElement>();

        public int FindMatches { get; set; }

        public int ChangedNumber { get; set; }


        public FindAction(IDocumentEditor docEditor) : base(docEditor)
        {
            docRt = docEditor.DocRt;
            // The editor must be a DrawingEditRuntime, or the cast yields null and reading
            // ActiveViewportRt throws. The viewport is captured once, here.
            vportRt = (docEditor as DrawingEditRuntime).ActiveViewportRt;
            lcDocument = docRt.Document;
            PointInputer = new PointInputer(docEditor);
            ElementSetInputer = new ElementSetInputer(docEditor);
        }


        public async void ExecCreate(string[] args)
        {
            //创建窗口
            findWindow = (IFindWindow)AppRuntime.UISystem.CreateWindow("FindWindow", new object[] { this });
            AppRuntime.UISystem.ShowDialog(findWindow);

        }


        //执行查找
        public List<List<string>> ExecFind()
        {
            
            List<List<string>> listData = new List<List<string>>();
            // Results and the match count are cleared on each search, so they reflect only the
            // latest query.
            FindResultLcElements.Clear();
            FindMatches = 0;
            // Indexes 0 and 1 both search every model-space element, and index 2 searches the
            // elements handed to the window. Any other index keeps FindLcElements from the
            // previous call.
            if (findWindow.FindLocationIndex == 0 || findWindow.FindLocationIndex == 1)
            {
                FindLcElements = docRt.Document.ModelSpace.Elements.ToList();

            }
            else if (findWindow.FindLocationIndex == 2)
            {
                FindLcElements = findWindow.InputerElements;
            }

            foreach (var item in FindLcElements)
            {
                List<string> dataSubList = new List<string>();

                if (item is LcText)
                {
                    LcText lcText = (LcText)item;
                    // Plain string equality is an exact, case-sensitive, whole-text comparison, so
                    // a text that merely contains the search string is not a match.
                    if (findWindow.CurrentFindText==lcText.TextString)
                    {
                        FindMatches += 1;

                        // Each row holds three columns: space, element kind and matched text. Row
                        // n corresponds to FindResultLcElements[n].
                        dataSubList.Add("模型");
                        dataSubList.Add("文字");
                        dataSubList.Add(lcText.TextString);
                        listData.Add(dataSubList);
                        FindResultLcElements.Add(item);
                    }

                }
            }

            return listData;
        }

        //弹窗成功后，点击选取对象
        public async void ExecOptionElements()
        {
            //创建一个选择集    
            var setResult = await ElementSetInputer.Execute("选择对象：");
            // The picked elements are also given to the window, so a later ExecFind with location
            // index 2 searches exactly this set.
            InputerElements = (List<LcElement>)setResult.ValueX;
            findWindow.InputerElements = InputerElements;
            // Makes the window visible once the pick has finished.
            findWindow.Visible = true;
        }

        //执行清空选中元素
        public void ClearSelectElements()
        {
            docRt.Action.ClearSelects();
        }


        //双击列表，选择元素
        public void HighLightSelectElement(int indexListIndex, bool isChangeZoomBox,bool isCreateAllElements)
        {
            //这样做满足要求，选中查找得到的元素，
            //如果是勾选文本查找时，那么就将这些元素成组选中处理
            
            if (isCreateAllElements)
            {
                // In this branch indexListIndex is ignored. Every result goes into a new group and
                // into the selection, so the zoom can use one combined bounding box.
                LcGroup lcGroup = lcDocument.CreateObject<LcGroup>();
                //直接添加查找得到的元素
                foreach (var item in FindResultLcElements.Clone())
                {
                    lcGroup.eleIds.Add(item.Id);
                    lcGroup.InsertElement(item);
                    docRt.Action.SelectedElements.Add(item);
                }

                // The group's box spans all results. For example, texts spanning x 0..10 and
                // 50..60 give a box from 0 to 60, which is passed to ResetZoom.
                Box2 box = lcGroup.BoundingBox;
                vportRt.ResetZoom(box);

            }
            else
            {
                //通过序号去执行选择对应的元素

                //以元素的包围盒作为查找区域
                Box2 box = FindResultLcElements[indexListIndex].BoundingBox;
                //以当前区域的大小缩放
                //或者不改变大小，中心居中
                if (isChangeZoomBox)
                {
                    // Only the zoom-to-box path adds the element to the selection. Centering on
                    // box.Center leaves the selection unchanged.
                    vportRt.ResetZoom(box);
                    docRt.Action.SelectedElements.Add(FindResultLcElements[indexListIndex]);
                }
                else
                {
                    vportRt.ResetZoom(box.Center);
                }
                
            }
        }


        //点击替换按钮触发
        public void ChnageSelectElementContent(int indexListIndex,bool isAllChange)
        {
            //执行全部替换
            if (isAllChange)
            {
                // Every found LcText is overwritten with the replacement text.
                // FindResultLcElements is not refreshed, so the dialog rows keep the old text
                // until ExecFind runs again.
                foreach (var item in FindResultLcElements)
                {
                    //对改变的内容进行赋值，即文本
                    if (item is LcText)
                    {
                        LcText lcText = (LcText)item;
                        //给替换的数据赋值
                        ChangedNumber += 1;
                        lcText.TextString = findWindow.CurrentReplaceText;


                    }
                }
            }

            else
            {
                //找到序号对应的内容
                //修改文本,对文本替换值
                for (int i = 0; i < FindResultLcElements.Count; i++)
                {
                    //找到要改变的数据
                    if (i == indexListIndex)
                    {
                        //对改变的内容进行赋值，即文本
                        if (FindResultLcElements[i] is LcText)
                        {
                            //将这个元素改变一下
                            LcText lcText = (LcText)FindResultLcElements[i];

                            // The loop acts only when i equals indexListIndex, so an index outside
                            // the list changes nothing instead of throwing.
                            ChangedNumber += 1;
                            lcText.TextString = findWindow.CurrentReplaceText;

                            break;
                        }
                    }

                }


            }

        }






    }
}
