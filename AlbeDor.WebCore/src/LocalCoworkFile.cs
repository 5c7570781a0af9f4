/*
 * Describes a row of the design_file table for the local record layer, with logicId marked as its
 * primary key.
 */
using Dapper;
using System;

namespace AlbeDor.WebCore
{
    [TableName("design_file")]
    public class LocalCoworkFile : DataRecord
    {
        [PrimaryKey]
        public string logicId { get; set; }
        public string storeId { get; set; }
        public string prjId { get; set; }
        public string phaseId { get; set; }
        public string majorCode { get; set; }
        public string filePath { get; set; }
        /// <summary>
        /// The size is an int, so values above int.MaxValue bytes cannot be stored.
        /// </summary>
        public int fileSize { get; set; }
        public string hashCode { get; set; }
        public string splitParentId { get; set; }
        public DateTime serverCreateTime { get; set; }
        public DateTime localLastWriteTime { get; set; }
    }
}
