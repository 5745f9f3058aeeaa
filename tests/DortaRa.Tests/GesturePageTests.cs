using App;
using Automation;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGApp.Views;
using DortaRa.WGCore;
using Recognition;

// The page reaches the engine through the static AppHost.Instance, which every AppHost sets when
// built; tests that build one must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DortaRa.Tests;

/// <summary>
/// The Gestures page's view models over a GestureSet held by an AppHost, as the page reaches them.
/// The views are not loaded; each step is the call the view makes for the user's action.
/// </summary>
public class GesturePageTests
{
    sealed class NoButtons : RecognizerBase
    {
        public override void ApplyAnchor(TypedId? anchor) { }
        public override void Reset() { }
        public override void OnActiveChanged() { }
    }

    sealed class FirstCommand : ICommand
    {
        public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode) => default;
        public ICommand Clone() => new FirstCommand();
    }

    sealed class SecondCommand : ICommand
    {
        public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode) => default;
        public ICommand Clone() => new SecondCommand();
    }

    static readonly Vec2[] RightThenDown = { new(100, 100), new(200, 100), new(200, 200) };
    static readonly Vec2[] DownThenRight = { new(100, 100), new(100, 200), new(200, 200) };

    readonly GestureSet set = GestureSet.Create();

    public GesturePageTests()
    {
        // As MainApplication.InitWg sets them up.
        AppTarget.factory = PathTarget.FromPath;
        var types = CommandRegistry.Instance().CommandTypes();
        if (!types.Contains(typeof(FirstCommand)))
            types.InsertRange(0, new[] { typeof(FirstCommand), typeof(SecondCommand) });
        new AppHost(new ItemViewModel
        {
            CurrentItem = new RxProp<GestureSet>(set),
            Recognizer = new GestureRecognizer(new NoButtons(), new NoWheel(), new NoEdges()),
        });
    }

    static GesturePath Path(Vec2[] points)
    {
        var segment = new PointsSegment();
        foreach (var p in points)
            segment.Append(p);
        return new GesturePath { new ModifierTrigger(TypedId.FirstOne), segment };
    }

    static GestureIntent Intent(string name, Vec2[] points) => new GestureIntent(name, false, Path(points), new FirstCommand(), false);

    static void AddApp(TargetListViewModel list, string path) =>
        list.RequestAdd.OnNext(((TargetItemHeaderViewModel)list.Children[2], (path, "")));

    [Fact]
    public void AppsAreAddedOnceAndJoinGroupsAsLinksThatGoWithTheApp()
    {
        var page = new GestureListPageViewModel();
        var list = page.Targets.Value;
        Assert.Same(set.General, page.SelectedTarget.Value.Target);

        AddApp(list, "/apps/editor");
        var app = Assert.Single(set.Apps);
        Assert.Same(app, page.SelectedTarget.Value.Target);

        // The same program again is not added: the existing entry is selected instead.
        list.OnUserSelect((SmallStack<int>)0);
        AddApp(list, "/apps/editor");
        Assert.Single(set.Apps);
        Assert.Same(app, page.SelectedTarget.Value.Target);

        list.RequestAdd.OnNext(((TargetItemHeaderViewModel)list.Children[1], null));
        var group = Assert.Single(set.Groups);
        Assert.Same(group, page.SelectedTarget.Value.Target);

        list.UserAddTargetToGroup((1, 0), (2, 0));
        Assert.Equal(new[] { app.Id }, group.Children.E);
        var link = list.Locate<AppTargetItemViewModel>((1, 0, 0));
        Assert.True(link.IsLink);

        // Selecting the link selects the app itself.
        list.OnUserSelect((1, 0, 0));
        Assert.Same(app, page.SelectedTarget.Value.Target);

        // Removing the link leaves the app; removing the app also takes it out of the group.
        list.UserAddTargetToGroup((1, 0), (2, 0));
        Assert.True(list.UserRemove((1, 0, 0)));
        Assert.Empty(group.Children);
        Assert.Single(set.Apps);
        list.UserAddTargetToGroup((1, 0), (2, 0));
        Assert.True(list.UserRemove((2, 0)));
        Assert.Empty(set.Apps);
        Assert.Empty(group.Children);
        Assert.Empty(list.Locate<TargetItemGroupViewModel>((1, 0)).Children);

        Assert.False(list.UserRemove((SmallStack<int>)0));
    }

    [Fact]
    public void TargetsReorderWithTheirSelectionAndGesturesAreCopiedToOtherTargets()
    {
        var page = new GestureListPageViewModel();
        var list = page.Targets.Value;
        AddApp(list, "/apps/a");
        AddApp(list, "/apps/b");
        AddApp(list, "/apps/c");
        var (c, b, a) = (set.Apps[0], set.Apps[1], set.Apps[2]);
        list.OnUserSelect((2, 2));

        Assert.True(list.UserReorder((2, 0), 2));
        Assert.Equal(new[] { b, a, c }, set.Apps.E);
        Assert.Same(a, page.SelectedTarget.Value.Target);
        Assert.Equal((SmallStack<int>)(2, 1), list.Selections[0]);
        Assert.False(list.UserReorder((2, 1), 1));

        var copied = Intent("copy", RightThenDown);
        set.General.Intents.Add(copied);
        list.UserCloneIntent((2, 1), (SmallStack<int>)0, 0);
        var copy = Assert.Single(a.Intents);
        Assert.NotSame(copied, copy);
        Assert.Equal("copy", copy.Name.Value);
        Assert.Equal(0, copy.Gesture.DistanceTo(copied.Gesture));
        Assert.NotSame(copied.Command.Value, copy.Command.Value);
    }

    [Fact]
    public void TriggerRowsOfATargetOverrideTheGeneralTriggersOrInheritThem()
    {
        var byButton = new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true);
        var byEdge = new TriggerDef(new GesturePath { new EdgeCornerTarget(RectEdge.Left) }, true);
        set.General.Triggers.AddRange(new[] { byButton, byEdge });
        var page = new GestureListPageViewModel();
        AddApp(page.Targets.Value, "/apps/editor");
        var app = set.Apps[0];
        var rows = page.Triggers.Value.Children.E.Cast<TriggerDefViewModel>().ToList();
        Assert.All(rows, r => Assert.Equal(TriggerDefState.Auto, r.GetState()));

        rows[0].SetState(TriggerDefState.Off);
        var own = Assert.Single(app.Triggers);
        Assert.Equal((byButton.Def, false), (own.Def, own.Enabled.Value));
        Assert.True(byButton.Enabled.Value);

        rows[0].OnUserToggleState();
        Assert.Equal(TriggerDefState.On, rows[0].GetState());
        Assert.Same(own, Assert.Single(app.Triggers));
        Assert.True(own.Enabled.Value);

        rows[0].OnUserToggleState();
        Assert.Equal(TriggerDefState.Auto, rows[0].GetState());
        Assert.Empty(app.Triggers);

        page.Triggers.Value.UserDisableAll();
        Assert.Equal(new[] { false, false }, app.Triggers.E.Select(t => t.Enabled.Value));
        // A new list for the target shows its own triggers' states.
        page.Targets.Value.OnUserSelect((SmallStack<int>)0);
        page.Targets.Value.OnUserSelect((2, 0));
        Assert.All(page.Triggers.Value.Children.E.Cast<TriggerDefViewModel>(), r => Assert.Equal(TriggerDefState.Off, r.GetState()));
        page.Triggers.Value.UserInheritAll();
        Assert.Empty(app.Triggers);
        // A script's change to the general triggers rebuilds the rows; the new rows still store
        // the target's own trigger.
        set.General.Triggers.Reset(_ => { });
        page.Triggers.Value.Children.E.Cast<TriggerDefViewModel>().First().SetState(TriggerDefState.Off);
        Assert.False(Assert.Single(app.Triggers).Enabled.Value);

        // The general target has nothing to inherit from: its rows switch the triggers themselves.
        page.Targets.Value.OnUserSelect((SmallStack<int>)0);
        var general = page.Triggers.Value.Children.E.Cast<TriggerDefViewModel>().First();
        general.SetState(TriggerDefState.Auto);
        general.OnUserToggleState();
        Assert.Equal((TriggerDefState.Off, false), (general.GetState(), byButton.Enabled.Value));
        Assert.Equal(new[] { byButton, byEdge }, set.General.Triggers.E);
    }

    [Fact]
    public void RecordedGesturesAreAddedEditedFilteredReorderedAndRemoved()
    {
        var copy = Intent("Copy", RightThenDown);
        var paste = Intent("Paste", DownThenRight);
        set.General.Intents.AddRange(new[] { copy, paste });
        var page = new GestureListPageViewModel();
        AddApp(page.Targets.Value, "/apps/editor");
        var ofApp = Intent("Copy in editor", RightThenDown);
        set.Apps[0].Intents.Add(ofApp);
        page.Targets.Value.OnUserSelect((SmallStack<int>)0);
        var intents = page.Intents.Value;
        intents.OnUserSelect((SmallStack<int>)0);

        // Recording: the host writes the drawn path into its current intent.
        intents.OnUserAdd();
        Path(RightThenDown).CopyTo(AppHost.Instance.CurrentIntent.Value.Gesture);
        intents.UserConfirmAddOrEdit(false);
        Assert.Null(AppHost.Instance.CurrentIntent.Value);
        var added = set.General.Intents[1];
        Assert.Equal(new[] { copy, added, paste }, set.General.Intents.E);
        // Named after the closest gesture found: the last target searched that has one.
        Assert.Equal("Copy in editor", added.Name.Value);
        Assert.Same(added, page.SelectedIntent.Value);
        // A gesture without a command gets the first registered command; switching the command
        // type and back keeps the earlier command.
        var first = Assert.IsType<FirstCommand>(added.Command.Value);
        page.IntentDetail.Value.SelectedCommandType.Value = typeof(SecondCommand);
        Assert.IsType<SecondCommand>(added.Command.Value);
        page.IntentDetail.Value.SelectedCommandType.Value = typeof(FirstCommand);
        Assert.Same(first, added.Command.Value);

        // Re-recording with "replace similar" gives every gesture like the old one the new path.
        intents.OnUserEditGesture(copy);
        Path(DownThenRight).CopyTo(AppHost.Instance.CurrentIntent.Value.Gesture);
        intents.UserConfirmAddOrEdit(true);
        Assert.All(new[] { copy, added, ofApp }, gi => Assert.Equal(0, gi.Gesture.DistanceTo(Path(DownThenRight))));

        // While filtered, a row's index is not its gesture's index.
        intents.IntentFilter.Value = "Paste";
        Assert.Same(paste, Assert.Single(intents.Children));
        intents.UserRemove(0);
        Assert.Equal(new[] { copy, added }, set.General.Intents.E);
        Assert.Empty(intents.Children);
        intents.IntentFilter.Value = "";
        Assert.Equal(new object[] { copy, added }, intents.Children.E);

        intents.OnUserSelect((SmallStack<int>)1);
        intents.UserReorder(1, 0);
        Assert.Equal(new[] { added, copy }, set.General.Intents.E);
        Assert.Same(added, page.SelectedIntent.Value);

        // While filtered, the moved rows are filtered again and the selected gesture stays selected.
        intents.IntentFilter.Value = "Copy";
        intents.OnUserSelect((SmallStack<int>)0);
        intents.UserReorder(0, 1);
        Assert.Equal(new[] { copy, added }, set.General.Intents.E);
        Assert.Same(added, page.SelectedIntent.Value);
    }
}
