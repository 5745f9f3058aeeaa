using PInvoke;
using static PInvoke.User32;

namespace DortaRa.WGApp
{
	/// <summary>
	/// One mouse or keyboard event as the low-level hooks report it: a move, a wheel turn, or the
	/// press or release of a key. Mouse buttons are numbered 0 left, 1 right, 2 middle, 3 and 4 the
	/// side buttons; keyboard keys carry their virtual-key code.
	/// </summary>
	public struct InputEvent
	{
		enum Kind : byte
		{
			Move,
			Wheel,
			Press,
			Release,
		}

		const int WM_KEYDOWN = 0x0100;
		const int WM_KEYUP = 0x0101;
		const int WM_SYSKEYDOWN = 0x0104;
		const int WM_SYSKEYUP = 0x0105;
		const int WM_MOUSEMOVE = 0x0200;
		const int WM_LBUTTONDOWN = 0x0201;
		const int WM_LBUTTONUP = 0x0202;
		const int WM_RBUTTONDOWN = 0x0204;
		const int WM_RBUTTONUP = 0x0205;
		const int WM_MBUTTONDOWN = 0x0207;
		const int WM_MBUTTONUP = 0x0208;
		const int WM_MOUSEWHEEL = 0x020A;
		const int WM_XBUTTONDOWN = 0x020B;
		const int WM_XBUTTONUP = 0x020C;
		const int WM_MOUSEHWHEEL = 0x020E;

		const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
		const uint MOUSEEVENTF_LEFTUP = 0x0004;
		const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
		const uint MOUSEEVENTF_RIGHTUP = 0x0010;
		const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
		const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
		const uint MOUSEEVENTF_XDOWN = 0x0080;
		const uint MOUSEEVENTF_XUP = 0x0100;
		const uint MOUSEEVENTF_WHEEL = 0x0800;
		const uint MOUSEEVENTF_HWHEEL = 0x1000;
		const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
		const uint KEYEVENTF_KEYUP = 0x0002;

		Kind kind;
		bool isMouse;
		bool horizontal;
		/// <summary>
		/// The button number, the virtual-key code, or the wheel delta.
		/// </summary>
		long code;
		uint scanCode;
		uint flags;
		uint time;
		nuint tag;

		public POINT Location { get; private set; }

		public static InputEvent? FromMouse(int msg, in User32Ex.MSLLHOOKSTRUCT s)
		{
			var e = new InputEvent { isMouse = true, Location = s.pt, flags = s.flags, time = s.time, tag = s.dwExtraInfo };
			// The high word of mouseData is the wheel delta or the side button (1 or 2).
			var high = (short)(s.mouseData >> 16);
			switch(msg)
			{
				case WM_MOUSEMOVE: e.kind = Kind.Move; break;
				case WM_LBUTTONDOWN: e.kind = Kind.Press; e.code = 0; break;
				case WM_LBUTTONUP: e.kind = Kind.Release; e.code = 0; break;
				case WM_RBUTTONDOWN: e.kind = Kind.Press; e.code = 1; break;
				case WM_RBUTTONUP: e.kind = Kind.Release; e.code = 1; break;
				case WM_MBUTTONDOWN: e.kind = Kind.Press; e.code = 2; break;
				case WM_MBUTTONUP: e.kind = Kind.Release; e.code = 2; break;
				case WM_XBUTTONDOWN: e.kind = Kind.Press; e.code = 2 + high; break;
				case WM_XBUTTONUP: e.kind = Kind.Release; e.code = 2 + high; break;
				case WM_MOUSEWHEEL: e.kind = Kind.Wheel; e.code = high; break;
				case WM_MOUSEHWHEEL: e.kind = Kind.Wheel; e.code = high; e.horizontal = true; break;
				default: return null;
			}
			return e;
		}

		/// <summary>
		/// Keyboard events carry no position; pos is the cursor position when they arrive.
		/// </summary>
		public static InputEvent? FromKeyboard(int msg, in User32Ex.KBDLLHOOKSTRUCT s, POINT pos)
		{
			var e = new InputEvent { Location = pos, code = s.vkCode, scanCode = s.scanCode, flags = s.flags, time = s.time, tag = s.dwExtraInfo };
			switch(msg)
			{
				case WM_KEYDOWN:
				case WM_SYSKEYDOWN:
					e.kind = Kind.Press;
					break;
				case WM_KEYUP:
				case WM_SYSKEYUP:
					e.kind = Kind.Release;
					break;
				default:
					return null;
			}
			return e;
		}

		public bool TryGetMove(out POINT pos)
		{
			pos = Location;
			return kind == Kind.Move;
		}

		/// <summary>
		/// Gives (vertical, horizontal); the axis that did not turn is 0.
		/// </summary>
		public bool TryGetWheel(out (long, long) delta)
		{
			delta = horizontal ? (0, code) : (code, 0);
			return kind == Kind.Wheel;
		}

		/// <summary>
		/// Gives (code, isMouse).
		/// </summary>
		public bool TryGetPress(out (long, bool) key)
		{
			key = (code, isMouse);
			return kind == Kind.Press;
		}

		public bool TryGetRelease(out (long, bool) key)
		{
			key = (code, isMouse);
			return kind == Kind.Release;
		}

		public bool GetKeyUpDown(out (long keycode, bool isMouse) key, out bool down)
		{
			key = (code, isMouse);
			down = kind == Kind.Press;
			return kind == Kind.Press || kind == Kind.Release;
		}

		public uint GetTime() => time;

		public void SetTime(uint value) => time = value;

		/// <summary>
		/// The extra info the input carries when it is sent again.
		/// </summary>
		public void SetTag(nuint value) => tag = value;

		/// <summary>
		/// The input that sends this press, release or wheel turn again, at the cursor's position.
		/// </summary>
		public INPUT ToInput()
		{
			var input = new INPUT();
			if(isMouse)
			{
				input.type = InputType.INPUT_MOUSE;
				input.Inputs.mi.time = time;
				input.Inputs.mi.dwExtraInfo = tag;
				var down = kind == Kind.Press;
				if(kind == Kind.Wheel)
				{
					input.Inputs.mi.dwFlags = horizontal ? MOUSEEVENTF_HWHEEL : MOUSEEVENTF_WHEEL;
					input.Inputs.mi.mouseData = unchecked((uint)(int)code);
				}
				else if(kind != Kind.Move)
				{
					switch(code)
					{
						case 0: input.Inputs.mi.dwFlags = down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP; break;
						case 1: input.Inputs.mi.dwFlags = down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP; break;
						case 2: input.Inputs.mi.dwFlags = down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP; break;
						default:
							input.Inputs.mi.dwFlags = down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP;
							input.Inputs.mi.mouseData = (uint)(code - 2);
							break;
					}
				}
			}
			else
			{
				input.type = InputType.INPUT_KEYBOARD;
				input.Inputs.ki.wVk = (ushort)code;
				input.Inputs.ki.wScan = (ushort)scanCode;
				input.Inputs.ki.dwFlags = (kind == Kind.Release ? KEYEVENTF_KEYUP : 0) | ((flags & User32Ex.LLKHF_EXTENDED) != 0 ? KEYEVENTF_EXTENDEDKEY : 0);
				input.Inputs.ki.time = time;
				input.Inputs.ki.dwExtraInfo = tag;
			}
			return input;
		}
	}
}
