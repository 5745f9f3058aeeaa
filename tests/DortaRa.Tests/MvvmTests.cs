using DortaRa.Mvvm;
using DortaRa.StdEx;

namespace DortaRa.Tests;

public class MvvmTests
{
    class Tree : TreeViewModel
    {
        public void Removed(SmallStack<int> path) => UpdateSelectionsForRemoval(path);
    }

    [Fact]
    public void RemovingANodeMovesTheSelectionsAfterIt()
    {
        // Group 0 held nodes 0, 1 and 2; node 1 is gone, so node 2 (with its child) is now at 1.
        var tree = new Tree();
        var group = new TreeNodeViewModel();
        var moved = new TreeNodeViewModel();
        moved.Children.Add("child");
        tree.Children.Add(group);
        group.Children.Add(new TreeNodeViewModel());
        group.Children.Add(moved);
        tree.Selections.ReplaceAll(new List<SmallStack<int>> { (0, 1), (0, 2, 0), 1 });

        tree.Removed((0, 1));

        // The removed node's selection goes to the node now in its place, the child of the later
        // sibling moves up with it, and a node after the group keeps its path.
        Assert.True(tree.Selections.HasSameItems(new SmallStack<int>[] { (0, 1), (0, 1, 0), 1 }));
        Assert.Equal("child", tree.Locate((0, 1, 0)));
    }
}
