/*
 * Text editing actions on offer, with Edit first and so the default.
 */
namespace Alrato.CAD.Kit.Text.Editing.Models;

public enum TextEditingAction
{
    Edit,
    Copy,
    Exchange,
    Format,
    Extract,
    Join,
    Break
}
