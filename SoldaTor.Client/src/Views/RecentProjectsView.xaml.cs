/*
 * Merges refresh requests into one dispatcher callback at Loaded priority, which asks the view
 * model to refresh only while the view is still loaded and visible. Both loading and visibility
 * changes ask for a detailed refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SoldaTor.Client.ViewModels;

namespace SoldaTor.Client.Views;

/// <summary>Interaction logic for RecentProjectsView.xaml</summary>
public partial class RecentProjectsView : UserControl
{
    private bool _refreshQueued;
    private bool _refreshDetailsQueued;

    /// <summary>Creates the view and subscribes to lifecycle transitions.</summary>
    public RecentProjectsView()
    {
        InitializeComponent();
        Loaded += (_, _) => RequestVisibleRefresh(refreshDetails: true);
        IsVisibleChanged += (_, _) => RequestVisibleRefresh(refreshDetails: true);
    }

    internal void RequestVisibleRefresh(bool refreshDetails = false)
    {
        if (!IsVisible) return;
        // OR-ing keeps a detailed request from being lost when a plain request arrives before the
        // queued callback runs. For example, true then false still refreshes details.
        _refreshDetailsQueued |= refreshDetails;
        if (_refreshQueued) return;

        _refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // The flags are read and cleared before the refresh starts, so a request made during
            // it queues a new callback.
            var refreshDetails = _refreshDetailsQueued;
            _refreshQueued = false;
            _refreshDetailsQueued = false;
            if (IsLoaded && IsVisible && DataContext is RecentProjectsViewModel model)
            {
                _ = model.RefreshOnReturnAsync(() => IsLoaded && IsVisible, refreshDetails);
            }
        }));
    }
}
