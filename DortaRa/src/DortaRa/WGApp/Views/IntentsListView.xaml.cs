using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DortaRa.I18N;
using DortaRa.StdEx;
using DortaRa.WGCore;

namespace DortaRa.WGApp.Views
{
	/// <summary>
	/// Interaction logic for IntentsListView.xaml
	/// </summary>
	internal partial class IntentsListView : VmUserControl<IntentListViewModel>
	{
		public IntentsListView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Walks from the tree item to its header presenter, then to the VmFactoryView named fac in
		/// that template, then to the hosted IntentItemView, and focuses its name label. The casts
		/// assume exactly this template layout.
		/// </summary>
		void focusName(TreeViewItem item, bool fresh)
		{
			var part = TreeViewHelper.PART_Header<ContentPresenter>(item);
			var fac = (VmFactoryView)part.ContentTemplate.FindName("fac", part);
			var itemView = (IntentItemView)fac.Child;
			itemView.IsFresh = fresh;
			var lbName = (Label)itemView.FindName(nameof(itemView.lbName));
			lbName.Focus();
		}

		protected override void OnRefresh(Action<IDisposable> d)
		{
			d(Vm.Title.Subscribe(t =>
			{
				title.Text = LangDict.Shared.Get("GestureList", t.Ellipsised(16));
			}));

			d(Vm.DidAddIntent.Subscribe(i =>
			{
				var toChange = TreeViewHelper.Locate(intents, i);
				if (toChange == null) return;
				// Runs at Loaded priority so the new item's header template is generated before
				// focusName searches it.
				Dispatcher.BeginInvoke(() =>
				{
					focusName(toChange, true);
				}, DispatcherPriority.Loaded);
			}));

			// Both subscriptions below share this variable. It is non-null only while the
			// recording dialog is open, so gesture updates reach that window.
			AddGestureWindow win = null;
			d(Vm.RecordingGesture.Subscribe(gesture =>
			{
				if (win != null)
				{
					win.Gesture = gesture;
					// OK stays disabled until the recorded gesture is non-empty.
					win.btnOk.IsEnabled = gesture.Count > 0;
				}
			}));
			d(Vm.RecordingIntent.Subscribe(value =>
			{
				if (value.atChange != null)
				{
					win = new AddGestureWindow
					{
						Owner = Window.GetWindow(this),
					};
					win.btnOk.IsEnabled = false;
					win.Gesture = value.beforeChange?.Gesture;
					// While ShowDialog runs, the RecordingGesture subscription updates this
					// window. Checking the replace-similar box passes true to the confirm call.
					if (win.ShowDialog() == true)
					{
						Vm.UserConfirmAddOrEdit(win.checkReplaceSimilar.IsChecked == true);
					}
					else
					{
						Vm.UserCancelAdd();
					}
					// Cleared so that later gesture updates do not touch a closed dialog.
					win = null;
				}
			}));
		}

		private void Add_OnClick(object sender, RoutedEventArgs e)
		{
			Vm.OnUserAdd();
		}

		private void Intents_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if(e.LeftButton != MouseButtonState.Pressed) return;
			// A drag only starts from a press on or inside a DragHandle.
			if(!(e.OriginalSource is UIElement uiElement && uiElement.FindAncestor<DragHandle>(true) is { }))
				return;

			var itemElem = (e.OriginalSource as UIElement)?.FindAncestor<TreeViewItem>();
			if (itemElem == null)
				return;

			e.Handled = true;

			var header = (FrameworkElement)itemElem.Template.FindName("PART_Header", itemElem);

			// Collapsing the item and hiding its header leaves a gap while the thumbnail follows
			// the cursor.
			itemElem.SetValue(TreeViewItem.IsExpandedProperty, false);
			header.SetValue(VisibilityProperty, Visibility.Hidden);

			var data = itemElem.DataContext;

			// If the container is reloaded during the drag, this keeps the header hidden only
			// while it still shows the dragged item.
			RoutedEventHandler loaded = (o, args) =>
			{
				header.SetValue(VisibilityProperty, itemElem.DataContext == data ? Visibility.Hidden : Visibility.Visible);
			};
			itemElem.Loaded += loaded;
			
			// DoDragDrop blocks until the drop ends, so the lines after it run only once the drag
			// is finished.
			DragDropWithThumbnail.DoDragDrop(header, new DragDropDto(data), DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move);

			itemElem.Loaded -= loaded;

			header.SetValue(VisibilityProperty, Visibility.Visible);
		}

		(DragOverTreeViewItemEffect effect, SmallStack<int> path) Intents_OnValidateDrop(DragEventArgs e, TreeViewItem dest, SmallStack<int> path)
		{
			var dto = e.Data.GetDataPolymorphic<DragDropDto>();
			// Returns None when there is no drag data or target, or when the item is dropped onto
			// itself.
			if (dto == null || dest == null || dest.DataContext == dto.Data) 
				return default;

			var data = dto.Data;
			var destData = dest?.DataContext;

			var isIntent = data is GestureIntent;

			if (isIntent && destData is GestureIntent)
			{
				var header = TreeViewHelper.PART_Header<FrameworkElement>(dest);
				var p = e.GetPosition(header);
				// Dropping on the lower half of the header targets the slot after dest. For
				// example, path [3] becomes [4].
				if (p.Y > header.ActualHeight / 2) { path = path.Pop().Push(path[^1] + 1); }
				return (DragOverTreeViewItemEffect.Insert, path);
			}

			return default;
		}

		async void Intents_OnDrop(DragEventArgs e, (DragOverTreeViewItemEffect effect, SmallStack<int> path) effect)
		{
			(DragOverTreeViewItemEffect verb, var path) = effect;
			if (verb == DragOverTreeViewItemEffect.None) return;
			var dto = e.Data.GetDataPolymorphic<DragDropDto>();
			if (dto == null) return;

			var data = dto.Data;
			if (verb == DragOverTreeViewItemEffect.Insert)
			{
				var list = (IntentListViewModel)intents.ItemsSource;
				var from = list.Children.IndexOf(data);
				var to = path[^1];
				// Removing the item first shifts later indices down by one. For example, moving
				// from 1 to slot 4 becomes UserReorder(1, 3).
				if (to > from) to--;
				list.UserReorder(from, to);
			}
		}

		private void ClearSearch_MouseDown(object sender, MouseButtonEventArgs e)
		{
			txtSearch.Clear();
		}

		private void TxtSearch_OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				txtSearch.Clear();
				e.Handled = true;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.F2)
			{
				e.Handled = true;
				var sel = Vm.Selections.FirstOrDefault();
				// An empty first selection path means there is nothing to rename.
				if (sel.Count == 0) return;
				var toChange = TreeViewHelper.Locate(intents, sel);
				if (toChange == null) return;
				Dispatcher.BeginInvoke(() =>
				{
					// Passes fresh as false so a rename of an existing intent is not marked as a
					// new one.
					focusName(toChange, false);
				}, DispatcherPriority.Loaded);
			}
			else
			{
				base.OnKeyDown(e);
			}
		}
	}
}
