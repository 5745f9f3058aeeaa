/*
 * Maps between WPF TreeView item containers and index paths. FindIndexPath climbs from an item to
 * the TreeView, collecting each container's index and then reversing the list. Locate walks a path
 * back down, and LocateTreeViewItem searches depth-first for a data item. Both make sure the items
 * panel exists before they read containers, and fall back to FindVisualChild when the template has
 * no ItemsHost part.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views;

public static class TreeViewHelper
{
	/// <summary>
	/// Counts TreeViewItem ancestors, starting above value itself, until it reaches a TreeView or
	/// the visual root. An item nested inside two other items gives 2, and a top-level item gives
	/// 0.
	/// </summary>
	public static int FindLevelInTreeView(DependencyObject value)
	{
		int level = 0;
		DependencyObject parent = VisualTreeHelper.GetParent(value);
		while (!(parent is TreeView) && parent is not null)
		{
			if (parent is TreeViewItem)
				level++;
			parent = VisualTreeHelper.GetParent(parent);
		}
		return level;
	}

	public static SmallStack<int> FindIndexPath(this TreeViewItem? item)
	{
		var stack = default(SmallStack<int>);

		if (item is null)
			return stack;

		for (var parent = VisualTreeHelper.GetParent(item); parent is not null; parent = VisualTreeHelper.GetParent(parent))
		{
			var treeViewItem = parent as TreeViewItem;
			var parentAsTreeView = parent as TreeView;
			var parentAsItemsControl = (ItemsControl?)treeViewItem ?? parentAsTreeView;

			if (parentAsItemsControl is not null)
			{
				// item is always the container one level below this control, so this is its
				// position among the control's items.
				var index = parentAsItemsControl.ItemContainerGenerator.IndexFromContainer(item);
				stack = stack.Push(index);
			}

			if (parentAsTreeView is not null)
				break;

			// Moves up one level, so the next ancestor control is asked about this item rather
			// than the original one.
			item = treeViewItem ?? item;
		}

		return stack.Reverse();
	}

	/// <summary>
	/// Searches depth-first for the container whose DataContext is item, compared by reference, and
	/// expands collapsed items so their children get generated. On a hit, each level pushes its
	/// child index as the recursion unwinds, so the deepest index is pushed first. On a miss,
	/// indexPath is left untouched and null is returned.
	/// </summary>
	public static TreeViewItem? LocateTreeViewItem(ItemsControl? container, object item, ref SmallStack<int> indexPath)
	{
		if (container is not null)
		{
			if (container.DataContext == item)
				return container as TreeViewItem;

			if (container is TreeViewItem treeViewItem && !treeViewItem.IsExpanded)
			{
				container.SetValue(TreeViewItem.IsExpandedProperty, true);
			}

			container.ApplyTemplate();
			var itemsPresenter = (ItemsPresenter?)container.Template.FindName("ItemsHost", container);
			if (itemsPresenter is not null)
			{
				itemsPresenter.ApplyTemplate();
			}
			else {
				itemsPresenter = FindVisualChild<ItemsPresenter>(container);
				if (itemsPresenter is null)
				{
					container.UpdateLayout();
					itemsPresenter = FindVisualChild<ItemsPresenter>(container);
				}
			}

			// The presenter's first visual child is the items panel. Under virtualization,
			// containers exist only for the indexes that this panel has realized.
			var itemsPanel = (Panel?)VisualTreeHelper.GetChild(itemsPresenter, 0);
			var itemsHostPanel = itemsPanel.Children;

			var virtualizingPanel = itemsPanel as VirtualizingStackPanel;

			for (int i = 0, count = container.Items.Count; i < count; i++)
			{
				TreeViewItem subContainer;

				if (virtualizingPanel is not null)
				{
					// Realizes index i so that ContainerFromIndex can return a container for it.
					virtualizingPanel.BringIndexIntoViewPublic(i);
					subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
				}
				else
				{
					subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
					subContainer?.BringIntoView();
				}

				if (subContainer is not null)
				{
					// Saved because the recursive call expands the child in order to search it.
					var subExpanded = subContainer.IsExpanded;
					var resultContainer = LocateTreeViewItem(subContainer, item, ref indexPath);
					if (resultContainer is not null)
					{
						indexPath = indexPath.Push(i);
						return resultContainer;
					}
					else
					{
						// Restores the original expanded state of each child that did not hold
						// the item.
						subContainer.IsExpanded = subExpanded;
					}
				}
			}
		}

		return null;
	}

	public static T? FindVisualChild<T>(Visual visual) where T : Visual
	{
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
		{
			var child = (Visual?)VisualTreeHelper.GetChild(visual, i);
			if (child != null)
			{
				var actual = child as T;
				if (actual is not null)
					return actual;

				var childItem = FindVisualChild<T>(child);
				if (childItem is not null)
					return childItem;
			}
		}

		return null;
	}

	/// <summary>
	/// Follows path one index per level; for example, 2 then 0 gives the first child of the third
	/// top-level item. When expand is set, each found item is expanded before its children are
	/// read. A level whose container was not generated stops the walk and returns null.
	/// </summary>
	public static TreeViewItem? Locate(this TreeView treeView, SmallStack<int> path, bool expand = true, bool bringIntoView = false)
	{
		ItemContainerGenerator generator = treeView.ItemContainerGenerator;
		TreeViewItem? item = null;
		ItemsControl current = treeView;
		foreach (var index in path)
		{
			current.ApplyTemplate();
			var itemsPresenter = (ItemsPresenter?)current.Template.FindName("ItemsHost", current);
			if (itemsPresenter is not null)
			{
				itemsPresenter.ApplyTemplate();
			}
			else {
				itemsPresenter = FindVisualChild<ItemsPresenter>(current);
				if (itemsPresenter is null)
				{
					current.UpdateLayout();
					itemsPresenter = FindVisualChild<ItemsPresenter>(current);
				}
			}

			var itemsPanel = (Panel?)VisualTreeHelper.GetChild(itemsPresenter, 0);

			if (bringIntoView)
				(itemsPanel as VirtualizingStackPanel)?.BringIndexIntoViewPublic(index);

			if (item is not null && expand)
				item.IsExpanded = true;

			item = (TreeViewItem?)generator.ContainerFromIndex(index);

			if (item is null)
				break;

			generator = item.ItemContainerGenerator;
			current = item;
		}

		if (bringIntoView)
			item?.BringIntoView();

		return item;
	}

	public static T? PART_Header<T>(this TreeViewItem treeViewItem)
	{
		return (T?)treeViewItem.Template.FindName("PART_Header", treeViewItem);
	}
}
