/*
 * Matches the steps reported by a GestureDriver against candidate gesture intents and runs their
 * commands. When a gesture starts, OnAllowGestureStart decides whether it may go on, locates the
 * target and fills _possibleGestures. OnGestureChanged then scores every candidate on each change
 * and stores the winner in _currentMatch, and OnGestureEnd executes or drops that match. These
 * three handlers share _possibleGestures, _currentQuery, _currentMode and _currentMatch, so they
 * rely on being called in that order. While RecordingInto holds an intent, the gesture is copied
 * into that intent instead of being matched.
 */
using System.Diagnostics;
using DortaRa.RxEx;
using DortaRa.StdEx;
using DortaRa.CGMath;
using NLog;
using DortaRa.Linq;
using System;

namespace DortaRa.WGCore;

public class GestureSystem {
    private static Logger log = LogManager.GetCurrentClassLogger();

    public RxProp<GestureIntent?> RecordingInto { get; } = new();

    public RxProp<bool> Enabled { get; } = new(true);

    /// <summary>
    /// HitTest scores act as distances, lower meaning closer; candidates scoring above this are
    /// discarded.
    /// </summary>
    public double
        MinScore {
            get; set; }= .05;

    /// <summary>
    /// Used as the margin that lets a higher-level match win over a close one, and as the
    /// similarity limit in ReplaceSimilarGestures.
    /// </summary>
    public double OverrideScore { get; set; } = 0.01;

    List<(GestureIntent, BaseTarget)> _possibleGestures = new(128);

    public TargetMode TargetMode { get; set; }

    int _startTimeout = 250;
    public int StartTimeOut {
        get => _startTimeout;
        // The setter also pushes the new value to the driver's drag detector.
        set => _driver.DragDetector.StartTimeOut = _startTimeout = value;
    }


    public readonly GesturingPlatform Platform;

    private RxProp<TargetRepository> Targets => Platform.repo;

    public event Action<(Gesture raw, Vec2 start, bool recognizing)>? GestureStarted;
    public event Action<(GestureIntent? intent, bool execute, bool recording)>? Recognized;
    public event Action<(GestureIntent? intent, Gesture raw, bool start, bool recording)>? GestureEnd;

    public event Action<(GestureIntent? intent, Gesture raw)>? GestureWillExecute;

    /// <summary>
    /// Set by every constructor call, so it refers to the most recently created instance.
    /// </summary>
    public static GestureSystem? Instance { get; private set; }

    public GestureDriver _driver = null!;

    public GestureSystem(GesturingPlatform platform) {
        Instance = this;
        Platform = platform;
        this._driver = platform.driver;

        // While recording, the start timeout is set to int.MaxValue; clearing RecordingInto
        // restores StartTimeOut.
        RecordingInto.Subscribe(recording => {
            _driver.DragDetector.StartTimeOut = recording != null ? int.MaxValue : StartTimeOut;
        });

        _driver.AllowGestureStart = OnAllowGestureStart;
        _driver.Recognizer.GestureChanged += OnGestureChanged;
        _driver.GestureEnd += OnGestureEnd;
    }

    /// <summary>
    /// The return value goes back to the driver as keepGoing. In recording mode it is true unless
    /// the gesture is a single Mouse0 key-down.
    /// </summary>
    bool OnGestureEnd(Gesture raw, bool timeout) {
        log.Debug("GestureEnd: {}", raw);

        if(RecordingInto.Value != null) {
            GestureEnd?.Invoke((null, raw, false, true));
            if(raw.Steps.Count == 1 && raw.LastStep() is KeyDownStep { Key: var k } && k == Key.Mouse0)
                return false;
            return true;
        }

        log.Debug("GestureEnd: _currentMatch: {}", _currentMatch?.Item1);

        if(_currentMatch.Let(out var m)) {
            var keepGoing = true;
            _currentMatch = null;
            // m.start holds whether the intent was already executed on recognition; if it was not,
            // it runs now, unless the gesture is a click that timed out, in which case nothing
            // runs and false is returned.
            if(!m.start) {

                if(raw.IsClick() && timeout) {
                    m.start = true;
                    m.intent = null;
                    keepGoing = false;
                } else {
                    log.Debug("GestureEnd: Executing Intent: {}", m.intent);
                    GestureWillExecute?.Invoke((m.intent, m.raw));
                    m.intent.Command.Value?.Execute(m.intent, m.raw, _currentQuery, Platform.locator, _currentMode);
                }
            } else {
                // For an intent already executed on recognition, the gesture only continues when
                // it did not end by timeout.
                keepGoing = !timeout;
            }

            // The third value is true only when the intent was executed at this end.
            GestureEnd?.Invoke((m.intent, m.raw, !m.start, false));
            return keepGoing;
        }

        GestureEnd?.Invoke((null, raw, false, false));

        return false;
    }

