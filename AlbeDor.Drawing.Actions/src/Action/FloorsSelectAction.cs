/*
 * Extends the current selection to matching elements on other floors. For each selected element,
 * it first finds the drawing whose element keys contain that element's Id. It then scans the other
 * drawings listed in the viewport's FloorEditIds and tests each of their elements with
 * EqualElement, using the offset between the two drawings' base points. Matches are added to the
 * selection. StartAction and EndAction bracket the work.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions.Action {
    public class FloorsSelectAction : ViewPortRtAction {
        public LcDocument lcDocument;
        public bool isSelectedElement = false;
        public int elementCount = 0;
        public HashSet<string> AllElementTypes => eleType_Features.Keys.ToHashSet();
        public HashSet<string> elementTypes = new HashSet<string>();
        Dictionary<string, List<string>> eleType_Features = new Dictionary<string, List<string>>();
        Dictionary<string, List<PropertyObserver>> eleType_Properties = new Dictionary<string, List<PropertyObserver>>();

        public FloorsSelectAction(IDocumentEditor docEditor) : base(docEditor) {
            lcDocument = docRt.Document;
        }
        public async void ExecCreate(string[] args) {
            currExcuteName = "FloorsSelect";
            StartAction();
            List<LcElement> lcElements = this.docRt.Action.SelectedElements;
            Dictionary<LcElement, LcDrawing> keyValuePairs = new Dictionary<LcElement, LcDrawing>();
            isSelectedElement = true;
            elementCount = lcDocument.ModelSpace.Elements.Count;
            // With an empty selection, the pool becomes all model-space elements and
            // isSelectedElement is cleared. All matching lives in the else branch, so nothing new
            // gets selected.
            if(lcElements.Count == 0) {
                lcElements = lcDocument.ModelSpace.Elements.ToList();
                isSelectedElement = false;
            }
            else
            {
                //当前被选中元素，是否在其他楼层存在
                //目前只查找，按Id查询
                foreach (LcBuilding building in lcDocument.Buildings) {
                    foreach (LcDrawing drawing in building.Drawings)
                    {
                        foreach (var item in lcElements)
                        {
                            //是否为查询不同楼层，但是是同一个元素
                            if (drawing.Elements.Where(x => x.Key.ToString() == item.Id.ToString()).Count() > 0) {
                                keyValuePairs.Add(item,drawing);
                            }
                         }

                    }

                }

                //再根据相同的几何数据查询

                //根据得到的每一个元素和楼层id，根据其他楼层的楼层高度，通过计算偏移和判断是否相同元,
                //查询是否在其他楼层是相同的元对象
                List<LcElement> newlcElements = new List<LcElement>();
                foreach (var item in keyValuePairs) {
                    foreach (LcBuilding building in lcDocument.Buildings) {
                        foreach (LcDrawing drawing in building.Drawings)
                        {
                            // The source drawing is skipped, and only drawings present in
                            // FloorEditIds are searched.
                            if (item.Value != drawing && vportRt.FloorEditIds.Contains(drawing)) {
                                Vector2 basePop1 = drawing.BuildingBasePoint.Point;
                                foreach (var item1 in drawing.Elements)
                                {
                                    Vector2 basePop2 = item.Value.BuildingBasePoint.Point;
                                    // The offset is the target base point minus the source base
                                    // point. For example, a source base of (0,0) and a target base
                                    // of (0,3000) give (0,3000), which EqualElement receives with
                                    // the selected element.
                                    if (item1.Value.EqualElement(item.Key, basePop1 - basePop2))
                                    {
                                        // Elements already in the selection are skipped. The same
                                        // element can still be added more than once if it matches
                                        // several selected items.
                                        if (!lcElements.Contains(item1.Value)) {
                                            newlcElements.Add(item1.Value);
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }
                }

                // Only the newly found matches are passed to SelectElements, not the original
                // selection.
                this.docRt.Action.SelectElements(DocEditor, newlcElements);
            }

            EndAction();
        }
    }
}
