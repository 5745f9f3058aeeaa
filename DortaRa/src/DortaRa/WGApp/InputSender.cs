using System.Text;
using System.Threading;
using PInvoke;
using DortaRa.I18N;

namespace DortaRa.WGApp
{
	/// <summary>
	/// Key strings as the program stores them, and the input they send.
	/// <para>^ Ctrl, + Shift, % Alt and # Win before a key or a (group) hold that modifier around it.
	/// &lt; or &gt; before a modifier picks its side (&gt;^ is the right Ctrl), which counts only
	/// when left and right modifiers are told apart; then a modifier without a side is the left
	/// one.</para>
	/// <para>{Name} is a key by name ({Enter}, {F5}, {LButton}); {Name down} and {Name up} send only
	/// that half, {Name 3} three taps, and {^} the character itself.</para>
	/// <para>Any other character is its key (a, 1, ., space), or typed as text when text is the
	/// default; a modified character is always its key, and a character with no key is always
	/// typed as text.</para>
	/// A string that does not follow this is refused with a FormatException.
	/// </summary>
	public class InputSender
	{
		public enum KeyAct { Tap, Down, Up, Toggle }

		/// <summary>
		/// One half of a key press. Key is Keys.Packet when Char is typed as text.
		/// </summary>
		public readonly record struct KeyInput(Keys Key, bool IsDown, char Char = '\0');

		/// <summary>
		/// One input ready to send: Message is the message it makes (key down/up, or a mouse button's
		/// down/up), Key its virtual key, Char the text of a Packet.
		/// </summary>
		public readonly record struct KeyBD(User32.WindowMessage Message, Keys Key, char Char)
		{
			public bool IsDown => Message == WM_KEYDOWN || Message == WM_LBUTTONDOWN || Message == WM_RBUTTONDOWN || Message == WM_MBUTTONDOWN || Message == WM_XBUTTONDOWN;
		}

		const User32.WindowMessage WM_KEYDOWN = (User32.WindowMessage)0x0100;
		const User32.WindowMessage WM_KEYUP = (User32.WindowMessage)0x0101;
		const User32.WindowMessage WM_LBUTTONDOWN = (User32.WindowMessage)0x0201;
		const User32.WindowMessage WM_RBUTTONDOWN = (User32.WindowMessage)0x0204;
		const User32.WindowMessage WM_MBUTTONDOWN = (User32.WindowMessage)0x0207;
		const User32.WindowMessage WM_XBUTTONDOWN = (User32.WindowMessage)0x020B;

		const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
		const uint MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4, MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10,
			MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40, MOUSEEVENTF_XDOWN = 0x80, MOUSEEVENTF_XUP = 0x100;

		internal static readonly (char Char, Keys Key)[] CharKeys =
		{
			(' ', Keys.Space), ('\t', Keys.Tab), ('\n', Keys.Return), (';', Keys.OemSemicolon), ('=', Keys.Oemplus),
			(',', Keys.Oemcomma), ('-', Keys.OemMinus), ('.', Keys.OemPeriod), ('/', Keys.OemQuestion), ('`', Keys.Oemtilde),
			('[', Keys.OemOpenBrackets), ('\\', Keys.OemPipe), (']', Keys.OemCloseBrackets), ('\'', Keys.OemQuotes),
		};

		static readonly Dictionary<string, Keys> KeyAliases = new(StringComparer.OrdinalIgnoreCase)
		{
			["Ctrl"] = Keys.ControlKey, ["Shift"] = Keys.ShiftKey, ["Alt"] = Keys.Menu, ["Win"] = Keys.LWin,
			["Esc"] = Keys.Escape, ["Del"] = Keys.Delete, ["Ins"] = Keys.Insert, ["Bs"] = Keys.Back, ["Backspace"] = Keys.Back,
			["PgUp"] = Keys.PageUp, ["PgDn"] = Keys.PageDown,
		};

