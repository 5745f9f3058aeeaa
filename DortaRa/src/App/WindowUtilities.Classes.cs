using System;
using System.Runtime.InteropServices;

namespace App
{
    static partial class WindowUtilities
    {
        /// <summary>
        /// Returns the first of names that is the window's class, or null when none is.
        /// </summary>
        public static string MatchWindowClass(IntPtr hWnd, string[] names)
        {
            foreach (var name in names)
            {
                if (HasWindowClass(hWnd, name))
                    return name;
            }
            return null;
        }

        public sealed partial class AppPackage
        {
            /// <summary>
            /// The shell's AppX factory, which opens package manifests.
            /// </summary>
            [ComImport]
            [Guid("5842A140-FF9F-4166-8F5C-62F5B7B0C781")]
            private class PackageResources
            {
            }
        }
    }
}
