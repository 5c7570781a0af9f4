/*
 * Configuration listing how each installation position maps to a node line generation mode, with a
 * factory that stamps a new instance with project, owner, name and current-time metadata.
 */
using Alrato.Core.FsConfigs.DataModel;
using System.Collections.Generic;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// 节点线规则映射配置
    /// </summary>
    public sealed class FsJieDianLineRuleMappingConfig : FsConfig
    {
        public override FsConfigType Type => FsConfigType.JieDianLineRuleMapping;

        public List<JieDianLinePositionMapping> Mappings { get; set; } = new();

        public static FsJieDianLineRuleMappingConfig Create(string projectNo, string projectName, string name, string danTiName, DmsUserInfo user)
        {
            // Mappings starts empty from its initializer; DanTiName is set from the argument here,
            // unlike the panel layout factories.
            return new FsJieDianLineRuleMappingConfig
            {
                ConfigId = System.Guid.NewGuid().ToString("N"),
                ConfigName = name,
                ProjectNo = projectNo,
                ProjectName = projectName,
                DanTiName = danTiName,
                DesignerName = user.DisplayName,
                DesignerId = user.UserId,
                CreatedTime = System.DateTime.Now,
                ModifiedTime = System.DateTime.Now
            };
        }
    }
}
