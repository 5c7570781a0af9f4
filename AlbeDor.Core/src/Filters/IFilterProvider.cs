/*
 * Filter provider contract: an identity and a name, listing conditions and creating one by filter
 * id, plus initialization against a document and disposal.
 */
using System.Collections.Generic;

namespace AlbeDor.Core.Filters
{
    /// <summary>
    /// 过滤器提供者接口
    /// </summary>
    public interface IFilterProvider
    {
        string ProviderId { get; }
        string ProviderName { get; }
        IEnumerable<IFilterCondition> GetFilterConditions();
        IFilterCondition CreateFilterCondition(string filterId);
        void Initialize(LcDocument document);
        void Dispose();
    }
}
