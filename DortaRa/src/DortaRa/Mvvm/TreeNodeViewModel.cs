/*
 * View models for a tree: a node may own a reactive list of children and exposes it as an
 * enumeration and as collection-change events, while TreeViewModel adds a reactive set of
 * selections stored as index paths. Find builds such a path for an object by recursive search,
 * Locate walks a path back down through Children, and UpdateSelectionsForRemoval rewrites selected
 * paths after an item is removed. The binding attribute classes turn a member name into an element
 * property path and a view model path prefixed with "Vm.".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    public class TreeNodeViewModel : RcViewModel, IEnumerable<object>, INotifyCollectionChanged
    {
        /// <summary>
        /// The base node supplies no view model per column; HeaderTreeNodeViewModel returns itself.
        /// </summary>
        public virtual object GetVm(string col) => null;
        public RxList<object> Children { get; protected set; } 
        public virtual bool IsExpanded { get; set; } 
        

        public TreeNodeViewModel() : this(true)
        {
        }

        public TreeNodeViewModel(bool hasChildren)
        {
            // With hasChildren false, Children stays null: enumeration is empty, Find does not
            // descend and CollectionChanged subscriptions are dropped.
            if (hasChildren)
                Children = new RxList<object>();
        }

        protected override void RcDidClear()
        {
            // The base clear runs first, then the child list is completed.
            base.RcDidClear();
            Children?.OnCompleted();
        }

        public IEnumerator<object> GetEnumerator()
        {
            var enumerator = Children?.GetEnumerator();
            // No child list yields an empty enumerator instead of null.
            if (enumerator == null)
                return Enumerable.Empty<object>().GetEnumerator();

            return enumerator.Value;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Indices are pushed as the recursion unwinds, deepest first; Reverse puts the root-level
        /// index at position 0 as Locate reads it, e.g. a match at child 0 of the root's child 1
        /// pushes 0 then 1 and becomes [1, 0]; with no match the default stack is reversed.
        /// </summary>
        public static SmallStack<int> Find(TreeNodeViewModel model, object obj)
        {
            var index = default(SmallStack<int>);
            Find(model, obj, ref index);
            return index.Reverse();
        }

        private static bool Find(TreeNodeViewModel model, object obj, ref SmallStack<int> index)
        {
            if (ReferenceEquals(model, obj))
                return true;

            // A null Children makes the lifted comparison false, so the loop is skipped.
            for (int i = 0; i < model.Children?.Count; i++)
            {
                var child = model.Children[i];
                // A direct child match is checked before searching inside that child.
                if (ReferenceEquals(obj, child) || (child is TreeNodeViewModel node && Find(node, obj, ref index)))
                {
                    index = index.Push(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handlers attach to the list present at subscription time; without a list they are
        /// discarded, and a later replacement of Children leaves them on the old list.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                if (Children != null)
                    Children.CollectionChanged += value;
            }
            remove
            {
                if (Children != null)
                    Children.CollectionChanged -= value;
            }
        }
    }

    public class HeaderTreeNodeViewModel : TreeNodeViewModel
    {
        public override object GetVm(string col) => this;
    }



    public class TreeViewModel : TreeNodeViewModel
    {
        public RxSet<SmallStack<int>> Selections { get; } = new RxSet<SmallStack<int>>();

        /// <summary>
        /// Picks a selection by its position in the set.
        /// </summary>
        public T LocateSelection<T>(int index = 0) => Locate<T>(Selections[index]);

        public T Locate<T>(SmallStack<int> path) => (T) Locate(path);

        public object LocateSelection(int index = 0) => Locate(Selections[index]);

        /// <summary>
        /// Every step but the last must reach a TreeNodeViewModel, or an exception names the
        /// failing prefix; a non-node item is allowed only as the final target, and an empty path
        /// returns this tree.
        /// </summary>
        public object Locate(SmallStack<int> path)
        {
            object last = this;
            for (int i = 0; i < path.Count; i++)
            {
                var ix = path[i];
                var child = ((TreeNodeViewModel)last).Children[ix];
                if (child is TreeNodeViewModel)
                    last = child;
                else
                {
                    if (i == path.Count - 1)
                        return child;
                    else
                        throw new Exception($"item at index [{path.Slice(0, i + 1)}] is not a {nameof(TreeNodeViewModel)} " +
                                            $"during locating path [{path}]");
                }
            }

            return last;
        }

        /// <summary>
        /// The whole selection is replaced only when some given path is not yet selected, e.g.
        /// selecting [0] while {[0], [1]} is selected changes nothing; an empty list never changes
        /// it.
        /// </summary>
        public virtual void OnUserSelect(List<SmallStack<int>> paths)
        {
            foreach (var path in paths)
            {
                if (!Selections.Contains(path))
                {
                    Selections.ReplaceAll(paths);
                    break;
                }
            }
        }

        public void OnUserSelect(SmallStack<int> index)
        {
            // The pooled list returns to the pool when disposed at the end of the block.
            using (var paths = ListPool<SmallStack<int>>.Shared.Rent(1))
            {
                paths.Add(index);
                OnUserSelect(paths.List);
            }
        }


        /// <summary>
        /// Rebuilds the selections after the item at path is removed; paths for which GtE against
        /// path is false are kept as they are.
        /// </summary>
        protected void UpdateSelectionsForRemoval(SmallStack<int> path)
        {
            if (Selections.Count <= 0)
                return;

            var changed = false;

            using (var newSelections = ListPool<SmallStack<int>>.Shared.Rent(Selections.Count))
            {
                foreach (var el in Selections)
                {
                    if (el.GtE(path))
                    {
                        // The removed item or one of its descendants was selected: it is
                        // redirected to a sibling at the same depth, or dropped when the parent
                        // has no children.
                        if (el.StartsWith(path))
                        {
                            //removing the selected path
                            changed = true;
                            var parentPath = path.Pop();
                            var parent = Locate<TreeNodeViewModel>(parentPath);
                            var siblingsCnt = parent.Children.Count;

                            if (siblingsCnt > 0)
                            {
                                // For removed path [0,2]: if the parent now has 2 children, 2 <= 2
                                // gives [0,1]; with 5 children it stays [0,2].
                                newSelections.Add(parentPath.Push(Math.Max(
                                    0, 
                                    path[^1] - (siblingsCnt <= path[^1] ? 1 : 0)
                                )));
                            }
                        }
                        else if (el.StartsWith(path.Pop()))
                        {
                            //after siblings removed
                            var newPath = el.Slice(0, path.Count - 1).Push(Math.Max(0, el[path.Count - 1] - 1));
                            if (el.Count > path.Count)
                                newPath = newPath.Push(el.Slice(path.Count, el.Count - path.Count));
                            newSelections.Add(newPath);
                        }
                        else
                        {
                            newSelections.Add(el);
                        }
                    }
                    else
                    {
                        newSelections.Add(el);
                    }
                }

                // A redirected selection always forces a replace; otherwise the set is replaced
                // only when its contents differ.
                if (changed || !Selections.HasSameItems(newSelections.List))
                {
                    Selections.ReplaceAll(newSelections.List);
                }
            }
        }
	
        protected override void RcDidClear()
        {
            base.RcDidClear();
            // Completes the selection set after the base clear.
            Selections.OnCompleted();
        }

    }


    public class VmBindIts : BindIts
    {
        public VmBindIts(string set, string get = null, string id = null) : base(set, get, id)
        {
        }

        /// <summary>
        /// With Set "Text" and it "Label" this yields ("Label.Text", "Vm.Label"); an empty it
        /// yields ("Text", "Vm.Label") only when Get is "Label".
        /// </summary>
        protected override (string elProp, string vmProp) OnGetProps(string it) => (string.IsNullOrEmpty(it) ? Set : it + "." + Set,  "Vm." + (Get ?? it));
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public class VmBindIt : VmBindIts
    {
        public VmBindIt(string get = null, string id = null) : base(null, get, id)
        {
        }

        /// <summary>
        /// The element property is the member name itself, e.g. "Label" maps to ("Label",
        /// "Vm.Label").
        /// </summary>
        protected override (string elProp, string vmProp) OnGetProps(string it) => (elProp: it, vmProp: "Vm." + (Get ?? it));
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public class VmBindItsVm : VmBindIts
    {
        public VmBindItsVm(string get = null, string id = null) : base("Vm", get, id)
        {
        }

        /// <summary>
        /// Binds the member's own Vm, e.g. "Label" maps to ("Label.Vm", "Vm.Label").
        /// </summary>
        protected override (string elProp, string vmProp) OnGetProps(string it) => (elProp: it + ".Vm", vmProp: "Vm." + (Get ?? it));
    }
}
