/*
 * Stores 64-bit doubles in a byte array, each element taking eight little-endian bytes starting at
 * _byteOffset plus eight times the index, so one buffer can back views at different offsets. Set
 * copies a managed array in after a range check. Subarray turns possibly negative JavaScript-style
 * indices into a new view on the same backing buffer.
 */
using System;
using System.Buffers.Binary;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Float64Array类模拟JavaScript的Float64Array
    /// 用于存储64位IEEE 754浮点数
    /// </summary>
    public partial class Float64Array : TypedArray<double>
    {
        public override int BytesPerElement => 8;

        #region 构造函数

        public Float64Array(int length)
            : this(new byte[length * 8], 0, length)
        {
        }

        #endregion 构造函数

        #region 索引器和核心访问方法

        protected override double GetElement(int index)
        {
            int offset = _byteOffset + index * 8;
            return AlbeDor.Compatibility.FrameworkCompatibility.ReadDoubleLittleEndian(_buffer.AsSpan(offset, 8));
        }

        protected override void SetElement(int index, double value)
        {
            int offset = _byteOffset + index * 8;
            AlbeDor.Compatibility.FrameworkCompatibility.WriteDoubleLittleEndian(_buffer.AsSpan(offset, 8), value);
        }

        #endregion 索引器和核心访问方法

        #region 批量操作方法

        public void Set(double[] array, int offset = 0)
        {
            if (array is null)
                throw new ArgumentNullException(nameof(array));
            // The check runs before any write, so a source that is too long leaves the array
            // unchanged: length 4, offset 2 and a three-element source give 5 > 4.
            if (offset < 0 || offset + array.Length > _length)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < array.Length; i++)
            {
                SetElement(offset + i, array[i]);
            }
        }

        #endregion 批量操作方法

        #region 子数组操作

        /// <summary>
        /// Negative indices count from the end: with length 10, Subarray(-3) covers elements 7, 8
        /// and 9, because the default end runs to the end of the array.
        /// </summary>
        public Float64Array Subarray(int begin, int end = int.MaxValue)
        {
            if (begin < 0)
                begin = _length + begin;

            if (end < 0)
                end = _length + end;

            begin = Math.Max(0, Math.Min(begin, _length));
            end = Math.Max(begin, Math.Min(end, _length));

            // Byte offsets add up, so a subarray of a subarray still lands in the right place:
            // begin 2 on a view starting at byte 16 starts at byte 32.
            return new Float64Array(_buffer, _byteOffset + begin * 8, end - begin);
        }

        #endregion 子数组操作
    }
}
