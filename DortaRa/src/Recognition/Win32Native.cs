#nullable enable
#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable'
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using PInvoke;


namespace Recognition
{
    static class ShellIcon
    {
        // Modifiers
        internal const uint IconFlag = 0x0000_0100;
        internal const uint LargeIconFlag = 0x0000_0000;
        internal const uint SmallIconFlag = 0x0000_0001;
        /// <summary>
        /// With this flag the shell works from the name and the given attributes rather than
        /// reading the path, so the file need not exist.
        /// </summary>
        const uint UseFileAttributesFlag = 0x0000_0010;

        /// <summary>
        /// Asks the shell for the path's icon and returns null when no icon handle comes back.
        /// </summary>
        public static Icon? GetIcon( string path, ShellIconSize flags )
        {
            var info = new ShellFileInfo();
            // The struct size lets the native call know how much of the struct it may fill.
            NativeMethods.SHGetFileInfo( path, 0, ref info, ( uint )Marshal.SizeOf( info ), flags );

            Icon? icon = null;

            if( info.IconHandle != IntPtr.Zero )
            {
                // Cloning gives the returned Icon its own copy, so the shell's handle can be
                // destroyed on the next line without invalidating the result.
                icon = ( Icon )Icon.FromHandle( info.IconHandle ).Clone();
                NativeMethods.DestroyIcon( info.IconHandle );
            }
            return icon;
        }

        public static Icon? GetFileTypeIcon( string path, ShellIconSize
            flags )
        {
            // Adds the file-attributes flag to the caller's flags, e.g. SmallIcon 0x101 becomes
            // 0x111, then defers to GetIcon.
            flags |= ( ShellIconSize )UseFileAttributesFlag;
            return GetIcon( path, flags );
        }

        class NativeMethods
        {
            [DllImport( "shell32.dll", EntryPoint = "SHGetFileInfo" )]
            public static extern IntPtr SHGetFileInfo( string p0, uint p1, ref ShellFileInfo p2, uint p3, ShellIconSize p4 );

            [DllImport( "user32.dll", EntryPoint = "DestroyIcon", CharSet = CharSet.Auto )]
            public static extern bool DestroyIcon( IntPtr p0 );
        }

        /// <summary>
        /// Field order and the fixed 260- and 80-character buffers set the layout that the native
        /// call fills.
        /// </summary>
        struct ShellFileInfo
        {
            public IntPtr IconHandle;
            public IntPtr IconIndex;
            public uint Attributes;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 260 )]
            public string DisplayName;
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 80 )]
            public string TypeName;
        }
    }

    [Flags]
    enum ShellIconSize : uint
    {
        /// <summary>
        /// Combines 0x100 and 0x001 into 0x101, asking for a small icon handle.
        /// </summary>
        SmallIcon = ShellIcon.IconFlag | ShellIcon.SmallIconFlag,
    }
}

#pragma warning restore CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable'

namespace PInvoke
{
    public static class BoolExtensions
    {
        /// <summary>
        /// Any nonzero value counts as true, not just the TRUE constant.
        /// </summary>
        public static bool IsTrue( this BOOL b ) => ( uint )b != 0;
        public static bool IsFalse( this BOOL b ) => b == BOOL.FALSE;
        public static BOOL ToBOOL( this bool b ) => b ? BOOL.TRUE : BOOL.FALSE;
    }
}