    private TargetQuery _currentQuery;
    private TargetMode _currentMode;
    private (GestureIntent intent, Gesture raw, bool start)? _currentMatch;

    /// <summary>
    /// Keeps the lowest-scoring candidate for each target level during one OnGestureChanged call.
    /// </summary>
    Dictionary<int, (GestureIntent?, BaseTarget?, double)> _minMatchesbyLevels = new(10);

    private static readonly Stopwatch sw = new Stopwatch();
    bool OnGestureChanged(Gesture gesture) {
        if(log.IsTraceEnabled)
            log.Trace("Gesture Changed: {}", gesture);

        if(RecordingInto.Let(out var rec) != null) {
            // In recording mode a lone Mouse0 or Mouse1 key-down is not recorded; anything else
            // replaces the recorded intent's gesture with a clone.
            if(gesture.Steps.Count == 1 && gesture.FirstStep() is KeyDownStep { Key: var k } && (k == Key.Mouse0 || k == Key.Mouse1)) {
                return false;
            }
            rec.Gesture.Steps.Clear();
            gesture.CloneTo(rec.Gesture);
            Recognized?.Invoke((rec, false, true));
            return true;
        }

        if(log.IsTraceEnabled)
            sw.Restart();

        // An empty gesture also empties the candidate list, so nothing can match until the next
        // start.
        if(gesture.Steps.Count == 0)
            _possibleGestures.Clear();

        _minMatchesbyLevels.Clear();
        foreach(var (intent, target) in _possibleGestures) {
            var score = intent.Gesture.HitTest(gesture);
            if(score > MinScore) {
                continue;
            }

            var level         = target.Level();
            var (levelIntent, _, levelScore)  = _minMatchesbyLevels.GetValueOrDefault(level);
            // Ties go to the later candidate; for example, at level 2, scores 0.03 then 0.02 leave
            // 0.02.
            if(levelIntent == null || score <= levelScore)
                _minMatchesbyLevels[level] = (intent, target, score);
        }

        using var _minMatches = ListPool<(GestureIntent, BaseTarget, double)>.Shared.RentCopy(_minMatchesbyLevels.Values);
        // Sorted by ascending target level, so later entries come from higher levels.
        _minMatches.List.Sort(intentMatchLevelCmp);

        (GestureIntent? intent, BaseTarget? target, double score) _bestMatch = default;

        foreach(var (intent, target, score) in _minMatches) {
            if(_bestMatch.intent == null) {
                _bestMatch = (intent, target, score);
                continue;
            }

            var shapeDistance = intent.Gesture.HitTest(_bestMatch.intent.Gesture);
            shapeDistance = Math.Min(shapeDistance, Math.Abs(score - _bestMatch.score));
            // A later, higher-level candidate wins with a lower score, or when its shape or score
            // gap is under OverrideScore: a best of 0.04 followed by 0.045 gives a gap of 0.005,
            // below 0.01, so the higher level is taken.
            if(score < _bestMatch.score || shapeDistance < OverrideScore) {
                 _bestMatch = (intent, target, score);
            }
        }

        if(log.IsTraceEnabled && sw.ElapsedMilliseconds >= 1)
            log.Trace("GestureChanged HitTest time={}ms", sw.ElapsedMilliseconds);

        var i        = _bestMatch.intent;
        // While a stroke continues to match the same intent, nothing is executed or reported
        // again.
        if(_currentMatch?.intent == i && gesture.LastStep() is StrokeStep) {
            return true;
        }

        var lastMatch = _currentMatch;
        _currentMatch = null;
        if(i != null) {
            var executeNow = i.ExecuteOnRecognize.Value;
            _currentMatch = (i, gesture, executeNow);
            if(executeNow) {
                log.Debug("GestureChanged: execute on recognized: {}", i);

                GestureWillExecute?.Invoke((i, gesture));
                i.Command.Value?.Execute(i, gesture, _currentQuery, Platform.locator, _currentMode);

                // After executing on a key-down that is not a click, EatsLaterKeys makes the
                // recognizer ignore further moves and overwrite this step on the next key.
                if(gesture.LastStep() is KeyDownStep k)
                    k.EatsLaterKeys = !gesture.IsClick();
            }

            Recognized?.Invoke((i, executeNow, false));
            return true;
        } else if(lastMatch != null) {
            Recognized?.Invoke((null, false, false));
        }

        return false;
    }

