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
		// Events another handler has already blocked are ignored.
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
			if( ev.GetScroll( out var pare ) )
			{
				// A scroll with both deltas zero is ignored. A vertical delta is used only when
				// the horizontal one is zero.
				if( pare.h == 0 && pare.v == 0 )
					return;

				Key key = pare.h == 0 ? Key.VScroll( pare.v ) : Key.HScroll( pare.h );
				if( KeyDown?.Invoke( key, ev.Pos.XY() ) == true )
				{
					args.Block();
					// A scroll has no release, so KeyUp follows at once after a KeyDown that was
					// accepted.
					KeyUp?.Invoke( key );
				}

				return;
			}
		}
		{
			if( ev.GetKeyDown( out var pare ) )
			{
				if( KeyDown?.Invoke( (Key)pare, ev.Pos.XY() ) == true )
				{
					args.Block();
					// Only presses that were consumed are remembered, so only their releases are
					// blocked and reported.
					_pressed.Add( (Key)pare );
				}

				return;
			}
		}
		{
			if( ev.GetKeyUp( out var pare ) )
			{
				if( _pressed.Remove( (Key)pare ) == true )
				{
					args.Block();
					KeyUp?.Invoke( (Key)pare );
				}
			}
		}
	}
}
