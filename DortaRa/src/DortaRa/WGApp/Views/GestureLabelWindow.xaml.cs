using System;
using System.Windows;
using System.Windows.Interop;
using PInvoke;

namespace DortaRa.WGApp.Views;

/// <summary>
/// The gesture name and toast label. The window has a fixed size and centres its text, so a
/// frame placed for one text stays centred for the next.
/// </summary>
public partial class GestureLabelWindow : Window
{
	public readonly UnsafeUnboxDpSetter<double> OpacitySetter;

	public string LabelText
	{
		get => label.Text;
		set => label.Text = value;
	}

	nint Handle => new WindowInteropHelper(this).EnsureHandle();

	/// <summary>
	/// The window rectangle in screen pixels, as ScreenUtil gives the screens.
	/// </summary>
	public System.Drawing.Rectangle NativeFrame
	{
		get
		{
			User32.GetWindowRect(Handle, out var r);
			return System.Drawing.Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
		}
		set => User32.SetWindowPos(Handle, 0, value.X, value.Y, value.Width, value.Height, User32.SetWindowPosFlags.SWP_NOZORDER | User32.SetWindowPosFlags.SWP_NOACTIVATE);
	}

	public GestureLabelWindow()
	{
		InitializeComponent();
		OpacitySetter = new UnsafeUnboxDpSetter<double>(this, OpacityProperty);
	}

	/// <summary>
	/// Brings the label above windows that became topmost after it.
	/// </summary>
	public void SetTopmost()
	{
		User32.SetWindowPos(Handle, (nint)User32.SpecialWindowHandles.HWND_TOPMOST, 0, 0, 0, 0, User32.SetWindowPosFlags.SWP_NOMOVE | User32.SetWindowPosFlags.SWP_NOSIZE | User32.SetWindowPosFlags.SWP_NOACTIVATE);
	}

	protected override void OnSourceInitialized(EventArgs e)
	{
		base.OnSourceInitialized(e);
		// Like the path window, the label lets the mouse through and never takes focus.
		var exStyle = (User32.WindowStylesEx)User32.GetWindowLong(Handle, User32.WindowLongIndexFlags.GWL_EXSTYLE);
		User32.SetWindowLong(Handle, User32.WindowLongIndexFlags.GWL_EXSTYLE, exStyle | User32.WindowStylesEx.WS_EX_TRANSPARENT | User32.WindowStylesEx.WS_EX_NOACTIVATE | User32.WindowStylesEx.WS_EX_TOOLWINDOW);
	}
}
