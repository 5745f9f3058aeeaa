// The two interfaces of the shell's "Microsoft Internet Controls" type library (SHDocVw) that
// WindowUtilities uses, in place of the type library's interop assembly.
using System.Collections;
using System.Runtime.InteropServices;

namespace SHDocVw
{
    /// <summary>
    /// IShellWindows: the open shell (Explorer) windows.
    /// </summary>
    [ComImport]
    [Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ShellWindows : IEnumerable
    {
        /// <summary>
        /// Placeholder keeps GetEnumerator at its vtable slot, after Count and Item. The IEnumVARIANT
        /// it returns reaches .NET as an IEnumerator by the default marshaling.
        /// </summary>
        void _VtblGap1_2();

        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// IWebBrowser2, called by name through IDispatch.
    /// </summary>
    [ComImport]
    [Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface InternetExplorer
    {
        [DispId(400)]
        string FullName { get; }

        [DispId(-515)]
        long HWND { get; }

        [DispId(211)]
        string LocationURL { get; }
    }
}
