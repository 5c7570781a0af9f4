/*
 * Registers one shared instance as the element action for group-view definitions. It extends the
 * base group action's tab menu with a command button for generating a view. Both drawing overloads
 * hand their work unchanged to the base action.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class GroupViewAction : GroupAction, IElementDrawingTabMenu
    {
        internal static void Initilize()
        {
            ElementActions.GroupViewAction = new GroupViewAction();
            // The same instance stored in ElementActions is the one registered for the element
            // type, so both lookups return one object.
            LcDocument.ElementActions.Add(BuiltinElementType.LcGroupViewDef, ElementActions.GroupViewAction);
        }
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            base.Draw(canvas, element, matrix);
        }
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            base.Draw(canvas, element, offset);
        }

        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            // Starts from the base groups so the inherited buttons stay, then appends one more
            // group holding a single command button.
            var groups = base.GetTabButtonGroups();
            var blockTabButton = new TabButtonGroup
            {
                Buttons = new List<TabButton>
                {
                    new TabButton
                    {
                        Name = "GenerateGroupView",
                        Text = "生成视图",
                        IsCommand = true
                    }
                }
            };
            groups.Add(blockTabButton);
            return groups;
        }
    }
}
