/*
 * Holds the single active transaction of one document. StartTransaction creates that transaction
 * and raises the document's starting event, and it stays current until EndTransaction clears it or
 * SetCurrentTransaction replaces it. Only one transaction can be active at a time.
 */
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 事务管理器，负责管理数据库事务
    /// 类似 Autodesk.AutoCAD.DatabaseServices.TransactionManager
    /// </summary>
    public class TransactionManager
    {
        private readonly LcDocument _document;
        private Transaction _currentTransaction;

        /// <summary>
        /// 创建 TransactionManager 实例
        /// </summary>
        /// <param name="document">关联的文档</param>
        public TransactionManager(LcDocument document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// 关联的文档
        /// </summary>
        public LcDocument Document => _document;

        /// <summary>
        /// 开始一个新事务
        /// </summary>
        /// <returns>新事务实例</returns>
        public Transaction StartTransaction()
        {
            // Transaction.Commit and Transaction.Dispose do not clear this field, so
            // EndTransaction has to be called before the next StartTransaction, or this throws.
            if (_currentTransaction != null)
                throw new InvalidOperationException("已有活动事务，请先提交或回滚当前事务");

            _currentTransaction = new Transaction(this);
            // The starting event fires after the field is set, so handlers already see
            // IsInTransaction as true.
            _document.OnTransactionStarting(new TransactionCommitEventArgs(_currentTransaction));
            return _currentTransaction;
        }

        /// <summary>
        /// 结束当前事务的引用
        /// </summary>
        public void EndTransaction()
        {
            if (_currentTransaction != null)
            {
                _currentTransaction = null;
            }
        }
        
        /// <summary>
        /// 获取当前事务
        /// </summary>
        internal Transaction CurrentTransaction
        {
            get => _currentTransaction;
        }

        /// <summary>
        /// 是否在事务中
        /// </summary>
        public bool IsInTransaction
        {
            get => _currentTransaction != null;
        }
        
        /// <summary>
        /// 设置当前事务（供事务内部使用）
        /// </summary>
        internal void SetCurrentTransaction(Transaction transaction)
        {
            _currentTransaction = transaction;
        }
    }
}
