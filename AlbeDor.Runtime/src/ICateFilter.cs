/*
 * Reads and replaces category strings: GetCates returns a ListEx, and SetCates accepts a plain
 * List.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 类型过滤接口
    /// </summary>
    public interface ICateFilter
    {
        ListEx<string> GetCates();
        void SetCates(List<string> cates);
    }
}
