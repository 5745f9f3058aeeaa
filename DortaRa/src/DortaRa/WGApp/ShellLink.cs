using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DortaRa.WGApp
{
	/// <summary>
	/// Shell shortcut (.lnk) files through the shell's IShellLink.
	/// </summary>
	public static class ShellLink
	{
		[ComImport]
		[Guid("00021401-0000-0000-C000-000000000046")]
		class CShellLink
		{
		}

		[ComImport]
		[Guid("000214F9-0000-0000-C000-000000000046")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellLinkW
		{
			/// <summary>
			/// Placeholders keep the methods below at their vtable slots.
			/// </summary>
			void _VtblGap1_4();

			void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

			void _VtblGap2_12();

			void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
		}

		public static IShellLinkW New() => (IShellLinkW)new CShellLink();

		public static void Save(IShellLinkW link, string path, bool remember) => ((IPersistFile)link).Save(path, remember);
	}
}