		static readonly HashSet<Keys> ExtendedKeys = new()
		{
			Keys.RControlKey, Keys.RMenu, Keys.Insert, Keys.Delete, Keys.Home, Keys.End, Keys.PageUp, Keys.PageDown,
			Keys.Left, Keys.Up, Keys.Right, Keys.Down, Keys.NumLock, Keys.Divide, Keys.LWin, Keys.RWin, Keys.Apps, Keys.Snapshot,
		};

		/// <summary>
		/// The whole sequence in order, downs and ups.
		/// </summary>
		public List<KeyBD> Concated { get; }

		public InputSender(string keys, bool textByDefault, bool diffLR)
		{
			var inputs = new List<KeyInput>();
			Parse(keys, inputs, textByDefault, diffLR);
			Concated = inputs.Select(ToKeyBD).ToList();
		}

		/// <summary>
		/// Tap sends the sequence as written, Down only its downs and Up only its ups (both in
		/// order), Toggle releases each key that is down and presses each key that is up. Each
		/// input carries tag and is followed by delay milliseconds.
		/// </summary>
		public unsafe void Send(KeyAct act, int delay, nuint tag)
		{
			foreach (var key in Concated)
			{
				KeyBD item = key;
				switch (act)
				{
					case KeyAct.Down:
						if (!key.IsDown) continue;
						break;
					case KeyAct.Up:
						if (key.IsDown) continue;
						break;
					case KeyAct.Toggle:
						if (!key.IsDown) continue;
						if (key.Key != Keys.Packet && (User32.GetKeyState((int)key.Key) & 0x8000) != 0)
							item = key with { Message = key.Message + 1 };
						break;
				}
				var input = ToInput(item, tag);
				User32.SendInput(1, &input, sizeof(User32.INPUT));
				if (delay > 0)
					Thread.Sleep(delay);
			}
		}

		public static void SendKeys(string keys, nuint tag, bool textByDefault, int delay)
		{
			new InputSender(keys, textByDefault, false).Send(KeyAct.Tap, delay, tag);
		}

		public static void SendKeysDown(string keys, nuint tag, int delay)
		{
			new InputSender(keys, false, false).Send(KeyAct.Down, delay, tag);
		}

		public static void SendKeysUp(string keys, nuint tag, int delay)
		{
			new InputSender(keys, false, false).Send(KeyAct.Up, delay, tag);
		}

		public static void SendKeysToggle(string keys, nuint tag, int delay)
		{
			new InputSender(keys, false, false).Send(KeyAct.Toggle, delay, tag);
		}

		/// <summary>
		/// Appends the downs and ups that keys stands for to output; null or empty gives none.
		/// </summary>
		public static void Parse(string keys, List<KeyInput> output, bool textByDefault, bool diffLR)
		{
			if (string.IsNullOrEmpty(keys))
				return;
			int i = 0;
			while (i < keys.Length)
				ParseItem(keys, ref i, output, textByDefault, diffLR);
		}

		static void ParseItem(string s, ref int i, List<KeyInput> output, bool textByDefault, bool diffLR)
		{
			var mods = new List<Keys>(2);
			while (TryParseModifier(s, ref i, diffLR, out var mod))
				mods.Add(mod);
			if (i >= s.Length)
				throw new FormatException($"A modifier without a key at the end of \"{s}\".");
			foreach (var mod in mods)
				output.Add(new KeyInput(mod, true));

			char c = s[i];
			if (c == '(')
			{
				i++;
				while (true)
				{
					if (i >= s.Length)
						throw new FormatException($"A \"(\" without its \")\" in \"{s}\".");
					if (s[i] == ')')
					{
						i++;
						break;
					}
					ParseItem(s, ref i, output, textByDefault, diffLR);
				}
			}
			else if (c == ')')
				throw new FormatException($"A \")\" without its \"(\" at {i} in \"{s}\".");
			else if (c == '{')
				ParseBraced(s, ref i, output, diffLR);
			else
			{
				i++;
				AddChar(c, output, mods.Count > 0 || !textByDefault);
			}

			for (int m = mods.Count - 1; m >= 0; m--)
				output.Add(new KeyInput(mods[m], false));
		}

