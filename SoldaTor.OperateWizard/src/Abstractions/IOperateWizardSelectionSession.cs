/*
 * Tracks the selected controls for each drawing document. ActivateDocument returns the selection
 * for a document from the valid selections and the current controls. SaveSelection records the
 * current pair.
 */
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardSelectionSession
{
    OperateWizardSelectionState ActivateDocument(
        string? documentPath,
        bool isNamedDrawing,
        bool preserveCurrentSelectionWhenMissing,
        IReadOnlyList<OperateWizardSelectionState> validSelections,
        string currentFirstControl,
        string currentSecondControl);

    void SaveSelection(
        IReadOnlyList<OperateWizardSelectionState> validSelections,
        string firstControl,
        string secondControl);
}
