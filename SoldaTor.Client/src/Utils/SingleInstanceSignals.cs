/*
 * Wraps named auto-reset events that processes share. The instance that creates the activation
 * event is primary; later launches set navigation events before activation, so the primary can
 * read which page was requested.
 */
using System;
using System.Threading;

namespace SoldaTor.Client.Utils;

internal sealed class SingleInstanceSignals : IDisposable
{
    public EventWaitHandle Navigation { get; }
    private EventWaitHandle RecentProjectsNavigation { get; }
    public EventWaitHandle Activation { get; }
    public bool IsPrimary { get; }

    public SingleInstanceSignals(string eventName)
    {
        Navigation = new EventWaitHandle(false, EventResetMode.AutoReset,
            eventName + "-NavigationRequest");
        EventWaitHandle? recentProjectsNavigation = null;
        try
        {
            recentProjectsNavigation = new EventWaitHandle(false, EventResetMode.AutoReset,
                eventName + "-RecentProjectsRequest");
            // Created last, so isPrimary is true only when no process already holds this event
            // name.
            Activation = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out var isPrimary);
            RecentProjectsNavigation = recentProjectsNavigation;
            IsPrimary = isPrimary;
        }
        catch
        {
            // Releases the handles already created before rethrowing, because Dispose never runs
            // on a partly built object.
            recentProjectsNavigation?.Dispose();
            Navigation.Dispose();
            throw;
        }
    }

    public void Activate(bool requestNavigation)
    {
        if (requestNavigation) Navigation.Set();
        Activation.Set();
    }

    public void Activate(ClientLaunchPage? page)
    {
        if (page == ClientLaunchPage.RecentProjects)
            RecentProjectsNavigation.Set();
        // RecentProjects sets only its own event plus Activation, while PublicLibrary also sets
        // Navigation.
        Activate(page is ClientLaunchPage.PublicLibrary);
    }

    public ClientLaunchPage? TakeNavigation()
    {
        // Both events are polled without blocking, which resets each one, and RecentProjects takes
        // priority when both were set.
        var publicLibrary = Navigation.WaitOne(0);
        if (RecentProjectsNavigation.WaitOne(0))
            return ClientLaunchPage.RecentProjects;
        return publicLibrary ? ClientLaunchPage.PublicLibrary : null;
    }

    public void Dispose()
    {
        Activation.Dispose();
        RecentProjectsNavigation.Dispose();
        Navigation.Dispose();
    }
}
