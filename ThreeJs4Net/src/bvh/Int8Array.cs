/*
 * Stores signed bytes one per buffer byte from a byte offset, so byte order never matters. Values
 * move between sbyte and byte by casts that keep the bit pattern. Set writes straight into the
 * buffer, and Subarray returns a view that shares it.
 */
using System;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Int8Array类模拟JavaScript的Int8Array
    /// 用于存储有符号的8位整数
    /// </summary>
    public partial class Int8Array : TypedArray<sbyte>
    {
        public override int BytesPerElement => 1;

        #region 构造函数

        public Int8Array(int length)
            : this(new byte[length], 0, length)
        {
        }

        #endregion 构造函数

        #region 索引器和核心访问方法

        protected override sbyte GetElement(int index)
        {
            // The cast keeps the bits, so a stored 255 reads back as -1.
            return (sbyte)_buffer[_byteOffset + index];
        }

        protected override void SetElement(int index, sbyte value)
        {
            _buffer[_byteOffset + index] = (byte)value;
        }

        #endregion 索引器和核心访问方法

        #region 批量操作方法

        public void Set(sbyte[] array, int offset = 0)
        {
            if (array is null)
                throw new ArgumentNullException(nameof(array));
            if (offset < 0 || offset + array.Length > _length)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < array.Length; i++)
            {
                // Writes bytes directly rather than through SetElement, using the same
                // bit-preserving cast: -1 is stored as 255.
                _buffer[_byteOffset + offset + i] = (byte)array[i];
            }
        }

        #endregion 批量操作方法

        #region 子数组操作

        public Int8Array Subarray(int begin, int end = int.MaxValue)
        {
            if (begin < 0)
                begin = _length + begin;

            if (end < 0)
                end = _length + end;

            begin = Math.Max(0, Math.Min(begin, _length));
            end = Math.Max(begin, Math.Min(end, _length));

            // One byte per element, so the view starts begin bytes past this array's offset and
            // shares its buffer.
            return new Int8Array(_buffer, _byteOffset + begin, end - begin);
        }

        #endregion 子数组操作
    }
}