    /// <summary>
    /// Never returns 0, so equal levels keep no fixed order.
    /// </summary>
    private static Comparison<(GestureIntent, BaseTarget, double)> intentMatchLevelCmp =
        (a, b) => a.Item2.Level() > b.Item2.Level() ? 1 : -1;

    /// <summary>
    /// In recording mode a start is allowed only when a General trigger starts with the raw
    /// gesture. Otherwise it is refused while disabled or when the trigger is fully disabled.
    /// </summary>
    bool OnAllowGestureStart((Gesture raw, Vec2 start, bool recognizeOnly) e) {
        {
            if(RecordingInto.Neq(null)) {
                var found = Targets.Value.General.Triggers.FindBy(e.raw, TriggerDef.STARTS_WITH, out var _);
                if(found && !e.recognizeOnly)
                    GestureStarted?.Invoke((e.raw, e.start, true));
                log.Info("[Recording] AllowGestureStart {}? {}", found, e.raw);
                return found;
            }

            if(!Enabled.Value) {
                log.Trace("[GestureSystem.Enabled==false] AllowGestureStart {}? false", e.raw);
                return false;
            }

            if(Targets.Value.IsTriggerFullyDisabled(e.raw)) {
                log.Trace("[Trigger FullyDisabled] AllowGestureStart {}? false", e.raw);
                return false;
            }
        }

        _currentMatch = null;
        // Gestures that begin at an edge or corner always locate targets in Focused mode.
        _currentMode = e.raw.FirstStep() is MoveToEdgeCornerStep ? TargetMode.Focused : TargetMode;
        _currentQuery = Platform.locator.Locate(e.start, _currentMode);

        _possibleGestures.Clear();

        // The start is refused when no intents are found; otherwise the matched trigger's Enabled
        // value decides.
        if(Targets.Value.GetPossibleIntents(Platform.hitter, e.raw, in _currentQuery, _possibleGestures, out var trigger)) {
            if(_possibleGestures.Count == 0) {
                log.Debug("no possible gestures for {}", e.raw);
                return false;
            }

            var allow = trigger.Enabled.Value;

            if(allow && !e.recognizeOnly)
                GestureStarted?.Invoke((e.raw, e.start, false));

            log.Debug("allow ? {}", allow);

            return allow;

        } else {
            log.Debug("no possible intents");
            return false;
        }

    }

    /// <summary>
    /// Every intent whose gesture lies within OverrideScore of compares gets a clone of gesture as
    /// its new gesture.
    /// </summary>
    public void ReplaceSimilarGestures(Gesture compares, Gesture gesture) {
        var targets = Platform.repo.Value.AsBaseTargets();
        foreach(var (target, intent, _) in FindSimilarIntents(targets, compares, OverrideScore)) {
            log.Debug("Replacing [{intent}] with new gesture.", intent);
            gesture.CloneTo(intent.Gesture);
        }
    }

    /// <summary>
    /// Yields lazily, so the caller's loop runs while these lists are being walked.
    /// </summary>
    public IEnumerable<(BaseTarget target, GestureIntent intent, double score)> FindSimilarIntents(IEnumerable<BaseTarget> targets, Gesture compares, double maxScore) {
        foreach(var target in targets) {
            foreach(var intent in target.Intents) {
                if(ReferenceEquals(compares, intent.Gesture))
                    continue; //don't compare with self

                var score = intent.Gesture.HitTest(compares);
                if(score < maxScore)
                    yield return (target, intent, score);
            }

        }
    }
}

