/*
 * Builds string ids as ServerKey, then a type prefix, then random base-36 characters from
 * ShortGuid, with the length chosen by a UuidType. Get takes the type and prefix directly, while
 * Get<T> looks both up for a record type through DataRecordControl. Both throw until ServerKey, a
 * process-wide static, is set.
 */
using System;
using Dapper;

namespace AlbeDor.WebCore
{

    public class IdFactory
    {
        /// <summary>
        /// Static and shared by the whole process; FileOSSTransferController's constructor sets it.
        /// </summary>
        public static string ServerKey { get; set; } = null;

        public static string Get(UuidType idType, string idPrefix)
        {
            if (string.IsNullOrEmpty(ServerKey))
            {
                throw new Exception("IdFactory ServerKey is empty.");
            }

            string id = string.Empty;

            // The four checks are independent. A UuidType other than u8, u12, u16 or u20 leaves id
            // empty, so the result is just ServerKey + idPrefix.
            if (idType == UuidType.u8)
            {
                id = ShortGuid.NewGuid8();
            }
            if (idType == UuidType.u12)
            {
                id = ShortGuid.NewGuid12();
            }
            if (idType == UuidType.u16)
            {
                id = ShortGuid.NewGuid16();
            }
            if (idType == UuidType.u20)
            {
                id = ShortGuid.NewGuid20();
            }
            // Example: ServerKey "SJ", prefix "F" and u8 give "SJF" followed by 8 characters, 11
            // in all.
            return ServerKey + idPrefix + id;
        }

        public static string Get<T>()
        {
            if (string.IsNullOrEmpty(ServerKey))
            {
                throw new Exception("IdFactory ServerKey is empty.");
            }

            Type idType = typeof(T);

            string idPrefix = DataRecordControl.GetTypeIdPrefix(idType);
            UuidType uuidType = DataRecordControl.GetTypeIdType(idType);

            // Same length choice as Get; an unmatched UuidType again leaves the random part empty.
            string id = string.Empty;

            if (uuidType == UuidType.u8)
            {
                id = ShortGuid.NewGuid8();
            }
            if (uuidType == UuidType.u12)
            {
                id = ShortGuid.NewGuid12();
            }
            if (uuidType == UuidType.u16)
            {
                id = ShortGuid.NewGuid16();
            }
            if (uuidType == UuidType.u20)
            {
                id = ShortGuid.NewGuid20();
            }

            return ServerKey + idPrefix + id;
        }
    }

}
