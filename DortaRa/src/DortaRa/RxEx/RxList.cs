/*
 * Keeps the items in a private List<T> and, for every change, updates that list first and then
 * calls Emit or EmitReset, which push a ListChange to the subject and then raise
 * CollectionChanged, so every listener sees the list as it is after the change. The public edit
 * methods, the explicit IList members and Perform all go through Insert, RemoveAt, Replace, Move
 * or EmitReset, so no path changes items without a notice. Perform lets one list mirror another
 * list's changes. After OnCompleted, later subscribers get no snapshot.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Reactive.Subjects;

namespace DortaRa.RxEx
{
    /// <summary>
    /// A list that reports each change as a ListChange to its subscribers and as a
    /// CollectionChanged event. Subscribe first delivers a Reset holding the current content.
    /// Changes of several items at once (AddRange, Clear, Reset) are reported as one Reset.
    /// </summary>
    public class RxList<T> : IReadOnlyList<T>, IList, IObservable<ListChange<T>>, INotifyCollectionChanged, IComplete
    {
        private readonly List<T> _items = new List<T>();
        private readonly Subject<ListChange<T>> _changes = new Subject<ListChange<T>>();
        private bool _completed;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        /// <summary>
        /// This list seen only as an enumerable, so LINQ applies rather than Rx.
        /// </summary>
        public IEnumerable<T> E => this;

        /// <summary>
        /// This list seen only as an observable, so Rx applies rather than LINQ.
        /// </summary>
        public IObservable<ListChange<T>> O => this;

        public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public IDisposable Subscribe(IObserver<ListChange<T>> observer)
        {
            // The observer is added before the snapshot is sent, so a change it makes while
            // handling that Reset reaches it as well.
            var subscription = _changes.Subscribe(observer);
            if (!_completed)
                observer.OnNext(new ListChange<T>(this));
            return subscription;
        }

        public void OnCompleted()
        {
            // The flag is set before the subject completes, so a Subscribe made from inside a
            // completion handler sends no snapshot.
            _completed = true;
            _changes.OnCompleted();
        }

        /// <summary>
        /// Adding means inserting at the old Count; with 3 items the Add change carries index 3.
        /// </summary>
        public void Add(T item) => Insert(_items.Count, item);

        public T Added(T item)
        {
            Add(item);
            return item;
        }

        public void Insert(int index, T item)
        {
            _items.Insert(index, item);
            // The notice comes after the insert, so change.List already holds the item.
            Emit(NotifyCollectionChangedAction.Add, index, -1, item, default(T));
        }

        public void AddRange(IEnumerable<T> items)
        {
            // A Reset is sent even when items is empty.
            _items.AddRange(items);
            EmitReset();
        }

        public bool Remove(T item)
        {
            // Only the first equal item is removed.
            int index = _items.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            // The removed item is read first so the Remove change can carry it as OldItem; Item
            // stays default.
            var old = _items[index];
            _items.RemoveAt(index);
            Emit(NotifyCollectionChangedAction.Remove, index, -1, default(T), old);
        }

        /// <summary>
        /// Removes and returns the last item.
        /// </summary>
        public T Pop()
        {
            // On an empty list the index is -1, and the indexer throws before anything changes or
            // is reported.
            int index = _items.Count - 1;
            var last = _items[index];
            RemoveAt(index);
            return last;
        }

        public void Clear()
        {
            _items.Clear();
            EmitReset();
        }

        /// <summary>
        /// Takes the item out at from, then puts it in at to, as ObservableCollection.Move does.
        /// </summary>
        public void Move(int from, int to)
        {
            // The target index counts after the removal: in [a,b,c], Move(0,2) gives [b,c], then
            // [b,c,a]; the change carries Index 2 and OldIndex 0.
            var item = _items[from];
            _items.RemoveAt(from);
            _items.Insert(to, item);
            Emit(NotifyCollectionChangedAction.Move, to, from, item, item);
        }

        /// <summary>
        /// Unlike the RxSet indexer, this reports a Replace even when the new item equals the old
        /// one.
        /// </summary>
        private void Replace(int index, T item)
        {
            var old = _items[index];
            _items[index] = item;
            Emit(NotifyCollectionChangedAction.Replace, index, -1, item, old);
        }

        public bool Contains(T item) => _items.Contains(item);

        public int IndexOf(T item) => _items.IndexOf(item);

        public int FindIndex(Predicate<T> match) => _items.FindIndex(match);

        public T Find(Predicate<T> match) => _items.Find(match);

        /// <summary>
        /// Lets edit change the backing list freely, then reports one Reset, even when edit
        /// changed nothing.
        /// </summary>
        public void Reset(Action<List<T>> edit)
        {
            edit(_items);
            EmitReset();
        }

        /// <summary>
        /// Applies a change of another list or set to this one, each item passed through map, so
        /// this list mirrors the source.
        /// </summary>
        public void Perform<TSrc>(ListChange<TSrc> change, Func<TSrc, T> map)
        {
            // Indexes are used as given, so this list must already match the source item for item;
            // a Remove ignores change.Item.
            switch (change.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    Insert(change.Index, map(change.Item));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveAt(change.Index);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    Replace(change.Index, map(change.Item));
                    break;
                case NotifyCollectionChangedAction.Move:
                    // The source's Move gives OldIndex as from and Index as to, so passing them
                    // back in that order lands the item in the same place.
                    Move(change.OldIndex, change.Index);
                    break;
                default:
                    // Any other action, Reset included, rebuilds from change.List and calls map
                    // again for every source item.
                    Reset(items =>
                    {
                        items.Clear();
                        foreach (var src in change.List)
                            items.Add(map(src));
                    });
                    break;
            }
        }

        private void EmitReset()
        {
            _changes.OnNext(new ListChange<T>(this));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void Emit(NotifyCollectionChangedAction action, int index, int oldIndex, T item, T oldItem)
        {
            // Subject observers are always told first; the event then follows only when it has
            // handlers.
            _changes.OnNext(new ListChange<T>(action, this, index, oldIndex, item, oldItem));

            var handler = CollectionChanged;
            if (handler == null)
                return;
            // Reset never reaches Emit, so no case is needed for it.
            switch (action)
            {
                case NotifyCollectionChangedAction.Add:
                    handler(this, new NotifyCollectionChangedEventArgs(action, item, index));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    handler(this, new NotifyCollectionChangedEventArgs(action, oldItem, index));
                    break;
                case NotifyCollectionChangedAction.Replace:
                    handler(this, new NotifyCollectionChangedEventArgs(action, item, oldItem, index));
                    break;
                case NotifyCollectionChangedAction.Move:
                    handler(this, new NotifyCollectionChangedEventArgs(action, item, index, oldIndex));
                    break;
            }
        }

        object IList.this[int index]
        {
            get { return _items[index]; }
            // This setter goes through Replace so bound edits are reported; the cast throws when
            // value is not a T.
            set { Replace(index, (T)value); }
        }

        bool IList.IsReadOnly => false;

        bool IList.IsFixedSize => false;

        int IList.Add(object value)
        {
            Add((T)value);
            // Add appends, so the new item sits at Count - 1.
            return _items.Count - 1;
        }

        bool IList.Contains(object value) => ((IList)_items).Contains(value);

        int IList.IndexOf(object value) => ((IList)_items).IndexOf(value);

        void IList.Insert(int index, object value) => Insert(index, (T)value);

        void IList.Remove(object value)
        {
            // A value that is not in the list is ignored without any notice.
            int index = ((IList)_items).IndexOf(value);
            if (index >= 0)
                RemoveAt(index);
        }

        void ICollection.CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => ((ICollection)_items).SyncRoot;
    }
}
