/*
 * Builds a gesture engine from three input recognizers, a hit tester and a GestureSet joined in an
 * AppHost. It then drives the engine with presses, moves, releases, wheel steps and edge hits, and
 * checks which intent's command runs and when. Each test makes a fresh Engine and adds intents to
 * the general target, an app, a group or a special target. It then reads CountingCommand's Runs
 * and Ends counters. ButtonsInput raises Pressed, Moved and Released, and Press must come first
 * because it stores the position and anchor that the later events report.
 */
using App;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGCore;
using Recognition;

namespace DortaRa.Tests;

/// <summary>
/// The engine joined as MainApplication.InitWg joins it, fed the way ClickGesture, WheelGesture and
/// ScreenEdgeWatcher feed it. The window lookups and the commands are stand-ins.
/// </summary>
public class EngineTests
{
    /// <summary>
    /// Turns press, move and release calls into the recognizer's Pressed, Moved and Released
    /// events; the pressed key becomes the anchor that every later event carries.
    /// </summary>
    sealed class ButtonsInput : RecognizerBase
    {
        /// <summary>
        /// Position of the last Press; ApplyAnchor takes only the key, so the position is stored
        /// here before ApplyAnchor raises Pressed.
        /// </summary>
        Vec2 pressPos;

        public bool Press(TypedId key, Vec2 pos)
        {
            pressPos = pos;
            // Only keys in the trigger-key list reach ApplyAnchor (the engine adds the ids 0, 1
            // and 2); any other key leaves the current state as it was.
            if (GetTriggerKeys().Contains(key))
                ApplyAnchor(key);
            // True only when a Pressed handler answered ShouldStart; the disabled-trigger test
            // expects false here.
            return GetIsActive();
        }

        public void Move(Vec2 pos)
        {
            // Moves made before a started press, or after release, are dropped.
            if (GetIsActive())
                Moved?.Invoke(this, MovedArgs.Reset(GetAnchor(), pos));
        }

        /// <summary>
        /// Returns whether the gesture took the release, so the click is not handed back.
        /// </summary>
        public bool Release(Vec2 pos, bool timedOut = false)
        {
            // Released is raised even when no gesture is active; IsValidDrag in the handlers'
            // answer tells whether the engine took the release. timedOut is passed through so a
            // press held too long can drop its intent.
            var taken = Released.Invoked(this, ReleasedArgs.Reset(GetAnchor(), pos, false, timedOut)).IsValidDrag;
            // Clears the state only after the handlers have read the anchor, so the next Press
            // starts without an active gesture or anchor.
            OnActiveChanged();
            return taken;
        }

        public override void ApplyAnchor(TypedId? anchor)
        {
            SetAnchor(anchor);
            // With no Pressed handler the start counts as refused.
            SetIsActive(Pressed?.Invoked(this, PressedArgs.Reset(anchor, pressPos)).ShouldStart ?? false);
            // A refused start also clears the anchor, so later Move calls are dropped.
            if (!GetIsActive())
                OnActiveChanged();
        }

        /// <summary>
        /// Resetting is the same as ending a gesture: inactive, with no anchor.
        /// </summary>
        public override void Reset() => OnActiveChanged();

        public override void OnActiveChanged()
        {
            SetIsActive(false);
            SetAnchor(default);
        }
    }

    /// <summary>
    /// Reports one wheel step: KeyFilter decides whether the engine claims the key at that
    /// position, and only a claimed step is passed on as KeyHeld.
    /// </summary>
    sealed class WheelInput : StrokeCallbacks
    {
        public bool Step(TypedId key, Vec2 pos)
        {
            // With no filter subscribed, the step is not claimed.
            var claimed = KeyFilter?.Invoke(key, pos) ?? false;
            if (claimed)
                KeyHeld?.Invoke(key);
            return claimed;
        }
    }

    sealed class EdgeInput : EdgeSettings
    {
        public bool Hit(Vec2 pos)
        {
            // Measures the point against a fixed 1920 by 1080 rectangle and writes the distance
            // into CurrentDistance; a point with x = 0 lies on its left side.
            Tracker.Update(new Vec4(0, 0, 1920, 1080), pos, out CurrentDistance);
            // The engine's CornerFilter decides whether the current edge or corner starts a
            // gesture; with no subscriber, nothing is claimed.
            return CornerFilter?.Invoke(Tracker.Current, pos) ?? false;
        }
    }

    sealed class TestApp : AppTarget
    {
        public override void Attach(AppTarget other) { }
    }

    sealed class Engine
    {
        public readonly ButtonsInput Buttons = new();
        public readonly WheelInput Wheel = new();
        public readonly EdgeInput Edges = new();
        public readonly HitTester Windows = new();
        public readonly GestureSet Set = GestureSet.Create();
        public readonly AppHost Host;

