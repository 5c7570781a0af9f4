/*
 * Rate-limits an action. The first Trigger runs it at once on the caller's thread and opens an
 * interval during which further triggers only record their argument. When the one-shot timer ends
 * the interval, the latest argument runs once on the timer thread, but only if trailing execution
 * is on. A trailing run opens no new interval, so the next Trigger again runs immediately.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading;

namespace AlbeDor.Runtime
{
    using System;
    using System.Threading;

    public class Throttler<T> : IDisposable
    {
        private readonly Timer _timer;
        private readonly Action<T> _action;
        private readonly int _interval;
        private T _latestParameter;
        private bool _isThrottling;
        private readonly bool _trailingExecution; // 是否启用尾随执行

        public Throttler(Action<T> action, int intervalMilliseconds, bool trailingExecution = false)
        {
            _trailingExecution = trailingExecution;
            _action = action ?? throw new ArgumentNullException(nameof(action));
            _interval = intervalMilliseconds;
            _timer = new Timer(Execute, null, Timeout.Infinite, Timeout.Infinite);
        }

        // 触发节流
        public void Trigger(T parameter)
        {
            _latestParameter = parameter;

            if (_isThrottling)
                return;

            ExecuteImmediately();
            // Cleared right after the leading run, so a trailing run happens only if another
            // Trigger arrives during the interval. An argument equal to default, such as null or
            // 0, counts as nothing pending and never runs trailing.
            _latestParameter = default;
            StartThrottling();
        }

        private void ExecuteImmediately()
        {
            _action.Invoke(_latestParameter);
        }

        private void StartThrottling()
        {
            _isThrottling = true;
            _timer.Change(_interval, Timeout.Infinite);
        }

        private void Execute(object state)
        {
            _isThrottling = false;

            if (_trailingExecution && !EqualityComparer<T>.Default.Equals(_latestParameter, default))
            {
                ExecuteImmediately();
                _latestParameter = default; // 避免重复执行
            }
        }

        public void Dispose() => _timer.Dispose();

        // -------------------- 使用示例 --------------------
        public static void Demo()
        {
            // 示例1：滚动事件监听（字符串参数）
            var scrollThrottler = new Throttler<string>(
                (text) => Console.WriteLine($"处理参数：{text}"),
                500 // 500ms间隔
            );

            // 模拟高频滚动
            scrollThrottler.Trigger("第一次触发");
            scrollThrottler.Trigger("第二次触发（被忽略）");
            scrollThrottler.Trigger("第三次触发（被忽略）");
            // 600 ms exceeds the 500 ms interval, so the fourth trigger runs immediately. Trailing
            // execution is off, so the second and third never run.
            Thread.Sleep(600);
            scrollThrottler.Trigger("第四次触发");
        }
    }
}
