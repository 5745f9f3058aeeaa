/*
 * Runs AppHost with a recognizer that plays a whole drawing in one call, toggles IsEnabled around
 * two identical drawings, and checks the command count together with the tray model's Enabled,
 * label and change notifications.
 */
using System.ComponentModel;
using App;
using DortaRa.CGMath;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGCore;
using Recognition;

namespace DortaRa.Tests;

/// <summary>
/// What MainApplication's tray reaches without WPF: the toggle command and the pause hotkey both
/// invert AppHost.IsEnabled, the tray's StatusIconViewModel follows it, and the engine refuses
/// gestures while it is off. The input is fed as ClickGesture feeds it.
/// </summary>
public class StartTests
{
    /// <summary>
    /// Press, moves and release in one call: ApplyAnchor raises Pressed and stays active only if
    /// the handler answers ShouldStart; moves are sent only while active, and the release is always
    /// raised before the state is cleared.
    /// </summary>
    sealed class Buttons : RecognizerBase
    {
        /// <summary>
        /// Set by Draw before ApplyAnchor, which passes it along with the Pressed event.
        /// </summary>
        Vec2 pressPos;

        public void Draw(Vec2[] points)
        {
            pressPos = points[0];
            ApplyAnchor(TypedId.FirstOne);
            foreach (var p in points.Skip(1))
                if (GetIsActive())
                    Moved?.Invoke(this, MovedArgs.Reset(GetAnchor(), p));
            // The release is raised even when the press was refused, so a disabled host must
            // ignore it for the command count to stay at 0.
            Released?.Invoked(this, ReleasedArgs.Reset(GetAnchor(), points[^1], false, false));
            OnActiveChanged();
        }

        public override void ApplyAnchor(TypedId? anchor)
        {
            SetAnchor(anchor);
            // With no subscriber the result is null, and the recognizer stays inactive.
            SetIsActive(Pressed?.Invoked(this, PressedArgs.Reset(anchor, pressPos)).ShouldStart ?? false);
        }

        /// <summary>
        /// Reset and OnActiveChanged both clear the active flag and the anchor.
        /// </summary>
        public override void Reset() => OnActiveChanged();

        public override void OnActiveChanged()
        {
            SetIsActive(false);
            SetAnchor(default);
        }
    }

    /// <summary>
    /// Right by 100, then down by 100.
    /// </summary>
    static readonly Vec2[] RightThenDown = { new(100, 100), new(200, 100), new(200, 200) };

    [Fact]
    public void TrayToggleStopsGesturesAndTheMenuOffersTheOtherAction()
    {
        var set = GestureSet.Create();
        set.General.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true));
        var segment = new PointsSegment();
        foreach (var p in RightThenDown)
            segment.Append(p);
        var command = new CountingCommand();
        set.General.Intents.Add(new GestureIntent("intent", false, new GesturePath { new ModifierTrigger(TypedId.FirstOne), segment }, command, false));

        var buttons = new Buttons();
        // FirstOne is the only trigger key, the same key the set's single trigger uses.
        buttons.GetTriggerKeys().Add(TypedId.FirstOne);
        var host = new AppHost(new ItemViewModel
        {
            CurrentItem = new RxProp<GestureSet>(set),
            Recognizer = new GestureRecognizer(buttons, new NoWheel(), new NoEdges()),
            Locator = new Locator(),
            HitTester = new HitTester()
        });
        var tray = new StatusIconViewModel(host, false);
        var told = new List<string>();
        // Names are recorded in order, so the test can check which notifications one toggle raises
        // and in what sequence.
        tray.PropertyChanged += (_, e) => told.Add(e.PropertyName);

        Assert.True(tray.Enabled);
        Assert.Equal(LangDict.Shared.Get("disable.wgestures"), tray.ToggleWGestures);

        // Turned off before drawing, so the press is refused and the command does not run.
        host.IsEnabled.Invert();
        buttons.Draw(RightThenDown);

        Assert.Equal(0, command.Runs);
        Assert.False(tray.Enabled);
        Assert.Equal(LangDict.Shared.Get("enable.wgestures"), tray.ToggleWGestures);
        // One toggle notifies ToggleWGestures and then Enabled, once each.
        Assert.Equal(new[] { nameof(tray.ToggleWGestures), nameof(tray.Enabled) }, told);

        host.IsEnabled.Invert();
        // The same drawing with the host on again runs the command exactly once.
        buttons.Draw(RightThenDown);

        Assert.Equal(1, command.Runs);
        Assert.True(tray.Enabled);
        Assert.Equal(LangDict.Shared.Get("disable.wgestures"), tray.ToggleWGestures);
    }
}
