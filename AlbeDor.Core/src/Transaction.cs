/*
 * Implements a document edit transaction. A TransactionManager hands out the Transaction, which
 * records the ids of objects found through GetObject and the new objects registered with
 * AddNewlyCreatedObject. Commit initializes any new object that has no document, raises the
 * document's committing event, and then runs the registered post-processors with a
 * TransactionContext. An exception thrown during these steps triggers a rollback notification and
 * is rethrown inside a TransactionException. Disposing a transaction that was never committed
 * sends the rollback notification. TransactionCommitEventArgs and TransactionContext give
 * read-only access to the recorded ids and the new objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 事务类，用于管理数据库修改操作
    /// 类似 Autodesk.AutoCAD.DatabaseServices.Transaction
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        /// <summary>
        /// Ids are added here only when GetObject finds the object in blocks, model space or
        /// buildings. External objects are returned without being recorded.
        /// </summary>
        private readonly HashSet<long> _modifiedObjectIds = new HashSet<long>();
        private readonly List<LcObject> _newObjects = new List<LcObject>();
        private bool _committed;
        private bool _disposed;
        private readonly IReadOnlySet<long> _modifiedObjectIdsView;

        internal Transaction(TransactionManager manager)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
            // 安全只读视图：转换器层只能通过 ModifiedObjectIds 访问 Id，而无法写入
            _modifiedObjectIdsView = new ReadOnlySetView<long>(_modifiedObjectIds);
            _committed = false;
            _disposed = false;
        }

        /// <summary>
        /// 事务关联的文档
        /// </summary>
        public LcDocument Document => _manager.Document;

        /// <summary>
        /// 事务管理器
        /// </summary>
        public TransactionManager Manager => _manager;

        /// <summary>
        /// 事务是否已提交
        /// </summary>
        public bool IsCommitted => _committed;

        /// <summary>
        /// 事务是否已处置
        /// </summary>
        public bool IsDisposed => _disposed;

        /// <summary>
        /// 在事务期间被修改的对象ID集合（只读视图）。
        /// 安全封装：外部无法通过转换器等途径修改此集合。
        /// </summary>
        internal IReadOnlySet<long> ModifiedObjectIds => _modifiedObjectIdsView;

        /// <summary>
        /// 在事务期间创建的新对象集合（只读视图）。
        /// 安全封装：外部无法通过此属性修改内部列表。
        /// </summary>
        internal IReadOnlyList<LcObject> NewObjects => _newObjects.AsReadOnly();

        /// <summary>
        /// 提交事务，将所有修改保存到数据库
        /// </summary>
        public void Commit()
        {
            // Commit succeeds at most once. After a successful commit, GetObject and
            // AddNewlyCreatedObject refuse further work.
            if (_committed)
                throw new InvalidOperationException("事务已提交，不能重复提交");

            if (_disposed)
                throw new InvalidOperationException("事务已处置，不能提交");

            try
            {
                // 确保所有新创建的对象已正确初始化（Document不为null）
                foreach (var newObj in _newObjects)
                {
                    // Objects that already belong to a document are left alone. Only objects with
                    // no Document are initialized against this transaction's document.
                    if (newObj.Document == null)
                    {
                        newObj.Initilize(_manager.Document);
                    }
                }

                // 调用文档的事务提交事件
                _manager.Document.OnTransactionCommitting(new TransactionCommitEventArgs(this));

                // ★ PostProcess：事务提交后统一处理（如BIM数据生成）
                // 通过事务处理器注册表触发，避免硬编码
                // 各处理器在各自层注册，数据模型层无需引用具体业务逻辑层
                _manager.Document.TransactionRegistry.ProcessAll(new TransactionContext(this));

                // _committed is set only after the committing event and all post-processors have
                // run, so the post-processors still see a transaction that is not yet committed.
                _committed = true;
            }
            catch (Exception ex)
            {
                // 如果提交失败，回滚事务
                Rollback();

                // The caller gets the original exception as the inner exception, and it arrives
                // after the rollback notification has been sent.
                throw new TransactionException("事务提交失败", ex);
            }
        }

        /// <summary>
        /// 以指定模式打开数据库对象
        /// </summary>
        /// <typeparam name="T">返回的对象类型，必须为LcObject派生类</typeparam>
        /// <param name="id">对象ID</param>
        /// <param name="mode">打开模式</param>
        /// <returns>找到的对象或null</returns>
        public T GetObject<T>(long id, OpenMode mode) where T : LcObject
        {
            // The lookup order is external objects by id string, then every block, then model
            // space, then buildings. The first match ends the search.
            if (_committed || _disposed)
                throw new InvalidOperationException("事务已结束，不能获取对象");

            // 从external对象中查找
            if (_manager.Document.ExternalObjs.TryGetValue(id.ToString(), out var file))
            {
                // If the external object is not a T, the cast gives null, and that null is
                // returned without searching the other places.
                return file as T;
            }

            T result = null;

            // 从所有Block中查找
            foreach (var block in _manager.Document.Blocks)
            {
                result = FindObjectInElementSpace<T>(block, id);
                if (result != null)
                {
                    _modifiedObjectIds.Add(id);
                    return result;
                }
            }

            // 在ModelSpace中查找
            result = FindObjectInElementSpace<T>(_manager.Document.ModelSpace, id);
            if (result != null)
            {
                _modifiedObjectIds.Add(id);
                return result;
            }

            // 在Buildings中查找
            foreach (var building in _manager.Document.Buildings)
            {
                result = FindObjectInBuilding<T>(building, id);
                if (result != null)
                {
                    _modifiedObjectIds.Add(id);
                    // Break ends the buildings loop at the first match. If nothing matches
                    // anywhere, the method returns null.
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 在ElementSpace中查找对象
        /// </summary>
        private T FindObjectInElementSpace<T>(ElementSpace building, long id) where T : LcObject
        {
            // 检查ElementSpace本身
            if (building.Id == id)
            {
                // If the id matches but the object is not a T, null comes back and the caller goes
                // on to the next space.
                return building as T;
            }

            // Only the space's direct Elements are compared. Unlike the building search, nested
            // element sets are not searched.
            foreach (var element in building.Elements)
            {
                if (element.Id == id)
                {
                    return element as T;
                }
            }

            return null;
        }

        /// <summary>
        /// 在Building中查找对象
        /// </summary>
        private T FindObjectInBuilding<T>(LcBuilding building, long id) where T : LcObject
        {
            // 检查Building本身
            if (building.Id == id)
            {
                return building as T;
            }

            // Levels are checked before drawings. Within each drawing, an element's own id is
            // tested before its nested contents.
            foreach (var level in building.Levels)
            {
                if (level.Id == id)
                {
                    return level as T;
                }
            }

            foreach (var drawing in building.Drawings)
            {
                if (drawing.Id == id)
                {
                    return drawing as T;
                }

                // 检查绘图中的元素
                foreach (var element in drawing.Elements)
                {
                    // Drawing elements are enumerated as key/value entries, so each element is
                    // read from the entry's Value.
                    var lcElement = element.Value;
                    if (lcElement.Id == id)
                    {
                        return lcElement as T;
                    }

                    // 检查复杂元素（如Block引用）中的嵌套对象
                    var nestedResult = FindObjectInElement<T>(lcElement, id);
                    if (nestedResult != null)
                    {
                        return nestedResult;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 在LcElement中递归查找对象（支持查找块内部的嵌套实体）
        /// </summary>
        private T FindObjectInElement<T>(LcElement element, long id) where T : LcObject
        {
            // 检查当前元素
            if (element.Id == id)
            {
                return element as T;
            }

            // 如果是复杂元素（IElementSet），递归检查其子元素
            if (element is IElementSet elementSet)
            {
                foreach (var childElement in elementSet.Elements)
                {
                    if (childElement.Id == id)
                    {
                        return childElement as T;
                    }

                    // 递归检查嵌套元素
                    var nestedResult = FindObjectInElement<T>(childElement, id);
                    if (nestedResult != null)
                    {
                        return nestedResult;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 将新创建的对象添加到事务中
        /// </summary>
        /// <param name="obj">新创建的对象</param>
        public void AddNewlyCreatedObject(LcObject obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            if (_committed)
                throw new InvalidOperationException("事务已提交，不能添加新对象");

            if (_disposed)
                throw new InvalidOperationException("事务已处置，不能添加新对象");

            // Objects keep the order in which they were added, and Commit initializes them in that
            // order.
            _newObjects.Add(obj);
        }

        /// <summary>
        /// 处置事务，如果未提交则回滚
        /// </summary>
        public void Dispose()
        {
            // Calling Dispose after a successful commit does nothing. A second Dispose also does
            // nothing, because _disposed is set on the first call.
            if (!_committed && !_disposed)
            {
                // 如果事务未提交且未处置，自动回滚
                Rollback();
                _disposed = true;
            }
        }

        /// <summary>
        /// 回滚事务（内部方法，由Dispose自动调用）
        /// </summary>
        private void Rollback()
        {
            // Exceptions from rollback handlers are swallowed here, so Commit can still throw its
            // own TransactionException.
            try
            {
                // 调用文档的事务回滚事件
                _manager.Document.OnTransactionRollingBack(new TransactionCommitEventArgs(this));
            }
            catch
            {
                // 忽略回滚过程中的异常
            }
        }
    }

    /// <summary>
    /// 事务提交事件参数
    /// </summary>
    public class TransactionCommitEventArgs : EventArgs
    {
        public Transaction Transaction { get; }

        public TransactionCommitEventArgs(Transaction transaction)
        {
            // The args hold the transaction and read its collections each time they are accessed,
            // so they are not copied when the args are created.
            Transaction = transaction;
        }

        /// <summary>
        /// 事务中修改的对象ID集合
        /// </summary>
        public IReadOnlySet<long> ModifiedObjectIds => Transaction.ModifiedObjectIds;

        /// <summary>
        /// 事务中创建的新对象
        /// </summary>
        public IReadOnlyList<LcObject> NewObjects => Transaction.NewObjects;
    }

    /// <summary>
    /// 事务上下文（只读），提供给 PostProcessor 使用
    /// 在事务提交前构建，包含事务的所有变更数据
    /// </summary>
    public class TransactionContext
    {
        /// <summary>
        /// 事务关联的文档
        /// </summary>
        public LcDocument Document { get; }

        /// <summary>
        /// 事务对象
        /// </summary>
        public Transaction Transaction { get; }

        /// <summary>
        /// 是否有新创建的对象
        /// </summary>
        public bool HasNewObjects => Transaction.NewObjects.Count > 0;

        /// <summary>
        /// 在事务期间被修改的对象ID集合（只读）
        /// </summary>
        public IReadOnlySet<long> ModifiedObjectIds => Transaction.ModifiedObjectIds;

        /// <summary>
        /// 事务中创建的新对象（只读）
        /// </summary>
        public IReadOnlyList<LcObject> NewObjects => Transaction.NewObjects;

        /// <summary>
        /// 构造事务上下文
        /// </summary>
        /// <param name="transaction">事务对象（事务尚未提交，有新创建对象待初始化）</param>
        public TransactionContext(Transaction transaction)
        {
            // Document is taken from the transaction once, when the context is created.
            Transaction = transaction ?? throw new System.ArgumentNullException(nameof(transaction));
            Document = transaction.Document;
        }

        /// <summary>
        /// 获取事务中创建的所有指定类型对象
        /// </summary>
        public IEnumerable<T> GetObjectsOfType<T>() where T : LcObject
        {
            // Yields the new objects of the requested type lazily. Modified ids are not included.
            foreach (var obj in NewObjects.OfType<T>())
            {
                yield return obj;
            }
        }
    }
}
