using System.Buffers;
using System.Reactive.Linq;
using App;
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
    /// <summary>
    /// Reduces a key string to its sequence of key and down flag, dropping characters and messages,
    /// so recorded and parsed input compare directly.
    /// </summary>
    static (Keys, bool)[] DownsAndUps(string keys, bool textByDefault, bool diffLR)
        => new InputSender(keys, textByDefault, diffLR).Concated.Select(k => (k.Key, k.IsDown)).ToArray();

    [Fact]
    public void RecordedKeysAreStoredAsAKeyStringThatSendsTheSameDownsAndUps()
    {
        var recorded = new List<(Keys, bool)> { (Keys.LControlKey, true), (Keys.RShiftKey, true), (Keys.T, true), (Keys.T, false), (Keys.RShiftKey, false), (Keys.LControlKey, false) };

        // Without sides, LControlKey and RShiftKey collapse to the plain ^ and + prefixes.
        var plain = KeysByKeyList(recorded, false, false);
        Assert.Equal("^+t", plain);
        // Parsing the plain string gives ControlKey and ShiftKey, not the recorded left and right
        // keys.
        Assert.Equal(new[] { (Keys.ControlKey, true), (Keys.ShiftKey, true), (Keys.T, true), (Keys.T, false), (Keys.ShiftKey, false), (Keys.ControlKey, false) }, DownsAndUps(plain, false, false));

        var sided = KeysByKeyList(recorded, false, true);
        // With sides on, a bare ^ stands for the left control and > marks the right shift, so the
        // string parses back to exactly the recorded keys.
        Assert.Equal("^>+t", sided);
        Assert.Equal(recorded.ToArray(), DownsAndUps(sided, false, true));
        // The display text carries no side marker.
        Assert.Equal("Ctrl+Shift+T", TextByKeys(sided, false, true));
        // The SendKeys editor records with sides; a command that does not tell them apart sends the plain modifiers.
        Assert.Equal(DownsAndUps(plain, false, false), DownsAndUps(sided, false, false));

        // A modifier pressed and released alone is stored by its name; a key left down, as down only.
        var lone = KeysByKeyList(new() { (Keys.LMenu, true), (Keys.LMenu, false), (Keys.F5, true) }, false, false);
        // Menu is written by its plain name although LMenu was recorded, since sides are off here.
        Assert.Equal("{Menu}{F5 down}", lone);
        Assert.Equal(new[] { (Keys.Menu, true), (Keys.Menu, false), (Keys.F5, true) }, DownsAndUps(lone, false, false));
    }

    [Fact]
    public void NamedKeysGroupsAndTextByDefault()
    {
        // "{Tab 2}" repeats a whole down and up twice; "enter" in lower case still names Return.
        Assert.Equal(new[] { (Keys.Return, true), (Keys.Return, false), (Keys.Tab, true), (Keys.Tab, false), (Keys.Tab, true), (Keys.Tab, false) },
            DownsAndUps("{enter}{Tab 2}", false, false));
        // The parenthesised group keeps LWin down around every key in it and releases it after the
        // last one.
        Assert.Equal(new[] { (Keys.LWin, true), (Keys.D, true), (Keys.D, false), (Keys.E, true), (Keys.E, false), (Keys.LWin, false) },
            DownsAndUps("#(de)", false, false));

        // Keys by default: letters are keys whatever their case; text by default: they are typed,
        // except after a modifier.
        Assert.Equal(new[] { (Keys.H, true), (Keys.H, false), (Keys.I, true), (Keys.I, false) }, DownsAndUps("Hi", false, false));
        var typed = new List<KeyInput>();
        // In text mode letters keep their case as Packet characters, ^ still modifies the next
        // key, and the braced caret is typed as a literal.
        Parse("Hi^a{^}", typed, true, false);
        Assert.Equal(new[]
        {
            new KeyInput(Keys.Packet, true, 'H'), new KeyInput(Keys.Packet, false, 'H'), new KeyInput(Keys.Packet, true, 'i'), new KeyInput(Keys.Packet, false, 'i'),
            new KeyInput(Keys.ControlKey, true), new KeyInput(Keys.A, true), new KeyInput(Keys.A, false), new KeyInput(Keys.ControlKey, false),
            new KeyInput(Keys.Packet, true, '^'), new KeyInput(Keys.Packet, false, '^'),
        }, typed);

        // Mouse buttons become mouse messages, which make SendKeysCommand pin the cursor.
        Assert.All(new InputSender("{LButton}{XButton2}", false, false).Concated, k => Assert.InRange((int)k.Message, 512, 526));
        // Key strokes stay outside the mouse range asserted above, so a plain ^c does not pin the
        // cursor.
        Assert.All(new InputSender("^c", false, false).Concated, k => Assert.InRange((int)k.Message, 256, 257));
    }

    /// <summary>
    /// Each case breaks the syntax differently: an unclosed brace, an unknown name, a count that is
    /// not a number, a modifier with no key after it, and parentheses without a partner.
    /// </summary>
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
        // For the same strings TextByKeys answers null instead of throwing.
        Assert.Null(TextByKeys(keys, false, false));
    }

    [Fact]
    public void TheSendKeysCommandShowsRefusedKeysAndSwallowsKeysWhileMapping()
    {
        var command = new SendKeysCommand("^c", false, SendKeysCommand.SendMode.Mapping, false, true, false);
        Assert.Equal("Ctrl+C", command.RecordingKeys.Value);
        // Mapping mode answers a key press with Secondary; DownUp below answers Primary.
        Assert.Equal(ShellRegion.Secondary, ((ICommand)command).OnKeyDown(TypedId.CreateSecond((long)Keys.A)));

        command.Keys.Value = "{Enter";
        // A refused string shows this message key in place of display text rather than throwing.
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
            // Text620 receives the target as pos, window id, process id, exe, title and mode;
            // 0x1234 logs as 4660 and the non-ASCII title arrives unchanged.
            ScriptCommand.Run("""
                function Text620(pos, wid, pid, exe, title, mode)
                  WG.Log('{0},{1} {2} {3} {4} {5} {6}', pos.x, pos.y, wid, pid, exe, title, mode)
                end
                """, new POINT { x = 30, y = 40 }, 0x1234, 77, "/opt/app/app.exe", "标题", TargetMode.Focused.ToString());
            // An error raised in the script is logged rather than thrown out of Run.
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
    public void AScriptRunsAProgramWithVariablesFromATableAndReadsWhatItPrints()
    {
        // Both commands echo the variable and then copy standard input, so the output shows that
        // both the table's variable and the typed input reached the program.
        var (file, args) = OperatingSystem.IsWindows() ? ("cmd.exe", "/c \"echo %WG_X%& more\"") : ("/bin/sh", "-c \"echo $WG_X; cat\"");
        var logged = new List<string>();
        Action<string> onLog = logged.Add;
        WG.LogHandler += onLog;
        try
        {
            ScriptCommand.Run($$"""
                function Text620()
                  local out = WG.Run([[{{file}}]], true, [[{{args}}]], 'typed', { WG_X = 'from lua' }, [[{{Path.GetTempPath()}}]])
                  WG.Log(out.StdOut)
                end
                """, default, 0, 0, "", "", "");
        }
        finally
        {
            WG.LogHandler -= onLog;
        }

        // TrimEntries strips the carriage returns cmd.exe writes, so both platforms give the same
        // two lines.
        Assert.Equal(new[] { "from lua", "typed" }, Assert.Single(logged).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public async Task ARunThatWaitsReadsAProgramThatWritesMuchToStandardError()
    {
        // Standard error gets more than a pipe usually buffers before "done" reaches standard
        // output; reading one stream to its end before the other would leave the child blocked,
        // and the 30 second limit turns that into a failure.
        var (file, args) = OperatingSystem.IsWindows() ? ("cmd.exe", "/c \"(for /l %i in (1,1,30000) do @echo %i 1>&2) & echo done\"") : ("/bin/sh", "-c \"seq 1 100000 >&2; echo done\"");
        var run = Task.Run(() => WG.Run(file, true, args));
        var command = Task.Run(() => WindowUtilities.RunCommand(file, args));

        await Task.WhenAll(run, command).WaitAsync(TimeSpan.FromSeconds(30));
        foreach (var output in new[] { await run, await command })
        {
            Assert.Equal("done", output.StdOut.Trim());
            // Only the tail is checked: the last number shows standard error was read to its end.
            Assert.EndsWith(OperatingSystem.IsWindows() ? "30000" : "100000", output.StdError.Trim());
        }
    }

    [Fact]
    public void TheRunAppCommandMatchesWindowsByItsEditedClassPattern()
    {
        // The regex flag is set before the pattern, so the pattern is handled as a regex.
        var command = new RunAppCommand { IsWinClassRegex = { Value = true } };
        command.WinClass.Value = "Edit.*";
        // The result is discarded; the call only has to get past the pattern.
        _ = command.Execute(null!, null!, default, null!, TargetMode.Focused);

        // The edited pattern is taken up again; an invalid regex surfaces as an ArgumentException,
        // which RegexParseException derives from.
        command.WinClass.Value = "Edit(";
        Assert.ThrowsAny<ArgumentException>(() => command.Execute(null!, null!, default, null!, TargetMode.Focused));
    }

    [Fact]
    public void TheCmdCommandDescribesItsTargetInEnvironmentVariables()
    {
        using var vars = ArrayPool<(string, string)>.Shared.UsingRent(16);
        // A Length set before the call is not kept: afterwards the span holds just the nine target
        // entries.
        vars.Length = 5;
        // Coordinates are cut, not rounded: 120.6 gives 120. WG_MOUSE_Y_FLIP is 1080 - 300 = 780,
        // the id 0x1234 is written as 4660, and the app name is the exe's file name.
        CmdCommand.AddTargetVars(vars, new TargetQuery(new Vec2(120.6, 300.2), 77, 0x1234), TargetMode.UnderCursor, "/opt/app/app.exe", "Title", 1080);

        Assert.Equal(new (string, string)[]
        {
            ("WG_TARGET_PID", "77"), ("WG_TARGET_EXE", "/opt/app/app.exe"), ("WG_TARGET_WID", "4660"), ("WG_TARGET_APP_NAME", "app.exe"),
            ("WG_TARGET_WIN_NAME", "Title"), ("WG_MOUSE_X", "120"), ("WG_MOUSE_Y", "300"), ("WG_MOUSE_Y_FLIP", "780"), ("WG_TARGET_MODE", "UnderCursor"),
        }, vars.AsSpan().ToArray());
    }

    [Fact]
    public void TheSevenCommandsSurviveAGestureFileRoundTripWithTheirSettings()
    {
        // Created through the registry rather than with new.
        T Make<T>() where T : ICommand => (T)CommandRegistry.Instance().Create(typeof(T));
        var sendKeys = Make<SendKeysCommand>();
        (sendKeys.Keys.Value, sendKeys.Secured.Value, sendKeys.Mode.Value) = ("^c", true, SendKeysCommand.SendMode.Toggle);
        (sendKeys.UseTextByDefaultSyntax.Value, sendKeys.ActivateTargetWindow.Value, sendKeys.DiffLeftRightModifiers.Value) = (true, false, true);
        var runApp = Make<RunAppCommand>();
        (runApp.Path.Value, runApp.Cmd.Value, runApp.ActivationMethod.Value, runApp.SendKeys.Value, runApp.AsAdmin.Value) = ("/apps/editor.exe", "--new", AppActivation.SendKeys, "^n", true);
        (runApp.MatchWinClass.Value, runApp.IsWinClassRegex.Value, runApp.WinClass.Value) = (false, true, "Edit.*");
        (runApp.MatchWinTitle.Value, runApp.IsWinTitleRegex.Value, runApp.WinTitle.Value) = (true, false, "Doc");
        var webSearch = Make<WebSearchCommand>();
        webSearch.Engine.Value = "https://duckduckgo.com/?q={WG_SELECTED_TEXT}";
        var windowControl = Make<WindowControlCommand>();
        (windowControl.Command.Value, windowControl.AllowChild.Value) = (WindowControlCommand.WinCmd.WINDOW_CLOSE, true);
        var cmd = Make<CmdCommand>();
        (cmd.Code.Value, cmd.AutoSetWorkDir.Value, cmd.AsAdmin.Value) = ("echo %WG_TARGET_PID%", true, true);
        var script = Make<ScriptCommand>();
        script.Code.Value = "function Text620() end";
        var menu = Make<MenuCommand>();
        menu.Commands.AddRange(new[] { new MenuCommandItem("Copy", sendKeys.Clone()), new MenuCommandItem("Close", windowControl.Clone()) });
        menu.Columns.Value = 3;

        var set = GestureSet.Create();
        foreach (var command in new ICommand[] { sendKeys, runApp, webSearch, windowControl, cmd, script, menu })
            set.General.Intents.Add(new GestureIntent(command.GetType().Name, false, new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, command, false));
        // A fresh temporary directory, so an older gesture file cannot be read back.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, SettingsStorage.GESTURE_FILE);
        SettingsStorage.SaveGestures(set, file);
        var read = SettingsStorage.ReadGestures(file).General.Intents.E.Select(i => i.Command.Value).ToArray();

        Assert.Equal(new[] { typeof(SendKeysCommand), typeof(RunAppCommand), typeof(WebSearchCommand), typeof(WindowControlCommand), typeof(CmdCommand), typeof(ScriptCommand), typeof(MenuCommand) },
            read.Select(c => c.GetType()));
        var s = (SendKeysCommand)read[0];
        Assert.Equal(("^c", true, SendKeysCommand.SendMode.Toggle, true, false, true),
            (s.Keys.Value, s.Secured.Value, s.Mode.Value, s.UseTextByDefaultSyntax.Value, s.ActivateTargetWindow.Value, s.DiffLeftRightModifiers.Value));
        var r = (RunAppCommand)read[1];
        Assert.Equal(("/apps/editor.exe", "--new", AppActivation.SendKeys, "^n", true, false, true, "Edit.*", true, false, "Doc"),
            (r.Path.Value, r.Cmd.Value, r.ActivationMethod.Value, r.SendKeys.Value, r.AsAdmin.Value, r.MatchWinClass.Value, r.IsWinClassRegex.Value, r.WinClass.Value,
             r.MatchWinTitle.Value, r.IsWinTitleRegex.Value, r.WinTitle.Value));
        Assert.Equal(webSearch.Engine.Value, ((WebSearchCommand)read[2]).Engine.Value);
        var w = (WindowControlCommand)read[3];
        Assert.Equal((WindowControlCommand.WinCmd.WINDOW_CLOSE, true), (w.Command.Value, w.AllowChild.Value));
        var c = (CmdCommand)read[4];
        Assert.Equal(("echo %WG_TARGET_PID%", true, true), (c.Code.Value, c.AutoSetWorkDir.Value, c.AsAdmin.Value));
        Assert.Equal(script.Code.Value, ((ScriptCommand)read[5]).Code.Value);
        var m = (MenuCommand)read[6];
        Assert.Equal(3, m.Columns.Value);
        // The Close item holds no SendKeysCommand, so its keys read as null.
        Assert.Equal(new[] { ("Copy", "^c"), ("Close", null) }, m.Commands.E.Select(i => (i.Name.Value, (i.Command.Value as SendKeysCommand)?.Keys.Value)));
        Assert.Equal(WindowControlCommand.WinCmd.WINDOW_CLOSE, ((WindowControlCommand)m.Commands[1].Command.Value).Command.Value);

        // What the views show for each command.
        Assert.Equal(new[] { "******", "editor.exe", "Web:duckduckgo.com", "WINDOW_CLOSE", "cmd> echo %WG_TARGET_PID%", "Text552", "2 WG_NAME_CMD_MENU_TITLE" },
            read.Select(command => command.Description(t => t).FirstAsync().Wait()));
    }
}
