/*
 * A component timer that raises Tick from WM_TIMER messages sent to a hidden message window, which
 * the timer creates when it is first enabled. Enabling roots the timer with a GCHandle and starts
 * the native timer. Disabling stops the native timer and frees the handle. Changing Interval while
 * running restarts the native timer with the new period. A lock serializes changes to Enabled and
 * Interval. Tick handlers run on the thread that created the window, as Win32 delivers window
 * messages there.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using PInvoke;

namespace DortaRa.WGApp;

public partial class Timer : Component
{
	private bool _enabled;

	private int _interval = 100;
	private protected EventHandler _onTimer;
	private GCHandle _timerRoot;
	private TimerNativeWindow _timerWindow;

	private readonly object _syncObj = new object();

	public Timer()
	{
	}

	public Timer( IContainer container )
		: this()
	{
		if( container == null )
			throw new ArgumentNullException( "container" );

		container.Add( this );
	}

	public object Tag { get; set; }

	public event EventHandler Tick
	{
		add => _onTimer += value;
		remove => _onTimer -= value;
	}

	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			_timerWindow?.Dispose();
			Enabled = false; // Internally frees resources
		}

		_timerWindow = null;
		base.Dispose( disposing );
	}

	public virtual bool Enabled
	{
		get
		{
			// Once a window exists, this reports the window's own running state instead of the
			// stored flag.
			if( _timerWindow != null )
				return _timerWindow.IsTimerRunning;
			return _enabled;
		}
		set
		{
			lock( _syncObj )
			{
				if( _enabled != value )
				{
					_enabled = value;

					// we don't want any timer opertions while we're in design mode...
					if( !DesignMode )
					{
						if( value )
						{
							if( _timerWindow == null )
								_timerWindow = new TimerNativeWindow( this );

							// A normal GCHandle keeps the timer reachable while it is running,
							// even if callers drop their reference to it.
							_timerRoot = GCHandle.Alloc( this );

							_timerWindow.StartTimer( _interval );
						}
						else
						{
							_timerWindow?.StopTimer();
							if( _timerRoot.IsAllocated )
								_timerRoot.Free(); // Safe to do more than once
						}
					}
				}
			}
		}
	}

	public int Interval
	{
		get { return _interval; }
		set
		{
			lock( _syncObj )
			{
				// Zero and negative values are rejected, so the shortest period that can be
				// requested is 1 ms.
				if( value < 1 )
				{
					throw new ArgumentOutOfRangeException( "value", value,
						string.Format( "TimerInvalidInterval:{0}", value ) );
				}

				if( _interval != value )
				{
					_interval = value;
					// if we're enabled, we need to reset the timer with the new value...
					if( Enabled && !DesignMode )
						if( _timerWindow != null )
							_timerWindow.RestartTimer( value );
				}
			}
		}
	}

	protected virtual void OnTick( EventArgs e )
	{
		_onTimer?.Invoke( this, e );
	}

	public void Start()
	{
		Enabled = true;
	}

	public void Stop()
	{
		Enabled = false;
	}

	public override string ToString()
	{
		var s = base.ToString();
		return s + ", Interval: " + Interval;
	}

	private partial class TimerNativeWindow : Win32MsgWindow
	{
		private static IntPtr s_timerID = (IntPtr)1;
		private readonly Timer _owner;
		private bool _stoppingTimer;
		private IntPtr _timerID;


		/// <summary>
		/// No MsgProc is passed, so the WndProc override below is the only extra handling of
		/// messages.
		/// </summary>
		internal TimerNativeWindow( Timer owner )
			: base( null )
		{
			_owner = owner;
		}

		public void RestartTimer( int newInterval )
		{
			StopTimer();
			StartTimer( newInterval );
		}

		protected override void Dispose( bool disposing )
		{
			StopTimer();

			base.Dispose( disposing );
		}

		protected override unsafe IntPtr WndProc( IntPtr hwnd, User32.WindowMessage msg, void* wParam, void* lParam )
		{
			switch( msg )
			{
				case User32.WindowMessage.WM_TIMER:
					// Only the id this window started raises Tick. Other WM_TIMER ids fall through
					// to the base procedure.
					if( (void*)_timerID == wParam )
					{
						_owner.OnTick( EventArgs.Empty );
						return IntPtr.Zero;
					}

					break;
				// WM_QUIT stops the timer and is consumed here without reaching the base
				// procedure.
				case User32.WindowMessage.WM_QUIT:
					StopTimer();
					return IntPtr.Zero;
			}

			return base.WndProc( hwnd, msg, wParam, lParam );
		}
	}
}
