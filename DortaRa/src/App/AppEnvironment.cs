/*
 * Reports the entry assembly's name and version, the running process's image path and the base
 * directory, and finds culture-specific resource files in a folder under that directory.
 * GetResourcePath takes the current UI culture name and checks it against the folder names from
 * GetResourceNames. If no folder matches, it uses StringTable.Text210 as the culture. It then
 * tries the culture folder before the resources root. SetCulture turns underscores into hyphens
 * and GetCurrentCultureName turns them back, so a culture name can be compared directly with the
 * folder names.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;
using DortaRa.StdEx;
using Resources;

namespace App;

static class AppEnvironment
{
    /// <summary>
    /// The process is captured once, when the type is initialized, and GetProcessIdentity reads
    /// only its Id.
    /// </summary>
    private static Process _selfProcess = Process.GetCurrentProcess();
    private static string _myDir = AppDomain.CurrentDomain.BaseDirectory;

    public static string GetAppName() => Assembly.GetEntryAssembly()!.GetName().Name!;
    
    public static ValueTuple<int, int, int> GetAppVersion()
    {
        var version = Assembly.GetEntryAssembly()!.GetName().Version!;
        return (version.Major, version.Minor, version.Build);
    }
    public static string GetVersionString()
    {
        var (maj, min, rev) = GetAppVersion();
        return $"{maj}.{min}.{rev}";
    }

    public static string GetProcessIdentity() => WindowUtilities.GetProcessImagePath(_selfProcess.Id);
    public static string GetBaseDirectory() => _myDir;

    public static string[] GetResourceNames(string resourcesSubDir = "Resources")
    {
        // Lists the language folders, each named by its culture; a missing Resources folder makes
        // this throw.
        var ret = Directory.GetDirectories(Path.Combine(_myDir, resourcesSubDir));
        // Keeps only the last path segment, and it also cuts at the last dot, so a folder "x.y" is
        // reported as "x".
        for (var i = 0; i < ret.Length; i++)
            ret[i] = Path.GetFileNameWithoutExtension(ret[i]);

        return ret;
    }

    public static string GetResourcePath(string baseName, string name, string resourcesSubDir = "Resources")
    {
        var lang = GetCurrentCultureName() ?? StringTable.Text127();
        // Rescans the resources directory on every call. A negative index means no culture folder
        // matched.
        if (GetResourceNames(resourcesSubDir).IndexOf(lang) < 0)
             lang = StringTable.Text210();

        var fileName = $"{baseName}.{name}";
        
        // The culture folder is named by the culture, e.g. lang "x" and name "a.json" give
        // Resources/x/a.json.
        var path = Path.Combine(_myDir, resourcesSubDir, lang, fileName);
        if(File.Exists(path))
            return path;

        var fallback = Path.Combine(_myDir, resourcesSubDir, fileName);
        if(File.Exists(fallback))
            return fallback;
        
        // The message carries only the file name, not the two paths that were tried.
        throw new FileNotFoundException(fileName);
    }

    public static CultureInfo SetCulture(string languageTag)
    {
        // "en_US" becomes "en-US". An unrecognized tag makes GetCultureInfo throw before any
        // culture is changed.
        var culture = CultureInfo.GetCultureInfo(languageTag.Replace('_', '-'));
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Setting the default thread cultures makes threads started later use this culture as
        // well.
        CultureInfo.DefaultThreadCurrentCulture = culture;
	    CultureInfo.DefaultThreadCurrentUICulture = culture;
	    CultureInfo.CurrentUICulture = culture;
	    CultureInfo.CurrentCulture = culture;
        return culture;
    }

    public static string? GetCurrentCultureName() => CultureInfo.CurrentUICulture.Name.Replace('-', '_');
}
