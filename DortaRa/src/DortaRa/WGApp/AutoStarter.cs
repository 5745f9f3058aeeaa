/*
 * Keeps a Windows Startup-folder shortcut per identifier so an app starts at logon; Register
 * replaces any old shortcut, and the write happens on a background task.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using PInvoke;
using static PInvoke.User32;
using NLog;
using System.IO;
using System.Threading.Tasks;
using static System.Environment;
using App;

namespace DortaRa.WGApp
{
	public static class AutoStarter
	{
		private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// For identifier "Tool" this gives "&lt;Startup&gt;\Tool.lnk".
		/// </summary>
		static string MakeShortcutPath(string identifier)
			=> GetFolderPath(SpecialFolder.Startup) + $@"\{identifier}.lnk";
		
		public static void Register(string identifier, string appPath)
		{
			// Deleting first lets a new target replace the old shortcut. File.Delete does not
			// throw when no shortcut exists.
			Unregister(identifier);
			CreateShortcut(MakeShortcutPath(identifier), appPath);
		}
		public static void Unregister(string identifier)
			=> File.Delete(MakeShortcutPath(identifier));

		/// <summary>
		/// Only the shortcut's existence is checked; appPath is not compared with its target.
		/// </summary>
		public static bool IsRegistered(string identifier, string appPath)
			=> File.Exists(MakeShortcutPath(identifier));
		
		public static void CreateShortcut(string shortcutPath, string targetFileLocation)
			=> Task.Run(()=>
			{
				try
				{
					var sh = ShellLink.New();
					// The version tuple prints as "(1, 2, 3)".
					sh.SetDescription(AppEnvironment.GetAppName() + ' ' + AppEnvironment.GetAppVersion());
					sh.SetPath(targetFileLocation);
					ShellLink.Save(sh, shortcutPath, false);
				}
				catch(Exception ex)
				{
					log.Error(ex);
				}
			});

	}
}
