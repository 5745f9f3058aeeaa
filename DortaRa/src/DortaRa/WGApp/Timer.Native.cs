using PInvoke;

namespace DortaRa.WGApp;

public partial class Timer
{
	private partial class TimerNativeWindow
	{
		public bool IsTimerRunning => _timerID != IntPtr.Zero && Handle != IntPtr.Zero;

		/// <summary>
		/// Each timer takes the next id, so WM_TIMER from another timer of the window is told apart.
		/// </summary>
		public void StartTimer( int interval )
		{
			if( _timerID != IntPtr.Zero || _stoppingTimer )
				return;

			_timerID = User32Ex.SetTimer( Handle, s_timerID++, (uint)interval, IntPtr.Zero );
		}

		public void StopTimer()
		{
			if( _timerID == IntPtr.Zero || _stoppingTimer )
				return;

			_stoppingTimer = true;
			try
			{
				User32Ex.KillTimer( Handle, _timerID );
				_timerID = IntPtr.Zero;
			}
			finally
			{
				_stoppingTimer = false;
			}
		}
	}
}
