/*
 * Hands out reusable list wrappers and takes them back when they are disposed. Rent pops a free
 * PooledList from a locked stack, or makes a new one bound to this pool, then sets its capacity.
 * The RentCopy overloads rent a list and fill it. PooledList.Dispose clears its list and passes it
 * to Return, which keeps it only while fewer than 64 are stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
    /// <summary>
    /// Hands out empty lists and takes them back on their Dispose. Safe to use from several
    /// threads.
    /// </summary>
    public class ListPool<T>
    {
        /// <summary>
        /// Lists returned beyond this count are not kept and are left to the garbage collector.
        /// </summary>
        private const int MaxPooled = 64;

        public static ListPool<T> Shared { get; } = new ListPool<T>();

        private readonly Stack<PooledList<T>> _free = new Stack<PooledList<T>>();

        public PooledList<T> Rent(int capacity = 0)
        {
            PooledList<T> list = null;
            lock (_free)
            {
                if (_free.Count > 0)
                    list = _free.Pop();
            }
            // A new list is made outside the lock, so a race here only creates an extra list.
            list ??= new PooledList<T>(this);
            list.OnRent(capacity);
            return list;
        }

        public PooledList<T> RentCopy(IEnumerable<T> items)
        {
            var list = Rent();
            list.AddRange(items);
            return list;
        }

        /// <summary>
        /// A list holding only first, with room for capacity items.
        /// </summary>
        public PooledList<T> RentCopy(T first, int capacity)
        {
            var list = Rent(capacity);
            list.Add(first);
            return list;
        }

        internal void Return(PooledList<T> list)
        {
            lock (_free)
            {
                if (_free.Count < MaxPooled)
                    _free.Push(list);
            }
        }
    }

    public class PooledList<T> : IDisposable, IReadOnlyList<T>
    {
        private readonly ListPool<T> _pool;
        /// <summary>
        /// OnRent sets this flag and the first Dispose clears it. Without it, a second Dispose
        /// would push the same list twice, and two renters would then share one list.
        /// </summary>
        private bool _rented;

        internal PooledList(ListPool<T> pool)
        {
            _pool = pool;
        }

        public List<T> List { get; } = new List<T>();

        internal void OnRent(int capacity)
        {
            _rented = true;
            // Capacity is only ever raised, so a reused list keeps its larger buffer. For example,
            // a list that grew to 100 stays at 100 when rented with capacity 10.
            if (List.Capacity < capacity)
                List.Capacity = capacity;
        }

        public int Count => List.Count;

        public T this[int index]
        {
            get => List[index];
            set => List[index] = value;
        }

        public void Add(T item) => List.Add(item);

        public void AddRange(IEnumerable<T> items) => List.AddRange(items);

        public void Clear() => List.Clear();

        public bool Contains(T item) => List.Contains(item);

        /// <summary>
        /// Reverses the list in place.
        /// </summary>
        public void Reverse() => List.Reverse();

        public List<T>.Enumerator GetEnumerator() => List.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();

        /// <summary>
        /// Empties the list and gives it back to its pool. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_rented)
                return;
            _rented = false;
            // The list is cleared before it is returned, so Rent always hands out an empty list.
            List.Clear();
            _pool.Return(this);
        }
    }
}
