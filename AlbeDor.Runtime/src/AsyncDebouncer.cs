/*
 * Runs an asynchronous action once, after calls to Trigger have stopped for a set delay. Each
 * Trigger records the UTC time and restarts a one-shot timer. When the timer fires, the callback
 * checks that the full delay has passed since the last trigger, then awaits the action on the
 * timer's thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlbeDor.Runtime
{
    // 异步防抖

    public class AsyncDebouncer : IDisposable
    {
        private readonly Timer _timer;
        private readonly Func<Task> _asyncAction;
        private readonly int _delay;
        /// <summary>
        /// Written by Trigger and read by the timer callback, which compares it with _delay to skip
        /// a callback that fires too early.
        /// </summary>
        private DateTime _lastTriggerTime;

        public AsyncDebouncer(Func<Task> asyncAction, int delayMilliseconds)
        {
            _asyncAction = asyncAction ?? throw new ArgumentNullException(nameof(asyncAction));
            _delay = delayMilliseconds;
            // The timer is created disarmed, with infinite due time and period, so nothing runs
            // until the first Trigger.
            _timer = new Timer(ExecuteAsync, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Trigger()
        {
            _lastTriggerTime = DateTime.UtcNow;
            // This restarts the countdown as a single shot. With a 300 ms delay, triggers at 0 ms
            // and 200 ms move the run to about 500 ms.
            _timer.Change(_delay, Timeout.Infinite);
        }

        /// <summary>
        /// async void because a timer callback can return no task; an exception from the action is
        /// caught and written to the error output here.
        /// </summary>
        private async void ExecuteAsync(object state)
        {
            var elapsed = (DateTime.UtcNow - _lastTriggerTime).TotalMilliseconds;
            if (elapsed < _delay) return; // 再次检查时间防止竞态

            try
            {
                await _asyncAction().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        public void Dispose() => _timer.Dispose();

        // 异步使用示例
        public static void Demo()
        {
            var asyncSearchDebouncer = new AsyncDebouncer(
                async () =>
                {
                    await Task.Delay(100);
                    Console.WriteLine("异步防抖完成！");
                },
                300
            );

            asyncSearchDebouncer.Trigger();
        }
    }
}
