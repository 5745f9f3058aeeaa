using System.Collections.Specialized;

namespace DortaRa.RxEx
{
    /// <summary>
    /// One change of an RxList or RxSet. List is the collection itself, as it is after the change.
    /// Add, Remove and Replace carry one item at Index; Move carries OldIndex and Index; Reset
    /// means the whole content may differ and carries no item.
    /// </summary>
    public class ListChange<T>
    {
        public NotifyCollectionChangedAction Action { get; }
        public int Index { get; }
        public int OldIndex { get; }
        public T Item { get; }
        public T OldItem { get; }
        public IReadOnlyList<T> List { get; }

        public ListChange(IReadOnlyList<T> list) : this(NotifyCollectionChangedAction.Reset, list, -1, -1, default(T), default(T))
        {
        }

        public ListChange(NotifyCollectionChangedAction action, IReadOnlyList<T> list, int index, int oldIndex, T item, T oldItem)
        {
            Action = action;
            List = list;
            Index = index;
            OldIndex = oldIndex;
            Item = item;
            OldItem = oldItem;
        }
    }
}
