/*
 * Turns callbacks from the drag, key and edge/corner detectors into one gesture built by a
 * GestureRecognizer. The constructor subscribes handlers to each detector, and _trigger records
 * what began the current gesture, which decides how later events are merged, kept or discarded.
 * Each start asks AllowGestureStart whether to proceed, and OnEnd raises GestureEnd with the
 * finished gesture and resets _trigger. IsClick tests whether a gesture amounts to a plain click.
 */
using NLog;
using DortaRa.CGMath;

namespace DortaRa.WGCore;

using static IUtil;
public class GestureDriver
{
	public AbstractDragDetector DragDetector { get; }
	public AbstractEdgeCornerDetector EdgeCornerDetector { get; }
	public AbstractKeyDetector KeyDetector { get; }
	/// <summary>
	/// It receives the gesture so far, the position, and whether the call continues a throttled
	/// scroll; a missing delegate counts as refusal.
	/// </summary>
	public Func<(Gesture, Vec2, bool/*isScrollContinued*/), bool> AllowGestureStart { private get; set; }

	public event Func<Gesture/*released gesture combo*/, bool/*timeout*/, bool> GestureEnd;

	private DateTime _lastScrollTime;
	public TimeSpan ScrollThrottle = TimeSpan.FromMilliseconds(200);
	
	public GestureRecognizer Recognizer;
	/// <summary>
	/// Null while idle, and otherwise what began the gesture. EdgeCornerDisabled marks a refused
	/// corner hit, which blocks new hits until the leave callback resets the trigger to null.
	/// </summary>
	private TriggerType? _trigger = null;
	
	private static Logger log = LogManager.GetCurrentClassLogger();
	private DateTime _lastMoveTime = DateTime.UtcNow;

	public GestureDriver(AbstractDragDetector drag, AbstractKeyDetector key, AbstractEdgeCornerDetector edgeCorner) {
		EdgeCornerDetector = edgeCorner;
		DragDetector = drag;
		KeyDetector = key;
		Recognizer = new GestureRecognizer();

		DragDetector.DragStart += OnDragStart;
		EdgeCornerDetector.HitEdgeCorner += OnHitEdgeCorner;
		KeyDetector.KeyDown += OnKeyDown;

		DragDetector.DragMove += OnDragMove;
		DragDetector.DragEnd += OnDragEnd;
		
		EdgeCornerDetector.LeaveEdgeCorner += OnLeaveEdgeCorner;
		EdgeCornerDetector.MoveOnEdge += OnMoveOnEdge;

		KeyDetector.Move += OnMove;
	}

	/// <summary>
	/// For an edge/corner trigger, the recognizer is reset with Clear(true) and given the current
	/// corner again before the key, so a drag from a corner joins that gesture. On refusal a drag
	/// trigger returns to idle, while a corner trigger keeps its state and calls Pop.
	/// </summary>
	void OnDragStart(Object o, DragStartEventArgs args) {
		if (_trigger == null) {
			_trigger = TriggerType.Drag;
			Recognizer.Clear();
		}
		else if (_trigger == TriggerType.EdgeCorner || _trigger == TriggerType.EdgeCornerDisabled) {
			Recognizer.Clear(true);
			Recognizer.EdgeCorner(EdgeCornerDetector.Current, args.Pos, false);
		} // else recognizer is already cleared at this point

		Recognizer.KeyDown(args.Key.Value, args.Pos, false);
		if (AllowGestureStart?.Invoke((Recognizer.Gesture, args.Pos, false)) ?? false) {
			args.SetShouldStart();
			Recognizer.NotifyGestureChanged();
		}
		else {
			if (_trigger == TriggerType.Drag) {
				_trigger = null;
				Recognizer.Clear();
			} else if (_trigger == TriggerType.EdgeCorner || _trigger == TriggerType.EdgeCornerDisabled) {
				Recognizer.Pop();
			}
		}
	}

	bool OnHitEdgeCorner(RectEdgeCorner ec, Vec2 pos) {
		log.Debug("HitEdgeCorner: {}", ec);
		if (_trigger != null) {
			return false;
		}

		_trigger = TriggerType.EdgeCorner;
		Recognizer.Clear();
		Recognizer.EdgeCorner(ec, pos, false);

		if (AllowGestureStart?.Invoke((Recognizer.Gesture, pos, false)) ?? false) {
			Recognizer.NotifyGestureChanged();
			return true;
		}
		else {
			_trigger = TriggerType.EdgeCornerDisabled;
			Recognizer.Clear();
		}

		return false;
	}

