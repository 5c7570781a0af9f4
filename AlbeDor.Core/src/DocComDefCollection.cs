/*
 * Keeps component definitions keyed by each item's Key, and marks every definition as coming from
 * the document as it is inserted.
 */
using AlbeDor.Core.Elements;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace AlbeDor.Core
{
public sealed class DocComDefCollection : KeyedCollection<string, LcComponentDefinition>
{
    protected override string GetKeyForItem(LcComponentDefinition item)
    {
        return item.Key;
    }

    protected override void InsertItem(int index, LcComponentDefinition item)
    {
        item.FromType = FromType.Document;
        base.InsertItem(index, item);
    }
}
}
