/*
 * A growable array of T with a built-in cursor for step-by-step navigation and an optional
 * item-to-index dictionary for faster position lookup. Items occupy _items[0.._size). The backing
 * array doubles when full, and removal shifts later items down. MakeIndexDictionary snapshots
 * positions and Swap keeps that snapshot in step. GetObjectRealPosition checks a cached index
 * before using it and otherwise scans the list. Start, Next, Previous, Last and SetPosition move
 * the shared pos field that Current reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary> 字典数组（2025-02-27
    /// 实现了第二层次（2025-02-25
    /// </summary>
    public class DictionaryArray<T> : IEnumerable, IListPosition
    {
        /// <summary>
        /// Used by the parameterless constructor and when growth starts from a zero-length array.
        /// </summary>
        private const int _defaultCapacity = 16;
        private T[] _items;
        private int _size;
        /// <summary>
        /// Null until MakeIndexDictionary runs. Inserts and removals do not update it, which is why
        /// lookups re-check the slot.
        /// </summary>
        private Dictionary<T, int> mSwapDictionary;
        /// <summary>
        /// Navigation cursor. It is not adjusted when items are inserted or removed.
        /// </summary>
        private int pos;

        public DictionaryArray()
        {
            _items = new T[_defaultCapacity];
        }

        /// <summary>
        /// A capacity of 0 is allowed, and the first AddItem then grows the array to 16 through
        /// EnsureCapacity.
        /// </summary>
        public DictionaryArray(int capacity)
        {
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException("capacity  vdArray:capacity < 0");
            }
            _items = new T[capacity];
            _size = 0;
        }

        /// <summary>
        /// Always returns true, and grows only when full. Example: at 16 of 16 slots,
        /// EnsureCapacity(17) doubles the array to 32.
        /// </summary>
        public virtual bool AddItem(T value)
        {
            if (_size == _items.Length)
            {
                EnsureCapacity(_size + 1);
            }
            _items[_size] = value;
            _size++;
            return true;
        }

        /// <summary>
        /// Appends by inserting c at the current end.
        /// </summary>
        public virtual void AddRange(DictionaryArray<T> c)
        {
            InsertRange(_size, c);
        }

        /// <summary>
        /// Returns default(T) when there are fewer than two items.
        /// </summary>
        public T BeforeLast()
        {
            if (Count < 2)
            {
                return default(T);
            }
            return this[Count - 2];
        }

        /// <summary>
        /// Removes the item, then puts it back at index 0 when ToBack is true or at the end
        /// otherwise. _size is raised first so the shift covers all remaining items, and capacity
        /// already suffices because one item was just removed. Example: [A,B,C] with C and ToBack
        /// true becomes [C,A,B]. Does nothing with fewer than two items or when the item is absent.
        /// </summary>
        public void ChangeOrder(T Object, bool ToBack)
        {
            if (_size > 1 && RemoveItem(Object))
            {
                _size++;
                EnsureCapacity(_size);
                if (ToBack)
                {
                    Array.Copy(_items, 0, _items, 1, _size - 1);
                    _items[0] = Object;
                    return;
                }
                else
                {
                    _items[_size - 1] = Object;
                    return;
                }
            }
        }

        public void ClearIndexDictionary()
        {
            mSwapDictionary = null;
        }

        /// <summary>
        /// Replaces the contents with the array's elements in order. Null is ignored and a
        /// non-array throws. After RemoveAll _size is 0, so capacity is ensured for array.Length
        /// alone.
        /// </summary>
        public void CopyFrom(object _array)
        {
            if (_array != null)
            {
                if (!(_array is Array))
                {
                    throw new Exception("Incorect aguments in CopyFrom method");
                }
                else
                {
                    RemoveAll();
                    Array array = (Array)_array;
                    EnsureCapacity(_size + array.Length);
                    array.CopyTo(_items, 0);
                    _size = array.Length;
                }
            }
        }

        /// <summary>
        /// Copies at most array.Length - index items and stops silently once the destination is
        /// full.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            T[] _itemArray = _items;
            for (int i = 0; i < _size; i++)
            {
                var _item = _itemArray[i];
                if (index >= array.Length)
                {
                    break;
                }
                array.SetValue(_item, index);
                index++;
            }
        }

        /// <summary>
        /// Grows to twice the current length, or to min when doubling is not enough. Example:
        /// length 16 with min 20 gives 32, and length 16 with min 40 gives 40.
        /// </summary>
        public void EnsureCapacity(int min)
        {
            if (_items.Length >= min)
            {
                return;
            }
            int newCapacity = (_items.Length == 0 ? _defaultCapacity : _items.Length * 2);
            if (newCapacity < min)
            {
                newCapacity = min;
            }
            Capacity = newCapacity;
        }

        public IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// A cached index is used only if it is in range and its slot still holds an equal item.
        /// Otherwise the fallback scan compares references, so only the same instance matches. Null
        /// returns -1.
        /// </summary>
        public int GetObjectRealPosition(T Object)
        {
            if (Object != null)
            {
                int mapped;
                if (mSwapDictionary != null && mSwapDictionary.TryGetValue(Object, out mapped)
                    && IsValidIndex(mapped) && EqualityComparer<T>.Default.Equals(_items[mapped], Object))
                {
                    return mapped;
                }
                else
                {
                    int index = 0;
                    foreach (T _item in this)
                    {
                        if ((object)_item == (object)Object)
                        {
                            return index;
                        }
                        index++;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// index == Count appends. Any other index must lie in [0, Count), and later items move up
        /// by one.
        /// </summary>
        public void InsertAt(int index, T Object)
        {
            if (index == Count)
            {
                AddItem(Object);
                return;
            }
            else if (!IsValidIndex(index))
            {
                throw new ArgumentOutOfRangeException("vdCollection:((index < 0) || (index >= this._size))");
            }
            else
            {
                EnsureCapacity(_size + 1);
                Array.Copy(_items, index, _items, index + 1, _size - index);
                _size++;
                _items[index] = Object;
                return;
            }
        }

        /// <summary>
        /// Opens a gap of c.Count slots at index and copies c into it. index is not range-checked
        /// here.
        /// </summary>
        public void InsertRange(int index, DictionaryArray<T> c)
        {
            int count = c.Count;
            if (count > 0)
            {
                EnsureCapacity(_size + count);
                if (index < _size)
                {
                    Array.Copy(_items, index, _items, index + count, _size - index);
                }
                c.CopyTo(_items, index);
                _size += count;
            }
        }

        public bool IsValidIndex(int index)
        {
            if (index >= 0)
            {
                return index < _size;
            }
            return false;
        }

        /// <summary>
        /// Unlike Last, this leaves pos unchanged and returns default(T) when empty.
        /// </summary>
        public T last()
        {
            if (Count == 0)
            {
                return default(T);
            }
            return this[Count - 1];
        }

        /// <summary>
        /// Moves the cursor to the final item, or returns null when empty.
        /// </summary>
        public Object Last()
        {
            if (Count == 0)
            {
                return null;
            }
            pos = Count - 1;
            return this[pos];
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate or null item, so every item must be distinct and
        /// non-null.
        /// </summary>
        public void MakeIndexDictionary()
        {
            mSwapDictionary = new Dictionary<T, int>();
            int index = 0;
            foreach (T _item in this)
            {
                mSwapDictionary.Add(_item, index);
                index++;
            }
        }

        /// <summary>
        /// Next and Previous return null at either end without moving pos.
        /// </summary>
        public Object Next()
        {
            if (pos + 1 >= Count)
            {
                return null;
            }
            pos++;
            return this[pos];
        }

        public Object Previous()
        {
            if (pos - 1 < 0)
            {
                return null;
            }
            pos--;
            return this[pos];
        }

        /// <summary>
        /// Clears only the used slots and keeps the capacity. The cursor and the index dictionary
        /// stay as they were.
        /// </summary>
        public virtual void RemoveAll()
        {
            Array.Clear(_items, 0, _size);
            _size = 0;
        }

        /// <summary>
        /// Shifts later items down and resets the vacated last slot. Example: removing index 1 from
        /// [A,B,C] leaves [A,C] with slot 2 set to default.
        /// </summary>
        public virtual void RemoveAt(int index)
        {
            if (!IsValidIndex(index))
            {
                throw new ArgumentOutOfRangeException("vdArray:((index < 0) || (index >= this._size))");
            }
            _size--;
            if (index < _size)
            {
                Array.Copy(_items, index + 1, _items, index, _size - index);
            }
            _items[_size] = default(T);
        }

        public bool RemoveItem(T Object)
        {
            int objectRealPosition = GetObjectRealPosition(Object);
            if (objectRealPosition == -1)
            {
                return false;
            }
            RemoveAt(objectRealPosition);
            return true;
        }

        /// <summary>
        /// Throws on an empty list, since index -1 is invalid.
        /// </summary>
        public void RemoveLast()
        {
            RemoveAt(Count - 1);
        }

        public virtual void Reverse()
        {
            Reverse(0, Count);
        }

        private void Reverse(int index, int count)
        {
            if (index < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException(" vdArray:(index < 0 || count < 0)");
            }
            if (_size - index < count)
            {
                throw new ArgumentException("vdArray:(_size - index < count)");
            }
            Array.Reverse(_items, index, count);
        }

        public void SetCurrentIndex(int index)
        {
            pos = index;
        }

        /// <summary>
        /// Compares items by reference as object. On a miss, pos resets to 0 and false is returned.
        /// </summary>
        public bool SetPosition(object entity)
        {
            int index = 0;
            foreach (var _item in this)
            {
                if (_item == entity)
                {
                    pos = index;
                    return true;
                }
                index++;
            }
            pos = 0;
            return false;
        }

        public Object Start()
        {
            if (Count == 0)
            {
                return null;
            }
            pos = 0;
            return this[pos];
        }

        /// <summary>
        /// Null arguments return false, the same object twice returns true with no change, and a
        /// missing item returns false. Only items already in the index dictionary get their entries
        /// rewritten.
        /// </summary>
        public bool Swap(T Object1, T Object2)
        {
            if (Object1 == null || Object2 == null)
            {
                return false;
            }
            else if ((object)Object1 != (object)Object2)
            {
                int position1 = -1;
                int position2 = -1;
                position1 = GetObjectRealPosition(Object1);
                if (position1 < 0)
                {
                    return false;
                }
                position2 = GetObjectRealPosition(Object2);
                if (position2 < 0)
                {
                    return false;
                }
                this[position1] = Object2;
                this[position2] = Object1;
                if (mSwapDictionary != null)
                {
                    if (mSwapDictionary.ContainsKey(Object1))
                    {
                        mSwapDictionary.Remove(Object1);
                        mSwapDictionary.Add(Object1, position2);
                    }
                    if (mSwapDictionary.ContainsKey(Object2))
                    {
                        mSwapDictionary.Remove(Object2);
                        mSwapDictionary.Add(Object2, position1);
                    }
                }
            }
            return true;
        }

        public override string ToString()
        {
            return Count.ToString() + " Items";
        }

        /// <summary>
        /// Exposes the backing array itself, including unused slots beyond Count, and writes
        /// through it skip every check.
        /// </summary>
        public T[] ArrayItems
        {
            get
            {
                return _items;
            }
        }

        /// <summary>
        /// Refuses to shrink below _size, and copies only the live items into the new array. A
        /// value of zero or less with no items resets to 16 slots.
        /// </summary>
        private int Capacity
        {
            get
            {
                return _items.Length;
            }
            set
            {
                if (value == _items.Length)
                {
                    return;
                }
                if (value < _size)
                {
                    throw new ArgumentOutOfRangeException("vdArray:value < _size");
                }
                if (value <= 0)
                {
                    _items = new T[_defaultCapacity];
                    return;
                }
                T[] item = new T[value];
                if (_size > 0)
                {
                    Array.Copy(_items, 0, item, 0, _size);
                }
                _items = item;
            }
        }

        public virtual int Count
        {
            get
            {
                return _size;
            }
        }

        /// <summary>
        /// Reads through the indexer, so it throws when pos is outside [0, Count).
        /// </summary>
        public Object Current
        {
            get
            {
                return this[pos];
            }
        }

        public int CurrentIndex
        {
            get
            {
                return pos;
            }
        }

        /// <summary>
        /// Checks against Count rather than capacity, so slots past the last item cannot be reached
        /// here.
        /// </summary>
        public virtual T this[int index]
        {
            get
            {
                if (!IsValidIndex(index))
                {
                    throw new ArgumentOutOfRangeException("vdArray:(index < 0 || index >= _size)");
                }
                return _items[index];
            }
            set
            {
                if (!IsValidIndex(index))
                {
                    throw new ArgumentOutOfRangeException("vdArray:(index < 0 || index >= _size)");
                }
                _items[index] = value;
            }
        }

        /// <summary>
        /// Captures the backing array and the last index when created, so growth or removal during
        /// a foreach is neither seen nor reported. An empty list gives endIndex -1, so the first
        /// MoveNext returns false.
        /// </summary>
        internal struct Enumerator : IEnumerator
        {
            private DictionaryArray<T> list;
            private T[] items;
            private int index;
            private int endIndex;

            internal Enumerator(DictionaryArray<T> list)
            {
                this.list = list;
                this.items = list._items;
                this.index = -1;
                this.endIndex = list._size - 1;
            }

            public bool MoveNext()
            {
                if (this.index == this.endIndex)
                    return false;
                this.index++;
                return true;
            }

            void IEnumerator.Reset()
            {
                this.index = -1;
            }

            public T Current
            {
                get
                {
                    return this.items[this.index];
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return this.items[this.index];
                }
            }
        }
    }
}
