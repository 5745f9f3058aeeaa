/*
 * Backs the options page by exposing the shared app settings as reactive properties, most of them
 * passed straight through. It adds three adapters: double-typed copies of two numeric settings,
 * bool views over the two border-width settings, and a display string for the drag timeout. The
 * constructor keeps each double copy and its setting in step in both directions, and raises change
 * notices for the bool border views.
 */
using System;
using System.Linq;
using static App.AppSettings;
using DortaRa.RxEx;
using DortaRa.I18N;
using DortaRa.Mvvm;
using static System.Reactive.Linq.Observable;
using DortaRa.CGMath;
using DortaRa.WGCore;
using Recognition;
using System.Reactive.Linq;

namespace DortaRa.WGApp.Views;

class OptionsPageViewModel : RcViewModel
{
	public RxProp<bool> AutoStart =>Instance().AutoStart;

	public RxProp<int> StartDragTimeout => Instance().StartDragTimeout;
	/// <summary>
	/// A double copy of StartDragTimeout. The constructor syncs the two, and a value of 2.7 written
	/// here is truncated to 2 by the int cast.
	/// </summary>
	public RxProp<double> StartDragTimeoutDouble { get; } = new();
	public RxProp<bool> ShowPath => Instance().ShowPath;
	public RxProp<bool> ShowGestureName => Instance().ShowGestureName;
	public RxProp<bool> ShowStartDragTimeoutIndicator => Instance().ShowStartDragTimeoutIndicator;
	public RxProp<bool> ShowStatusIcon => Instance().ShowStatusIcon;
	public RxProp<Rgba> PathColorNormal => Instance().PathColorNormal;
	public RxProp<Rgba> PathColorRecognized => Instance().PathColorRecognized;

	public RxProp<Rgba> LabelColorNormal => Instance().LabelColorNormal;

	public RxProp<Rgba> LabelColorExecuted => Instance().LabelColorExecuted;

	public RxProp<TargetMode> TargetMode => Instance().TargetMode;

	public RxProp<float> PathLineWidth => Instance().PathLineWidth;
	/// <summary>
	/// This field only states the bounds of 1 to 6. Nothing in this class clamps PathLineWidth to
	/// them.
	/// </summary>
	public (float, float) LineWidthRange = (1, 6);
	public RxProp<double> PathLineWidthDouble { get; } = new();

	public RxProp<float> GestureNamePos => Instance().GestureNamePos;

	[Obsolete]
	public IObservable<float> GesturePos => GestureNamePos;

	/// <summary>
	/// A timeout of zero or less shows the localized "StartDragTimeoutNever" text, while 300 shows
	/// "300".
	/// </summary>
	public IObservable<string> StartDragTimeoutStr => StartDragTimeout.Select(val => val > 0 ? val.ToString() : LangDict.Shared.Get("StartDragTimeoutNever"));

	/// <summary>
	/// Any width above 0 reads as true. Setting true always writes 1, so a width of 3 that is
	/// turned off and back on becomes 1.
	/// </summary>
	public bool ShowLabelBorder
	{
		get => Instance().LabelBorderWidth.Value > 0;
		set => Instance().LabelBorderWidth.Value = (value ? 1 : 0);
	}
	public bool ShowPathBorder
	{
		get => Instance().PathBorderWidth.Value > 0;
		set => Instance().PathBorderWidth.Value = (value ? 1 : 0);
	}
	public RxProp<bool> FadeOutExecuted => Instance().FadeOutExecuted;

	public RxProp<string> PauseResumeHotkey => Instance().PauseResumeHotkey;
	public RxProp<int> StrokeMinMove => Instance().StrokeMinMove;
	public RxProp<bool> Selected => SelectionTracker.Instance().IsValid;
	public RxProp<string> Language => Instance().Language;
	public RxProp<bool> DisableInFullScreen => Instance().DisableInFullscreen;

	public OptionsPageViewModel()
	{
		// Only the settings-to-copy stream ends with Rc. The copy-to-settings subscription targets
		// the app-wide instance and has no TakeUntil.
		StartDragTimeout.TakeUntil(Rc).Subscribe(v => StartDragTimeoutDouble.Value = v);
		StartDragTimeoutDouble.Subscribe(v => StartDragTimeout.Value = (int)v);

		PathLineWidth.TakeUntil(Rc).Subscribe(v => PathLineWidthDouble.Value = v);
		PathLineWidthDouble.Subscribe(v => PathLineWidth.Value = (float)v);

		// ShowLabelBorder and ShowPathBorder are plain properties, so their change notices are
		// raised here whenever the underlying width emits.
		Instance().LabelBorderWidth.TakeUntil(Rc).Subscribe(_ => OnPropertyChanged(nameof(ShowLabelBorder)));
		Instance().PathBorderWidth.TakeUntil(Rc).Subscribe(_ => OnPropertyChanged(nameof(ShowPathBorder)));
	}

	public override string ToString() => LangDict.Shared.Get("Options");
}
