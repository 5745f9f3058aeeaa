/*
 * Creates the shell's COM activation manager, which starts a packaged application by its
 * application user model id and gives back the started process id. New makes the object from its
 * class id, and callers then call ActivateApplication on it.
 */
using System.Runtime.InteropServices;

namespace DortaRa.WGApp.Command
{
    /// <summary>
    /// The shell's activation manager for packaged (Store) applications, addressed by their
    /// application user model id.
    /// </summary>
    static class ApplicationActivationManager
    {
        static readonly Guid CLSID_ApplicationActivationManager = new Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C");

        public enum ActivateOptions
        {
            None = 0x0,
        }

        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IApplicationActivationManager
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as is, so a failed activation is a negative return
            /// value, not an exception.
            /// </summary>
            [PreserveSig]
            int ActivateApplication([In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [In, MarshalAs(UnmanagedType.LPWStr)] string? arguments, [In] ActivateOptions options, [Out] out uint processId);
        }

        public static IApplicationActivationManager New()
        {
            return (IApplicationActivationManager)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ApplicationActivationManager)!)!;
        }
    }
}
