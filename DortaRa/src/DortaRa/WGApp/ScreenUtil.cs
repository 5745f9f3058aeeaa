/*
 * Looks up monitor information through Win32 and WMI. IsBuiltinMonitor chains the steps: a monitor
 * handle gives a GDI device name, which is matched to an active, non-mirroring display device.
 * That device's ID is matched against WmiMonitorConnectionParams instances, and the connection
 * type is checked for the internal value. Every lookup returns false with a default out value when
 * a step finds nothing.
 */
using PInvoke;
using System;
using System.Drawing;
using static PInvoke.User32;

namespace DortaRa.WGApp
{
	public static class ScreenUtil
	{
		/// <summary>
		/// MONITOR_DEFAULTTONEAREST makes off-screen points still resolve to a monitor. The full
		/// monitor rectangle is returned, not the work area.
		/// </summary>
		public static Rectangle NearestBounds(POINT pos)
		{
			var monitor = User32.MonitorFromPoint(pos, User32.MonitorOptions.MONITOR_DEFAULTTONEAREST);
			var info = User32.MONITORINFO.Create();
			User32.GetMonitorInfo(monitor, ref info);
			return info.rcMonitor.ToRectangle();
		}

		/// <summary>
		/// The outer loop enumerates adapters and the inner loop enumerates the monitors attached
		/// to each one. Structs are recreated on every iteration so their size field is set again
		/// for each call. The prefix match lets an adapter-level name find the monitor entries
		/// under it. The first match wins.
		/// </summary>
		public static unsafe bool FindMonitorDevice(string monitorName, out DISPLAY_DEVICE device)
		{
			var adapter = DISPLAY_DEVICE.Create();
			for (uint i = 0; User32.EnumDisplayDevices((char[])null, i, ref adapter, User32.EnumDisplayDevicesFlags.EDD_NONE); i++, adapter = DISPLAY_DEVICE.Create())
			{
				var monitor = DISPLAY_DEVICE.Create();
				for (uint j = 0; User32.EnumDisplayDevices(adapter.DeviceName, j, &monitor, User32.EnumDisplayDevicesFlags.EDD_NONE); j++, monitor = DISPLAY_DEVICE.Create())
				{
					var active = (monitor.StateFlags & DisplayDeviceStateFlags.DISPLAY_DEVICE_ACTIVE) != 0;
					var mirroring = (monitor.StateFlags & DisplayDeviceStateFlags.DISPLAY_DEVICE_MIRRORING_DRIVER) != 0;
					var deviceName = new string(monitor.DeviceName);
					var nameMatched = deviceName.StartsWith(monitorName);
					if (active && !mirroring && nameMatched)
					{
						device = monitor;
						return true;
					}
				}
			}

			device = default;
			return false;
		}
		
		/// <summary>
		/// Mirrors the display driver's video output technology codes; several aliases share a
		/// value.
		/// </summary>
		public enum D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY: long
		{
			D3DKMDT_VOT_UNINITIALIZED = -2,
			D3DKMDT_VOT_OTHER = -1,   
			D3DKMDT_VOT_HD15 = 0,   
			D3DKMDT_VOT_SVIDEO = 1,   
			D3DKMDT_VOT_COMPOSITE_VIDEO = 2,
			D3DKMDT_VOT_COMPONENT_VIDEO = 3,
			D3DKMDT_VOT_DVI = 4,   
			D3DKMDT_VOT_HDMI = 5,   
			D3DKMDT_VOT_LVDS = 6,   
			D3DKMDT_VOT_D_JPN = 8,   
			D3DKMDT_VOT_SDI = 9,   
			D3DKMDT_VOT_DISPLAYPORT_EXTERNAL = 10,
			D3DKMDT_VOT_DISPLAYPORT_EMBEDDED = 11,
			D3DKMDT_VOT_UDI_EXTERNAL = 12,
			D3DKMDT_VOT_UDI_EMBEDDED = 13,
			D3DKMDT_VOT_SDTVDONGLE   = 14,
			/// <summary>
			/// Stored as the positive value 2147483648 in the long-based enum.
			/// </summary>
			D3DKMDT_VOT_INTERNAL = unchecked((long)0x80000000),
			D3DKMDT_VOT_SVIDEO_4PIN = D3DKMDT_VOT_SVIDEO,
			D3DKMDT_VOT_SVIDEO_7PIN = D3DKMDT_VOT_SVIDEO,
			D3DKMDT_VOT_RF = D3DKMDT_VOT_COMPOSITE_VIDEO,
			D3DKMDT_VOT_RCA_3COMPONENT = D3DKMDT_VOT_COMPONENT_VIDEO,
			D3DKMDT_VOT_BNC = D3DKMDT_VOT_COMPONENT_VIDEO,
		}

		public static bool IsBuiltinMonitor(IntPtr monitor, out (bool active,string instanceName, D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY tech) info)
		{
			return GetMonitorDeviceConnectionInfo(monitor, out info) && info.tech == D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY.D3DKMDT_VOT_INTERNAL;
		}

		public static unsafe bool GetMonitorDeviceConnectionInfo(IntPtr monitor, out (bool active, string instanceName, D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY tech) info)
		{
			info = default;
			
			if (!User32.GetMonitorInfo(monitor, out User32.MONITORINFOEX mi))
				return false;

			if (!FindMonitorDevice(new string(mi.DeviceName), out var device))
				return false;
			
			return GetMonitorDeviceConnectionInfo(device, out info);
		}

		public static unsafe bool GetMonitorDeviceConnectionInfo(DISPLAY_DEVICE device, out (bool active, string instanceName, D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY tech) info)
		{
			string monitorDeviceId = new string(device.DeviceID);
			// Devices are matched to WMI records by the second backslash-separated segment of the
			// ID and of each instance name.
			var deviceIdSuffix = monitorDeviceId.Split("\\")[1];
			var searcher = new System.Management.ManagementClass("WmiMonitorConnectionParams")
			{
				Scope = new System.Management.ManagementScope("\\\\.\\root\\wmi"),
			};
			using (searcher)
			using (var instances = searcher.GetInstances())
			{
				foreach (var instance in instances)
				{
					var instanceName = instance.GetPropertyValue("InstanceName") as string;
					if (instanceName.Split("\\")[1] != deviceIdSuffix)
						continue;

					// The value is cast through uint so that 0x80000000 stays positive and can
					// equal D3DKMDT_VOT_INTERNAL.
					info = ((bool)instance.GetPropertyValue("Active"), instanceName, (D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY)(uint)instance.GetPropertyValue("VideoOutputTechnology"));
					return true;
				}
			}

			info = default;
			return false;

		}
	}
}
