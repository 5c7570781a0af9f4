/*
 * Renames block definitions picked by the user, either in place for every reference or by cloning
 * the definition under a new name for the chosen references only. ExecRename asks for the mode,
 * collects block references from a selection, then dispatches. "All" goes to
 * RenameBlockDefinition, which renames the shared definition and calls UpdateBlockRefNames to walk
 * model space, every block definition, every layout and nested containers. "Current" goes to
 * DuplicateBlockDefinition for a single reference, or to DuplicateBlockDefinitionForMultipleRefs
 * for a batch, each of which copies the definition and repoints references to it. Changes are
 * signalled through DirtyType flags and bounding-box resets, and every return in ExecRename is
 * preceded by EndAction.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 块重命名命令类
    /// </summary>
    public class RenameBlockAction : ViewPortRtAction
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="docEditor"></param>
        public RenameBlockAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        /// <summary>
        /// 重命名块定义（影响所有引用）
        /// </summary>
        private bool RenameBlockDefinition(LcBlockRef blockRef, string newBlockName)
        {
            // A null reference, or one with no definition, returns false so the caller reports no
            // success for it.
            if (blockRef?.Block == null)
                return false;

            // The document is needed so UpdateBlockRefNames can reach every space that may hold
            // references to this definition.
            LcDocument doc = this.docRt.Document;
            LcBlock originalBlock = blockRef.Block;

            // 重命名块定义（这会影响所有引用）
            originalBlock.Name = newBlockName;
            // The existing definition is flagged Change, whereas a newly created one in the
            // duplicate paths is flagged Add.
            originalBlock.DirtyType = DirtyType.Change;

            // 更新所有块引用的名称
            UpdateBlockRefNames(doc, originalBlock.Id, newBlockName);

            // Returns true even if no reference was found, since renaming the definition itself is
            // the result. No name-uniqueness check happens here; ExecRename checks doc.Blocks
            // before calling in "All" mode.
            return true;
        }

        /// <summary>
        /// 为块引用创建新的块定义（复制块定义，只影响当前块引用）
        /// </summary>
        private bool DuplicateBlockDefinition(LcBlockRef blockRef, string newBlockName)
        {
            // Same guard as RenameBlockDefinition: without a definition there is nothing to copy.
            if (blockRef?.Block == null)
                return false;

            LcDocument doc = this.docRt.Document;
            LcBlock originalBlock = blockRef.Block;

            // 检查是否已存在同名的块定义
            if (doc.Blocks[newBlockName] != null)
            {
                // A taken name throws instead of returning false. ExecRename does no existing-name
                // check in "Current" mode, so this throw is what rejects it there, and its message
                // is shown by the catch around the call.
                throw new Exception($"块 \"{newBlockName}\" 已存在");
            }

            // 创建新的块定义，复制所有内容
            LcBlock newBlock = doc.CreateObject<LcBlock>();
            // Name, base point, description and attribute flag are copied field by field; the
            // element contents come later from Copy.
            newBlock.Name = newBlockName;
            newBlock.BasePoint = originalBlock.BasePoint;
            newBlock.Description = originalBlock.Description;
            newBlock.AllowAttribute = originalBlock.AllowAttribute;

            // 复制所有属性定义
            if (originalBlock.AttributeDefinitions != null && originalBlock.AttributeDefinitions.Count > 0)
            {
                // A fresh list is used so the new definition does not share the original's
                // attribute-definition list.
                newBlock.AttributeDefinitions = new List<LcAttributeDefinition>();
                foreach (LcAttributeDefinition attDef in originalBlock.AttributeDefinitions)
                {
                    // Each attribute definition is cloned and initialised against doc; a clone
                    // that is not an LcAttributeDefinition is dropped.
                    var clonedAttDef = attDef.Clone() as LcAttributeDefinition;
                    if (clonedAttDef != null)
                    {
                        clonedAttDef.Initilize(doc);
                        newBlock.AttributeDefinitions.Add(clonedAttDef);
                    }
                }
            }

            // 复制块定义的所有元素
            newBlock.Copy(originalBlock);
            // Initialised after Copy and before registration, so the definition is complete when
            // it is added to doc.Blocks.
            newBlock.Initilize(doc);
            newBlock.DirtyType = DirtyType.Add;
            // Once registered, doc.Blocks[newBlockName] finds it, so a second call with the same
            // name throws above.
            doc.Blocks.Add(newBlock);

            // 初始化所有元素并执行批量插入后操作
            foreach (LcElement elem in newBlock.Elements)
            {
                // This is the first of three separate passes. Every element is initialised before
                // any OnBatchInsertAfter call runs.
                elem.Initilize(doc);
            }
            foreach (LcElement elem in newBlock.Elements)
            {
                // Runs only after the whole element set has been initialised by the previous loop.
                elem.OnBatchInsertAfter();
            }
            foreach (LcElement elem in newBlock.Elements)
            {
                // Elements that name a layer whose value did not resolve are initialised once
                // more; elements with an empty layer name are left as they are.
                if (elem.GetLayerValue() == null && !string.IsNullOrEmpty(elem.Layer))
                {
                    elem.Initilize(doc);
                }
            }
            // The bounding box is recomputed only after all element passes, so it covers the fully
            // prepared elements.
            newBlock.ResetBoundingBox();
            foreach (LcElement elem in newBlock.Elements)
            {
                // Every copied element is marked Change after its setup.
                elem.DirtyType = DirtyType.Change;
            }

            // 记录块引用所在的父级空间
            ElementSpace blockRefParent = blockRef.Parent as ElementSpace;

            // 更新块引用的Block属性
            try
            {
                // 保存当前容器引用
                var oldContainer = blockRef.Container;
                
                // 直接设置Block属性（LcBlockRef有公开的Block属性）
                blockRef.Block = newBlock;

                // 原容器定义已变化时标记为更新
                if (oldContainer != null && oldContainer != blockRef.Container)
                {
                    // Assigning Block can change the reference's Container; the previous container
                    // is flagged so it is updated too.
                    oldContainer.DirtyType = DirtyType.Change;
                }

                // 重置块引用以加载新块定义的元素
                blockRef.Reset();

                // 重置块引用的包围盒
                blockRef.ResetBoundingBox();
            }
            catch
            {
                // The catch rethrows unchanged, so any failure while repointing reaches
                // ExecRename's per-reference catch.
                throw;
            }

            // 确保块引用自身也设置为 Update
            blockRef.DirtyType = DirtyType.Change;
            // The container after reassignment is flagged as well as the reference itself.
            if (blockRef.Container != null)
            {
                blockRef.Container.DirtyType = DirtyType.Change;
            }

            // 确保父级容器也标记为 Update
            if (blockRefParent != null)
            {
                // The parent space was captured before Block was reassigned.
                blockRefParent.DirtyType = DirtyType.Change;
            }

            // The bounding box is reset again after the dirty flags are set, and IsSelectChange is
            // raised on the next line.
            blockRef.ResetBoundingBox();
            blockRef.IsSelectChange = true;

            // Exceptions are not caught here, so reaching this line means every step succeeded.
            return true;
        }

        /// <summary>
        /// 为多个块引用创建新的块定义（批量处理）
        /// </summary>
        public int DuplicateBlockDefinitionForMultipleRefs(List<LcBlockRef> blockRefs, string newBlockName)
        {
            // A null or empty list returns 0 before the name is validated.
            if (blockRefs == null || blockRefs.Count == 0)
                return 0;

            // ExecRename already rejects blank names; this guards other callers.
            if (string.IsNullOrWhiteSpace(newBlockName))
            {
                throw new ArgumentException("新块名称不能为空", nameof(newBlockName));
            }

            LcDocument doc = this.docRt.Document;

            // 检查是否已存在同名的块定义
            if (doc.Blocks[newBlockName] != null)
            {
                // A taken name throws rather than returning 0.
                throw new Exception($"块 \"{newBlockName}\" 已存在");
            }

            // 验证所有块引用
            var validRefs = blockRefs.Where(br => br?.Block != null).ToList();
            // Null references and references without a definition are dropped; if none remain,
            // nothing is created.
            if (validRefs.Count == 0)
                return 0;

            // 检查这些块引用是否都指向同一个块定义
            var blockGroups = validRefs.GroupBy(br => br.Block.Id).Where(g => g.Count() > 1);
            // Only definitions referenced by two or more selected references are kept. Example:
            // references to A, A, B leave one group for A, and the B reference is untouched.
            var groupsWithMultipleRefs = blockGroups.ToList();
            
            // If every valid reference points to a different definition, 0 is returned and no new
            // definition is created.
            if (groupsWithMultipleRefs.Count == 0)
                return 0;

            // 使用第一个组来创建新的块定义
            var firstGroup = groupsWithMultipleRefs.First();
            // Only the first qualifying group is processed. Example: A, A, B, B repoints the two A
            // references and ignores the B pair.
            List<LcBlockRef> refs = firstGroup.ToList();
            LcBlock originalBlock = refs.First().Block;

            int successCount = 0;

            // The outer catch wraps setup failures in a new message. Failures on single references
            // are swallowed by the inner catch.
            try
            {
                // 创建新的块定义，复制所有内容
                LcBlock newBlock = doc.CreateObject<LcBlock>();
                // This copy sequence matches DuplicateBlockDefinition step for step, so a change
                // to one path must be made in the other for both modes to build the same
                // definition.
                newBlock.Name = newBlockName;
                newBlock.BasePoint = originalBlock.BasePoint;
                newBlock.Description = originalBlock.Description;
                newBlock.AllowAttribute = originalBlock.AllowAttribute;

                // 复制所有属性定义
                if (originalBlock.AttributeDefinitions != null && originalBlock.AttributeDefinitions.Count > 0)
                {
                    newBlock.AttributeDefinitions = new List<LcAttributeDefinition>();
                    foreach (LcAttributeDefinition attDef in originalBlock.AttributeDefinitions)
                    {
                        var clonedAttDef = attDef.Clone() as LcAttributeDefinition;
                        if (clonedAttDef != null)
                        {
                            clonedAttDef.Initilize(doc);
                            newBlock.AttributeDefinitions.Add(clonedAttDef);
                        }
                    }
                }

                // 复制块定义的所有元素
                newBlock.Copy(originalBlock);
                newBlock.Initilize(doc);
                newBlock.DirtyType = DirtyType.Add;
                // The definition is added before any reference is repointed, so it stays in
                // doc.Blocks even if every update below fails and 0 is returned.
                doc.Blocks.Add(newBlock);

                // 初始化所有元素并执行批量插入后操作
                foreach (LcElement elem in newBlock.Elements)
                {
                    // First pass: every element is initialised before the batch-insert hooks
                    // below.
                    elem.Initilize(doc);
                }
                foreach (LcElement elem in newBlock.Elements)
                {
                    // Runs only after every element has been initialised in the previous loop.
                    elem.OnBatchInsertAfter();
                }
                foreach (LcElement elem in newBlock.Elements)
                {
                    // Elements whose named layer did not resolve get a second initialisation.
                    if (elem.GetLayerValue() == null && !string.IsNullOrEmpty(elem.Layer))
                    {
                        elem.Initilize(doc);
                    }
                }
                // The bounding box is recomputed after all element passes.
                newBlock.ResetBoundingBox();
                foreach (LcElement elem in newBlock.Elements)
                {
                    // Every copied element is flagged Change.
                    elem.DirtyType = DirtyType.Change;
                }

                // 逐个更新块引用
                foreach (var blockRef in refs)
                {
                    // A reference that throws is skipped without being counted, and the loop goes
                    // on to the next one.
                    try
                    {
                        // The parent is read before Block is reassigned.
                        ElementSpace blockRefParent = blockRef.Parent as ElementSpace;

                        // 保存当前容器引用
                        var oldContainer = blockRef.Container;
                        
                        // 直接设置Block属性（LcBlockRef有公开的Block属性）
                        blockRef.Block = newBlock;

                        // 原容器定义已变化时标记为更新
                        if (oldContainer != null && oldContainer != blockRef.Container)
                        {
                            // The container held before reassignment is flagged only if
                            // reassigning Block replaced it.
                            oldContainer.DirtyType = DirtyType.Change;
                        }

                        // 重置块引用以加载新块定义的元素
                        blockRef.Reset();

                        // 重置块引用的包围盒
                        blockRef.ResetBoundingBox();

                        // 确保块引用自身也设置为 Update
                        blockRef.DirtyType = DirtyType.Change;
                        // The new container is flagged as well as the reference itself.
                        if (blockRef.Container != null)
                        {
                            blockRef.Container.DirtyType = DirtyType.Change;
                        }

                        // 确保父级容器也标记为 Update
                        if (blockRefParent != null)
                        {
                            // The parent space captured before reassignment is flagged Change.
                            blockRefParent.DirtyType = DirtyType.Change;
                        }

                        // The bounding box is reset again after flagging, and IsSelectChange is
                        // raised on the next line.
                        blockRef.ResetBoundingBox();
                        blockRef.IsSelectChange = true;
                        
                        // The count only includes references that finished every step without
                        // throwing.
                        successCount++;
                    }
                    catch (Exception)
                    {
                        // 忽略失败的块引用，继续处理其他块引用
                    }
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception; ExecRename shows only the
                // wrapped message.
                throw new Exception($"复制块定义失败: {ex.Message}", ex);
            }

            // This may be less than the number of references in the processed group if some of
            // them failed.
            return successCount;
        }

        /// <summary>
        /// 块重命名命令方法
        /// </summary>
        /// <param name="args"></param>
        public async void ExecRename(string[] args)
        {
            // The command name is set before StartAction.
            this.currExcuteName = "RenameBlock";
            StartAction();
            LcDocument doc = this.docRt.Document;

            ElementSetInputer elementSetInputer = new ElementSetInputer(this.docEditor);
            CmdTextInputer txtInputer = new CmdTextInputer(this.docEditor);

            // 询问用户操作模式（默认为"全部"）
            bool useDuplicate = false; // 默认为false，即"全部"模式
            // The loop repeats until a valid mode is given or the prompt is cancelled.
            while (true)
            {
                CmdTextInputer.InputText resModeRes = await txtInputer.Execute("选择操作模式 [全部(A)/当前(C)] <A>:");
                // Cancelling ends the action and leaves the document unchanged.
                if (txtInputer.isCancelled)
                {
                    EndAction();
                    return;
                }

                // 如果用户直接回车，使用默认值"全部"
                if (resModeRes == null || string.IsNullOrWhiteSpace(resModeRes.ValueX))
                {
                    // An empty reply selects the default "All" mode.
                    useDuplicate = false;
                    break;
                }

                // Trim and ToUpper let replies such as " a " or "all" match. The Chinese words are
                // compared as typed.
                string modeInput = resModeRes.ValueX.Trim().ToUpper();
                if (modeInput == "A" || modeInput == "全部" || modeInput == "ALL")
                {
                    useDuplicate = false;
                    break;
                }
                else if (modeInput == "C" || modeInput == "当前" || modeInput == "CURRENT")
                {
                    useDuplicate = true;
                    break;
                }
                else
                {
                    // Unknown replies print a hint and repeat the prompt.
                    this.commandCtrl.WriteInfo("无效选项，请输入 A（全部）或 C（当前）");
                    continue;
                }
            }

            string modeDescription = useDuplicate ? "当前（只改名选中块引用）" : "全部（改名所有引用）";
            this.commandCtrl.WriteInfo($"模式: {modeDescription}");

            // 选择一个或多个块引用（支持框选多选）
            List<LcBlockRef> blockRefs = null;
            while (true)
            {
                // The loop repeats until the selection holds at least one block reference or the
                // prompt is cancelled.
                InputResult resRefSet = await elementSetInputer.Execute("选择块引用:");
                if (elementSetInputer.isCancelled)
                {
                    EndAction();
                    return;
                }

                // The list is rebuilt on each pass so an earlier selection never carries over.
                blockRefs = new List<LcBlockRef>();
                
                // 处理选择集中的所有块引用
                if (resRefSet.ValueX is List<LcElement> selectedElements)
                {
                    // Selected elements that are not block references are dropped silently.
                    blockRefs = selectedElements.OfType<LcBlockRef>().ToList();
                }
                else if (resRefSet.ValueX is LcElement singleElement)
                {
                    if (singleElement is LcBlockRef singleBlockRef)
                    {
                        blockRefs.Add(singleBlockRef);
                    }
                }

                // A selection with no block references prints a hint and asks again.
                if (blockRefs.Count == 0)
                {
                    this.commandCtrl.WriteInfo("未选择到块引用，请重新选择");
                    continue;
                }

                break;
            }

            int successCount = 0;
            int skipCount = 0;

            // 如果只有一个块引用或不是当前模式，使用原来的逐个处理方式
            if (!useDuplicate || blockRefs.Count <= 1)
            {
                // This branch handles "All" mode with any count, and "Current" mode with a single
                // reference. Example: "Current" with three references goes to the batch branch
                // instead.
                this.commandCtrl.WriteInfo($"找到 {blockRefs.Count} 个块引用，将依次处理");

                for (int i = 0; i < blockRefs.Count; i++)
                {
                    LcBlockRef blockRef = blockRefs[i];
                    // Invalid entries are counted as skipped.
                    if (blockRef?.Block == null)
                    {
                        this.commandCtrl.WriteInfo($"块引用 {i + 1} 无效，已跳过");
                        skipCount++;
                        continue;
                    }

                    LcBlock targetBlock = blockRef.Block;
                    // The fallback name is used only for messages and for the same-name
                    // comparison.
                    string oldBlockName = targetBlock.Name ?? "未命名";

                    // 询问新块名称
                    string prompt = blockRefs.Count > 1 
                        ? $"({i + 1}/{blockRefs.Count}) 输入块 \"{oldBlockName}\" 的新名称" 
                        : $"输入块 \"{oldBlockName}\" 的新名称";
                    string newBlockName = null;
                    while (true)
                    {
                        // An empty reply skips this reference rather than cancelling the command.
                        CmdTextInputer.InputText resNameRes = await txtInputer.Execute(prompt + "<跳过>:");
                        if (txtInputer.isCancelled)
                        {
                            this.commandCtrl.WriteInfo("操作已取消");
                            EndAction();
                            return;
                        }

                        // Skipping sets newBlockName to null, which is the signal for the rename
                        // step below to do nothing.
                        if (resNameRes == null || string.IsNullOrWhiteSpace(resNameRes.ValueX))
                        {
                            this.commandCtrl.WriteInfo($"已跳过块 \"{oldBlockName}\"");
                            skipCount++;
                            newBlockName = null;
                            break;
                        }

                        newBlockName = resNameRes.ValueX.Trim();
                        if (string.IsNullOrWhiteSpace(newBlockName))
                        {
                            this.commandCtrl.WriteInfo("新块名不能为空");
                            continue;
                        }

                        // 检查新名称是否与旧名称相同
                        if (string.Equals(newBlockName, oldBlockName, StringComparison.OrdinalIgnoreCase))
                        {
                            // The comparison ignores case, so renaming "Door" to "DOOR" counts as
                            // the same name and is skipped.
                            this.commandCtrl.WriteInfo($"块 \"{oldBlockName}\" 的新名称与旧名称相同，已跳过");
                            skipCount++;
                            newBlockName = null;
                            break;
                        }

                        // 如果是重命名模式，检查新名称是否已存在
                        if (!useDuplicate)
                        {
                            // In "All" mode a taken name repeats the prompt. If two selected
                            // references share one definition, the second prompt already shows the
                            // new name, because the first rename changed the shared definition.
                            LcBlock existingBlock = doc.Blocks[newBlockName];
                            if (existingBlock != null)
                            {
                                this.commandCtrl.WriteInfo($"块 \"{newBlockName}\" 已存在，请使用其他名称");
                                continue;
                            }
                        }

                        break;
                    }

                    // 只有当 newBlockName 不为 null（即成功输入了新名称）时才执行重命名
                    if (newBlockName != null)
                    {
                        // A failure for one reference is reported and the loop goes on to the next
                        // reference.
                        try
                        {
                            bool success = false;
                            if (useDuplicate)
                            {
                                // 当前模式：为当前块引用创建新的块定义（复制）
                                success = DuplicateBlockDefinition(blockRef, newBlockName);
                                if (success)
                                {
                                    this.commandCtrl.WriteInfo($"已为块引用创建新块定义 \"{newBlockName}\"（原块定义 \"{oldBlockName}\" 保持不变）");
                                }
                            }
                            else
                            {
                                // 全部模式：重命名块定义（影响所有引用）
                                success = RenameBlockDefinition(blockRef, newBlockName);
                                if (success)
                                {
                                    this.commandCtrl.WriteInfo($"块定义 \"{oldBlockName}\" 已重命名为 \"{newBlockName}\"（所有引用已更新）");
                                }
                            }

                            if (success)
                            {
                                successCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // In "Current" mode this also shows the "already exists" message
                            // thrown by DuplicateBlockDefinition.
                            this.commandCtrl.WriteInfo($"处理块 \"{oldBlockName}\" 失败: {ex.Message}");
                        }
                    }
                }
            }
            else
            {
                // 当前模式且有多个块引用：批量处理
                this.commandCtrl.WriteInfo($"找到 {blockRefs.Count} 个块引用，将批量处理");

                // 询问新块名称（只询问一次）
                string newBlockName;
                while (true)
                {
                    string prompt = "输入新块名称:";
                    CmdTextInputer.InputText resNameRes = await txtInputer.Execute(prompt);
                    if (txtInputer.isCancelled)
                    {
                        this.commandCtrl.WriteInfo("操作已取消");
                        EndAction();
                        return;
                    }

                    // Unlike the per-reference prompt, an empty reply here cancels the whole
                    // command.
                    if (resNameRes == null || string.IsNullOrWhiteSpace(resNameRes.ValueX))
                    {
                        this.commandCtrl.WriteInfo("操作已取消");
                        EndAction();
                        return;
                    }

                    newBlockName = resNameRes.ValueX.Trim();
                    if (string.IsNullOrWhiteSpace(newBlockName))
                    {
                        this.commandCtrl.WriteInfo("新块名不能为空");
                        continue;
                    }

                    // Checking here lets the user choose another name instead of hitting the
                    // exception the batch method throws.
                    if (doc.Blocks[newBlockName] != null)
                    {
                        this.commandCtrl.WriteInfo($"块 \"{newBlockName}\" 已存在，请使用其他名称");
                        continue;
                    }

                    break;
                }

                // 批量处理
                try
                {
                    // Only one group of references sharing a definition is processed, so
                    // successCount can be less than the number selected.
                    successCount = DuplicateBlockDefinitionForMultipleRefs(blockRefs, newBlockName);
                    if (successCount > 0)
                    {
                        this.commandCtrl.WriteInfo($"已为 {successCount} 个块引用创建新块定义 \"{newBlockName}\"");
                    }
                    else
                    {
                        // This is reached when the selected references all point to different
                        // definitions.
                        this.commandCtrl.WriteInfo("没有符合条件的块引用需要处理（需要多个块引用指向同一个块定义）");
                    }
                }
                catch (Exception ex)
                {
                    this.commandCtrl.WriteInfo($"批量处理失败: {ex.Message}");
                }
            }

            // The summary appears only for multi-reference selections; in the batch branch
            // skipCount stays 0.
            if (blockRefs.Count > 1)
            {
                this.commandCtrl.WriteInfo($"处理完成: 成功 {successCount} 个，跳过 {skipCount} 个");
            }

            // 刷新视图
            if (this.docEditor is DrawingEditRuntime drawingRt)
            {
                // The view is refreshed only when the editor is a DrawingEditRuntime.
                drawingRt.RefreshControl();
            }

            // Normal completion; each earlier return also calls EndAction first.
            EndAction();
        }

        /// <summary>
        /// 更新所有块引用的名称
        /// </summary>
        private void UpdateBlockRefNames(LcDocument doc, long blockId, string newBlockName)
        {
            // 更新模型空间中的块引用
            UpdateBlockRefNamesInSpace(doc.ModelSpace, blockId, newBlockName);

            // 更新块定义中的块引用
            foreach (LcBlock block in doc.Blocks)
            {
                // Every definition is searched, including the renamed one, so references nested
                // inside definitions are updated too.
                UpdateBlockRefNamesInSpace(block, blockId, newBlockName);
            }

            // 更新布局空间中的块引用
            foreach (LcLayoutSpace layout in doc.Layouts)
            {
                // Null layouts are skipped.
                if (layout != null)
                {
                    UpdateBlockRefNamesInSpace(layout, blockId, newBlockName);
                }
            }
        }

        /// <summary>
        /// 更新元素空间中的块引用名称
        /// </summary>
        private void UpdateBlockRefNamesInSpace(ElementSpace space, long blockId, string newBlockName)
        {
            // A null space or element list is ignored, so recursion into empty containers ends
            // here.
            if (space == null || space.Elements == null)
                return;

            foreach (LcElement element in space.Elements)
            {
                // References are matched by BlockId, not by name, so they are found even though
                // their Name still holds the old value.
                if (element is LcBlockRef blockRef && blockRef.BlockId == blockId)
                {
                    // 更新块引用的名称属性
                    blockRef.Name = newBlockName;
                    // Each matching reference is flagged Change after its Name is updated.
                    blockRef.DirtyType = DirtyType.Change;
                }

                // 递归处理容器
                if (element is LcContainerRef containerRef && containerRef.Container != null)
                {
                    // The walk recurses into every container reference whose Container is set,
                    // reaching references at any nesting depth.
                    UpdateBlockRefNamesInSpace(containerRef.Container, blockId, newBlockName);
                }
            }
        }
    }
}
