/*
 * Holds the application's user settings as one shared instance whose reactive properties are each
 * exposed through a getter over a readonly field. Most fields are built by rx, which attaches a
 * handler that logs the new value at debug level, tagged with the name passed in, when a change is
 * reported as not equal. Language, PauseResumeHotkey, StrokeMinMove and DisableInFullscreen are
 * constructed directly, so their changes are not logged. ChangeCallback and Language carry
 * NonSerialized, which sets them apart from the other members when the settings are serialized.
 */
using NLog;
using DortaRa.CGMath;
using DortaRa.RxEx;
using DortaRa.WGCore;
using Resources;

namespace App;

class AppSettings
{
    private static Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Every call in this class passes name explicitly, so the CallerMemberName default is never
    /// used here.
    /// </summary>
    static RxProp<T> rx<T>(T init=default, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        return new RxProp<T>(init, (_, _, newValue, change) =>
        {
            // Setting a property to a value equal to its current one is reported with a different
            // change kind, so it is not logged.
            if(change == PropChange.neq)
                _logger.Debug("> {name}: {x2}", name, newValue);

            return default;
        });
    }

    [NonSerialized] 
    public Action? ChangeCallback;
    
    /// <summary>
    /// Created when the type is initialized. Instance returns this same object on every call, so
    /// all callers share its properties.
    /// </summary>
    static readonly AppSettings _sharedInstance = new AppSettings();
    public static AppSettings Instance() => _sharedInstance;

    public RxProp<bool> AutoStart => _AutoStart;
    readonly RxProp<bool> _AutoStart = rx(false, StringTable.Text372());
    
    public RxProp<bool> PrefWindowTopmost => _PrefWindowTopmost;
    readonly RxProp<bool> _PrefWindowTopmost = rx(false, StringTable.Text373());

    public RxProp<int> StartDragTimeout => _StartDragTimeout;
    readonly RxProp<int> _StartDragTimeout = rx(0, StringTable.Text374());

    public RxProp<bool> ShowStartDragTimeoutIndicator => _ShowStartDragTimeoutIndicator;
    readonly RxProp<bool> _ShowStartDragTimeoutIndicator = rx(false, StringTable.Text375());
    
    public RxProp<bool> ShowPath => _ShowPath;
    readonly RxProp<bool> _ShowPath = rx(false, StringTable.Text376());
    
    public RxProp<bool> ShowGestureName => _ShowGestureName;
    readonly RxProp<bool> _ShowGestureName = rx(false, StringTable.Text377());
    
    public RxProp<bool> ShowStatusIcon => _ShowStatusIcon;
    readonly RxProp<bool> _ShowStatusIcon = rx(false, StringTable.Text378());

    public RxProp<Rgba> PathColorNormal => _PathColorNormal;
    readonly RxProp<Rgba> _PathColorNormal = rx(new Rgba(), StringTable.Text379());

    public RxProp<Rgba> PathColorRecognized => _PathColorRecognized;
    readonly RxProp<Rgba> _PathColorRecognized = rx(new Rgba(), StringTable.Text380());

    public RxProp<Rgba> LabelColorNormal => _LabelColorNormal;
    readonly RxProp<Rgba> _LabelColorNormal = rx(new Rgba(), StringTable.Text381());

    public RxProp<Rgba> LabelColorExecuted => _LabelColorExecuted;
    readonly RxProp<Rgba> _LabelColorExecuted = rx(new Rgba(), StringTable.Text382());

    public RxProp<TargetMode> TargetMode => _TargetMode;
    readonly RxProp<TargetMode> _TargetMode = rx(DortaRa.WGCore.TargetMode.UnderCursor, StringTable.Text383());

    public RxProp<float> PathLineWidth => _PathLineWidth;
    readonly RxProp<float> _PathLineWidth = rx(2.0f, StringTable.Text384());

    public RxProp<float> LabelBorderWidth => _LabelBorderWidth;
    readonly RxProp<float> _LabelBorderWidth = rx(1.0f, StringTable.Text385());

    public RxProp<float> PathBorderWidth => _PathBorderWidth;
    readonly RxProp<float> _PathBorderWidth = rx(1.0f, StringTable.Text386());

    /// <summary>
    /// The field is named _GesturePos but backs GestureNamePos, and the obsolete GesturePos below
    /// returns the same RxProp object. A change made through either name is therefore seen through
    /// both.
    /// </summary>
    public RxProp<float> GestureNamePos => _GesturePos;
    readonly RxProp<float> _GesturePos = rx(0.75f, StringTable.Text387());

    [Obsolete]
    public RxProp<float> GesturePos => GestureNamePos;

    /// <summary>
    /// Returns false unconditionally and reads none of the properties, DisableInFullscreen
    /// included.
    /// </summary>
    public bool IsDisabled() => false;

    public RxProp<string?> SkipVersion => _SkipVersion;
    /// <summary>
    /// The explicit type argument is needed because a bare null cannot infer T.
    /// </summary>
    readonly RxProp<string?> _SkipVersion = rx<string?>(null, StringTable.Text388());

    [NonSerialized]
    public readonly RxProp<string> Language = new RxProp<string>(StringTable.Text211());

    public RxProp<bool> FadeOutExecuted => _FadeOutExecuted;
    readonly RxProp<bool> _FadeOutExecuted = rx(false, StringTable.Text389());

    public RxProp<string?> PauseResumeHotkey => _PauseResumeHotkey;
    /// <summary>
    /// Built without rx, so it has no logging handler, and its starting value comes from the RxProp
    /// default constructor.
    /// </summary>
    readonly RxProp<string?> _PauseResumeHotkey = new RxProp<string?>();
    
    public RxProp<int> StrokeMinMove => _StrokeMinMove;
    /// <summary>
    /// Starts at 30, without a logging handler.
    /// </summary>
    readonly RxProp<int> _StrokeMinMove = new RxProp<int>(30);

    public RxProp<bool> DisableInFullscreen => _DisableInFullscreen;
    readonly RxProp<bool> _DisableInFullscreen = new RxProp<bool>(false);
}
