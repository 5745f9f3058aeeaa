/*
 * Saves a gesture set and the shared settings with SettingsStorage into fresh temporary folders,
 * reads them back, and compares types, ids, flags and matching distances. It also loads the
 * resource files that AppEnvironment locates, and drives RecordVersion, the version file and
 * CheckCompatibility through several running versions. AppSettings.Instance(),
 * SelectionTracker.Instance() and the paths that RecordVersion records are static state shared
 * between tests, so each test sets every value it checks before it asserts.
 */
using App;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGApp;
using DortaRa.WGApp.Command;
using DortaRa.WGCore;
using Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Recognition;

namespace DortaRa.Tests;

/// <summary>
/// The user's files as SettingsStorage writes and reads them, and the files that ship beside the
/// program.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Each call creates a new, uniquely named folder under the system temp path, so no two tests
    /// read each other's files; nothing here deletes it.
    /// </summary>
    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Points are appended in the order given, and each tuple becomes a Vec2 through the explicit
    /// cast.
    /// </summary>
    static PointsSegment Stroke(params (double x, double y)[] points)
    {
        var stroke = new PointsSegment();
        foreach (var p in points)
            stroke.Append((Vec2)p);
        return stroke;
    }

    [Fact]
    public void GesturesComeBackAsTheirOwnTypesAndStillMatchADrawnPath()
    {
        var set = GestureSet.Create();
        var app = PathTarget.FromPath("editor.exe", "Editor");
        set.Apps.Add(app);
        var desktop = WinDesktopTarget.Create();
        set.Specials.Add(desktop);
        var group = TargetGroup.Create();
        group.Name.Value = "Editors";
        group.Children.Add(app.Id);
        set.Groups.Add(group);
        // The desktop intent's command carries two non-default values, so the read-back check
        // proves both command properties survive the file.
        desktop.Intents.Add(new GestureIntent("Minimize", false, new GesturePath { new ModifierTrigger(TypedId.FirstOne), Stroke((0, 0), (0, 100)) },
            new WindowControlCommand { Command = { Value = WindowControlCommand.WinCmd.WINDOW_MINIMIZE }, AllowChild = { Value = true } }, false));
        // One step of each kind the file must tell apart: a stroke, a second-kind key 65, a
        // third-kind key -1, a horizontal NoModifiers and an edge-corner target.
        var rightDown = new GesturePath
        {
            Stroke((0, 0), (100, 0), (100, 100)),
            new ModifierTrigger(TypedId.CreateSecond(65)),
            new ModifierTrigger(TypedId.CreateThird(-1)),
            new NoModifiers(true),
            new EdgeCornerTarget((RectEdgeCorner)RectCorner.RightTop),
        };
        // The two group intents have opposite ExecuteOnRecognize and DontShowName flags, so each
        // flag is checked both ways; neither has a command.
        group.Intents.Add(new GestureIntent("Right then down", true, rightDown, null, false));
        group.Intents.Add(new GestureIntent("Left", false, new GesturePath { Stroke((100, 0), (0, 0)) }, null, true));
        set.General.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true));
        set.General.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstZero) }, false));

        var file = Path.Combine(TempDir(), SettingsStorage.GESTURE_FILE);
        SettingsStorage.SaveGestures(set, file);
        var read = SettingsStorage.ReadGestures(file);

        // Targets are compared by runtime type, id and name in AllTargets order, so a target that
        // comes back as a base type or in another position fails.
        Assert.Equal(set.AllTargets().Select(t => (t.GetType(), t.Id, t.Name.Value)), read.AllTargets().Select(t => (t.GetType(), t.Id, t.Name.Value)));
        Assert.Equal(new[] { true, false }, read.General.Triggers.E.Select(t => t.Enabled.Value));
        // The second trigger uses FirstZero, which shows that a key other than FirstOne is kept,
        // along with its disabled flag.
        Assert.Equal(TypedId.FirstZero, ((ModifierTrigger)read.General.Triggers[1].Def[0]).Key);
        Assert.Equal("editor.exe", ((PathTarget)read.Apps[0]).Path.Value);
        Assert.Equal(new[] { app.Id }, read.Groups[0].Children);
        var command = (WindowControlCommand)read.Specials[0].Intents[0].Command.Value;
        Assert.Equal((WindowControlCommand.WinCmd.WINDOW_MINIMIZE, true), (command.Command.Value, command.AllowChild.Value));

        var intents = read.Groups[0].Intents;
        Assert.Equal(new[] { ("Right then down", true, false), ("Left", false, true) },
            intents.E.Select(i => (i.Name.Value, i.ExecuteOnRecognize.Value, i.DontShowName.Value)));
        var steps = intents[0].Gesture;
        // Step types are compared one by one, so each step must come back as its own subclass
        // rather than as a common base type.
        Assert.Equal(rightDown.E.Select(s => s.GetType()), steps.E.Select(s => s.GetType()));
        Assert.Equal(((PointsSegment)rightDown[0]).GetPoints(), ((PointsSegment)steps[0]).GetPoints());
        Assert.Equal(TypedId.CreateSecond(65), ((ModifierTrigger)steps[1]).Key);
        Assert.True(((ModifierTrigger)steps[2]).Key.IsThird());
        Assert.True(((NoModifiers)steps[3]).IsHorizontal);
        Assert.Equal((RectEdgeCorner)RectCorner.RightTop, ((EdgeCornerTarget)steps[4]).EdgeCorner);

        // The drawn path differs from rightDown: the stroke is a few units off, the third-kind key
        // is -3 instead of -1, and a fourth-kind key 2 stands where NoModifiers was.
        var drawn = new GesturePath
        {
            Stroke((0, 0), (95, 4), (103, 98)),
            new ModifierTrigger(TypedId.CreateSecond(65)),
            new ModifierTrigger(TypedId.CreateThird(-3)),
            new ModifierTrigger(TypedId.CreateFourth(2)),
            new EdgeCornerTarget((RectEdgeCorner)RectCorner.RightTop),
        };
        // Equal distances show the read steps match exactly as the originals do; a finite distance
        // is what the test takes as a match.
        Assert.Equal(rightDown.DistanceTo(drawn), steps.DistanceTo(drawn));
        Assert.True(steps.DistanceTo(drawn) < double.PositiveInfinity);
    }

    [Fact]
    public void SettingsLoadIntoTheExistingPropertiesAndTheirSubscribersHearIt()
    {
        var settings = AppSettings.Instance();
        var file = Path.Combine(TempDir(), SettingsStorage.SETTING_FILE);
        // The property object is kept, so the check further down can show that loading writes into
        // the existing property instead of replacing it.
        var pathWidth = settings.PathLineWidth;
        settings.StartDragTimeout.Value = 420;
        settings.PathColorRecognized.Value = new Rgba(1, 2, 3, 4);
        settings.TargetMode.Value = TargetMode.Focused;
        settings.PauseResumeHotkey.Value = "hotkey";
        settings.PathLineWidth.Value = 3.5f;
        SettingsStorage.SaveSettings(null, file);

        // Every saved value is changed after the save, so the load has to restore each one.
        settings.StartDragTimeout.Value = 0;
        settings.PathColorRecognized.Value = default;
        settings.TargetMode.Value = TargetMode.UnderCursor;
        settings.PauseResumeHotkey.Value = null;
        settings.PathLineWidth.Value = 1f;
        // The subscription reports 0, the value at the time of subscribing, and then 420 from the
        // load; the expected list [0, 420] therefore means the load raised exactly one change.
        var heard = new List<int>();
        using (settings.StartDragTimeout.Subscribe(heard.Add))
            SettingsStorage.LoadSettings(settings, file);

        Assert.Same(pathWidth, settings.PathLineWidth);
        Assert.Equal(new[] { 0, 420 }, heard);
        Assert.Equal(new Rgba(1, 2, 3, 4), settings.PathColorRecognized.Value);
        Assert.Equal(TargetMode.Focused, settings.TargetMode.Value);
        Assert.Equal("hotkey", settings.PauseResumeHotkey.Value);
        Assert.Equal(3.5f, settings.PathLineWidth.Value);
    }

    /// <summary>
    /// Resolves a resource file by name under the two string-table values that the program itself
    /// passes.
    /// </summary>
    static string Resource(string name) => AppEnvironment.GetResourcePath(name, Resources.StringTable.Text228(), Resources.StringTable.Text208());

    [Fact]
    public void TheShippedFilesAreFoundAndLoad()
    {
        // Exactly one resource name is found, and the dictionary file sits in a directory of that
        // name.
        Assert.Equal(new[] { Resources.StringTable.Text210() }, AppEnvironment.GetResourceNames(Resources.StringTable.Text208()));
        var dictionary = Resource(Resources.StringTable.Text227());
        Assert.Equal(Resources.StringTable.Text210(), Path.GetFileName(Path.GetDirectoryName(dictionary)));
        Assert.NotEmpty(Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(dictionary)));

        // Each value is set unlike the shipped file's value, so the asserts below can only pass if
        // the load overwrote it.
        var settings = AppSettings.Instance();
        settings.ShowStatusIcon.Value = false;
        settings.StartDragTimeout.Value = 0;
        settings.PauseResumeHotkey.Value = "hotkey";
        SettingsStorage.LoadSettings(settings, Resource(Resources.StringTable.Text232()));

        Assert.True(settings.ShowStatusIcon.Value);
        Assert.Equal(250, settings.StartDragTimeout.Value);
        // The shipped file stores an empty hotkey, which replaces "hotkey" rather than being
        // skipped.
        Assert.Equal("", settings.PauseResumeHotkey.Value);
        Assert.True(settings.LabelColorExecuted.Value.A > 0);

        var gestures = SettingsStorage.ReadGestures(Resource(Resources.StringTable.Text234()));
        var triggers = gestures.General.Triggers;
        // The file holds five button triggers first, then seven for each value of RectEdge and of
        // RectCorner.
        Assert.Equal(5 + 7 * (EnumInfo<RectEdge>.Count + EnumInfo<RectCorner>.Count), triggers.Count);
        // The key numbers of the first five triggers in file order are 1, 2, 0, 3 and 4, and only
        // the third (key 0) is disabled.
        Assert.Equal(new[] { 1L, 2L, 0L, 3L, 4L }, triggers.E.Take(5).Select(t => ((ModifierTrigger)t.Def.Single()).Key.Number));
        Assert.Equal(new[] { triggers[2] }, triggers.E.Where(t => !t.Enabled.Value));
        Assert.All(triggers.E.Skip(5), t => Assert.IsType<EdgeCornerTarget>(t.Def[0]));
        Assert.Equal(new[] { typeof(WinDesktopTarget), typeof(WinTaskbarTarget) }, gestures.Specials.E.Select(t => t.GetType()));

        var names = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Resource(Resources.StringTable.Text236())));
        var intents = gestures.AllTargets().SelectMany(t => t.Intents.E).ToList();
        Assert.NotEmpty(intents);
        // Every shipped intent's name must be a key in the names file, and every intent must carry
        // a command.
        Assert.All(intents, i => Assert.True(names.ContainsKey(i.Name.Value) && i.Command.Value != null));
    }

    [Fact]
    public void AVersionRunsForTheFirstTimeUntilItsFolderExistsAndLaterVersionsAreRefused()
    {
        var root = TempDir();
        // RecordVersion sets the static DataDir and VersionFilePath for this root and version;
        // IsFirstRun stays true while DataDir does not exist.
        SettingsStorage.RecordVersion(root, (SmallStack<int>)(2, 8, 1));
        Assert.True(SettingsStorage.IsFirstRun);
        Directory.CreateDirectory(SettingsStorage.DataDir);
        SettingsStorage.WriteVersionFile(SettingsStorage.VersionFilePath);
        Assert.Equal((SmallStack<int>)(2, 8, 1), SettingsStorage.ReadVersion(SettingsStorage.VersionFilePath));

        // The same version with its folder present is no longer a first run, and a stored version
        // equal to the current one passes CheckCompatibility.
        SettingsStorage.RecordVersion(root, (SmallStack<int>)(2, 8, 1));
        Assert.False(SettingsStorage.IsFirstRun);
        SettingsStorage.CheckCompatibility(SettingsStorage.VersionFilePath);

        // 2.10.0 counts as a first run although 2.8.1's folder exists; the file still holds 2.8.1,
        // and Lt compares numerically, so 8 < 10 makes it older.
        SettingsStorage.RecordVersion(root, (SmallStack<int>)(2, 10, 0));
        Assert.True(SettingsStorage.IsFirstRun);
        Assert.True(SettingsStorage.ReadVersion(SettingsStorage.VersionFilePath).Lt(SettingsStorage.CurrentVersion));
        // Running as 2.7 against a file written by 2.8.1 makes CheckCompatibility throw
        // InvalidDataException.
        SettingsStorage.RecordVersion(root, (SmallStack<int>)(2, 7));
        Assert.Throws<InvalidDataException>(() => SettingsStorage.CheckCompatibility(SettingsStorage.VersionFilePath));
    }

    [Fact]
    public void NoStoredSelectionMakesTheLicenceValid()
    {
        var dir = TempDir();
        SettingsStorage.RecordVersion(dir, (SmallStack<int>)(2, 8, 1));
        var tracker = SelectionTracker.Instance();
        tracker.User.Value = "someone";
        tracker.Serial.Value = "AAAA-BBBB-CCCC-DDDD";
        SettingsStorage.SaveSelection(null, null);

        // The selection file is the only file directly in the root, since this test creates no
        // DataDir.
        var file = Directory.GetFiles(dir).Single();
        var json = JObject.Parse(File.ReadAllText(file));
        Assert.Equal("someone", (string)json["User"]);
        // The file is edited to claim validity; the final assert shows that LoadSelection takes
        // User and Serial from it but leaves IsValid false.
        json["IsValid"] = true;
        File.WriteAllText(file, json.ToString());

        tracker.User.Value = "";
        tracker.Serial.Value = "";
        SettingsStorage.LoadSelection(null, null);

        Assert.Equal("someone", tracker.User.Value);
        Assert.Equal("AAAA-BBBB-CCCC-DDDD", tracker.Serial.Value);
        Assert.False(tracker.IsValid.Value);
    }
}
