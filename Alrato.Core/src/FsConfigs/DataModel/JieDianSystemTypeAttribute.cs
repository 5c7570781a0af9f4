/*
 * Attribute placed once on a field to list the system types that field applies to.
 */
using System;

namespace Alrato.Core.FsConfigs.DataModel
{
    /// <summary>
    /// 位置类型适用的系统类型特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public sealed class JieDianSystemTypeAttribute : Attribute
    {
        /// <summary>
        /// 支持的系统类型数组
        /// </summary>
        public JieDianSystemType[] SystemTypes { get; }

        public JieDianSystemTypeAttribute(params JieDianSystemType[] systemTypes)
        {
            // A null array argument is stored as an empty array, so SystemTypes is never null.
            SystemTypes = systemTypes ?? System.Array.Empty<JieDianSystemType>();
        }
    }
}
