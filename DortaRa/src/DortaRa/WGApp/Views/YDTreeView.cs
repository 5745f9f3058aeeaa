/*
 * A TreeView whose selection belongs to a TreeViewModel. Node containers only mirror
 * vm.Selections, and a user's choice is passed to the view model instead of being kept by WPF.
 * While loaded, the tree listens to Selections; each emission schedules a single dispatcher pass
 * that marks the containers of the selected nodes. Containers prepared later by virtualization
 * read their state from Selections. The _isUpdatingSelections flag marks selection changes made by
 * this code, so they are not reported back as user choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    public class YDTreeView : System.Windows.Controls.TreeView
    {
        private IDisposable _selectionSub;
        private bool _isUpdatingSelections;
        private DispatcherOperation _syncScheduled = null;
        private Action _syncCb = null;

        public YDTreeView()
        {
            // Recycling virtualization with a cache of one item on each side means containers are
            // reused, so each must take its selection state again when prepared.
            SetValue(VirtualizingPanel.IsVirtualizingProperty, BoxPool.True);
            SetValue(VirtualizingPanel.VirtualizationModeProperty, BoxPool.Get(VirtualizationMode.Recycling));
            SetValue(VirtualizingPanel.CacheLengthProperty, new VirtualizationCacheLength(1.0));
            SetValue(VirtualizingPanel.CacheLengthUnitProperty, BoxPool.Get(VirtualizationCacheLengthUnit.Item));

            // The subscription exists only between Loaded and Unloaded and is made again on each
            // load.
            Loaded += (sender, args) =>
            {
                if (_selectionSub == null)
                {
                    _subscribeToSelection();
                }
            };
            Unloaded += (sender, args) =>
            {
                _selectionSub?.Dispose();
                _selectionSub = null;
            };
        }



        protected override DependencyObject GetContainerForItemOverride()
        {
            // Nested levels also use TreeViewItem2, so every level reads its selection state from
            // the view model.
            return new TreeViewItem2();
        }


        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // The tree takes keyboard focus on a click before normal handling runs.
            if (Focusable)
                Focus();
            base.OnMouseDown(e);
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            _selectionSub?.Dispose();
            _selectionSub = null;
            // A new source brings a new Selections stream. While unloaded, the Loaded handler
            // subscribes later instead.
            if (IsLoaded)
            {
                _subscribeToSelection();
            }
        }

        private void _subscribeToSelection()
        {
            _selectionSub?.Dispose();
            _selectionSub = null;
            var source = (TreeViewModel)ItemsSource;
            // A null source or null Selections leaves _selectionSub null, which also makes any
            // pending sync do nothing.
            _selectionSub = source?.Selections?.Subscribe( _ => _scheduleSync());
        }


        private void _scheduleSync()
        {
            // Merges bursts of emissions. Several emissions before the dispatcher runs lead to a
            // single sync at Loaded priority, after pending layout and render work.
            if(_syncScheduled != null) return;

            // The delegate is cached so that scheduling does not create a new one each time.
            _syncCb ??= _syncSelections;
            _syncScheduled = Dispatcher.BeginInvoke(_syncCb, DispatcherPriority.Loaded);
        }

        private void _syncSelections()
        {
            _syncScheduled?.Abort();
            _syncScheduled = null;
            // Does nothing if the tree was unloaded, or its source replaced, after the sync was
            // scheduled.
            if(_selectionSub == null) return;

            var vm = (TreeViewModel)ItemsSource;
            // The flag stops each IsSelected set below from coming back through
            // OnSelectedItemChanged as a user choice.
            _isUpdatingSelections = true;
            foreach (var sel in vm.Selections)
            {
                TreeViewHelper.Locate(this, sel, true, false)?.Let(i=>i.IsSelected = true);
            }
            _isUpdatingSelections = false;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            var vm = (TreeViewModel)ItemsSource;
            // Skipped when a sync is already setting selection. Otherwise the container's state is
            // copied from Selections with the flag raised.
            if(vm != null && !_isUpdatingSelections)
            {
                _isUpdatingSelections = true;
                ((TreeViewItem)element).IsSelected = vm.Selections.Contains(TreeNodeViewModel.Find(vm, item));
                _isUpdatingSelections = false;
            }
            base.PrepareContainerForItemOverride(element, item);
        }

        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);

            if(_isUpdatingSelections)
                return;

            // A null new value, as raised after the deselect below, is ignored.
            if(e.NewValue == null)
                return;

            var vm = (TreeViewModel) ItemsSource;
            var loc = TreeNodeViewModel.Find(vm, e.NewValue);
            // Example: the user clicks node B. WPF selects B's container, this line clears it
            // again, the view model receives B through OnUserSelect, and the scheduled sync then
            // marks whatever Selections holds.
            TreeViewHelper.Locate(this, loc, true, false)?.Let(it =>  it.IsSelected = false);
            vm.OnUserSelect(loc);
            _scheduleSync();
        }

        class TreeViewItem2 : TreeViewItem
        {
            protected override DependencyObject GetContainerForItemOverride()
            {
                return new TreeViewItem2();
            }

            protected override void ClearContainerForItemOverride(DependencyObject element, object item)
            {
                base.ClearContainerForItemOverride(element, item);
            }

            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                // Child containers look up the view model through the owning tree and copy their
                // state from its Selections.
                var vm = (TreeViewModel) ParentTreeView.ItemsSource;
                var loc = TreeNodeViewModel.Find(vm, item);
                ((TreeViewItem)element).IsSelected = vm.Selections.Contains(loc);
            }
            internal TreeView  ParentTreeView
            {
                get
                {
                    // Climbs through the enclosing ItemsControls to the first TreeView, or returns
                    // null when there is none.
                    for (var parent = ParentItemsControl; parent != null; parent = ItemsControlFromItemContainer(parent))
                    {
                        if (parent is TreeView)
                            return (TreeView) parent;
                    }

                    return null;
                }
            }
            internal ItemsControl ParentItemsControl => ItemsControlFromItemContainer(this);
        }

    }


}
