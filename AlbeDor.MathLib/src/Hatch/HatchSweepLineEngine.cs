/*
 * Finds crossings among hatch segments with a sweep line. Endpoint events go into a point-keyed
 * sorted queue, which is thinned and has its near-equal higher coordinates snapped; events are
 * then taken smallest key first. For each event, pEvtCatcher.Fire sees the key, status, queue item
 * and queue and may change them. The status of active segments is then updated, and crossings
 * between newly adjacent runs are queued as Intersection events. The status comparer holds the
 * same eventPoint and LSC_Dir objects that the loop writes, so those writes change how segments
 * compare, and validateLineStatus moves entries the new ordering puts out of place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// Holds no state of its own; every helper is static and works on the queue, status and segment
    /// list passed in by SweepLIne.
    /// </summary>
    internal class HatchSweepLineEngine
    {
        /// <summary>
        /// Thins crowded start points: at each queue entry holding more than ten segment records,
        /// Begin records are grouped by the segment's end point under a tolerance comparer, and
        /// each group larger than two is cut down to one or two records.
        /// </summary>
        private static void removeCoincidentSegments(
            ref HatchQueueMap eventQueue,
            CommonArray<HatchSimpleSegment> seg,
            double tol)
        {
          foreach (KeyValuePair<HatchDoublePair, HatchQueueItem> keyValuePair in eventQueue)
          {
            // Only complex entries are scanned, and only those with more than ten records, so
            // smaller clusters keep every duplicate.
            if (keyValuePair.Value.complex && keyValuePair.Value.segs.Count<KeyValuePair<int, HatchQueueItemType>>() > 10)
            {
              // Begin records are grouped by end point p2 with tol as the match tolerance, so
              // segments sharing both ends within tol land in one list.
              QueueItemRemovalMap itemRemovalMap = new QueueItemRemovalMap(new HatchDoublePairComparer(tol));
              foreach (KeyValuePair<int, HatchQueueItemType> seg1 in keyValuePair.Value.segs)
              {
                if (seg1.Value == HatchQueueItemType.HatchQueueItemType_Begin)
                {
                  HatchSimpleSegment hatchSimpleSegment = seg[seg1.Key];
                  HatchDoublePair key = new HatchDoublePair(hatchSimpleSegment.p2);
                  itemRemovalMap.Add(key, seg1.Key);
                }
              }
              // The cast exposes each end point with the list of segment indices that share it.
              foreach (KeyValuePair<HatchDoublePair, List<int>> keyValuePair1 in (SortedDictionary<HatchDoublePair, List<int>>) itemRemovalMap)
              {
                KeyValuePair<HatchDoublePair, List<int>> group = keyValuePair1;
                int val = 0;
                int count = group.Value.Count<int>();
                // Parity decides how many survive: a group of 5 starts removal at index 1 and
                // keeps one segment, while a group of 4 starts at index 2 and keeps two. Groups of
                // one or two are left whole.
                if (count - val > 2)
                {
                  ++val;
                  if (count % 2 == 0)
                    ++val;
                  while (val != count)
                  {
                    // Only this entry's Begin record is removed; the End record at p2 stays
                    // queued, and the End handling below skips segments it cannot find in the
                    // status.
                    keyValuePair.Value.segs.Remove(group.Value[val]);
                    ++val;
                  }
                }
              }
            }
          }
        }

        /// <summary>
        /// Adds a Begin record at p1 and an End record at p2 for each segment, in list order,
        /// creating the queue entry or adding to an existing one.
        /// </summary>
        private static void initEventQueue(ref HatchQueueMap eventQueue, CommonArray<HatchSimpleSegment> seg)
        {
            // The index advances for skipped nodes as well, so queue records always name a segment
            // by its position in seg.
            int segment = 0;
            for (LinkedListNode<HatchSimpleSegment> linkedListNode = seg.First; linkedListNode != null; linkedListNode = linkedListNode.Next)
            {
                // Segments whose r equals 1E+25 get no events and so never enter the status.
                if (linkedListNode.Value.r != 1E+25)
                {
                    HatchDoublePair key1 = new HatchDoublePair(linkedListNode.Value.p1.X, linkedListNode.Value.p1.Y);
                    HatchDoublePair key2 = new HatchDoublePair(linkedListNode.Value.p2.X, linkedListNode.Value.p2.Y);
                    // Key lookup goes through the tolerance comparer, so endpoints within tol of a
                    // queued point join that entry instead of making a new one.
                    if (!eventQueue.ContainsKey(key1))
                    {
                        HatchQueueItem hatchQueueItem = new HatchQueueItem(HatchQueueItemType.HatchQueueItemType_Begin, segment, -1);
                        eventQueue.Add(key1, hatchQueueItem);
                    }
                    else
                        eventQueue[key1].addItem(HatchQueueItemType.HatchQueueItemType_Begin, segment, -1);
                    if (!eventQueue.ContainsKey(key2))
                    {
                        HatchQueueItem hatchQueueItem = new HatchQueueItem(HatchQueueItemType.HatchQueueItemType_End, segment, -1);
                        eventQueue.Add(key2, hatchQueueItem);
                    }
                    else
                        eventQueue[key2].addItem(HatchQueueItemType.HatchQueueItemType_End, segment, -1);
                }
                ++segment;
            }
        }

        /// <summary>
        /// Walks the sorted queue keys in order and snaps a key's higher value to the previous
        /// key's when EqualDouble calls them equal, rewriting the X of every segment endpoint
        /// recorded there so the segments match their key.
        /// </summary>
        private static void fixVerticalSegments(
            ref HatchQueueMap eventQueue,
            CommonArray<HatchSimpleSegment> seg,
            double tol)
        {
            // With fewer than two keys there is no neighbouring pair to compare.
            if (eventQueue.Count<KeyValuePair<HatchDoublePair, HatchQueueItem>>() < 2)
                return;
            SortedDictionary<HatchDoublePair, HatchQueueItem>.Enumerator e = eventQueue.GetEnumerator();
            e.MoveNext();
            KeyValuePair<HatchDoublePair, HatchQueueItem> current = e.Current;
            while (e.MoveNext())
            {
                KeyValuePair<HatchDoublePair, HatchQueueItem> keyValuePair = e.Current;
                // current advances to the snapped entry, so a run compares against its first
                // value. If EqualDouble accepts differences up to tol, keys at 0, 0.6·tol and
                // 1.2·tol become 0, 0 and 1.2·tol.
                if (CommonTol.EqualDouble(current.Key.higher, keyValuePair.Key.higher, tol))
                {
                    double higher = current.Key.higher;
                    // The key object is changed in place inside the sorted dictionary; its order
                    // is not re-sorted.
                    keyValuePair.Key.higher = higher;
                    if (keyValuePair.Value.complex)
                    {
                        // A Begin record means this point is the segment's p1, any other record
                        // means p2, so that endpoint's X is rewritten.
                        foreach (KeyValuePair<int, HatchQueueItemType> seg1 in keyValuePair.Value.segs)
                        {
                            if (seg1.Value == HatchQueueItemType.HatchQueueItemType_Begin)
                                seg[seg1.Key].p1.X = higher;
                            else
                                seg[seg1.Key].p2.X = higher;
                        }
                    }
                    else
                    {
                        // A single-record entry carries its segment in s rather than in segs.
                        int segment = keyValuePair.Value.s.segment;
                        if (keyValuePair.Value.s.type == HatchQueueItemType.HatchQueueItemType_Begin)
                            seg[segment].p1.X = keyValuePair.Key.higher;
                        else
                            seg[segment].p2.X = keyValuePair.Key.higher;
                    }
                }
                current = e.Current;
            }
        }

        /// <summary>
        /// Records the crossing of a1 and a2 only if it lies strictly after eventPoint under the
        /// point tolerance, so crossings already behind the sweep are not queued again.
        /// </summary>
        private static void appendPossibleInters(
            int a1,
            int a2,
            HatchSimpleSegment[] seg,
            CommonArray<HatchSegmentIntersection> localIntersections,
            HatchDoublePair eventPoint,
            CommonTol tol)
        {
            Vector2 p = new Vector2();
            if (!seg[a1].intersects(seg[a2], ref p, tol) || !HatchDoublePair.less(eventPoint, new HatchDoublePair(p), tol.equalPoint()))
                return;
            localIntersections.append(new HatchSegmentIntersection());
            HatchSegmentIntersection intersection = localIntersections.Last<HatchSegmentIntersection>();
            intersection.intersection = p;
            // The segments are ordered by their ordinates one tolerance before p.X. For y=x and
            // y=2−x crossing at (1,1), a1 gives 1−e and a2 gives 1+e, so a1 becomes lowerSegment.
            if (CommonTol.LessDouble(seg[a1].getOrdinate(p.X - tol.equalPoint()), seg[a2].getOrdinate(p.X - tol.equalPoint()), tol.equalPoint()))
            {
                intersection.lowerSegment = a1;
                intersection.higherSegment = a2;
            }
            else
            {
                intersection.lowerSegment = a2;
                intersection.higherSegment = a1;
            }
        }

        /// <summary>
        /// Records any crossing of a1 and a2, with no event-point filter and no ordinate test; a2
        /// is passed first and a1 second to the intersection constructor.
        /// </summary>
        private static void appendPossibleIntersSimple(
            int a1,
            int a2,
            HatchSimpleSegment[] seg,
            CommonArray<HatchSegmentIntersection> localIntersections,
            CommonTol tol)
        {
            Vector2 p = new Vector2();
            if (!seg[a1].intersects(seg[a2], ref p, tol))
                return;
            localIntersections.append(new HatchSegmentIntersection(a2, a1, p));
        }

        /// <summary>
        /// Repairs the status after the comparer's inputs change. Each element found to compare
        /// below the last kept element is moved into a temporary status and later reinserted by
        /// key. Returns true when anything moved, false for an empty status.
        /// </summary>
        private static bool validateLineStatus(ref SweepLineStatus lineStatus)
        {
            if (lineStatus.empty())
                return false;
            bool moved = false;
            SweepLineStatus.SweepLineStatusIter iter = lineStatus.begin();
            SweepLineStatus.SweepLineStatusIter x = iter;
            iter = iter.next();
            // The temporary status is built from the live comparer's direction, event point,
            // tolerance and segment iterator, so both sets order items the same way.
            SweepLineStatus sweepLineStatus = new SweepLineStatus(new LineStatusItemComparer(lineStatus.comparer.m_pDir, lineStatus.comparer.m_peventPoint, lineStatus.comparer.m_tol, lineStatus.comparer.m_segments_iter));
            while (iter != lineStatus.end())
            {
                // x is the last element kept. For order A, C, B with B < C, the pair C, B fails,
                // so B is moved out and C stays x. Reinsertion then places B between A and C.
                if (!lineStatus.KeyCompare(x.value(), iter.value()) && lineStatus.KeyCompare(iter.value(), x.value()))
                {
                    sweepLineStatus.insert(iter.value());
                    SweepLineStatus.SweepLineStatusIter i = iter;
                    iter = iter.next();
                    lineStatus.erase(i);
                    moved = true;
                }
                else
                    iter = (x = iter).next();
            }
            // The first item is inserted by key, and each later one uses the previous insertion
            // point as a hint, since the temporary set is already sorted.
            if (sweepLineStatus.size() != 0)
            {
                SweepLineStatus.SweepLineStatusIter it1 = sweepLineStatus.begin();
                SweepLineStatus.SweepLineStatusIter _in = lineStatus.insert(it1.value());
                for (it1 = it1.next(); it1 != sweepLineStatus.end(); it1 = it1.next())
                    _in = lineStatus.insert(_in, it1.value());
            }
            return moved;
        }

        /// <summary>
        /// Moves iter forward to the last element of its run of elements the comparer treats as
        /// equal, stopping before end.
        /// </summary>
        private static void positionIteratorToEqualEnd(ref SweepLineStatus.SweepLineStatusIter iter, SweepLineStatus lineStatus)
        {
            while (true)
            {
                SweepLineStatus.SweepLineStatusIter b = iter;
                b = b.next();
                if (b != lineStatus.end())
                {
                    if (!lineStatus.KeyCompare(iter.value(), b.value()))
                        iter = b;
                    else
                        break;
                }
                else
                    break;
            }
        }

        /// <summary>
        /// Moves iter back to the first element of its equal run, stopping at begin.
        /// </summary>
        private static void positionIteratorToEqualBegin(
            ref SweepLineStatus.SweepLineStatusIter iter,
            SweepLineStatus lineStatus)
        {
            while (iter != lineStatus.begin())
            {
                SweepLineStatus.SweepLineStatusIter b = iter;
                b = b.prev();
                if (!lineStatus.KeyCompare(b.value(), iter.value()))
                    iter = b;
                else
                    break;
            }
        }

        /// <summary>
        /// Tests every segment in the equal run from start1 against every segment in the equal run
        /// from start2; each run ends at the first element that compares greater than its start.
        /// </summary>
        private static void appendMultiplePossibleInters(
            SweepLineStatus.SweepLineStatusIter start1,
            SweepLineStatus.SweepLineStatusIter start2,
            SweepLineStatus lineStatus,
            HatchDoublePair eventPoint,
            HatchSimpleSegment[] seg,
            CommonArray<HatchSegmentIntersection> localIntersections,
            CommonTol tol)
        {
            for (SweepLineStatus.SweepLineStatusIter a1 = start1; a1 != lineStatus.end() && !lineStatus.KeyCompare(start1.value(), a1.value()); a1 = a1.next())
            {
                for (SweepLineStatus.SweepLineStatusIter a2 = start2; a2 != lineStatus.end() && !lineStatus.KeyCompare(start2.value(), a2.value()); a2 = a2.next())
                    HatchSweepLineEngine.appendPossibleInters(a1.value(), a2.value(), seg, localIntersections, eventPoint, tol);
            }
        }

        /// <summary>
        /// Finds the status elements just outside the block about to be erased: the smallest and
        /// largest erased items are widened to their equal runs, then stepped past until a
        /// neighbour outside iters2Erase is reached on each side. Returns false if either neighbour
        /// is missing.
        /// </summary>
        private static bool findBeforeAfterPositions(
            ref SweepLineStatus lineStatus,
            CommonArray<SweepLineStatus.SweepLineStatusIter> iters2Erase,
            ref SweepLineStatus.SweepLineStatusIter beforeEvent,
            ref SweepLineStatus.SweepLineStatusIter afterEvent)
        {
            bool foundNeighbours = true;
            // beforeEvent becomes the lowest and afterEvent the highest of the iterators to erase,
            // under the status comparer.
            beforeEvent = afterEvent = iters2Erase[0];
            for (int index = 1; index < iters2Erase.size(); ++index)
            {
                if (lineStatus.KeyCompare(iters2Erase[index].value(), beforeEvent.value()))
                    beforeEvent = iters2Erase[index];
                if (lineStatus.KeyCompare(afterEvent.value(), iters2Erase[index].value()))
                    afterEvent = iters2Erase[index];
            }
            HatchSweepLineEngine.positionIteratorToEqualBegin(ref beforeEvent, lineStatus);
            HatchSweepLineEngine.positionIteratorToEqualEnd(ref afterEvent, lineStatus);
            // A neighbour that turns out to be the first element of the status counts as not
            // found, so no neighbour pair is tested in that case.
            if (!(beforeEvent == lineStatus.begin()))
            {
                beforeEvent = beforeEvent.prev();
                if (beforeEvent != lineStatus.begin())
                    HatchSweepLineEngine.positionIteratorToEqualBegin(ref beforeEvent, lineStatus);
                else
                    foundNeighbours = false;
            }
            else
                foundNeighbours = false;
            // Steps further down past runs that are themselves being erased, until a run outside
            // the block is reached or the start is hit.
            while (iters2Erase.Contains(beforeEvent) && foundNeighbours)
            {
                if (!(beforeEvent == lineStatus.begin()))
                {
                    beforeEvent = beforeEvent.prev();
                    if (beforeEvent != lineStatus.begin())
                        HatchSweepLineEngine.positionIteratorToEqualBegin(ref beforeEvent, lineStatus);
                    else
                        foundNeighbours = false;
                }
                else
                    foundNeighbours = false;
            }
            // Steps up one run at a time past erased elements; reaching end means there is no
            // upper neighbour.
            do
            {
                if (afterEvent == lineStatus.end())
                {
                    foundNeighbours = false;
                    break;
                }
                afterEvent = afterEvent.next();
                if (afterEvent == lineStatus.end())
                {
                    foundNeighbours = false;
                    break;
                }
                HatchSweepLineEngine.positionIteratorToEqualEnd(ref afterEvent, lineStatus);
            }
            while (iters2Erase.Contains(afterEvent));
            if (beforeEvent == lineStatus.begin() || afterEvent == lineStatus.end())
                foundNeighbours = false;
            return foundNeighbours;
        }

        /// <summary>
        /// Collects status iterators for every record at p that is not Begin, since ending and
        /// crossing segments must leave the status. A segment found by neither lookup is skipped.
        /// </summary>
        private static void findItersToErase(
            HatchQueueItem p,
            ref SweepLineStatus lineStatus,
            ref CompDirWrapper LSC_Dir,
            CommonArray<SweepLineStatus.SweepLineStatusIter> iters2Erase)
        {
            iters2Erase.reserve(p.segs.Count<KeyValuePair<int, HatchQueueItemType>>());
            foreach (KeyValuePair<int, HatchQueueItemType> seg in p.segs)
            {
                if (seg.Value != HatchQueueItemType.HatchQueueItemType_Begin)
                {
                    int val = seg.Key;
                    SweepLineStatus.SweepLineStatusIter i = lineStatus.find_ex(val);
                    // find_ex searches by the comparer; if the ordering has drifted, find_within
                    // scans the whole status for the index.
                    if (i != lineStatus.end())
                        iters2Erase.push_back(i);
                    else if ((i = lineStatus.find_within(lineStatus.begin(), lineStatus.end(), val)) != lineStatus.end())
                        iters2Erase.push_back(i);
                }
            }
        }

        /// <summary>
        /// Steps lineIter1 back one element and reports whether the segment there is colinear with
        /// lowerSegment. The iterator stays moved even when the result is false.
        /// </summary>
        private static bool denFunc(
            ref SweepLineStatus.SweepLineStatusIter lineIter1,
            CommonArray<HatchSimpleSegment> seg,
            HatchSegmentIntersection sPair,
            CommonTol tol)
        {
            lineIter1 = lineIter1.prev();
            return seg[sPair.lowerSegment].isColinear(seg[lineIter1.value()], tol);
        }

        /// <summary>
        /// Main sweep: prepares the event queue, then takes events smallest first until the queue
        /// is empty. The caller sees each event through pEvtCatcher.Fire, and fixVerticalSegments
        /// may rewrite endpoint X values in seg.
        /// </summary>
        public static void SweepLIne(
            AltEventCatcher pEvtCatcher,
            ref CommonArray<HatchSimpleSegment> seg,
            CommonTol tol)
        {
            // Preparation must run in this order: events are built from the raw segments, then
            // thinned, then snapped, and snapping writes the shared key values back into seg.
            HatchQueueMap eventQueue = new HatchQueueMap(new HatchDoublePairComparer(tol.equalPoint()));
            HatchSweepLineEngine.initEventQueue(ref eventQueue, seg);
            HatchSweepLineEngine.removeCoincidentSegments(ref eventQueue, seg, tol.equalPoint());
            HatchSweepLineEngine.fixVerticalSegments(ref eventQueue, seg, tol.equalPoint());
            CompDirWrapper LSC_Dir = new CompDirWrapper(CompDirEnum.Left);
            HatchDoublePair eventPoint = new HatchDoublePair(0.0, 0.0);
            // The comparer keeps LSC_Dir and eventPoint by reference, so the writes to them inside
            // the loop change the ordering of later status operations.
            SweepLineStatus lineStatus = new SweepLineStatus(new LineStatusItemComparer(LSC_Dir, eventPoint, tol, seg.First));
            while (eventQueue.Count<KeyValuePair<HatchDoublePair, HatchQueueItem>>() != 0)
            {
                CommonArray<HatchSegmentIntersection> localIntersections = new CommonArray<HatchSegmentIntersection>();
                localIntersections.reserve(2);
                // SortedDictionary yields its smallest key first, so this is the next event in
                // sweep order.
                KeyValuePair<HatchDoublePair, HatchQueueItem> first = eventQueue.First<KeyValuePair<HatchDoublePair, HatchQueueItem>>();
                HatchQueueItem p = first.Value;
                HatchDoublePair key = first.Key;
                eventPoint.higher = key.higher;
                // While Fire runs, comparisons see the event's higher value with lower set to
                // -1E+25; the event's own lower value is set only afterwards.
                eventPoint.lower = -1E+25;
                // Fire may replace key, the status, the item and the queue. The final removal uses
                // first.Key, so the entry taken here is the one removed.
                pEvtCatcher.Fire(ref key, ref lineStatus, ref p, ref eventQueue);
                eventPoint.lower = key.lower;
                // Existing segments are located with direction Left, and the status is repaired
                // for the new event point before any lookup.
                LSC_Dir.Dir = CompDirEnum.Left;
                HatchSweepLineEngine.validateLineStatus(ref lineStatus);
                if (p.complex)
                {
                    // testRemovedRunNeighbours stays true only if every segment here ends; only then are the
                    // neighbours around the removed run tested against each other.
                    bool testRemovedRunNeighbours = true;
                    foreach (KeyValuePair<int, HatchQueueItemType> seg1 in p.segs)
                    {
                        if (seg1.Value != HatchQueueItemType.HatchQueueItemType_End)
                        {
                            testRemovedRunNeighbours = false;
                            break;
                        }
                    }
                    // All ending and crossing segments leave the status. Neighbours around the
                    // removed block are found before erasing, because the iterators become invalid
                    // afterwards.
                    CommonArray<SweepLineStatus.SweepLineStatusIter> iters2Erase = new CommonArray<SweepLineStatus.SweepLineStatusIter>();
                    HatchSweepLineEngine.findItersToErase(p, ref lineStatus, ref LSC_Dir, iters2Erase);
                    SweepLineStatus.SweepLineStatusIter beforeEvent = new SweepLineStatus.SweepLineStatusIter(null);
                    SweepLineStatus.SweepLineStatusIter afterEvent = new SweepLineStatus.SweepLineStatusIter(null);
                    if (testRemovedRunNeighbours && iters2Erase.size() != 0)
                        testRemovedRunNeighbours = HatchSweepLineEngine.findBeforeAfterPositions(ref lineStatus, iters2Erase, ref beforeEvent, ref afterEvent);
                    else
                        testRemovedRunNeighbours = false;
                    for (int index = 0; index < iters2Erase.size(); ++index)
                        lineStatus.erase(iters2Erase[index]);
                    // Segments that begin or cross here are reinserted under direction Right, so
                    // their new order differs from the Left order used to find and erase them.
                    LSC_Dir.Dir = CompDirEnum.Right;
                    if (!testRemovedRunNeighbours)
                        HatchSweepLineEngine.validateLineStatus(ref lineStatus);
                    // Begin and Intersection records are inserted; End records are not, so ending
                    // segments stay out.
                    foreach (KeyValuePair<int, HatchQueueItemType> seg2 in p.segs)
                    {
                        if (seg2.Value != HatchQueueItemType.HatchQueueItemType_End)
                        {
                            int val = seg2.Key;
                            lineStatus.insert(val);
                        }
                    }
                    // getBounds reads segment data from this array copy of the list to choose the
                    // two segments a and a1 at the ends of the reinserted group.
                    HatchSimpleSegment[] array = seg.ToArray<HatchSimpleSegment>();
                    int a = 0;
                    int a1 = 0;
                    p.getBounds(ref a, ref a1, array);
                    // a is -1 when getBounds finds no bound; then only the neighbours of the
                    // removed run are tested, and only if testRemovedRunNeighbours held.
                    if (a != -1)
                    {
                        SweepLineStatus.SweepLineStatusIter it1 = lineStatus.lower_bound(a);
                        SweepLineStatus.SweepLineStatusIter it2 = lineStatus.lower_bound(a1);
                        // If either bound is missing, the status is repaired once and both lookups
                        // are repeated.
                        if (it1 == lineStatus.end() || it2 == lineStatus.end())
                        {
                            HatchSweepLineEngine.validateLineStatus(ref lineStatus);
                            it1 = lineStatus.lower_bound(a);
                            it2 = lineStatus.lower_bound(a1);
                        }
                        // The run containing a is paired with the run just after it.
                        if (it1 != lineStatus.end())
                        {
                            SweepLineStatus.SweepLineStatusIter iter = it1.clone();
                            HatchSweepLineEngine.positionIteratorToEqualEnd(ref iter, lineStatus);
                            if (iter != lineStatus.end())
                            {
                                iter = iter.next();
                                if (iter != lineStatus.end())
                                    HatchSweepLineEngine.appendMultiplePossibleInters(iter, it1, lineStatus, key, array, localIntersections, tol);
                            }
                        }
                        // The run containing a1 is paired with the run just before it, widened
                        // back to that run's first element.
                        if (it2 != lineStatus.end())
                        {
                            SweepLineStatus.SweepLineStatusIter iter = it2.clone();
                            if (iter != lineStatus.begin())
                            {
                                iter = iter.prev();
                                HatchSweepLineEngine.positionIteratorToEqualBegin(ref iter, lineStatus);
                                HatchSweepLineEngine.appendMultiplePossibleInters(it2, iter, lineStatus, key, array, localIntersections, tol);
                            }
                        }
                    }
                    else if (testRemovedRunNeighbours)
                        HatchSweepLineEngine.appendMultiplePossibleInters(beforeEvent, afterEvent, lineStatus, key, array, localIntersections, tol);
                }
                else
                {
                    // A single-record event: one segment begins, ends or takes part in one
                    // crossing.
                    int segment = p.s.segment;
                    if (p.s.type == HatchQueueItemType.HatchQueueItemType_Begin)
                    {
                        // The new segment is inserted with direction Right and tested against the
                        // element after it, then against further elements as long as they stay
                        // equal to that one.
                        LSC_Dir.Dir = CompDirEnum.Right;
                        SweepLineStatus.SweepLineStatusIter iter = lineStatus.insert(segment);
                        SweepLineStatus.SweepLineStatusIter b1 = iter;
                        b1 = b1.next();
                        while (b1 != lineStatus.end())
                        {
                            HatchSweepLineEngine.appendPossibleIntersSimple(b1.value(), segment, seg.ToArray<HatchSimpleSegment>(), localIntersections, tol);
                            SweepLineStatus.SweepLineStatusIter b2 = b1.clone();
                            b2 = b2.next();
                            if (!(b2 != lineStatus.end()) || lineStatus.KeyCompare(b1.value(), b2.value()))
                                break;
                            b1 = b2;
                        }
                        // Then it is tested against the element before it and any earlier elements
                        // equal to that element.
                        while (iter != lineStatus.begin())
                        {
                            HatchSweepLineEngine.appendPossibleIntersSimple(segment, (iter = iter.prev()).value(), seg.ToArray<HatchSimpleSegment>(), localIntersections, tol);
                            if (iter != lineStatus.begin())
                            {
                                SweepLineStatus.SweepLineStatusIter b = iter.clone();
                                b = b.prev();
                                if (lineStatus.KeyCompare(b.value(), iter.value()))
                                    break;
                            }
                            else
                                break;
                        }
                    }
                    else if (p.s.type == HatchQueueItemType.HatchQueueItemType_End)
                    {
                        // The ending segment is looked up by key, then after a status repair, and
                        // finally by a full scan.
                        SweepLineStatus.SweepLineStatusIter _in = lineStatus.find_ex(segment);
                        if (_in == lineStatus.end())
                        {
                            HatchSweepLineEngine.validateLineStatus(ref lineStatus);
                            _in = lineStatus.find_ex(segment);
                            if (_in == lineStatus.end())
                                _in = lineStatus.find_within(lineStatus.begin(), lineStatus.end(), segment);
                        }
                        if (_in != lineStatus.end())
                        {
                            SweepLineStatus.SweepLineStatusIter it1 = new SweepLineStatus.SweepLineStatusIter(null);
                            SweepLineStatus.SweepLineStatusIter it2 = new SweepLineStatus.SweepLineStatusIter(null);
                            it1 = _in;
                            HatchSweepLineEngine.positionIteratorToEqualBegin(ref it1, lineStatus);
                            it2 = _in;
                            HatchSweepLineEngine.positionIteratorToEqualEnd(ref it2, lineStatus);
                            it2 = it2.next();
                            // When runs exist both below and above the ending segment's equal run,
                            // they become adjacent after the erase, so each pair across them is
                            // tested.
                            if (it1 != lineStatus.begin() && it2 != lineStatus.end())
                            {
                                it1 = it1.prev();
                                for (SweepLineStatus.SweepLineStatusIter b3 = it1; b3 != lineStatus.end() && !lineStatus.KeyCompare(it1.value(), b3.value()); b3 = b3.next())
                                {
                                    for (SweepLineStatus.SweepLineStatusIter b4 = it2; b4 != lineStatus.end() && !lineStatus.KeyCompare(it2.value(), b4.value()); b4 = b4.next())
                                        HatchSweepLineEngine.appendPossibleInters(b4.value(), b3.value(), seg.ToArray<HatchSimpleSegment>(), localIntersections, key, tol);
                                }
                            }
                            // Only the ending segment is erased; the other members of its equal
                            // run stay.
                            lineStatus.erase(_in);
                        }
                    }
                    else if (p.s.type == HatchQueueItemType.HatchQueueItemType_Intersection)
                    {
                        // Here segment is the lower one of the crossing pair and higherSegment the
                        // upper one.
                        int higherSegment = p.s.higherSegment;
                        int val = segment;
                        SweepLineStatus.SweepLineStatusIter i1 = lineStatus.find_ex(higherSegment);
                        SweepLineStatus.SweepLineStatusIter i2 = lineStatus.find_ex(val);
                        if (i1 == lineStatus.end() || i2 == lineStatus.end())
                        {
                            HatchSweepLineEngine.validateLineStatus(ref lineStatus);
                            i1 = lineStatus.find_ex(higherSegment);
                            i2 = lineStatus.find_ex(val);
                            if (i1 == lineStatus.end())
                                i1 = lineStatus.find_within(lineStatus.begin(), lineStatus.end(), higherSegment);
                            if (i2 == lineStatus.end())
                                i2 = lineStatus.find_within(lineStatus.begin(), lineStatus.end(), val);
                        }
                        // Before swapping, the element after higherSegment is tested against the
                        // lower segment and the element before the lower segment against
                        // higherSegment, since these become their new neighbours.
                        if (i1 != lineStatus.end() && i2 != lineStatus.end())
                        {
                            SweepLineStatus.SweepLineStatusIter b5 = i1;
                            SweepLineStatus.SweepLineStatusIter sweepLineStatusIter = i2;
                            b5 = b5.next();
                            if (b5 != lineStatus.end())
                                HatchSweepLineEngine.appendPossibleInters(b5.value(), val, seg.ToArray<HatchSimpleSegment>(), localIntersections, key, tol);
                            if (sweepLineStatusIter != lineStatus.begin())
                            {
                                sweepLineStatusIter = sweepLineStatusIter.prev();
                                int b7 = sweepLineStatusIter.value();
                                HatchSweepLineEngine.appendPossibleInters(higherSegment, b7, seg.ToArray<HatchSimpleSegment>(), localIntersections, key, tol);
                            }
                            // The two nodes swap values in place without re-sorting, so the pair's
                            // order flips exactly at the crossing, and later operations use
                            // direction Right.
                            i1.set(val);
                            i2.set(higherSegment);
                            LSC_Dir.Dir = CompDirEnum.Right;
                        }
                    }
                }
                // Each new crossing is queued at its point, either as a new Intersection entry or
                // added to an existing entry within tolerance.
                for (int index = 0; index < localIntersections.size(); ++index)
                {
                    HatchSegmentIntersection sPair = localIntersections[index];
                    HatchDoublePair key1 = new HatchDoublePair(sPair.intersection.X, sPair.intersection.Y);
                    bool alreadyQueued = eventQueue.ContainsKey(key1);
                    HatchQueueItem pItem = null;
                    if (!alreadyQueued)
                    {
                        HatchQueueItem hatchQueueItem = new HatchQueueItem(HatchQueueItemType.HatchQueueItemType_Intersection, sPair.lowerSegment, sPair.higherSegment);
                        eventQueue.Add(key1, hatchQueueItem);
                    }
                    else
                        eventQueue[key1].addItem(HatchQueueItemType.HatchQueueItemType_Intersection, sPair.lowerSegment, sPair.higherSegment);
                    // pItem is the queue entry at this crossing, so the colinear crossings found
                    // below are added to the same event.
                    pItem = eventQueue[key1];
                    SweepLineStatus.SweepLineStatusIter end = lineStatus.end();
                    SweepLineStatus.SweepLineStatusIter begin = lineStatus.begin();
                    SweepLineStatus.SweepLineStatusIter it1 = lineStatus.find_ex(sPair.lowerSegment);
                    SweepLineStatus.SweepLineStatusIter it2 = lineStatus.find_ex(sPair.higherSegment);
                    // If either segment is missing from the status, it is repaired and begin and
                    // end are read again before scanning.
                    if (it1 == lineStatus.end() || it2 == lineStatus.end())
                    {
                        HatchSweepLineEngine.validateLineStatus(ref lineStatus);
                        end = lineStatus.end();
                        begin = lineStatus.begin();
                        it1 = lineStatus.find_ex(sPair.lowerSegment);
                        it2 = lineStatus.find_ex(sPair.higherSegment);
                        if (it1 == lineStatus.end())
                            it1 = lineStatus.find_within(begin, end, sPair.lowerSegment);
                        if (it2 == lineStatus.end())
                            it2 = lineStatus.find_within(begin, end, sPair.higherSegment);
                    }
                    if (it1 != lineStatus.end() && it2 != lineStatus.end())
                    {
                        Vector2 point = new Vector2();
                        // Walks down from lowerSegment through the colinear elements below it and
                        // records each one that intersects higherSegment.
                        while (it1 != begin && HatchSweepLineEngine.denFunc(ref it1, seg, sPair, tol))
                        {
                            int v1 = it1.value();
                            // Only whether an intersection exists is used; the computed point is
                            // discarded, and each pair is recorded at key1.
                            if (seg[sPair.higherSegment].intersects(seg[v1], ref point, tol))
                                pItem.addItem(HatchQueueItemType.HatchQueueItemType_Intersection, v1, sPair.higherSegment);
                        }
                        it2 = it2.next();
                        bool statusRebuilt = false;
                        // For each colinear element above higherSegment, the colinear group around
                        // lowerSegment is searched again for pairs that intersect it.
                        while (it2 != end && seg[sPair.higherSegment].isColinear(seg[it2.value()], tol))
                        {
                            int v2 = it2.value();
                            it1 = lineStatus.find_ex(sPair.lowerSegment);
                            // statusRebuilt lets the status be rebuilt at most once per intersection, so a
                            // segment that stays missing cannot trigger repeated validation.
                            if (it1 == lineStatus.end() && !statusRebuilt)
                            {
                                statusRebuilt = true;
                                if (HatchSweepLineEngine.validateLineStatus(ref lineStatus))
                                    it2 = lineStatus.find_ex(v2);
                                it1 = lineStatus.find_ex(sPair.lowerSegment);
                            }
                            // The walk starts at lowerSegment itself and moves down while the
                            // elements stay colinear with it.
                            while (it1 != begin && seg[sPair.lowerSegment].isColinear(seg[it1.value()], tol))
                            {
                                int v3 = it1.value();
                                if (seg[v3].intersects(seg[v2], ref point, tol))
                                    pItem.addItem(HatchQueueItemType.HatchQueueItemType_Intersection, v3, v2);
                                it1 = it1.prev();
                            }
                            it2 = it2.next();
                        }
                    }
                }
                // Removing the processed key last keeps it in the queue while new crossings are
                // merged, so a crossing at this same point joins this entry and is then removed
                // with it.
                eventQueue.Remove(first.Key);
            }
        }
    }
}
