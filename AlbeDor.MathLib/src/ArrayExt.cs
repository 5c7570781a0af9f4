using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{
    public static class ArrayExt
    {
        /// <summary>
        /// 将另一个数组堆叠到这个数组中
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="value"></param>
        /// <param name="offset"></param>
        public static void set(this Array arr, Array value, int offset = 0)
        {
            // min is the number of elements copied; it starts as all of value and is cut to the
            // room left after offset, so any tail that would run past arr is dropped. Example: arr
            // length 5, value length 4, offset 3 gives 4+3>5, so min = 2 and value[0..1] land in
            // arr[3..4].
            int min = value.Length;
            if (value.Length + offset > arr.Length)
            {
                min = arr.Length - offset;
            }
            Array.Copy(value, 0, arr, offset, min);
        }


        /// <summary>
        /// 返回一个子数组，与JavaScript的Array.subarray方法类似
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="begin">从开始截取的索引位置</param>
        /// <param name="end">截取结束的索引位置</param>
        /// <returns></returns>
        public static Array subarray(this Array arr, int begin = -1, int end = -1)
        {
            // An empty array, or the default begin of -1, returns a shallow clone of the whole
            // array; with begin -1 any end argument is ignored.
            if (arr.Length == 0 || begin == -1)
            {
                return (Array)arr.Clone();
            }
            // end is exclusive, and -1 means up to the array's length.
            if (end == -1)
            {
                end = arr.Length;
            }
            // The result's element type is the runtime type of arr's first element, and its length
            // is end - begin. Example: length 6, begin 2, end 5 gives a 3-element array holding
            // arr[2], arr[3] and arr[4].
            Array subarray = Array.CreateInstance(arr.GetValue(0).GetType(), end - begin);
            Array.Copy(arr, begin, subarray, 0, end - begin);
            return subarray;
        }




        /// <summary>
        /// 在字符串数组中迭代
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="func"></param>
        public static void mapStr(this Array arr, Func<string, string> func)
        {
            // The cast needs an actual string array; each element is replaced in place by func's
            // result.
            var a = (string[])arr;
            for (int i = 0; i < arr.Length; i++)
            {
                a[i] = func(a[i]);
            }
        }

        /// <summary>
        /// 在浮点数组中迭代
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="func"></param>
        public static void mapFloat(this Array arr, Func<double, double> func)
        {
            // Same in-place rewrite as mapStr, but for double arrays.
            var a = (double[])arr;
            for (int i = 0; i < arr.Length; i++)
            {
                a[i] = func(a[i]);
            }
        }

        /// <summary>
        /// 在arr中迭代，并返回一个新数组
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="K"></typeparam>
        /// <param name="arr"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public static K[] map<T, K>(this Array arr, Func<T, K> func)
        {
            // The output has the input's length, func is applied in index order, and the source
            // array is not written.
            K[] k = new K[arr.Length];
            // arr must be castable to T[], otherwise the cast throws.
            var arr2 = (T[])arr;
            for (int i = 0; i < arr.Length; i++)
            {
                k[i] = func(arr2[i]);
            }
            return k;
        }


        /// <summary>
        /// 在arr中迭代
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="func"></param>
        public static void forEachStr(this Array arr, Action<string, int> func)
        {

            // The callback receives each string with its index, in ascending order.
            var a = (string[])arr;
            for (int i = 0; i < arr.Length; i++)
            {
                func(a[i], i);
            }
        }


        /// <summary>
        /// 在arr中迭代
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="func"></param>
        public static void forEach(this Array arr, Action<object, int> func)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                // GetValue boxes value-type elements, so func sees them as object; this accepts
                // any one-dimensional array.
                func(arr.GetValue(i), i);
            }
        }
        /// <summary>
        /// 在arr中迭代
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="func"></param>
        public static void ForEach<T>(this T[] arr, Action<T> func)
        {
            // Typed counterpart of forEach: func gets each element without the index and without
            // boxing.
            for (int i = 0; i < arr.Length; i++)
            {
                func(arr[i]);
            }
        }
        /// <summary>
        /// 返回一个新的数组，start开始，到end
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arr"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static T[] slice<T>(this Array arr, int start, int end = -1)
        {
            // end is exclusive, and -1 means up to the last element.
            if (end == -1)
            {
                end = arr.Length;
            }

            // Example: a 10-element array with start 3 and the default end gives length 7, copying
            // indices 3 through 9.
            int length = end - start;
            T[] newArray = new T[length];
            // Array.Copy can widen primitive elements, so T may differ from arr's element type
            // when such a conversion exists.
            Array.Copy(arr, start, newArray, 0, length);
            return newArray;
        }
        /// <summary>
        /// 返回一个新的数组，start开始，长度为len
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arr"></param>
        /// <param name="start"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static T[] slice2<T>(this Array arr, int start, int len)
        {
            // Unlike slice, the second argument is a count: start 3 and len 4 copy indices 3
            // through 6.
            int length = len;
            T[] newArray = new T[length];
            Array.Copy(arr, start, newArray, 0, length);
            return newArray;
        }

        // 返回一个数组的浅拷贝
        public static T[] slice<T>(this Array arr)
        {
            // Elements are copied one for one, so reference-type elements are shared with the
            // source.
            T[] newArray = new T[arr.Length];
            Array.Copy(arr, newArray, arr.Length);
            return newArray;
        }

        /// <summary>
        /// Returns the byte size of one element for eight numeric array types; any other array,
        /// including long[] and ulong[], yields 0.
        /// </summary>
        public static int bytesPerItem(this Array arr)
        {
            if (arr is float[])
                return sizeof(float);   // 4
            if (arr is double[])
                return sizeof(double);  // 8
            if (arr is ushort[])
                return sizeof(ushort); // 2
            if (arr is short[])
                return sizeof(short);   // 2
            if (arr is int[])
                return sizeof(int);   // 4
            if (arr is uint[])
                return sizeof(uint); // 4
            if (arr is sbyte[])
                return sizeof(sbyte);             // 1
            if (arr is byte[])
                return sizeof(byte);             // 1
            return 0; // 不支持的类型
        }

        public static int byteSize(this Array arr)
        {
            // An empty array gives 0. Otherwise the result is element size times length, so a
            // float[3] gives 4 * 3 = 12, and an unsupported element type gives 0 at any length.
            if (arr.Length == 0) return 0;
            else
                return arr.bytesPerItem() * arr.Length;
        }


        /// <summary>
        /// IList overload, so generic lists such as List&lt;float&gt; can be sized; arrays
        /// implement IList&lt;T&gt;, so a float[] passed as IList matches too.
        /// </summary>
        public static int bytesPerItem(this System.Collections.IList arr)
        {
            if (arr is IList<float>)                       // GL_FLOAT
                return 4;
            if (arr is IList<double>)                      // GL_DOUBLE
                return 8;
            if (arr is IList<ushort>)                         // GL_UNSIGNED_SHORT
                return 2;
            if (arr is IList<short>)                       // GL_SHORT
                return 2;
            if (arr is IList<int>)                         // GL_INT
                return 4;
            if (arr is IList<uint>)                        // GL_UNSIGNED_INT
                return 4;
            if (arr is IList<sbyte>)                     // GL_BYTE
                return 1;
            if (arr is IList<byte>)// GL_UNSIGNED_BYTE
                return 1;
            return 0; // 不支持的类型
        }

        public static int byteSize(this System.Collections.IList arr)
        {
            // No empty check is needed, since Count 0 already yields 0; an unsupported element
            // type also yields 0.
            return arr.Count * arr.bytesPerItem();
        }
        /// <summary>
        /// 比较两个大小类型一致的数组
        /// </summary>
        /// <param name="arrA"></param>
        /// <param name="arrB"></param>
        /// <returns></returns>
        public static bool floatToFloatEqual(this Array arrA, Array arrB)
        {
            // Arrays of different lengths are unequal without any element being read.
            if (arrA.Length != arrB.Length) return false;
            var a = (double[])arrA;
            var b = (double[])arrB;
            for (int i = 0; i < a.Length; i++)
            {
                // Comparison is exact, with no tolerance. Because NaN != NaN, two arrays that hold
                // NaN at the same position compare unequal.
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 比较一个浮点型和一个整形数组
        /// </summary>
        /// <param name="arrA"></param>
        /// <param name="arrB"></param>
        /// <returns></returns>
        public static bool floatToIntEqual(this Array arrA, Array arrB)
        {
            if (arrA.Length != arrB.Length) return false;
            var a = (double[])arrA;
            var b = (int[])arrB;
            for (int i = 0; i < a.Length; i++)
            {
                // Widening int to double is exact, so a pair matches only when the double is
                // exactly that integer: 2.0 matches 2, but 2.0000001 does not.
                if (a[i] != (double)b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 从一个整形数组赋值到浮点型数组
        /// </summary>
        /// <param name="arrA"></param>
        /// <param name="arrB"></param>
        public static void floatCopyFormInt(this Array arrA, Array arrB)
        {
            // On a length mismatch the method returns without touching arrA.
            if (arrA.Length != arrB.Length) return;
            var a = (double[])arrA;
            var b = (int[])arrB;
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = b[i];
            }
            return;
        }

        /// <summary>
        /// Wraps Array.Copy with the destination first: count elements from source, starting at
        /// srcIndex, go into dest starting at deststart.
        /// </summary>
        public static void CopySubFromArray(this Array dest, int deststart, Array source, int srcIndex, int count)
        {
            Array.Copy(source, srcIndex, dest, deststart, count);
        }

        /// <summary>
        /// 从一个浮点型数组赋值到浮点型数组
        /// </summary>
        /// <param name="arrA"></param>
        /// <param name="arrB"></param>
        public static void floatCopyFormFloat(this Array arrA, Array arrB)
        {
            // A length mismatch returns the same way as floatCopyFormInt; otherwise arrA becomes
            // an element-wise copy of arrB.
            if (arrA.Length != arrB.Length) return;
            var a = (double[])arrA;
            var b = (double[])arrB;
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = b[i];
            }
            return;
        }

        /// <summary>
        /// Every int converts to double exactly, so no value changes.
        /// </summary>
        public static double[] intToDouble(this Array arr)
        {
            var a = (int[])arr;
            double[] arr2 = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                arr2[i] = a[i];
            }
            return arr2;
        }

        /// <summary>
        /// Every uint also fits exactly in a double.
        /// </summary>
        public static double[] uintToDouble(this Array arr)
        {
            var a = (uint[])arr;
            double[] arr2 = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                arr2[i] = a[i];
            }
            return arr2;
        }

        /// <summary>
        /// Widening ushort to int keeps every value from 0 to 65535.
        /// </summary>
        public static int[] ushortToint(this Array arr)
        {
            var a = (ushort[])arr;
            int[] arr2 = new int[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                arr2[i] = a[i];
            }
            return arr2;
        }

        /// <summary>
        /// The branch is chosen from the runtime type of the first element, and each branch copies
        /// into a new double array.
        /// </summary>
        public static double[] toDouble(this Array sarr)
        {
            if (sarr.Length == 0)
                return new double[0];
            // Empty arrays returned above, so element 0 exists; the name is the CLR type name
            // (Double, Int32 and so on), not the C# keyword.
            string type = sarr.GetValue(0).GetType().Name;
            double[] arr = new double[sarr.Length];
            // A double array is returned itself, not copied, so writes to the result also change
            // sarr.
            if (type == "Double")
                return (double[])sarr;
            if (type == "SByte")
            {
                var a = (sbyte[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "Byte")
            {
                var a = (byte[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "Int16")
            {
                var a = (short[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "UInt16")
            {
                var a = (ushort[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "Single")
            {
                var a = (float[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "Int32")
            {
                var a = (int[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "UInt32")
            {
                var a = (uint[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = a[i];
                }
                return arr;
            }
            if (type == "Int64")
            {
                var a = (long[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    // long and ulong values larger in magnitude than 2^53 can round when converted
                    // to double.
                    arr[i] = (double)a[i];
                }
                return arr;
            }
            if (type == "UInt64")
            {
                var a = (ulong[])sarr;
                for (int i = 0; i < a.Length; i++)
                {
                    arr[i] = (double)a[i];
                }
                return arr;
            }
            // Element types outside the listed ones, such as decimal or char, return null instead
            // of throwing.
            return null;

        }

        /// <summary>
        /// float to double is exact, so every value is kept.
        /// </summary>
        public static double[] floatToDouble(this Array arr)
        {
            var a = (float[])arr;
            double[] arr2 = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                arr2[i] = a[i];
            }
            return arr2;
        }

        public static float[] doubleToFloat(this Array arr)
        {
            var a = (double[])arr;
            float[] arr2 = new float[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                // Narrowing rounds each value to the nearest float, and doubles beyond float range
                // become infinity.
                arr2[i] = (float)a[i];
            }
            return arr2;
        }

    }
}
