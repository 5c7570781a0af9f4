/*
 * Collects wall-clock time per named category, plus the overall time since Start, and prints the
 * results to the console. Start resets everything. RecordStart and RecordEnd bracket a category,
 * and a depth counts nested starts so that only the outermost end adds to the category total.
 */
using System;
using System.Collections.Concurrent;
using System.Text;

namespace AlbeDor.Core
{
    public sealed class TimeSpanStatics
    {
        DateTime _startTime;
        public DateTime StartTime { get => _startTime; set => _startTime = value; }
        public ConcurrentDictionary<string, TimeSpan> CategoryTimeSpans { get; } = new ConcurrentDictionary<string, TimeSpan>();
        public ConcurrentDictionary<string, (DateTime startTime, int stackDeep)> CategoryRecordStackInfo { get; } = new ConcurrentDictionary<string, (DateTime startTime, int stackDeep)>();

        public void Start()
        {
            this._startTime = DateTime.Now;
            this.CategoryTimeSpans.Clear();
            this.CategoryRecordStackInfo.Clear();
        }

        public void RecordStart(string categoryName, DateTime? startTime = null)
        {
            // The first start stores its time with depth 1; a later start before the matching end
            // only raises the depth and keeps the earlier time.
            this.CategoryRecordStackInfo.AddOrUpdate(categoryName, (startTime ?? DateTime.Now, 1), (key, oldValue) =>
            {
                return (oldValue.startTime, oldValue.stackDeep + 1);
            });
        }

        public void RecordEnd(string categoryName, DateTime? endTime = null)
        {
            var endTimeDeal = DateTime.Now;

            // An end with no pending start for the category is ignored.
            if (this.CategoryRecordStackInfo.TryGetValue(categoryName, out var info))
            {
                // Example: starts at 0 ms and 40 ms, then ends at 50 ms and 90 ms. The first end
                // only lowers the depth; the second adds 90 ms, measured from the first start.
                if (info.stackDeep == 1)
                {
                    this.CategoryRecordStackInfo.TryRemove(categoryName, out var existInfo);
                    var timeSpan = endTimeDeal - info.startTime;
                    this.CategoryTimeSpans.AddOrUpdate(categoryName, timeSpan, (key, oldValue) =>
                    {
                        return timeSpan + oldValue;
                    });
                }
                else
                {
                    this.CategoryRecordStackInfo.AddOrUpdate(categoryName, (info.startTime, info.stackDeep - 1), (key, oldValue) =>
                    {
                        return (oldValue.startTime, oldValue.stackDeep - 1);
                    });
                }
            }
        }

        public void OutPut()
        {
            // The total is measured from the last Start call; categories print in dictionary
            // enumeration order, with names padded to 20 characters.
            var totalTimeSpan = DateTime.Now - this._startTime;

            StringBuilder sb = new StringBuilder();
            foreach (var item in this.CategoryTimeSpans)
            {
                sb.AppendLine(string.Format("{0}:{1}毫秒", item.Key.PadRight(20), item.Value.TotalMilliseconds));
            }
            sb.AppendLine(string.Format("{0}:{1}毫秒", "总耗时".PadRight(20), totalTimeSpan.TotalMilliseconds));
            Console.Write(sb.ToString());
        }
    }
}
