using System.Windows;

namespace Alrato.CAD.Kit.Review.Annotations.Views;

/// <summary>Asks what to do with unsaved changes when an editor closes.</summary>
internal static class NoteCloseChoice
{
    /// <summary>
    /// With <paramref name="canSave"/> the user may save, discard or keep editing; without it only
    /// discard or keep editing. Closing the box keeps editing.
    /// </summary>
    internal static NoteCloseDecision Ask(Window owner, bool canSave)
    {
        var result = canSave
            ? MessageBox.Show(owner, "有未保存的修改。是否保存？\n是：保存并关闭；否：放弃修改；取消：继续编辑。", "批注", MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
            : MessageBox.Show(owner, "有未保存的修改，关闭将放弃它们。是否放弃？", "批注", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        return result switch
        {
            MessageBoxResult.Yes => NoteCloseDecision.Save,
            MessageBoxResult.No or MessageBoxResult.OK => NoteCloseDecision.Discard,
            _ => NoteCloseDecision.Continue,
        };
    }
}
