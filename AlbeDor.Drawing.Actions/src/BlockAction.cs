/*
 * Builds a named block from chosen elements and places a reference to it where those elements
 * were. ExecCreate shows the block definition window repeatedly, and each OK return carries an
 * action that picks the insertion point, picks elements, or creates the block. Any other action or
 * dialog result ends the loop. CreateBlock fills a new or existing block with the selected
 * elements, moved relative to the base point, and inserts a block reference translated back by
 * that point.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions
{
    public class BlockAction : ContainerAction
    {
        /// <summary>
        /// Set from the window just before CreateBlock; true reuses and clears the existing block
        /// of that name instead of adding a new one.
        /// </summary>
        bool isReplace=false;
        public LcDocument lcDocument;
        public BlockAction(IDocumentEditor docEditor) : base(docEditor)
        {
            lcDocument = docRt.Document;
        }
        public async void ExecCreate(string[] args)
        {
            this.currExcuteName = "CreateBlock";
            StartAction();
            
            PointInputer pointInputer = new PointInputer(docEditor);
            ElementSetInputer elementSetInputer = new ElementSetInputer(docEditor);

            IBlockDefWindow win = (IBlockDefWindow)AppRuntime.UISystem.CreateWindow("BlockDefWindow",new object[] { "Block", docRt.Document });


            //1.预选择
            if (docRt.Action.SelectedElements.Count > 0)
            {
                // The window starts with a copy of the current selection.
                selectedElements = new List<LcElement>(this.docRt.Action.SelectedElements);
                win.Elements = selectedElements;
            }

            // Reset before the dialog, so a block made without picking a point uses a
            // default-constructed vector as its base point.
            this.basePoint = new Vector2();
            //选择对象
            while (AppRuntime.UISystem.ShowDialog(win) ==   LcDialogResult.OK)
            {
               
                if (win.CurrentAction == "SelectPoint") { 
                    //基点
                    InputResult result = await pointInputer.Execute("输入插入点：", false);
                    // A reply without a point keeps the previous base point.
                    if (result.ValueX != null)
                    {
                        basePoint = (Vector2)(result.ValueX);
                        win.BasePoint = basePoint;
                    }
                }
                else if (win.CurrentAction == "SelectObjects")
                {
                    //选择对象
                    InputResult result = await elementSetInputer.Execute("选择元素：");
                    selectedElements = (List<LcElement>)(result.ValueX);
                    win.Elements = selectedElements;
                }
                else if (win.CurrentAction == "OK")
                {
                    //Ok生成图块
                    if (selectedElements == null) {
                        // Pressing OK with nothing selected shows the window's message and reopens
                        // the dialog instead of creating the block.
                        win.ShowMessage();
                        continue;
                    }
                    this.containerName = win.BlockName;
                    this.isReplace = win.IsReplace;
                    CreateBlock();
                    this.docRt.Action.CancelAll();
                    break;

                }
                else
                {
                    break;
                }

            }
            EndAction();
        }
        void CreateBlock()
        {
            LcDocument doc = this.docRt.Document;
            LcBlock block = null;
           
            if (isReplace)
            {
                // Looks up the block by name and clears its contents before the new elements go
                // in.
                block = doc.Blocks[containerName];
                block.Clear();
            }
            else
            {
                //根据选择的元素，创建图块
                block = doc.CreateObject<LcBlock>();
                block.Name = containerName;
                block.BasePoint = Vector2.Zero;
                doc.Blocks.Add(block);
            }
            if (selectedElements != null)
            {
                //转移这些图元到图块，同时删除源vport
                foreach (LcElement element in selectedElements)
                {
                    // Each element leaves the active element set before joining the block.
                    this.vportRt.ActiveElementSet.RemoveElement(element);
                    if (element is LcAttributeDefinition)
                    {
                        LcAttributeDefinition definition = element as LcAttributeDefinition;
                        // Attribute definitions get their text reset to NormalTextstring and move
                        // from the set's list to the block's list, which is created on first use.
                        definition.TextString = definition.NormalTextstring;
                        this.vportRt.ActiveElementSet.AttributeDefinitions.Remove(definition);

                        //属性描述是一起的
                        if (block.AttributeDefinitions == null)
                        {
                            block.AttributeDefinitions = new List<LcAttributeDefinition>();
                        }
                        block.AttributeDefinitions.Add(definition);

                    }

                    // Elements are stored relative to the base point. With a base of (2,1), an
                    // element at (10,5) is stored at (8,4), and the reference's translation below
                    // puts it back at (10,5).
                    element.Translate(-basePoint);
                    block.InsertElement(element);

                }


                // Runs after all elements are inserted, so each one gets the post-insert call once
                // the block holds the whole batch.
                foreach (var item in block.Elements)
                {
                    item.OnBatchInsertAfter();
                }
            }
            LcBlockRef blkRef = doc.CreateObject<LcBlockRef>(block);
            blkRef.Matrix = Matrix3.GetTranslate(this.basePoint);
            //块引用加到vport

            this.vportRt.ActiveElementSet.InsertElement(blkRef);
        }

        public void Replace(string[] args)
        {
        }
    }
}
