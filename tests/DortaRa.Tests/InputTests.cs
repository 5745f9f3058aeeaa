using System.Reflection;
using System.Runtime.CompilerServices;
using App;
using Automation;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.WGApp;
using DortaRa.WGCore;
using PInvoke;
using Recognition;

namespace DortaRa.Tests;

/// <summary>
/// Mouse events built as InputHook's hook procedure builds them and handed to the handlers as
/// InputHook hands them, through ClickGesture, WheelGesture and ScreenEdgeWatcher joined as
/// MainApplication.InitWg joins them, GestureRecognizer and AppHost. The window lookups and the
/// command are stand-ins; the input hook makes no Windows call here (no window, no hook thread).
/// ScreenEdgeWatcher reads the cursor through User32, so it gets no input here.
/// </summary>
public class InputTests
{
    const int WM_MOUSEMOVE = 0x0200, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205,
        WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208, WM_MOUSEWHEEL = 0x020A;

    sealed class Machine
    {
        readonly InputHook hook = (InputHook)RuntimeHelpers.GetUninitializedObject(typeof(InputHook));
        public readonly GestureSet Set = GestureSet.Create();
        public readonly CountingCommand Command = new();

        public Machine(params GestureStroke[] intentSteps)
        {
            Set.General.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true));
            var path = new GesturePath();
            foreach (var step in intentSteps)
                path.Add(step);
            Set.General.Intents.Add(new GestureIntent("intent", false, path, Command, false));

            // ScreenEdgeWatcher's constructor subscribes to the system's display changes, which
            // exist only on Windows; it stays unhooked here.
            var edges = (ScreenEdgeWatcher)RuntimeHelpers.GetUninitializedObject(typeof(ScreenEdgeWatcher));
            var recognizer = new GestureRecognizer(new ClickGesture(hook), new WheelGesture(hook), edges);
            recognizer.Buttons().GetTriggerKeys().AddRange(new[] { TypedId.CreateFirst(0L), TypedId.CreateFirst(1L), TypedId.CreateFirst(2L), TypedId.CreateFirst(3L), TypedId.CreateFirst(4L) });
            recognizer.DebounceInterval = TimeSpan.Zero;
            var host = new AppHost(new ItemViewModel
            {
                CurrentItem = new RxProp<GestureSet>(Set),
                Recognizer = recognizer,
                Locator = new Locator(),
                HitTester = new HitTester()
            });
            host.FallbackMode = TargetMode.UnderCursor;
            // No start timeout: a slow first run must not time the press out into a replay.
            host.StartDragTimeout = 0;
        }

        /// <summary>
        /// Returns whether a handler blocked the event.
        /// </summary>
        public bool Send(int msg, int x, int y, short wheel = 0, bool injected = false)
        {
            var data = new User32Ex.MSLLHOOKSTRUCT { pt = new POINT { x = x, y = y }, mouseData = (uint)(ushort)wheel << 16 };
            var ctx = new HookContext(InputEvent.FromMouse(msg, data)!.Value) { IsInjected = injected };
            var handlers = (HookEventHandler)typeof(InputHook).GetField("Events", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(hook)!;
            handlers(hook, ref ctx);
            return ctx.Blocked;
        }
    }

    static PointsSegment RightThenDown()
    {
        var segment = new PointsSegment();
        segment.Append(new Vec2(100, 100));
        segment.Append(new Vec2(300, 100));
        segment.Append(new Vec2(300, 300));
        return segment;
    }

    [Fact]
    public void TriggerPressMovesAndReleaseRunTheIntentAndAreConsumed()
    {
        var machine = new Machine(new ModifierTrigger(TypedId.FirstOne), RightThenDown());

        Assert.True(machine.Send(WM_RBUTTONDOWN, 100, 100));
        foreach (var (x, y) in new[] { (150, 100), (200, 100), (250, 100), (300, 100), (300, 150), (300, 200), (300, 250), (300, 300) })
            Assert.False(machine.Send(WM_MOUSEMOVE, x, y));
        Assert.True(machine.Send(WM_RBUTTONUP, 300, 300));

        Assert.Equal(1, machine.Command.Runs);
    }

    [Fact]
    public void OtherButtonsAndInjectedPressesPassThroughAndStartNothing()
    {
        var machine = new Machine(new ModifierTrigger(TypedId.FirstOne), RightThenDown());

        Assert.False(machine.Send(WM_MBUTTONDOWN, 100, 100));
        Assert.False(machine.Send(WM_MBUTTONUP, 100, 100));

        Assert.False(machine.Send(WM_RBUTTONDOWN, 100, 100, injected: true));
        foreach (var (x, y) in new[] { (200, 100), (300, 100), (300, 200), (300, 300) })
            machine.Send(WM_MOUSEMOVE, x, y, injected: true);
        Assert.False(machine.Send(WM_RBUTTONUP, 300, 300, injected: true));

        Assert.Equal(0, machine.Command.Runs);
    }

    [Fact]
    public void WheelTicksDuringAGestureMakeOneStepPer110OfTravel()
    {
        var wheelDown = new ModifierTrigger(TypedId.CreateThird(1));
        var machine = new Machine(new ModifierTrigger(TypedId.FirstOne), wheelDown, wheelDown);

        Assert.True(machine.Send(WM_RBUTTONDOWN, 100, 100));
        Assert.True(machine.Send(WM_MOUSEWHEEL, 100, 100, wheel: 110));
        // 50 and 100 are short of a step and reach the window; 150 makes the second step.
        Assert.False(machine.Send(WM_MOUSEWHEEL, 100, 100, wheel: 50));
        Assert.False(machine.Send(WM_MOUSEWHEEL, 100, 100, wheel: 50));
        Assert.True(machine.Send(WM_MOUSEWHEEL, 100, 100, wheel: 50));
        Assert.True(machine.Send(WM_RBUTTONUP, 100, 100));

        Assert.Equal(1, machine.Command.Runs);
    }
}
