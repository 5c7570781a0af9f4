using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core.SiteLayout
{
    /// <summary>
    /// 场地布局
    /// </summary>
    public sealed class LcSite:LcObject
    {
        /// <summary>
        /// 场地名称：如“布局1”
        /// </summary>
        public string Name { get; set; }
    }
}
