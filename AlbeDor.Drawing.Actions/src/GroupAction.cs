/*
 * Implements the group command for drawing elements: making a group from picked elements,
 * ungrouping, and editing a group by adding, removing or renaming members. The public Exec methods
 * are async and follow one pattern: StartCreating, read the selection or prompt with fresh
 * inputers, call a private helper, then EndCreating and clear the selection. A cancelled prompt
 * goes through Cancel, which also ends creation. The helpers move elements between the model space
 * and an LcGroup and keep the group's eleIds in step with its Elements. Drawing, transforms and
 * grips for a group are passed on to each member's own ElementAction, and grip dragging shares
 * state through fields set in SetDragGrip and read in DrawDragGrip.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.Core.Filters;

namespace AlbeDor.Drawing.Actions
{
    //https://help.autodesk.com/view/AUTOCAD/2024/CHS/?guid=GUID-91EA361C-267E-4019-BFA4-1713BFAD2E0D
    public class GroupAction : ElementAction
    {
        public static string CommandName;
        /// <summary>
        /// Prompt tables read by position: entries by (int)GroupActionName and steps by the
        /// GroupCreateSteps, GroupEditSteps and UngroupSteps values, so reordering entries or steps
        /// changes which prompt a command shows. The option letters in these strings (N, D, A, R,
        /// REN) are the values the Exec methods test for.
        /// </summary>
        public static LcCreateMethod[] CreateMethods =
        {
            new LcCreateMethod()
            {
                Name = "Create",
                Description = "创建组",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){Name = "Step0", Options = "选择对象或[名称(N) 说明(D)]:" },
                    new LcCreateStep(){Name ="Step1",Options = "输入编组名或[?]:"},
                    new LcCreateStep(){Name ="Step2",Options = "输入组说明:"},
                }
            },
            new LcCreateMethod()
            {
                Name = "Edit",
                Description = "编辑组",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){Name = "Step0", Options = "选择组或[名称(N)]:" },
                    new LcCreateStep(){Name ="Step1",Options = "输入编组名或[?]:"},
                    new LcCreateStep(){Name ="Step2",Options = "输入选项[添加对象(A) 删除对象(R) 重命名(REN)]:"},
                    new LcCreateStep(){Name ="Step3",Options = "输入组的新名称或[?]:"},
                    new LcCreateStep(){Name ="Step4",Options = "选择要添加的对象:"},
                    new LcCreateStep(){Name ="Step5",Options = "选择要删除的对象:"},
                    new LcCreateStep(){Name ="Step6",Options = "对象是多个组的成员[所有(A) 选择(S)]"},
                }
            },
            new LcCreateMethod()
            {
                Name = "Ungroup",
                Description = "解除组",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){Name = "Step0", Options = "选择组或[名称(N)]:" },
                    new LcCreateStep(){Name ="Step1",Options = "输入编组名或[?]:"},
                }
            },
            new LcCreateMethod()
            {
                Name = "Plckgroup",
                Description = "编辑组",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){Name = "Step0", Options = "进入组编辑状态(S)结束组编辑状态（E）" },
                }
            },
            new LcCreateMethod()
            {
                Name = "Changegroup",
                Description = "组内编辑移动",
                Steps = new LcCreateStep[] {
                    new LcCreateStep(){Name = "Step0", Options = "进入组内编辑状态(S)结束组内编辑状态（E）" },
                }
            }
        };
        /// <summary>
        /// Registers one shared GroupAction, built with the parameterless constructor, both as
        /// ElementActions.Group and in LcDocument.ElementActions under BuiltinElementType.Group, so
        /// group elements are drawn and gripped through this instance.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.Group = new GroupAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Group, ElementActions.Group);
        }
        #region 输入器
        /// <summary>
        /// Inputers are created anew for each prompt in the Exec methods; the property keeps the
        /// latest one so its isCancelled flag can be read after the await.
        /// </summary>
        private ElementInputerInGroup ElementInputerInGroup { get; set; }
        private ElementSetInputer ElementSetInputer { get; set; }
        private ElementInputerOnce ElementInputerOnce { get; set; }
        private CmdTextInputer CmdTextInputer { get; set; }
        #endregion

        #region  Ctor
        public GroupAction() : base()
        {

        }
        /// <summary>
        /// Constructor used when running a command; it echoes the command name to the command line.
        /// </summary>
        public GroupAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Group");
        }
        #endregion

        #region Public methods
        /// <summary>
        /// 创建组
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            //开始状态
            await StartCreating();
            //选择对象创建
            if (CreateSelects(docRt.Action.SelectedElements))
            {
                // A non-empty current selection is grouped at once with an empty name and
                // description, and the prompt loop is skipped.
                EndCreating();
                return;
            }
            //输入对象创建
            var createMethod = CreateMethods[(int)GroupActionName.Create];
            ElementSetInputer = new ElementSetInputer(docEditor);
            CmdTextInputer = new CmdTextInputer(docEditor);
            // Collects picks across all loop passes; the Contains check keeps an element picked
            // twice from being added twice.
            List<LcElement> _InputElements = new List<LcElement>();
            string _name = "";
            string _description = "";
            // Each pass prompts for objects. N reads a name and loops again; D reads a description
            // and leaves only if something was picked; an empty option leaves even with nothing
            // picked; a null option just asks for more objects.
            while (true)
            {
                var step = createMethod.Steps[(int)GroupCreateSteps.Step0];
                ElementSetInputer.InputSystem.DynamicInput.SetInputUnState();
                // Unlike the text prompts, which set SetInputEditValue first, the object prompt
                // sets SetInputUnState on the dynamic input.
                var result = await ElementSetInputer.Execute(step.Options);
                if (ElementSetInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                foreach (LcElement element in (List<LcElement>)result.ValueX)
                {
                    if (!_InputElements.Contains(element))
                    {
                        _InputElements.Add(element);
                    }
                }
                if (result.Option != null)
                {
                    if (result.Option.ToUpper() == "N")
                    {
                        var step1 = createMethod.Steps[(int)GroupCreateSteps.Step1];
                        CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                        var result1 = await CmdTextInputer.Execute(step1.Options);
                        if (CmdTextInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        _name = result1.ValueX;
                    }
                    else if (result.Option.ToUpper() == "D")
                    {
                        var step2 = createMethod.Steps[(int)GroupCreateSteps.Step2];
                        CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                        var result2 = await CmdTextInputer.Execute(step2.Options);
                        if (CmdTextInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        _description = result2.ValueX;
                        // With no objects yet, the description is stored and the loop asks for
                        // objects again.
                        if (_InputElements.Count > 0)
                        {
                            break;
                        }
                    }
                    else if (result.Option.Length <= 0)
                    {
                        // Leaving here with an empty list makes CreateSelects return false, so the
                        // command ends without a group.
                        break;
                    }
                }
            }
            //创建
            CreateSelects(_InputElements, _name, _description);  //完成操作
            EndCreating();
        }
        /// <summary>
        /// 解除组
        /// </summary>
        /// <param name="args"></param>
        public async void ExecUnGroup(string[] args = null)
        {
            //开始状态
            await StartCreating();
            //选择对象解组
            if (!UngroupSelects(GetGroupSelects()))
            {
                // Reached only when the selection held no groups; GetGroupSelects has already
                // cleared the selection, so any non-group picks are dropped.
                var createMethod = CreateMethods[(int)GroupActionName.Ungroup];
                while (true)
                {
                    var step = createMethod.Steps[(int)UngroupSteps.Step0];
                    // Picks one element per pass; the loop repeats until a group is picked or a
                    // name is entered.
                    ElementInputerOnce = new ElementInputerOnce(docEditor);
                    ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    var result = await ElementInputerOnce.Execute(step.Options);
                    if (ElementInputerOnce.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    else if (result.Option != null)
                    {
                        if (result.Option.ToUpper() == "N")
                        {
                            var step1 = createMethod.Steps[(int)UngroupSteps.Step1];
                            CmdTextInputer = new CmdTextInputer(docEditor);
                            CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                            var result1 = await CmdTextInputer.Execute(step1.Options);
                            if (CmdTextInputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            // Looks up groups by name in the model space and ungroups every match;
                            // the loop ends even when no group has that name.
                            SimpleFilter groupFilter = new SimpleFilter(docRt.Document.ModelSpace);
                            UngroupSelects(groupFilter.GetGroup<LcElement>(result1.ValueX));
                            break;
                        }
                    }
                    if (result.ValueX is LcGroup)
                    {
                        // Only a picked group is taken; anything else asks again.
                        docRt.Action.SelectedElements.Add(result.ValueX as LcGroup);
                        // UngroupSelects returns true for this one-group list, so a single picked
                        // group ends the loop.
                        if (UngroupSelects(docRt.Action.SelectedElements))
                        {
                            break;
                        }
                    }
                }
            }
            // EndCreating runs before the selection is cleared; UngroupSelects has already cleared
            // it once during ungrouping.
            EndCreating();
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// 修改组
        /// </summary>
        /// <param name="args"></param>
        public async void ExecEdit(string[] args = null)
        {
            //开始状态
            await StartCreating();
            var createMethod = CreateMethods[(int)GroupActionName.Edit];
            //选择编辑对象选择
            List<LcElement> _Group = new List<LcElement>();
            // Groups already selected skip the prompt; any other selected elements are discarded.
            _Group = GetGroupSelects();
            // Loops until a group is picked or named. Editing happens only when exactly one group
            // is chosen; more than one ends the command without changes. A null or cancelled input
            // result also ends it.
            while (true)
            {
                //添加选择状态
                docRt.Action.SelectElements(docEditor, _Group);
                if (_Group.Count <= 0)
                {
                    var step = createMethod.Steps[(int)GroupEditSteps.Step0];
                    ElementInputerOnce = new ElementInputerOnce(docEditor);
                    ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    var result = await ElementInputerOnce.Execute(step.Options);
                    // A null or cancelled result leaves the loop without calling Cancel, so the
                    // command ends through EndCreating below.
                    if (result is null || result.IsCancelled)
                    {
                        break;
                    }
                    else if (result.ValueX is LcGroup)
                    {
                        LcGroup _group = new LcGroup();
                        _group = (LcGroup)result.ValueX;
                        // Continues so that the top of the loop highlights the newly chosen group
                        // before the count checks.
                        _Group.Add(_group);
                        continue;
                    }
                    else if (result.Option != null)
                    {
                        if (result.Option.ToUpper() == "N")
                        {
                            var step1 = createMethod.Steps[(int)GroupEditSteps.Step1];
                            CmdTextInputer = new CmdTextInputer(docEditor);
                            CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                            var result1 = await CmdTextInputer.Execute(step1.Options);
                            if (CmdTextInputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            SimpleFilter groupFilter = new SimpleFilter(docRt.Document.ModelSpace);
                            // Replaces the list with every group of that name. Zero matches prompt
                            // again; two groups both named "A" give a count of 2, which ends the
                            // command.
                            _Group = groupFilter.GetGroup<LcElement>(result1.ValueX);
                        }
                    }
                    continue;
                }
                if (_Group.Count != 1)
                {
                    break;
                }

                //修改
                do
                {
                    // Any reply other than exactly A, R or REN asks again; each of these performs
                    // one edit and then leaves.
                    var step2 = createMethod.Steps[(int)GroupEditSteps.Step2];
                    CmdTextInputer = new CmdTextInputer(docEditor);
                    CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                    var result2 = await CmdTextInputer.Execute(step2.Options);
                    if (CmdTextInputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // Compared as typed, with no ToUpper, unlike the N checks, so a lowercase "a"
                    // is not accepted.
                    if (result2.ValueX == "A")
                    {
                        //添加
                        var step4 = createMethod.Steps[(int)GroupEditSteps.Step4];
                        ElementSetInputer = new ElementSetInputer(docEditor);
                        var result4 = await ElementSetInputer.Execute(step4.Options);
                        if (ElementSetInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        // The list holds exactly one group here, so FirstOrDefault is that group.
                        AddGroupSelects(_Group.FirstOrDefault(), (List<LcElement>)result4.ValueX);
                        break;
                    }
                    else if (result2.ValueX == "R")
                    {
                        //移除
                        List<LcElement> elements = new List<LcElement>();
                        var step5 = createMethod.Steps[(int)GroupEditSteps.Step5];
                        ElementInputerInGroup = new ElementInputerInGroup(docEditor);
                        var result5 = new InputResult();
                        ElementInputerInGroup.InputSystem.DynamicInput.SetInputUnState();
                        // ElementInputerInGroup picks a single element; its ValueX is taken as the
                        // member to remove.
                        result5 = await ElementInputerInGroup.Execute(step5.Options);
                        if (ElementInputerInGroup.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        LcElement @element = result5.ValueX as LcElement;
                        elements.Add(@element);
                        // The picked member is deselected before it is moved back into the model
                        // space.
                        @element.IsSelected = false;
                        RemoveGroupSelects(_Group.FirstOrDefault(), elements);
                        break;
                    }
                    else if (result2.ValueX == "REN")
                    {
                        //修改名字
                        var step3 = createMethod.Steps[(int)GroupEditSteps.Step3];
                        CmdTextInputer = new CmdTextInputer(docEditor);
                        string _text = step3.Options;
                        // When the group has a non-blank name, it is appended to the prompt; a
                        // group named "Doors" shows the Step3 text followed by "<Doors>".
                        if ((_Group.FirstOrDefault() as LcGroup).Name != null && (_Group.FirstOrDefault() as LcGroup).Name.Trim().Length > 0)
                        {
                            _text += "<" + (_Group.FirstOrDefault() as LcGroup).Name + ">";
                        }
                        CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                        var result3 = await CmdTextInputer.Execute(_text);
                        if (CmdTextInputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        // RenameGroups sets the name on every entry, and here there is exactly
                        // one.
                        RenameGroups(_Group, result3.ValueX);
                        break;
                    }
                } while (true);
                // Leaves the outer loop once an edit has been applied.
                break;
            }
            EndCreating();
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// 增加组
        /// </summary>
        /// <param name="args"></param>
        public async void ExecAddGroup(string[] args = null)
        {
            //开始状态
            await StartCreating();
            // Reuses the Edit method's Step4 prompt, so this command shows the same text as option
            // A of ExecEdit.
            var createMethod = CreateMethods[(int)GroupActionName.Edit];
            //选择编辑对象选择
            List<LcElement> _Group = new List<LcElement>();
            // Uses the first selected group. With no group selected there is none to add to, so
            // the command ends.
            _Group = GetGroupSelects();
            if (_Group.Count == 0)
            {
                Cancel();
                return;
            }
            //添加选择状态
            docRt.Action.SelectElements(docEditor, _Group);

            //修改
            //添加
            var step4 = createMethod.Steps[(int)GroupEditSteps.Step4];
            ElementSetInputer = new ElementSetInputer(docEditor);
            var result4 = await ElementSetInputer.Execute(step4.Options);
            if (ElementSetInputer.isCancelled)
            {
                Cancel();
                return;
            }
            // Only the first selected group receives the new elements; other selected groups are
            // highlighted but unchanged.
            AddGroupSelects(_Group.FirstOrDefault(), (List<LcElement>)result4.ValueX);


            EndCreating();
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// 减少组
        /// </summary>
        /// <param name="args"></param>
        public async void ExecRemoveGroup(string[] args = null)
        {
            //开始状态
            await StartCreating();
            // Reuses the Edit method's Step5 prompt, matching option R of ExecEdit.
            var createMethod = CreateMethods[(int)GroupActionName.Edit];
            //选择编辑对象选择
            List<LcElement> _Group = new List<LcElement>();
            _Group = GetGroupSelects();
            // With no group selected there is none to remove from, so the command ends.
            if (_Group.Count == 0)
            {
                Cancel();
                return;
            }
            //添加选择状态
            docRt.Action.SelectElements(docEditor, _Group);

            //修改
            //移除
            List<LcElement> elements = new List<LcElement>();
            var step5 = createMethod.Steps[(int)GroupEditSteps.Step5];
            ElementInputerInGroup = new ElementInputerInGroup(docEditor);
            var result5 = await ElementInputerInGroup.Execute(step5.Options);
            if (ElementInputerInGroup.isCancelled)
            {
                Cancel();
                return;
            }
            LcElement element = result5.ValueX as LcElement;
            elements.Add(element);
            element.IsSelected = false;
            // Removes one picked element from the first selected group; if the group ends up
            // empty, RemoveGroupSelects also deletes it.
            RemoveGroupSelects(_Group.FirstOrDefault(), elements);


            EndCreating();
            docRt.Action.ClearSelects();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns false and changes nothing for an empty list. Otherwise it builds a new group and
        /// moves every element out of the model space into it. A picked group is kept whole as one
        /// nested member, so eleIds receives that group's Id, not its members' Ids.
        /// </summary>
        private bool CreateSelects(List<LcElement> elements, string name = "", string description = "")
        {
            LcDocument doc = docRt.Document;
            if (elements.Count > 0)
            {
                // The group comes from the document's CreateObject rather than a constructor, and
                // it is inserted into the model space only after all members are moved.
                LcGroup _group = doc.CreateObject<LcGroup>();
                _group.IsPlck = false;
                _group.Name = name;
                _group.Description = description;
                // eleIds is filled in the same order as InsertElement adds members, so index i in
                // eleIds matches Elements[i]; GetControlGrips depends on this.
                _group.eleIds = new List<long>();
                foreach (var ele in elements) {
                    if(ele is LcGroup)
                    {
                        LcGroup @group = (LcGroup)ele;
                        // The nested group's own members are also removed from the model space and
                        // marked changed, so they are not left there next to the group that holds
                        // them.
                        for (int i = 0; i < @group.Elements.Count; i++)
                        {
                            doc.ModelSpace.RemoveElement(@group.Elements[i]);
                            @group.Elements[i].DirtyType = DirtyType.Change;
                        }
                        doc.ModelSpace.RemoveElement(ele);
                        @group.DirtyType = DirtyType.Change;
                        _group.eleIds.Add(ele.Id);
                        _group.InsertElement(ele);
                    }
                    else
                    {
                        doc.ModelSpace.RemoveElement(ele);
                        ele.DirtyType = DirtyType.Change;
                        _group.eleIds.Add(ele.Id);
                        _group.InsertElement(ele);
                    }
                }
                doc.ModelSpace.InsertElement(_group);   //插入
                docRt.Action.ClearSelects();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Assumes every entry is an LcGroup; the callers pass only groups, taken from
        /// GetGroupSelects, a group-name lookup, or a picked LcGroup. Returns true for any
        /// non-empty list.
        /// </summary>
        private bool UngroupSelects(List<LcElement> elements)
        {
            if (elements.Count > 0)            //组内有Element
            {
                LcDocument doc = docRt.Document;
                // Copied before ClearSelects because the caller may pass
                // docRt.Action.SelectedElements itself; the loop below works only from this copy.
                List<LcElement> elementGroups = new List<LcElement>();
                foreach (var ele in elements)
                {
                    elementGroups.Add(ele);
                }
                docRt.Action.ClearSelects();
                //解组为Element
                foreach (var elementGroup in elementGroups)
                {
                    // Runs backwards because RemoveElement shrinks Elements. With three members it
                    // takes indices 2, 1 and 0, whereas a forward loop would skip the member that
                    // slides into the removed slot.
                    for (int i = ((LcGroup)elementGroup).Elements.Count - 1; i >= 0; i--)
                    {
                        LcElement ele = ((LcGroup)elementGroup).Elements[i];
                        ((LcGroup)elementGroup).RemoveElement(ele);
                        ((LcGroup)elementGroup).eleIds.Remove(ele.Id);
                        doc.ModelSpace.InsertElement(ele);
                    }
                    // The emptied group is removed from the model space after its members have
                    // been put back into it.
                    doc.ModelSpace.RemoveElement(elementGroup);

                }
                return true;

            }
            return false;
        }
        private List<LcElement> GetGroupSelects()
        {
           // FindAll builds a new list, so clearing the selection afterwards leaves the returned
           // groups intact. The selection is always cleared, even when no group was found.
           List<LcElement> elements = docRt.Action.SelectedElements.FindAll(ele => ele.Type == BuiltinElementType.Group);
           docRt.Action.ClearSelects();
           return elements;
        }
        /// <summary>
        /// Moves each element except the group itself from the group back into the model space,
        /// removing its Id from eleIds as well.
        /// </summary>
        private void RemoveGroupSelects(LcElement group,List<LcElement> elements)
        {
            LcDocument doc = docRt.Document;
            foreach (var ele in elements)
            {
                if (group != ele)
                {
                    (group as LcGroup).RemoveElement(ele);
                    (group as LcGroup).eleIds.Remove(ele.Id);
                    doc.ModelSpace.InsertElement(ele);
                }
            }
            //若无内容则解组
            if ((group as LcGroup).Elements.Count==0)
            {
                doc.ModelSpace.RemoveElement(group);
            }
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// Moves each element except the group itself out of the model space into the group and
        /// adds its Id to eleIds. Every listed element, including the group if it was picked, is
        /// marked UpdateRenderData.
        /// </summary>
        private void AddGroupSelects(LcElement group, List<LcElement> elements)
        {
            LcDocument doc = docRt.Document;
            foreach (var ele in elements)
            {
                if (group != ele)
                {
                    doc.ModelSpace.RemoveElement(ele);
                    (group as LcGroup).InsertElement(ele);
                    (group as LcGroup).eleIds.Add(ele.Id);
                }
                ele.DirtyType = DirtyType.UpdateRenderData;
            }
            //清空选择状态
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// Always returns true, and it assigns the same name to every group in the list.
        /// </summary>
        private bool RenameGroups(List<LcElement> Groups, string name)
        {
            foreach(var group in Groups)
            {
                (group as LcGroup).Name = name;
            }
            return true;
        }
        #endregion
        #region 重载方法
        #region Basic overrides
        /// <summary>
        /// Exec methods call this and then return, so EndCreating runs here on every cancelled
        /// prompt; clearing the create drawer removes any preview.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            //Clear draw cache
            vportRt.SetCreateDrawer(null);
            EndCreating();
        }

        /// <summary>
        /// A group has no geometry of its own; each member draws through its own ElementAction,
        /// first bound to this viewport.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            var group = element as LcGroup;
            foreach (var g_element in group.Elements)
            {
                (g_element.RtAction as ElementAction).SetViewport(vportRt)
                    .Draw(canvas, g_element, offset);
            }
        }

        /// <summary>
        /// Each transform overload forwards the same arguments to every member's action, so a group
        /// is transformed member by member.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            var group = element as LcGroup;
            foreach (var g_element in group.Elements)
            {
                (g_element.RtAction as ElementAction).CreateElement(g_element, matrix);
            }
        }
        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            var group = element as LcGroup;
            foreach (var g_element in group.Elements)
            {
                (g_element.RtAction as ElementAction).CreateElement(g_element, basePoint, scaleFactor);
            }
        }
        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            var group = element as LcGroup;
            foreach (var g_element in group.Elements)
            {
                (g_element.RtAction as ElementAction).CreateElement(g_element, basePoint, scaleVector);
            }
        }

        /// <summary>
        /// Unlike the offset overload, this one does not call SetViewport on the member actions
        /// before drawing.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var group = element as LcGroup;
            foreach (var g_element in group.Elements)
            {
                (g_element.RtAction as ElementAction).Draw(canvas, g_element, matrix);
            }
        }
        #endregion
        #region 使用夹点
        /// <summary>
        /// Returns no grips unless ViewportRuntime.EnableGroupSelect is set. With
        /// EnableGroupBoundingBox there is one "Center" grip at the box centre; otherwise the grips
        /// of all members are joined.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var group = element as LcGroup;
            List<ControlGrip> _Grips = new List<ControlGrip>();
            if (ViewportRuntime.EnableGroupSelect)
            {
                #region 获取夹点
                if (ViewportRuntime.EnableGroupBoundingBox)
                {
                    ControlGrip controlGrip = new ControlGrip()
                    {
                        Element = group,
                        Name = "Center",
                        Position = group.BoundingBox.Center
                    };
                    _Grips.Add(controlGrip);
                }
                else
                {
                    // Bounded by eleIds.Count but indexes Elements, so it relies on both lists
                    // having the same length, which the helpers above maintain.
                    for (int i = 0; i < group.eleIds.Count; i++)
                    {
                        var g_element = group.Elements[i];   //Element
                        var grips = (g_element.RtAction as ElementAction).GetControlGrips(g_element);
                        foreach (var grip in grips)
                        {
                            _Grips.Add(grip);
                        }
                    }
                }
                #endregion
            }
            return _Grips.ToArray();
        }

        /// <summary>
        /// Drag state written by SetDragGrip during a drag and read by DrawDragGrip for the
        /// preview; _group stays set after the drag ends.
        /// </summary>
        private LcGroup _group;         //编辑对象
        private string _gripName;
        private Vector2 _position;
        private Vector2 _endDrag;

        /// <summary>
        /// Calls with isEnd false only record the grip name and current position for the preview
        /// and return. The final call applies the change.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            _group = element as LcGroup;
            if (isEnd is false)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            };

            if (grip.Name == "Center")  //含边框
            {
                // Moves the whole group so its centre lands on the drop point; a centre at (10,10)
                // dropped at (15,12) gives a translation of (5,2).
                var _positon = position - _group.BoundingBox.Center;
                _group.Translate(_positon);
            }
            else     //无边框
            {
                // A non-centre grip moves nothing here; the group is only marked for a render
                // update.
                _group.DirtyType = DirtyType.UpdateRenderData;
            }
        }

        /// <summary>
        /// Draws the group's preview at the last dragged position; it does nothing before any drag
        /// has set _group.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_group is null) return;
            //update matrix
            var offset = _position - _group.BoundingBox.Center;
            // Starts from the inverse of the current UCS matrix, or a new Matrix3 when there is no
            // UCS, then applies the translation from the centre to the dragged point; every member
            // is drawn with that matrix.
            var matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            matrix = matrix.Multiply(Matrix3.GetTranslate(offset));
            foreach (var g_element in _group.Elements)
            {
                var @elmentRt = g_element.RtAction as ElementAction;
                @elmentRt.Draw(canvas, g_element, matrix);
            }

        }
        #endregion
        #endregion
    }
}