/// <summary>
/// Scroll keys compare by device and the sign of Code only, and GetHashCode uses the same sign, so
/// equal keys hash alike: VScroll(120) equals VScroll(3) but not VScroll(-120).
/// </summary>
public readonly struct Key : IEquatable<Key> {
    public string Device { get; }
    public long Code { get; }

    public Key(string device, long code) {
        Device = device;
        Code = code;
    }

    public readonly static Key Mouse0
        = Key.Mouse(0);

    public readonly static Key Mouse1
        = Key.Mouse(1);

    public readonly static Key Mouse2
        = Key.Mouse(2);

    public const string DEVICE_MOUSE = "MOUSE";

    public bool IsMouse(long? code = null) {
        if(Device != DEVICE_MOUSE) return false;

        if(code is {} c)
            return c == Code;

        return true;
    }
    public const string DEVICE_KEYBOARD = "KEYBOARD";

    public bool IsKeyboard() => Device == DEVICE_KEYBOARD;

    public const string DEVICE_HSCROLL = "HSCROLL";
    public bool IsHScroll() => Device == DEVICE_HSCROLL;

    public const string DEVICE_VSCROLL = "VSCROLL";
    public static bool operator ==(Key left, Key right) => left.Equals(right);

    public static bool operator !=(Key left, Key right) => !left.Equals(right);

    public bool Equals(Key other) {
        if(IsScroll())
            return Device == other.Device && Math.Sign(Code) == Math.Sign(other.Code);
        else
            return Device == other.Device && Code == other.Code;
    }

    public override bool Equals(object? obj) {
         return obj is Key other && Equals(other);
    }

    public override int GetHashCode() => HashCode.Combine(Device, IsScroll()  ? Math.Sign(Code) : Code);

    public bool IsVScroll() => Device == DEVICE_VSCROLL;

    public bool IsScroll() => IsHScroll() || IsVScroll();

    public static Key Mouse(long keycode) => new(Key.DEVICE_MOUSE, keycode);
    public static Key Keyboard(long keycode) => new(Key.DEVICE_KEYBOARD, keycode);

    public static Key HScroll(long delta) => new(Key.DEVICE_HSCROLL, delta);
    public static Key VScroll(long delta) => new(Key.DEVICE_VSCROLL, delta);

    public (string device, long code) AsTuple() => (Device, Code);

    public static string Encode(Key key) => $"{key.Device}:{key.Code}";
    /// <summary>
    /// Splits at the first colon; the device part must not be empty and the rest must parse as a
    /// long, so "MOUSE:0" gives Key("MOUSE", 0).
    /// </summary>
    public static bool TryParse(string str, out Key key) {
        var colon = str.IndexOf(':');
        if(colon > 0 && colon < str.Length && long.TryParse(str[(colon + 1)..], out var n)) {
            var dev = str[..colon];
            key = new Key(dev, n);
            return true;
        }

        key = default;
        return false;
    }


    public static implicit operator Key((long Key, bool isMouse) tup) {
        return !tup.isMouse ? Key.Keyboard(tup.Key) : Key.Mouse(tup.Key);
    }

    /// <summary>
    /// Mouse codes 0 to 4 get their own symbols; any other key prints as device and code joined by
    /// an underscore.
    /// </summary>
    public override string ToString() {
        if(IsMouse()) {
            if     (Code == 0) return "◐";
            else if(Code == 1) return "◑";
            else if(Code == 2) return "◉\uFE0E";
            else if(Code == 3) return "Ⅺ";
            else if(Code == 4) return "Ⅻ";
        }

        return $"{Device}_{Code}";
    }

    public void Deconstruct(out string device, out long code) {
        device = Device;
        code = Code;
    }
}

[DortaRa.StdEx.SerializationTypeId("MoveToEdgeCorner")]
public class MoveToEdgeCornerStep: IStep {
    public RectEdgeCorner EdgeCorner { get; set; }

    public MoveToEdgeCornerStep(RectEdgeCorner value) {
        EdgeCorner = value;
    }

    /// <summary>
    /// Returns 0 for the same edge or corner and infinity otherwise, so it only ever fully matches
    /// or fully misses.
    /// </summary>
    public double HitTest(IStep step) {

        if(step is not MoveToEdgeCornerStep o || o.EdgeCorner != EdgeCorner)
            return double.PositiveInfinity;

        return 0;
    }

    public IStep Clone() => new MoveToEdgeCornerStep(EdgeCorner);

    public override string ToString() {
        return EdgeCorner switch {
            _ when EdgeCorner.AsEdge(out var edge) => edge switch {
                RectEdge.Left => "◧",
                RectEdge.Right => "◨",
                RectEdge.Top => "⬒",
                RectEdge.Bottom => "⬓",
                _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(edge)
            },
            _ when EdgeCorner.AsCorner(out var corner) => corner switch {
                RectCorner.LeftBottom => "⬋",
                RectCorner.LeftTop => "⬉\uFE0E",
                RectCorner.RightTop => "⬈",
                RectCorner.RightBottom => "⬊\uFE0E",
                _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(corner)
            },
            _ => "MoveToEdgeCornerStep UNINITED"
        };
    }

    /// <summary>
    /// A null or non-MoveToEdgeCornerStep argument scores infinity and therefore compares unequal.
    /// </summary>
    public override bool Equals(object? obj) {
        return HitTest(obj as MoveToEdgeCornerStep) == 0;
    }
}
