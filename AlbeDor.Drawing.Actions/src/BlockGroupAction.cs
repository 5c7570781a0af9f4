/*
 * Turns selected block references into block groups, refreshes selected block groups from their
 * blocks, and adds an update button to the element's tab groups. Drawing is passed on to
 * GroupAction. BlockGroup swaps each block reference in its parent set for a new LcBlockGroup that
 * shares the same Block.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class BlockGroupAction : GroupAction
    {
        public BlockGroupAction() { }

        public BlockGroupAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：BlockGroup");
        }

        /// <summary>
        /// Hides the base static Initilize, so it must be called on this class to register a shared
        /// instance both in ElementActions.BlockGroup and in LcDocument.ElementActions under
        /// BuiltinElementType.BlockGroup.
        /// </summary>
        internal static new void Initilize()
        {
            ElementActions.BlockGroup = new BlockGroupAction();
            LcDocument.ElementActions.Add(BuiltinElementType.BlockGroup, ElementActions.BlockGroup);
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            // The element must be an LcBlockGroup; any other element leaves the cast null and
            // reading BoundingBox throws.
            var bBox = (element as LcBlockGroup).BoundingBox;
            base.Draw(canvas, element, matrix);            
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            var bBox = (element as LcBlockGroup).BoundingBox;

            base.Draw(canvas, element,offset);           
        }

        public async void BlockGroup(string[] args)
        {
            await StartCreating();

            // Only LcBlockRef elements are kept, so the foreach cast below always holds; other
            // selected elements are left as they are.
            var selects = docRt.Action.SelectedElements
                .Where(e => e is LcBlockRef)
                .ToList();

            var updateSetting = UpdateSettings.OverrideProps;
           
            foreach (LcBlockRef e in selects)
            {
                // The parent must implement IElementSet, since the cast result is used without a
                // null check.
                var list = e.Parent as IElementSet;

                // The reference is removed first, so the new group takes its place in the same set
                // rather than existing beside it.
                list.RemoveElement(e);

                var newEle = new LcBlockGroup();

                newEle.Block = e.Block;
                newEle.Initilize(docRt.Document);
                newEle.Init();
                // Every group created here gets OverrideProps.
                newEle.UpdateSettings = updateSetting;

                list.InsertElement(newEle);
            }

            // Only the converted references are cleared from the selection.
            docRt.Action.ClearSelects(docEditor, selects);

            EndCreating();
        }

        public void UpdateBlockGroups(string[] args)
        {
            //1. 选中块组重建

            var selects = docRt.Action.SelectedElements
                .Where(e => e is LcBlockGroup).ToList();
            // With no block groups selected it returns before clearing, so the selection stays as
            // it was.
            if (selects.Count == 0)
                return;

            foreach (var ele in selects)
            {
                var blkGrp = ele as LcBlockGroup;
                blkGrp.UpdateFromBlock();
            }
             
            docRt.Action.ClearSelects();
        }

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var groups = base.GetTabButtonGroups();

            // The button's Name is the same text as the UpdateBlockGroups method name, and
            // IsCommand is set.
            var groupUpdate = new TabButtonGroup()
            {
                Buttons = new List<TabButton>()
                {
                    new TabButton() { Name = "UpdateBlockGroups", Text = "更新块组", IsCommand = true },
                },
            };

            groups.Add(groupUpdate);

            return groups;
        }

    }

}