		static bool TryParseModifier(string s, ref int i, bool diffLR, out Keys mod)
		{
			mod = Keys.None;
			if (i >= s.Length)
				return false;
			int side = 0, at = i;
			if ((s[i] == '<' || s[i] == '>') && i + 1 < s.Length && "^+%#".IndexOf(s[i + 1]) >= 0)
			{
				side = s[i] == '<' ? 1 : 2;
				at++;
			}
			if (!diffLR)
				side = 0;
			else if (side == 0)
				side = 1;
			switch (s[at])
			{
				case '^': mod = side == 0 ? Keys.ControlKey : side == 1 ? Keys.LControlKey : Keys.RControlKey; break;
				case '+': mod = side == 0 ? Keys.ShiftKey : side == 1 ? Keys.LShiftKey : Keys.RShiftKey; break;
				case '%': mod = side == 0 ? Keys.Menu : side == 1 ? Keys.LMenu : Keys.RMenu; break;
				case '#': mod = side == 2 ? Keys.RWin : Keys.LWin; break;
				default: return false;
			}
			i = at + 1;
			return true;
		}

		static void ParseBraced(string s, ref int i, List<KeyInput> output, bool diffLR)
		{
			// "{}}" is the character '}' itself.
			int close = i + 2 < s.Length && s[i + 1] == '}' && s[i + 2] == '}' ? i + 2 : s.IndexOf('}', i + 1);
			if (close < 0)
				throw new FormatException($"A \"{{\" without its \"}}\" at {i} in \"{s}\".");
			var content = s.Substring(i + 1, close - i - 1);
			i = close + 1;

			var parts = content.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var name = content.Length == 1 ? content : parts.Length is 1 or 2 ? parts[0] : throw new FormatException($"\"{{{content}}}\" is no key.");
			int count = 1;
			bool down = true, up = true;
			if (content.Length > 1 && parts.Length == 2)
			{
				if (parts[1].Equals("down", StringComparison.OrdinalIgnoreCase))
					up = false;
				else if (parts[1].Equals("up", StringComparison.OrdinalIgnoreCase))
					down = false;
				else if (!int.TryParse(parts[1], out count) || count < 0)
					throw new FormatException($"\"{parts[1]}\" in \"{{{content}}}\" is neither down, up nor a count.");
			}

			Keys key;
			if (name.Length == 1)
			{
				if (!TryGetKeyOfChar(name[0], out key))
				{
					for (int n = 0; n < count; n++)
						AddChar(name[0], output, false);
					return;
				}
			}
			else if (!KeyAliases.TryGetValue(name, out key) && !(char.IsLetter(name[0]) && Enum.TryParse(name, true, out key) && Enum.IsDefined(key)))
				throw new FormatException($"\"{name}\" is no key name.");

			if (diffLR)
				key = key switch { Keys.ControlKey => Keys.LControlKey, Keys.ShiftKey => Keys.LShiftKey, Keys.Menu => Keys.LMenu, _ => key };
			for (int n = 0; n < count; n++)
			{
				if (down)
					output.Add(new KeyInput(key, true));
				if (up)
					output.Add(new KeyInput(key, false));
			}
		}

		static void AddChar(char c, List<KeyInput> output, bool asKey)
		{
			if (c == '\r')
				return;
			if (asKey && TryGetKeyOfChar(c, out var key))
			{
				output.Add(new KeyInput(key, true));
				output.Add(new KeyInput(key, false));
			}
			else
			{
				output.Add(new KeyInput(Keys.Packet, true, c));
				output.Add(new KeyInput(Keys.Packet, false, c));
			}
		}

