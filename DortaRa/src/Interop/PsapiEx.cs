using System.Runtime.InteropServices;

namespace PInvoke
{
	/// <summary>
	/// psapi calls the PInvoke declarations do not cover.
	/// </summary>
	public static class PsapiEx
	{
		/// <summary>
		/// cb and lpcbNeeded count bytes, not ids.
		/// </summary>
		[DllImport("psapi.dll", SetLastError = true)]
		public static extern bool EnumProcesses([Out] uint[] lpidProcess, uint cb, out uint lpcbNeeded);
	}
}
