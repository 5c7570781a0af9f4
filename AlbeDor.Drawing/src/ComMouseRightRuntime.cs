/*
 * Builds and shows a right-click menu for the current selection of an editor's document, choosing
 * tab items by editor type, selection count and viewport edit state. One menu control is created
 * by the UI system on the first call and then kept, so each showing clears and refills its items,
 * and its close event is passed on through ClosedAction. In drawing editors, a pair of one
 * component instance and one view reference gets a combined menu, a selection of one type gets
 * that element action's tab, and an empty selection gets basic and block commands. In 3D editors,
 * a selection of one type of 3D element gets the tab its 3D action supplies. ShowControl returns
 * false whenever the menu is not shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// 鼠标右键菜单功能
    /// </summary>
    public class ComMouseRightRuntime
    {
        public static EventHandler SolidEditHandler { get; set; }

        #region 基础变量
        /// <summary>
        /// Both the document runtime and the editor are fixed at construction.
        /// </summary>
        public readonly DocumentRuntime DocRt;
        public readonly IDocumentEditor DocEditor;
        /// <summary>
        /// ShowControl creates a control only while this is null, so a control assigned from
        /// outside is reused as is, and this class attaches no close handler to it.
        /// </summary>
        public IComMouseRightSelControl Control { get; set; }
        /// <summary>
        /// Invoked through Control_CloseControl when the menu control closes; left null, closing
        /// does nothing further.
        /// </summary>
        public Action ClosedAction { get; set; }
        #endregion
        /// <summary>
        /// docEditor is dereferenced at once to read DocRt, so passing null throws here rather than
        /// at the first showing.
        /// </summary>
        public ComMouseRightRuntime(IDocumentEditor docEditor)
        {
            this.DocEditor = docEditor;
            this.DocRt = docEditor.DocRt;
        }

        /// <summary>
        /// 显示右键菜单
        /// </summary>
        public bool ShowControl(Point point, Point scrPoint, IContainer components)
        {
            // The menu control is created once and reused; its items are cleared before each
            // showing.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.CreateMouseRightSelControl(components);
                // The close handler is subscribed only when the control is created, so repeated
                // showings do not stack handlers on the same control.
                Control.CloseControl += Control_CloseControl;
            }

            if (Control != null)
            {
                Control.ClearTabMenuItems();
                // This cast requires a DrawingEditRuntime; other editor kinds give a null viewport
                // here.
                var VpRt = (this.DocEditor as DrawingEditRuntime)?.ActiveViewportRt;
                // The selection is read once per showing; ele is its first element, or null when
                // nothing is selected, and serves as the reference type for the same-type checks
                // below.
                var selectEles = this.DocRt.Action.SelectedElements;
                var ele = selectEles.FirstOrDefault();

                if (DocEditor.EditorType == EditorType.Drawing)
                {
                    // The else branch below runs only for an empty selection.
                    if (selectEles.Count >= 1)
                    {
                        // A pair of one component instance and one view reference, with the
                        // viewport idle, gets the view-reference menu plus the in-place edit
                        // buttons. If the action lacks that menu interface, the menu is still
                        // shown with no items added.
                        if (selectEles.Count == 2)
                        {
                            // With exactly two elements, the first component instance and the
                            // first view reference found are the ones used.
                            var comPar = selectEles.OfType<IComponentInstance>().FirstOrDefault();
                            if (comPar != null)
                            {
                                var vr = selectEles.OfType<LcViewRef>().FirstOrDefault();
                                // In block or reference editing this branch is skipped, and the
                                // pair goes on to the same-type loop, which returns false if the
                                // two Type values differ.
                                if (vr != null && VpRt.EditStatus == ViewportEditStatus.None)
                                {
                                    var parent = comPar as LcElement;
                                    // The instance's action is cast with as and used straight
                                    // away, so it must be an ElementAction; the editor is set on
                                    // it before the menu interface is tested.
                                    var par1 = parent.RtAction as ElementAction;
                                    par1.SetDocEditor(DocEditor);
                                    if (par1 is IViewRefDrawingTabMenu tabMenu1)
                                    {
                                        var pos = this.DocEditor as DrawingEditRuntime;
                                        // The right-click screen point is converted to world
                                        // coordinates for placing in-place edit buttons.
                                        var point1 = pos.ActiveViewportRt.ConvertScrToWcs(new Vector2(scrPoint.X, scrPoint.Y));
                                        // The view reference supplies the base tab item, and the
                                        // instance's action adds button groups built from the view
                                        // reference, the world point and the instance.
                                        var fatabItem = (vr.RtAction as IElementDrawingTabMenu).GetTabItem(vr);
                                        var result = tabMenu1.GetViewEditTabButtons(vr, point1, parent);
                                        //等位编辑按钮找到了
                                        fatabItem.ButtonGroups.AddRange(result);

                                        Control.AddTabMenuItems(fatabItem, DocRt);
                                    }
                                    // The menu is placed at point, while scrPoint was used only
                                    // for the viewport conversion.
                                    Control.ShowByP(point);
                                    return true;
                                }    
                            }
                        }
                      
                        // Any mix of element types shows no menu at all and returns false.
                        for (int i = 1; i < selectEles.Count; i++)
                        {
                            // With three elements where the first two share a type and the third
                            // differs, the loop returns false at i = 2; the control's items have
                            // already been cleared by then, and the menu is not shown.
                            if (selectEles[i].Type != ele.Type)
                                return false;
                        }
                     
                        if (ele != null)
                        {
                            // The element's action must implement IElementDrawingTabMenu, or the
                            // cast yields null.
                            var tabItem = (ele.RtAction as IElementDrawingTabMenu).GetTabItem(ele);
                            // The tab item is built from the first element alone, since every
                            // selected element has its type.
                            Control.AddTabMenuItems(tabItem, DocRt);
                        }
                    }
                 else
                    {
                        // 基础操作
                        Control.AddTabMenuItems(BasicTabItem(), DocRt);
                        // With nothing selected, the basic menu and block rename are always shown;
                        // block-edit and ref-edit extras are added only in those viewport states.
                        var tabItemRename = new TabItem()
                        {
                            Name = "RenameBlock",
                            Text = "块操作",
                            ButtonGroups = new List<TabButtonGroup>
                            {
                                new TabButtonGroup()
                                {
                                    Buttons = new List<TabButton>
                                    {
                                         new TabButton()
                                         {
                                             Name = "RenameBlock", IsCommand = true, CommandName = "renameblock", Text = "块改名"
                                         }
                                    },
                                }
                            }
                        };
                        Control.AddTabMenuItems(tabItemRename, DocRt);
                        // Both status checks compare one value, so at most one of the block-edit
                        // and ref-edit tabs is added.
                        if (VpRt.EditStatus == ViewportEditStatus.BEditing)
                        {
                            var tabItem1 = new TabItem()
                            {
                                Name = "BlockEdit",
                                Text = "块编辑操作",
                                ButtonGroups = new List<TabButtonGroup>
                                {
                                    new TabButtonGroup()
                                    {
                                        Buttons = new List<TabButton>
                                        {
                                             new TabButton()
                                             {
                                                 // Unlike the rename button, the block-edit and
                                                 // ref-edit buttons set no CommandName.
                                                 Name = "BCLOSE", IsCommand = true, Text = "关闭编辑器"
                                             }
                                        },
                                    }
                                }
                            };
                            Control.AddTabMenuItems(tabItem1, DocRt);
                        }

                        if (VpRt.EditStatus == ViewportEditStatus.RefEditing) //参照编辑操作菜单
                        {
                            var tabItem2 = new TabItem()
                            {
                                Name = "RefEdit",
                                Text = "在位编辑",
                                ButtonGroups = new List<TabButtonGroup>
                                {
                                    new TabButtonGroup()
                                    {
                                        Buttons = new List<TabButton>
                                        {
                                             new TabButton()
                                             {
                                                 Name = "REFCLOSE_SAVE", IsCommand = true, Text = "保存参照修改"
                                             },
                                             new TabButton()
                                             {
                                                 Name = "REFCLOSE_UNSAVE", IsCommand = true, Text = "放弃参照修改"
                                             },
                                        },
                                    }
                                }
                            };
                            Control.AddTabMenuItems(tabItem2, DocRt);
                        }

                    
                    }
                }
        
                else
                {
                    // Editors of any other type skip this block and reach ShowByP with the
                    // cleared, empty item list.
                    if (DocEditor.EditorType == EditorType.TopoSolid3d ||
                          DocEditor.EditorType == EditorType.Model3d)
                     {
                        // As in drawing mode, selections of mixed types show no menu.
                        for (int i = 1; i < selectEles.Count; i++)
                            {
                                if (selectEles[i].Type != ele.Type)
                                    return false;
                            }
                         
                            // An empty selection leaves ele null, so this pattern fails and no
                            // items are added; only selections whose first element is an
                            // IElement3d add a tab.
                            if (ele is IElement3d element3d)
                            {
                                // SetEle3dActionDocEditor returns the action so GetTabItem can be
                                // chained, which sets the editor before the tab is built; the 3D
                                // action must implement IElement3dAction.
                                var tabMenu = (element3d.Rt3DAction as IElement3dAction).SetEle3dActionDocEditor(DocEditor).GetTabItem((element3d));
                            // A null tab item is skipped here, whereas the drawing path adds
                            // whatever GetTabItem returns.
                            if (tabMenu != null)
                            {
                                Control.AddTabMenuItems(tabMenu, DocRt);
                            }
                        }            
                    }       
                }
                // The menu is shown even when no items were added, for example with other editor
                // types.
                Control.ShowByP(point);
                return true;
            }
            // Reached only when the UI system gave no control.
            return false;
        }

        /// <summary>
        /// A new TabItem with new lists is built on each call, so menus from earlier showings share
        /// no item objects with this one; it holds one group of three command buttons.
        /// </summary>
        private static TabItem BasicTabItem()
        {
            return new TabItem()
            {
                Name = "BasicOperation",
                Text = "基础操作",
                ButtonGroups = new List<TabButtonGroup>()
                {
                    new TabButtonGroup()
                    {
                        Buttons = new List<TabButton>()
                        {
                            new TabButton()
                            {
                                Name = "QuickSelect",
                                IsCommand = true,
                                Text = "快速选择(Q)"
                            },
                            new TabButton()
                            {
                                Name = "QuickCalculator",
                                IsCommand = true,
                                Text = "快速计算器"
                            },
                            new TabButton()
                            {
                                Name = "Find",
                                IsCommand = true,
                                Text = "查找(F)"
                            }
                        },
                    }
                }
            };
        }

        /// <summary>
        /// Forwards the control's close event to the owner's callback, if any is set.
        /// </summary>
        private void Control_CloseControl()
        {
            this.ClosedAction?.Invoke();
        }
    }
}
