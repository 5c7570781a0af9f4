/*
 * Post-processing step that receives a TransactionContext through its single Process method.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 事务后处理器接口
    /// </summary>
    public interface ITransactionPostProcessor
    {
        void Process(TransactionContext context);
    }

}
