/*
 * Holds a 128-bit identifier as two unsigned 64-bit halves. It has a decimal "High-Low" text form
 * that Parse reads back, plus conversions to and from System.Guid. Equality compares both halves,
 * and the == and != operators go through the typed Equals.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace AlbeDor.Core
{
    /// <summary>
    /// 用户自定的Guid数据类型
    /// </summary>
    public struct LcGuid
    {
        /// <summary>
        /// LcGuid
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static LcGuid Parse(string str)
        {
            // Only the first two parts are read, so "12-34-56" gives High 12 and Low 34. A string
            // with no '-' throws when strs[1] is read, and each part must be a decimal ulong.
            string[] strs = str.Split('-');
            ulong n1 = ulong.Parse(strs[0]);
            ulong n2 = ulong.Parse(strs[1]);
            return new LcGuid(n1,n2);
        }
        /// <summary>
        /// High
        /// </summary>
        public ulong High;
        /// <summary>
        /// Low
        /// </summary>
        public ulong Low;

        /// <summary>
        /// LcGuid
        /// </summary>
        public LcGuid()
        {
            this.High= 0;
            this.Low = 0;
        }
        /// <summary>
        /// LcGuid
        /// </summary>
        /// <param name="high"></param>
        /// <param name="low"></param>
        public LcGuid(ulong high, ulong low)
        {
            this.High = high;
            this.Low = low;
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals([NotNullWhen(true)] object obj)
        {
            // Null, or anything that is not a boxed LcGuid, is unequal; otherwise the unboxed
            // value is compared half by half.
            if (obj == null)
            {
                return false;
            }
            if (!(obj is LcGuid))
            {
                return false;
            }
            LcGuid q = (LcGuid)obj;
            return (this.High == q.High) && (this.Low == q.Low);
        }

        /// <summary>
        /// Equals
        /// </summary>
        /// <param name="lcGuid"></param>
        /// <returns></returns>
        public bool Equals(LcGuid lcGuid)
        {
            return (this.High == lcGuid.High) && (this.Low == lcGuid.Low);
        }

        /// <summary>
        /// ToArray
        /// </summary>
        /// <returns></returns>
        public ulong[] ToArray()
        {
            return new ulong[] { this.High, this.Low };
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The halves are written in decimal and joined by '-', so High 5 and Low 7 give "5-7",
            // which Parse turns back into the same value.
            return this.High.ToString()+"-"+ this.Low.ToString();
        }

        /// <summary>
        /// operator ==
        /// </summary>
        public static bool operator ==(LcGuid lhs, LcGuid rhs)
        {
            return lhs.Equals(rhs);
        }

        /// <summary>
        /// operator !=
        /// </summary>
        public static bool operator !=(LcGuid lhs, LcGuid rhs)
        {
            return !(lhs == rhs);
        }
    }
    /// <summary>
    /// Guid类扩展
    /// </summary>
    public static class GuidExt
    {
        /// <summary>
        /// Guid转LcGuid
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public static LcGuid ToLcGuid(this Guid guid)
        {
            // The Guid's 16 bytes are split in order: bytes 0-7 become High and bytes 8-15 become
            // Low, both read in the machine's byte order by BitConverter.
            var guidArr = guid.ToByteArray();
            ulong firstLong = BitConverter.ToUInt64(guidArr, 0);
            ulong secondLong = BitConverter.ToUInt64(guidArr, 8);
            return new LcGuid(firstLong, secondLong);
        }

        /// <summary>
        /// LcGuid转Guid
        /// </summary>
        /// <param name="lcGuid"></param>
        /// <returns></returns>
        public static Guid TocGuid(this LcGuid lcGuid)
        {
            // Reverses ToLcGuid: High fills bytes 0-7 and Low fills bytes 8-15, using the same
            // BitConverter byte order, so converting a Guid to LcGuid and back yields the same
            // Guid.
            byte[] firstLongBytes = BitConverter.GetBytes(lcGuid.High);
            byte[] secondLongBytes = BitConverter.GetBytes(lcGuid.Low);
            byte[] guidBytes = new byte[16];
            Array.Copy(firstLongBytes, guidBytes, 8);
            Array.Copy(secondLongBytes, 0, guidBytes, 8, 8);
            return new Guid(guidBytes);
        }
    }
}
