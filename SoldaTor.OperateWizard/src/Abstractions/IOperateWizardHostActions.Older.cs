/*
 * Host callbacks for opening properties, reporting a category change with its groups, and
 * confirming that usage should be cleared.
 */
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardHostActions
{
    void OpenPropertiesPanel();

    void CategoryChanged(
        string firstControl,
        string secondControl,
        IReadOnlyList<GroupModel> groups);

    bool ConfirmClearUsage(string categoryDisplayName);
}
