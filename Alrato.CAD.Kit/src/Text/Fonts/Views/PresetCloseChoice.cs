/*
 * Choices on closing a preset editor; Save is zero and the default.
 */
namespace Alrato.CAD.Kit.Text.Fonts.Views;

internal enum PresetCloseChoice
{
    Save,
    Discard,
    ContinueEditing
}
