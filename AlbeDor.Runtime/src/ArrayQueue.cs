/*
 * A first-in, first-out queue backed by an array rented from the shared ArrayPool, with enqueue
 * and dequeue serialized on one lock. _front sits one slot before the head and _rear on the last
 * item; both start at -1, and the queue is empty when they are equal. When _rear reaches the last
 * slot, Adjust shifts the live items down to index 0. When the queue is full, Enqueue rents a
 * larger array, copies the items into it and returns the old array to the pool. Dispose returns
 * the current array to the pool with clearing.
 */
using System;
using System.Buffers;
using System.Collections.Generic;

namespace AlbeDor.Runtime;

public class ArrayQueue<T> : IDisposable
{
    private int _maxSize;
    private int _front;
    private int _rear;

    private T[] _arr;
    private const int addCount = 16384;

    private ArrayPool<T> arrPool = ArrayPool<T>.Shared;
    private object lockObj = new object();


    public ArrayQueue(int maxSize = addCount)
    {
        _maxSize = maxSize;
        _front = -1;
        _rear = -1;
        _arr = arrPool.Rent(_maxSize);
    }

    public bool IsFull()
    {
        return _rear - _front == _maxSize - 1;
    }
    public bool AtEnd()
    {
        return _rear == _maxSize - 1;
    }

    /// <summary>
    /// Example: with _maxSize 10, _front 2 and _rear 9, size is 7, items 3..9 move to 0..6, then
    /// _rear becomes 6 and _front becomes -1.
    /// </summary>
    private void Adjust()
    {
        // 需要整体搬迁
        int size = _rear - _front;
        // front之前的元素舍弃
        // front之后的元素 一律往前窜
        for (int i = 0; i < size; i++)
        {
            _arr[i] = _arr[_front + i + 1];
        }
        _rear = size - 1;
        _front = -1;
    }

    public event Action<T> OnEnqueue;

    // 入队
    public void Enqueue(T n)
    {
        lock (lockObj)
        {
            if (IsFull())
            {
                //进行扩容
                int maxSize = _maxSize + addCount;

                T[] ts = arrPool.Rent(maxSize);
                Array.Copy(_arr, ts, _maxSize);

                arrPool.Return(_arr, false);

                _arr = ts;
                _maxSize = maxSize;
            }

            if (AtEnd())
            {
                Adjust();
            }
            _arr[++_rear] = n;

            // Subscribers run inside the lock, before Enqueue returns.
            OnEnqueue?.Invoke(n);
        }
    }

    /// <summary>
    /// 入队
    /// </summary>
    /// <param name="ns"></param>
    public void Enqueue(IEnumerable<T> ns)
    {
        foreach (var item in ns)
        {
            Enqueue(item);
        }
    }

    // 出队
    public T Dequeue()
    {
        T item;
        lock (lockObj)
        {
            if (IsEmpty())
            {
                throw new Exception("队列为空");
            }
            _front++;
            var n = _arr[_front];

            // Clearing the slot keeps the pooled array from holding a reference to the dequeued
            // item.
            _arr[_front] = default(T);

            if (IsEmpty())
            {
                // Resetting both indices to -1 once drained lets the next item go back to index 0.
                _front = _rear = -1;
            }
            item = n;
        }
        return item;
    }

    // 获取队首元素
    public T Peek()
    {
        if (IsEmpty())
        {
            throw new Exception("队列为空");
        }
        return _arr[_front + 1];
    }

    public bool IsEmpty()
    {
        return _rear == _front;
    }

    public void Dispose()
    {
        arrPool.Return(_arr, true);
    }
}
