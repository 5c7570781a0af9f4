/*
 * Extension methods on IElementSet that read its Elements, optionally flattening nested element
 * sets, and take the collection lock while copying. GetElementsWithLock and GetElementById build
 * on GetElements. Lock casts Elements to ICollectionWithLock to get a disposable lock, which the
 * copying methods hold only while they fill their result.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public static class ElementSetExtensions
    {
        /// <summary>
        /// A lazy, recursive walk. When throughEleSet is true, a nested set is replaced by its own
        /// leaves and is not itself yielded; when false, nested sets are yielded as ordinary
        /// elements. Nothing runs until the sequence is enumerated, and no lock is taken here.
        /// </summary>
        public static IEnumerable<LcElement> GetElements(this IElementSet eleSet, bool throughEleSet = true)
        {
            foreach (var e in eleSet.Elements)
            {
                if (throughEleSet && e is IElementSet subEleSet)
                    foreach (var e1 in GetElements(subEleSet, throughEleSet))
                        yield return e1;
                else
                    yield return e;
            }
        }

        public static T GetElementsWithLock<T>(this IElementSet eleSet, bool throughEleSet = true)
            where T : ICollection<LcElement>, new()
        {
            // The lazy sequence is drained while the lock is held, so the caller gets a finished
            // copy instead of a live sequence.
            var eleList = new T();

            using (eleSet.Lock())
            {
                foreach (var e in eleSet.GetElements(throughEleSet))
                {
                    eleList.Add(e);
                }
                return eleList;
            }
        }
        
        public static T GetElementsWithLock<T>(this IElementSet eleSet, System.Func<LcElement, bool> filter, bool throughEleSet = true)
            where T : ICollection<LcElement>, new()
        {
            var eleList = new T();

            using (eleSet.Lock())
            {
                foreach (var e in eleSet.GetElements(throughEleSet))
                {
                    // filter runs under the lock for each flattened element, and only matching
                    // elements are copied.
                    if (filter(e)) eleList.Add(e);
                }
                return eleList;
            }
        }

        /// <summary>
        /// With throughEleSet false, only a direct keyed lookup is made, so elements inside nested
        /// sets are not found. With true, the flattened leaves are scanned in order for a matching
        /// Id, and a nested set can no longer be returned.
        /// </summary>
        public static LcElement GetElementById(this IElementSet eleSet, long id, bool throughEleSet = false)
        {
            if (throughEleSet)
            {
                return eleSet.GetElements(throughEleSet).FirstOrDefault(e => e.Id == id);
            }
            else
            {
                if (eleSet.Elements.TryGetValue(id, out var e))
                {
                    return e;
                }
                return null;
            }
        }

        /// <summary>
        /// 获取子元素集合的锁; 返回锁对象，注意释放以解锁 
        /// </summary>
        /// <returns></returns>
        public static AlbeDor.MathLib.CollectionLock Lock(this IElementSet eleSet)
        {
            // The direct cast throws InvalidCastException if Elements does not implement
            // ICollectionWithLock.
            return ((AlbeDor.MathLib.ICollectionWithLock)(eleSet.Elements)).Lock();
        }
    }
}
