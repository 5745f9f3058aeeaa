using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DortaRa.StdEx
{
    /// <summary>
    /// An array rented from a pool, with a logical Length. Array may be longer than Length; the
    /// enumerator and the span conversions cover [0, Length) only. Dispose gives the array back.
    /// </summary>
    public class PooledArray<T> : IDisposable, IEnumerable<T>
    {
        private ArrayPool<T> _pool;

        internal PooledArray(ArrayPool<T> pool, T[] array, int length)
        {
            _pool = pool;
            Array = array;
            Length = length;
        }

        public T[] Array { get; private set; }

        /// <summary>
        /// Starts at the requested length. It may be set up to Array.Length.
        /// </summary>
        public int Length { get; set; }

        public ref T this[int index] => ref Array[index];

        public Span<T> AsSpan() => Array.AsSpan(0, Length);

        public static implicit operator ReadOnlySpan<T>(PooledArray<T> a) => a.Array.AsSpan(0, a.Length);

        public static explicit operator Span<T>(PooledArray<T> a) => a.AsSpan();

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++)
                yield return Array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Returns the array to its pool once; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            var pool = _pool;
            if (pool == null)
                return;
            _pool = null;
            pool.Return(Array, RuntimeHelpers.IsReferenceOrContainsReferences<T>());
            Array = System.Array.Empty<T>();
            Length = 0;
        }
    }

    public static class ArrayPoolExtensions
    {
        /// <summary>
        /// Rents an array of at least minLength items; Length is minLength.
        /// </summary>
        public static PooledArray<T> UsingRent<T>(this ArrayPool<T> pool, int minLength)
        {
            return new PooledArray<T>(pool, pool.Rent(minLength), minLength);
        }

        /// <summary>
        /// Rents an array holding a copy of items, so the source may change while the copy is read.
        /// </summary>
        public static PooledArray<T> RentCopy<T>(this ArrayPool<T> pool, ICollection<T> items)
        {
            var ret = pool.UsingRent(items.Count);
            items.CopyTo(ret.Array, 0);
            return ret;
        }
    }

    /// <summary>
    /// A pool of its own, apart from ArrayPool&lt;T&gt;.Shared.
    /// </summary>
    public class SimpleArrayPool<T> : ArrayPool<T>
    {
        public static new SimpleArrayPool<T> Shared { get; } = new SimpleArrayPool<T>();

        private readonly ArrayPool<T> _arrays = ArrayPool<T>.Create();

        public override T[] Rent(int minimumLength) => _arrays.Rent(minimumLength);

        public override void Return(T[] array, bool clearArray = false) => _arrays.Return(array, clearArray);
    }
}
