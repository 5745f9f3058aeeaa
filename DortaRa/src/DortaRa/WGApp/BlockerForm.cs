/*
 * A window that starts with an empty rectangle, never takes activation, and is kept off the
 * taskbar as a tool window. Setting Visible raises it to topmost and shows it without activating,
 * or drops topmost and hides it.
 */
using System;
using PInvoke;
using static PInvoke.User32;

namespace DortaRa.WGApp
{
	class BlockerForm : NativeWindow
	{
		bool _visible = false;
		
		public BlockerForm() : base(System.Drawing.Rectangle.Empty, WindowStylesEx.WS_EX_NOACTIVATE | WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP | WindowStylesEx.WS_EX_TOOLWINDOW, WindowStyles.WS_OVERLAPPED)
		{}

		public override bool Visible { get => _visible; set 
			{
				_visible = value;
				SetWindowPos(Handle, value ? (nint)SpecialWindowHandles.HWND_TOPMOST : (nint)SpecialWindowHandles.HWND_NOTOPMOST, 0, 0, 0, 0, SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE);
				ShowWindow(Handle, value ? WindowShowStyle.SW_SHOWNA : WindowShowStyle.SW_HIDE);
			}
		}
	}
}
