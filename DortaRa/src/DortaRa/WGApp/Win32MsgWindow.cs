/*
 * Creates a hidden Win32 window that receives messages for managed code. Each instance registers
 * its own window class, named by a fresh GUID, whose procedure is this object's WndProc. It then
 * creates the window from that class. Construction throws if either step fails.
 */
using System.Runtime.InteropServices;
using PInvoke;
using static PInvoke.User32;

namespace DortaRa.WGApp;

public unsafe partial class Win32MsgWindow : IDisposable
{
	public delegate IntPtr MsgProc( Win32MsgWindow sender, WindowMessage msg, IntPtr wParam, IntPtr lParam );


	/// <summary>
	/// The delegate is held in a field so that native code never calls a delegate the garbage
	/// collector has already collected.
	/// </summary>
	private WndProc _wndProc;

	public Win32MsgWindow( MsgProc proc )
	{
		_wndProc = WndProc;

		if( proc != null )
			Proc += proc;

		string uuid;
		IntPtr lpszClassName;
		unsafe
		{
			uuid = Guid.NewGuid().ToString();
			lpszClassName = Marshal.StringToHGlobalAuto( uuid );

			var wndClass = new WNDCLASS {
				lpfnWndProc = _wndProc,
				hInstance = Kernel32.GetModuleHandle( null ),
				lpszClassName = (char*)lpszClassName.ToPointer(),
			};

			var atom = RegisterClass( ref wndClass );

			// RegisterClass stores the class name, so the unmanaged string is only needed during
			// that call.
			Marshal.FreeHGlobal( lpszClassName );

			if( atom == 0 )
				throw new Exception( $"注册窗口类失败: {Marshal.GetLastWin32Error()}" );

			// A parent of -3 is HWND_MESSAGE, which gives a message-only window with no size and
			// no visibility.
			Handle = CreateWindowEx( 0, uuid, null, 0, 0, 0, 0, 0, new IntPtr( -3 ), IntPtr.Zero,
				wndClass.hInstance, IntPtr.Zero );
		}

		if( Handle == IntPtr.Zero )
			throw new Exception( $"创建窗口失败: {Marshal.GetLastWin32Error()}" );
	}

	public IntPtr Handle { get; private set; }

	public event MsgProc? Proc;

	public IntPtr SendMessage( WindowMessage msg, IntPtr wparam, IntPtr lparam )
	{
		return User32.SendMessage( Handle, msg, wparam, lparam );
	}

	public bool PostMessage( WindowMessage msg, IntPtr wparam, IntPtr lparam )
	{
		// Unlike SendMessage, this returns false without calling Win32 when there is no window.
		if( Handle == IntPtr.Zero )
			return false;

		return User32.PostMessage( Handle, msg, wparam, lparam );
	}


	public IntPtr DefWndProc( WindowMessage msg, IntPtr wParam, IntPtr lParam )
	{
		return DefWindowProc( Handle, msg, wParam, lParam );
	}

	protected virtual void Dispose( bool disposing )
	{
		ReleaseUnmanagedResources();
	}

	public void Dispose()
	{
		Dispose( true );
		GC.SuppressFinalize( this );
	}

	~Win32MsgWindow()
	{
		Dispose( false );
	}
}
