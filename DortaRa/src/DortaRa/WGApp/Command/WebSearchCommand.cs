/*
 * Opens a browser on a search URL made from the selected or clipboard text. Engine holds a URL
 * template with a {WG_SELECTED_TEXT} or {WG_CLIPBOARD_TEXT} placeholder. Browser holds a path from
 * the registry-derived BrowserList or "default". Execute reads the text on a pool task and falls
 * back to the user's default browser. It opens the text directly when it is already an absolute
 * URL, and otherwise fills the template with the encoded text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NLog;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.WGCore;
using App;
using Recognition;
using Resources;

namespace DortaRa.WGApp.Command
{
    [StdEx.SerializationTypeId("WebSearch")]
    class WebSearchCommand : ICommand
    {
        private const string WG_SELECTED_TEXT = "{WG_SELECTED_TEXT}";
        private const string WG_CLIPBOARD_TEXT = "{WG_CLIPBOARD_TEXT}";

        public record VarTuple(string Name, string Path);
        /// <summary>
        /// Built once on first access from GetBrowserList, with a localized "default" entry placed
        /// first.
        /// </summary>
        public readonly static Lazy<VarTuple[]> BrowserList = new Lazy<VarTuple[]>(() => GetBrowserList().Prepend(new (LangDict.Shared.Get("Browser.DefaultBrowser"), "default")).Select(b => new VarTuple(b.Item1, b.Item2)).ToArray());

        public RxProp<string> Browser => _browser;
        public RxProp<string> Engine => _engine;
        /// <summary>
        /// Each built-in template uses the selection placeholder; the last entry is the custom one,
        /// with an empty path.
        /// </summary>
        [NonSerialized]
        public VarTuple[] EngineList = new VarTuple[] { new("Google", "https://www.google.com/search?q={WG_SELECTED_TEXT}"), new("Bing", "https://www.bing.com/search?q={WG_SELECTED_TEXT}"),
            new ("Baidu", "https://www.baidu.com/s?wd={WG_SELECTED_TEXT}"), new(LangDict.Shared.Get("Web.Search.CUSTOM"), string.Empty) };

        private  readonly RxProp<string> _browser = new RxProp<string>(string.Empty);
        private readonly RxProp<string> _engine = new RxProp<string>(string.Empty);
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public WebSearchCommand()
        {
            Engine.Value = EngineList[0].Path;
            // Any value that matches no path in BrowserList is replaced with "default".
            Browser.Subscribe(b => 
            {
                foreach (var browser in BrowserList.Value)
                    if (b == browser.Path)
                        return;
                Browser.Value = "default";
            });
        }

        /// <summary>
        /// The constructor first sets Engine to the first template, and the initializers then
        /// overwrite both values.
        /// </summary>
        public ICommand Clone() => new WebSearchCommand
        {
            Engine = { Value = Engine.Value },
            Browser = { Value = Browser.Value },
        };

        public IObservable<string> Description(Func<string, string> tr)
            => Engine.Select(str => Uri.TryCreate(str ?? string.Empty, UriKind.Absolute, out var uri) ? $"Web:{uri.Host}" : LangDict.Shared.Get("Web.Search"));

        public ValueTask Execute(GestureIntent intent, GesturePath gesture, TargetQuery query, TargetLocator locator, TargetMode mode)
        {
            var engine = Engine.Value?.Trim() ?? string.Empty;
            string browser = Browser.Value?.Trim();

            return new ValueTask(Task.Run(() =>
            {
                // An empty browser value is treated like "default" and resolved through the
                // registry.
                if (browser == "default" || string.IsNullOrEmpty(browser))
                    browser = GetDefaultBrowserPath();

                var selectedText = string.Empty;
                var shouldParseSelection = engine.Contains(WG_SELECTED_TEXT);
                var shouldParseClipboard = engine.Contains(WG_CLIPBOARD_TEXT);
                // The clipboard is read through the application dispatcher, not on this pool
                // thread; this first read becomes the baseline used by the selection check.
                if(shouldParseSelection || shouldParseClipboard)
                    selectedText = Application.Current.Dispatcher.Invoke(() => ClipboardEx.GetText())?.Trim();

                if (shouldParseSelection)
                {
                    // Sends a key text, then polls the clipboard up to five times at 10 ms
                    // intervals; if it never changes, the earlier clipboard text is used.
                    InputSender.SendKeys(StringTable.Text634(), HostContext.GetCurrent().InputTag, false, 5);
                    var retry = 5;
                    while (retry-- > 0)
                    {
                        Thread.Sleep(10);
                        var ctext = Application.Current.Dispatcher.Invoke(() => ClipboardEx.GetText())?.Trim();
                        if (ctext != selectedText)
                        {
                            selectedText = ctext;
                            break;
                        }
                    }
                }
                if (selectedText == null)
                    selectedText = string.Empty;

                var url = selectedText;

                if (!Uri.IsWellFormedUriString(selectedText, UriKind.Absolute))
                    if (!Uri.IsWellFormedUriString(url = HttpUtility.UrlDecode(url), UriKind.Absolute))
                        url = engine.Replace(shouldParseClipboard ? WG_CLIPBOARD_TEXT : WG_SELECTED_TEXT, HttpUtility.UrlEncode(selectedText));

                try
                {
                    // The URL is quoted so it reaches the browser as a single argument.
                    var str = $"\"{url}\"";
                    var psi = new ProcessStartInfo(browser) { UseShellExecute = true, Arguments = str };
                    Process.Start(psi);
                }
                catch (Exception e)
                {
                    log.Info("Could not start browser.", e);
                }
            }));
        }

        /// <summary>
        /// Lists browsers registered under StartMenuInternet as (display name, open command) pairs.
        /// </summary>
        private static List<(string, string)> GetBrowserList()
        {
            var list = new List<(string, string)>();

            RegistryKey regKey;
            try
            {
                // The main key is tried first, then its WOW6432Node counterpart; an exception or a
                // missing key gives an empty list.
                regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Clients\\StartMenuInternet") ?? Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Clients\\StartMenuInternet");
            }
            catch (Exception)
            {
                return list;
            }
            if (regKey == null)
                return list;

            // Disposes regKey when the method returns.
            using var key = regKey;
            var clientNames = regKey.GetSubKeyNames();
            try
            {
                foreach (var item in clientNames)
                    using (var clientKey = regKey.OpenSubKey(item))
                    using (var commandKey = clientKey?.OpenSubKey("shell\\open\\command"))
                    {
                        // Takes each client's default value as the name and its shell\open\command
                        // default value as the path; entries missing either are skipped, and an
                        // exception returns the pairs collected so far.
                        var name = (string)clientKey?.GetValue(null);
                        var path = (string)commandKey?.GetValue(null);
                        if(!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(path))
                            list.Add((name, path));
                    }
            }
            catch(Exception)
            {
                return list;
            }

            return list;
        }

        /// <summary>
        /// Resolves the http handler the user chose through its ProgId's open command, or returns a
        /// fixed Internet Explorer path when that cannot be read.
        /// </summary>
        private static string GetDefaultBrowserPath()
        {
            using var userChoice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
            var progId = userChoice?.GetValue("ProgId", null);
            if (progId != null)
                using (RegistryKey progIdKey = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                {
                    if (progIdKey != null)
                        try
                        {
                            // The command is lowercased and its quotes are removed, so a value
                            // like "C:\App\b.exe" --flag %1 becomes c:\app\b.exe --flag %1.
                            var browser = progIdKey.GetValue(null).ToString().ToLower().Replace("\"", ""); ;

                            // Arguments after the executable are cut off, leaving everything up to
                            // the last ".exe", for example c:\app\b.exe.
                            if (!browser.EndsWith(".exe"))
                            {
                                browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                            }
                            return browser;
                        }
                        catch { }
                }
            return @"C:\Program Files (x86)\Internet Explorer\iexplore.exe";
        }
    }
}
