/*
 * Implements in-place editing commands on a viewport: reference editing (RefEdit, RefSet,
 * RefClose) and block editing (BEdit, BClose). The commands read and change vportRt.EditStatus,
 * and while an edit is open they fetch the ViewportEditingObject back from
 * vportRt.ActiveElementSet. An edit is opened through RefEditElement or a BEdit overload, and both
 * end in the editing object's EnterEdit. RefSet and RefClose act only after RefEdit has set the
 * RefEditing status, and BClose acts only after BEdit has set BEditing. Both close commands go
 * through ExitEdit, which either validates and saves the changes or discards them.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class ViewPortEditAction : ViewPortRtAction
    {
		public ViewPortEditAction(IDocumentEditor docEditor) : base(docEditor)
		{
		}

		/// <summary>
		/// 外部参照编辑
		/// REFEDIT (https://help.autodesk.com/view/ACD/2022/CHS/?guid=GUID-6F0E80A0-F35D-446A-B76A-EB2FBD47FCA3)
		/// </summary>
		/// <param name="args"></param>
		public async void RefEdit(string[] args)
        {
            var editStatus = vportRt.EditStatus;
            var parentEditStatus = vportRt.ParentEditStatus;

            // While an edit is already open, one nested level is allowed. This needs the parent
            // status to be None and exactly one selected component instance. Any other case is
            // refused. If entering that instance fails, control falls through and the same single
            // selection is tried again below before the user is prompted.
            if (editStatus != ViewportEditStatus.None)//嵌套编辑
            {
				if (parentEditStatus == ViewportEditStatus.None && this.docRt.Action.SelectedElements.Count == 1 && this.docRt.Action.SelectedElements[0] is IComponentInstance)
                {
                    var element = this.docRt.Action.SelectedElements[0];
                    if (this.RefEditElement(element))
                    {
                        return;
                    }
				}
                else
                {
                    commandCtrl.WriteInfo("已经处于编辑中. 不允许使用该命令");
                    return;
                }
			}

            // A single preselected element is tried first. The pick prompt is shown only when
            // there is no such element or it cannot be entered.
            if (this.docRt.Action.SelectedElements.Count == 1)
            {
                var editEle = this.docRt.Action.SelectedElements[0];
                if (this.RefEditElement(editEle))
                {
                    return;
                }
            }

            // The loop repeats until an element is entered or the prompt is cancelled. A null pick
            // reports that nothing was found and asks again.
            while(true)
            {
				var elementInputer = new ElementInputerOnce(this.docEditor);
				InputResult inputResult = await elementInputer.Execute("选择参照");
				if (inputResult.IsCancelled)
					return;

				if (inputResult.ValueX == null)
				{
					commandCtrl.WriteInfo("未找到参照");
                    continue;
				}

                // A value that is not an LcElement becomes null here. RefEditElement then reports
                // that it cannot edit it and returns false, so the loop prompts again.
                var editEle = inputResult.ValueX as LcElement;
                if (this.RefEditElement(editEle))
                    break;
			}
		}
		public async void RefClose(string[] args)
        {
            // Saving is the default. With an argument, only "UNSAVE", in any case, turns saving
            // off, and any other word keeps it on.
            bool needSave = true;
            if (args.Length > 0)
            {
                needSave = !args[0].Equals("UNSAVE", StringComparison.CurrentCultureIgnoreCase);
            }
            else
            {
                while (true)
                {
                    //放弃修改(DISCARD) 保存修改(SAVE) <SAVE>:
                    var inputer = new CmdTextInputer(docEditor);
                    // A null result aborts the command without closing the edit. Empty input takes
                    // the default S. The keywords are compared case-sensitively, so "s" is
                    // reported as invalid.
                    var inputResult = await inputer.Execute("[保存修改(S) 放弃修改(D)] <保存修改>:");
                    if (inputResult == null)
                        return;
                    if (inputResult.ValueX.Equals("S") || inputResult.ValueX.Equals(""))
                    {
						needSave = true;
                        break;
                    }
                    else if (inputResult.ValueX.Equals("D"))
                    {
						needSave = false;
						break;
					}
                    else
                    {
						commandCtrl.WriteInfo("无效的选项关键字");
                    }
				}
            }

            // When ExitEdit fails validation, the edit stays open and the status is unchanged.
            // After a successful exit, the status is reset to None only if the active set is no
            // longer an editing object. If an outer edit is still active, this code leaves the
            // status as it is.
            if (vportRt.EditStatus == ViewportEditStatus.RefEditing)
            {
                var editObj = vportRt.ActiveElementSet as ViewportEditingObject;

                if (editObj != null && ExitEdit(editObj, needSave))
                {
                    //回退一级编辑
                    if (vportRt.ActiveElementSet is not ViewportEditingObject)
                    {
                        vportRt.EditStatus = ViewportEditStatus.None;
                    }
                }
            }
            else
            {
                commandCtrl.WriteInfo("没有处于参照编辑状态.");
            }
        }

        /// <summary>
        /// 添加或删除参照编辑时要包含或删除的对象
        /// </summary>
        /// <param name="args"></param>
        public async void RefSet(string[] args)
        {
            if (this.vportRt.EditStatus != ViewportEditStatus.RefEditing)
            {
                this.commandCtrl.WriteInfo("** 不允许使用该命令，除非参照已用 REFEDIT 命令提取 **");
                return;
            }

            // Every path after StartAction ends in either Cancel or EndAction, so the action
            // started here is always closed.
            this.currExcuteName = "RefSet";
            this.StartAction();

            string operate = null;
            if (args.Length > 0)
            {
                operate = args[0];
            }
            else
            {
                while (true)
                {
                    //RefSet 输入选项 [添加(A) 删除(R)] <添加>:
                    var inputer = new CmdTextInputer(this.docEditor);
                    var inputResult = await inputer.Execute("REFSET 输入选项 [添加(A) 删除(R)] <添加>:");
                    if (inputResult == null)
                    {
                        this.Cancel();
                        return;
                    }
                    // Empty input defaults to adding, as the prompt shows. The keywords are
                    // compared case-sensitively.
                    if (inputResult.ValueX.Equals("A") || inputResult.ValueX.Equals(""))
                    {
                        operate = "A";
                        break;
                    }
                    else if (inputResult.ValueX.Equals("R"))
                    {
                        operate = "R";
                        break;
                    }
                    else
                    {
                        commandCtrl.WriteInfo("无效的选项关键字");
                    }
                }
            }

            // Picks from every prompt round collect here. They are applied to the editing object
            // only once, when the inputer returns an empty-string Option to finish.
            var inputElements = new List<LcElement>();
            if (operate.Equals("A"))
            {
                //选择对象: 选择对象: 找到 2 个，总计 7 个
                while (true)
                {
                    var eleSetInputer = new DeActiveElementSetInputer(this.docEditor);
                    var inputResult = await eleSetInputer.Execute("选择对象:");

                    if (inputResult.IsCancelled)
                    {
                        this.Cancel();
                        return;
                    }

                    // If the active set is not an editing object when the selection is finished,
                    // nothing is applied, but the action still ends through EndAction.
                    if (inputResult.Option != null && inputResult.Option.Equals(""))
                    {
                        var editObj = vportRt.ActiveElementSet as ViewportEditingObject;
                        if (editObj != null)
                        {
                            AddEdit(editObj, inputElements);
                        }
                        break;
                    }
                    else
                    {
                        var eles = inputResult.ValueX as List<LcElement>;
                        // On the add path, duplicates are kept. Picking 2 elements and then 5 that
                        // share one with the first pick reports a total of 7.
                        inputElements.AddRange(eles);

                        this.commandCtrl.WriteInfo($"选择对象: 找到{eles.Count}个，总计{inputElements.Count}个");
                    }
                }
            }
            else
            {
                while (true)
                {
                    var eleSetInputer = new ElementSetInputer(this.docEditor);
                    var inputResult = await eleSetInputer.Execute("选择对象:");

                    if (inputResult.IsCancelled)
                    {
                        this.Cancel();
                        return;
                    }

                    if (inputResult.Option != null && inputResult.Option.Equals(""))
                    {
                        var editObj = vportRt.ActiveElementSet as ViewportEditingObject;
                        if (editObj != null)
                        {
                            RemoveEdit(editObj, inputElements);
                        }
                        break;
                    }
                    else
                    {
                        var eles = inputResult.ValueX as List<LcElement>;
                        // On the remove path, duplicates are skipped. The same two picks of 2 and
                        // 5 with one overlap report a total of 6.
                        foreach (var ele in eles)
                        {
                            if (!inputElements.Contains(ele))
                            {
                                inputElements.Add(ele);
                            }
                        }

                        this.commandCtrl.WriteInfo($"选择对象: 找到{eles.Count}个，总计{inputElements.Count}个");
                    }
                }
            }

            this.EndAction();
            this.docRt.Action.ClearSelects();
        }

        /// <summary>
        /// 打开块编辑器
        /// </summary>
        public void BEdit(string[] args)
        {
            // Block editing cannot be opened while any edit is active, so it never nests.
            if (vportRt.EditStatus != ViewportEditStatus.None)
            {
                commandCtrl.WriteInfo("已经处于编辑中. 不允许使用该命令");
                return;
            }

            if (this.docRt.Action.SelectedElements.Count == 1 && this.docRt.Action.SelectedElements[0] is LcContainerRef containerRef)
            {
                // Only a single selected LcContainerRef qualifies. Its Container, not the
                // reference itself, is what gets wrapped for editing.
                var editObj = new ContainerEditingObject(this.vportRt, containerRef.Container);
                this.BEdit(editObj);
            }
            else
            {
                commandCtrl.WriteInfo("只能点选元素进行块编辑.");
            }
        }
        
        public void BEdit(ViewportEditingObject editObj)
		{
			// The status is set on the editing object before it enters the edit, so EnterEdit
			// already sees BEditing.
			editObj.EditStatus = ViewportEditStatus.BEditing;
			EnterEdit(editObj);
		}

        /// <summary>
        /// 关闭块编辑器
        /// </summary>
        public void BClose(string[] args)
        {
            bool needSave = true;
            if (args.Length > 0)
            {
                needSave = !args[0].Equals("UNSAVE", StringComparison.CurrentCultureIgnoreCase);
            }
			else
            {
                // With no argument, a Yes in the message box saves and any other answer discards.
                needSave = AppRuntime.UISystem.ShowMessageBox("是否保存所做修改",
                      "块 - 未保存更改", LcMessageBoxButtons.YesNo, LcMessageBoxIcon.Warning) == LcDialogResult.Yes;
            }
            if (vportRt.EditStatus == ViewportEditStatus.BEditing)
            {
                var editObj = vportRt.ActiveElementSet as ViewportEditingObject;
                if (editObj != null)
                {
                    // The result is ignored, so a failed validation leaves the block editor open.
                    // Unlike RefClose, this code does not reset the viewport status.
                    ExitEdit(editObj, needSave);
                }
                else
                {
					// The status says BEditing but there is no editing object, so the viewport is
					// forced back to a plain state with model space active.
					vportRt.EditStatus = ViewportEditStatus.None;
					vportRt.ActiveElementSet = this.vportRt.DocEditor.DocRt.Document.ModelSpace;
					commandCtrl.WriteInfo("块编辑状态异常，退出.");
				}
            }
            else
            {
                commandCtrl.WriteInfo("没有处于块编辑状态.");
            }
        }

        private void EnterEdit(ViewportEditingObject editObj)
        {
            editObj.EnterEdit();
        }

        /// <summary>
        /// Returns true only when the edit was left. In the save path, CheckExit runs first. If it
        /// fails, its message is shown and false is returned before anything is accepted or exited.
        /// The discard path always succeeds. In both paths the changes are committed or dropped
        /// before ExiteEdit is called.
        /// </summary>
        private bool ExitEdit(ViewportEditingObject editObj, bool needSave)
        {
            if (needSave)
            {
                //退出编辑前数据有效性验证
                if (editObj.CheckExit(out string errorMsg))
                {
                    editObj.AcceptChange();
                    editObj.ExiteEdit();
                    this.vportRt.CommandCtrl.WriteInfo("退出编辑.");
                    return true;
                }
                else
                {
                    AppRuntime.UISystem.ShowMessageBox(errorMsg, "无法退出编辑", LcMessageBoxButtons.OK, LcMessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                editObj.DiscardChange();
                editObj.ExiteEdit();
                this.vportRt.CommandCtrl.WriteInfo("退出编辑.");
                return true;
            }
        }

		/// <summary>
		/// 参照编辑添加对象
		/// </summary>
		/// <param name="editObj"></param>
		/// <param name="elements"></param>
		private void AddEdit(ViewportEditingObject editObj, List<LcElement> elements)
        {
            editObj.AddEdit(elements);
        }

        /// <summary>
        /// 参照编辑移除对象
        /// </summary>
        /// <param name="editObj"></param>
        /// <param name="elements"></param>
        private void RemoveEdit(ViewportEditingObject editObj, List<LcElement> elements)
        {
            editObj.RemoveEdit(elements);
        }

        /// <summary>
        /// Returns true only when an editing object was created and entered. Container references
        /// get the RefEditing status here. Component instances are entered without this method
        /// setting a status. Any other element type is reported and rejected.
        /// </summary>
        private bool RefEditElement(LcElement ele)
        {
            var entered = false;

			if (ele is LcContainerRef containerRef)
			{
				var action = containerRef.RtAction as ContainerRefAction;
				// The editor is bound to the element's action before that action is asked to build
				// the editing object.
				action.SetDocEditor(this.docEditor);
				var editObj = action.GetRefEditObj(containerRef);
                if (editObj != null)
                {
					editObj.TargetMatrix.GetScale(out var sx, out var sy);
					// The absolute scale factors must be exactly equal. A scale of (2, -2) passes,
					// while (2, 3) is rejected before any status is changed.
					if (Math.Abs(sx) != Math.Abs(sy))
					{
						this.commandCtrl.WriteInfo("无法 REFEDIT 非统一比例缩放的块.");
						return entered;
					}
					editObj.EditStatus = ViewportEditStatus.RefEditing;
					EnterEdit(editObj);
					entered = true;
				}
			}
			else if (ele is IComponentInstance iComInst)
			{
                var action = ele.RtAction as ComponentInstance2dAction;
				action.SetDocEditor(this.docEditor);
				var editObj = action.GetInstanceEditObj(iComInst);
				if (editObj != null)
				{
					EnterEdit(editObj);
					entered = true;
				}
			}
            else
            {
				commandCtrl.WriteInfo("只能点选容器或组件实例进行在位编辑.");
			}
            return entered;
		}
	}
}
