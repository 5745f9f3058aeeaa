/*
 * Static helpers for the running program. They report the entry assembly's name and its major,
 * minor and build version, and the current process's executable file. They also find bundled
 * resource files, preferring a folder under i18n that matches the UI culture and falling back to
 * the Res folder.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PInvoke;
using static PInvoke.User32;
using System.Linq;
using NLog;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;
using DortaRa.StdEx;
using static System.IO.Directory;
using static System.IO.Path;

namespace DortaRa.WGApp
{
	public static class AppUtil
	{
		static Process proc = Process.GetCurrentProcess();
		
		static string BundleDir = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Read once when the type is initialized, so an i18n folder added later is not seen, and a
		/// missing i18n folder makes GetDirectories throw.
		/// </summary>
		static readonly string[] LangDirs = GetDirectories(Combine(BundleDir, "i18n")).Select(GetFileName).ToArray();
		public static string GetName()
			=> Assembly.GetEntryAssembly().GetName().Name;
		public static (int, int, int) GetVersion()
		{
			var v = Assembly.GetEntryAssembly().GetName().Version;
			return (v.Major, v.Minor, v.Build);
		}
		public static string GetExecutablePath()
			=> WinProcUtil.GetProcessFile(proc.Id);
		
		public static string GetBundleResPath(string name, string ext)
		{
			var filename = name + '.' + ext;
			// For example, en-US becomes en_US; a culture with no folder of that name falls back
			// to Base.
			var culture = CultureInfo.CurrentUICulture.Name.Replace('-', '_');
			if(LangDirs.IndexOf(culture) < 0) culture = "Base";

			var localizedPath = Combine(BundleDir, "i18n", culture, filename);
			if(File.Exists(localizedPath)) return localizedPath;

			var path = Combine(BundleDir, "Res", filename);
			if(File.Exists(path)) return path;

			// Reached only when neither the localized copy nor the Res copy exists.
			throw new FileNotFoundException(filename);
		}

	}
}
