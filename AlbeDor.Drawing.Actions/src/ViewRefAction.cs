/*
 * Registers one shared instance as the element action for view references. It builds on the
 * block-reference action and adds two command buttons to the tab menu. It also adds ctrl-click
 * selection, which traces a hit inside a referenced view back to the model-space element it shows.
 * Both drawing overloads hand their work unchanged to the base action.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class ViewRefAction : BlockRefAction, IElementDrawingTabMenu
    {
		internal static void Initilize()
		{
			ElementActions.ViewRef = new ViewRefAction();
			LcDocument.ElementActions.Add(BuiltinElementType.ViewRef, ElementActions.ViewRef);
		}

		public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            base.Draw(canvas, element, matrix);
        }
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            base.Draw(canvas, element, offset);
        }

        public override void CtrlHitSelect(LcElement hitEle, Vector2 hitPoint, Polygon2d hitPoly)
        {
            //获取哪个视图的图元被框选
            var ref1 = hitEle as LcViewRef;

            // When the hit point lies in no view region, nothing is selected.
            var hitViewEle = ref1.HitViewEleRegion(hitPoint);
            if(hitViewEle != null)
            {
                IElementSet space = docEditor.DocRt.Document.ModelSpace;
                LcElement finalEle = null;
                // Ids from index 2 onward are resolved one level at a time, starting in model
                // space. Each id is looked up in the current space. A container reference then
                // moves the search into its Container, and any other element set moves it into
                // itself. The walk stops at the first id that is not found. For a path [p, q, x,
                // y] where x is a container reference in model space, y is looked up in x's
                // container and y is selected.
                for (int i = 2; i < hitViewEle.ElePath.Count; i++)
                {
                    var eleID = hitViewEle.ElePath[i];
                    if (!space.Elements.Contains(eleID))
                        break;

                    var ele1 = space.Elements[eleID];
                    finalEle = ele1;
                    if(ele1 is IElementContainerRef containerRef)
                        space = containerRef.Container;
                    else if(ele1 is IElementSet es)
                        space = es;
                }

                // No element is selected when the path has fewer than three ids or when its id at
                // index 2 is not in model space.
                if(finalEle != null)
                    docRt.Action.SelectElements(docEditor,new List<LcElement> { finalEle });
            }
        }

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            // The base groups are kept, and one group with two command buttons is appended after
            // them.
            var groups = base.GetTabButtonGroups();
            var blockTabButton = new TabButtonGroup
            {
                Buttons = new List<TabButton>
                {
                    new TabButton
                    {
                        Name = "GenerateSelectedView",
                        Text = "生成视图",
                        IsCommand = true
                    },
                    new TabButton
                    {
                        Name = "ViewToSec",
                        Text = "定位剖切或索引符号",
                        IsCommand = true
                    }
                }
            };
            groups.Add(blockTabButton);
            return groups;
        }
    }
}
