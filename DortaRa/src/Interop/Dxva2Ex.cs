/*
 * Declares the dxva2 calls that read and set a monitor's brightness. They are used in order: count
 * the physical monitors behind a display's HMONITOR, fill an array of that count, pass each
 * entry's hPhysicalMonitor to the brightness calls, then destroy the array's handles.
 */
using System.Runtime.InteropServices;

namespace PInvoke
{
	/// <summary>
	/// dxva2 monitor configuration calls: the brightness of external monitors over DDC/CI.
	/// </summary>
	public static class Dxva2Ex
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PHYSICAL_MONITOR
		{
			public IntPtr hPhysicalMonitor;

			/// <summary>
			/// The description is an inline buffer of 128 UTF-16 characters, matching the struct's
			/// Unicode CharSet.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
			public string szPhysicalMonitorDescription;
		}

		[DllImport("dxva2.dll", SetLastError = true)]
		public static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, ref uint pdwNumberOfPhysicalMonitors);

		[DllImport("dxva2.dll", SetLastError = true)]
		public static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize, [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

		[DllImport("dxva2.dll", SetLastError = true)]
		public static extern bool GetMonitorBrightness(IntPtr hMonitor, ref uint pdwMinimumBrightness, ref uint pdwCurrentBrightness, ref uint pdwMaximumBrightness);

		[DllImport("dxva2.dll", SetLastError = true)]
		public static extern bool SetMonitorBrightness(IntPtr hMonitor, uint dwNewBrightness);

		[DllImport("dxva2.dll", EntryPoint = "DestroyPhysicalMonitors", SetLastError = true)]
		static extern bool DestroyPhysicalMonitors(uint dwPhysicalMonitorArraySize, [In] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

		/// <summary>
		/// Forwards the array to the private import; the ref form takes the array by reference but
		/// never replaces it.
		/// </summary>
		public static bool DestroyPhysicalMonitors(uint dwPhysicalMonitorArraySize, ref PHYSICAL_MONITOR[] pPhysicalMonitorArray)
			=> DestroyPhysicalMonitors(dwPhysicalMonitorArraySize, pPhysicalMonitorArray);
	}
}
