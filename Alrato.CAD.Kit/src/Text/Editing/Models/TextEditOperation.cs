/*
 * Operations a text edit can apply, from Set through case changes and Toggle.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public enum TextEditOperation
{
    Set,
    Replace,
    AddAffix,
    RemoveAffix,
    Upper,
    Lower,
    Title,
    Sentence,
    Toggle
}
