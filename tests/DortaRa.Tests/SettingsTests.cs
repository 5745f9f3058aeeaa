using App;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.WGCore;
using Newtonsoft.Json.Linq;
using Recognition;

namespace DortaRa.Tests;

/// <summary>
/// The user's files as SettingsStorage writes and reads them, and the files that ship beside the
/// program.
/// </summary>
public class SettingsTests
{
    static string TempDir() => Directory.CreateTempSubdirectory().FullName;

    static PointsSegment Stroke(params (double x, double y)[] points)
    {
        var s = new PointsSegment();
        foreach (var p in points)
            s.Append((Vec2)p);
        return s;
    }

    [Fact]
    public void GesturesComeBackAsTheirOwnTypesAndStillMatchADrawnPath()
    {
        var set = GestureSet.Create();
        var group = TargetGroup.Create();
        group.Name.Value = "Editors";
        set.Groups.Add(group);
        var rightDown = new GesturePath
        {
            Stroke((0, 0), (100, 0), (100, 100)),
            new ModifierTrigger(TypedId.CreateSecond(65)),
            new ModifierTrigger(TypedId.CreateThird(-1)),
            new NoModifiers(true),
            new EdgeCornerTarget((RectEdgeCorner)RectCorner.RightTop),
        };
        group.Intents.Add(new GestureIntent("Right then down", true, rightDown, null, false));
        group.Intents.Add(new GestureIntent("Left", false, new GesturePath { Stroke((100, 0), (0, 0)) }, null, true));
        set.General.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstOne) }, true));
        set.General.Triggers.Add(new TriggerDef(new GesturePath { new ModifierTrigger(TypedId.FirstZero) }, false));

        var file = Path.Combine(TempDir(), SettingsStorage.GESTURE_FILE);
        SettingsStorage.SaveGestures(set, file);
        var read = SettingsStorage.ReadGestures(file);

        Assert.Equal(set.AllTargets().Select(t => (t.GetType(), t.Id, t.Name.Value)), read.AllTargets().Select(t => (t.GetType(), t.Id, t.Name.Value)));
        Assert.Equal(new[] { true, false }, read.General.Triggers.E.Select(t => t.Enabled.Value));
        Assert.Equal(TypedId.FirstZero, ((ModifierTrigger)read.General.Triggers[1].Def[0]).Key);

        var intents = read.Groups[0].Intents;
        Assert.Equal(new[] { ("Right then down", true, false), ("Left", false, true) },
            intents.E.Select(i => (i.Name.Value, i.ExecuteOnRecognize.Value, i.DontShowName.Value)));
        var steps = intents[0].Gesture;
        Assert.Equal(rightDown.E.Select(s => s.GetType()), steps.E.Select(s => s.GetType()));
        Assert.Equal(((PointsSegment)rightDown[0]).GetPoints(), ((PointsSegment)steps[0]).GetPoints());
        Assert.Equal(TypedId.CreateSecond(65), ((ModifierTrigger)steps[1]).Key);
        Assert.True(((ModifierTrigger)steps[2]).Key.IsThird());
        Assert.True(((NoModifiers)steps[3]).IsHorizontal);
        Assert.Equal((RectEdgeCorner)RectCorner.RightTop, ((EdgeCornerTarget)steps[4]).EdgeCorner);

        var drawn = new GesturePath
        {
            Stroke((0, 0), (95, 4), (103, 98)),
            new ModifierTrigger(TypedId.CreateSecond(65)),
            new ModifierTrigger(TypedId.CreateThird(-3)),
            new ModifierTrigger(TypedId.CreateFourth(2)),
            new EdgeCornerTarget((RectEdgeCorner)RectCorner.RightTop),
        };
        Assert.Equal(rightDown.DistanceTo(drawn), steps.DistanceTo(drawn));
        Assert.True(steps.DistanceTo(drawn) < intents[1].Gesture.DistanceTo(new GesturePath { Stroke((0, 0), (100, 0)) }));
    }

    [Fact]
    public void SettingsLoadIntoTheExistingPropertiesAndTheirSubscribersHearIt()
    {
        var settings = AppSettings.Instance();
        var file = Path.Combine(TempDir(), SettingsStorage.SETTING_FILE);
        var pathWidth = settings.PathLineWidth;
        settings.StartDragTimeout.Value = 420;
        settings.PathColorRecognized.Value = new Rgba(1, 2, 3, 4);
        settings.TargetMode.Value = TargetMode.Focused;
        settings.PauseResumeHotkey.Value = "hotkey";
        settings.PathLineWidth.Value = 3.5f;
        SettingsStorage.SaveSettings(null, file);

        settings.StartDragTimeout.Value = 0;
        settings.PathColorRecognized.Value = default;
        settings.TargetMode.Value = TargetMode.UnderCursor;
        settings.PauseResumeHotkey.Value = null;
        settings.PathLineWidth.Value = 1f;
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

    static string Resource(string name) => AppEnvironment.GetResourcePath(name, Resources.StringTable.Text228(), Resources.StringTable.Text208());

    [Fact]
    public void TheShippedFilesAreFoundAndLoad()
    {
        Assert.Equal(new[] { Resources.StringTable.Text210() }, AppEnvironment.GetResourceNames(Resources.StringTable.Text208()));
        var dictionary = Resource(Resources.StringTable.Text227());
        Assert.Equal(Resources.StringTable.Text210(), Path.GetFileName(Path.GetDirectoryName(dictionary)));
        Assert.NotEmpty(Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(dictionary)));

        var settings = AppSettings.Instance();
        settings.ShowStatusIcon.Value = false;
        settings.StartDragTimeout.Value = 0;
        SettingsStorage.LoadSettings(settings, Resource(Resources.StringTable.Text232()));

        Assert.True(settings.ShowStatusIcon.Value);
        Assert.Equal(250, settings.StartDragTimeout.Value);
        Assert.True(settings.LabelColorExecuted.Value.A > 0);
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

        var file = Directory.GetFiles(dir).Single();
        var json = JObject.Parse(File.ReadAllText(file));
        Assert.Equal("someone", (string)json["User"]);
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
