/*
 * Declares user32 calls and structures for low-level mouse and keyboard hooks, timers, reading and
 * clipping the cursor, and updating layered windows. Two wrappers give a failing or optional
 * native call a nullable form: TryGetCursorPos returns null when GetCursorPos fails, and
 * ClipCursor takes a nullable RECT and passes either its address or a null pointer.
 */
using System.Runtime.InteropServices;

namespace PInvoke
{
	/// <summary>
	/// user32 calls and hook structures the PInvoke declarations do not cover.
	/// </summary>
	public static unsafe class User32Ex
	{
		/// <summary>
		/// Bits tested against the flags field of the hook structures below: the injected bits mark
		/// input sent by software, and the extended bit marks extended keys.
		/// </summary>
		public const uint LLMHF_INJECTED = 0x01;
		public const uint LLKHF_EXTENDED = 0x01;
		public const uint LLKHF_INJECTED = 0x10;

		[StructLayout(LayoutKind.Sequential)]
		public struct MSLLHOOKSTRUCT
		{
			public POINT pt;
			public uint mouseData;
			public uint flags;
			public uint time;
			/// <summary>
			/// nuint is pointer-sized, so the layout matches on both 32-bit and 64-bit processes.
			/// </summary>
			public nuint dwExtraInfo;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct KBDLLHOOKSTRUCT
		{
			public uint vkCode;
			public uint scanCode;
			public uint flags;
			public uint time;
			public nuint dwExtraInfo;
		}

		[DllImport("user32.dll")]
		public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern IntPtr SetTimer(IntPtr hWnd, IntPtr nIDEvent, uint uElapse, IntPtr lpTimerFunc);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool KillTimer(IntPtr hWnd, IntPtr uIDEvent);

		[DllImport("user32.dll")]
		public static extern bool ShowWindowAsync(IntPtr hWnd, User32.WindowShowStyle nCmdShow);

		[DllImport("user32.dll", EntryPoint = "GetCursorPos", SetLastError = true)]
		static extern bool GetCursorPos(out POINT lpPoint);

		/// <summary>
		/// Null when the position cannot be read, e.g. on a secure desktop.
		/// </summary>
		public static POINT? TryGetCursorPos() => GetCursorPos(out var pos) ? pos : null;

		[DllImport("user32.dll", SetLastError = true)]
		public static extern BOOL UpdateLayeredWindowIndirect(IntPtr hWnd, ref UPDATELAYEREDWINDOWINFO pULWInfo);

		[DllImport("user32.dll", EntryPoint = "ClipCursor", SetLastError = true)]
		static extern bool ClipCursor(RECT* lpRect);

		/// <summary>
		/// Null frees the cursor.
		/// </summary>
		public static bool ClipCursor(RECT? rect)
		{
			// r is a local copy, so its address stays valid for the whole call.
			if(rect is { } r)
				return ClipCursor(&r);
			return ClipCursor((RECT*)null);
		}

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool LockWorkStation();

		/// <summary>
		/// The innermost visible window at the point.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr WindowFromPoint(POINT point);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SIZE
	{
		public int cx;
		public int cy;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BLENDFUNCTION
	{
		public byte BlendOp;
		public byte BlendFlags;
		public byte SourceConstantAlpha;
		public byte AlphaFormat;
	}

	public enum AlphaFlags : byte
	{
		AC_SRC_OVER = 0x00,
		AC_SRC_ALPHA = 0x01,
	}

	/// <summary>
	/// With ULW_ALPHA the window is drawn using the alpha of the blend function.
	/// </summary>
	public enum UpdateWindowInfoFlags : uint
	{
		ULW_ALPHA = 0x02,
	}

	/// <summary>
	/// cbSize must hold the struct's size before the call; the pointer fields let unused parts be
	/// passed as null.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct UPDATELAYEREDWINDOWINFO
	{
		public uint cbSize;
		public IntPtr hdcDst;
		public POINT* pptDst;
		public SIZE* psize;
		public IntPtr hdcSrc;
		public POINT* pptSrc;
		public uint crKey;
		public BLENDFUNCTION* pblend;
		public uint dwFlags;
		public RECT* prcDirty;
	}
}
