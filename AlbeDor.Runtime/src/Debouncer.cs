/*
 * Invokes an action with only the most recent argument, once calls to Trigger have paused for the
 * configured delay. Each Trigger stores its argument and restarts a one-shot timer. The action
 * then runs synchronously on the timer's thread, with no further time check.
 */
using System;
using System.Threading;

namespace AlbeDor.Runtime
{
    public class Debouncer<T> : IDisposable
    {
        private readonly Timer _timer;
        private readonly Action<T> _action;
        private readonly int _delay;
        /// <summary>
        /// Overwritten by every Trigger, so earlier arguments are dropped; after Demo's three quick
        /// triggers the action receives only "ABC".
        /// </summary>
        private T _latestParameter;

        public Debouncer(Action<T> action, int delayMilliseconds)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _delay = delayMilliseconds;
            _timer = new Timer(Execute, null, Timeout.Infinite, Timeout.Infinite);
        }

        // 触发防抖
        public void Trigger(T parameter)
        {
            _latestParameter = parameter;
            _timer.Change(_delay, Timeout.Infinite); // 重置定时器
        }

        // 延迟执行方法
        private void Execute(object state)
        {
            try
            {
                _action(_latestParameter); // 执行操作
            }
            catch (Exception ex)
            {
                // Exceptions from the action are written to standard error so they do not leave
                // the timer callback.
                Console.Error.WriteLine(ex);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        // -------------------- 使用示例 --------------------
        public static void Demo()
        {
            // 示例1：搜索框输入（字符串参数）
            var searchDebouncer = new Debouncer<string>( (text) =>
            {
                Console.WriteLine($"搜索：{text}");
            }, 300);

            // 模拟快速输入
            searchDebouncer.Trigger("A"); // 重置定时器
            searchDebouncer.Trigger("AB"); // 再次重置
            searchDebouncer.Trigger("ABC"); // 最终触发搜索
        }
    }
}
