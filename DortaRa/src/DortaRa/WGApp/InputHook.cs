using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PInvoke;
using static PInvoke.User32;
using NLog;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using DortaRa.StdEx;
using App;

namespace DortaRa.WGApp
{
	/// <summary>
	/// Handlers get this by ref, so Block marks the caller's copy.
	/// </summary>
	public struct HookContext
	{
		public InputEvent EventData;
		public bool Blocked;
		public bool IsAutoRepeated;
		public bool IsInjected;
		public void Block() => Blocked = true;
		public HookContext(InputEvent data)
		{
			EventData = data;
			Blocked = false;
			IsAutoRepeated = false;
		}
	}
	public delegate void HookEventHandler(object sender, ref HookContext args);

	//Windows Device hook wrapper
	//WARNING: do not do things that will call yield sync/await while handling Events
	public class InputHook : IDisposable
	{
		private static int _instId = 0;
		private bool _disposed = false;
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
		private class KeyTupleComparer : IEqualityComparer<(long keycode, bool down)>
		{
			public static readonly KeyTupleComparer Instance = new KeyTupleComparer();
			public bool Equals((long keycode, bool down) x, (long keycode, bool down) y) => x.keycode == y.keycode && x.down == y.down;
			/// <summary>
			/// The keycode is shifted into the high bits and the down flag is the low bit. For
			/// example, 0x41 down hashes to 0x410001. Bits pushed past 32 are lost, but Equals
			/// still tells keys apart.
			/// </summary>
			public int GetHashCode((long keycode, bool down) obj) => ((int)(obj.keycode << 16)) ^ (obj.down ? 1 : 0);
		}
		/// <summary>
		/// cbSize must hold the struct size before the struct is passed to GetLastInputInfo.
		/// </summary>
		private PInvoke.LASTINPUTINFO _lastinputinfo = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
		private ConcurrentQueue<HookContext> _eventsQueue = new ConcurrentQueue<HookContext>();
		private ConcurrentQueue<InputRecord> _postQueue = new ConcurrentQueue<InputRecord>();
		static readonly public nuint ExtraInfo_DontIntercept = new nuint(19900620u);
		/// <summary>
		/// Private messages sit above WM_APP so they cannot clash with system messages.
		/// </summary>
		private const WindowMessage INSTALL_HOOK = (WindowMessage)(WindowMessage.WM_APP + 1);
		private const WindowMessage UNINSTALL_HOOK = (WindowMessage)(WindowMessage.WM_APP + 2);
		private const WindowMessage HOOK_FAILED = (WindowMessage)(WindowMessage.WM_APP + 3);
		private const WindowMessage EMIT_MOVE_EVENTS = (WindowMessage)(WindowMessage.WM_APP + 4);
		private const WindowMessage EMIT_KEY_EVENTS = (WindowMessage)(WindowMessage.WM_APP + 5);
		private const WindowMessage REPLAY_EVENTS = (WindowMessage)(WindowMessage.WM_APP + 6);
		private uint lastHookTime;
		private bool _enabled = false;

		private Win32MsgThread _hookThread = null;
		private Win32MsgThread _replayThread = null;
		private Win32MsgThread _pusherThread = null;

		private Win32MsgWindow _mainMsgWin = null;
		private Win32MsgWindow _hookMsgWin = null;

		public event HookEventHandler Events;
		public event EventHandler EnableStateChanged;

		/// <summary>
		/// Set while a gesture holds a swallowed button press, cleared when it ends.
		/// </summary>
		public bool IsCapturing { get; set; }
		public bool IsHoldingButtons { get; set; }

		/// <summary>
		/// The extra info carried by input this program injects; the hook lets such input through.
		/// </summary>
		public nuint InputTag => ExtraInfo_DontIntercept;

		Stopwatch swMain = new Stopwatch();
		public InputHook(bool enabled = false, HookEventHandler handler = null)
		{
			Interlocked.Increment(ref _instId);
			_mainMsgWin = new Win32MsgWindow(mainMsgProc);
			// Threads start before Enabled is set. Enabled sends to _hookMsgWin, which the hook
			// thread assigns before signalling ready.
			_startThreads();
			if(handler != null) Events += handler;
			Enabled = enabled;
		}
		//enable or disable the device hook
		//[UI thread]
		public bool Enabled { get => _enabled;
			set
			{
				if(_disposed) throw new ObjectDisposedException(GetType().FullName);
				if(_enabled == value) return;
				_enabled = value;
				// SendMessage waits until the hook thread has installed or removed the hooks.
				// Low-level hooks call back on the thread that installed them, and that thread
				// keeps pumping.
				_hookMsgWin.SendMessage(value ? INSTALL_HOOK : UNINSTALL_HOOK, IntPtr.Zero, IntPtr.Zero);
			}
		}

