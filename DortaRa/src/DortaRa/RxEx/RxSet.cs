using System.Collections;
using System.Collections.Specialized;
using System.Reactive.Subjects;

namespace DortaRa.RxEx
{
    /// <summary>
    /// An ordered set: each item at most once, by Equals, kept in the order added and reachable by
    /// index. It reports changes as RxList does, and Subscribe first delivers a Reset holding the
    /// current content. As an ICollection it is a JSON array that Json.NET can fill in place.
    /// </summary>
    public class RxSet<T> : IReadOnlyList<T>, ICollection<T>, IObservable<ListChange<T>>, IComplete
    {
        private readonly List<T> _items = new List<T>();
        private readonly Subject<ListChange<T>> _changes = new Subject<ListChange<T>>();
        private bool _completed;

        public int Count => _items.Count;

        /// <summary>
        /// Setting an item equal to the one already there changes nothing and notifies no one.
        /// </summary>
        public T this[int index]
        {
            get { return _items[index]; }
            set
            {
                var old = _items[index];
                if (EqualityComparer<T>.Default.Equals(old, value))
                    return;
                _items[index] = value;
                Emit(NotifyCollectionChangedAction.Replace, index, value, old);
            }
        }

        public IEnumerable<T> E => this;

        public IObservable<ListChange<T>> O => this;

        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public IDisposable Subscribe(IObserver<ListChange<T>> observer)
        {
            var subscription = _changes.Subscribe(observer);
            if (!_completed)
                observer.OnNext(new ListChange<T>(this));
            return subscription;
        }

        public void OnCompleted()
        {
            _completed = true;
            _changes.OnCompleted();
        }

        /// <summary>
        /// False, and no change, when an equal item is already in the set.
        /// </summary>
        public bool Add(T item)
        {
            if (_items.Contains(item))
                return false;
            _items.Add(item);
            Emit(NotifyCollectionChangedAction.Add, _items.Count - 1, item, default(T));
            return true;
        }

        public T Added(T item)
        {
            Add(item);
            return item;
        }

        public bool Remove(T item)
        {
            int index = _items.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var old = _items[index];
            _items.RemoveAt(index);
            Emit(NotifyCollectionChangedAction.Remove, index, default(T), old);
        }

        public void Clear()
        {
            _items.Clear();
            _changes.OnNext(new ListChange<T>(this));
        }

        public bool Contains(T item) => _items.Contains(item);

        /// <summary>
        /// Replaces the whole content, dropping repeated items, with one Reset.
        /// </summary>
        public void ReplaceAll(IEnumerable<T> items)
        {
            _items.Clear();
            foreach (var item in items)
                if (!_items.Contains(item))
                    _items.Add(item);
            _changes.OnNext(new ListChange<T>(this));
        }

        /// <summary>
        /// True when items holds the same items as this set, in any order.
        /// </summary>
        public bool HasSameItems(IEnumerable<T> items) => new HashSet<T>(_items).SetEquals(items);

        void ICollection<T>.Add(T item) => Add(item);

        bool ICollection<T>.IsReadOnly => false;

        void ICollection<T>.CopyTo(T[] array, int index) => _items.CopyTo(array, index);

        private void Emit(NotifyCollectionChangedAction action, int index, T item, T oldItem)
        {
            _changes.OnNext(new ListChange<T>(action, this, index, -1, item, oldItem));
        }
    }
}
