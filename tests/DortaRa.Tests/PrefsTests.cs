using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGApp.Views;
using Recognition;

namespace DortaRa.Tests;

public class PrefsTests
{
    sealed class NoButtons : RecognizerBase
    {
        public override void ApplyAnchor(TypedId? anchor) { }
        public override void Reset() { }
        public override void OnActiveChanged() { }
    }

    [Fact]
    public void ThePreferencesTabAndTheTabsSelectionFollowEachOther()
    {
        // The Gestures page reads the gestures in use from the AppHost.
        new AppHost(new ItemViewModel
        {
            CurrentItem = new RxProp<GestureSet>(GestureSet.Create()),
            Recognizer = new GestureRecognizer(new NoButtons(), new NoWheel(), new NoEdges()),
        });
        var prefs = new SettingsPageViewModel();
        Assert.Equal(0, prefs.SelectedIndex.Value);
        Assert.IsType<GestureListPageViewModel>(prefs.LocateSelection(0));

        // The licence command of the window shows the About page.
        prefs.SelectedIndex.Value = prefs.Children.FindIndex(o => o is AboutPageViewModel);
        Assert.Equal((SmallStack<int>)2, Assert.Single(prefs.Selections));

        // A tab the user picks is the one the window shows.
        prefs.OnUserSelect((SmallStack<int>)1);
        Assert.Equal(1, prefs.SelectedIndex.Value);
        Assert.IsType<OptionsPageViewModel>(prefs.LocateSelection(0));
    }

    [Fact]
    public void ClosingThePreferencesReleasesItsPages()
    {
        var gestures = new RxProp<GestureSet>(GestureSet.Create());
        new AppHost(new ItemViewModel
        {
            CurrentItem = gestures,
            Recognizer = new GestureRecognizer(new NoButtons(), new NoWheel(), new NoEdges()),
        });
        var prefs = new SettingsPageViewModel();
        var targets = ((GestureListPageViewModel)prefs.Children[0]).Targets;
        var shown = targets.Value;

        // The window releases its view model when it closes; an import then brings a new set.
        prefs.Release();
        gestures.Value = GestureSet.Create();
        Assert.Same(shown, targets.Value);
    }

    [Fact]
    public void ThePauseHotkeyIsTheComboOfItsRecordedKeysAndNeedsAKeyBesideModifiers()
    {
        // The Options page stores the recorded keys as a key string; the program parses it back
        // into the combination it registers and shows.
        var recorded = new List<(Keys, bool)> { (Keys.LControlKey, true), (Keys.LMenu, true), (Keys.P, true), (Keys.P, false), (Keys.LMenu, false), (Keys.LControlKey, false) };
        var stored = InputSender.KeysByKeyList(recorded, false, false);
        var parsed = new List<InputSender.KeyInput>();
        InputSender.Parse(stored, parsed, false, false);

        var combo = HotkeyFormatter.FromKeys(parsed);
        Assert.Equal(HotkeyFormatter.Format(recorded), combo);
        Assert.Equal(HotkeyFormatter.KeyModifiers.Control | HotkeyFormatter.KeyModifiers.Alt, combo.Modifiers);
        Assert.Equal(Keys.P, combo.Key);
        Assert.Equal("Ctrl+Alt+P", combo.ToString());

        // Modifiers alone make no hotkey: the box shows nothing and nothing is registered.
        var modsOnly = HotkeyFormatter.Format(new() { (Keys.LControlKey, true), (Keys.LShiftKey, true) });
        Assert.Equal(Keys.None, modsOnly.Key);
        Assert.False(new HotkeyFormatter().Register("pause", modsOnly, _ => { }));
    }
}
