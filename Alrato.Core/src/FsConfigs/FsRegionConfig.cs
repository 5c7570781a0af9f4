/*
 * Holds a region's parameter list together with a system name. It serializes through the base
 * class under the RegionInfo discriminator. Create fills the shared base fields from its arguments
 * and the user, and assigns a fresh ID.
 */
using Alrato.Core.Parameters;
using System.Collections.Generic;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// Region配置模型
    /// </summary>
    public sealed class FsRegionConfig : FsConfig
    {
        public string SystemName { get; set; }
        public override FsConfigType Type => FsConfigType.RegionInfo;
        /// <summary>
        /// Starts as an empty list, so a new instance can be filled without a null check.
        /// </summary>
        public List<FsParameter> Data { get; set; } = new();

        /// <summary>
        /// The user must not be null, because its UserId and DisplayName are read.
        /// </summary>
        public static FsRegionConfig Create(
            string projectNo,
            string projectName,
            string name, 
            string systemName, 
            string danTiName,
            DmsUserInfo user,
            List<FsParameter> parameters = null)
        {
            // ModifiedTime is left at its default. A null parameters list becomes an empty list.
            return new FsRegionConfig
            {
                ConfigId = System.Guid.NewGuid().ToString("N"),
                ConfigName = name,
                ProjectNo = projectNo,
                ProjectName = projectName,
                DesignerId = user.UserId,
                DesignerName = user.DisplayName,
                SystemName = systemName,
                DanTiName = danTiName,
                CreatedTime = System.DateTime.Now,
                Data = parameters ?? new()
            };
        }
    }
}
