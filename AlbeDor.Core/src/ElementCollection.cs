    /*
     * Keeps LcElement objects in list order and also finds them by their Id through a key lookup.
     * Until a lookup dictionary exists, Id lookups scan the list and a count of keys is kept. Once
     * that count reaches the threshold, the dictionary is built from the list and kept in step
     * from then on. The default threshold is zero, so by default the dictionary is built on the
     * first insert. Inserts, removals, replacements and clears go through the Collection<T>
     * overrides, each passed as a callback to the lock manager's WaitForUnlock. A new Id is always
     * registered before the list changes, so a duplicate Id is rejected while the list is still
     * unchanged.
     */
    using AlbeDor.MathLib;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;

namespace AlbeDor.Core
{
    public class ElementCollection : Collection<LcElement>, ICollectionWithLock
    {
        /// <summary>
        /// With zero, the first AddKey sees keyCount 0 equal to the threshold and builds the
        /// dictionary.
        /// </summary>
        private const int DefaultThreshold = 0;

        private readonly IEqualityComparer<long> comparer;
        /// <summary>
        /// Null until CreateDictionary runs. Once built it is never set back to null: ClearItems
        /// only empties it.
        /// </summary>
        private Dictionary<long, LcElement>? dict;
        /// <summary>
        /// Counts tracked keys only while dict is null; once the dictionary exists it is no longer
        /// changed, except that ClearItems resets it.
        /// </summary>
        private int keyCount;
        private readonly int threshold;

        public CollectionLockManager LockManager { get; } = new CollectionLockManager();

        public ElementCollection() : this(null, DefaultThreshold)
        {
        }

        public ElementCollection(IEqualityComparer<long>? comparer) : this(comparer, DefaultThreshold)
        {
        }

        protected ElementCollection(IEqualityComparer<long>? comparer, int dictionaryCreationThreshold) : base(new List<LcElement>())
        {
            // The same List handed to the base constructor. Edits made directly on it skip the Id
            // checks and the dictionary.
            this.ElementList = Items as List<LcElement>;
            // -1 becomes int.MaxValue, so inserts practically never build the dictionary. Any
            // value below -1 throws.
            if (dictionaryCreationThreshold < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(dictionaryCreationThreshold), "需要是非负数或者 -1");
            }

            this.comparer = comparer ?? EqualityComparer<long>.Default;
            this.threshold = dictionaryCreationThreshold == -1 ? int.MaxValue : dictionaryCreationThreshold;
        }

        public IEqualityComparer<long> Comparer
        {
            get { return comparer; }
        }

        public LcElement this[int index]
        {
            get { return Items[index]; }
            // The Collection<T> indexer setter routes through SetItem, so the Id bookkeeping still
            // runs.
            set { base[index] = value; }
        }

        public readonly List<LcElement> ElementList;
        /// <summary>
        /// Returns null when no element has the key, whichever lookup path TryGetValue takes.
        /// </summary>
        public LcElement? this[long key]
        {
            get
            {
                LcElement? element = null;
                if (TryGetValue(key, out element))
                {
                    return element;
                }
                else
                {
                    return null!;
                }
            }
        }
        #region Key获取
        public bool Contains(long key)
        {
            if (dict != null)
            {
                return dict.ContainsKey(key);
            }

            foreach (LcElement item in Items)
            {
                if (comparer.Equals(GetKeyForItem(item), key))
                {
                    return true;
                }
            }
            return false;
        }

