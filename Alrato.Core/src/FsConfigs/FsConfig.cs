/*
 * Abstract base for saved configurations, carrying project, owner and timestamp metadata and
 * serialized polymorphically with System.Text.Json through a discriminator per listed derived
 * class. Clone copies a configuration by a serialize-then-deserialize round trip, so the copy
 * shares no objects with the source. It then gives the copy a fresh id, the target name and the
 * given user's details.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// 配置基类
    /// </summary>
    [JsonDerivedType(typeof(FsMutiNodesParameterConfig), "MutiNodesParameter")]
    [JsonDerivedType(typeof(FsMultiNodesParameterConfig), "MultiNodesParameter")]
    [JsonDerivedType(typeof(FsPanelLayoutConfig), "FsPanelLayoutConfig")]
    [JsonDerivedType(typeof(FsInnerPanelConfig), "FsInnerPanelConfig")]
    [JsonDerivedType(typeof(FsJieDianLineRuleMappingConfig), "JieDianLineRuleMapping")]
    [JsonDerivedType(typeof(FsRegionConfig), "RegionInfo")]
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public abstract class FsConfig
    {
        /// <summary>
        /// 配置类型
        /// </summary>
        [JsonIgnore]
        public abstract FsConfigType Type { get; }

        /// <summary>
        /// 配置ID
        /// </summary>
        public string ConfigId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// 单体名称
        /// </summary>
        public string DanTiName { get; set; }

        /// <summary>
        /// 配置名称
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// 项目编号
        /// </summary>
        public string ProjectNo { get; set; }

        /// <summary>
        /// 项目名称
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// 设计者ID
        /// </summary>
        public int? DesignerId { get; set; }

        /// <summary>
        /// 设计者姓名
        /// </summary>
        public string DesignerName { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime ModifiedTime { get; set; }

        /// <summary>
        /// 复制配置到指定单体
        /// </summary>
        public FsConfig Clone(string danTiName, DmsUserInfo userInfo)
        {
            // Serializing through the FsConfig type makes the serializer write the discriminator,
            // which lets the deserialize step below rebuild the same derived class.
            var json = JsonSerializer.Serialize<FsConfig>(this, JsonOptions.Options);
            var clone = JsonSerializer.Deserialize<FsConfig>(json, JsonOptions.Options);
            // The copy gets its own id so it never shares one with the source.
            clone.ConfigId = Guid.NewGuid().ToString("N");
            // Only CreatedTime is reset; ModifiedTime is carried over from the source as it was.
            clone.CreatedTime = DateTime.Now;
            clone.DanTiName = danTiName;
            // userInfo must not be null, since both of its members are read here.
            clone.DesignerName = userInfo.DisplayName;
            clone.DesignerId = userInfo.UserId;
            return clone;
        }
    }
}
