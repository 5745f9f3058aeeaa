using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Runtime;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    /// <summary>
    /// Enumerates and raises collection events through Children; a node built without children
    /// behaves as an empty, silent collection.
    /// </summary>
    public class TreeNodeViewModel : RcViewModel, IEnumerable<object>, IEnumerable, INotifyCollectionChanged
    {
        public RxList<object> Children { get; protected set; }
        public virtual bool IsExpanded { get; set; }

        public virtual object GetVm(string col) => null;

        public TreeNodeViewModel() : this(true)
        {
        }

        public TreeNodeViewModel(bool hasChildren)
        {
            // Passing false leaves Children null, so every member here guards with a null check.
            if(hasChildren) Children = new RxList<object>();
        }

        protected override void RcDidClear()
        {
            base.RcDidClear();
            // Completes the children stream after base clearing so subscribers see completion
            // last.
            Children?.OnCompleted();
        }


        public IEnumerator<object> GetEnumerator() => (Children?.GetEnumerator() as IEnumerator<object>) ?? Enumerable.Empty<object>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();


        /// <summary>
        /// Returns the child-index path from model down to obj, root first; empty when obj is model
        /// or is not found.
        /// </summary>
        public static SmallStack<int> Find(TreeNodeViewModel model, object obj)
        {
            SmallStack<int> ret = default;
            Find(model, obj, ref ret);
            return ret.Reverse();
        }

        /// <summary>
        /// Indices are pushed while unwinding, deepest first, which is why the public overload
        /// reverses the result.
        /// </summary>
        static bool Find(TreeNodeViewModel model, object obj, ref SmallStack<int> index)
        {
            if (model == obj) return true;

			// A null Children makes the comparison false, so leaf nodes end the loop at once.
			for (int i = 0; i < model.Children?.Count; i++)
            {
                var it = model.Children[i];
                if (it == obj || (it is TreeNodeViewModel childModel && Find(childModel, obj, ref index)))
                {
                    index = index.Push(i);
                    return true;
                }
            }

            return false;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            // Handlers attached while Children is null are dropped, not deferred.
            add { if(Children != null) Children.CollectionChanged += value; }
            remove { if (Children != null) Children.CollectionChanged -= value; }
        }
    }
}
