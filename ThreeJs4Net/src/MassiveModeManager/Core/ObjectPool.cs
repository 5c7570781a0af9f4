/*
 * Keeps reusable instances of a reference type in a concurrent queue. Get dequeues one or calls
 * the factory. Return runs the reset action and enqueues the item unless the pool already holds
 * maxSize items. Clear drains the queue. _currentCount follows the queue length through
 * Interlocked updates. GetPooled wraps a fetched item in PooledObject, so the end of a using block
 * hands it back through Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ThreeJs4Net.MassiveModeManager.Core;

/// <summary>
/// Object 池实现
/// </summary>
public class ObjectPool<T> : IObjectPool<T> where T : class
{
    private readonly ConcurrentQueue<T> _objects = new();
    private readonly Func<T> _objectFactory;
    private readonly Action<T>? _resetAction;
    private readonly int _maxSize;
    /// <summary>
    /// Counts items sitting in the queue, not items handed out; Return compares it with _maxSize to
    /// decide whether to keep an item.
    /// </summary>
    private int _currentCount;

    public ObjectPool(
        Func<T> objectFactory,
        Action<T>? resetAction = null,
        int maxSize = 100)
    {
        _objectFactory = objectFactory ?? throw new ArgumentNullException(nameof(objectFactory));
        _resetAction = resetAction;
        _maxSize = maxSize;
    }

    public T Get()
    {
        // Objects made by the factory are never counted; only items that went through Return are.
        if (_objects.TryDequeue(out var item))
        {
            Interlocked.Decrement(ref _currentCount);
            return item;
        }

        // 创建新对象
        return _objectFactory();
    }

    public void Return(T item)
    {
        // Null items and returns to a full pool are ignored and left to the garbage collector;
        // with maxSize 100 and 100 items queued, the 101st return is dropped.
        if (item == null || _currentCount >= _maxSize)
            return;

        try
        {
            // 重置对象状态
            _resetAction?.Invoke(item);

            _objects.Enqueue(item);
            // The count rises only after a successful reset and enqueue, so a throwing reset
            // leaves it unchanged.
            Interlocked.Increment(ref _currentCount);
        }
        catch
        {
            // 如果重置失败，丢弃对象
        }
    }

    public void Clear()
    {
        while (_objects.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _currentCount);
        }
    }
}

/// <summary>
/// 对象池扩展方法
/// </summary>
public static class ObjectPoolExtensions
{
    /// <summary>
    /// 使用 using 语句自动管理对象池对象
    /// </summary>
    public static PooledObject<T> GetPooled<T>(this IObjectPool<T> pool)
        where T : class
    {
        return new PooledObject<T>(pool, pool.Get());
    }
}

/// <summary>
/// 池化对象包装器（支持 using 语句）
/// </summary>
public readonly struct PooledObject<T> : IDisposable
    where T : class
{
    private readonly IObjectPool<T> _pool;

    public T Value { get; }

    public PooledObject(IObjectPool<T> pool, T value)
    {
        _pool = pool;
        Value = value;
    }

    public void Dispose()
    {
        // A default PooledObject has a null pool, so disposing it does nothing.
        _pool?.Return(Value);
    }
}
