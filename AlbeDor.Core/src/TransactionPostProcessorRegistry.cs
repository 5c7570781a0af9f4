/*
 * Holds post-processors under string keys so that layers above the document model can take part in
 * commits. ProcessAll runs them while a transaction commits. Register and Unregister take the
 * lock, and ProcessAll copies the processors under that lock before running them, so changes made
 * during a run do not affect the current run.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 事务后处理器注册表
    /// 允许上层组件（如业务逻辑层）在不引用数据模型层的情况下注册事务后处理器
    /// 数据模型层只引用接口，具体处理器在上层注册
    /// </summary>
    public class TransactionPostProcessorRegistry
    {
        private readonly Dictionary<string, ITransactionPostProcessor> _processors = new Dictionary<string, ITransactionPostProcessor>();
        private readonly object _lock = new object();

        /// <summary>
        /// 注册事务后处理器
        /// </summary>
        /// <param name="key">唯一标识</param>
        /// <param name="processor">处理器实例</param>
        public void Register(string key, ITransactionPostProcessor processor)
        {
            lock (_lock)
            {
                // 已注册则替换
                _processors[key] = processor;
            }
        }

        /// <summary>
        /// 注销事务后处理器
        /// </summary>
        public void Unregister(string key)
        {
            lock (_lock)
            {
                // Removing a key that is not registered does nothing.
                _processors.Remove(key);
            }
        }

        /// <summary>
        /// 依次执行所有已注册的后处理器
        /// </summary>
        internal void ProcessAll(TransactionContext context)
        {
            List<ITransactionPostProcessor> processorsSnapshot;
            lock (_lock)
            {
                // The processors run in the dictionary's enumeration order, which does not follow
                // a documented registration order.
                processorsSnapshot = new List<ITransactionPostProcessor>(_processors.Values);
            }
            foreach (var processor in processorsSnapshot)
            {
                try
                {
                    // An exception from a processor is swallowed here, so one failure does not
                    // stop the later processors and does not fail the commit.
                    processor.Process(context);
                }
                catch (Exception)
                {
                    // 后处理器内部应处理异常，此处不再重复处理
                }
            }
        }
    }
}
