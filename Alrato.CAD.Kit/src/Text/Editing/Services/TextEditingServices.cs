/*
 * Reads text entities into flat entries, and prepares formatting edits as a preview that is
 * applied in a later step. Read expands the given ids inside one transaction and turns each into a
 * TextEditingEntry. Prepare walks the same expansion through a TextEditingBatch, which collects
 * mutations, change rows and rejected messages, and its Finish call produces the
 * TextEditingPreview. Apply passes that preview to TextEditingCad.Apply, so Prepare must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Services;

public sealed record TextEditingChange(
    string Key,
    string Before,
    string After,
    string Fields,
    bool Delete = false,
    bool Create = false);

public sealed record TextEditingEntry(
    ObjectId Id,
    string Key,
    string Kind,
    TextContentValue Content,
    string Display,
    bool CanEdit,
    string Reason,
    string Style,
    string Layer,
    double Height,
    double Rotation,
    double WidthFactor,
    double MTextWidth);

public sealed class TextEditingPreview
{
    /// <summary>
    /// Every input is copied into read-only collections, so later changes to the caller's
    /// dictionary or sequences do not reach the preview.
    /// </summary>
    internal TextEditingPreview(Database database, string operation, Dictionary<ObjectId, string> guards, IEnumerable<TextMutation> mutations,
        IEnumerable<TextEditingChange> changes, IEnumerable<string> rejected, IEnumerable<ObjectId> spaceMembers)
    {
        // The database is held only as its native pointer, together with the space that is current
        // when the preview is built.
        Database = database.UnmanagedObject;
        Space = database.CurrentSpaceId;
        Operation = operation;
        Guards = new ReadOnlyDictionary<ObjectId, string>(new Dictionary<ObjectId, string>(guards));
        Mutations = Array.AsReadOnly(mutations.ToArray());
        Changes = Array.AsReadOnly(changes.ToArray());
        Rejected = Array.AsReadOnly(rejected.ToArray());
        SpaceMembers = Array.AsReadOnly(spaceMembers.ToArray());
    }

    internal nint Database { get; }
    internal ObjectId Space { get; }
    internal IReadOnlyDictionary<ObjectId, string> Guards { get; }
    internal IReadOnlyList<TextMutation> Mutations { get; }
    internal IReadOnlyList<ObjectId> SpaceMembers { get; }
    public string Operation { get; }
    public IReadOnlyList<TextEditingChange> Changes { get; }
    public IReadOnlyList<string> Rejected { get; }
}

public sealed class TextExtractionService
{
    public IReadOnlyList<TextEditingEntry> Read(
        Database database, IEnumerable<ObjectId> ids, CancellationToken token = default)
    {
        // Ensure runs before the transaction is started.
        TextEditingCad.Ensure(database);
        List<TextEditingEntry> items = [];

        using Transaction tr = database.TransactionManager.StartTransaction();
        // Expand may yield a different set of ids than the ones passed in. Each resulting id is
        // read inside this same transaction.
        foreach (ObjectId id in TextEditingCad.Expand(database, tr, ids))
        {
            // Cancellation is checked once per entity, so a cancelled read throws instead of
            // returning a partial list.
            token.ThrowIfCancellationRequested();
            items.Add(TextEditingCad.Read(database, tr, id));
        }

        return items.AsReadOnly();
    }
}

public sealed class TextFormatService
{
    public TextEditingPreview Prepare(
        Database database, IEnumerable<ObjectId> ids,
        TextFormatOptions options, CancellationToken token = default)
    {
        using TextEditingBatch batch = new(database, token);
        foreach (ObjectId id in TextEditingCad.Expand(database, batch.Transaction, ids))
        {
            // Reading happens outside the try, so a NotSupportedException from Read ends the whole
            // preparation. The same exception from Require, validation or parsing rejects only
            // this item.
            TextEditingEntry item = batch.Read(id);
            try
            {
                batch.Require(item);
                TextContentRules.ValidateFormat(options, item.Content.Multiline);
                // raw stays null unless inline clearing or an MText width factor is requested. The
                // width-factor step reparses the cleared text when there is one, so both edits
                // stack.
                string? raw = options.ClearInline == TextInlineFormat.None
                    ? null : TextSyntax.Parse(item.Content.Raw, true).Clear(options.ClearInline);
                if (options.MTextWidthFactor is double mtextWidth)
                    raw = TextSyntax.Parse(raw ?? item.Content.Raw, true).SetWidthFactor(mtextWidth);
                batch.Add(item, raw, options, Summary(options));
            }
            catch (NotSupportedException exception)
            {
                // The rejection is recorded as the key followed by the exception message, and the
                // loop moves on to the next id.
                batch.Rejected.Add(item.Key + ": " + exception.Message);
            }
        }

        return batch.Finish("格式授权");
    }

    /// <summary>
    /// Lists only the options that are set, in a fixed order, with numbers in invariant round-trip
    /// form. For example, Height 2.5 and Rotation 0 give "字高=2.5；旋转(弧度)=0". With nothing set, it
    /// returns an empty string.
    /// </summary>
    internal static string Summary(TextFormatOptions options)
    {
        List<string> parts = [];
        if (options.StyleName is not null) parts.Add("样式=" + options.StyleName);
        if (options.LayerName is not null) parts.Add("图层=" + options.LayerName);
        if (options.Height is double height) parts.Add(FormattableString.Invariant($"字高={height:R}"));
        if (options.Rotation is double rotation) parts.Add(FormattableString.Invariant($"旋转(弧度)={rotation:R}"));
        if (options.WidthFactor is double width) parts.Add(FormattableString.Invariant($"DBText 宽度因子={width:R}"));
        if (options.MTextWidth is double box) parts.Add(FormattableString.Invariant($"MText 框宽={box:R}"));
        if (options.MTextWidthFactor is double factor) parts.Add(FormattableString.Invariant($"MText 字宽比={factor:R}"));
        if (options.ClearInline != TextInlineFormat.None) parts.Add("清除局部覆盖=" + options.ClearInline);
        return string.Join("；", parts);
    }

    /// <summary>
    /// Forwards to the shared apply routine, which receives the preview built by Prepare.
    /// </summary>
    public TextEditingApplyResult Apply(
        Database database, TextEditingPreview preview, CancellationToken token = default)
        => TextEditingCad.Apply(database, preview, token);
}
