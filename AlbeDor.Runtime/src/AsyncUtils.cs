/*
 * Runs an action on a thread-pool task after a blocking sleep of delay milliseconds (1 by
 * default). Any exception the action throws goes to AppRuntime.UISystem.ShowException instead of
 * faulting the returned task.
 */
using System;
using System.Threading.Tasks;

namespace AlbeDor.Runtime
{
    public static class AsyncUtils
    {
        public static Task Execute(Action action, int delay = 1)
        {
            return Task.Run(() =>
            {
                System.Threading.Thread.Sleep(delay);
                try
                {
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    AppRuntime.UISystem.ShowException(ex);
                }
            });
        }
    }
}
