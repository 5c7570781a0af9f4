/*
 * Applies content edits, moves content between single-line and multiline text, merges several
 * texts into one, and checks formatting options. Each method parses raw text through TextSyntax,
 * using the owning value's Multiline flag, and works on the plain-text offsets it exposes. Where
 * formatting cannot be carried over without loss, it either rebuilds encoded plain text or throws
 * NotSupportedException, depending on the case.
 */
using Alrato.CAD.Kit.Text.Editing.Models;

namespace Alrato.CAD.Kit.Text.Editing.Calculation;

public static class TextContentRules
{
    public static string Edit(TextContentValue source, TextEditOptions options)
    {
        if (source is null || options is null) throw new ArgumentNullException(source is null ? nameof(source) : nameof(options));
        TextSyntax syntax = TextSyntax.Parse(source.Raw, source.Multiline);
        // Set keeps the raw text, formatting codes included, when the plain text already matches.
        // AddAffix inserts the suffix first and reparses, because Insert returns raw text whose
        // new offsets are needed before the prefix goes in at 0.
        return options.Operation switch
        {
            TextEditOperation.Set => source.PlainText == options.Value ? source.Raw : syntax.Set(options.Value),
            TextEditOperation.Replace => syntax.Replace(options.Value, options.Replacement),
            TextEditOperation.AddAffix => TextSyntax.Parse(syntax.Insert(syntax.Plain.Length, options.Suffix), source.Multiline).Insert(0, options.Value),
            TextEditOperation.RemoveAffix => RemoveAffix(syntax, source.Multiline, options.Value, options.Suffix),
            TextEditOperation.Upper or TextEditOperation.Lower or TextEditOperation.Title or TextEditOperation.Sentence or TextEditOperation.Toggle => syntax.ChangeCase(options.Operation),
            _ => throw new ArgumentOutOfRangeException(nameof(options)),
        };
    }

    static string RemoveAffix(TextSyntax text, bool multiline, string prefix, string suffix)
    {
        // Prefix and suffix are removed independently and only on an ordinal match, with a reparse
        // in between. For plain "AB-12-AB" with "AB-" and "-AB" the result is "12"; with no match
        // the raw text comes back unchanged.
        string prefixed = text.Plain.StartsWith(prefix, StringComparison.Ordinal) ? text.Remove(0, prefix.Length) : text.Raw;
        TextSyntax current = TextSyntax.Parse(prefixed, multiline);
        return current.Plain.EndsWith(suffix, StringComparison.Ordinal) ? current.Remove(current.Plain.Length - suffix.Length, suffix.Length) : prefixed;
    }

    public static string Transfer(TextContentValue source, TextContentValue target, bool carryInline = true)
    {
        TextSyntax from = TextSyntax.Parse(source.Raw, source.Multiline);
        TextSyntax to = TextSyntax.Parse(target.Raw, target.Multiline);
        string content = source.PlainText ?? from.Plain;
        // Without inline formatting, only plain content is written into the target's own
        // formatting, and equal plain text keeps the target's raw text. A null source PlainText
        // falls back to the parsed plain text.
        if (!carryInline) return target.PlainText == content ? target.Raw : to.Set(content);
        // Raw text is copied verbatim between texts of the same kind and converted when going from
        // single-line to multiline. Multiline to single-line succeeds only when nothing but plain
        // text would be lost.
        if (source.Multiline == target.Multiline) return source.Raw;
        if (!source.Multiline && target.Multiline) return from.AsMultiline();
        if (from.HasFormat || from.HasProtectedContent) throw new NotSupportedException("跨单/多行类型不能无损携带局部格式或堆叠，请明确选择仅内容。");
        return TextSyntax.Encode(content, target.Multiline);
    }

