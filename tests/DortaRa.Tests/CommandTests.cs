using System.Buffers;
using DortaRa.CGMath;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGApp.Command;
using DortaRa.WGApp.LuaApi;
using DortaRa.WGCore;
using PInvoke;
using Recognition;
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
        // The SendKeys editor records with sides; a command that does not tell them apart sends the plain modifiers.
        Assert.Equal(Downs(plain, false, false), Downs(sided, false, false));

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

    [Fact]
    public void TheSendKeysCommandShowsRefusedKeysAndSwallowsKeysWhileMapping()
    {
        var command = new SendKeysCommand("^c", false, SendKeysCommand.SendMode.Mapping, false, true, false);
        Assert.Equal("Ctrl+C", command.RecordingKeys.Value);
        Assert.Equal(ShellRegion.Secondary, ((ICommand)command).OnKeyDown(TypedId.CreateSecond((long)Keys.A)));

        command.Keys.Value = "{Enter";
        Assert.Equal("Send.CannotCovertToKeys", command.RecordingKeys.Value);

        command.Mode.Value = SendKeysCommand.SendMode.DownUp;
        Assert.Equal(ShellRegion.Primary, ((ICommand)command).OnKeyDown(TypedId.CreateSecond((long)Keys.A)));
    }

    [Fact]
    public void AScriptsActionRunsWithTheTargetsValuesAndReachesWG()
    {
        var logged = new List<string>();
        Action<string> onLog = logged.Add;
        WG.LogHandler += onLog;
        try
        {
            ScriptCommand.Run("""
                function Text620(pos, wid, pid, exe, title, mode)
                  WG.Log('{0},{1} {2} {3} {4} {5} {6}', pos.x, pos.y, wid, pid, exe, title, mode)
                end
                """, new POINT { x = 30, y = 40 }, 0x1234, 77, "/opt/app/app.exe", "标题", TargetMode.Focused.ToString());
            ScriptCommand.Run("function Text620() error('no window') end", default, 0, 0, "", "", "");
            ScriptCommand.Run("function elsewise() end", default, 0, 0, "", "", "");
        }
        finally
        {
            WG.LogHandler -= onLog;
        }

        Assert.Equal(3, logged.Count);
        Assert.Equal("30,40 4660 77 /opt/app/app.exe 标题 Focused", logged[0]);
        Assert.Contains("no window", logged[1]);
    }

    [Fact]
    public void TheCmdCommandDescribesItsTargetInEnvironmentVariables()
    {
        using var vars = ArrayPool<(string, string)>.Shared.UsingRent(16);
        vars.Length = 5;
        CmdCommand.AddTargetVars(vars, new TargetQuery(new Vec2(120.6, 300.2), 77, 0x1234), TargetMode.UnderCursor, "/opt/app/app.exe", "Title", 1080);

        Assert.Equal(new (string, string)[]
        {
            ("WG_TARGET_PID", "77"), ("WG_TARGET_EXE", "/opt/app/app.exe"), ("WG_TARGET_WID", "4660"), ("WG_TARGET_APP_NAME", "app.exe"),
            ("WG_TARGET_WIN_NAME", "Title"), ("WG_MOUSE_X", "120"), ("WG_MOUSE_Y", "300"), ("WG_MOUSE_Y_FLIP", "780"), ("WG_TARGET_MODE", "UnderCursor"),
        }, vars.AsSpan().ToArray());
    }
}
