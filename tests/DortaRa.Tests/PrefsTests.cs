using System.IO.Compression;
using App;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGCore;
using Recognition;

namespace DortaRa.Tests;

public class PrefsTests
{
    [Fact]
    public void ABackupImportsItsSettingsAndGesturesAndOneFromALaterVersionIsRefused()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        SettingsStorage.RecordVersion(root, (2, 1, 0));
        Directory.CreateDirectory(SettingsStorage.DataDir);

        var settings = new AppSettings();
        settings.StartDragTimeout.Value = 420;
        settings.PauseResumeHotkey.Value = "^%p";
        var set = GestureSet.Create();
        set.General.Intents.Add(new GestureIntent("Close", true, new GesturePath(), null, false));

        // Export, as the preferences window writes and packs the data folder.
        SettingsStorage.SaveGestures(set, null);
        SettingsStorage.SaveSettings(settings, null);
        SettingsStorage.WriteVersionFile(Path.Combine(SettingsStorage.DataDir, "Version"));
        var backup = root + ".wg28bw";
        ZipFile.CreateFromDirectory(SettingsStorage.DataDir, backup, CompressionLevel.Fastest, false);

        // Import, as the window unpacks, checks the version, then reads settings and gestures.
        var unzipTo = root + "-import";
        ZipFile.ExtractToDirectory(backup, unzipTo);
        SettingsStorage.CheckCompatibility(Path.Combine(unzipTo, "Version"));
        var imported = new AppSettings();
        SettingsStorage.LoadSettings(imported, Path.Combine(unzipTo, SettingsStorage.SETTING_FILE));
        var gestures = SettingsStorage.ReadGestures(Path.Combine(unzipTo, SettingsStorage.GESTURE_FILE));

        Assert.Equal(420, imported.StartDragTimeout.Value);
        Assert.Equal("^%p", imported.PauseResumeHotkey.Value);
        var intent = Assert.Single(gestures.General.Intents);
        Assert.Equal("Close", intent.Name.Value);
        Assert.True(intent.ExecuteOnRecognize.Value);

        File.WriteAllText(Path.Combine(unzipTo, "Version"), "2.2.0");
        Assert.Throws<InvalidDataException>(() => SettingsStorage.CheckCompatibility(Path.Combine(unzipTo, "Version")));

        Directory.Delete(root, true);
        Directory.Delete(unzipTo, true);
        File.Delete(backup);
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
