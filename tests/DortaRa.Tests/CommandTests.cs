using DortaRa.WGApp;
using static DortaRa.WGApp.InputSender;

namespace DortaRa.Tests;

public class CommandTests
{
    static (Keys, bool)[] Downs(string keys, bool textByDefault, bool diffLR)
        => new InputSender(keys, textByDefault, diffLR).Concated.Select(k => (k.Key, k.IsDown)).ToArray();

    [Fact]
    public void RecordedKeysAreStoredAsAKeyStringThatSendsTheSameDownsAndUps()
    {
        var recorded = new List<(Keys, bool)> { (Keys.LControlKey, true), (Keys.RShiftKey, true), (Keys.T, true), (Keys.T, false), (Keys.RShiftKey, false), (Keys.LControlKey, false) };

        var plain = KeysByKeyList(recorded, false, false);
        Assert.Equal("^+t", plain);
        Assert.Equal(new[] { (Keys.ControlKey, true), (Keys.ShiftKey, true), (Keys.T, true), (Keys.T, false), (Keys.ShiftKey, false), (Keys.ControlKey, false) }, Downs(plain, false, false));

        var sided = KeysByKeyList(recorded, false, true);
        Assert.Equal("^>+t", sided);
        Assert.Equal(recorded.ToArray(), Downs(sided, false, true));
        Assert.Equal("Ctrl+Shift+T", TextByKeys(sided, false, true));

        // A modifier pressed and released alone is stored by its name; a key left down, as down only.
        var lone = KeysByKeyList(new() { (Keys.LMenu, true), (Keys.LMenu, false), (Keys.F5, true) }, false, false);
        Assert.Equal("{Menu}{F5 down}", lone);
        Assert.Equal(new[] { (Keys.Menu, true), (Keys.Menu, false), (Keys.F5, true) }, Downs(lone, false, false));
    }

    [Fact]
    public void NamedKeysGroupsAndTextByDefault()
    {
        Assert.Equal(new[] { (Keys.Return, true), (Keys.Return, false), (Keys.Tab, true), (Keys.Tab, false), (Keys.Tab, true), (Keys.Tab, false) },
            Downs("{enter}{Tab 2}", false, false));
        Assert.Equal(new[] { (Keys.LWin, true), (Keys.D, true), (Keys.D, false), (Keys.E, true), (Keys.E, false), (Keys.LWin, false) },
            Downs("#(de)", false, false));

        // Keys by default: letters are keys whatever their case; text by default: they are typed,
        // except after a modifier.
        Assert.Equal(new[] { (Keys.H, true), (Keys.H, false), (Keys.I, true), (Keys.I, false) }, Downs("Hi", false, false));
        var typed = new List<KeyInput>();
        Parse("Hi^a{^}", typed, true, false);
        Assert.Equal(new[]
        {
            new KeyInput(Keys.Packet, true, 'H'), new KeyInput(Keys.Packet, false, 'H'), new KeyInput(Keys.Packet, true, 'i'), new KeyInput(Keys.Packet, false, 'i'),
            new KeyInput(Keys.ControlKey, true), new KeyInput(Keys.A, true), new KeyInput(Keys.A, false), new KeyInput(Keys.ControlKey, false),
            new KeyInput(Keys.Packet, true, '^'), new KeyInput(Keys.Packet, false, '^'),
        }, typed);

        // Mouse buttons become mouse messages, which make SendKeysCommand pin the cursor.
        Assert.All(new InputSender("{LButton}{XButton2}", false, false).Concated, k => Assert.InRange((int)k.W, 512, 526));
        Assert.All(new InputSender("^c", false, false).Concated, k => Assert.InRange((int)k.W, 256, 257));
    }

    [Theory]
    [InlineData("{Enter")]
    [InlineData("{NoSuchKey}")]
    [InlineData("{Tab twice}")]
    [InlineData("a^")]
    [InlineData("(ab")]
    [InlineData("ab)")]
    public void AnUnparsableKeyStringIsRefused(string keys)
    {
        Assert.Throws<FormatException>(() => new InputSender(keys, false, false));
        Assert.Null(TextByKeys(keys, false, false));
    }
}
