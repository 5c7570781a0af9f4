/*
 * Sums render timing counters in static fields, using Interlocked so that concurrent callers do
 * not lose updates. EnableSampling is a false constant, so StartTimer returns null and every
 * Record method returns at once. When sampling is on, each Record method adds its elapsed ticks to
 * a total. RecordDrawElements and RecordRender also count their calls and call MaybeFlush, which
 * raises flushSequence on every sixtieth sample when debug output is also on. The average helpers
 * divide a total by a count and return zero for a zero count.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Diagnostics;
using System.Threading;
using ThreeJs4Net;
namespace AlbeDor.Drawing
{
    internal static class ViewportStreamRenderProfiler
    {
        /// <summary>
        /// With this value, the samples at 60, 120, 180 and so on count as flush points, and 59 or
        /// 61 do not.
        /// </summary>
        private const int FlushThreshold = 60;
        private const bool EnableSampling = false;
        private const bool EnableDebugOutput = false;

        /// <summary>
        /// The draw group: calls, ticks, and summed space and element counts, each of which can be
        /// averaged over the call count.
        /// </summary>
        private static long drawElementsCalls;
        private static long drawElementsTicks;
        private static long drawElementsSpaces;
        private static long drawElementsDirtyElements;
        private static long drawElementsCommittedElements;

        /// <summary>
        /// The render group. The begin-phase and other phase totals have no count of their own, so
        /// an average needs a shared count such as renderCalls.
        /// </summary>
        private static long renderCalls;
        private static long renderTicks;
        private static long renderCanvasTicks;
        private static long renderFrameSteps;
        private static long beginRenderTicks;
        private static long beginStateTicks;
        private static long beginSetVisibleTicks;
        private static long beginClearRenderTicks;
        private static long beginDrawViewportTicks;
        private static long beginDrawRefEditMaskTicks;
        private static long streamSceneRenderTicks;
        private static long overlayRenderTicks;
        private static long screenCopyTicks;
        private static long everFrameRenderTicks;
        private static long renderCompletedCount;
        private static long flushSequence;

        internal static bool Enabled => EnableSampling;

        internal static bool DebugOutputEnabled => EnableDebugOutput;

        /// <summary>
        /// Returns null while sampling is off, so callers receive null.
        /// </summary>
        internal static Stopwatch StartTimer()
        {
            if (!Enabled)
            {
                return null;
            }

            return Stopwatch.StartNew();
        }

        internal static void RecordDrawElements(TimeSpan elapsed, int dirtySpaces,
            int dirtyElements, int committedElements)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Increment(ref drawElementsCalls);
            Interlocked.Add(ref drawElementsTicks, elapsed.Ticks);
            Interlocked.Add(ref drawElementsSpaces, dirtySpaces);
            Interlocked.Add(ref drawElementsDirtyElements, dirtyElements);
            Interlocked.Add(ref drawElementsCommittedElements, committedElements);

            // The count is read after its own increment, so it already includes this sample.
            MaybeFlush("draw", Volatile.Read(ref drawElementsCalls));
        }

        internal static void RecordRender(TimeSpan elapsed, TimeSpan renderCanvasElapsed,
            int frameSteps, bool completed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Increment(ref renderCalls);
            Interlocked.Add(ref renderTicks, elapsed.Ticks);
            Interlocked.Add(ref renderCanvasTicks, renderCanvasElapsed.Ticks);
            Interlocked.Add(ref renderFrameSteps, frameSteps);
            // Only renders reported as completed are counted, so renderCalls minus this gives the
            // renders that did not complete.
            if (completed)
            {
                Interlocked.Increment(ref renderCompletedCount);
            }

            MaybeFlush("render", Volatile.Read(ref renderCalls));
        }

        /// <summary>
        /// Adds to the phase total only, without a call count.
        /// </summary>
        internal static void RecordBeginRender(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref beginRenderTicks, elapsed.Ticks);
        }

        internal static void RecordBeginState(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref beginStateTicks, elapsed.Ticks);
        }

        internal static void RecordBeginSetVisible(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref beginSetVisibleTicks, elapsed.Ticks);
        }

        internal static void RecordBeginClearRender(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref beginClearRenderTicks, elapsed.Ticks);
        }

        internal static void RecordBeginDrawViewport(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref beginDrawViewportTicks, elapsed.Ticks);
        }

        internal static void RecordBeginDrawRefEditMask(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref beginDrawRefEditMaskTicks, elapsed.Ticks);
        }

        internal static void RecordStreamSceneRender(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref streamSceneRenderTicks, elapsed.Ticks);
        }

        internal static void RecordOverlayRender(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref overlayRenderTicks, elapsed.Ticks);
        }

        internal static void RecordScreenCopy(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref screenCopyTicks, elapsed.Ticks);
        }

        internal static void RecordEverFrameRender(TimeSpan elapsed)
        {
            if (!Enabled)
            {
                return;
            }

            Interlocked.Add(ref everFrameRenderTicks, elapsed.Ticks);
        }

        private static void MaybeFlush(string category, long sampleCount)
        {
            // Leaves without flushing when either flag is off, when there are no samples yet, or
            // when the count is not a multiple of 60.
            if (!Enabled || !DebugOutputEnabled || sampleCount == 0 || (sampleCount % FlushThreshold) != 0)
            {
                return;
            }

            // A flush only advances the sequence number.
            Interlocked.Increment(ref flushSequence);
        }

        /// <summary>
        /// With a total of 300 over 60 calls, this returns 5; with zero calls it returns 0.
        /// </summary>
        private static double GetAverage(long total, long count)
        {
            return count == 0 ? 0d : (double)total / count;
        }

        /// <summary>
        /// A tick is 100 ns, so 6,000,000 ticks is 600 ms, and over 60 calls this returns 10 ms.
        /// </summary>
        private static double GetAverageMilliseconds(long ticks, long count)
        {
            return count == 0 ? 0d : TimeSpan.FromTicks(ticks).TotalMilliseconds / count;
        }
    }
}
