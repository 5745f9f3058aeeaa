/*
 * Connects gesture-system events to on-screen feedback. A PathWindow traces the drag, a
 * GestureLabelWindow shows the gesture name and fades through a Tweener, and a
 * TimeoutIndicatorWindow appears when a key-started gesture waits too long. A press moves the path
 * window to the cursor's screen, and gesture start resets the label and may arm the indicator
 * timer. Moves append points, release clears them, recognition recolors the path and sets the
 * label, and intentUpdate decides what a click shows.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Media;
using DortaRa.WGCore;
using DortaRa.WGApp.Views;
using PInvoke;
using static PInvoke.User32;
using static PInvoke.Gdi32;
using Recognition;
using System.Threading;
using System.Windows;
using DortaRa.CGMath;
using DortaRa.StdEx;
using Rect = System.Windows.Rect;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using App;

namespace DortaRa.WGApp
{
	class OverlayWindow
	{
		/// <summary>
		/// Each constructor overwrites the shared instance, so Instance always refers to the most
		/// recently built OverlayWindow.
		/// </summary>
		private static OverlayWindow _inst; public static OverlayWindow Instance => _inst;

		static Logger log = LogManager.GetCurrentClassLogger();

		static BrushConverter _brushConverter = new BrushConverter();

		
		#region 画的路

		PathWindow _path;
		/// <summary>
		/// Path color during a drag; recognition switches it to PathColorRecognized, and FillScreen
		/// resets it.
		/// </summary>
		public Rgba PathColorNormal { get; set; } = (0.5f, 0.5f, 0.5f, 0.5f);
		public Rgba PathColorRecognized { get; set; } = (0.4f, 0.8f, 0.9f, 0.5f);
		public bool ShowPath { get; set; } = false;

		#endregion
		
		public GestureLabelWindow _label;

		SolidColorBrush _labelNormalColor = new SolidColorBrush(new System.Windows.Media.Color() { R = 50, G = 50, B = 50, A = 128 });
		/// <summary>
		/// Changes the existing brush's color instead of replacing the brush, so a label already
		/// painted with it changes too.
		/// </summary>
		public Rgba LabelColorNormal { set => _labelNormalColor.Color = new System.Windows.Media.Color() { A = value.A, R = value.R, G = value.G, B = value.B }; }
		SolidColorBrush _labelExeColor = new SolidColorBrush(new System.Windows.Media.Color() { R = 0, G = 180, B = 200, A = 255 });
		public Rgba LabelColorExecuted { set => _labelExeColor.Color = new System.Windows.Media.Color() { A = value.A, R = value.R, G = value.G, B = value.B }; }
		public float PathLineWidth { get => _path.LineWidth; set => _path.LineWidth = value; }
		public float PathBorderWidth { set => _path.BorderWidth = value; }
		public float LabelBorderWidth { set => _label.Bg.BorderThickness = new Thickness(value); }
		bool _showGestureName = true; public bool ShowGestureName { get => _showGestureName; set { _showGestureName = value; _label.Visibility = value ? Visibility.Visible : Visibility.Hidden; } }
		
		
		Tweener _animLabelFade = new Tweener(); //gradually clears _label.

		bool _showStartDragTimeoutIndicator = true; public bool ShowStartDragTimeoutIndicator { get => _showStartDragTimeoutIndicator; set => _showStartDragTimeoutIndicator = value; }


		/// <summary>
		/// Fraction of the free vertical space left below the label; setting it moves the label on
		/// the cursor's screen at once.
		/// </summary>
		float _gestureNamePos = 0.75f; public float GestureNamePos { set { _gestureNamePos = value; updateLabelPos(ScreenUtil.NearestBounds(User32Ex.TryGetCursorPos().GetValueOrDefault())); } }

		Timer _timerTimeoutIndicator = new Timer();
		TimeoutIndicatorWindow _timeoutIndicator = new TimeoutIndicatorWindow(new Rectangle(0, 0, 24, 24));
		void clearTimeoutIndicator()
		{
			_timeoutIndicator.Visible = false;
			_timerTimeoutIndicator.Enabled = false;
		}
		public bool FadeOutExecuted { get; set; } = false; 
		public bool Debug { set => _path.Debug = value; }
		public OverlayWindow(AppHost gestureSystem) //手势
		{
			_inst = this;
			var screen = ScreenUtil.NearestBounds(User32Ex.TryGetCursorPos().GetValueOrDefault());
			screen.Width -= 1;
			_path = new PathWindow(screen) { NoActivate = true, Visible = true, Debug = false};

			_label = new GestureLabelWindow();
			_label.SetValue(UIElement.OpacityProperty, BoxPool.Double_0);
			_label.Show();
			_animLabelFade.Update += (o, value) => { _label.OpacitySetter.Set(value); };

			// Fires only if no move, recognition or release has cleared it. It shows the indicator
			// topmost, disables itself and hides the label.
			_timerTimeoutIndicator.Tick += (sender, args) => //try show indicator
			{
				log.Debug("Show Timeout Indicator !");
				_timeoutIndicator.TopMost = true;
				_timeoutIndicator.Visible = true;
				_timerTimeoutIndicator.Enabled = false;

				clearLabelFadeOut(0);
			};

            #region 监听驱动
            gestureSystem.recognizer.Buttons().Pressed += (object sender, GestureEventArgs args) => { //准备执行手势的拖动
				if (!args.ShouldStart)
					return;

				log.Trace("HudSystem.DragStart: screen={}", screen);
				FillScreen(ScreenUtil.NearestBounds(args.Pos.ToPOINT()));
			};
			gestureSystem.gesture += ((GesturePath gesture, Vec2 pos, bool isClick) args) => //手势开始
			{
				clearTimeoutIndicator();

				clearLabelFadeOut(0);

				updateLabelPos(ScreenUtil.NearestBounds(User32Ex.TryGetCursorPos().GetValueOrDefault()));


				// The indicator is armed only for non-click gestures, with the option on and a
				// positive start-drag timeout.
				if(!args.isClick && this.ShowStartDragTimeoutIndicator && gestureSystem.StartDragTimeout > 0)
				{
					var g = args.gesture;
					
					// Qualifying shapes are a single ModifierTrigger, or an EdgeCornerTarget
					// followed by one. In both cases the key must have IsThirdOrFourth false.
					bool oneStepKeyDown = g.Count == 1 && g.First() is ModifierTrigger k1 && !k1.Key.IsThirdOrFourth();
					bool blockKeyDown2ndGesture = g.Count == 2 && g.First() is EdgeCornerTarget && g.Last() is ModifierTrigger k2 && !k2.Key.IsThirdOrFourth();
					if(oneStepKeyDown || blockKeyDown2ndGesture)
					{
						var key = (((g.First() as ModifierTrigger) ?? (g.Last() as ModifierTrigger))!).Key;

						int interval = gestureSystem.StartDragTimeout;
						// For these keys the wait is at least 500 ms: a 300 ms timeout becomes
						// 500, while 800 stays 800.
						if(key.IsFirst(3) || key.IsFirst(4)) interval = Math.Max(500, interval);
						log.Debug("Start Timeout Indicator Timer: {}ms", interval);

						_timerTimeoutIndicator.Interval = interval;
						_timerTimeoutIndicator.Enabled = true;

						var size = _timeoutIndicator.Frame.Size;
						// Centers the indicator on the gesture point: a 24x24 window at (100,200)
						// gets its corner at (88,188).
						_timeoutIndicator.Frame = new Rectangle((int)args.pos.X - size.Width / 2, (int)args.pos.Y - size.Height / 2, size.Width, size.Height);
					}
					
				}
			};
			gestureSystem.recognizer.Buttons().Moved += (object? o, MouseMove e)=> {  //手势运行中鼠标移动
				var recognizer = gestureSystem.recognizer.builder;
				var maxPCount = recognizer.MaxSpan;
				// While the last step is a ModifierTrigger with EatsLaterKeys, moves are ignored
				// entirely, including clearing the indicator.
				if (recognizer.Tail is ModifierTrigger k && k.EatsLaterKeys) return; //block until key up ... kind of a previsionary fix.
				if (ShowPath && _path.PointCount < maxPCount) {
					// Points are stored relative to the path window's origin.
					Vec2 localPos = e.Pos - _path.Frame.Location.ToVec2();

					_path.Append(localPos);
				}else if (ShowPath){
					FadeOutLabel("💀", Brushes.Red, delay:100, dur: 250);
				}
				clearTimeoutIndicator();
			};
			gestureSystem.recognizer.Buttons().Released += (object o, StrokeEndEventArgs e) => { //手势运行完了
				_path.Clear();
				clearTimeoutIndicator();
			};

			gestureSystem.intentRecognize += (((GestureIntent? intent, bool showoverlay, bool isClick) tuple) => {

				var (intent, show, isClick) = tuple;

				log.Debug("Recognized: {}", intent?.Name.Value);
				// Press-and-hold intents keep the timeout indicator and leave the label hidden.
				bool isClickRecog = intent?.Gesture.IsPressAndHold() ?? false;

				if(!isClickRecog) clearTimeoutIndicator();

				_path.PathColor = intent != null ? PathColorRecognized : PathColorNormal;

				_label.SetTopmost();
				// Click results stop after recoloring the path; intentUpdate handles their label.
				if (isClick)
					return;

				// Full opacity for a recognized intent that is not press-and-hold, hidden
				// otherwise.
				clearLabelFadeOut(intent == null || isClickRecog ? 0 : 1);


				_label.Bg.Background = _labelNormalColor;
				_label.LabelText = intent?.Name.Value;
				// When show is false the label keeps the opacity set above. Otherwise a null
				// intent or DontShowName hides it, and a shown name either fades in the executed
				// color or is hidden.
				if (show){
					if (!intent?.DontShowName.Value ?? false){
						if(this.FadeOutExecuted || (intent!.Gesture.Last() is ModifierTrigger)){
							
							ShowGestureToast(intent?.Name.Value!, delay:100, dur: 250, executed: true);
							
						}else{
							clearLabelFadeOut(0);
						}

					}else{

						clearLabelFadeOut(0);
					}
				}
			});

			gestureSystem.intentExecute += ((GestureIntent, GesturePath) args) =>
			{
				return;
			};

			gestureSystem.intentUpdate += (((GestureIntent? intent, GesturePath, bool isClick, bool wasExecuted) args) => {
				var intent = args.intent;

				// ExecuteOnRecognize intents leave the label unchanged.
				if (intent?.ExecuteOnRecognize.Value == true){

				} else if (args.isClick) {

					if(!(intent?.DontShowName.Value ?? false)){
						if(this.FadeOutExecuted || (intent!.Gesture.Last() is ModifierTrigger)){

							ShowGestureToast(intent?.Name.Value, delay: 100, dur: 250, executed: true);
						}else{
							clearLabelFadeOut(0);
						}
					}else{
						clearLabelFadeOut(0);
					}
				}else{
						// Hides the label unless a fade is running, so a toast in progress can
						// finish.
						if (!_animLabelFade.Running)
						{
							clearLabelFadeOut(0);
						}
				}
				
			});
			#endregion

           
        }

        /// <summary>
        /// Stopping after setting the opacity unsubscribes the fade, so no later tick overwrites
        /// the value.
        /// </summary>
        public void clearLabelFadeOut(double opacity)
		{
			_label.OpacitySetter.Set(opacity);
			_animLabelFade.Stop();
		}

		#region UI
		void updateLabelPos(Rectangle screen)
		{
			var frame = _label.NativeFrame;
			// y = top + (height - labelHeight) * (1 - GestureNamePos). With top 0, height 1080, an
			// 80-pixel label and 0.75, y is 250; 0 puts the label at the bottom, 1 at the top.
			var x = screen.Left + screen.Width / 2 - frame.Width / 2;
			var y = (float)(screen.Top + (screen.Height - frame.Height) * (1 - _gestureNamePos));

			_label.NativeFrame = new Rectangle((int)x, (int)y, frame.Width, frame.Height);
		}
		
		public void FillScreen(Rectangle screen)
		{
			_path.PathColor = PathColorNormal;
			screen.Width -= 1;
			_path.Frame = screen;
			_path.TopMost = true;
			
		}
		public void FillCursorScreen() => FillScreen(ScreenUtil.NearestBounds(User32Ex.TryGetCursorPos().GetValueOrDefault()));
		#endregion

		/// <summary>
		/// The WPF BrushConverter parses color; an empty string or a parse exception keeps the
		/// normal label color.
		/// </summary>
		public void ShowToast(string text, int delay = 100, int dur = 250, string color = null)
		{
			var bg = this._labelNormalColor;
			if(!String.IsNullOrEmpty(color)){
				try{
					bg = _brushConverter.ConvertFrom(color) as SolidColorBrush;
				} catch(Exception){}
			}
			FadeOutLabel(text, bg, delay, dur);
		}
		public void ShowGestureToast(string text, int delay = 100, int dur = 250, bool executed = true)
		{
			FadeOutLabel(text, executed ? _labelExeColor : _labelNormalColor, delay, dur);
		}

		private void FadeOutLabel(string text, Brush bg, int delay = 100, int dur = 250){
			_label.LabelText = text;
			_label.Bg.Background = bg;
			_label.OpacitySetter.Set(1);
			// Milliseconds become seconds: delay 100 and dur 250 hold full opacity for 0.1 s, then
			// ease to 0 over 0.25 s.
			_animLabelFade.Animate(delay*0.001f, 1, 0, dur*0.001f, TinyTween.ScaleFuncs.CubicEaseIn);
		}
	}

	/// <summary>
	/// Animates one float from start to end and reports each value through Update. An ExTimer first
	/// waits out the delay, then ticks at a 1 ms interval until the tween stops.
	/// </summary>
	public class Tweener{
		TinyTween.FloatTween _tween = new TinyTween.FloatTween();
		
		public event EventHandler<float> Update;
		ExTimer _timer = new ExTimer();

		
		/// <summary>
		/// Cached so the same delegate instances can later be removed from the timer.
		/// </summary>
		EventHandler<long> _start, _tick;

		public bool Running => _timer.Enabled;

		public void Animate(float delay, float start, float end, float duration, TinyTween.ScaleFunc scaleFunc){
			Stop();

			_tween.Start(start, end, duration, scaleFunc);
			
			var delayms = (int)(delay * 1000);
			// A delay of 10 ms or less starts at once and emits the start value synchronously.
			if(delayms > 10){
				_timer.Interval = delayms;
				_timer.ElapsedTick += _start ?? (_start = this.start);
				_timer.Start();
			}else{
				this.start(null, 0);
			}
			
		}

		public void Stop(){
			_timer.ElapsedTick -= _start;
			_timer.ElapsedTick -= _tick;
			_timer.Stop();
		}

		private void start(object sender, long elapsed){
			_timer.Interval = 1;
			_timer.ElapsedTick -= _start;
			_timer.ElapsedTick += _tick ?? (_tick = tick);
			_timer.Start();
			Update?.Invoke(this, _tween.CurrentValue);
		}

		private void tick(object sender, long elapsed){
			// Advances the tween by elapsed divided by 1000; the tween's duration is in seconds.
			_tween.Update(elapsed/1000.0f);
			Update?.Invoke(this, _tween.CurrentValue);
			// Finishing unsubscribes and stops the timer, which makes Running false.
			if(_tween.State == TinyTween.TweenState.Stopped){
				Stop();
			}
		}
	}

}
