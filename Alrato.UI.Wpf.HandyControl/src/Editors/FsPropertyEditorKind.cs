/*
 * Lists property editor kinds; an unset value defaults to Automatic, which is zero.
 */
using HandyControl.Controls;

namespace Alrato.UI.Wpf.HandyControl.Editors;

public enum FsPropertyEditorKind
{
    Automatic,
    Text,
    MultilineText,
    Date,
    Percent
}
