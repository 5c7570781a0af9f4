/*
 * Measures spatial-index operations and aggregates the timings. ProfilingSpatialIndex wraps
 * another IGlobalSpatialIndex, forwards each call, times it with a Stopwatch and hands a
 * SpatialIndexMetric to a callback. SpatialIndexStatistics.Record fits that callback: it keeps
 * running totals per index kind and operation under a lock, and Snapshot formats them as one text
 * line per pair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// One timed call: which index and operation, how long it took, how many input items and how
    /// many results.
    /// </summary>
    public readonly struct SpatialIndexMetric
    {
        public SpatialIndexKind Kind { get; init; }
        public SpatialIndexOperation Operation { get; init; }
        public double ElapsedMilliseconds { get; init; }
        public int ItemCount { get; init; }
        public int ResultCount { get; init; }
    }

    public sealed class SpatialIndexStatistics
    {
        /// <summary>
        /// Running totals for one kind and operation pair, changed only inside the owner's lock.
        /// </summary>
        private sealed class Entry
        {
            public long Count;
            public double TotalMilliseconds;
            public double MaxMilliseconds;
            public long TotalItemCount;
            public long TotalResultCount;

            public string ToSnapshot(SpatialIndexKind kind, SpatialIndexOperation operation)
            {
                // Averages divide by Count, guarded so an unused entry reports 0; three calls of
                // 2, 4 and 6 ms give total 12, avg 4 and max 6.
                double averageMilliseconds = Count == 0 ? 0 : TotalMilliseconds / Count;
                double averageItemCount = Count == 0 ? 0 : (double)TotalItemCount / Count;
                double averageResultCount = Count == 0 ? 0 : (double)TotalResultCount / Count;
                return string.Format(
                    "SpatialIndex {0} {1}: count={2} total={3:F3}ms avg={4:F6}ms max={5:F3}ms avgItems={6:F2} avgResult={7:F2}",
                    kind,
                    operation,
                    Count,
                    TotalMilliseconds,
                    averageMilliseconds,
                    MaxMilliseconds,
                    averageItemCount,
                    averageResultCount);
            }
        }

        /// <summary>
        /// Guards _entries and every Entry, so Record, Reset and Snapshot can be called from
        /// several threads.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly Dictionary<(SpatialIndexKind Kind, SpatialIndexOperation Operation), Entry> _entries =
            new Dictionary<(SpatialIndexKind, SpatialIndexOperation), Entry>();

        public void Record(SpatialIndexMetric metric)
        {
            lock (_syncRoot)
            {
                var key = (metric.Kind, metric.Operation);
                // The first metric for a pair creates its entry.
                if (!_entries.TryGetValue(key, out Entry entry))
                {
                    entry = new Entry();
                    _entries[key] = entry;
                }

                entry.Count++;
                entry.TotalMilliseconds += metric.ElapsedMilliseconds;
                // MaxMilliseconds starts at 0, so the reported max is never below 0.
                entry.MaxMilliseconds = Math.Max(entry.MaxMilliseconds, metric.ElapsedMilliseconds);
                entry.TotalItemCount += metric.ItemCount;
                entry.TotalResultCount += metric.ResultCount;
            }
        }

        /// <summary>
        /// Drops all pairs; the next Record starts its counts from zero.
        /// </summary>
        public void Reset()
        {
            lock (_syncRoot)
            {
                _entries.Clear();
            }
        }

        public string Snapshot()
        {
            List<string> lines;
            lock (_syncRoot)
            {
                // Lines are sorted by the enum order of Kind, then Operation, and formatted inside
                // the lock so totals are read consistently; joining happens outside it, and with
                // no entries the result is an empty string.
                lines = _entries
                    .OrderBy(item => item.Key.Kind)
                    .ThenBy(item => item.Key.Operation)
                    .Select(item => item.Value.ToSnapshot(item.Key.Kind, item.Key.Operation))
                    .ToList();
            }

            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Decorator that forwards each IGlobalSpatialIndex call to the inner index and reports its
    /// duration without changing results.
    /// </summary>
    public sealed class ProfilingSpatialIndex : IGlobalSpatialIndex
    {
        private readonly SpatialIndexKind _kind;
        private readonly IGlobalSpatialIndex _inner;
        /// <summary>
        /// Optional; when null, metrics are dropped.
        /// </summary>
        private readonly Action<SpatialIndexMetric> _record;

        public ProfilingSpatialIndex(
            SpatialIndexKind kind,
            IGlobalSpatialIndex inner,
            Action<SpatialIndexMetric> record)
        {
            _kind = kind;
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _record = record;
        }

        public void Add(IBoundingBox item)
        {
            // Recorded in finally, so a failing call is timed and reported too, with ItemCount 1
            // and ResultCount 0.
            var sw = Stopwatch.StartNew();
            try
            {
                _inner.Add(item);
            }
            finally
            {
                sw.Stop();
                Record(SpatialIndexOperation.Add, sw.Elapsed.TotalMilliseconds, 1, 0);
            }
        }

        public void AddGlobal(IBoundingBox item)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                _inner.AddGlobal(item);
            }
            finally
            {
                sw.Stop();
                Record(SpatialIndexOperation.AddGlobal, sw.Elapsed.TotalMilliseconds, 1, 0);
            }
        }

        public void AddRange(IEnumerable<IBoundingBox> items)
        {
            // The sequence is turned into a list before the stopwatch starts, so its Count can be
            // reported and it is enumerated only once; building the list is not measured. Null
            // passes through to the inner index with ItemCount 0.
            var itemList = items != null ? items.ToList() : null;
            var sw = Stopwatch.StartNew();
            try
            {
                _inner.AddRange(itemList);
            }
            finally
            {
                sw.Stop();
                Record(
                    SpatialIndexOperation.AddRange,
                    sw.Elapsed.TotalMilliseconds,
                    itemList?.Count ?? 0,
                    0);
            }
        }

        public bool Remove(IBoundingBox item)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Calls Remove as declared on ISpatialIndex<IBoundingBox>, through a cast of the
                // inner index.
                return ((ISpatialIndex<IBoundingBox>)_inner).Remove(item);
            }
            finally
            {
                sw.Stop();
                Record(SpatialIndexOperation.Remove, sw.Elapsed.TotalMilliseconds, 1, 0);
            }
        }

        public bool RemoveGlobal(IBoundingBox item)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return _inner.RemoveGlobal(item);
            }
            finally
            {
                sw.Stop();
                Record(SpatialIndexOperation.RemoveGlobal, sw.Elapsed.TotalMilliseconds, 1, 0);
            }
        }

        public bool Remove(IBoundingBox item, Box2 oldBox)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return ((ISpatialIndex<IBoundingBox>)_inner).Remove(item, oldBox);
            }
            finally
            {
                sw.Stop();
                Record(SpatialIndexOperation.RemoveByOldBox, sw.Elapsed.TotalMilliseconds, 1, 0);
            }
        }

        public void Update(IBoundingBox item, Box2 oldBox)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                _inner.Update(item, oldBox);
            }
            finally
            {
                sw.Stop();
                Record(SpatialIndexOperation.Update, sw.Elapsed.TotalMilliseconds, 1, 0);
            }
        }

        public int RemoveRange(IEnumerable<IBoundingBox> items)
        {
            // Same list building as AddRange; the metric does not carry the count the inner index
            // returns.
            var itemList = items != null ? items.ToList() : null;
            var sw = Stopwatch.StartNew();
            try
            {
                return _inner.RemoveRange(itemList);
            }
            finally
            {
                sw.Stop();
                Record(
                    SpatialIndexOperation.RemoveRange,
                    sw.Elapsed.TotalMilliseconds,
                    itemList?.Count ?? 0,
                    0);
            }
        }

        public List<IBoundingBox> Search(Box2 queryBox, int maxCount = 0)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Search records in two places so success can report result.Count; on an exception
                // it records 0 results and rethrow keeps the original stack.
                var result = ((ISpatialIndex<IBoundingBox>)_inner).Search(queryBox, maxCount);
                sw.Stop();
                Record(SpatialIndexOperation.Search, sw.Elapsed.TotalMilliseconds, 1, result.Count);
                return result;
            }
            catch
            {
                sw.Stop();
                Record(SpatialIndexOperation.Search, sw.Elapsed.TotalMilliseconds, 1, 0);
                throw;
            }
        }

        private void Record(
            SpatialIndexOperation operation,
            double elapsedMilliseconds,
            int itemCount,
            int resultCount)
        {
            // Each metric carries the kind given at construction, so one statistics object can
            // tell several wrapped indexes apart.
            _record?.Invoke(new SpatialIndexMetric
            {
                Kind = _kind,
                Operation = operation,
                ElapsedMilliseconds = elapsedMilliseconds,
                ItemCount = itemCount,
                ResultCount = resultCount
            });
        }
    }
}
