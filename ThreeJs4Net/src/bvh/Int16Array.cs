/*
 * Stores signed 16-bit integers two bytes apiece in a byte buffer, starting at a byte offset, and
 * always in little-endian order. Each element access turns its index into a byte position. Set
 * bounds-checks and then copies a whole array, and Subarray returns a view over the same buffer.
 */
using System;
using System.Buffers.Binary;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Int16Array类模拟JavaScript的Int16Array
    /// 用于存储16位有符号整数
    /// </summary>
    public partial class Int16Array : TypedArray<short>
    {
        public override int BytesPerElement => 2;

        #region 构造函数

        /// <summary>
        /// Allocates length * 2 bytes and views them from byte offset 0.
        /// </summary>
        public Int16Array(int length)
            : this(new byte[length * 2], 0, length)
        {
        }

        #endregion 构造函数

        #region 索引器和核心访问方法

        protected override short GetElement(int index)
        {
            // With a byte offset of 10, index 3 reads bytes 16 and 17.
            int offset = _byteOffset + index * 2;
            return BinaryPrimitives.ReadInt16LittleEndian(_buffer.AsSpan(offset, 2));
        }

        protected override void SetElement(int index, short value)
        {
            int offset = _byteOffset + index * 2;
            BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(offset, 2), value);
        }

        #endregion 索引器和核心访问方法

        #region 批量操作方法

        public void Set(short[] array, int offset = 0)
        {
            if (array is null)
                throw new ArgumentNullException(nameof(array));
            // The check runs before any write, so a source that does not fit leaves the array
            // unchanged.
            if (offset < 0 || offset + array.Length > _length)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < array.Length; i++)
            {
                SetElement(offset + i, array[i]);
            }
        }

        #endregion 批量操作方法

        #region 子数组操作

        public Int16Array Subarray(int begin, int end = int.MaxValue)
        {
            if (begin < 0)
                begin = _length + begin;

            if (end < 0)
                end = _length + end;

            begin = Math.Max(0, Math.Min(begin, _length));
            end = Math.Max(begin, Math.Min(end, _length));

            // With length 10, Subarray(2, -1) gives begin 2 and end 9, a seven-element view
            // starting 4 bytes past this array's offset.
            return new Int16Array(_buffer, _byteOffset + begin * 2, end - begin);
        }

        #endregion 子数组操作
    }
}
