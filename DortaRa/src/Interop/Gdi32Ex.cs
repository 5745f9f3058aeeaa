using System.Runtime.InteropServices;

namespace PInvoke
{
	/// <summary>
	/// gdi32 calls the PInvoke declarations do not cover.
	/// </summary>
	public static class Gdi32Ex
	{
		[DllImport("gdi32.dll", SetLastError = true)]
		public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteDC(IntPtr hdc);
	}
}
