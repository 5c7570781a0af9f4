/*
 * Holds one entity's key, field values and read errors; the constructor copies each input into a
 * fresh collection wrapped read-only.
 */
using System.Collections.ObjectModel;

namespace Alrato.CAD.Kit.Selection.Query.Models;

/// <summary>从 AcDbEntity 一次事务只读读取得到的不可变字段快照；不缓存事务外对象。</summary>
public sealed class SelectionEntitySnapshot
{
    public string Key { get; }
    public IReadOnlyDictionary<SelectionField, SelectionValue> Values { get; }
    public IReadOnlyList<string> Errors { get; }

    public SelectionEntitySnapshot(string key,
        IDictionary<SelectionField, SelectionValue> values,
        IEnumerable<string>? errors = null)
    {
        Key = key ?? throw new ArgumentNullException(nameof(key));
        // Copying before wrapping keeps later edits to the caller's dictionary out, and a null
        // values argument throws from the Dictionary constructor.
        Values = new ReadOnlyDictionary<SelectionField, SelectionValue>(
            new Dictionary<SelectionField, SelectionValue>(values));
        Errors = new List<string>(errors ?? Array.Empty<string>()).AsReadOnly();
    }
}
