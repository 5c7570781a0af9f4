/*
 * Plain data holder pairing a Name with a Width, both kept as strings with public setters.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Alrato.DataApi.Models
{
    public sealed class YaXingBanNameAndWidth
    {
        /// <summary>
        /// 压型板名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 压型板宽度
        /// </summary>
        public string Width { get; set; }
    }
}
