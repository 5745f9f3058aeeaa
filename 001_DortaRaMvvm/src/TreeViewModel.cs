using System;
using System.Collections.Generic;
using System.Linq;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.Mvvm
{
    public class TreeViewModel : TreeNodeViewModel
    {
        public RxSet<SmallStack<int>> Selections { get; } = new RxSet<SmallStack<int>>();

        public T LocateSelection<T>(int index = 0) => this.Locate<T>(Selections[index]);

        public T Locate<T>(SmallStack<int> path) => (T)Locate(path);

        public object LocateSelection(int index = 0) => Locate(Selections[index]);

        /// <summary>
        /// Walks path from this node; only the last index may land on a non-node item, and an
        /// out-of-range index throws from the children list.
        /// </summary>
        public object Locate(SmallStack<int> path)
        {
            TreeNodeViewModel curNode = this;

            for (int i = 0; i < path.Count; i++)
            {
                var idx = path[i];
                var it = curNode.Children[idx];
                if(it is TreeNodeViewModel node) curNode = node;
                else if (i == path.Count - 1) return it;
                else throw new Exception($"item at index [{path.Slice(0, i+1)}] is not a {nameof(TreeNodeViewModel)} during locating path [{path}]");
            }

            return curNode;
        }

        public virtual void OnUserSelect(List<SmallStack<int>> paths)
        {
            //发现已经都选中了，不处理
            foreach (var path in paths) if (!Selections.Contains(path))
            {
                Selections.ReplaceAll(paths);
                return;
            }
        }

        public void OnUserSelect(SmallStack<int> index)
        {
            using var list = ListPool<SmallStack<int>>.Shared.Rent(1);
            list.Add(index);

            OnUserSelect(list.List);
        }

        /// <summary>
        /// Called after the item at path is gone, so path's parent already holds the shrunk child
        /// list.
        /// </summary>
        protected void UpdateSelectionsForRemoval(SmallStack<int> path)
        {
            if (Selections.Count <= 0) return;

            bool replace = false;

            using var newSelections = ListPool<SmallStack<int>>.Shared.Rent(Selections.Count);

            foreach (var sel in Selections)
            {
                //当前cn之前的path不受影响
                if (!sel.GtE(path))
                {
                    newSelections.Add(sel);
                    continue;
                }

                //删除整个已选中的hierarchy
                if (sel.StartsWith(path))
                {
                    replace = true;
                    var del = path.Pop();
                    // For path [2,3] the parent is at [2]; with 3 children left the new selection
                    // is [2,2], with none left nothing is selected.
                    var parent = Locate<TreeNodeViewModel>(del);
                    var cn = parent.Children.Count;
                    if (cn > 0) //如果还有东西，则选中删除前已选中的
                    {
                        newSelections.Add(del.Push(Math.Max(0, path[^1] - (cn <= path[^1] ? 1 : 0))));  //选中 删除前的同级 上一个
                    }
                    continue;
                }

                //的父级已选中 , 删除的也是当前选中项
                if(sel.StartsWith(path.Pop()))
                {
                    // A later sibling or its descendant moves up one slot at the removed level.
                    var new2 = sel.Slice(0, path.Count - 1).Push(Math.Max(0, sel[^1] - 1));
                    if (sel.Count > path.Count) new2 = new2.Push(sel.Slice(path.Count, sel.Count - path.Count + 1));
                    newSelections.Add(new2);
                    continue;
                }
                //同级之后的
                else
                {
                    newSelections.Add(sel);
                }
            }

            // replace forces a change event even when the rebuilt set matches the old one.
            if(replace || !Selections.HasSameItems(newSelections.List))
                Selections.ReplaceAll(newSelections.List);

        }

        protected override void RcDidClear()
        {
            base.RcDidClear();
            Selections.OnCompleted();
        }
    }
}