		static bool TryGetKeyOfChar(char c, out Keys key)
		{
			if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
			{
				key = Keys.A + (char.ToUpperInvariant(c) - 'A');
				return true;
			}
			if (c is >= '0' and <= '9')
			{
				key = Keys.D0 + (c - '0');
				return true;
			}
			foreach (var (ch, k) in CharKeys)
				if (ch == c)
				{
					key = k;
					return true;
				}
			key = Keys.None;
			return false;
		}

		static KeyBD ToKeyBD(KeyInput input)
		{
			var w = input.Key switch
			{
				Keys.LButton => WM_LBUTTONDOWN,
				Keys.RButton => WM_RBUTTONDOWN,
				Keys.MButton => WM_MBUTTONDOWN,
				Keys.XButton1 or Keys.XButton2 => WM_XBUTTONDOWN,
				_ => WM_KEYDOWN,
			};
			return new KeyBD(input.IsDown ? w : w + 1, input.Key, input.Char);
		}

		static User32.INPUT ToInput(KeyBD key, nuint tag)
		{
			var input = new User32.INPUT();
			bool up = !key.IsDown;
			if (key.Message == WM_KEYDOWN || key.Message == WM_KEYUP)
			{
				input.type = User32.InputType.INPUT_KEYBOARD;
				input.Inputs.ki.dwExtraInfo = tag;
				if (key.Key == Keys.Packet)
				{
					input.Inputs.ki.wScan = key.Char;
					input.Inputs.ki.dwFlags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0);
				}
				else
				{
					input.Inputs.ki.wVk = (ushort)key.Key;
					input.Inputs.ki.dwFlags = (up ? KEYEVENTF_KEYUP : 0) | (ExtendedKeys.Contains(key.Key) ? KEYEVENTF_EXTENDEDKEY : 0);
				}
			}
			else
			{
				input.type = User32.InputType.INPUT_MOUSE;
				input.Inputs.mi.dwExtraInfo = tag;
				input.Inputs.mi.dwFlags = key.Key switch
				{
					Keys.LButton => up ? MOUSEEVENTF_LEFTUP : MOUSEEVENTF_LEFTDOWN,
					Keys.RButton => up ? MOUSEEVENTF_RIGHTUP : MOUSEEVENTF_RIGHTDOWN,
					Keys.MButton => up ? MOUSEEVENTF_MIDDLEUP : MOUSEEVENTF_MIDDLEDOWN,
					_ => up ? MOUSEEVENTF_XUP : MOUSEEVENTF_XDOWN,
				};
				if (key.Key is Keys.XButton1 or Keys.XButton2)
					input.Inputs.mi.mouseData = key.Key == Keys.XButton1 ? 1u : 2u;
			}
			return input;
		}

		static bool IsModifier(Keys key) => key is Keys.ControlKey or Keys.LControlKey or Keys.RControlKey or Keys.ShiftKey or Keys.LShiftKey
			or Keys.RShiftKey or Keys.Menu or Keys.LMenu or Keys.RMenu or Keys.LWin or Keys.RWin;

		static string ModifierPrefix(Keys key, bool diffLR)
		{
			var sign = key switch
			{
				Keys.ControlKey or Keys.LControlKey or Keys.RControlKey => "^",
				Keys.ShiftKey or Keys.LShiftKey or Keys.RShiftKey => "+",
				Keys.Menu or Keys.LMenu or Keys.RMenu => "%",
				_ => "#",
			};
			if (diffLR && key is Keys.RControlKey or Keys.RShiftKey or Keys.RMenu or Keys.RWin)
				return ">" + sign;
			return sign;
		}

