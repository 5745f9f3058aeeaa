/*
 * Forwards hook events that are unblocked and not auto-repeated as Move, KeyDown and KeyUp calls.
 * A key whose KeyDown handler returns true is blocked and remembered, so its release is blocked
 * and reported too. Scroll wheel events become one-shot keys, reported down and then up at once.
 */
using System.Collections.Generic;
using DortaRa.WGCore;

namespace DortaRa.WGApp;

public class WinKeyDetector : AbstractKeyDetector
{
	private HashSet<Key> _pressed = new( 4 );

	public WinKeyDetector( DeviceHook tap )
	{
		tap.Events += OnHookEvents;
	}

	private void OnHookEvents( object sender, ref HookEventArgs args )
	{
		if( args.Blocked )
			return;

		if( args.IsAutoRepeated )
			return; // 这个一般是处理以后没有 block 的情况. wins 会发送 autorepeat, 使得 key up 之前 key down 不停重复出现

		ref var ev = ref args.EventData;
		{
			if( ev.GetMove( out var pos ) )
			{
				Move?.Invoke( pos.XY() );
				return;
			}
		}
		{
			if( ev.GetScroll( out var delta ) )
			{
				if( delta.h == 0 && delta.v == 0 )
					return;

				Key key = delta.h == 0 ? Key.VScroll( delta.v ) : Key.HScroll( delta.h );
				if( KeyDown?.Invoke( key, ev.Pos.XY() ) == true )
				{
					args.Block();
					KeyUp?.Invoke( key );
				}

				return;
			}
		}
		{
			if( ev.GetKeyDown( out var key ) )
			{
				if( KeyDown?.Invoke( (Key)key, ev.Pos.XY() ) == true )
				{
					args.Block();
					_pressed.Add( (Key)key );
				}

				return;
			}
		}
		{
			if( ev.GetKeyUp( out var key ) )
			{
				// Releases of keys that were never claimed pass through untouched, and a second
				// release finds nothing to remove.
				if( _pressed.Remove( (Key)key ) == true )
				{
					args.Block();
					KeyUp?.Invoke( (Key)key );
				}
			}
		}
	}
}
