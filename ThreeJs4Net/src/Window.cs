/*
 * Emulates the browser timer functions and window size fields with System.Timers.Timer. setTimeout
 * and setInterval each start a timer, take an id from a shared counter and record the timer in one
 * locked table, so clearTimeout and clearInterval can stop and dispose it by id. Callbacks run on
 * the timers' own threads, not on the caller's thread.
 */
using System;
using System.Collections.Generic;

namespace ThreeJs4Net
{
    public static class window 
    {
        /// <summary>
        /// Ids come from this counter, which increases by one for each timer created.
        /// </summary>
        private static int timerId = 10000000;
        private static Dictionary<int, System.Timers.Timer> timers = new ();

        public static int innerWidth;
        public static int innerHeight;
        public static double devicePixelRatio = 1;

        public static int setTimeout(Action callback, int interval = 0)
        {
            if (interval <= 0) interval = 1;

            var id = timerId++;
            var timer = new System.Timers.Timer(interval);
            timer.Elapsed += (object a, System.Timers.ElapsedEventArgs b) =>
            {
                // The one-shot timer stops, disposes and unregisters itself before running the
                // callback, so a later clearTimeout with its id finds nothing and does nothing.
                timer.Stop();
                timer.Dispose();
                // The lock is needed because Elapsed fires on a pool thread while other calls may
                // be editing the table.
                lock (timers) timers.Remove(id);
                callback();
            };

            // Entries are removed from the dictionary when the timer fires or is cleared.
            lock (timers) timers.Add(id, timer);
            timer.Start();
            return id;
        }
        public static void clearTimeout(int handle)
        {
            lock (timers)
            {
                if (timers.ContainsKey(handle))
                {
                    var timer = timers[handle];
                    timers.Remove(handle);
                    timer.Stop();
                    timer.Dispose();
                }
            }
        }
        public static int setInterval(Action callback, int interval = 0)
        {
            // System.Timers.Timer needs a positive interval, so zero and negative intervals become
            // 1 ms.
            if (interval <= 0) interval = 1;
            var timer = new System.Timers.Timer(interval);
            // The timer resets automatically by default, so the callback repeats every interval
            // until clearInterval is called.
            timer.Elapsed += (object a, System.Timers.ElapsedEventArgs b) =>
            {
                callback();
            };

            timer.Start();
            var id = timerId++;
            lock (timers) timers.Add(id, timer);
            return id;
        }

        public static void clearInterval(int handle)
        {
            // Timeouts and intervals share one table of handles, as in a browser.
            clearTimeout(handle);
        }

        public static void requestAnimationFrame(object control)
        {
            setTimeout(() =>
            {
            }, 1);
        }
    }
}
