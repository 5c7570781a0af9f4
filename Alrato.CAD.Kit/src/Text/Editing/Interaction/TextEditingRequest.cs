/*
 * Carries one request from the editing window to TextEditingBackend.Prepare: the action, the
 * checked keys in order, per-key values and the options each action reads.
 */
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Interaction;

internal sealed record TextEditingRequest(
    TextEditingAction Action,
    IReadOnlyList<string> Keys,
    IReadOnlyDictionary<string, string> Values,
    TextEditOptions? Edit,
    TextFormatOptions Format,
    bool CarryInline,
    string Separator,
    int BreakOffset);
