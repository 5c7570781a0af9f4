using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace AlbeDor.Drawing.Actions.Tests;

/// <summary>
/// The engine is started on the one STA thread the preview's start requires, so every test runs its
/// body on the same STA thread.
/// </summary>
internal static class Sta
{
    private static readonly BlockingCollection<System.Action> Work = new();

    static Sta()
    {
        var thread = new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(System.Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception error) { failure = error; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
