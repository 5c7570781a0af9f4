using Dapper;
using System;

namespace AlbeDor.WebCore
{
    [TableName("conflict_file")]
    public class ConflictFile : DataRecord
    {
        /// <summary>
        /// 冲突文件唯一标识
        /// </summary>
        [PrimaryKey]
        public string conflictId { get; set; }
        /// <summary>
        /// 模块标识
        /// </summary>
        public string storeId { get; set; }
        /// <summary>
        /// 所属项目
        /// </summary>
        public string prjId { get; set; }
        /// <summary>
        /// 所属阶段
        /// </summary>
        public string phaseId { get; set; }
        /// <summary>
        /// 专业
        /// </summary>
        public string majorCode { get; set; }
        /// <summary>
        /// 逻辑文件标识
        /// </summary>
        public string logicId { get; set; }
        /// <summary>
        /// k文件大小
        /// </summary>
        public int fileSize { get; set; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string fileName { get; set; }
        /// <summary>
        /// k下载后保存的文件名
        /// </summary>
        public string downloadFile { get; set; }
        /// <summary>
        /// 冲突文件
        /// </summary>
        public string conflictFile { get; set; }
        /// <summary>
        /// 哈希码
        /// </summary>
        public string hashCode { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime createTime { get; set; }
        /// <summary>
        /// 最后修改时间
        /// </summary>
        public DateTime lastWriteTime { get; set; }
    }
}
