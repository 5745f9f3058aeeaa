// Replacement for the PInvoke package's declarations used by this program: the kernel32.dll functions and types.
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static partial class Kernel32
    {
        public static class ProcessAccess
        {
            public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        }

        public enum Win32ErrorCode : int
        {
            ERROR_INSUFFICIENT_BUFFER = 122,
        }

        public class SafeObjectHandle : SafeHandle
        {
            private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

            public SafeObjectHandle()
                : base(INVALID_HANDLE_VALUE, true)
            {
            }

            public override bool IsInvalid => handle == INVALID_HANDLE_VALUE || handle == IntPtr.Zero;

            protected override bool ReleaseHandle() => CloseHandle(handle);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern SafeObjectHandle GetCurrentProcess();

        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll")]
        public static extern Win32ErrorCode GetLastError();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);
    }
}
