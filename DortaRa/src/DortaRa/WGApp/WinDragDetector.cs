/*
 * Turns raw hook events into drag gestures. Pressing a trigger key starts a drag, moves are
 * reported while it lasts, and releasing the same key ends it. The swallowed press and release are
 * kept, so a drag judged invalid replays them through the hook as an ordinary click. A start timer
 * separates drags from clicks. Until the pointer leaves a MinMove radius, the drag can still time
 * out, and scrolls or other keys cancel that timer. Scrolls are blocked for 150 ms after a drag
 * ends.
 */
using System;
using DortaRa.StdEx;
using DortaRa.WGCore;
using Math = System.Math;

namespace DortaRa.WGApp;

using WGCore;
using NLog;
using PInvoke;
using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;
using Key = WGCore.Key;

public class WinDragDetector : AbstractDragDetector
{
	private static Logger log = LogManager.GetCurrentClassLogger();

	private DeviceHook _hook;
	private HookEventData? _triggerEvent;
	private HookEventData? _endEvent;
	private DateTime _lastDragEndTime;

	/// <summary>
	/// MaxValue means no timeout check is pending. A real time means a drag started and has not yet
	/// moved past MinMove.
	/// </summary>
	private DateTime _startTime = DateTime.MaxValue;

	public WinDragDetector( DeviceHook hook )
	{
		_hook = hook;
		hook.Events += onHookEvent;
	}

	private void onHookEvent( object sender, ref HookEventArgs args )
	{
		ref var ev = ref args.EventData;
		{
			if( ev.GetMove( out var pos ) )
			{
				OnMove( ref args, pos );
				return;
			}
		}
		{
			if( ev.GetScroll( out _ ) )
			{
				OnScroll( ref args );
				return;
			}
		}
		{
			if( ev.GetKeyDown( out var key ) )
			{
				OnKeyDown( ref args, (Key)key );
				return;
			}
		}
		{
			if( ev.GetKeyUp( out var key ) )
			{
				OnKeyUp( ref args, (Key)key );
				return;
			}
		}
	}

	public override void StartDrag( Key? key )
	{
		if( !Enabled )
			return;

		if( IsDragging )
			throw new InvalidOperationException( "can't start drag when you're dragging. call EndDrag() first." );

		DraggingKey = key;
		var p = _triggerEvent.Value.Pos;
		// The drag starts only if a DragStart handler returns ShouldStart. With no handler, the
		// drag never starts.
		IsDragging = DragStart?.Invoked( this, _startArgs.Reset( key, p.XY() ) ).ShouldStart == true;
		
		if( !IsDragging )
		{
			Reset();
		}

		_startTime = IsDragging ? DateTime.UtcNow : DateTime.MaxValue;
	}

	public override void EndDrag()
	{
		if( !Enabled )
			return;

		_lastDragEndTime = DateTime.UtcNow;

		if( IsDragging )
		{
			// These values are copied out because Reset clears them.
			var trigEv = _triggerEvent.Value;
			var endEv = _endEvent;
			var key = DraggingKey;
			var timeout = IsTimedOut();

			Reset();

			var trigPt = trigEv.Pos;
			var endPt = (endEv ?? trigEv).Pos;
			// Squared distances avoid a square root. With MinMove 5, an end 4 px right and 3 px
			// down gives 25, which is not over 25, so didMove is false.
			var didMove = POINT_Ext.DistanceSquared( endPt, trigPt ) > MinMove * MinMove;

			if( endEv != null ) // maybe move up/down quickly, OS might send them out of order.
			{
				// The replayed press takes the release's time, and the release gets 10 added to
				// its time, so the two stay in order.
				trigEv.Time = endEv.Value.Time;
				var e = endEv.Value;
				e.Time = e.Time + 10;
				endEv = e;
			}

			// With no DragEnd handler, a drag counts as valid only if the pointer moved.
			var isValidDrag = DragEnd?.Invoked( this, _endArgs.Reset( key, endPt.XY(), didMove, timeout ) ).IsValidDrag ?? didMove;
			if( !isValidDrag )
			{
				log.Debug( "EndDrag: Drag not Valid. calling SendInput at: {}", trigEv.Pos.XY() );
				var inputs = trigEv.ToInput();

				if( endEv == null )
					User32.SetCursorPos( trigPt.x, trigPt.y ); // 需要归位. 否则如果释放的时候鼠标刚好在 edge corner, 太可怕
				_hook.PostInput( inputs, 0 );
				if( endEv != null )
					_hook.PostInput( endEv.Value.ToInput(), 4 );
			}
		}
		else
			Reset();
	}

