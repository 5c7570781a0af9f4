/*
 * Two configuration classes holding a system name and a parameter list. The derived class is
 * registered under its own JSON discriminator in FsConfig, but it does not override Type, so both
 * report MutiNodesParameter. Each class has its own static Create, and the derived one hides the
 * base one rather than overriding it.
 */
using Alrato.Core.Parameters;
using System.Collections.Generic;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// 节点排序项配置
    /// </summary>
    public class FsMutiNodesParameterConfig : FsConfig
    {
        /// <summary>
        /// Inherited unchanged by FsMultiNodesParameterConfig.
        /// </summary>
        public override FsConfigType Type => FsConfigType.MutiNodesParameter;

        public string SystemName { get; set; }
        public List<FsParameter> Data { get; set; } = new();

        /// <summary>
        /// ModifiedTime is not set here, so it keeps DateTime's default value.
        /// </summary>
        public static FsMutiNodesParameterConfig Create(
            string projectNo,
            string projectName,
            string name,
            string systemName,
            string danTiName,
            IReadOnlyList<string> positions,
            DmsUserInfo user,
            List<FsParameter> parameters = null)
        {
            // A null parameters argument becomes an empty list, so Data is not null after
            // creation.
            return new FsMutiNodesParameterConfig
            {
                ConfigId = System.Guid.NewGuid().ToString("N"),
                ConfigName = name,
                ProjectNo = projectNo,
                ProjectName = projectName,
                DesignerId = user.UserId,
                DesignerName = user.DisplayName,
                DanTiName = danTiName,
                SystemName = systemName,
                CreatedTime = System.DateTime.Now,
                Data = parameters ?? new()
            };
        }
    }

    /// <summary>
    /// 多节点排序配置模型
    /// </summary>
    public sealed class FsMultiNodesParameterConfig : FsMutiNodesParameterConfig
    {
        /// <summary>
        /// 'new' hides the base Create, so FsMultiNodesParameterConfig.Create returns this type
        /// while FsMutiNodesParameterConfig.Create returns the base type.
        /// </summary>
        public static new FsMultiNodesParameterConfig Create(
            string projectNo,
            string projectName,
            string name,
            string systemName,
            string danTiName,
            IReadOnlyList<string> positions,
            DmsUserInfo user,
            List<FsParameter> parameters = null)
        {
            return new FsMultiNodesParameterConfig
            {
                ConfigId = System.Guid.NewGuid().ToString("N"),
                ConfigName = name,
                ProjectNo = projectNo,
                ProjectName = projectName,
                DesignerId = user.UserId,
                DesignerName = user.DisplayName,
                DanTiName = danTiName,
                SystemName = systemName,
                CreatedTime = System.DateTime.Now,
                Data = parameters ?? new()
            };
        }
    }
}
