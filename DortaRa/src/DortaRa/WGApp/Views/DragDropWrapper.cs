/*
 * Adds drag-and-drop handling to a TreeView. On every DragOver it asks ValidateDrop handlers for
 * an effect, which is a kind plus an index path, and shows a clue for it: a 2-pixel blue bar in an
 * adorner for Insert, or a CornflowerBlue background for Assign. A one-second timer restarts
 * whenever the cursor moves, so it fires only after the cursor rests; then it raises StayOverItem
 * or toggles the item's expansion. Drop passes the effect last computed during DragOver to Drop
 * subscribers and clears the clues.
 */
using Microsoft.Xaml.Behaviors;
using Microsoft.Xaml.Behaviors.Layout;
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Automation;

using DortaRa.StdEx;
using DortaRa.Mvvm;
using DortaRa.I18N;

namespace DortaRa.WGApp.Views
{
    public class DragDropDto
    {
        public readonly object Data;
        public DragDropDto(object data)
        {
            Data = data;
        }
    }
    

    /// <summary>
    /// The container does not arrange its child, so the bar's position comes only from the direct
    /// Child.Arrange calls in OnDragOver and clearClues. Hit testing is off so the bar does not
    /// take drag events away from the tree.
    /// </summary>
    public class ManualArrangedAdornerContainer : AdornerContainer
    {
        public ManualArrangedAdornerContainer(UIElement adornedElement) : base(adornedElement) { IsHitTestVisible = false; }
        protected override Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }
    }

    public class TreeViewDragDropBehavior : Behavior<TreeView>
    {
        ManualArrangedAdornerContainer _adorner;

        /// <summary>
        /// The item that is highlighted or under the cursor; the expand timer acts on it and
        /// clearClues resets its background.
        /// </summary>
        TreeViewItem? _targetItem;

        (DragOverTreeViewItemEffect, SmallStack<int>) _lastEffect;

        /// <summary>
        /// Invoking a multicast delegate returns the last handler's result, so with several
        /// subscribers only one effect is used.
        /// </summary>
        public event DragOverTreeViewItemHandler ValidateDrop;
        /// <summary>
        /// Receives the effect saved at the last DragOver, not one recomputed at drop time.
        /// </summary>
        public event Action<DragEventArgs, (DragOverTreeViewItemEffect, SmallStack<int>)> Drop;
        public event EventHandler<TreeViewItem> StayOverItem;

        public TreeViewDragDropBehavior()
        {
            // The tick stops the timer first, so each rest of the cursor triggers one action;
            // without StayOverItem subscribers, expansion is toggled only when the item's
            // PART_Header element is Visible.
            _expandTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(1000) };
            _expandTimer.Tick += (sender, args) =>
            {
                _expandTimer.Stop();
                if (_targetItem != null)
                {
                    if (StayOverItem != null) StayOverItem(this, _targetItem);
                    else if (TreeViewHelper.PART_Header<UIElement>(_targetItem).Visibility == Visibility.Visible)
                        _targetItem.IsExpanded = !_targetItem.IsExpanded;
                }
            };
        }
        private TreeView treeView => AssociatedObject;

        /// <summary>
        /// An exception from a drag handler is written to standard error and swallowed, so the drag
        /// operation continues.
        /// </summary>
        private static DragEventHandler catched(DragEventHandler h) => (o, e) =>
        {
            try { h(o, e); }
            catch (Exception ex) { Console.Error.WriteLine("Exception during DragDrop: " + ex); }
        };
        /// <summary>
        /// The wrapped delegates are kept so OnDetaching can remove the same instances; ??= reuses
        /// them when the behavior is attached again.
        /// </summary>
        private DragEventHandler? _onDragEnter;
        private DragEventHandler? _onDragOver;
        private DragEventHandler? _onDragLeave;
        private DragEventHandler? _onDrop;

        protected override void OnAttached()
        {
            treeView.DragEnter += _onDragEnter ??= catched(OnDragEnter);
            treeView.DragOver += _onDragOver ??= catched(OnDragOver);
            treeView.DragLeave += _onDragLeave ??= catched(OnDragLeave);
            treeView.Drop += _onDrop ??= catched(OnDrop);

            if (_adorner == null)
            {
                _adorner = new ManualArrangedAdornerContainer(treeView) { Child = new Rectangle { Fill = Brushes.Blue } };
            }


        }
        protected override void OnDetaching()
        {
            treeView.DragEnter -= _onDragEnter;
            treeView.DragOver -= _onDragOver;
            treeView.DragLeave -= _onDragLeave;
            treeView.Drop -= _onDrop;

            _expandTimer.Stop();

            clearClues(_targetItem);

            AdornerLayer.GetAdornerLayer(treeView)?.Remove(_adorner);
        }

        private Point _lastCursorPos;
        private DispatcherTimer _expandTimer;
        /// <summary>
        /// Set on DragEnter and cleared on DragLeave; the deferred callback in OnDragLeave reads it
        /// to tell a real leave from a leave followed by another DragEnter.
        /// </summary>
        private bool _isDragging = false;

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            _isDragging = true;

            if (_adorner == null)
            {
                _adorner = new ManualArrangedAdornerContainer(treeView) { Child = new Rectangle { Fill = Brushes.Blue } };
            }

            // The parent check keeps repeated DragEnter events from adding the adorner to the
            // layer twice.
            if (VisualTreeHelper.GetParent(_adorner) == null)
            {
                AdornerLayer.GetAdornerLayer(treeView).Add(_adorner);
            }

        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            var pos = e.GetPosition(treeView);

            // Restarting only on an actual move lets DragOver events at a still cursor count
            // toward the one-second rest.
            if (_lastCursorPos != pos)
            {
                _expandTimer.Stop();
                _expandTimer.Start();
                _lastCursorPos = pos;
            }

            var effect = OnGetEffect(e);

            // A new kind or path first removes the old clue, so the previous highlight or bar does
            // not stay on screen.
            if((_lastEffect.Item1, _lastEffect.Item2) != (effect.Item1, effect.Item2))
            {
                clearClues(_targetItem);
                _lastEffect = effect;
            }

            if (effect.Item1 == DragOverTreeViewItemEffect.Insert)
            {
                _targetItem = ElementExt.FindAncestor<TreeViewItem>((UIElement)e.OriginalSource, false);

                // The parent comes from Locate on effect.Item2.Pop() and falls back to the
                // TreeView itself; idx, the path's last entry, is the insert position within that
                // parent.
                ItemsControl? parent = ((ItemsControl?)TreeViewHelper.Locate(treeView, effect.Item2.Pop(), true, false) ?? treeView);

                int count = parent?.ItemContainerGenerator.Items.Count ?? 0;
                var idx = effect.Item2[^1];



                var r = new Rect(0, 0, (_targetItem ?? parent!).ActualWidth, 2);
                // An empty parent puts the marker at the parent's own origin. At tree root it
                // stays at (0,0). Over no item, the marker takes the parent's width.
                if (count == 0)
                {
                    if (parent != treeView)
                    {
                        r.Location = parent.TranslatePoint(new Point(), treeView);
                    }
                }
                else
                {
                    // idx is clamped so an existing container is picked, and past the end the bar
                    // moves below the last item: with 3 children, idx 1 puts it at the top of
                    // child 1, and idx 3 at the bottom of child 2.
                    var item = (TreeViewItem)parent!.ItemContainerGenerator.ContainerFromIndex(Math.Clamp(idx, 0, count - 1));
                    r.Location = item.TranslatePoint(new Point(), treeView);

                    if (idx >= count/*last item*/)
                    {
                        r.Y += item.ActualHeight;
                    }
                }

                _adorner.Child.Arrange(r);
            }

            else if (effect.Item1 == DragOverTreeViewItemEffect.Assign)
            {
                // Assign highlights the located item and clears the background of a previous,
                // different target.
                var item = TreeViewHelper.Locate(treeView, effect.Item2, true, false);
                item?.SetValue(TreeViewItem.BackgroundProperty, Brushes.CornflowerBlue);
                if(item != _targetItem)
                {
                    _targetItem?.ClearValue(Control.BackgroundProperty);
                    _targetItem = item;
                }
                
            }

            else
            {
                clearClues(_targetItem);
                // Other effects show no clue but still track the item under the cursor, so the
                // expand timer has a target.
                _targetItem = ElementExt.FindAncestor<TreeViewItem>((UIElement)e.OriginalSource, false);
            }


            int scrollSpeed = 1, scrollThreshold = 32;


            var padding = treeView.Padding;
            // Inside a 32-pixel band past the padding, speed is the cursor's depth into the band,
            // negative at the top: with zero padding, Y = 10 gives -22, and on a 300-high tree Y =
            // 290 gives +22 pixels per DragOver.
            if (pos.Y < (padding.Top + scrollThreshold)) scrollSpeed *= -(int)(scrollThreshold - (pos.Y - padding.Top));
            else if (pos.Y > (treeView.ActualHeight - padding.Bottom - scrollThreshold)) scrollSpeed *= (int)(scrollThreshold - (treeView.ActualHeight - padding.Bottom - pos.Y));
            else scrollSpeed = 0;

            if (scrollSpeed != 0)
            {
                // The ScrollViewer is searched from the element under the cursor, not from the
                // TreeView.
                var sv = ElementExt.FindAncestor<ScrollViewer>((UIElement)e.OriginalSource, false);
                sv?.ScrollToVerticalOffset(sv.VerticalOffset + scrollSpeed);
            }
        }

        private (DragOverTreeViewItemEffect, SmallStack<int>) OnGetEffect(DragEventArgs e)
        {
            var item = ElementExt.FindAncestor<TreeViewItem>((UIElement)e.OriginalSource, true, null);

            var indexPath = item.FindIndexPath();

            if (ValidateDrop != null) return ValidateDrop(e, item, indexPath)!;

            return default;
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            _isDragging = false;
            _expandTimer.Stop();

            _lastCursorPos = new();

            var old = _targetItem;
            // Cleanup is deferred so a DragEnter dispatched in the meantime can set _isDragging
            // again; in that case only a different, stale old target is cleared, otherwise all
            // clues are.
            treeView.Dispatcher.BeginInvoke(() =>
            {
                if (old != _targetItem)
                {
                    clearClues(old);
                }

                if (!_isDragging)
                {
                    clearClues(_targetItem);
                }

            });
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // The effect is copied before the reset so Drop still receives it after the state is
            // cleared.
            var eff = _lastEffect;

            _expandTimer.Stop();
            _lastCursorPos = new();

            _lastEffect = default;

            clearClues(_targetItem);
            _targetItem = null;

            Drop?.Invoke(e, eff);

        }

        private void clearClues(TreeViewItem? item)
        {
            item?.ClearValue(Control.BackgroundProperty);
            // Arranging the bar to an empty rect hides it while it stays in the adorner layer.
            _adorner.Child.Arrange(default);
        }
    }
}