		/// <summary>
		/// The key string of keys recorded from the keyboard (each a key and whether it went down):
		/// a key pressed and released while modifiers are held is written with their signs
		/// (^c), a modifier pressed and released alone by its name, any other down or up alone as
		/// {Name down} or {Name up}.
		/// </summary>
		public static string KeysByKeyList(List<(Keys, bool)> keys, bool textByDefault, bool diffLR)
		{
			var sb = new StringBuilder();
			var held = new List<(Keys Key, bool Used)>();
			string prefix() => string.Concat(held.Select(h => ModifierPrefix(h.Key, diffLR)));
			void markUsed()
			{
				for (int h = 0; h < held.Count; h++)
					held[h] = (held[h].Key, true);
			}

			for (int n = 0; n < keys.Count; n++)
			{
				var (key, down) = keys[n];
				if (IsModifier(key))
				{
					int at = held.FindIndex(h => h.Key == key);
					if (down)
					{
						if (at < 0)
							held.Add((key, false));
					}
					else if (at < 0)
						sb.Append('{').Append(KeyName(key, diffLR)).Append(" up}");
					else
					{
						bool used = held[at].Used;
						held.RemoveAt(at);
						if (!used)
						{
							sb.Append(prefix()).Append('{').Append(KeyName(key, diffLR)).Append('}');
							markUsed();
						}
					}
				}
				else if (down && n + 1 < keys.Count && keys[n + 1] == (key, false))
				{
					var p = prefix();
					sb.Append(p).Append(KeyToken(key, textByDefault && p.Length == 0, diffLR));
					markUsed();
					n++;
				}
				else
				{
					sb.Append(down ? prefix() : "").Append('{').Append(KeyName(key, diffLR)).Append(down ? " down}" : " up}");
					if (down)
						markUsed();
				}
			}
			return sb.ToString();
		}

		static string KeyName(Keys key, bool diffLR)
		{
			if (!diffLR)
				key = key switch
				{
					Keys.LControlKey or Keys.RControlKey => Keys.ControlKey,
					Keys.LShiftKey or Keys.RShiftKey => Keys.ShiftKey,
					Keys.LMenu or Keys.RMenu => Keys.Menu,
					_ => key,
				};
			return key.ToString();
		}

		static string KeyToken(Keys key, bool braced, bool diffLR)
		{
			if (!braced)
			{
				if (key >= Keys.A && key <= Keys.Z)
					return ((char)('a' + (key - Keys.A))).ToString();
				if (key >= Keys.D0 && key <= Keys.D9)
					return ((char)('0' + (key - Keys.D0))).ToString();
			}
			return "{" + KeyName(key, diffLR) + "}";
		}

		/// <summary>
		/// keys as the user reads them (Ctrl+C), or null when keys cannot be parsed.
		/// </summary>
		public static string? TextByKeys(string keys, bool textByDefault, bool diffLR)
		{
			var inputs = new List<KeyInput>();
			try
			{
				Parse(keys, inputs, textByDefault, diffLR);
			}
			catch (FormatException)
			{
				return null;
			}
			return Describe(inputs);
		}

		/// <summary>
		/// Recorded keys as the user reads them (Ctrl+C), with the key names translated.
		/// </summary>
		public static string LocalizeKeyList(List<(Keys, bool)> keys)
		{
			return Describe(keys.Select(k => new KeyInput(k.Item1, k.Item2)));
		}

		/// <summary>
		/// A key pressed while others are held joins them with "+", one pressed after all were
		/// released starts a new part after a space; typed text is shown as it is.
		/// </summary>
		static string Describe(IEnumerable<KeyInput> inputs)
		{
			var sb = new StringBuilder();
			var held = new List<Keys>();
			bool lastWasText = false;
			foreach (var input in inputs)
			{
				if (input.Key == Keys.Packet)
				{
					if (input.IsDown)
					{
						if (sb.Length > 0 && !lastWasText)
							sb.Append(held.Count > 0 ? "+" : " ");
						sb.Append(input.Char);
						lastWasText = true;
					}
					continue;
				}
				if (input.IsDown)
				{
					if (held.Contains(input.Key))
						continue;
					if (sb.Length > 0)
						sb.Append(held.Count > 0 ? "+" : " ");
					sb.Append(LangDict.Shared.Get(input.Key.PrettyName()));
					held.Add(input.Key);
					lastWasText = false;
				}
				else
					held.Remove(input.Key);
			}
			return sb.ToString();
		}
	}
}
