/*
 * Callbacks the wizard makes into its host: opening panels, reporting a category change with its
 * groups, and confirming a usage clear.
 */
using System.Collections.Generic;
using SoldaTor.OperateWizard.Models;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardHostActions
{
    void OpenBackupSettings();

    void OpenPropertiesPanel();

    void CategoryChanged(
        string firstControl,
        string secondControl,
        IReadOnlyList<GroupModel> groups);

    bool ConfirmClearUsage(
        string categoryDisplayName);
}
