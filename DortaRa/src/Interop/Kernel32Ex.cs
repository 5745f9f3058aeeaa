/*
 * Declares kernel32 calls for opening processes and reading their app package identity, plus
 * ProcessHandle to own an opened handle. A handle from OpenProcess can be cast to ProcessHandle so
 * that disposing it closes the handle. The package calls take that handle or a package name,
 * return a Win32 error code, and fill caller-sized buffers whose lengths are passed by ref.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PInvoke
{
	/// <summary>
	/// kernel32 calls the PInvoke declarations do not cover: processes and app packages.
	/// </summary>
	public static unsafe class Kernel32Ex
	{
		/// <summary>
		/// With no named members, a value read from PACKAGE_ID prints as its number.
		/// </summary>
		public enum AppxPkgArch : uint
		{
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct PACKAGE_ID
		{
			public uint reserved;
			public AppxPkgArch processorArchitecture;
			public ushort VersionRevision;
			public ushort VersionBuild;
			public ushort VersionMinor;
			public ushort VersionMajor;
			/// <summary>
			/// These four fields point at native UTF-16 strings and must be read with a call such
			/// as Marshal.PtrToStringUni.
			/// </summary>
			public IntPtr name;
			public IntPtr publisher;
			public IntPtr resourceId;
			public IntPtr publisherId;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct PACKAGE_INFO
		{
			public uint reserved;
			public uint flags;
			public IntPtr path;
			public IntPtr packageFullName;
			public IntPtr packageFamilyName;
			/// <summary>
			/// Embedded by value, so the whole PACKAGE_ID follows the pointer fields in the native
			/// layout.
			/// </summary>
			public PACKAGE_ID packageId;
		}

		/// <summary>
		/// Zero when the process cannot be opened.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

		/// <summary>
		/// The functions below return a Win32 error code, 0 on success.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int GetPackageFullName(IntPtr hProcess, ref int packageFullNameLength, StringBuilder packageFullName);

		/// <summary>
		/// The length counts characters and is passed by ref: the call reads the buffer size and
		/// writes back the length it needs.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int GetApplicationUserModelId(IntPtr hProcess, ref int applicationUserModelIdLength, [Out] char[] applicationUserModelId);

		/// <summary>
		/// Raw pointers let callers pass null buffers to ask for counts and sizes first, which is
		/// why the class is unsafe.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int FindPackagesByPackageFamily(string packageFamilyName, int packageFilters, ref int count, IntPtr* packageFullNames, ref int bufferLength, char* buffer, int* packageProperties);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int OpenPackageInfoByFullName(string packageFullName, int reserved, out IntPtr packageInfoReference);

		/// <summary>
		/// The buffer is raw memory the caller allocates; count gives how many entries were written
		/// into it.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int GetPackageInfo(IntPtr packageInfoReference, int flags, ref int bufferLength, IntPtr buffer, out int count);

		/// <summary>
		/// Releases a reference opened by OpenPackageInfoByFullName.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern int ClosePackageInfo(IntPtr packageInfoReference);
	}

	/// <summary>
	/// An owned process handle: disposing it closes the handle.
	/// </summary>
	public struct ProcessHandle : IDisposable
	{
		/// <summary>
		/// Zero means no handle is held.
		/// </summary>
		IntPtr handle;

		/// <summary>
		/// A copy of the struct holds the same handle, and disposing one copy does not zero the
		/// other.
		/// </summary>
		public static explicit operator ProcessHandle(IntPtr h) => new ProcessHandle { handle = h };

		public static explicit operator IntPtr(ProcessHandle h) => h.handle;

		public void Dispose()
		{
			if(handle == IntPtr.Zero)
				return;
			Kernel32.CloseHandle(handle);
			// Zeroing makes a second Dispose on this same value do nothing.
			handle = IntPtr.Zero;
		}
	}
}
