/*
 * Static helpers for narrowing doubles to floats or raw bytes, min/max scans with empty-array
 * sentinels, dictionary get/set extensions, parsing and a delayed callback. Other helpers pack
 * normals, UVs and colours into small integer encodings. No method keeps state.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace ThreeJs4Net
{
    public static class TypeUtils
    {
        /// <summary>
        /// Writes into farr, which must be at least as long as darr; values beyond float range
        /// become infinity.
        /// </summary>
        public static void toFloat32Array(double[] darr, float[] farr)
        {
            for (int i = 0; i < darr.Length; i++)
            {
                farr[i] = (float)darr[i];
            }
        }

        public static float[] toFloat32Array(ListEx<double> darr)
        {
            var arr = new float[darr.Length];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = (float)darr[i];
            }
            return arr;
        }
        /// <summary>
        /// Scans from the end and stops at the first value of 65535 or more; an empty array returns
        /// false.
        /// </summary>
        public static bool arrayNeedsUint32(int[] array)
        {
            // assumes larger values usually on last

            for (int i = array.Length - 1; i >= 0; i--)
            {

                if (array[i] >= 65535) return true; // account for PRIMITIVE_RESTART_FIXED_INDEX, #24565

            }

            return false;

        }

        /// <summary>
        /// An empty array gives +Infinity. If array[0] is NaN it stays the result, because every
        /// comparison with NaN is false.
        /// </summary>
        public static double arrayMin(double[] array)
        {
            if (array.Length == 0) return System.Double.PositiveInfinity;
            double min = array[0];
            for (int i = 1, l = array.Length; i < l; ++i)
            {
                if (array[i] < min) min = array[i];
            }
            return min;
        }

        /// <summary>
        /// Returns an independent array, so later changes to it leave src untouched.
        /// </summary>
        public static double[] copyFloatArray(double[] src)
        {
            var arr = new double[src.Length];
            src.CopyTo(arr, 0);
            return arr;
        }

        /// <summary>
        /// An empty array gives int.MaxValue, matching int.MinValue from the int arrayMax.
        /// </summary>
        public static int arrayMin(int[] array)
        {
            if (array.Length == 0) return int.MaxValue;
            int min = array[0];
            for (int i = 1, l = array.Length; i < l; ++i)
            {
                if (array[i] < min) min = array[i];
            }
            return min;
        }

        public static double arrayMax(double[] array)
        {
            // An empty array gives -Infinity.
            if (array.Length == 0) return System.Double.NegativeInfinity;
            double max = array[0];
            for (int i = 1, l = array.Length; i < l; ++i)
            {
                if (array[i] > max) max = array[i];
            }
            return max;
        }

        public static int arrayMax(int[] array)
        {
            if (array.Length == 0) return -2147483648;
            int max = array[0];
            for (int i = 1, l = array.Length; i < l; ++i)
            {
                if (array[i] > max) max = array[i];
            }
            return max;
        }

        /////////////////////////////typeutils
        public static TVal get<TKey, TVal>(this Dictionary<TKey, TVal> dic, TKey key)
        {
            // A missing key returns default(TVal), null or zero, which can't be told apart from a
            // stored default.
            if (dic.TryGetValue(key, out var curr))
            {
                return curr;
            }
            else
            {
                return default;
            }
        }

        public static void set<TKey, TVal>(this Dictionary<TKey, TVal> dic, TKey key, TVal val)
        {
            // The indexer adds a missing key or overwrites an existing one.
            dic[key] = val;
        }

        public static float parseFloat(string val)
        {
            // Uses the current culture's number format and throws on null or malformed text.
            return float.Parse(val);
        }
        public static int parseInt(string val)
        {
            return int.Parse(val);
        }
        /// <summary>
        /// Writes four bytes per value (eight when toSingle is false), so the output length is
        /// vals.Length times that size.
        /// </summary>
        public static byte[] ToByteArr(this double[] vals, bool toSingle = true)
        {
            // Bytes come from BitConverter, so their order follows machine endianness; element i
            // starts at i * size. Example: 3 values with toSingle give 12 bytes, the second value
            // at offset 4.
            var size = toSingle ? 4 : 8;
            var bytes = new byte[vals.Length * size];
            for (int i = 0; i < vals.Length; i++)
            {
                var item = vals[i];
                var index = i * size;
                var valArr = toSingle ? BitConverter.GetBytes((float)item) : BitConverter.GetBytes(item);
                valArr.CopyTo(bytes, index);
            }
            return bytes;
        }
        ///////////////////////setTimeOut
        public static void setTimeout(Action action, int ms)
        {
            // Returns at once; the action runs on a continuation after the delay, and any
            // exception it throws stays in that task.
            Task.Delay(ms).ContinueWith(_ => action());
        }


        /// <summary>
        /// WEBGL_attributes.js转换
        /// </summary>
        /// <param name="nArr"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static sbyte[] packNormal(IList<double> nArr, sbyte[] target = null)
        {
            // Positive values scale by 127 and negative ones by 128, truncated toward zero: 0.5 →
            // 63, -0.5 → -64, -1 → -128. A product outside -128..127 makes Convert.ToSByte throw.
            // A null target gets a new array of nArr.Count.
            var t = target != null ? target : new sbyte[nArr.Count];
            for (int i = 0; i < nArr.Count; i++)
            {
                var n = nArr[i];
                // Floating point rounding might result in slightly values out of bounds.
                if (n == 0)
                    t[i] = 0;
                else if (n > 0)
                    t[i] = Convert.ToSByte((int)(n * 127));
                else
                    t[i] = Convert.ToSByte((int)(n * 128));
            }

            return t;
        }

        /// <summary>
        /// WEBGL_attributes.js转换
        /// </summary>
        /// <param name="vec3"></param>
        /// <param name="target"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static sbyte[] packNormal(Vector3 vec3, sbyte[] target, int offset)
        {
            // Uses the list overload's encoding on X, Y, Z at target[offset..offset + 2]. target
            // is required and is the array returned.
            void pack(int i, double d)
            {
                // Floating point rounding might result in slightly values out of bounds.
                if (d == 0)
                    target[i] = 0;
                else if (d > 0)
                    target[i] = Convert.ToSByte((int)(d * 127));
                else
                    target[i] = Convert.ToSByte((int)(d * 128));
            }
            pack(offset, vec3.X);
            pack(1 + offset, vec3.Y);
            pack(2 + offset, vec3.Z);
            return target;
        }

        /// <summary>
        /// WEBGL_attributes.js转换
        /// </summary>
        /// <param name="uv"></param>
        /// <returns></returns>
        public static byte[] packUV(IList<double> uv)
        {
            // Scales by 255 and truncates: 1 → 255, 0.5 → 127; a result outside 0..255 throws
            // OverflowException.
            var t = new byte[uv.Count];
            for (int i = 0; i < uv.Count; i++)
            {
                var d = uv[i];
                t[i] = Convert.ToByte((int)(d * 255));
            }
            return t;
        }

        public static float packColor(Color c)
        {
            int a = 1;

            // Packs four 6-bit fields: each channel is rounded from [0, 1] to 0..63 and weighted
            // by 2^18, 2^12 or 2^6, and the last field is fixed at 63. R = G = B = 1 gives
            // 16777215, which a float holds exactly since it is below 2^24.
            var n = (int)Math.Round(c.R * 63) * 262144
            + (int)Math.Round(c.G * 63) * 4096
            + (int)Math.Round(c.B * 63) * 64
            + (int)Math.Round(a * 63d);

            return n;
        }
    }
}
