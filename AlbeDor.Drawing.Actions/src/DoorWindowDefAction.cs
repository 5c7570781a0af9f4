/*
 * Registers one shared action for door and window definition elements and adds an edit button and
 * a refresh button to the group tab menu. Both drawing overloads hand straight to GroupAction, so
 * these elements render as ordinary groups. Calling Initilize makes the instance reachable through
 * ElementActions and the document's action table.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using AlbeDor.Runtime;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Element action for door and window definitions: group behaviour plus buttons to edit and
    /// refresh the detail.
    /// </summary>
    public class DoorWindowDefAction : GroupAction, IElementDrawingTabMenu
    {
        internal static void Initilize()
        {
            // Registers the single shared instance under BuiltinElementType.DoorWindowDef.
            ElementActions.DoorWindowDef = new DoorWindowDefAction();
            // The same object is stored in both places, so either lookup reaches one instance.
            LcDocument.ElementActions.Add(BuiltinElementType.DoorWindowDef, ElementActions.DoorWindowDef);
        }
        
        /// <summary>
        /// Neither Draw overload adds drawing of its own; each only forwards its arguments to the
        /// base.
        /// </summary>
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
            // The extra group is appended after the groups from GroupAction.
            var groups = base.GetTabButtonGroups();
            var blockTabButton = new TabButtonGroup
            {
                Buttons = new List<TabButton>
                {
                    new TabButton
                    {
                        // The two buttons differ only in Name and Text, and both are marked as
                        // commands.
                        Name = "DoorWindowStyleEdit",
                        Text = "编辑大样",
                        IsCommand = true
                    },
                    new TabButton
                    {
                        Name = "DoorWindowStyleFresh",
                        Text = "刷新大样",
                        IsCommand = true
                    },
                }
            };
            groups.Add(blockTabButton);
            return groups;
        }
    }
}