        public Engine()
        {
            // FirstOne is added enabled and FirstZero disabled, and the left edge is enabled both
            // alone and together with NoModifiers; the tests depend on these states.
            var triggers = Set.General.Triggers;
            triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstZero) }, false));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget(RectEdge.Left) }, true));
            triggers.Add(new TriggerDef(new GesturePath { new EdgeCornerTarget(RectEdge.Left), new NoModifiers(false) }, true));

            // One recognizer joins the three inputs; its button trigger keys get ids 0 to 2, and
            // Press checks these before it starts a gesture.
            var recognizer = new GestureRecognizer(Buttons, Wheel, Edges);
            recognizer.Buttons().GetTriggerKeys().AddRange(new[] { TypedId.CreateFirst(0L), TypedId.CreateFirst(1L), TypedId.CreateFirst(2L) });
            // The host reads the set through CurrentItem and looks up the target window through
            // Windows, which tests point at an app or a special target.
            Host = new AppHost(new ItemViewModel
            {
                CurrentItem = new RxProp<GestureSet>(Set),
                Recognizer = recognizer,
                Locator = new Locator(),
                HitTester = Windows
            });
            Host.FallbackMode = TargetMode.UnderCursor;
        }

        /// <summary>
        /// Holds the right button at the first point, moves through the others and releases.
        /// </summary>
        public void Draw(params Vec2[] points)
        {
            // points[0] is both the press and the anchor position, and points[^1] is the release
            // position. A single point releases where it pressed without moving, and an empty
            // array throws at points[0].
            Buttons.Press(TypedId.FirstOne, points[0]);
            foreach (var p in points.Skip(1))
                Buttons.Move(p);
            Buttons.Release(points[^1]);
        }
    }

    /// <summary>
    /// Two L shapes with the same ends that turn the other way, so a path drawn as one matches
    /// intents of that shape and not the other.
    /// </summary>
    static readonly Vec2[] RightThenDown = { new(100, 100), new(200, 100), new(200, 200) };
    static readonly Vec2[] DownThenRight = { new(100, 100), new(100, 200), new(200, 200) };

    static PointsSegment Segment(Vec2[] points)
    {
        var segment = new PointsSegment();
        foreach (var p in points)
            segment.Append(p);
        return segment;
    }

    /// <summary>
    /// Every intent is named "intent"; the steps form its gesture path in the given order, for
    /// example a trigger and then a drawn segment.
    /// </summary>
    static GestureIntent Intent(ICommand command, bool executeOnRecognize, params GestureStroke[] steps)
    {
        var path = new GesturePath();
        foreach (var step in steps)
            path.Add(step);
        return new GestureIntent("intent", executeOnRecognize, path, command, false);
    }

    /// <summary>
    /// A FirstOne press followed by the drawn points, which is the path Draw produces for the same
    /// points.
    /// </summary>
    static GestureIntent Drawn(ICommand command, Vec2[] points, bool executeOnRecognize = false)
        => Intent(command, executeOnRecognize, new ModifierTrigger(TypedId.FirstOne), Segment(points));

    [Fact]
    public void MatchedIntentRunsOnceAtRelease()
    {
        var engine = new Engine();
        var command = new CountingCommand();
        engine.Set.General.Intents.Add(Drawn(command, RightThenDown));

        Assert.True(engine.Buttons.Press(TypedId.FirstOne, RightThenDown[0]));
        engine.Buttons.Move(RightThenDown[1]);
        engine.Buttons.Move(RightThenDown[2]);
        // Without executeOnRecognize, a match during the moves runs nothing yet.
        Assert.Equal(0, command.Runs);

        engine.Buttons.Release(RightThenDown[2]);
        // The release runs the command once and ends it once.
        Assert.Equal((1, 1), (command.Runs, command.Ends));
    }

    [Fact]
    public void ExecuteOnRecognizeRunsWhenRecognisedAndEndsAtRelease()
    {
        var engine = new Engine();
        var command = new CountingCommand();
        engine.Set.General.Intents.Add(Drawn(command, RightThenDown, executeOnRecognize: true));

        engine.Buttons.Press(TypedId.FirstOne, RightThenDown[0]);
        engine.Buttons.Move(RightThenDown[1]);
        engine.Buttons.Move(RightThenDown[2]);
        // The command already ran when the path matched on the second move; ending waits for the
        // release.
        Assert.Equal((1, 0), (command.Runs, command.Ends));

        engine.Buttons.Release(RightThenDown[2]);
        Assert.Equal((1, 1), (command.Runs, command.Ends));
    }

    [Fact]
    public void ExecuteOnRecognizeIntentWithoutACommandEndsItsGesture()
    {
        var engine = new Engine();
        // null! passes a null command despite the nullable annotation.
        engine.Set.General.Intents.Add(Drawn(null!, RightThenDown, executeOnRecognize: true));

        engine.Buttons.Press(TypedId.FirstOne, RightThenDown[0]);
        engine.Buttons.Move(RightThenDown[1]);
        engine.Buttons.Move(RightThenDown[2]);
        // The release is still taken, so the click is not handed back.
        Assert.True(engine.Buttons.Release(RightThenDown[2]));
    }

    [Fact]
    public void TimedOutPressAndHoldDropsItsIntentAndHandsTheClickBack()
    {
        var engine = new Engine();
        var command = new CountingCommand();
        // Only the trigger and no drawn segment, so the intent matches a press and release without
        // any movement.
        engine.Set.General.Intents.Add(Intent(command, false, new ModifierTrigger(TypedId.FirstOne)));

        Assert.True(engine.Buttons.Press(TypedId.FirstOne, RightThenDown[0]));
        // A timed-out release is not taken, and the command stays unrun.
        Assert.False(engine.Buttons.Release(RightThenDown[0], timedOut: true));
        Assert.Equal(0, command.Runs);

        // The same press without a timeout is taken and runs the command once.
        engine.Buttons.Press(TypedId.FirstOne, RightThenDown[0]);
        Assert.True(engine.Buttons.Release(RightThenDown[0]));
        Assert.Equal(1, command.Runs);
    }

    [Fact]
    public void AppIntentBeatsGeneralAndGroupIntentsReachItsApps()
    {
        var engine = new Engine();
        var general = new CountingCommand();
        var ofApp = new CountingCommand();
        var ofGroup = new CountingCommand();
        var app = new TestApp();
        app.Intents.Add(Drawn(ofApp, RightThenDown));
        engine.Set.Apps.Add(app);
        var group = TargetGroup.Create();
        group.Children.Add(app.Id);
        group.Intents.Add(Drawn(ofGroup, DownThenRight));
        engine.Set.Groups.Add(group);
        engine.Set.General.Intents.Add(Drawn(general, RightThenDown));
        // The hit tester reports this app as the target window.
        engine.Windows.App = app;

        engine.Draw(RightThenDown);
        engine.Draw(DownThenRight);

        // RightThenDown matches both the app's and the general intent, and only the app's runs.
        // DownThenRight exists only in the group, which reaches the app as its child.
        Assert.Equal((0, 1, 1), (general.Runs, ofApp.Runs, ofGroup.Runs));
    }

    [Fact]
    public void SpecialTargetWithItsOwnTriggerStillGetsItsGroupsIntents()
    {
        var engine = new Engine();
        var ofGroup = new CountingCommand();
        var desktop = WinDesktopTarget.Create();
        // The desktop gets its own enabled FirstOne trigger list, yet the group's intents still
        // apply to it.
        desktop.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true));
        engine.Set.Specials.Add(desktop);
        var group = TargetGroup.Create();
        group.Children.Add(desktop.Id);
        group.Intents.Add(Drawn(ofGroup, RightThenDown));
        engine.Set.Groups.Add(group);
        engine.Windows.Special = desktop;

        engine.Draw(RightThenDown);

        Assert.Equal(1, ofGroup.Runs);
    }

    [Fact]
    public void DisabledTriggerRefusesTheStartAndAnUnmatchedPathRunsNothing()
    {
        var engine = new Engine();
        var command = new CountingCommand();
        engine.Set.General.Intents.Add(Drawn(command, RightThenDown));
        // This intent starts with FirstZero, whose trigger the constructor added disabled, so the
        // press below is refused.
        engine.Set.General.Intents.Add(Intent(command, false, new ModifierTrigger(TypedId.FirstZero), Segment(RightThenDown)));

        Assert.False(engine.Buttons.Press(TypedId.FirstZero, RightThenDown[0]));

        // DownThenRight matches neither RightThenDown intent.
        engine.Draw(DownThenRight);
        Assert.Equal(0, command.Runs);
    }

    [Fact]
    public void EdgeHitThenWheelStepMatchesEdgeWheelIntent()
    {
        var engine = new Engine();
        var command = new CountingCommand();
        // The intent's wheel step key is CreateThird(1), while the wheel below sends
        // CreateThird(120), and the test expects a match.
        engine.Set.General.Intents.Add(Intent(command, false, new EdgeCornerTarget(RectEdge.Left), new ModifierTrigger(TypedId.CreateThird(1))));

        Assert.True(engine.Edges.Hit(new Vec2(0, 500)));
        Assert.True(engine.Wheel.Step(TypedId.CreateThird(120), new Vec2(0, 500)));
        Assert.Equal(1, command.Runs);
    }

    [Fact]
    public void WhileRecordingADrawnPathReplacesTheIntentsGestureAndRunsNothing()
    {
        var engine = new Engine();
        var command = new CountingCommand();
        var recorded = Drawn(command, DownThenRight);
        engine.Set.General.Intents.Add(recorded);
        // Setting CurrentIntent makes the host record into that intent.
        engine.Host.CurrentIntent.Value = recorded;

        engine.Draw(RightThenDown);

        Assert.Equal(0, command.Runs);
        // A distance of 0 means the recorded gesture now equals a drawn RightThenDown gesture.
        Assert.Equal(0, recorded.Gesture.DistanceTo(Drawn(command, RightThenDown).Gesture));
    }
}
