using DortaRa.WGApp;

namespace DortaRa.Tests;

public class PrefsTests
{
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
