/*
 * Gathers Win32 helpers for inspecting processes, windows and packaged apps. Window handles are
 * turned into process ids, process ids into limited-query handles, and handles into an image path
 * or AppUserModelId. Each Rent* method returns a pooled char or uint buffer that the caller must
 * dispose, and each string-returning twin copies that buffer and releases it. Other parts test
 * window styles and classes, walk parent chains, find Explorer folder paths through the shell
 * windows COM collection, and start child processes either with redirected pipes or through a
 * shell verb. AppPackage reads package metadata through the package info APIs and a set of
 * vtable-ordered COM manifest reader interfaces.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using PInvoke;
using DortaRa.StdEx;
using static PInvoke.User32;

namespace App
{

    static partial class WindowUtilities
    {
        /// <summary>
        /// Returns the executable path of a process, or null for a negative pid or when the path
        /// can't be read; the handle is disposed only after the path has been copied into a string.
        /// </summary>
        public static string GetProcessImagePath(int pid)
        {
            if (pid < 0)
                return null;
            using var h = (ProcessHandle) Kernel32Ex.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            return GetProcessImagePathFromHandle((nint) h);
        }

        /// <summary>
        /// Copies the rented chars into a new string and returns the rental to the pool via using;
        /// null from the rent step passes straight through.
        /// </summary>
        public static string GetProcessImagePathFromHandle(nint hproc)
        {
            using var buf = RentProcessImagePath(hproc);
            if (buf is null)
                return null;
            return new string(buf.Array, 0, buf.Length);
        }

        /// <summary>
        /// The default module handle asks GetModuleFileNameEx for the process's main executable; a
        /// result of zero or less returns the rental at once and yields null, otherwise Length is
        /// trimmed to the chars written, and the caller owns the returned buffer.
        /// </summary>
        public static PooledArray<char> RentProcessImagePath(nint hproc)
        {
            var buf = ArrayPool<char>.Shared.UsingRent(512);
            var length = Psapi.GetModuleFileNameEx(hproc, default, buf.Array, buf.Length);
            if (length <= 0)
            {
                buf.Dispose();
                return null;
            }
            buf.Length = length;

            return buf;
        }


        /// <summary>
        /// Same as GetProcessImagePath but hands back the rented buffer; closing the handle before
        /// returning is harmless because the buffer already holds the copied chars.
        /// </summary>
        public static PooledArray<char> RentProcessImagePathById(int pid)
        {
            if (pid < 0)
                return null;
            using var h = (ProcessHandle) Kernel32Ex.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            return RentProcessImagePath((nint) h);
        }

        /// <summary>
        /// Reads a process's image path and attaches a display name, with paths interning equal
        /// path strings and desc caching a description per path. On a cache miss the description is
        /// the process's AppUserModelId, or a string-table value if reading it throws. A null id is
        /// cached as null, and the returned name then falls back to the path. Returns null when the
        /// path can't be read.
        /// </summary>
        public static (string Path, string Name)? TryMatchProcessName(int pid, List<string> paths, Dictionary<string, string> desc)
        {
            using var buf = ArrayPool<char>.Shared.UsingRent(512);
            // Length is widened to the whole rented array, which may be larger than 512, so the
            // full capacity is offered to the call.
            buf.Length = buf.Array.Length;

            var h = Kernel32Ex.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            try
            {
                var length = Psapi.GetModuleFileNameEx(h, default, buf.Array, buf.Length);
                if (length <= 0)
                    return null;

                // Interning makes every process with the same image share one string instance,
                // which is also the key used in desc.
                var path = InternString(buf.Array.AsSpan(0, length), paths);

                if (!desc.TryGetValue(path, out var description))
                {
                    try
                    {
                        description = ReadAppUserModelId(h);
                    } // very tolerant, anything goes wrong, just ignore
                    catch
                    {
                        description = Resources.StringTable.Text127();
                    }
                    // Add is only reached after TryGetValue missed, so it never meets a duplicate
                    // key.
                    desc.Add(path, description);
                }
                return (path, description ?? path);
            }
            finally
            {
                // OpenProcess returns zero on failure, so only a real handle is closed.
                if (h != nint.Zero)
                    Kernel32.CloseHandle(h);
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison: unequal lengths fail at once, then chars are
        /// compared from the end backwards. For example, "a.exe" and "b.exe" both have 5 chars, the
        /// loop checks indexes 4 down to 1, and the mismatch at index 0 returns false.
        /// </summary>
        public static bool SpanEquals(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
        {
            if (a.Length != b.Length)
                return false;
            for (var i = a.Length - 1; i >= 0; --i)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Climbs from hWnd through GetParent until it reaches a window that is not a child, not
        /// disabled and not WS_EX_NOACTIVATE, brings that window to the foreground and returns it.
        /// If the chain ends first, the result is zero and nothing is activated.
        /// </summary>
        public static nint ActivateTopLevelWindow(IntPtr hWnd)
        {
            while (hWnd != IntPtr.Zero)
            {
                var style = (WindowStyles) GetWindowLong(hWnd, WindowLongIndexFlags.GWL_STYLE);
                var exStyle = (WindowStylesEx) GetWindowLong(hWnd, WindowLongIndexFlags.GWL_EXSTYLE);
                if ((style & (WindowStyles.WS_CHILD | WindowStyles.WS_DISABLED)) == 0 && (exStyle & WindowStylesEx.WS_EX_NOACTIVATE) == 0)
                {
                    SetForegroundWindow(hWnd);
                    break;
                }
                hWnd = GetParent(hWnd);
            }
            return hWnd;
        }

        /// <summary>
        /// Climbs GA_PARENT links while the current window still has WS_CHILD, stopping at the
        /// first non-child or when no parent is returned. The top window found is then checked for
        /// an embedded Explorer-class child, which wins if present.
        /// </summary>
        public static unsafe nint FindRootWindow(nint main)
        {

            while (true)
            {
                var style = GetWindowLong(main, WindowLongIndexFlags.GWL_STYLE);
                if ((style & (int) WindowStyles.WS_CHILD) == 0)
                    break;

                var parent = GetAncestor(main, GetAncestorFlags.GA_PARENT);
                if (parent == nint.Zero)
                    break;

                main = parent;
            }

            return FindEmbeddedChildWindow(main) ?? main;
        }

        /// <summary>
        /// A match needs both an exact char count from RealGetWindowClass and a prefix match. The
        /// two spare slots let a longer class name report more than name.Length chars, so a name
        /// that merely starts with the wanted text is rejected.
        /// </summary>
        public static bool HasWindowClass(IntPtr hWnd, ReadOnlySpan<char> name)
        {

            // The buffer lives on the stack, so name is expected to be a short class name.
            Span<char> buf = stackalloc char[name.Length + 2];

            return RealGetWindowClass(hWnd, buf) == name.Length && buf.StartsWith(name);
        }

        /// <summary>
        /// String twin of RentWindowClassName; null when the class can't be read.
        /// </summary>
        public static string GetWindowClassName(IntPtr hWnd)
        {
            using var buf = RentWindowClassName(hWnd);
            if (buf is null)
                return null;
            return new string(buf.Array, 0, buf.Length);
        }


        /// <summary>
        /// Starts at 256 chars and, whenever the returned count equals the requested capacity,
        /// treats the name as cut off and retries 128 chars larger. For example, a count of 256 on
        /// the first try leads to a retry with 384. A count of zero or less returns null.
        /// </summary>
        public static PooledArray<char> RentWindowClassName(IntPtr hWnd)
        {
            var bufCap = 256;
            while (true)
            {
                var buf = ArrayPool<char>.Shared.UsingRent(bufCap);
                buf.Length = buf.Array.Length;

                var len = (int) RealGetWindowClass(hWnd, buf.Array);
                if (len <= 0)
                {
                    buf.Dispose();
                    break;
                }

                if (len == bufCap) // cut, need larger buffer
                {
                    buf.Dispose();
                    bufCap += 128;
                    continue;
                }

                buf.Length = len;
                return buf;
            }
            return null;
        }

        /// <summary>
        /// Copies the rented title through its span view and releases the buffer; an empty or
        /// unreadable title gives null rather than an empty string.
        /// </summary>
        public static string GetWindowTitle(IntPtr hWnd)
        {
            using var buf = RentWindowTitle(hWnd);
            if (buf is null)
                return null;

            return new string((ReadOnlySpan<char>) buf);
        }

        /// <summary>
        /// Returns a rented buffer containing the window title. You are responsible to dispose it
        /// </summary>
        public static PooledArray<char> RentWindowTitle(IntPtr hWnd)
        {
            // Both a failed call and an empty title return zero, so both end in null below. For
            // example, a 300-char title in a 256-char array comes back as 255, which is treated as
            // possibly cut; the retry at 384 returns 300 and is kept.
            var bufCap = 256;
            while (true)
            {
                var buf = ArrayPool<char>.Shared.UsingRent(bufCap);
                buf.Length = buf.Array.Length;

                var len = GetWindowText(hWnd, buf.Array);
                if (len <= 0)
                {
                    buf.Dispose();
                    break;
                }

                // A title that fills the whole buffer, less its terminating null, may have been
                // truncated, so the call is retried with 128 more chars until it comes back shorter.
                if (len >= buf.Array.Length - 1) // cut, need larger buffer
                {
                    buf.Dispose();
                    bufCap += 128;
                    continue;
                }

                // Trims the visible length to the chars actually written, so the span excludes the
                // unused tail of the rented array.
                buf.Length = len;
                return buf;
            }
            return null;
        }

        /// <summary>
        /// Class names checked against a window's root by MatchesTaskbarClass.
        /// </summary>
        static string[] taskbarClasses = new string[] { Resources.StringTable.Text124(), Resources.StringTable.Text424() };
        /// <summary>
        /// Desktop class names: IsDesktopWindow accepts the first entry outright, but the second
        /// only when the window also covers the shell window's rectangle.
        /// </summary>
        static string[] desktopClasses = new string[] { Resources.StringTable.Text413(), Resources.StringTable.Text425() };

        /// <summary>
        /// Resolves to the GA_ROOT window and compares its class with desktopClasses. The first
        /// entry counts as the desktop by itself; any other match needs its window rectangle to
        /// equal GetShellWindow's. Returns false when neither test passes or either rectangle can't
        /// be read.
        /// </summary>
        public static bool IsDesktopWindow(nint hwnd)
        {
            var root = GetRootWindow(hwnd);

            var matchedClass = MatchWindowClass(root, desktopClasses);

            if (matchedClass == Resources.StringTable.Text413())
                return true;

            if (matchedClass != null)
            {
                var shell = GetShellWindow();
                if (GetWindowRect(shell, out var shellRect) && GetWindowRect(root, out var hwndRect) && shellRect.Equals(hwndRect))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the window's root belongs to any of the taskbarClasses.
        /// </summary>
        public static bool MatchesTaskbarClass(nint hwnd)
        {
            var root = GetRootWindow(hwnd);
            return MatchWindowClass(root, taskbarClasses) != null;
        }

        public static string GetExplorerFolderPath(IntPtr hwnd)
        {
            if (IsDesktopWindow(hwnd))
                return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            string path = null;

            // The collection is created from a CLSID held in the string table and released in the
            // finally block even if enumeration throws.
            var shell = (SHDocVw.ShellWindows) Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(Resources.StringTable.Text414()))!)!;

            try
            {
                foreach (SHDocVw.InternetExplorer ie in shell)
                {
                    if (Path.GetFileNameWithoutExtension(ie.FullName).ToLower().Equals(Resources.StringTable.Text415()) && hwnd == new IntPtr(ie.HWND))
                    {
                        var locUrl = ie.LocationURL;
                        if (Uri.IsWellFormedUriString(locUrl, UriKind.Absolute))
                        {
                            path = new Uri(locUrl).LocalPath;
                        }
                    }
                }
                return path;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Searches for an Explorer-class child only when toplevel has one particular container
        /// class. The address of the local ret goes to the callback as lParam; this is valid
        /// because EnumChildWindows runs the callback synchronously before it returns. Zero means
        /// no match and is reported as null.
        /// </summary>
        public static unsafe nint? FindEmbeddedChildWindow(nint toplevel)
        {
            nint ret = default;
            if (HasWindowClass(toplevel, Resources.StringTable.Text416()))
            {
                User32.EnumChildWindows(toplevel, findExplorerWindowPtr, new nint(&ret));
            }

            if (ret != nint.Zero)
                return ret;
            return null;
        }


        /// <summary>
        /// Class names that identify an Explorer view window, shared by the class checks and the
        /// child-window search.
        /// </summary>
        readonly static string[] explorerClasses = new[] { Resources.StringTable.Text426(), Resources.StringTable.Text427() };

        /// <summary>
        /// True when the window's own class, not its root's, is one of explorerClasses.
        /// </summary>
        public static bool IsExplorerWindow(IntPtr hwnd)
        {
            return MatchWindowClass(hwnd, explorerClasses) != null;
        }

        /// <summary>
        /// Exact ordinal match of an already-read class name against each entry, for callers that
        /// don't want another window query.
        /// </summary>
        public static bool MatchesExplorerClass(ReadOnlySpan<char> classname)
        {
            foreach (var x in explorerClasses)
                if (classname.SequenceEqual(x))
                    return true;
            return false;
        }

        /// <summary>
        /// The delegate is held in a static field so the garbage collector can't reclaim it while
        /// native code holds the function pointer made from it.
        /// </summary>
        readonly static EnumChildWindowProc findExplorerWindowProc = FindExplorerWindow;
        /// <summary>
        /// The native pointer is created once and reused for every EnumChildWindows call.
        /// </summary>
        readonly static nint findExplorerWindowPtr = Marshal.GetFunctionPointerForDelegate(findExplorerWindowProc);

        /// <summary>
        /// Returning true keeps enumeration going; on the first Explorer-class child it writes that
        /// handle through the pointer in lparam and returns false, which stops EnumChildWindows.
        /// </summary>
        private static unsafe bool FindExplorerWindow(IntPtr hWnd, IntPtr lparam)
        {
            if (MatchWindowClass(hWnd, explorerClasses) == null)
                return true;
            *(nint*) lparam.ToPointer() = hWnd;
            return false;
        }

        /// <summary>
        /// Signature that the function pointer passed to EnumChildWindows must follow.
        /// </summary>
        private delegate bool EnumChildWindowProc(IntPtr hWnd, IntPtr lparam);

        public static int GetWindowProcessId(IntPtr hwnd)
        {
            // The thread id returned by the call is discarded; only the owning process id is kept.
            GetWindowThreadProcessId(hwnd, out var pid);
            return pid;
        }

        public static nint GetRootWindow(nint hwnd)
        {
            // GA_ROOT follows parent links only, never owner links, so an owned popup is its own
            // root.
            return GetAncestor(hwnd, GetAncestorFlags.GA_ROOT);
        }

        /// <summary>
        /// Opens s through shell execution. If that throws for any reason, it starts a string-table
        /// program with s wrapped between two copies of a string-table text.
        /// </summary>
        public static void OpenWithShell(string s)
        {
            try
            {
                Process.Start(new ProcessStartInfo(s) {
                    UseShellExecute = true,
                });
            }
            catch (Exception e)
            {
                Process.Start(Resources.StringTable.Text415(), Resources.StringTable.Text417() + s + Resources.StringTable.Text417());
            }
        }

        /// <summary>
        /// Runs a command to completion and returns its process and output. A non-empty verb means
        /// shell execution with no pipes, so both output fields get a string-table value instead of
        /// captured text.
        /// </summary>
        public static DortaRa.WGApp.CmdOutput RunCommand(string file, string args = "", string stdin = null, ReadOnlySpan<(string key, string val)> vars = default, string cwd = null, string verb = "")
        {
            var runas = !string.IsNullOrEmpty(verb);
            var proc = StartCommandProcess(file, args, stdin, vars, cwd, verb);
            var ret = new DortaRa.WGApp.CmdOutput() {
                Proc = proc,
            };
            // Stderr is read in the background while stdout is read to the end, so a process that
            // fills the stderr pipe first cannot block both sides.
            var stdErr = runas ? null : proc.StandardError.ReadToEndAsync();
            ret.StdOut = runas ? Resources.StringTable.Text127() : proc.StandardOutput.ReadToEnd();
            ret.StdError = runas ? Resources.StringTable.Text127() : stdErr.Result;
            // WaitForExit comes after both streams are read to the end; waiting first could stall
            // a child that is blocked writing to a full pipe.
            proc.WaitForExit();
            return ret;
        }

        /// <summary>
        /// Builds and starts a process. A non-empty verb switches on shell execution and switches
        /// off all three redirections, because .NET only allows redirection when UseShellExecute is
        /// false. A null cwd or verb is replaced by a string-table value. The caller owns the
        /// returned Process.
        /// </summary>
        public static Process StartCommandProcess(string file, string args = "", string stdin = null, ReadOnlySpan<(string key, string val)> vars = default, string cwd = null, string verb = "")
        {
            //set up process
            var runas = !string.IsNullOrEmpty(verb);
            var proc = new Process() {
                StartInfo = {
                    FileName = file,
                    Arguments = args,
                    UseShellExecute =  runas,
                    CreateNoWindow = true,
                    WorkingDirectory = cwd ?? Resources.StringTable.Text127(),
                    RedirectStandardInput = !runas,
                    RedirectStandardOutput = !runas,
                    RedirectStandardError = !runas,
                    Verb = verb ?? Resources.StringTable.Text127()

                }
            };

            // Environment entries are applied only without a verb, since .NET rejects custom
            // environment variables when UseShellExecute is true; a duplicate key makes
            // Environment.Add throw.
            if (!runas)
            {
                foreach (var (key, val) in vars)
                    proc.StartInfo.Environment.Add(key, val);
            }

            proc.Start();

            // stdin is written as one line, then flushed and closed so the child sees end of input
            // instead of waiting for more.
            if (!runas && !string.IsNullOrEmpty(stdin))
            {
                proc.StandardInput.WriteLine(stdin);
                proc.StandardInput.Flush();
                proc.StandardInput.Close();
            }

            return proc;
        }

        /// <summary>
        /// run[in a shell] a command or file
        /// </summary>
        /// <param name="file"></param>
        /// <param name="vars">the environment variables for the shell; with a verb they are set by the shell command itself</param>
        /// <param name="cwd"></param>
        /// <param name="verb"></param>
        public static Process StartShellCommand(string file, ReadOnlySpan<(string key, string val)> vars = default, string cwd = null, string verb = "")
        {
            // Without a verb, a string-table program is started with string-table arguments and
            // file is sent as its stdin line. With a verb, no stdin is possible, so the command
            // line is assembled here: each variable adds a string-table fragment, the key, a
            // separator, the value and a closing fragment, and file and a closing text follow.
            if (string.IsNullOrEmpty(verb))
                return StartCommandProcess(Resources.StringTable.Text418(), Resources.StringTable.Text419(), file, vars, cwd, verb);
            else
            {
                var setenv = Resources.StringTable.Text420();
                foreach (var (key, val) in vars)
                    setenv += Resources.StringTable.Text421() + key + Resources.StringTable.Text19() + val + Resources.StringTable.Text422();
                return StartCommandProcess(Resources.StringTable.Text418(), setenv + file + Resources.StringTable.Text417(), default, vars, cwd, verb);
            }
        }

        /// <summary>
        /// Same split as StartShellCommand, but the verb branch only prefixes file with a
        /// string-table text. vars are then passed to StartCommandProcess, which applies them only
        /// when no verb is set.
        /// </summary>
        public static DortaRa.WGApp.CmdOutput RunShellCommand(string file, ReadOnlySpan<(string key, string val)> vars = default, string cwd = null, string verb = "")
        {
            if (string.IsNullOrEmpty(verb))
                return RunCommand(Resources.StringTable.Text418(), Resources.StringTable.Text419(), file, vars, cwd, verb);
            else
            {
                return RunCommand(Resources.StringTable.Text418(), Resources.StringTable.Text423() + file, default, vars, cwd, verb);
            }
        }

        /// <summary>
        /// Opens a limited-query handle, reads the process's AppUserModelId and closes the handle;
        /// null when the process has none or can't be opened.
        /// </summary>
        public static string GetProcessAppUserModelId(int pid)
        {
            using var h = (ProcessHandle) Kernel32Ex.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            return ReadAppUserModelId((nint) h);
        }

        /// <summary>
        /// Rented-buffer twin of GetProcessAppUserModelId; the handle is closed before return, but
        /// the buffer already holds the copied id.
        /// </summary>
        public static PooledArray<char> RentProcessAppUserModelId(int pid)
        {
            using var h = (ProcessHandle) Kernel32Ex.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            return RentAppUserModelId((nint) h);
        }

        /// <summary>
        /// Copies the id out of the rental and releases it; null passes through.
        /// </summary>
        public static string ReadAppUserModelId(nint hproc)
        {
            using var buf = RentAppUserModelId(hproc);
            return buf is not null ? new string(buf.Array, 0, buf.Length) : null;
        }


        /// <summary>
        /// Two-call pattern: the first call uses 128 chars and, on ERROR_INSUFFICIENT_BUFFER, cap
        /// is updated through ref to the required size including the null terminator. For example,
        /// a 200-char id sets cap to 201, the second rental holds at least 201, and Length becomes
        /// 200. Any other error, or failure on the retry, returns null.
        /// </summary>
        public static PooledArray<char> RentAppUserModelId(nint hproc)
        {
            var cap = 128;
            var bufApp = ArrayPool<char>.Shared.UsingRent(cap);
            var err = Kernel32Ex.GetApplicationUserModelId(hproc, ref cap, bufApp.Array);
            if (err == (int) Kernel32.Win32ErrorCode.ERROR_INSUFFICIENT_BUFFER) // Buffer insufficient
            {
                bufApp.Dispose();
                bufApp = ArrayPool<char>.Shared.UsingRent(cap);

                err = Kernel32Ex.GetApplicationUserModelId(hproc, ref cap, bufApp.Array);
                if (err == 0)
                {
                    bufApp.Length = cap - 1; // the length includes the terminating null, so -1
                    return bufApp;
                }
                else
                {
                    bufApp.Dispose();
                    return null;
                }
            }

            if (err == 0)
            {
                bufApp.Length = cap - 1; // the length includes the terminating null, so -1
                return bufApp;
            }
            else
            {
                bufApp.Dispose();
                return null;
            }
        }


        /// <summary>
        /// EnumProcesses fills as many ids as fit and reports the bytes used. A count smaller than
        /// the capacity means the list is complete. For example, 300 processes in a 1024 slot array
        /// give 1200 bytes, so Length becomes 300. A failed call returns null, and the caller must
        /// dispose the returned buffer.
        /// </summary>
        public static PooledArray<uint> RentProcessIds()
        {
            var cap = 1024;
            while (true)
            {
                var pids = ArrayPool<uint>.Shared.UsingRent(cap);
                // cap follows the rented array's real length, which may exceed the request, so the
                // byte size passed below matches the array.
                cap = pids.Length = pids.Array.Length;

                bool succeeded;
                unsafe {
                    succeeded = PsapiEx.EnumProcesses(pids.Array, (uint) (cap * sizeof(uint)), out var n);
                    if (succeeded)
                    {
                        var count = (int) (n / sizeof(uint));
                        if (count != cap)
                        {
                            pids.Length = count;
                            return pids;
                        }
                        else // if it's exactly the same size, the list may be cut off, need a larger buffer
                        {
                            pids.Dispose();
                            // Each retry asks for 512 more slots than the last array held.
                            cap += 512;
                            continue;
                        }
                    }
                    else
                    {
                        pids.Dispose();
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// A rooted path is compared with each process's image path; any other text is compared
        /// with its AppUserModelId. Matches are exact and case-sensitive. Processes that can't be
        /// opened or read are skipped, and matching pids are appended to list without clearing it.
        /// </summary>
        public static void FindProcessesByPath(ReadOnlySpan<char> path, List<nint> list)
        {
            var isName = !Path.IsPathRooted(path);

            using var pids = RentProcessIds();
            foreach (var pid in pids)
            {
                using var fp = isName ? RentProcessAppUserModelId((int)pid) : RentProcessImagePathById((int)pid);
                if (fp is null)
                    continue;
                if (SpanEquals(fp, path))
                    list.Add((nint) pid);
            }
        }

        /// <summary>
        /// Rejects windows that are disabled, child, not visible, transparent to input or
        /// no-activate; all other windows count as user-visible.
        /// </summary>
        public static bool IsUserVisibleWindow(nint hWnd)
        {
            var style = (WindowStyles) GetWindowLong(hWnd, WindowLongIndexFlags.GWL_STYLE);
            if ((style & (WindowStyles.WS_DISABLED | WindowStyles.WS_CHILD)) != 0 || (style & WindowStyles.WS_VISIBLE) == 0)
                return false;

            var exStyle = (WindowStylesEx) GetWindowLong(hWnd, WindowLongIndexFlags.GWL_EXSTYLE);
            if ((exStyle & (WindowStylesEx.WS_EX_TRANSPARENT | WindowStylesEx.WS_EX_NOACTIVATE)) != 0)
                return false;
            return true;
        }

        /// <summary>
        /// resolve path into list of HWND and list of PIDs 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="hwnds"></param>
        /// <param name="pids"></param>
        public static void CollectWindowsForProcess(string path, List<nint> hwnds, List<nint> pids)
        {
            // The path and both result lists travel to the callback in one pooled object array,
            // because EnumWindows passes only a single pointer-sized value. Matches are added to
            // the caller's lists without clearing them.
            using var cxt = ArrayPool<object>.Shared.UsingRent(3);
            cxt[0] = path;
            cxt[1] = hwnds;
            cxt[2] = pids;

            // A normal GCHandle turns the array into an IntPtr the callback can resolve; it is
            // freed right after the synchronous EnumWindows call.
            var h = GCHandle.Alloc(cxt.Array);
            EnumWindows(collectMatchingWindowProc, (nint) h);
            h.Free();
        }

        /// <summary>
        /// Reads the TokenElevation flag of the current process token; any failure leaves the result
        /// false.
        /// </summary>
        public static bool IsElevated()
        {
            var elevation = 0;
            using (var process = Kernel32.GetCurrentProcess())
            {
                if (AdvApi32.OpenProcessToken(process.DangerousGetHandle(), AdvApi32.KEY_READ, out var token))
                {
                    using (token)
                    {
                        // TokenElevation returns one 32-bit value, so an int-sized unmanaged
                        // buffer is enough.
                        var tokenInfLength = Marshal.SizeOf(elevation);
                        var tokenInformation = Marshal.AllocHGlobal(tokenInfLength);

                        if (AdvApi32.GetTokenInformation(token, AdvApi32.TOKEN_INFORMATION_CLASS.TokenElevation, tokenInformation, tokenInfLength, out var returnLength))
                        {
                            // Any nonzero value means the token is elevated.
                            elevation = Marshal.ReadInt32(tokenInformation);
                            Marshal.FreeHGlobal(tokenInformation);
                        }
                    }
                }
                return elevation != 0;
            }
        }

        /// <summary>
        /// One delegate instance is cached and reused for every EnumWindows call.
        /// </summary>
        static WNDENUMPROC collectMatchingWindowProc = CollectMatchingWindow;
        /// <summary>
        /// Rebuilds the context from the GCHandle in lParam. For a name rather than a rooted path,
        /// it first swaps in the window's embedded Explorer child, so the child's process is
        /// checked. On a match, the window and pid are added only when not already present, so
        /// repeat matches leave the lists unchanged. It always returns true, so every top-level
        /// window is visited.
        /// </summary>
        static bool CollectMatchingWindow(IntPtr hWnd, IntPtr lParam)
        {
            var cxt = (object[]) GCHandle.FromIntPtr(lParam).Target;
            var path = (string) cxt[0];
            var hwnds = (List<nint>) cxt[1];
            var pids = (List<nint>) cxt[2];

            var isName = !Path.IsPathRooted(path);
            if (isName)
            {
                var child = FindEmbeddedChildWindow(hWnd);
                if (child != null)
                    hWnd = child.Value;
            }

            var pid = GetWindowProcessId(hWnd);

            var fp = isName ? RentProcessAppUserModelId(pid) : RentProcessImagePathById(pid);

            try
            {
                if (fp is not null && SpanEquals(fp, path))
                {
                    if (hwnds.Contains(hWnd) == false)
                        hwnds.Add(hWnd);
                    if (pids.Contains(pid) == false)
                        pids.Add(pid);
                }

                return true;
            }
            finally
            {
                // The rented path or id is released even if a list operation throws.
                fp?.Dispose();
            }
        }

        /// <summary>
        /// Linear search that returns the existing cached instance for equal text; otherwise a new
        /// string is appended through Added, and its result is returned.
        /// </summary>
        internal static string InternString(ReadOnlySpan<char> text, List<string> cache)
        {
            foreach (var entry in cache)
            {
                if (SpanEquals(text, entry))
                    return entry;
            }
            return cache.Added(new string(text));
        }

        public sealed partial class AppPackage
        {
            /// <summary>
            /// Property store from the package manifest reader; it stays null when the manifest
            /// stream can't be opened, and string lookups then return null.
            /// </summary>
            private IPackageValueStore valueStore;

            /// <summary>
            /// Filled by EnumeratePackages with one entry per manifest application.
            /// </summary>
            List<PackageApplication> apps = new List<PackageApplication>();

            /// <summary>
            /// Resolves an indirect resource string into pszOutBuf; returns an HRESULT, 0 on
            /// success.
            /// </summary>
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            public static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

            /// <summary>
            /// Opens a file as a COM IStream; used to hand the manifest file to the reader factory.
            /// </summary>
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            public static extern int SHCreateStreamOnFileEx(string pszFile, int grfMode, int dwAttributes, bool fCreate, IntPtr pstmTemplate, out IStream ppstm);

            /// <summary>
            /// Private, so instances come only from EnumeratePackages.
            /// </summary>
            private AppPackage() { }

            public string FullName { get; private set; }
            public string Path { get; private set; }
            public string Publisher { get; private set; }
            public string PublisherId { get; private set; }
            public string ResourceId { get; private set; }
            public string FamilyName { get; private set; }
            public string DisplayName { get; private set; }
            public string Description { get; private set; }
            public string Logo { get; private set; }
            public string SmallLogo { get; private set; }
            public string StoreLogo { get; private set; }
            public bool IsFramework { get; private set; }
            public System.Version Version { get; private set; }
            public Kernel32Ex.AppxPkgArch Architecture { get; private set; }
            public IReadOnlyList<PackageApplication> Applications => apps;
            /// <summary>
            /// Runs a fresh enumeration with flags 0 on every access and leaves out the entry whose
            /// full name equals this one.
            /// </summary>
            public IEnumerable<AppPackage> GetSiblingPackages => EnumeratePackages(FullName, 0).Where(p => p.FullName != FullName);

            private static NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

            /// <summary>
            /// Looks in the directory of file, relative to the package Path, for files matching
            /// name, a string-table pattern and ext. The text after the last string-table separator
            /// is parsed as an int, and the largest parsed suffix is rebuilt into a full path. For
            /// example, suffixes 2, 10 and 7 sort to [2, 7, 10] and 10 is used. Null when no suffix
            /// parses.
            /// </summary>
            public string FindLatestSuffixedFile(string file)
            {
                if (file == null) throw new ArgumentNullException(Resources.StringTable.Text520());
                var suffixes = new List<int>();
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                var ext = System.IO.Path.GetExtension(file);
                foreach (var f in System.IO.Directory.EnumerateFiles(System.IO.Path.Combine(Path, System.IO.Path.GetDirectoryName(file)), name + Resources.StringTable.Text521() + ext))
                {
                    var candidate = System.IO.Path.GetFileNameWithoutExtension(f);
                    var i = candidate.LastIndexOf(Resources.StringTable.Text522()) + Resources.StringTable.Text522().Length;
                    if (Int32.TryParse(candidate[i..], out var suffix))
                        suffixes.Add(suffix);
                }
                if (suffixes.Count == 0)
                    return null;
                //pick max
                suffixes.Sort();
                return System.IO.Path.Combine(Path, System.IO.Path.GetDirectoryName(file), name + Resources.StringTable.Text522() + suffixes.Last() + ext);
            }

            public override string ToString()
            {
                return FullName;
            }

            /// <summary>
            /// A null process means the current one; any exception, including one raised while
            /// reading Handle, yields null.
            /// </summary>
            public static AppPackage FromProcess(Process process)
            {
                if (process == null)
                    process = Process.GetCurrentProcess();
                try
                {
                    return FromHandle(process.Handle);
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Opens a limited-query handle and closes it in finally; a failed open gives a zero
            /// handle, which FromHandle turns into null.
            /// </summary>
            public static AppPackage FromProcessId(int pid)
            {
                var h = Kernel32Ex.OpenProcess(Kernel32.ProcessAccess.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                try
                {
                    return FromHandle(h);
                }
                finally
                {
                    if (h != IntPtr.Zero)
                        Kernel32.CloseHandle(h);
                }
            }

            /// <summary>
            /// Two-call pattern: the first call with no buffer only reports the needed length, and
            /// zero means no package name, so null. A second call that returns nonzero passes null
            /// to FromFullName, which also yields null.
            /// </summary>
            public static AppPackage FromHandle(nint hproc)
            {
                if (hproc == IntPtr.Zero)
                    return null;
                var length = 0;
                Kernel32Ex.GetPackageFullName(hproc, ref length, null);
                if (length == 0)
                    return null;
                var buf = new StringBuilder(length);
                return FromFullName(Kernel32Ex.GetPackageFullName(hproc, ref length, buf) == 0 ? buf.ToString() : null);
            }

            /// <summary>
            /// EnumeratePackages is a lazy iterator, so its work, and any exception, happens inside
            /// FirstOrDefault within this try. Disposing the enumerator after the first item runs
            /// the iterator's cleanup. Failures are logged and give null.
            /// </summary>
            public static AppPackage FromFullName(string fullName)
            {
                if (String.IsNullOrEmpty(fullName))
                    return null;
                try
                {
                    return EnumeratePackages(fullName, 16).FirstOrDefault();
                }
                catch (Exception e)
                { Log.Error<Exception>(Resources.StringTable.Text523(), e); return null; }
            }

            /// <summary>
            /// The first call, with zero counts and no buffers, is expected to fail with
            /// ERROR_INSUFFICIENT_BUFFER while reporting count and bufLen; any other result or a
            /// zero count gives an empty array. The second call fills stack buffers of exactly
            /// those sizes.
            /// </summary>
            public static unsafe String[] GetPackageFullNamesByFamily(String packageFamilyName)
            {
                var count = 0;
                var bufLen = 0;

                var err = Kernel32Ex.FindPackagesByPackageFamily(packageFamilyName, 16, ref count, null, ref bufLen, null, null);
                if (err != (int) Kernel32.Win32ErrorCode.ERROR_INSUFFICIENT_BUFFER || count == 0)
                    return Array.Empty<string>();

                var nameBuffer = stackalloc char[bufLen];
                var fullNamePtrs = stackalloc nint[count];
                var properties = stackalloc int[count];

                err = Kernel32Ex.FindPackagesByPackageFamily(packageFamilyName, 16, ref count, fullNamePtrs, ref bufLen, nameBuffer, properties);
                if (err != 0)
                    return Array.Empty<string>();

                var ret = new string[count];
                // Each pointer refers into nameBuffer, which stays valid only inside this method.
                for (var i = 0; i < count; ++i)
                    ret[i] = new string((char*)fullNamePtrs[i]);

                return ret;
            }

            /// <summary>
            /// Null key throws; otherwise reads from the manifest property store, giving null when
            /// there is no store.
            /// </summary>
            public string GetStringValue(String k)
            {
                if (k == null)
                    throw new ArgumentNullException(Resources.StringTable.Text524());
                return ReadString(valueStore, k);
            }

            /// <summary>
            /// Null key throws; otherwise reads a bool from the manifest property store.
            /// </summary>
            public bool GetBoolValue(String k)
            {
                if (k == null)
                    throw new ArgumentNullException(Resources.StringTable.Text524());
                return ReadBool(valueStore, k);
            }

            /// <summary>
            /// Resolves a resource reference against this package's full name; see
            /// LoadIndirectString for the accepted form.
            /// </summary>
            public string ReadPackageProperty(string resource)
            {
                return LoadIndirectString(FullName, resource);
            }

            /// <summary>
            /// Nothing runs until the caller enumerates. Package info is opened by full name,
            /// GetPackageInfo is called once to size the buffer and again to fill it, and each
            /// PACKAGE_INFO record becomes an AppPackage. Fields come from the record, while logos,
            /// description, the framework flag and applications come from a manifest file in the
            /// package folder. The factory, buffer and package info are released when enumeration
            /// ends or the enumerator is disposed.
            /// </summary>
            private static IEnumerable<AppPackage> EnumeratePackages(string fullName, int flags)
            {
                Kernel32Ex.OpenPackageInfoByFullName(fullName, 0, out var packageInfo);
                if (packageInfo == IntPtr.Zero)
                    yield break;

                var buffer = IntPtr.Zero;
                IPackageReaderFactory factory = null;
                try
                {
                    var length = 0;
                    Kernel32Ex.GetPackageInfo(packageInfo, flags, ref length, IntPtr.Zero, out var count);
                    if (length <= 0)
                        yield break;

                    factory = (IPackageReaderFactory) new PackageResources();
                    buffer = Marshal.AllocHGlobal(length);
                    Kernel32Ex.GetPackageInfo(packageInfo, flags, ref length, buffer, out count);

                    for (var i = 0; i < count; i++)
                    {
                        // Records sit back to back, so record i starts at buffer plus i times the
                        // struct size; record 2, for example, is two struct widths in.
                        var info = Marshal.PtrToStructure<Kernel32Ex.PACKAGE_INFO>(buffer + i * Marshal.SizeOf<Kernel32Ex.PACKAGE_INFO>());
                        var pkg = new AppPackage();
                        pkg.FamilyName = Marshal.PtrToStringUni(info.packageFamilyName);
                        pkg.FullName = Marshal.PtrToStringUni(info.packageFullName);
                        pkg.Path = Marshal.PtrToStringUni(info.path);
                        pkg.Publisher = Marshal.PtrToStringUni(info.packageId.publisher);
                        pkg.PublisherId = Marshal.PtrToStringUni(info.packageId.publisherId);
                        pkg.ResourceId = Marshal.PtrToStringUni(info.packageId.resourceId);
                        pkg.Architecture = info.packageId.processorArchitecture;
                        pkg.Version = new System.Version(info.packageId.VersionMajor, info.packageId.VersionMinor, info.packageId.VersionBuild, info.packageId.VersionRevision);

                        // When the manifest can't be opened, stream stays null and the package is
                        // yielded without a property store or applications.
                        SHCreateStreamOnFileEx(System.IO.Path.Combine(pkg.Path, Resources.StringTable.Text578()), 64, 0, false, IntPtr.Zero, out var stream);
                        if (stream != null)
                        {
                            var reader = factory.OpenReader(stream);
                            pkg.valueStore = reader.GetPropertyStore();
                            pkg.SmallLogo = pkg.GetStringValue(Resources.StringTable.Text579());
                            pkg.StoreLogo = pkg.GetStringValue(Resources.StringTable.Text580());
                            pkg.Description = pkg.GetStringValue(Resources.StringTable.Text581());
                            pkg.Logo = pkg.GetStringValue(Resources.StringTable.Text582());
                            pkg.IsFramework = pkg.GetBoolValue(Resources.StringTable.Text583());

                            var entries = reader.GetAppEntries();
                            // The loop continues while MoveNextEntry returns true; each pass wraps
                            // the current entry, and HasCurrentEntry is called at the end with its
                            // result discarded.
                            while (entries.MoveNextEntry())
                            {
                                var entry = entries.GetAppEntry();
                                // The entry resolver is kept in the PackageApplication so more
                                // keys can be read later through ResolveString.
                                var app = new PackageApplication(entry);
                                app.ApplicationId = ReadIndirectString(entry, Resources.StringTable.Text579());
                                app.Executable = ReadIndirectString(entry, Resources.StringTable.Text580());
                                app.EntryPoint = ReadIndirectString(entry, Resources.StringTable.Text584());
                                app.StartPage = ReadIndirectString(entry, Resources.StringTable.Text585());
                                app.AppDisplayName = ReadIndirectString(entry, Resources.StringTable.Text586());
                                app.AppDescription = ReadIndirectString(entry, Resources.StringTable.Text581());
                                app.AppLogo = ReadIndirectString(entry, Resources.StringTable.Text587());
                                app.AppSmallLogo = ReadIndirectString(entry, Resources.StringTable.Text588());
                                app.WideLogo = ReadIndirectString(entry, Resources.StringTable.Text589());
                                app.BackgroundColor = ReadIndirectString(entry, Resources.StringTable.Text590());
                                app.ForegroundText = ReadIndirectString(entry, Resources.StringTable.Text591());
                                app.ShowName = ReadIndirectString(entry, Resources.StringTable.Text592());
                                app.Square150Logo = ReadIndirectString(entry, Resources.StringTable.Text593());
                                app.Square44Logo = ReadIndirectString(entry, Resources.StringTable.Text594());
                                app.Square310Logo = ReadIndirectString(entry, Resources.StringTable.Text595());
                                app.SplashScreen = ReadIndirectString(entry, Resources.StringTable.Text596());
                                app.Square71Logo = ReadIndirectString(entry, Resources.StringTable.Text597());
                                app.TileUpdate = ReadIndirectString(entry, Resources.StringTable.Text598());
                                pkg.apps.Add(app);
                                entries.HasCurrentEntry();
                            }

                            // The stream is released once everything has been read; the property
                            // store kept in valueStore stays referenced by the package.
                            Marshal.ReleaseComObject(stream);
                        }

                        // Yielding inside the try defers the finally cleanup until the caller
                        // finishes or disposes the enumeration.
                        yield return pkg;
                    }
                }
                finally
                {
                    if (factory != null)
                        Marshal.ReleaseComObject(factory);
                    if (buffer != IntPtr.Zero)
                        Marshal.FreeHGlobal(buffer);
                    Kernel32Ex.ClosePackageInfo(packageInfo);
                }
            }

            /// <summary>
            /// A null full name throws. Blank input, or input without a string-table prefix, gives
            /// null. The prefix is stripped, and one of two string-table path prefixes is chosen
            /// depending on what the remainder starts with. The result is formatted with the full
            /// name into a source string. Output is capped at 1024 chars, and a nonzero HRESULT
            /// gives null.
            /// </summary>
            public static string LoadIndirectString(string packageFullName, string resource)
            {
                if (packageFullName == null)
                    throw new ArgumentNullException(Resources.StringTable.Text525());
                if (string.IsNullOrWhiteSpace(resource))
                    return null;
                if (!resource.StartsWith(Resources.StringTable.Text526()))
                    return null;

                var name = resource.Substring(Resources.StringTable.Text526().Length);
                string path;
                if (name.StartsWith(Resources.StringTable.Text8()))
                    path = Resources.StringTable.Text527() + name;
                else
                    path = Resources.StringTable.Text528() + name;

                var source = string.Format(Resources.StringTable.Text529(), packageFullName, path);
                var buf = new StringBuilder(1024);
                if (SHLoadIndirectString(source, buf, buf.Capacity, IntPtr.Zero) != 0)
                    return null;
                return buf.ToString();
            }

            /// <summary>
            /// A missing store gives null; the HRESULT is ignored, so a failed lookup returns
            /// whatever the out value holds.
            /// </summary>
            private static string ReadString(IPackageValueStore store, string key)
            {
                if (store == null)
                    return null;
                store.GetStringValue(key, out var value);
                return value;
            }

            /// <summary>
            /// The HRESULT is ignored and the out value is returned as is.
            /// </summary>
            private static bool ReadBool(IPackageValueStore store, string key)
            {
                store.GetBoolValue(key, out var value);
                return value;
            }

            /// <summary>
            /// Shared by manifest loading and PackageApplication.ResolveString; the HRESULT is
            /// ignored.
            /// </summary>
            internal static string ReadIndirectString(IPackageStringResolver resolver, string key)
            {
                resolver.ReadString(key, out var value);
                return value;
            }

            /// <summary>
            /// COM interop binds InterfaceIsIUnknown methods by declaration order, and each
            /// placeholder method occupies one vtable slot. Removing or reordering any member moves
            /// every later call to a different slot.
            /// </summary>
            [ComImport]
            [Guid("4E1BD148-55A0-4480-A3D1-15544710637C")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IPackageReader
            {
                void _VtblGap0_1();

                IPackageValueStore GetPropertyStore();

                void _VtblGap1_5();

                IPackageEnumerator GetAppEntries();
            }

            /// <summary>
            /// PreserveSig keeps the HRESULT as the return value instead of throwing, so failed
            /// lookups don't raise exceptions.
            /// </summary>
            [ComImport]
            [Guid("5DA89BF4-3773-46BE-B650-7E744863B7E8")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            internal interface IPackageStringResolver
            {
                [PreserveSig]
                int ReadString([MarshalAs(UnmanagedType.LPWStr)] string name,
                    [MarshalAs(UnmanagedType.LPWStr)] out string value);
            }

            /// <summary>
            /// The placeholder fills one vtable slot so that OpenReader lands in its slot.
            /// </summary>
            [ComImport]
            [Guid("BEB94909-E451-438B-B5A7-D79E767B75D8")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IPackageReaderFactory
            {
                void _VtblGap0_2();

                IPackageReader OpenReader(IStream stream);
            }

            /// <summary>
            /// Without PreserveSig, a failing HRESULT from these calls throws a COMException, which
            /// EnumeratePackages passes up to FromFullName's catch.
            /// </summary>
            [ComImport]
            [Guid("9EB8A55A-F04B-4D0D-808D-686185D4847A")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IPackageEnumerator
            {
                IPackageStringResolver GetAppEntry();

                bool MoveNextEntry();

                bool HasCurrentEntry();
            }

            /// <summary>
            /// Both lookups return raw HRESULTs; callers here don't check them.
            /// </summary>
            [ComImport]
            [Guid("03FAF64D-F26F-4B2C-AAF7-8FE7789B8BCA")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IPackageValueStore
            {
                [PreserveSig]
                int GetBoolValue([MarshalAs(UnmanagedType.LPWStr)] string name, out bool value);

                [PreserveSig]
                int GetStringValue([MarshalAs(UnmanagedType.LPWStr)] string name,
                    [MarshalAs(UnmanagedType.LPWStr)] out string value);
            }
        }

        /// <summary>
        /// Wraps one manifest application, keeping its resolver alive after loading so further keys
        /// can be resolved later.
        /// </summary>
        public sealed class PackageApplication
        {
            private readonly AppPackage.IPackageStringResolver resolver;

            internal PackageApplication(AppPackage.IPackageStringResolver resolver)
            {
                this.resolver = resolver;
            }

            /// <summary>
            /// Null key throws; other keys are read from this application's manifest entry.
            /// </summary>
            public string ResolveString(string k)
            {
                if (k == null)
                    throw new ArgumentNullException(Resources.StringTable.Text524());
                return AppPackage.ReadIndirectString(resolver, k);
            }

            /// <summary>
            /// The internal setters are only called by the package loader, which fills these
            /// properties from the manifest entry.
            /// </summary>
            public string ApplicationId { get; internal set; }
            public string Executable { get; internal set; }
            public string EntryPoint { get; internal set; }
            public string StartPage { get; internal set; }
            public string AppDisplayName { get; internal set; }
            public string AppDescription { get; internal set; }
            public string AppLogo { get; internal set; }
            public string AppSmallLogo { get; internal set; }
            public string WideLogo { get; internal set; }
            public string BackgroundColor { get; internal set; }
            public string ForegroundText { get; internal set; }
            public string ShowName { get; internal set; }
            public string Square150Logo { get; internal set; }
            public string Square44Logo { get; internal set; }
            public string Square310Logo { get; internal set; }
            public string SplashScreen { get; internal set; }
            public string Square71Logo { get; internal set; }
            public string TileUpdate { get; internal set; }
        }

    }
}
