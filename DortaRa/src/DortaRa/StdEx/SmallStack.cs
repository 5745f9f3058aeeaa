using System;
using System.Collections;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
    /// <summary>
    /// An immutable short list used as a tree path (root first) and as a version number. Index 0
    /// is the first pushed item and [^1] the top. default is the empty stack. Every change returns
    /// a new stack.
    /// </summary>
    public readonly struct SmallStack<T> : IEnumerable<T>, IEquatable<SmallStack<T>>
    {
        private readonly T[] _items;

        private SmallStack(T[] items)
        {
            _items = items;
        }

        public SmallStack(IEnumerable<T> items)
        {
            _items = new List<T>(items).ToArray();
        }

        public int Count => _items?.Length ?? 0;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return _items[index];
            }
        }

        public SmallStack<T> Push(T item)
        {
            var items = new T[Count + 1];
            _items?.CopyTo(items, 0);
            items[^1] = item;
            return new SmallStack<T>(items);
        }

        public SmallStack<T> Push(SmallStack<T> items)
        {
            if (items.Count == 0)
                return this;
            var all = new T[Count + items.Count];
            _items?.CopyTo(all, 0);
            items._items.CopyTo(all, Count);
            return new SmallStack<T>(all);
        }

        /// <summary>
        /// The stack without its top, i.e. the parent path. The empty stack pops to itself.
        /// </summary>
        public SmallStack<T> Pop()
        {
            if (Count <= 1)
                return default;
            return new SmallStack<T>(_items[..^1]);
        }

        public SmallStack<T> Reverse()
        {
            if (Count == 0)
                return this;
            var items = (T[])_items.Clone();
            Array.Reverse(items);
            return new SmallStack<T>(items);
        }

        /// <summary>
        /// The items from start on, at most length of them. A length past the end is cut at the
        /// end.
        /// </summary>
        public SmallStack<T> Slice(int start, int length)
        {
            length = Math.Min(length, Count - start);
            if (length <= 0)
                return default;
            return new SmallStack<T>(_items.AsSpan(start, length).ToArray());
        }

        /// <summary>
        /// True when prefix is this stack's beginning; an equal stack counts.
        /// </summary>
        public bool StartsWith(SmallStack<T> prefix)
        {
            if (prefix.Count > Count)
                return false;
            var eq = EqualityComparer<T>.Default;
            for (int i = 0; i < prefix.Count; i++)
            {
                if (!eq.Equals(_items[i], prefix._items[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares item by item from index 0, like version numbers or tree paths in document
        /// order: (1,2,10) is after (1,2,9), and a proper prefix comes first, so (1,2) is before
        /// (1,2,0).
        /// </summary>
        private static int Compare(SmallStack<T> a, SmallStack<T> b)
        {
            var cmp = Comparer<T>.Default;
            var n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
            {
                var c = cmp.Compare(a._items[i], b._items[i]);
                if (c != 0)
                    return c;
            }
            return a.Count.CompareTo(b.Count);
        }

        public bool Gt(SmallStack<T> other) => Compare(this, other) > 0;
        public bool GtE(SmallStack<T> other) => Compare(this, other) >= 0;
        public bool Lt(SmallStack<T> other) => Compare(this, other) < 0;
        public bool LtE(SmallStack<T> other) => Compare(this, other) <= 0;

        public static implicit operator SmallStack<T>(T item) => new SmallStack<T>(new[] { item });

        public static implicit operator SmallStack<T>((T, T) t) => new SmallStack<T>(new[] { t.Item1, t.Item2 });

        public static implicit operator SmallStack<T>((T, T, T) t) => new SmallStack<T>(new[] { t.Item1, t.Item2, t.Item3 });

        public bool Equals(SmallStack<T> other) => Count == other.Count && StartsWith(other);

        public override bool Equals(object obj) => obj is SmallStack<T> other && Equals(other);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            for (int i = 0; i < Count; i++)
                hash.Add(_items[i]);
            return hash.ToHashCode();
        }

        public static bool operator ==(SmallStack<T> left, SmallStack<T> right) => left.Equals(right);

        public static bool operator !=(SmallStack<T> left, SmallStack<T> right) => !left.Equals(right);

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return _items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The items joined by ".", e.g. "2.1.0".
        /// </summary>
        public override string ToString() => Count == 0 ? "" : string.Join(".", _items);
    }
}