    public static string Join(TextContentValue anchor, IEnumerable<TextContentValue> sources, string separator)
    {
        if (sources is null) throw new ArgumentNullException(nameof(sources));
        string raw = anchor.Raw;
        TextSyntax sharedFormat = TextSyntax.Parse(raw, anchor.Multiline);
        // Each source goes through Transfer into an empty multiline target, so single-line sources
        // are converted and multiline ones stay raw. Each portion is then isolated and joined with
        // the encoded separator; with no sources the anchor's raw text is returned.
        if (anchor.Multiline)
        {
            List<TextSyntax> portions = [sharedFormat];
            foreach (TextContentValue source in sources)
                portions.Add(TextSyntax.Parse(Transfer(source, new TextContentValue(string.Empty, true), carryInline: true), multiline: true));
            return portions.Count == 1 ? anchor.Raw : string.Join(TextSyntax.Encode(separator, multiline: true), portions.Select(portion => portion.Isolate()));
        }

        // DBText 共享一组局部格式；任何来源独段或局部样式都不能无声并入纯文字。
        if (sharedFormat.HasFormat) throw new NotSupportedException("带 %% 局部格式开关的 DBText 不能无损合并，请先明确整理格式。");
        foreach (TextContentValue source in sources)
        {
            if (TextSyntax.Parse(source.Raw, source.Multiline).HasFormat) throw new NotSupportedException("单行合并不能携带无法封闭的来源局部格式。");
            // This Transfer sits outside the try, so a multiline source with protected content
            // still throws.
            string piece = Transfer(source, new TextContentValue(string.Empty, false), carryInline: true);
            string expectedPlain = TextSyntax.Parse(raw, multiline: false).Plain + separator + TextSyntax.Parse(piece, multiline: false).Plain;
            // Raw pieces joined together may not parse to the joined plain texts, so the candidate
            // is reparsed. If it gains format codes, changes its plain text or fails to parse, the
            // result is rebuilt from the expected plain text. Each pass builds on the result of
            // the last.
            string candidate = raw + TextSyntax.Encode(separator, multiline: false) + piece;
            try
            {
                TextSyntax merged = TextSyntax.Parse(candidate, multiline: false);
                raw = merged.HasFormat || merged.Plain != expectedPlain ? TextSyntax.Encode(expectedPlain, multiline: false) : candidate;
            }
            catch (NotSupportedException)
            {
                raw = TextSyntax.Encode(expectedPlain, multiline: false);
            }
        }
        return raw;
    }

    public static IReadOnlyList<int> BreakOffsets(string raw) => TextSyntax.Parse(raw, multiline: false).BreakOffsets();

    public static void ValidateFormat(TextFormatOptions options, bool multiline)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        // Range checks come first, so a NaN WidthFactor on multiline text raises
        // ArgumentOutOfRangeException, not NotSupportedException. Null fields pass every check.
        if (new[] { options.Height, options.WidthFactor, options.MTextWidthFactor }
            .Any(value => value is not null && (!Finite(value.Value) || value.Value <= 0)))
            throw new ArgumentOutOfRangeException(nameof(options), "字高和宽度因子必须是有限正数。");
        // MTextWidth may be zero, unlike height and the width factors.
        if ((options.Rotation is not null && !Finite(options.Rotation.Value)) ||
            (options.MTextWidth is not null && (!Finite(options.MTextWidth.Value) || options.MTextWidth.Value < 0)))
            throw new ArgumentOutOfRangeException(nameof(options), "角度必须有限，文本框宽度必须非负。");
        // Multiline text rejects WidthFactor; single-line text rejects both MText fields and any
        // ClearInline flag.
        if ((multiline && options.WidthFactor is not null) ||
            (!multiline && (options.MTextWidth is not null || options.MTextWidthFactor is not null || options.ClearInline != 0)))
            throw new NotSupportedException("当前对象不支持所勾选的宽度或局部格式字段。");
        if (options.MTextWidthFactor is not null && (options.ClearInline & TextInlineFormat.Width) != 0)
            throw new ArgumentException("设置 MText 字宽比与清除局部字宽不能同时勾选。", nameof(options));
        if ((options.ClearInline & ~(TextInlineFormat.Font | TextInlineFormat.Height | TextInlineFormat.Width | TextInlineFormat.Color | TextInlineFormat.Tracking | TextInlineFormat.Oblique | TextInlineFormat.Decoration | TextInlineFormat.Alignment)) != 0) throw new ArgumentOutOfRangeException(nameof(options));
        // A name left null passes; one that is set must contain a non-whitespace character.
        if ((options.StyleName is not null && string.IsNullOrWhiteSpace(options.StyleName)) ||
            options.LayerName is not null && string.IsNullOrWhiteSpace(options.LayerName))
            throw new ArgumentException("已授权的样式/图层名称不能为空。", nameof(options));
    }

    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