        public bool TryGetValue(long key, [MaybeNullWhen(false)] out LcElement item)
        {
            if (dict != null)
            {
                return dict.TryGetValue(key, out item);
            }

            foreach (LcElement itemInItems in Items)
            {
                long currentKey = GetKeyForItem(itemInItems);
                if (comparer.Equals(key, currentKey))
                {
                    item = itemInItems;
                    return true;
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Without a dictionary, this is a list search by LcElement equality. With one, the item's
        /// Id must map to an element equal to the item itself, not just to some element.
        /// </summary>
        private bool ContainsItem(LcElement item)
        {
            long key;

            if (dict == null)
            {
                return Items.Contains(item);
            }
            key = GetKeyForItem(item);

            return dict.TryGetValue(key, out var value) && EqualityComparer<LcElement>.Default.Equals(value, item);
        }

        /// <summary>
        /// In the dictionary path, Remove(value) finds the element's index in the list and removes
        /// it through RemoveItem. In the scan path, only the first element with a matching Id is
        /// removed.
        /// </summary>
        public bool Remove(long key)
        {
            if (dict != null)
            {
                return dict.TryGetValue(key, out var value) && Remove(value);
            }

            for (int i = 0; i < Items.Count; i++)
            {
                if (comparer.Equals(GetKeyForItem(Items[i]), key))
                {
                    RemoveItem(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null until the dictionary has been built.
        /// </summary>
        public IDictionary<long, LcElement> Dictionary => dict;

        public WaitForUnLockDelegate WaitForUnlock => LockManager.WaitForUnlock;

        /// <summary>
        /// Throws when the item is not in the collection. The new key is added before the old one
        /// is removed, so a newKey already in use throws while the old entry is still in place.
        /// </summary>
        protected void ChangeItemKey(LcElement item, long newKey)
        {
            // 使用默认的相等比较器和原查字典中一样的
            if (!ContainsItem(item))
            {
                throw new ArgumentException();
            }

            var key = GetKeyForItem(item);
            if (!comparer.Equals(key, newKey))
            {
                AddKey(newKey, item);
                RemoveKey(key);
            }
        }

        /// <summary>
        /// The dictionary object is kept and emptied, so later inserts add to it directly rather
        /// than counting keys again.
        /// </summary>
        protected override void ClearItems()
        {
            WaitForUnlock(() =>
            {
                base.ClearItems();
                dict?.Clear();
                keyCount = 0;
            });
        }

        protected long GetKeyForItem(LcElement item) => item.Id;

        /// <summary>
        /// Each call rebuilds the dictionary from the current list, then returns its keys.
        /// </summary>
        public List<long> GetAllKeysId()
        {
            CreateDictionary();       //清楚目前所有列表的ID映射集，然后重新构建
            return [.. dict.Keys];    //以列表形式返回ID
        }

        /// <summary>
        /// AddKey runs first, so a duplicate Id throws ArgumentException before the list is
        /// touched.
        /// </summary>
        protected override void InsertItem(int index, LcElement item)
        {
            WaitForUnlock(() =>
            {
                long key = GetKeyForItem(item);
                AddKey(key, item);
                base.InsertItem(index, item);
            });
        }

        protected override void RemoveItem(int index)
        {
            WaitForUnlock(() =>
            {
                long key = GetKeyForItem(Items[index]);
                RemoveKey(key);
                base.RemoveItem(index);
            });
        }

        /// <summary>
        /// With the same Id, the dictionary entry is simply repointed to the new element. With a
        /// different Id, the new Id is added first (a taken Id throws), then the old Id is dropped,
        /// then the list slot is replaced.
        /// </summary>
        protected override void SetItem(int index, LcElement item)
        {
            WaitForUnlock(() =>
            {
                long newKey = GetKeyForItem(item);
                long currentKey = GetKeyForItem(Items[index]);
                if (comparer.Equals(currentKey, newKey))
                {
                    if (dict != null)
                    {
                        dict[newKey] = item;
                    }
                }
                else
                {
                    AddKey(newKey, item);
                    RemoveKey(currentKey);
                }
                base.SetItem(index, item);
            });
        }

        /// <summary>
        /// Example with threshold 2: the first two inserts scan for duplicates and raise keyCount
        /// to 1 and then 2. The third insert builds the dictionary from the two listed elements and
        /// adds its own key, because the item is not yet in the list.
        /// </summary>
        private void AddKey(long key, LcElement item)
        {
            if (dict != null)
            {
                dict.Add(key, item);
            }
            else if (keyCount == threshold)
            {
                CreateDictionary();
                dict?.Add(key, item);
            }
            else
            {
                if (Contains(key))
                {
                    throw new ArgumentException("", nameof(key));
                }
                keyCount++;
            }
        }

        /// <summary>
        /// Replaces any existing dictionary. Two listed elements sharing an Id make Dictionary.Add
        /// throw.
        /// </summary>
        private void CreateDictionary()
        {
            dict = new Dictionary<long, LcElement>(comparer);
            foreach (LcElement item in Items)
            {
                long key = GetKeyForItem(item);
                dict.Add(key, item);
            }
        }
        
        private void RemoveKey(long key) //与列表同步删除列表内元素后，会同步给ID列表做一次处理
        {
            if (dict != null)
            {
                dict.Remove(key);
            }
            else
            {
                // Reached only while no dictionary exists.
                keyCount--;
            }
        }

        #endregion
        #region 时间轴专属列表筛选
        public ElementCollection GetElementCollectionById(double[] ids)  //仅用于时间轴传递的列表
        {
            // Uses the default threshold, so the new collection builds its dictionary on the first
            // add. A repeated id in ids therefore throws ArgumentException on the second add.
            var temp_list=new ElementCollection();
            foreach (var id in ids)
            {
                // The ids arrive as doubles and are truncated to long. An unknown id yields null,
                // which is left out of the new collection.
                var key = (long)id;
                if (this[key] is LcElement element)
                    temp_list.Add(element);
            }

            return temp_list;
        }
        #endregion
   }
}
