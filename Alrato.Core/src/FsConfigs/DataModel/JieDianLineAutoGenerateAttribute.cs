using System;

namespace Alrato.Core.FsConfigs.DataModel
{
    /// <summary>
    /// 自动生成节点线特性，标记字段为自动生成方式
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public sealed class JieDianLineAutoGenerateAttribute : Attribute
    {
    }
}
