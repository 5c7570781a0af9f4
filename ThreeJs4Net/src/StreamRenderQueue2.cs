/*
 * Collects timing and counter totals for three rendering stages, named switch, fill and post, and
 * prints a combined summary of averages through Debug.Print. Each Record or End call adds its
 * values with Interlocked, then MaybeFlush prints when that stage's own call count is a multiple
 * of 60. Post-processing is measured by pairing BeginPostProcess, whose context the caller fills
 * with counts, with EndPostProcess. A constant turns sampling off, so every entry point returns at
 * once and BeginPostProcess yields null.
 */
using AlbeDor.MathLib;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Threading;

namespace ThreeJs4Net
{
    /// <summary>
    /// Per-call post-processing counts; the stopwatch starts when the context is created, so the
    /// measured time runs from BeginPostProcess to EndPostProcess.
    /// </summary>
    internal sealed class StreamRenderPostProcessProfileContext
    {
        internal readonly Stopwatch Stopwatch = Stopwatch.StartNew();
        internal int RecursiveCalls;
        internal int RangeVisits;
        internal int OutputRanges;
        internal int CloneCount;
        internal int RegeneratedRenderListCount;
    }

    internal static class StreamRenderProfiler
    {
        /// <summary>
        /// A stage's summary prints on its 60th, 120th, 180th call and so on.
        /// </summary>
        private const int FlushThreshold = 60;
        /// <summary>
        /// Being const, this makes Enabled a compile-time false.
        /// </summary>
        private const bool EnableSampling = false;

        /// <summary>
        /// Switch totals; the swap and no-swap counts together equal switchCalls.
        /// </summary>
        private static long switchCalls;
        private static long switchTicks;
        private static long switchNoSwapCount;
        private static long switchSwapCount;
        private static long switchCompletedCount;

        /// <summary>
        /// Fill totals; fillRestartCount rises only for calls reported as completed.
        /// </summary>
        private static long fillCalls;
        private static long fillTicks;
        private static long fillVisitedRanges;
        private static long fillWrittenVertices;
        private static long fillSkippedObjects;
        private static long fillViewportSkippedObjects;
        private static long fillSmallSkippedObjects;
        private static long fillRandomSmallSkippedObjects;
        private static long fillRaySkippedObjects;
        private static long fillRegionSkippedObjects;
        private static long fillBufferFullCount;
        private static long fillContainerEnterCount;
        private static long fillRestartCount;

        /// <summary>
        /// Post totals summed from each context; flushSequence numbers the printed summaries.
        /// </summary>
        private static long postCalls;
        private static long postTicks;
        private static long postRecursiveCalls;
        private static long postRangeVisits;
        private static long postOutputRanges;
        private static long postCloneCount;
        private static long postRegeneratedRenderListCount;
        private static long flushSequence;

        internal static bool Enabled => EnableSampling;

        /// <summary>
        /// Returns null when sampling is off, so a caller may only hand the result on to
        /// EndPostProcess unless Enabled is true.
        /// </summary>
        internal static StreamRenderPostProcessProfileContext BeginPostProcess()
        {
            if (!Enabled)
                return null;

            return new StreamRenderPostProcessProfileContext();
        }

        internal static void EndPostProcess(StreamRenderPostProcessProfileContext context)
        {
            // A null context, as BeginPostProcess returns when sampling is off, is ignored.
            if (!Enabled || context is null)
                return;

            // Stopping first fixes the elapsed ticks before they are added.
            context.Stopwatch.Stop();

            Interlocked.Increment(ref postCalls);
            Interlocked.Add(ref postTicks, context.Stopwatch.ElapsedTicks);
            Interlocked.Add(ref postRecursiveCalls, context.RecursiveCalls);
            Interlocked.Add(ref postRangeVisits, context.RangeVisits);
            Interlocked.Add(ref postOutputRanges, context.OutputRanges);
            Interlocked.Add(ref postCloneCount, context.CloneCount);
            Interlocked.Add(ref postRegeneratedRenderListCount, context.RegeneratedRenderListCount);

            MaybeFlush("post", Volatile.Read(ref postCalls));
        }

        /// <summary>
        /// A call with swapped false counts as stale in the summary, and completed is counted
        /// separately from swapped.
        /// </summary>
        internal static void RecordSwitch(TimeSpan elapsed, bool swapped, bool completed)
        {
            if (!Enabled)
                return;

            Interlocked.Increment(ref switchCalls);
            Interlocked.Add(ref switchTicks, elapsed.Ticks);

            if (swapped)
                Interlocked.Increment(ref switchSwapCount);
            else
                Interlocked.Increment(ref switchNoSwapCount);

            if (completed)
                Interlocked.Increment(ref switchCompletedCount);

            MaybeFlush("switch", Volatile.Read(ref switchCalls));
        }

