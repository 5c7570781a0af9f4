/*
 * Immutable snapshot of a planned structural text edit: the source edit preview, shared state,
 * kind of edit, the options for each edit kind, the planned items, resulting changes and rejection
 * messages.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Text.Editing.Services;

/// <summary>不可变的样式、魔术字符串、装饰和对齐预览。</summary>
public sealed class TextStructurePreview
{
    internal TextStructurePreview(
        TextEditingPreview source, TextStructureState state, TextStructureKind kind,
        Models.TextConversionOptions conversion, Models.TextMaskOptions mask,
        Models.TextJustificationOptions justification,
        IEnumerable<TextStructureItem> items, IEnumerable<TextEditingChange> changes,
        IEnumerable<string> rejected)
    {
        Source = source; State = state; Kind = kind;
        Conversion = conversion; Mask = mask; Justification = justification;
        // The sequences are copied into read-only arrays, so later changes to the caller's
        // collections do not alter the preview.
        Items = Array.AsReadOnly(items.ToArray());
        Changes = Array.AsReadOnly(changes.ToArray());
        Rejected = Array.AsReadOnly(rejected.ToArray());
    }

    internal TextEditingPreview Source { get; }

    internal TextStructureState State { get; }

    internal TextStructureKind Kind { get; }

    internal IReadOnlyList<TextStructureItem> Items { get; }

    public Models.TextConversionOptions Conversion { get; }

    public Models.TextMaskOptions Mask { get; }

    public Models.TextJustificationOptions Justification { get; }

    public IReadOnlyList<TextEditingChange> Changes { get; }

    public IReadOnlyList<string> Rejected { get; }
}
