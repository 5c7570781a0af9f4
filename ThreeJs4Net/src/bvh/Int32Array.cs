/*
 * Stores signed 32-bit integers four bytes apiece in a byte buffer, starting at a byte offset, and
 * always reads and writes them little-endian. Each element access turns its index into a byte
 * position. Set copies a whole array only when it fits, and Subarray returns a view that shares
 * this array's buffer.
 */
using System;
using System.Buffers.Binary;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Int32Array类模拟JavaScript的Int32Array
    /// 用于存储32位有符号整数
    /// </summary>
    public partial class Int32Array : TypedArray<int>
    {
        public override int BytesPerElement => 4;

        #region 构造函数

        /// <summary>
        /// Allocates length * 4 bytes and views them from byte offset 0.
        /// </summary>
        public Int32Array(int length)
            : this(new byte[length * 4], 0, length)
        {
        }

        #endregion 构造函数

        #region 索引器和核心访问方法

        protected override int GetElement(int index)
        {
            // With a byte offset of 8, index 3 covers bytes 20 to 23.
            int offset = _byteOffset + index * 4;
            return BinaryPrimitives.ReadInt32LittleEndian(_buffer.AsSpan(offset, 4));
        }

        protected override void SetElement(int index, int value)
        {
            int offset = _byteOffset + index * 4;
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(offset, 4), value);
        }

        #endregion 索引器和核心访问方法

        #region 批量操作方法

        public void Set(int[] array, int offset = 0)
        {
            if (array is null)
                throw new ArgumentNullException(nameof(array));
            // Any offset that would overrun the array throws before the copy starts.
            if (offset < 0 || offset + array.Length > _length)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < array.Length; i++)
            {
                SetElement(offset + i, array[i]);
            }
        }

        #endregion 批量操作方法

        #region 子数组操作

        public Int32Array Subarray(int begin, int end = int.MaxValue)
        {
            if (begin < 0)
                begin = _length + begin;

            if (end < 0)
                end = _length + end;

            begin = Math.Max(0, Math.Min(begin, _length));
            // Clamping end to at least begin turns a reversed range such as (5, 2) into an empty
            // view.
            end = Math.Max(begin, Math.Min(end, _length));

            // Writes through the returned view change this array's bytes too.
            return new Int32Array(_buffer, _byteOffset + begin * 4, end - begin);
        }

        #endregion 子数组操作
    }
}