		//[any thread]
		public void PostInput(INPUT input, int delay = 0)
		{
			if(_disposed) return;
			_postQueue.Enqueue(new InputRecord(input, delay));
			// Each enqueue posts one wake-up. The replay loop drains the whole queue, so extra
			// wake-ups find it empty.
			_replayThread.PostThreadMessage(REPLAY_EVENTS, IntPtr.Zero, IntPtr.Zero);
		}

		//[any thread]
		//a dedecated thread for hooking stuff, with a msgloop
		unsafe void _startThreads()
		{
			//thread for injecting events
			if(_replayThread == null)
			{
				_replayThread = new Win32MsgThread($"DeviceHook_{_instId}.REPLAY", ThreadPriority.Normal, ready =>
				{
					ready.Set();
					MSG msg;
					while(!_disposed && GetMessage(&msg, IntPtr.Zero, WindowMessage.WM_NULL, WindowMessage.WM_NULL) > 0)
					{
						switch(msg.message)
						{
							case REPLAY_EVENTS:
								{
									while(_postQueue.TryDequeue(out var p) && !_disposed)
									{
										// Sleeping blocks the replay thread, so each delay also
										// holds back every input queued after it.
										if(p.Delay > 0) Thread.Sleep(p.Delay);
										if(p.Input.Let(out var input))
										{
											// SendInput returns how many inputs it inserted.
											// Anything but 1 means this input was not injected.
											if(1u != SendInput(1, &input, sizeof(INPUT)))
											{
												log.Error("fail to sendInput");
											}
										}
									}
									break;
								}
						}
					}
					log.Info("Quit: {}", Thread.CurrentThread.Name);
				});
			}

			//thread for the hook
			if(_hookThread == null)
			{
				_hookThread = new Win32MsgThread($"DeviceHook_{_instId}.HOOK", ThreadPriority.Highest, ready =>
				{
					HashSet<(long keycode, bool down)> pressed = new HashSet<(long, bool)>(32, KeyTupleComparer.Instance);
					var repeatCount = 0;
					var lastKey = (long?)null;
					var reenteringHook = false;
					SafeHookHandle mouseHook = null, keybdHook = null;
					//callbacks for the hooking
					WindowsHookDelegate mouseHookProc = (code, wp, lp) => HandleMsg(mouseHook, code, wp, lp);
					WindowsHookDelegate keyboardHookProc = (code, wp, lp) => HandleMsg(keybdHook, code, wp, lp);
					var hookMsgWin = _hookMsgWin = new Win32MsgWindow((sender, msg, wParam, lParam) =>
					{
						switch(msg)
						{
							case INSTALL_HOOK:
								{
									log.Info("INSTALL_HOOK");
									// Reset first, so a repeated install never leaves a second
									// hook and the state starts empty.
									Reset();

									mouseHook = SetWindowsHookEx(WindowsHookType.WH_MOUSE_LL, mouseHookProc, IntPtr.Zero, 0);
									if(mouseHook.IsInvalid)
									{
										// If either install fails, both hooks are removed. Either
										// both are active or neither is.
										Reset();
										log.Error("Fail to install mouse hook");
										_enabled = false;
										_mainMsgWin?.PostMessage(HOOK_FAILED, IntPtr.Zero, IntPtr.Zero);
										return IntPtr.Zero;
									}

									keybdHook = SetWindowsHookEx(WindowsHookType.WH_KEYBOARD_LL, keyboardHookProc, IntPtr.Zero, 0);
									if(keybdHook.IsInvalid)
									{
										Reset();
										log.Error("Fail to install keyboard hook");
										_enabled = false;
										_mainMsgWin?.PostMessage(HOOK_FAILED, IntPtr.Zero, IntPtr.Zero);
										return IntPtr.Zero;
									}
									break;
								}
							case UNINSTALL_HOOK:
								{
									log.Info("UNINSTALL_HOOK");
									Reset();
									break;
								}
						}
						return IntPtr.Zero;
					});
					try
					{
						// Signalled only after _hookMsgWin is assigned.
						ready.Set();
						MSG msg;
						while(GetMessage(&msg, IntPtr.Zero, WindowMessage.WM_NULL, WindowMessage.WM_NULL) > 0)
						{
							DispatchMessage(&msg);
						}
						// Leaving the loop unhooks before the thread ends.
						Reset();
						log.Info("Quit: {}", Thread.CurrentThread.Name);
					}
					finally
					{
						hookMsgWin?.Dispose();
					}

					// Runs only on the hook thread. It also drops events not yet delivered.
					void Reset()
					{
						pressed.Clear();
						repeatCount = 0;
						lastKey = null;
						_eventsQueue.Clear();
						lastHookTime = 0;
						mouseHook?.Dispose();
						keybdHook?.Dispose();
						mouseHook = null;
						keybdHook = null;
					};

					// Runs only on the hook thread, inside the low-level hook callback. Moves are
					// queued for the pusher thread and pass on at once; any other input is handed to
					// the UI thread synchronously and is swallowed when a handler blocks it.
					int HandleMsg(SafeHookHandle hook, int code, IntPtr wParam, IntPtr lParam)
					{
						if(code < 0 || _disposed)
							return CallNext();

						InputEvent? data;
						bool injected;
						nuint extraInfo;
						if(hook != null && hook == keybdHook)
						{
							var kb = *(User32Ex.KBDLLHOOKSTRUCT*)lParam;
							data = InputEvent.FromKeyboard((int)wParam, kb, GetCursorPos());
							injected = (kb.flags & User32Ex.LLKHF_INJECTED) != 0;
							extraInfo = kb.dwExtraInfo;
							lastHookTime = kb.time;
						}
						else
						{
							var ms = *(User32Ex.MSLLHOOKSTRUCT*)lParam;
							data = InputEvent.FromMouse((int)wParam, ms);
							injected = (ms.flags & User32Ex.LLMHF_INJECTED) != 0;
							extraInfo = ms.dwExtraInfo;
							lastHookTime = ms.time;
						}

						if(!data.Let(out var ev) || extraInfo == ExtraInfo_DontIntercept)
							return CallNext();

						var args = new HookContext(ev) { IsInjected = injected };
						if(ev.TryGetMove(out _))
						{
							_eventsQueue.Enqueue(args);
							_pusherThread?.PostThreadMessage(EMIT_MOVE_EVENTS, IntPtr.Zero, IntPtr.Zero);
							return CallNext();
						}

						// A press of a key that is still down is the keyboard's auto-repeat.
						if(ev.TryGetPress(out var key))
							args.IsAutoRepeated = !pressed.Add(key);
						else if(ev.TryGetRelease(out key))
							pressed.Remove(key);

						// While the UI thread handles one event, another one can arrive on this
						// thread; it passes on untouched.
						if(reenteringHook)
							return CallNext();
						reenteringHook = true;
						try
						{
							_mainMsgWin?.SendMessage(EMIT_KEY_EVENTS, new IntPtr(&args), IntPtr.Zero);
						}
						finally
						{
							reenteringHook = false;
						}
						return args.Blocked ? 1 : CallNext();

						int CallNext() => (int)User32Ex.CallNextHookEx(hook?.DangerousGetHandle() ?? IntPtr.Zero, code, wParam, lParam);
					}
				});
			}

			//thread for the pushing events to the public
			if(_pusherThread == null)
			{
				_pusherThread = new Win32MsgThread($"DeviceHook_{_instId}.Push", ThreadPriority.Normal, ready =>
				{
					ready.Set();
					MSG msg;
					while(!_disposed && GetMessage(&msg, IntPtr.Zero, WindowMessage.WM_NULL, WindowMessage.WM_NULL) > 0)
					{
						// One synchronous send per queued event. Order is kept and the pusher
						// waits on the UI thread.
						while(!_eventsQueue.IsEmpty && !_disposed)
						{
							_mainMsgWin?.SendMessage(EMIT_MOVE_EVENTS, msg.wParam, msg.lParam);
						}
					}
					log.Info("Quit: {}", Thread.CurrentThread.Name);
				});
			}
		}


