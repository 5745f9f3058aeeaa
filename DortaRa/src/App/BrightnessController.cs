using System;
using System.Management;
using DortaRa.WGApp.LuaApi;

namespace App;

/// <summary>
/// Brightness of built-in panels, read and written through the WMI monitor classes, with instances
/// matched by InstanceName.
/// </summary>
internal static class BrightnessController
{
	public static int ReadBrightness(string wmiInstanceName)
	{
		ManagementClass managementClass = new ManagementClass("WmiMonitorBrightness");
		managementClass.Scope = new ManagementScope("\\\\.\\Root\\WMI");
		using (managementClass)
		{
			using ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
			foreach (ManagementObject item in managementObjectCollection)
			{
				string instanceName = (string)item.GetPropertyValue("InstanceName");
				WG.Log("WMI InstanceName: " + instanceName, Array.Empty<object>());
				// Only the first instance whose InstanceName matches is used. No match gives -1.
				if (wmiInstanceName == instanceName)
				{
					uint levelCount = (uint)item.GetPropertyValue("Levels");
					byte[] levels = (byte[])item.GetPropertyValue("Level");
					int current = (byte)item.GetPropertyValue("CurrentBrightness");
					if (levelCount > 1)
					{
						// Levels is the number of entries in Level; the result is the percent of the
						// range from the lowest to the highest level. Example: Level 10..100 and
						// current 55 give (55 - 10) * 100 / 90 = 50.
						return (current - levels[0]) * 100 / (levels[levelCount - 1] - levels[0]);
					}
					if (levelCount == 1)
					{
						// With a single level the panel reads as either full or off.
						return (current >= levels[0]) ? 100 : 0;
					}
					return -1;
				}
			}
			return -1;
		}
	}

	public static bool WriteBrightness(string wmiInstanceName, int brightness)
	{
		// brightness is a percent of the Level range, as ReadBrightness gives it, and is mapped
		// back onto that range, since the method takes the level itself.
		using (ManagementClass levelClass = new ManagementClass("WmiMonitorBrightness"))
		{
			levelClass.Scope = new ManagementScope("\\\\.\\Root\\WMI");
			using ManagementObjectCollection levelObjects = levelClass.GetInstances();
			foreach (ManagementObject item in levelObjects)
			{
				if ((string)item.GetPropertyValue("InstanceName") == wmiInstanceName)
				{
					byte[] level = (byte[])item.GetPropertyValue("Level");
					brightness = level[0] + brightness * (level[level.Length - 1] - level[0]) / 100;
					break;
				}
			}
		}
		ManagementClass managementClass = new ManagementClass("WmiMonitorBrightnessMethods");
		managementClass.Scope = new ManagementScope("\\\\.\\Root\\WMI");
		using (managementClass)
		{
			using ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
			// The method arguments are a timeout of 1 and the target brightness.
			object[] args = new object[2] { 1, brightness };
			{
				foreach (ManagementObject item in managementObjectCollection)
				{
					if ((string)item.GetPropertyValue("InstanceName") == wmiInstanceName)
					{
						object result = item.InvokeMethod("WmiSetBrightness", args);
						WG.Log("WMI SetBrightness: " + result, Array.Empty<object>());
						// A null return from the method is taken as success.
						return result == null;
					}
				}
				return false;
			}
		}
	}
}
