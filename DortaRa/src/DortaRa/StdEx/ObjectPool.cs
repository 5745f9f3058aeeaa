using System;
using System.Collections.Generic;

namespace DortaRa.StdEx
{
    /// <summary>
    /// Keeps returned objects for reuse. onReturn resets an object as it comes back. A maxSize of
    /// -1 keeps every returned object; otherwise objects beyond maxSize are dropped.
    /// </summary>
    public class ObjectPool<T> where T : class
    {
        private readonly Func<T> _create;
        private readonly Action<T> _onReturn;
        private readonly int _maxSize;
        private readonly Stack<T> _free = new Stack<T>();

        public ObjectPool(Func<T> create, Action<T> onReturn = null, int maxSize = -1)
        {
            _create = create;
            _onReturn = onReturn;
            _maxSize = maxSize;
        }

        public T Get()
        {
            lock (_free)
            {
                if (_free.Count > 0)
                    return _free.Pop();
            }
            return _create();
        }

        public void Return(T item)
        {
            _onReturn?.Invoke(item);
            lock (_free)
            {
                if (_maxSize < 0 || _free.Count < _maxSize)
                    _free.Push(item);
            }
        }

        /// <summary>
        /// Creates objects until the pool holds count of them.
        /// </summary>
        public void Fill(int count)
        {
            lock (_free)
            {
                if (_maxSize >= 0)
                    count = Math.Min(count, _maxSize);
                while (_free.Count < count)
                    _free.Push(_create());
            }
        }
    }

    /// <summary>
    /// One pool per tag. A tag must be registered with its factory before Get hands out
    /// anything; Get on an unregistered tag gives an empty Tagged.
    /// </summary>
    public class TaggedObjectPool<TTag, T> where T : class
    {
        private class Entry
        {
            public Func<T> Create;
            public Action<T> Reset;
            public readonly Stack<T> Free = new Stack<T>();
        }

        private readonly Dictionary<TTag, Entry> _entries = new Dictionary<TTag, Entry>();

        /// <summary>
        /// Registering a tag again replaces its factory and drops the objects kept for it.
        /// </summary>
        public void Register(TTag tag, Func<T> create, Action<T> reset)
        {
            _entries[tag] = new Entry { Create = create, Reset = reset };
        }

        public Tagged<TTag, T> Get(TTag tag)
        {
            if (!_entries.TryGetValue(tag, out var entry))
                return default;
            var item = entry.Free.Count > 0 ? entry.Free.Pop() : entry.Create();
            return (tag, item);
        }

        /// <summary>
        /// Empty items and items whose tag is no longer registered are dropped.
        /// </summary>
        public virtual void Return(Tagged<TTag, T> item)
        {
            if (item.IsEmpty || !_entries.TryGetValue(item.Tag, out var entry))
                return;
            entry.Reset?.Invoke(item.Value);
            entry.Free.Push(item.Value);
        }

        /// <summary>
        /// Creates objects for a registered tag until its pool holds count of them.
        /// </summary>
        public void Fill(TTag tag, int count)
        {
            if (!_entries.TryGetValue(tag, out var entry))
                return;
            while (entry.Free.Count < count)
                entry.Free.Push(entry.Create());
        }

        /// <summary>
        /// Drops every kept object; with all, the registrations go too.
        /// </summary>
        public void Clear(bool all)
        {
            if (all)
            {
                _entries.Clear();
                return;
            }
            foreach (var entry in _entries.Values)
                entry.Free.Clear();
        }
    }

    /// <summary>
    /// A pooled object with the tag it was rented under. default is empty and reads as false.
    /// </summary>
    public readonly struct Tagged<TTag, T> : IEquatable<Tagged<TTag, T>>
    {
        private readonly bool _has;

        public Tagged(TTag tag, T value)
        {
            Tag = tag;
            Value = value;
            _has = true;
        }

        public TTag Tag { get; }

        public T Value { get; }

        public bool IsEmpty => !_has;

        public void Deconstruct(out TTag tag, out T value)
        {
            tag = Tag;
            value = Value;
        }

        public static implicit operator Tagged<TTag, T>((TTag, T) t) => new Tagged<TTag, T>(t.Item1, t.Item2);

        public static implicit operator bool(Tagged<TTag, T> t) => t._has;

        public bool Equals(Tagged<TTag, T> other)
        {
            return _has == other._has
                && EqualityComparer<TTag>.Default.Equals(Tag, other.Tag)
                && EqualityComparer<T>.Default.Equals(Value, other.Value);
        }

        public override bool Equals(object obj) => obj is Tagged<TTag, T> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_has, Tag, Value);

        public static bool operator ==(Tagged<TTag, T> left, Tagged<TTag, T> right) => left.Equals(right);

        public static bool operator !=(Tagged<TTag, T> left, Tagged<TTag, T> right) => !left.Equals(right);
    }
}
