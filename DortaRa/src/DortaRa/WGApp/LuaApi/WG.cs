/*
 * Provides static host operations: logging, toasts, pause state, trigger state in the current
 * gesture set, keyboard and mouse input, window search and control, clipboard, files, process
 * launch and monitor brightness. Calls that read or change application state or the clipboard go
 * through the WPF dispatcher's Invoke, which blocks the calling thread until the UI thread has run
 * them; ShowToast posts with InvokeAsync and returns at once. Trigger queries and changes first
 * resolve a preset and a trigger through FindTrigger. Brightness uses BrightnessController's WMI
 * calls for a built-in panel and DXVA2 monitor calls otherwise, and both paths report a percent of
 * the device range or -1.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using App;
using NLua;
using PInvoke;
using Recognition;
using Resources;
using DortaRa.StdEx;
using DortaRa.WGApp.Command;
using DortaRa.WGCore;
using static PInvoke.User32;

namespace DortaRa.WGApp.LuaApi
{
	public static class WG
	{
		/// <summary>
		/// Log is a no-op while no handler is attached.
		/// </summary>
		public static event Action<string>? LogHandler;

		public static void Log(object msg, params object[] args)
		{
			Action<string>? logHandler = WG.LogHandler;
			if (logHandler == null)
			{
				return;
			}
			// string.Format runs only when msg is a string and args were passed, so braces in a
			// plain message are never parsed as placeholders.
			if (!(msg is string format) || args.Length == 0)
			{
				logHandler(msg?.ToString() ?? "null");
			}
			else
			{
				logHandler(string.Format(format, args));
			}
		}

		public static void ShowToast(string msg, int dur = 500, string? color = null)
		{
			Application.Current.Dispatcher.InvokeAsync(delegate
			{
				OverlayWindow.Instance.ShowToast(msg, dur, 250, color);
			});
		}

		public static bool IsPaused()
		{
			// Paused is the inverse of AppHost's IsEnabled flag.
			return Application.Current.Dispatcher.Invoke<bool>(() => !AppHost.Instance.IsEnabled.Value);
		}

		public static void SetPaused(bool paused)
		{
			Application.Current.Dispatcher.Invoke<bool>(() => AppHost.Instance.IsEnabled.Value = !paused);
		}

		public static void ShowSettings()
		{
			Process.Start(new ProcessStartInfo(AppEnvironment.GetProcessIdentity())
			{
				UseShellExecute = true
			});
		}

		public static string? GetTriggerState(string? targetName, string triggerId)
		{
			return Application.Current.Dispatcher.Invoke<string?>(delegate
			{
				GestureSet gestureSet = AppHost.Instance.platform.CurrentItem.Value;
				TriggerDef? triggerDef;
				TriggerDef? exist;
				if (!FindTrigger(targetName, triggerId, gestureSet, out var _, out triggerDef, out exist))
				{
					return null;
				}
				// "delete" means the preset holds no copy of the General trigger; otherwise the
				// copy's Enabled flag picks "enable" or "disable". A failed lookup gives null.
				return (exist == null) ? "delete" : (exist.Enabled.Value ? "enable" : "disable");
			}, DispatcherPriority.Normal);
		}

		public static void SetTriggerState(string? targetName, string triggerId, string state)
		{
			if (state != "enable" && state != "disable" && state != "delete")
			{
				throw new ArgumentException("\"state\" must be one of these values: \"enable\", \"disable\", or \"delete\".");
			}
			Application.Current.Dispatcher.Invoke(delegate
			{
				GestureSet gestureSet = AppHost.Instance.platform.CurrentItem.Value;
				GestureGroup? preset;
				TriggerDef? target;
				TriggerDef? exist;
				if (!FindTrigger(targetName, triggerId, gestureSet, out preset, out target, out exist))
				{
					return;
				}
				// General is the source of every trigger, so deletion is refused there and only
				// logged.
				if (preset == gestureSet.General && state == "delete")
				{
					WG.Log("cannot delete from general preset");
				}
				else if (state == "delete")
				{
					preset!.Triggers.Remove(exist);
				}
				else
				{
					// Enabling or disabling a trigger the preset lacks first adds a clone of the
					// General trigger, and the flag is then set on that clone.
					if (exist == null)
					{
						TriggerDef item = target!.Clone();
						exist = preset!.Triggers.Added(item);
					}
					exist.Enabled.Value = state == "enable";
				}
				// Reset runs after each branch that got past the lookup, including the refused
				// delete.
				preset!.Triggers.Reset(delegate(List<TriggerDef> _)
				{
				});
			});
		}

		private static bool FindTrigger(string? presetName, string triggerId, GestureSet gestureSet, out GestureGroup? preset, out TriggerDef? target, out TriggerDef? exist)
		{
			preset = null;
			target = null;
			exist = null;
			// A null preset name selects General, so the lookup then finds the General trigger in
			// General itself.
			if (presetName == null)
			{
				preset = gestureSet.General;
			}
			else
			{
				foreach (GestureGroup item in gestureSet.AllTargets())
				{
					if (item.Name.Value == presetName)
					{
						preset = item;
						break;
					}
				}
			}
			if (preset == null)
			{
				WG.Log("No such preset: " + presetName + ".");
				return false;
			}
			// The trigger is always looked up in General by the string form of its Def, whatever
			// preset was chosen.
			target = gestureSet.General.Triggers.Find((TriggerDef t) => t.Def.ToString() == triggerId);
			if (target == null)
			{
				WG.Log("No such trigger: " + triggerId + ".");
				return false;
			}
			// exist is the preset's own entry matching target under TriggerDef.FIND, or null when
			// the preset has none.
			exist = ((IReadOnlyList<TriggerDef>)preset.Triggers).FindBy(target, TriggerDef.FIND);
			return true;
		}

		public static POINT GetMousePos()
		{
			return User32.GetCursorPos();
		}

		public static void SetMousePos(int x, int y)
		{
			User32.SetCursorPos(x, y);
		}

		public static void Keys(string keys, bool useTextByDefault = false)
		{
			SendKeys(keys, useTextByDefault);
		}

		public static void SendKeys(string keys, bool useTextByDefault = false)
		{
			// Key input is tagged with the current HostContext's InputTag.
			InputSender.SendKeys(keys, HostContext.GetCurrent().InputTag, useTextByDefault, 5);
		}

		public static void Sleep(int ms)
		{
			Thread.Sleep(ms);
		}

		public static void KeysDown(string keys)
		{
			InputSender.SendKeysDown(keys, HostContext.GetCurrent().InputTag, 5);
		}

		public static void KeysUp(string keys)
		{
			InputSender.SendKeysUp(keys, HostContext.GetCurrent().InputTag, 5);
		}

		public static bool IsKeysPressed(string keys)
		{
			// The key string is parsed only to get its key list; the two false flags are passed as
			// they stand.
			InputSender sender = new InputSender(keys, false, false);
			foreach (InputSender.KeyBD key in sender.Concated)
			{
				// 65280 masks the high byte of GetKeyState's result, where the key-down bit sits,
				// so toggle state is ignored. Every key must be down; an empty key list returns
				// true.
				if ((User32.GetKeyState((int)key.Key) & 65280) == 0)
				{
					return false;
				}
			}
			return true;
		}

		public static void ToggleKeys(string keys)
		{
			InputSender.SendKeysToggle(keys, HostContext.GetCurrent().InputTag, 5);
		}

		public static Process? FindProc(string name)
		{
			// Returns the first process with that name, or null when none runs.
			return Process.GetProcessesByName(name).FirstOrDefault();
		}

		public static List<FindWinItem> FindWinByTitle(string regex)
		{
			// FindWindows matches the regex against window titles here, since any kind other than
			// the class kind reads GetWindowText.
			return FindWindows(regex, StringTable.Text436());
		}

		public static List<FindWinItem> FindWinByClass(string regex)
		{
			// Passing the same string EnumWinCbk compares against makes the match use class names.
			return FindWindows(regex, StringTable.Text437());
		}

		private static List<FindWinItem> FindWindows(string regex, string prop)
		{
			WindowSearch search = new WindowSearch(new Regex(regex), prop);
			// The GCHandle lets the native enumeration carry the managed search object through
			// lParam. EnumWindows calls back synchronously, so the handle is freed right after it
			// returns.
			GCHandle keep_alive = GCHandle.Alloc(search);
			EnumWindows(EnumWinCbk, GCHandle.ToIntPtr(keep_alive));
			keep_alive.Free();
			return search.Results;
		}

		public static void FocusWin(nint wid)
		{
			// Focus goes to the top-level root window, and SetForegroundWindow is skipped when
			// that root is already in front.
			nint ancestor = GetAncestor(wid, GetAncestorFlags.GA_ROOT);
			if (GetForegroundWindow() != ancestor)
			{
				SetForegroundWindow(ancestor);
			}
		}

		public static void SetWinState(nint wid, string state)
		{
			// Any state string other than the four listed is silently ignored.
			if (!(state == "maximize"))
			{
				if (!(state == "minimize"))
				{
					if (state == "restore")
					{
						WindowControlCommand.DoOperation(wid, WindowControlCommand.WinCmd.WINDOW_RESTORE, false);
					}
					else if (state == "toggle_maximize")
					{
						WindowControlCommand.DoOperation(wid, WindowControlCommand.WinCmd.WINDOW_TOGGLE_MAXIMIZE, false);
					}
				}
				else
				{
					WindowControlCommand.DoOperation(wid, WindowControlCommand.WinCmd.WINDOW_MINIMIZE, false);
				}
			}
			else
			{
				WindowControlCommand.DoOperation(wid, WindowControlCommand.WinCmd.WINDOW_MAXIMIZE, false);
			}
		}

		public static void SetWinTop(nint wid, bool top)
		{
			// The flags keep the window's size and position.
			SetWindowPos(wid, top ? (nint)SpecialWindowHandles.HWND_TOPMOST : (nint)SpecialWindowHandles.HWND_NOTOPMOST, 0, 0, 0, 0, SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE);
		}

		public static bool IsWinTop(nint wid)
		{
			// Topmost is read from the WS_EX_TOPMOST bit of the extended style.
			int windowLong = GetWindowLong(wid, WindowLongIndexFlags.GWL_EXSTYLE);
			return (windowLong & (int)WindowStylesEx.WS_EX_TOPMOST) != 0;
		}

		public static string? GetWinState(nint wid)
		{
			WINDOWPLACEMENT windowPlacement = GetWindowPlacement(wid);
			// Only minimized, maximized and normal placements are mapped; any other showCmd
			// returns null.
			if (windowPlacement.showCmd == WindowShowStyle.SW_SHOWMINIMIZED)
			{
				return "minimize";
			}
			if (windowPlacement.showCmd == WindowShowStyle.SW_SHOWMAXIMIZED)
			{
				return "maximize";
			}
			if (windowPlacement.showCmd == WindowShowStyle.SW_SHOWNORMAL)
			{
				return "restore";
			}
			return null;
		}

		public static RECT GetScreen(int x, int y)
		{
			// A point outside every screen gets the nearest screen's bounds.
			return ScreenUtil.NearestBounds(new POINT
			{
				x = x,
				y = y
			}).ToRECT();
		}

		public static string? GetClipboardText()
		{
			return Application.Current.Dispatcher.Invoke<string?>(() => ClipboardEx.GetText());
		}

		public static void SetClipboardText(string text)
		{
			Application.Current.Dispatcher.Invoke(delegate
			{
				ClipboardEx.SetText(text);
			});
		}

		public static object? GetClipboardData(string format)
		{
			return Application.Current.Dispatcher.Invoke<object?>(() => ClipboardEx.GetData(format));
		}

		public static void SetClipboardData(string format, object? data)
		{
			Application.Current.Dispatcher.Invoke(delegate
			{
				ClipboardEx.SetData(format, data);
			});
		}

		public static void ClearClipboard()
		{
			Application.Current.Dispatcher.Invoke(delegate
			{
				ClipboardEx.Clear();
			});
		}

		public static string? ReadText(string filePath)
		{
			// File.ReadAllText throws when the file is missing or unreadable.
			return File.ReadAllText(filePath);
		}

		public static void Open(string url)
		{
			WindowUtilities.OpenWithShell(url);
		}

		public static CmdOutput Run(string file, bool wait = false, string? args = "", string? stdIn = null, LuaTable? vars = null, string? workDir = null, bool asAdmin = false)
		{
			Process process;
			// The rented environment pairs are disposed in finally right after the start call,
			// whether or not it throws.
			PooledArray<(string, string)>? envVars = SetVars(vars);
			try
			{
				process = WindowUtilities.StartCommandProcess(file, args, stdIn, (envVars != null) ? (Span<(string, string)>)envVars : Span<(string, string)>.Empty, workDir, asAdmin ? "runas" : "");
			}
			finally
			{
				envVars?.Dispose();
			}
			CmdOutput result = new CmdOutput { Proc = process };
			// Output is read only when waiting. A runas start goes through the shell, so no output
			// is read for it. Both streams are read to the end before WaitForExit; stderr is read
			// in the background, so a child that fills it first cannot block on it.
			var stdErr = (asAdmin || !wait) ? null : process.StandardError.ReadToEndAsync();
			result.StdOut = ((asAdmin || !wait) ? null : process.StandardOutput.ReadToEnd());
			result.StdError = stdErr?.Result;
			if (wait)
			{
				process.WaitForExit();
			}
			return result;
		}

		/// <summary>
		/// Uses the same output and wait handling as Run.
		/// </summary>
		public static CmdOutput Cmd(string cmd, bool wait = false, LuaTable? vars = null, string? workDir = null, bool asAdmin = false)
		{
			Process process;
			PooledArray<(string, string)>? envVars = SetVars(vars);
			try
			{
				process = WindowUtilities.StartShellCommand(cmd, (envVars != null) ? (Span<(string, string)>)envVars : Span<(string, string)>.Empty, workDir, asAdmin ? "runas" : "");
			}
			finally
			{
				envVars?.Dispose();
			}
			CmdOutput result = new CmdOutput { Proc = process };
			var stdErr = (asAdmin || !wait) ? null : process.StandardError.ReadToEndAsync();
			result.StdOut = ((asAdmin || !wait) ? null : process.StandardOutput.ReadToEnd());
			result.StdError = stdErr?.Result;
			if (wait)
			{
				process.WaitForExit();
			}
			return result;
		}

		private static PooledArray<(string Key, string Val)>? SetVars(LuaTable? varsTbl)
		{
			if (varsTbl == null)
			{
				return null;
			}
			// The rental is sized to the table's key count; a nil value becomes a null Val.
			PooledArray<(string, string)> vars = ArrayPool<(string, string)>.Shared.UsingRent(varsTbl.Keys.Count);
			int i = 0;
			foreach (KeyValuePair<object, object> item in varsTbl)
			{
				vars[i++] = (item.Key.ToString(), item.Value?.ToString());
			}
			return vars;
		}

		public static int GetBrightness(POINT pt)
		{
			uint monitorCount = 0u;
			Dxva2Ex.PHYSICAL_MONITOR[] array = null;
			try
			{
				nint monitor = MonitorFromPoint(pt, MonitorOptions.MONITOR_DEFAULTTONEAREST);
				// A built-in panel is handled through WMI and skips the DXVA2 path, so no physical
				// monitors are acquired for it.
				if (ScreenUtil.IsBuiltinMonitor(monitor, out var internalMonitor))
				{
					return BrightnessController.ReadBrightness(internalMonitor.instanceName);
				}
				if (!Dxva2Ex.GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, ref monitorCount))
				{
					throw new Exception("failed to get number of monitors");
				}
				array = new Dxva2Ex.PHYSICAL_MONITOR[monitorCount];
				if (!Dxva2Ex.GetPhysicalMonitorsFromHMONITOR(monitor, monitorCount, array))
				{
					throw new Exception("failed to get number of monitors from handle");
				}
				// Only the first physical monitor behind the display handle is read.
				nint hPhysicalMonitor = array[0].hPhysicalMonitor;
				uint minimumBrightness = 0u;
				uint maximumBrightness = 0u;
				uint currentBrightness = 0u;
				if (!Dxva2Ex.GetMonitorBrightness(hPhysicalMonitor, ref minimumBrightness, ref currentBrightness, ref maximumBrightness))
				{
					throw new Exception("failed to get monitor brightness");
				}
				// The percent of the min..max range. Example: min 0, max 100, current 50 gives 50.
				// A zero range gives -1.
				uint range = maximumBrightness - minimumBrightness;
				if (range > 0)
				{
					return (int)(100 * (currentBrightness - minimumBrightness) / range);
				}
				return -1;
			}
			catch (Exception ex)
			{
				WG.Log(ex);
				return -1;
			}
			finally
			{
				// monitorCount stays 0 until the count call succeeds, so physical monitors are
				// destroyed only after a count was obtained.
				if (monitorCount > 0)
				{
					Dxva2Ex.DestroyPhysicalMonitors(monitorCount, ref array);
				}
			}
		}

		public static int SetBrightness(POINT pt, int percent_abs_or_delta, bool isDelta = true)
		{
			uint monitorCount = 0u;
			Dxva2Ex.PHYSICAL_MONITOR[] array = null;
			try
			{
				uint minimumBrightness;
				uint maximumBrightness;
				uint currentBrightness;
				int newLevel;
				nint hPhysicalMonitor;
				nint monitor = MonitorFromPoint(pt, MonitorOptions.MONITOR_DEFAULTTONEAREST);
				if (ScreenUtil.IsBuiltinMonitor(monitor, out var internalMonitor))
				{
					int oldLevel = BrightnessController.ReadBrightness(internalMonitor.instanceName);
					if (oldLevel < 0)
					{
						return -1;
					}
					// For the built-in panel the delta or absolute value is added on the 0..100
					// percent scale and clamped. Example: old 40 with delta -15 gives 25; absolute
					// 120 gives 100.
					newLevel = Math.Clamp(((!isDelta) ? 0 : oldLevel) + percent_abs_or_delta, 0, 100);
					if (BrightnessController.WriteBrightness(internalMonitor.instanceName, newLevel))
					{
						return newLevel;
					}
					// On a failed write the previous percent is returned.
					return oldLevel;
				}
				if (!Dxva2Ex.GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, ref monitorCount))
				{
					throw new Exception("failed to get number of monitors");
				}
				array = new Dxva2Ex.PHYSICAL_MONITOR[monitorCount];
				if (!Dxva2Ex.GetPhysicalMonitorsFromHMONITOR(monitor, monitorCount, array))
				{
					throw new Exception("failed to get number of monitors from handle");
				}
				hPhysicalMonitor = array[0].hPhysicalMonitor;
				minimumBrightness = 0u;
				maximumBrightness = 0u;
				currentBrightness = 0u;
				if (!Dxva2Ex.GetMonitorBrightness(hPhysicalMonitor, ref minimumBrightness, ref currentBrightness, ref maximumBrightness))
				{
					throw new Exception("failed to get monitor brightness: " + Kernel32.GetLastError());
				}
				// A zero range returns -1 before any division by it.
				if (maximumBrightness - minimumBrightness == 0)
				{
					return -1;
				}
				if (isDelta)
				{
					// The delta is a percent of the range; the sum is computed as long so a
					// negative delta cannot wrap the unsigned level, and is then clamped to
					// min..max. Example: range 0..50, current 20, delta 10 gives 20 + 50 * 10 /
					// 100 = 25.
					currentBrightness = (uint)Math.Clamp(currentBrightness + (long)(maximumBrightness - minimumBrightness) * percent_abs_or_delta / 100L, minimumBrightness, maximumBrightness);
				}
				else
				{
					percent_abs_or_delta = Math.Min(100, Math.Max(0, percent_abs_or_delta));
					// Example: min 10, max 110 and 30 percent give 100 * 30 / 100 + 10 = 40.
					currentBrightness = ((uint)((int)(maximumBrightness - minimumBrightness) * percent_abs_or_delta) / 100u + minimumBrightness);
				}
				if (!Dxva2Ex.SetMonitorBrightness(hPhysicalMonitor, currentBrightness))
				{
					return -1;
				}
				// The result is recomputed from the level written, so integer division can make it
				// differ from the request. Example: range 0..50 and 33 percent write level 16,
				// which returns 16 * 100 / 50 = 32.
				return (int)((currentBrightness - minimumBrightness) * 100 / (maximumBrightness - minimumBrightness));
			}
			catch (Exception ex)
			{
				WG.Log(ex);
				return -1;
			}
			finally
			{
				if (monitorCount > 0)
				{
					Dxva2Ex.DestroyPhysicalMonitors(monitorCount, ref array);
				}
			}
		}

		public static string? GetExplorerPath(nint wid)
		{
			return WindowUtilities.GetExplorerFolderPath(wid);
		}

		/// <summary>
		/// Kept in a static field so the delegate handed to EnumWindows stays reachable for the
		/// whole enumeration.
		/// </summary>
		private static WNDENUMPROC EnumWinCbk = (hwnd, lParam) =>
		{
			WindowSearch search = (WindowSearch)GCHandle.FromIntPtr(lParam).Target!;
			// A null text is skipped. Returning true on every window keeps EnumWindows going to
			// the last window.
			string text = (search.MatchKind == StringTable.Text437()) ? GetClassName(hwnd, 256) : GetWindowText(hwnd);
			if (text != null && search.Pattern.Match(text).Success)
			{
				search.Results.Add(new FindWinItem
				{
					Text = text,
					Hwnd = hwnd
				});
			}
			return true;
		};

		public class FindWinResult
		{
			public nint Id;

			public string Title;

			public FindWinResult(nint id, string title)
			{
				Id = id;
				Title = title;
			}
		}

		private class WindowSearch
		{
			public Regex Pattern;

			public string MatchKind;

			public List<FindWinItem> Results = new List<FindWinItem>();

			public WindowSearch(Regex pattern, string matchKind)
			{
				Pattern = pattern;
				MatchKind = matchKind;
			}
		}

		public struct FindWinItem
		{
			public string Text;

			public nint Hwnd;
		}
	}
}
