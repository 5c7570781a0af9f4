// Stand-in for the Selector of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds (the
// toolkit is not served): a multiple-selection WPF list whose selection is kept in SelectedItems.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alrato.UI.Wpf.Toolkit.Primitives;

public delegate void ItemSelectionChangedEventHandler(object sender, ItemSelectionChangedEventArgs e);

public class ItemSelectionChangedEventArgs : RoutedEventArgs
{
    public ItemSelectionChangedEventArgs(RoutedEvent routedEvent, object source, object? item, bool isSelected)
        : base(routedEvent, source)
    {
        Item = item;
        IsSelected = isSelected;
    }

    public object? Item { get; }

    public bool IsSelected { get; }
}

public class Selector : ListBox
{
    public static readonly RoutedEvent ItemSelectionChangedEvent =
        EventManager.RegisterRoutedEvent("ItemSelectionChanged", RoutingStrategy.Bubble,
            typeof(ItemSelectionChangedEventHandler), typeof(Selector));

    public Selector()
    {
        SelectionMode = SelectionMode.Multiple;
        ((INotifyCollectionChanged)SelectedItems).CollectionChanged += OnSelectedItemsCollectionChanged;
    }

    /// <summary>True while the selection is being rewritten from the value, not by the user.</summary>
    protected bool IsSynchronizingSelection { get; private set; }

    /// <summary>Selects or unselects one item; false when the item cannot be changed.</summary>
    protected virtual bool ApplyItemSelection(object? item, bool isSelected)
    {
        if (item is null || !Items.Contains(item)) return false;
        if (isSelected && !SelectedItems.Contains(item)) SelectedItems.Add(item);
        else if (!isSelected) SelectedItems.Remove(item);
        return true;
    }

    public new virtual void SelectAll() => base.SelectAll();

    public virtual void UnSelectAll() => UnselectAll();

    /// <summary>Replaces the selection with the given items, as a synchronisation.</summary>
    protected void UpdateSelectedItems(object[] items) => SetSelectionItems(items);

    protected void SetSelectionItems(IEnumerable<object> items)
    {
        bool wasSynchronizing = IsSynchronizingSelection;
        IsSynchronizingSelection = true;
        try
        {
            var wanted = items.ToList();
            foreach (var item in SelectedItems.Cast<object>().Where(item => !wanted.Contains(item)).ToList())
                SelectedItems.Remove(item);
            foreach (var item in wanted.Where(item => !SelectedItems.Contains(item)))
                SelectedItems.Add(item);
        }
        finally { IsSynchronizingSelection = wasSynchronizing; }
    }

    protected virtual void OnSelectedItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
        if (IsSynchronizingSelection) return;
        foreach (var item in (IEnumerable?)args.OldItems ?? new object[0])
            OnItemSelectionChanged(new ItemSelectionChangedEventArgs(ItemSelectionChangedEvent, this, item, false));
        foreach (var item in (IEnumerable?)args.NewItems ?? new object[0])
            OnItemSelectionChanged(new ItemSelectionChangedEventArgs(ItemSelectionChangedEvent, this, item, true));
    }

    protected virtual void OnItemSelectionChanged(ItemSelectionChangedEventArgs args) => RaiseEvent(args);
}
