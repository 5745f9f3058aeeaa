// Replacement for the PInvoke package's declarations used by this program: the psapi.dll functions.
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static partial class Psapi
    {
        [DllImport("psapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [Out] char[] lpFilename, int nSize);
    }
}
