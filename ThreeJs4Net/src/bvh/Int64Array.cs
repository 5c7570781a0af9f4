/*
 * Stores signed 64-bit integers eight bytes apiece in a byte buffer from a byte offset, always
 * using little-endian order. Element access maps an index to a byte position. Set copies a whole
 * array after a single fit check. Subarray turns possibly negative bounds into a clamped view over
 * the same buffer.
 */
using System;
using System.Buffers.Binary;


namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Int64Array类模拟JavaScript的Int64Array
    /// 用于存储64位有符号整数
    /// </summary>
    public partial class Int64Array : TypedArray<long>
    {
        public override int BytesPerElement => 8;

        #region 构造函数

        /// <summary>
        /// Allocates length * 8 bytes and views them from byte offset 0.
        /// </summary>
        public Int64Array(int length)
            : this(new byte[length * 8], 0, length)
        {
        }

        #endregion 构造函数

        #region 索引器和核心访问方法

        protected override long GetElement(int index)
        {
            // From byte offset 0, index 2 covers bytes 16 to 23.
            int offset = _byteOffset + index * 8;
            return BinaryPrimitives.ReadInt64LittleEndian(_buffer.AsSpan(offset, 8));
        }

        protected override void SetElement(int index, long value)
        {
            int offset = _byteOffset + index * 8;
            BinaryPrimitives.WriteInt64LittleEndian(_buffer.AsSpan(offset, 8), value);
        }

        #endregion 索引器和核心访问方法

        #region 批量操作方法

        public void Set(long[] array, int offset = 0)
        {
            if (array is null)
                throw new ArgumentNullException(nameof(array));
            // Nothing is written unless the source fits entirely from offset onward.
            if (offset < 0 || offset + array.Length > _length)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < array.Length; i++)
            {
                SetElement(offset + i, array[i]);
            }
        }

        #endregion 批量操作方法

        #region 子数组操作

        public Int64Array Subarray(int begin, int end = int.MaxValue)
        {
            // With length 10, Subarray(-3) gives begin 7, and the default end is clamped to 10, so
            // the view holds 3 elements starting 56 bytes in.
            if (begin < 0)
                begin = _length + begin;

            if (end < 0)
                end = _length + end;

            begin = Math.Max(0, Math.Min(begin, _length));
            end = Math.Max(begin, Math.Min(end, _length));

            return new Int64Array(_buffer, _byteOffset + begin * 8, end - begin);
        }

        #endregion 子数组操作
    }
}