	/// <summary>
	/// Returns true to consume the key. While dragging, a scroll key within ScrollThrottle of the
	/// last recorded scroll is swallowed without being recorded; e.g. scrolls at 0, 150 and 250 ms
	/// record the first and the third.
	/// </summary>
	bool OnKeyDown(Key k, Vec2 pos) {
		log.Debug("KeyDown: {}, trigger={}", k, _trigger);
		if (_trigger == null) {
			return false;
		}

		if (DragDetector.IsDragging) {
			if (k.IsScroll()) {
				var now = DateTime.UtcNow;
				if (now - _lastScrollTime < ScrollThrottle) {
					return true; // consumer the event
				}
				_lastScrollTime = now;
			}
			log.Trace("KeyDown: IsDragging == true");
			Recognizer.KeyDown(k, pos, false);
			Recognizer.NotifyGestureChanged();
			return true;
		}

		// A corner plus a key without a drag ends a gesture at once through OnEnd. The EdgeCorner
		// trigger is then restored, so further keys at the same corner form new gestures.
		if (_trigger == TriggerType.EdgeCorner) {
			log.Trace("KeyDown: _trigger == EdgeCorner");
			Recognizer.EdgeCorner(EdgeCornerDetector.Current, pos, false);
			Recognizer.KeyDown(k, pos, false);

			if (k.IsScroll()) {
				var now = DateTime.UtcNow;
				if (now - _lastScrollTime < ScrollThrottle) {
					var allow = AllowGestureStart?.Invoke(((Recognizer.Gesture, pos, true))) ?? false;
					Recognizer.Pop();
					return allow;
				}
				_lastScrollTime = now;
			}

			if (AllowGestureStart?.Invoke((Recognizer.Gesture, pos, false)) ?? false) {
				Recognizer.NotifyGestureChanged();
				Recognizer.Pop();
				OnEnd();
				_trigger = TriggerType.EdgeCorner;
				return true;
			}
			else {
				Recognizer.Pop();
				OnEnd();
				_trigger = TriggerType.EdgeCorner;
				return false;
			}
		}

		return false;
	}

	/// <summary>
	/// Any move switches the trigger to Drag, so a drag that began at a corner and moved is cleared
	/// at its end instead of popped.
	/// </summary>
	void OnDragMove(Object sender, DragEventArgs args) {
		_trigger = TriggerType.Drag;
		Recognizer.Move(args.Pos, forward: true);
	}

	void OnDragEnd(Object sender, DragEndEventArgs args) {
		log.Debug("DragEnd: {}", args.Key);
		var tempTrigger = _trigger;
		// The trigger is saved first because OnEnd resets it to null.
		var validDrag = OnEnd(args.IsTimeout);
		if (validDrag) {
			args.SetValid();
		}
		
		if (tempTrigger == TriggerType.EdgeCorner || tempTrigger == TriggerType.EdgeCornerDisabled) {
			log.Trace("DragEnd: Pop Recognizer");
			_trigger = tempTrigger;
			Recognizer.Pop();
			
		}
		else {
			log.Trace("DragEnd: Clear Recognizer");
			Recognizer.Clear();
		}
	}

	void OnLeaveEdgeCorner(RectEdgeCorner ec, Vec2 pos, double vDist) {
		log.Debug("LeaveEdgeCorner: {}, trigger={}", ec, _trigger);
		if (_trigger == TriggerType.EdgeCornerDisabled) {
			_trigger = null;
			return;
		}

		if (_trigger != TriggerType.EdgeCorner) {
			return;
		}
		
		// Uses LeaveDistance when ec.IsEdge() and HitDistance otherwise.
		if (vDist < (ec.IsEdge()? EdgeCornerDetector.LeaveDistance : EdgeCornerDetector.HitDistance)) {
			log.Debug("clear Recognizer");
			Recognizer.Clear(true);
		}
		
		OnEnd();
		Recognizer.Clear();
	}

	void OnMoveOnEdge(RectEdge edge, Vec2 pos) {
		if (log.IsTraceEnabled) {
			log.Trace("MoveOnEdge: {}", edge.ToString()[..1]);
		}
		if (_trigger != TriggerType.EdgeCorner) {
			return;
		}

		if (Recognizer.FirstStep is MoveToEdgeCornerStep firstStep) {
			var now = DateTime.UtcNow;
			// After a pause of over 250 ms since the last edge event, a gesture with more than one
			// step gets another step for its first corner. Quicker events are recorded as moves
			// along the edge.
			if (now - _lastMoveTime > TimeSpan.FromMilliseconds(250)) {
				if (Recognizer.StepCount > 1) {
					Recognizer.EdgeCorner(firstStep.EdgeCorner, pos, true);
				}
			}
			else {
				Recognizer.Move(pos, edge, forward: true);
			}
			_lastMoveTime = now;

	
		}
	}

	void OnMove(Vec2 pos) {
	}

	bool OnEnd(bool timeout = false) {
		// Because the trigger is cleared before the call, GestureEnd fires once per gesture; with
		// several handlers, the last handler's result is returned.
		if (_trigger != null) {
			_trigger = null;
			return GestureEnd?.Invoke(Recognizer.Gesture, timeout) ?? false;
		}

		return false;
	}

}

public static class GestureExt
{
	/// <summary>
	/// A click is a single non-scroll key step, or a corner step followed by exactly one non-scroll
	/// key step.
	/// </summary>
	public static bool IsClick(this Gesture g) {
		return g.Steps.Count == 1 && g.FirstStep() is KeyDownStep kstep && !kstep.Key.IsScroll()
			|| g.Steps.Count == 2 && g.FirstStep() is MoveToEdgeCornerStep && g.LastStep() is KeyDownStep lastKeyStep
			                      && !lastKeyStep.Key.IsScroll();
	}
}
