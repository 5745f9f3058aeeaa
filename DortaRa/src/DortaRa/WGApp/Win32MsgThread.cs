/*
 * Runs a background thread that owns a Win32 message queue and exposes its native id, so other
 * threads can post messages to it. The single PeekMessage call makes Windows create the queue
 * before the id is recorded and the caller's start action runs.
 */
using System.Threading;
using PInvoke;

namespace DortaRa.WGApp;

public class Win32MsgThread
{
	public Thread Thread { get; }

	public int NativeId { get; private set; } = -1;

	public unsafe Win32MsgThread( string? name, ThreadPriority? priority, Action<AutoResetEvent> start )
	{
		var e = new AutoResetEvent( false );

		Thread = new Thread( () =>
		{
			var msg = new User32.MSG();

			User32.PeekMessage( &msg, IntPtr.Zero, default, default, default );
			NativeId = Kernel32.GetCurrentThreadId();

			start( e );
		} ) { IsBackground = true };

		if( name != null )
			Thread.Name = name;

		if( priority != null )
			Thread.Priority = priority.Value;

		Thread.Start();

		// The start action must signal the event within 5 seconds, or the constructor throws.
		if( !e.WaitOne( TimeSpan.FromSeconds( 5 ) ) )
			throw new Exception( "timeout waiting MsgThread to start." );
	}

	public Win32MsgThread( Action<AutoResetEvent> start ) : this( null, null, start ) { }

	public bool PostThreadMessage( User32.WindowMessage msg, IntPtr wparam, IntPtr lparam )
	{
		return User32.PostThreadMessage( NativeId, msg, wparam, lparam );
	}
}