        internal static void RecordFill(
            TimeSpan elapsed,
            int visitedRanges,
            int writtenVertices,
            int skippedObjects,
            int viewportSkippedObjects,
            int smallSkippedObjects,
            int randomSmallSkippedObjects,
            int raySkippedObjects,
            int regionSkippedObjects,
            int bufferFullCount,
            int containerEnterCount,
            bool completed)
        {
            if (!Enabled)
                return;

            // Every figure is kept as a running total and divided by fillCalls when printed,
            // giving per-call averages.
            Interlocked.Increment(ref fillCalls);
            Interlocked.Add(ref fillTicks, elapsed.Ticks);
            Interlocked.Add(ref fillVisitedRanges, visitedRanges);
            Interlocked.Add(ref fillWrittenVertices, writtenVertices);
            Interlocked.Add(ref fillSkippedObjects, skippedObjects);
            Interlocked.Add(ref fillViewportSkippedObjects, viewportSkippedObjects);
            Interlocked.Add(ref fillSmallSkippedObjects, smallSkippedObjects);
            Interlocked.Add(ref fillRandomSmallSkippedObjects, randomSmallSkippedObjects);
            Interlocked.Add(ref fillRaySkippedObjects, raySkippedObjects);
            Interlocked.Add(ref fillRegionSkippedObjects, regionSkippedObjects);
            Interlocked.Add(ref fillBufferFullCount, bufferFullCount);
            Interlocked.Add(ref fillContainerEnterCount, containerEnterCount);

            if (completed)
                Interlocked.Increment(ref fillRestartCount);

            MaybeFlush("fill", Volatile.Read(ref fillCalls));
        }

        private static void MaybeFlush(string category, long sampleCount)
        {
            // sampleCount is the stage's call total read after its own increment, so a print
            // happens when that total is a multiple of 60.
            if (!Enabled || sampleCount == 0 || sampleCount % FlushThreshold != 0)
                return;

            // The sequence is shared by all stages, so consecutive summaries may come from
            // different stages.
            var sequence = Interlocked.Increment(ref flushSequence);
            // Each stage's figures are averaged over that stage's call count, while swap, stale,
            // full and the done counts print as running totals. For example, fillTicks of 600,000
            // over 60 fill calls averages 10,000 ticks, printed as avgMs=1.000.
            Debug.Print(
                $"[StreamProfile #{sequence}] " +
                $"switch(avgMs={GetAverageMilliseconds(Volatile.Read(ref switchTicks), Volatile.Read(ref switchCalls)):F3}, swap={Volatile.Read(ref switchSwapCount)}, stale={Volatile.Read(ref switchNoSwapCount)}, done={Volatile.Read(ref switchCompletedCount)}) | " +
                $"fill(avgMs={GetAverageMilliseconds(Volatile.Read(ref fillTicks), Volatile.Read(ref fillCalls)):F3}, ranges={GetAverage(Volatile.Read(ref fillVisitedRanges), Volatile.Read(ref fillCalls)):F1}, verts={GetAverage(Volatile.Read(ref fillWrittenVertices), Volatile.Read(ref fillCalls)):F1}, skips={GetAverage(Volatile.Read(ref fillSkippedObjects), Volatile.Read(ref fillCalls)):F1}, vpSkip={GetAverage(Volatile.Read(ref fillViewportSkippedObjects), Volatile.Read(ref fillCalls)):F1}, smallSkip={GetAverage(Volatile.Read(ref fillSmallSkippedObjects), Volatile.Read(ref fillCalls)):F1}, randSkip={GetAverage(Volatile.Read(ref fillRandomSmallSkippedObjects), Volatile.Read(ref fillCalls)):F1}, raySkip={GetAverage(Volatile.Read(ref fillRaySkippedObjects), Volatile.Read(ref fillCalls)):F1}, regionSkip={GetAverage(Volatile.Read(ref fillRegionSkippedObjects), Volatile.Read(ref fillCalls)):F1}, full={Volatile.Read(ref fillBufferFullCount)}, containers={GetAverage(Volatile.Read(ref fillContainerEnterCount), Volatile.Read(ref fillCalls)):F1}, done={Volatile.Read(ref fillRestartCount)}) | " +
                $"post(avgMs={GetAverageMilliseconds(Volatile.Read(ref postTicks), Volatile.Read(ref postCalls)):F3}, calls={Volatile.Read(ref postCalls)}, recursive={GetAverage(Volatile.Read(ref postRecursiveCalls), Volatile.Read(ref postCalls)):F1}, ranges={GetAverage(Volatile.Read(ref postRangeVisits), Volatile.Read(ref postCalls)):F1}, out={GetAverage(Volatile.Read(ref postOutputRanges), Volatile.Read(ref postCalls)):F1}, clone={GetAverage(Volatile.Read(ref postCloneCount), Volatile.Read(ref postCalls)):F1}, redraw={GetAverage(Volatile.Read(ref postRegeneratedRenderListCount), Volatile.Read(ref postCalls)):F1}) " +
                $"trigger={category}:{sampleCount}");
        }

        /// <summary>
        /// A zero count returns 0 instead of the NaN or infinity that double division by zero
        /// gives.
        /// </summary>
        private static double GetAverage(long total, long count)
        {
            if (count == 0)
                return 0;

            return (double)total / count;
        }

        /// <summary>
        /// Total ticks become milliseconds before the division, so 10,000 ticks over 1 call gives 1
        /// ms; zero calls give 0.
        /// </summary>
        private static double GetAverageMilliseconds(long ticks, long count)
        {
            if (count == 0)
                return 0;

            return TimeSpan.FromTicks(ticks).TotalMilliseconds / count;
        }
    }
}
