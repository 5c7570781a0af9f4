/*
 * Immutable result that pairs one command button with the group name and category it was found
 * under; CategoryName and CommandId read straight through to the category's SecondControl and the
 * command's CommandId.
 */
using System.Reflection;

namespace SoldaTor.OperateWizard.Models
{
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public sealed class QuickCommandResult
    {
        internal QuickCommandResult(CategoryModel category, string groupName, ButtonModel command)
        {
            Category = category;
            GroupName = groupName;
            Command = command;
        }

        internal CategoryModel Category { get; }

        public ButtonModel Command { get; }

        public string GroupName { get; }

        public string CategoryName => Category.SecondControl;

        public string CommandId => Command.CommandId;
    }
}
