using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using App;
using DortaRa.Mvvm;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;
using Microsoft.Xaml.Behaviors;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// The Gestures page: the target tree, the triggers and gestures of the selected target, and
    /// the detail of the selected gesture with its command editor.
    /// </summary>
    internal partial class GestureListPageView : VmUserControl<GestureListPageViewModel>
    {
        /// <summary>
        /// Raised by an item's hover view to remove the item it sits in.
        /// </summary>
        public static readonly RoutedCommand RemoveItemCommand = new RoutedCommand(nameof(RemoveItemCommand), typeof(GestureListPageView));

        public GestureListPageView()
        {
            InitializeComponent();
            cbCommandType.ItemsSource = CommandSelectorViewModel.CommandTypes;
            CommandBindings.Add(new CommandBinding(RemoveItemCommand, RemoveItem_OnExecuted));
            targetsDragDrop.ValidateDrop += Targets_OnValidateDrop;
            targetsDragDrop.Drop += Targets_OnDrop;
        }

        protected override void OnRefresh(Action<IDisposable> d)
        {
            d(Vm.Targets.Subscribe(t => targets.ItemsSource = t));
            // An added target, or one the list points at, is scrolled into view once its row exists.
            d(Vm.Targets.SelectManyNullSafe(t => t.ScrollToTarget.Merge(t.DidAddTarget))
                .Where(p => p.Count > 0)
                .Subscribe(p => Dispatcher.BeginInvoke(() => targets.Locate(p, true, true), DispatcherPriority.Loaded)));
            d(Vm.Triggers.Subscribe(t => triggers.DataContext = t));
            d(Vm.Intents.Subscribe(i => intents.DataContext = i));

            var detailBindings = new SerialDisposable();
            d(detailBindings);
            d(Vm.IntentDetail.Subscribe(detailVm => detailBindings.Disposable = bindDetail(detailVm)));
        }

        IDisposable bindDetail(IntentDetailViewModel? detailVm)
        {
            if (detailVm == null)
            {
                detail.Visibility = Visibility.Collapsed;
                commandEditor.DataContext = null;
                return Disposable.Empty;
            }

            detail.Visibility = Visibility.Visible;
            return new CompositeDisposable
            {
                detailVm.ExecuteOnRecognize.Subscribe(v => ckExecuteOnRecognize.IsChecked = v),
                detailVm.DontShowGestureName.Subscribe(v => ckDontShowGestureName.IsChecked = v),
                detailVm.SelectedCommandType.Subscribe(t => cbCommandType.SelectedValue = t),
                detailVm.SelectedCommand.Subscribe(cmd => commandEditor.DataContext = cmd),
            };
        }

        void CkExecuteOnRecognize_OnClick(object sender, RoutedEventArgs e)
        {
            Vm.IntentDetail.Value?.ExecuteOnRecognize.OnNext(ckExecuteOnRecognize.IsChecked == true);
        }

        void CkDontShowGestureName_OnClick(object sender, RoutedEventArgs e)
        {
            Vm.IntentDetail.Value?.DontShowGestureName.OnNext(ckDontShowGestureName.IsChecked == true);
        }

        void CbCommandType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbCommandType.SelectedValue is Type type)
                Vm?.IntentDetail.Value?.SelectedCommandType.OnNext(type);
        }

        /// <summary>
        /// Removes the row the hover view sits in, from the target tree or from the gesture list.
        /// </summary>
        void RemoveItem_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var item = (e.OriginalSource as UIElement)?.FindAncestor<TreeViewItem>();
            if (item == null)
                return;

            e.Handled = true;
            var path = item.FindIndexPath();
            if (item.FindAncestor<TreeView>() == targets)
                ((TargetListViewModel)targets.ItemsSource).UserRemove(path);
            else
                Vm.Intents.Value?.UserRemove(path[^1]);
        }

        /// <summary>
        /// A target row is dragged only by the drag part of its hover view, so other clicks keep
        /// selecting and renaming.
        /// </summary>
        void Targets_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!(e.OriginalSource is UIElement uiElement && uiElement.FindAncestor<ItemHoverView>() is { } hover
                  && (hover.Drag == uiElement || hover.Drag.IsAncestorOf(uiElement))))
                return;

            var itemElem = uiElement.FindAncestor<TreeViewItem>();
            if (itemElem?.DataContext is not BaseTargetItemViewModel { CanDrag: true } data)
                return;

            e.Handled = true;
            var header = itemElem.PART_Header<FrameworkElement>()!;
            DragDropWithThumbnail.DoDragDrop(header, new DragDropDto(data), DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move);
        }

        /// <summary>
        /// A gesture dropped on a target is copied to it; an app or special target dropped on a
        /// group joins the group; a target dropped between targets of its own list moves there.
        /// </summary>
        (DragOverTreeViewItemEffect, SmallStack<int>) Targets_OnValidateDrop(DragEventArgs e, TreeViewItem dest, SmallStack<int> path)
        {
            var dto = e.Data.GetDataPolymorphic<DragDropDto>();
            if (dto == null || dest == null || dest.DataContext == dto.Data)
                return default;

            var list = (TargetListViewModel)targets.ItemsSource;
            var destData = dest.DataContext;

            if (dto.Data is GestureIntent)
                return destData is BaseTargetItemViewModel { IsLink: false } ? (DragOverTreeViewItemEffect.Assign, path) : default;

            if (dto.Data is not BaseTargetItemViewModel src)
                return default;

            var srcPath = TreeNodeViewModel.Find(list, src);
            if (destData is TargetItemGroupViewModel && src.Target is AppTarget or SpecialTarget)
                return (DragOverTreeViewItemEffect.Assign, path);

            if (destData is BaseTargetItemViewModel && path.Count == srcPath.Count && path.Pop() == srcPath.Pop())
            {
                var header = dest.PART_Header<FrameworkElement>()!;
                // The lower half of a row inserts after it.
                if (e.GetPosition(header).Y > header.ActualHeight / 2) { path = path.Pop().Push(path[^1] + 1); }
                return (DragOverTreeViewItemEffect.Insert, path);
            }

            return default;
        }

        void Targets_OnDrop(DragEventArgs e, (DragOverTreeViewItemEffect effect, SmallStack<int> path) effect)
        {
            var (verb, path) = effect;
            var dto = e.Data.GetDataPolymorphic<DragDropDto>();
            if (verb == DragOverTreeViewItemEffect.None || dto == null)
                return;

            var list = (TargetListViewModel)targets.ItemsSource;
            if (dto.Data is GestureIntent intent)
            {
                list.UserCloneIntent(path, intent);
            }
            else if (dto.Data is BaseTargetItemViewModel src)
            {
                var srcPath = TreeNodeViewModel.Find(list, src);
                if (verb == DragOverTreeViewItemEffect.Assign)
                {
                    list.UserAddTargetToGroup(path, srcPath);
                }
                else
                {
                    var to = path[^1];
                    // The source leaves its place first, so a later slot moves up by one.
                    if (to > srcPath[^1]) to--;
                    list.UserReorder(srcPath, to);
                }
            }
        }

        /// <summary>
        /// The text box of an editable label takes focus from the label, or from a click on the
        /// label of a selected row.
        /// </summary>
        void EditableLabel_OnLoaded(object sender, RoutedEventArgs e)
        {
            var label = (Label)sender;
            if (label.Template.FindName("PART_Edit", label) is not UIElement edit)
                return;
            var behaviors = Interaction.GetBehaviors(edit);
            if (behaviors.Count == 0)
                behaviors.Add(new ForwardFocusBehavior { Source = label });
        }
    }
}