	public override void Reset()
	{
		IsDragging = false;
		_endEvent = null;
		DraggingKey = null;
		_triggerEvent = null;
	}

	private void OnKeyDown( ref HookEventArgs args, Key key )
	{
		log.Trace( "KeyDown: {}, IsDragging: {}", key, IsDragging );

		if( IsDragging )
		{
			// The held trigger key and auto-repeats are swallowed. Any other key cancels the
			// pending start timeout.
			if( key == DraggingKey || args.IsAutoRepeated )
				args.Block();
			else
				_startTime = DateTime.MaxValue; // stop move timer
			return;
		}

		if( TriggerKeys.Contains( key ) )
		{
			_triggerEvent = args.EventData;
			StartDrag( key );
			if( IsDragging )
				args.Blocked = true;
		}
	}

	private void OnKeyUp( ref HookEventArgs args, Key key )
	{
		log.Trace( "KeyUp: {}, IsDragging:{}", key, IsDragging );

		if( !IsDragging )
		{
			// 鼠标按住leftdown，这时有手势拖出 trigKeyDown，然后 发生移动. timer--.用户再按下trigKey，然后反向移动. timer停止，卡住.
			if( _startTime < DateTime.UtcNow )
				_startTime = DateTime.MaxValue;
			return;
		}

		if( key == DraggingKey )
		{
			_endEvent = args.EventData;
			args.Blocked = true;
			EndDrag();
			_startTime = DateTime.MaxValue;
		}
	}

	private void OnScroll( ref HookEventArgs args )
	{
		if( IsDragging )
			_startTime = DateTime.MaxValue; // stop move timer
		// This also swallows scrolls right after a drag ends.
		if( DateTime.UtcNow - _lastDragEndTime < TimeSpan.FromMilliseconds( 150 ) )
			args.Blocked = true;
	}

	bool IsTimedOut()
	{
		Key key = DraggingKey.Value;
		var timeout = StartTimeOut;
		// Mouse buttons 3 and 4 wait at least 500 ms, so a StartTimeOut of 200 becomes 500 for
		// them. A value of 0 or less never times out.
		if( timeout > 0 && (key.IsMouse( 3 ) || key.IsMouse( 4 )) )
			timeout = Math.Max( 500, timeout );

		return timeout > 0 &&
		       DateTime.UtcNow - _startTime > TimeSpan.FromMilliseconds( timeout );
	}

	private void OnMove( ref HookEventArgs args, POINT pos )
	{
		if( !IsDragging )
			return;

		DateTime now = DateTime.UtcNow; // 这个 DateTime.Now 比较耗时 17 mics

		// Only the first move past MinMove checks the timeout. After that, _startTime is MaxValue
		// and moves pass straight through.
		if( _startTime < now )
		{
			var trigPos = _triggerEvent.Value.Pos;
			var distance = trigPos.DistanceSquared( pos );
			var minMove = MinMove * MinMove;

			var key = DraggingKey.Value;

			if( distance < minMove )
				return;

			if( IsTimedOut() )
			{
				log.Debug( "Move: Timeout" );
				EndDrag();
				return;
			}

			_startTime = DateTime.MaxValue;

			// The first reported move uses the trigger position, so the gesture begins where the
			// key was pressed.
			pos = trigPos;
		}

		DragMove?.Invoke( this, _dragArgs.Reset( DraggingKey, pos.XY() ) );
	}
}
