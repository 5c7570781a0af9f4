/*
 * Selection memory for each document. ActivateDocument returns the selection to use for a
 * document, chosen from the valid selections and the current control pair. SaveSelection takes the
 * valid selections and the current pair.
 */
using System.Collections.Generic;
using SoldaTor.OperateWizard.State;

namespace SoldaTor.OperateWizard.Abstractions;

public interface IOperateWizardSelectionSession
{
    OperateWizardSelectionState ActivateDocument(
        string documentPath,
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
