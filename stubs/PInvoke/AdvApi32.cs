// Replacement for the PInvoke package's declarations used by this program: the advapi32.dll functions and types.
using System.Runtime.InteropServices;

namespace PInvoke
{
    public static partial class AdvApi32
    {
        public const uint KEY_READ = 0x00020019;

        /// <summary>
        /// Only TokenElevation is declared here; the Windows enum and the package's list many more
        /// token information classes.
        /// </summary>
        public enum TOKEN_INFORMATION_CLASS : int
        {
            TokenElevation = 20,
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out Kernel32.SafeObjectHandle tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetTokenInformation(
            Kernel32.SafeObjectHandle tokenHandle,
            TOKEN_INFORMATION_CLASS tokenInformationClass,
            IntPtr tokenInformation,
            int tokenInformationLength,
            out int returnLength);
    }
}
