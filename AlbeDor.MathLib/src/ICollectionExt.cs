/*
 * Runs an action on each element with its index, either through Parallel.For or in a plain loop;
 * in parallel mode the call order is not fixed and the action must tolerate concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public static class ICollectionExt
    {
        public static void ParallelInvoke<T>(this ICollection<T> list, Action<int, T> action, bool openParallel = true)
        {
            if (list.Count == 0)
            {
                return;
            }
            if (openParallel)
            {
                System.Threading.Tasks.Parallel.For(0, list.Count, i =>
                {
                    // ElementAt is called for each index, which enumerates from the start for
                    // collections that are not IList.
                    action(i, list.ElementAt(i));
                });
            }
            else
            {
                for (int i = 0; i < list.Count; i++)
                {
                    action(i, list.ElementAt(i));
                }
            }
        }

        public static void ParallelInvoke<T>(this ICollection<T> list, int blockSize, Action<int, T> action, bool openParallel)
        {
            if (list.Count == 0)
            {
                return;
            }
            if (openParallel)
            {
                // Each parallel task handles a run of blockSize consecutive indices, e.g. 10 items
                // with blockSize 4 give blocks 0-3, 4-7 and 8-9; the serial path ignores
                // blockSize.
                int blkCount = (int)Math.Ceiling((float)list.Count / (float)blockSize);
                System.Threading.Tasks.Parallel.For(0, blkCount, blkId =>
                {
                    int s = blkId * blockSize;
                    int e = Math.Min(s + blockSize, list.Count);
                    for (int i = s; i < e; i++)
                    {
                        action(i, list.ElementAt(i));
                    }
                });
            }
            else
            {
                for (int i = 0; i < list.Count; i++)
                {
                    action(i, list.ElementAt(i));
                }
            }

        }
    }
}
