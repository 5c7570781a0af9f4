using System;
using System.Reflection;

namespace Alrato.Core.FsProjects
{
    /// <summary>
    /// 项目信息（本地序列化）
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public class LocalProjectInfo
    {
        /// <summary>
        /// 项目ID
        /// </summary>
        public string ProjectId { get; set; } = string.Empty;

        /// <summary>
        /// 项目名称
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;

        /// <summary>
        /// 创建者ID
        /// </summary>
        public int CreatorId { get; set; }

        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// 创建者姓名
        /// </summary>
        public string CreatorName { get; set; } = string.Empty;

        /// <summary>
        /// 上次修改时间。
        /// </summary>
        public DateTime LastModifiedTime { get; set; }
    }
}