		//[UI thread]
		unsafe nint mainMsgProc(Win32MsgWindow sender, WindowMessage msg, nint wParam, nint lParam)
		{
			switch(msg)
			{
				case EMIT_MOVE_EVENTS:
					{
						if(_eventsQueue.TryDequeue(out var e))
						{
							Events?.Invoke(this, ref e);
						}
						break;
					}
				case HOOK_FAILED:
					{
						// Raised on the UI thread after an install failed; the hook is disabled.
						EnableStateChanged?.Invoke(this, EventArgs.Empty);
						break;
					}
				case EMIT_KEY_EVENTS:
					{
						// wParam is read as a pointer to the sender's HookContext, so changes
						// such as Block are written back to it. The pointer must stay valid until
						// this returns.
						Events?.Invoke(this, ref Unsafe.AsRef<HookContext>((wParam).ToPointer()));
						break;
					}
				default:
					return sender.DefWndProc(msg, wParam, lParam);
			}
			return IntPtr.Zero;
		}

		//[Any thread]
		//close the hook, quiting threads and etc
		public void Dispose()
		{
			// Cleared before the guard, so no handler runs even on a repeated Dispose.
			Events = null;
			if(_disposed) return;
			_disposed = true;
			_hookThread?.PostThreadMessage(WindowMessage.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
			_mainMsgWin?.Dispose();
			_hookMsgWin?.Dispose();
			_eventsQueue?.Clear();
			_postQueue?.Clear();
			_replayThread?.PostThreadMessage(WindowMessage.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
			_pusherThread?.PostThreadMessage(WindowMessage.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
		}

	}
}
