// Stand-in for Unity's engine: ObjectPool keeping released objects for reuse.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class ObjectPool<T> : IDisposable where T : class
    {
        readonly Stack<T> idle = new Stack<T>();
        readonly Func<T> create;
        readonly Action<T> onGet, onRelease, onDestroy;
        readonly bool check;
        readonly int max;

        /// <summary>
        /// A maxSize of zero or less is accepted here, whereas Unity's ObjectPool throws
        /// ArgumentException for it.
        /// </summary>
        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            create = createFunc ?? throw new ArgumentNullException(nameof(createFunc));
            onGet = actionOnGet; onRelease = actionOnRelease; onDestroy = actionOnDestroy; check = collectionCheck; max = maxSize;
        }
        public T Get()
        {
            T item;
            if (idle.Count == 0) item = create(); else item = idle.Pop();
            onGet?.Invoke(item);
            return item;
        }
        public void Release(T element)
        {
            if (check && idle.Contains(element)) throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            onRelease?.Invoke(element);
            if (idle.Count < max) idle.Push(element);
            else onDestroy?.Invoke(element);
        }
        public void Clear()
        {
            foreach (var e in idle) onDestroy?.Invoke(e);
            idle.Clear();
        }
        public void Dispose() => Clear();
    }
}
