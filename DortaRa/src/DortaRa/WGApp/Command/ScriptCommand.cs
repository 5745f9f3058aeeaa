using DortaRa.WGCore;
using DortaRa.RxEx;
using DortaRa.StdEx;
using System;
using System.Reactive.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using NLog;
using NLua;
using DortaRa.WGApp.LuaApi;
using System.Text;
using DortaRa.WGApp.Views;
using PInvoke;
using Recognition;
using App;
using Resources;

namespace DortaRa.WGApp.Command
{
	[SerializationTypeId("Script")]
	internal class ScriptCommand : ICommand
	{
		private static Logger log = LogManager.GetCurrentClassLogger();

		private const string DEFAULT = @"function wgAction(pos,wid,pid,exe,title,mode)
  WG.Cmd('start cmd /k ""echo hello WG!""')
end";

		public RxProp<string> Code { get; } = new();

		private ScriptCommand() : this(StringTable.Text551())
		{
		}

		public ScriptCommand(string code)
		{
			Code.Value = code;
		}

		public async ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode)
		{
			string code = Code.Value;

			// If the code is empty, nothing is started and no Lua state is created.
			if (!string.IsNullOrEmpty(code))
			{
				await Task.Run(() =>
				{
					// The window and process details are read on the worker thread before the
					// script runs, and they are passed in as arguments.
					var exe = WindowUtilities.GetProcessImagePath((int)query.Pid);
					var win = User32.GetAncestor(new IntPtr(query.WinId), User32.GetAncestorFlags.GA_ROOT);
					var title = StringTable.Text127();
					// If the title cannot be read, it stays at the default and the script still
					// runs.
					try
					{
						title = User32.GetWindowText(win);
					}
					catch (Exception e)
					{
						log.Error(e);
						WG.Log(e);
					}

					Run(code, query.Pos.ToPOINT(), new IntPtr(query.WinId), new IntPtr(query.Pid), exe!, title, mode.ToString());
				});
			}
		}

		/// <summary>
		/// Runs code and calls its action function with the target's values; WG is a global of
		/// the script.
		/// </summary>
		internal static void Run(string code, POINT pos, IntPtr wid, IntPtr pid, string exe, string title, string mode)
		{
			// Each run gets a new Lua state, which is disposed at the end, so no globals
			// carry over from one gesture to the next.
			using var lua = new Lua(openLibs: true) { State = { Encoding = Encoding.UTF8 } };

			lua.LoadCLRPackage();
			// LoadCLRPackage makes luanet a global only, so it is also entered as a loaded
			// module for the require.
			lua.DoString(@"package.loaded.luanet = luanet
require 'luanet'
import 'System.Windows'
import('DortaRa', 'DortaRa.WGApp.LuaApi')", "scriptCommand");
			// Errors in the script, or a missing function, are logged and never passed
			// back to the caller.
			try
			{
				lua.DoString(code, "scriptCommand");
				var func = (WgActionFunction)lua.GetFunction(typeof(WgActionFunction), StringTable.Text620());
				func(pos, wid, pid, exe, title, mode);
			}
			catch (Exception e)
			{
				log.Error(StringTable.Text621(), e);
				WG.Log(e);
			}
		}

		public ICommand Clone()
		{
			return new ScriptCommand(Code.Value);
		}

		public IObservable<string> Description(Func<string, string> tr)
		{
			return Observable.Return(tr(StringTable.Text552()));
		}
	}

	/// <summary>
	/// The script's action function: the gesture's position, the target window and process, the
	/// process's executable, the window title and the target mode.
	/// </summary>
	public delegate void WgActionFunction(POINT pos, IntPtr wid, IntPtr pid, string exe, string title, string mode);
}
