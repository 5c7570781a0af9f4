/*
 * Keeps a growable sequence of double knot values in a private List<double> and exposes it through
 * IList<double> and IReadOnlyList<double>. Every member forwards straight to that inner list, so
 * indexing, insertion, removal, search and enumeration behave exactly like List<double>, including
 * its exceptions for bad indices. Values are not checked: knots may be stored unsorted or
 * repeated. Clone gives a copy whose list is independent of this one.
 */
namespace AlbeDor.MathLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;


    /// <summary>
    /// NURBS曲面节点向量
    /// </summary>
    public class NurbsSurfaceKnotList : IList<double>, IReadOnlyList<double>
    {
        /// <summary>
        /// Sole state of the class; every public member reads or changes this list and nothing
        /// else.
        /// </summary>
        private List<double> _knots;

        /// <summary>
        /// 节点数量
        /// </summary>
        public int Count => _knots.Count;

        /// <summary>
        /// 获取节点
        /// </summary>
        public double this[int index]
        {
            get => _knots[index];
            set => _knots[index] = value;
        }

        /// <summary>
        /// 是否为只读
        /// </summary>
        bool ICollection<double>.IsReadOnly => false;

        /// <summary>
        /// 构造函数
        /// </summary>
        public NurbsSurfaceKnotList()
        {
            _knots = new List<double>();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public NurbsSurfaceKnotList(int capacity)
        {
            _knots = new List<double>(capacity);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public NurbsSurfaceKnotList(IEnumerable<double> knots)
        {
            // The sequence is copied into a new list, so later changes to the source are not seen
            // here; a null sequence makes the List constructor throw.
            _knots = new List<double>(knots);
        }

        /// <summary>
        /// 添加节点
        /// </summary>
        public void Add(double knot)
        {
            _knots.Add(knot);
        }
        /// <summary>
        /// Explicit ICollection&lt;double&gt;.Add forwards to the public Add, so both paths append
        /// to the end.
        /// </summary>
        void ICollection<double>.Add(double knot)
        {
            Add(knot);
        }

        /// <summary>
        /// 插入节点
        /// </summary>
        public void Insert(int index, double knot)
        {
            _knots.Insert(index, knot);
        }

        /// <summary>
        /// 移除节点
        /// </summary>
        public bool Remove(double knot)
        {
            // Removes only the first element exactly equal to knot and returns false when none
            // matches; repeated knots stay in place.
            return _knots.Remove(knot);
        }

        /// <summary>
        /// 移除指定索引的节点
        /// </summary>
        public void RemoveAt(int index)
        {
            _knots.RemoveAt(index);
        }

        /// <summary>
        /// 清空节点
        /// </summary>
        public void Clear()
        {
            _knots.Clear();
        }

        /// <summary>
        /// 是否包含节点
        /// </summary>
        public bool Contains(double knot)
        {
            // Uses exact double equality, so a knot that differs only by rounding (0.3 against 0.1
            // + 0.2) is not found.
            return _knots.Contains(knot);
        }

        /// <summary>
        /// 复制到数组
        /// </summary>
        public void CopyTo(double[] array, int arrayIndex)
        {
            _knots.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// 获取节点索引
        /// </summary>
        public int IndexOf(double knot)
        {
            // Same exact comparison as Contains; returns the first matching position, or -1 when
            // there is none.
            return _knots.IndexOf(knot);
        }

        /// <summary>
        /// 获取迭代器
        /// </summary>
        public IEnumerator<double> GetEnumerator()
        {
            // Changing the list while this enumerator is in use makes the next MoveNext throw, as
            // it does for List<double>.
            return _knots.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _knots.GetEnumerator();
        }

        /// <summary>
        /// 克隆
        /// </summary>
        public NurbsSurfaceKnotList Clone()
        {
            // The clone holds its own list, so adding, removing or setting knots on either copy
            // leaves the other unchanged.
            return new NurbsSurfaceKnotList(new List<double>(_knots));
        }
    }
}
