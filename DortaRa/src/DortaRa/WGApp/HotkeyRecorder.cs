/*
 * Records a key sequence through a low-level input hook. Turning Recording on creates the hook on
 * first use and enables it. Each non-repeated keyboard press or release is then blocked, appended
 * to a shared list and reported through KeysChanged. Mouse events pass through untouched.
 */
using System;
using PInvoke;
using System.Windows;
using static PInvoke.User32;
using System.Windows.Interop;
using NLog;
using System.Windows.Controls;
using System.Collections.Generic;
using static System.Math;
using System.Windows.Threading;
using DortaRa.I18N;
using DortaRa.RxEx;
using System.Reactive.Subjects;

namespace DortaRa.WGApp
{
	public static class HotkeyRecorder
	{
		public static event Action<List<(Keys key, bool down)>> KeysChanged;
		public static event Action<bool> RecordingChanged;
		public static bool Recording
		{
			get => s_hook?.Enabled ?? false;
			set
			{
				// Turning recording off before any hook exists does nothing; any other switch
				// clears the list, so each recording starts empty.
				if(s_hook == null && !value) return;
				s_keys.Clear();
				// The hook is created disabled and reused by later recordings.
				s_hook ??= new InputHook(enabled: false, onHookEvents);
				s_hook.Enabled = value;
				RecordingChanged?.Invoke(value);
			}
		}

		static List<(Keys key, bool down)> s_keys = new List<(Keys key, bool down)>(16);
		static InputHook s_hook;

		static void onHookEvents(object sender, ref HookContext args)
		{
			if(args.IsAutoRepeated)
			{
				// Auto-repeats are blocked but not recorded, so holding a key adds one down entry.
				args.Block();
				return;
			}
			var e = args.EventData;
			if(e.GetKeyUpDown(out var key, out var down))
			{
				if(!key.isMouse)
				{
					if(s_keys.Count == 0 && !down) return; //ignore a key up before any key down (the key released after starting the recording)

					args.Block();
					s_keys.Add(((Keys)key.keycode, down));
					// Listeners get the live list, not a copy, and it is cleared whenever
					// Recording is set.
					KeysChanged?.Invoke(s_keys);
				}
			}
		}

	}
}
