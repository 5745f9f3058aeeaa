// Replacement for the PInvoke package's declarations used by this program: the shared Win32 structs and enums.
using System.Runtime.InteropServices;

namespace PInvoke
{
    public enum BOOL : int
    {
        FALSE = 0,
        TRUE = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;

        public static implicit operator System.Drawing.Point(POINT point) => new System.Drawing.Point(point.x, point.y);

        public static implicit operator POINT(System.Drawing.Point point) => new POINT { x = point.X, y = point.Y };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [Flags]
    public enum DisplayDeviceStateFlags : uint
    {
        DISPLAY_DEVICE_ACTIVE = 0x1,
        DISPLAY_DEVICE_MIRRORING_DRIVER = 0x8,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct DISPLAY_DEVICE
    {
        public uint cb;
        public fixed char DeviceName[32];
        public fixed char DeviceString[128];
        public DisplayDeviceStateFlags StateFlags;
        public fixed char DeviceID[128];
        public fixed char DeviceKey[128];

        public static DISPLAY_DEVICE Create() => new DISPLAY_DEVICE { cb = (uint)sizeof(DISPLAY_DEVICE) };
    }
}
