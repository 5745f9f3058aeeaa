using PInvoke;
using static PInvoke.User32;

namespace DortaRa.WGApp;

public partial class Win32MsgWindow
{
	/// <summary>
	/// Messages go to the Proc handlers once the window exists; the messages of its creation, and
	/// all messages when no handler is attached, take the default procedure.
	/// </summary>
	protected virtual unsafe IntPtr WndProc( IntPtr hwnd, WindowMessage msg, void* wParam, void* lParam )
	{
		var proc = Proc;
		if( proc != null && Handle != IntPtr.Zero )
			return proc( this, msg, (IntPtr)wParam, (IntPtr)lParam );

		return DefWindowProc( hwnd, msg, (IntPtr)wParam, (IntPtr)lParam );
	}

	private void ReleaseUnmanagedResources()
	{
		if( Handle == IntPtr.Zero )
			return;

		DestroyWindow( Handle );
		Handle = IntPtr.Zero;
	}
}
