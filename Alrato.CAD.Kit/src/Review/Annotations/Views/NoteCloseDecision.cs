/*
 * Choices when closing a note view; Continue, being zero, is the default.
 */
namespace Alrato.CAD.Kit.Review.Annotations.Views;

internal enum NoteCloseDecision
{
    Continue,
    Save,
    Discard
}
