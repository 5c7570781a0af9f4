/*
 * Stores 32-bit floats in a byte array, reading and writing each element as four little-endian
 * bytes at _byteOffset plus four times the index, so a view can start partway into a buffer. Set
 * copies a managed array in element by element after checking that it fits. Subarray turns
 * JavaScript-style indices into a new view that is handed the same backing buffer.
 */
using System;
using System.Buffers.Binary;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Float32Array类模拟JavaScript的Float32Array
    /// 用于存储32位IEEE 754浮点数
    /// </summary>
    public partial class Float32Array : TypedArray<float>
    {
        public override int BytesPerElement => 4;

        #region 构造函数

        public Float32Array(int length)
            : this(new byte[length * 4], 0, length)
        {
        }

        #endregion 构造函数

        #region 索引器和核心访问方法

        protected override float GetElement(int index)
        {
            int offset = _byteOffset + index * 4;
            return AlbeDor.Compatibility.FrameworkCompatibility.ReadSingleLittleEndian(_buffer.AsSpan(offset, 4));
        }

        protected override void SetElement(int index, float value)
        {
            int offset = _byteOffset + index * 4;
            AlbeDor.Compatibility.FrameworkCompatibility.WriteSingleLittleEndian(_buffer.AsSpan(offset, 4), value);
        }

        #endregion 索引器和核心访问方法

        #region 批量操作方法

        public void Set(float[] array, int offset = 0)
        {
            if (array is null)
                throw new ArgumentNullException(nameof(array));
            // The whole source must fit from offset: with length 10, offset 8 and three values, 8
            // + 3 = 11 exceeds 10, so nothing is written.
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
        /// Negative indices count from the end, as in JavaScript: with length 10, Subarray(-3)
        /// covers elements 7 to 9, because the default end is clamped to the length.
        /// </summary>
        public Float32Array Subarray(int begin, int end = int.MaxValue)
        {
            if (begin < 0)
                begin = _length + begin;

            if (end < 0)
                end = _length + end;

            begin = Math.Max(0, Math.Min(begin, _length));
            // End is clamped to at least begin, so a reversed request such as Subarray(6, 2)
            // yields an empty view rather than a negative length.
            end = Math.Max(begin, Math.Min(end, _length));

            return new Float32Array(_buffer, _byteOffset + begin * 4, end - begin);
        }

        #endregion 子数组操作
    }
}
