/*
 * Builds a search string for each button and matches queries against it. Build normalizes each
 * button's name, id, global name and note, optionally adds pinyin-derived variants of the name,
 * and stores the joined result in SearchKey. Matches then does a case-insensitive substring test
 * of the normalized query. A pinyin failure switches the index to plain fields for the rest of its
 * life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SoldaTor.OperateWizard.Models;
using Serilog;

namespace SoldaTor.OperateWizard.Search;

public sealed class OperateWizardSearchIndex
{
    /// <summary>
    /// Joins the fields; a query without this character can only match inside one field, never
    /// across a boundary.
    /// </summary>
    private const char FieldSeparator = '\u001f';
    private readonly IOperateWizardPinyinConverter _pinyin;
    private bool _pinyinFailureReported;

    public OperateWizardSearchIndex(IOperateWizardPinyinConverter? pinyin = null)
    {
        _pinyin = pinyin ?? new ToolGoodPinyinConverter();
    }

    private bool _pinyinAvailable = true;

    public bool IsPinyinAvailable => _pinyinAvailable;

    public void Build(IEnumerable<ButtonModel> buttons)
    {
        if (buttons == null) throw new ArgumentNullException(nameof(buttons));
        foreach (ButtonModel button in buttons)
        {
            if (button.IsSeparator)
            {
                button.SearchKey = string.Empty;
                continue;
            }
            string normalizedName = Normalize(button.CmdChsName);
            List<string> fields = new()
            {
                normalizedName,
                Normalize(button.CommandId),
                Normalize(button.CmdGlobalName),
                Normalize(button.CmdNote),
            };
            if (_pinyinAvailable)
            {
                try
                {
                    AddPinyinFields(button.CmdChsName, normalizedName, fields);
                }
                catch (Exception exception)
                {
                    // Disables pinyin for all later buttons and Build calls. Fields this button
                    // already received before the throw stay in its list.
                    _pinyinAvailable = false;
                    if (!_pinyinFailureReported)
                    {
                        _pinyinFailureReported = true;
                        Log.Warning(exception, "操作向导拼音索引初始化失败，降级为现有字段搜索");
                    }
                }
            }
            // Empty fields are dropped and case-insensitive duplicates removed before joining.
            button.SearchKey = string.Join(FieldSeparator.ToString(), fields
                .Where(field => field.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }
    }

    private void AddPinyinFields(string name, string normalizedName, ICollection<string> fields)
    {
        string full = Normalize(_pinyin.GetFullPinyin(name));
        string first = Normalize(_pinyin.GetFirstPinyin(name));
        fields.Add(full);
        fields.Add(first);
        // Each split point mixes raw text with pinyin on either side, so a query can give part of
        // the name as characters and the rest as pinyin. A 3-character name gets 2 + 4×2 + 2 = 12
        // added fields.
        for (int index = 1; index < name.Length; index++)
        {
            string prefix = name[..index];
            string suffix = name[index..];
            string normalizedPrefix = Normalize(prefix);
            string normalizedSuffix = Normalize(suffix);
            fields.Add(normalizedPrefix + Normalize(_pinyin.GetFullPinyin(suffix)));
            fields.Add(normalizedPrefix + Normalize(_pinyin.GetFirstPinyin(suffix)));
            fields.Add(Normalize(_pinyin.GetFullPinyin(prefix)) + normalizedSuffix);
            fields.Add(Normalize(_pinyin.GetFirstPinyin(prefix)) + normalizedSuffix);
        }
        fields.Add(normalizedName + full);
        fields.Add(normalizedName + first);
    }

    public static bool Matches(ButtonModel? button, string? query)
    {
        if (button == null || button.IsSeparator) return false;
        string normalized = Normalize(query);
        // A query that normalizes to empty matches nothing.
        return normalized.Length > 0 && button.SearchKey.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Drops whitespace, '-' and '_' and lowercases invariantly: " Draw_Line-2 " becomes
    /// "drawline2".
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        StringBuilder builder = new(value.Length);
        foreach (char ch in value)
            if (!char.IsWhiteSpace(ch) && ch != '-' && ch != '_') builder.Append(char.ToLowerInvariant(ch));
        return builder.ToString();
    }
}
