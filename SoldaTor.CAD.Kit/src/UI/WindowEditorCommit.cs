/*
 * Walks a visual tree depth-first and pushes pending edits from number boxes, text boxes and data
 * grids into their bindings. It reports whether every commit succeeded and whether no element has
 * a validation error.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alrato.UI.Wpf.Controls;

namespace SoldaTor.CAD.Kit.UI;

public static class WindowEditorCommit
{
    public static bool TryCommitEditors(DependencyObject root)
    {
        var committed = true;
        switch (root)
        {
            case FsNumberBox numberBox:
                // The &= operator on bool does not short-circuit, so later editors and child
                // elements are still committed after one fails.
                committed &= numberBox.CommitInput();
                break;
            case TextBox textBox:
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                break;
        }

        if (root is DataGrid dataGrid)
        {
            committed &= dataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            committed &= dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        committed &= !Validation.GetHasError(root);

        var childrenCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childrenCount; index++)
        {
            committed &= TryCommitEditors(VisualTreeHelper.GetChild(root, index));
        }

        return committed;
    }
}
