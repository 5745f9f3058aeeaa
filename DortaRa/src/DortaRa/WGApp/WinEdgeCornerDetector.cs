/*
 * Watches pointer moves for entering and leaving screen edges and corners. The bounds of the
 * screen near the pointer are cached. They are refetched when the pointer leaves them or display
 * settings change, and the position is clamped to them when refetched. _ecd then reports the
 * current edge or corner. A change fires a leave event and then a hit event, and a hit that is
 * handled blocks the move. While captured on an edge, moves along it fire MoveOnEdge each time
 * they travel more than 20 px.
 */
using System;
using System.Drawing;
using DortaRa.CGMath;
using Math = System.Math;

namespace DortaRa.WGApp;

using Microsoft.Win32;
using WGCore;

public class WinEdgeCornerDetector : AbstractEdgeCornerDetector
{
	private RectEdgeCorner _prev;

	private bool _captured;
	private Vec2 lastPos;

	private Rectangle? _curBounds;

	public WinEdgeCornerDetector( DeviceHook tap )
	{
		tap.Events += OnTapEvent;

		SystemEvents.DisplaySettingsChanged += ( sender, args ) => { _curBounds = null; };
	}

	private void OnTapEvent( object sender, ref HookEventArgs args )
	{
		if( !Enabled )
			return;

		var ev = args.EventData;

		if( !ev.GetMove( out var pos ) )
			return;

		_prev = _ecd.Current;
		double distance = 0;
		var p = ev.Pos;
		if( !_curBounds.Let( out var b ) || !b.Contains( p ) )
		{
			b = ScreenUtil.NearestBounds( p );
			_curBounds = b;
			p = b.Clamp( p );
		}

		if( b.IsEmpty ) return;
		_ecd.Update( new Vec4( b.X, b.Y, b.Width, b.Height ), p.XY(), out distance );
		CurrentDistance = distance;

		if( Paused )
			return;

		var cur = _ecd.Current;
		if( cur != _prev )
		{
			// pitch out
			if( _prev.HasValue() )
			{
				LeaveEdgeCorner?.Invoke( _prev, p.XY(), distance );
				_captured = false;
			}

			// hit new
			if( cur.HasValue() )
			{
				_captured = HitEdgeCorner?.Invoke( cur, p.XY() ) == true;
			}

			if( _captured )
			{
				args.Block();
				lastPos = p.XY();
			}
		}
		else
		{
			if( _captured && cur.AsEdge( out var edge ) && ev.GetMove( out _ ) )
			{
				var threshold = 20;
				// Top and bottom edges measure horizontal travel, and left and right edges measure
				// vertical travel.
				double distance2 = edge switch
				{
					RectEdge.Top => p.x - lastPos.X,
					RectEdge.Right => p.y - lastPos.Y,
					RectEdge.Bottom => p.x - lastPos.X,
					RectEdge.Left => p.y - lastPos.Y,
					_ => throw new ArgumentOutOfRangeException(),
				};

				if( Math.Abs( distance2 ) > threshold )
				{
					MoveOnEdge?.Invoke( edge, p.XY() );
					lastPos = p.XY();
				}
			}
		}
	}
}
