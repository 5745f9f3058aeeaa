using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DortaRa.WGApp;

/// <summary>
/// A top-down 32-bit DIB section: GDI+ draws into its pixels and GDI selects HBitmap into a DC,
/// so both share one buffer and nothing is copied between drawing and pushing.
/// </summary>
public sealed unsafe class DiBitmap : IDisposable
{
    public nint HBitmap { get; private set; }
    public Size Size { get; }

    Bitmap _bitmap;
    Graphics _graphics;

    public DiBitmap(Size size, PixelFormat format)
    {
        Size = size;
        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)sizeof(BITMAPINFOHEADER),
            biWidth = size.Width,
            // A negative height makes the rows run top-down, as GDI+ expects them.
            biHeight = -size.Height,
            biPlanes = 1,
            biBitCount = 32,
        };
        HBitmap = CreateDIBSection(0, ref header, 0, out var bits, 0, 0);
        if (HBitmap == 0)
            throw new Exception($"CreateDIBSection: {Marshal.GetLastWin32Error()}");
        _bitmap = new Bitmap(size.Width, size.Height, size.Width * 4, format, bits);
    }

    public Graphics BeginDraw() => _graphics = Graphics.FromImage(_bitmap);

    public void EndDraw()
    {
        // Disposing flushes GDI+, so the pixels are complete before GDI reads them.
        _graphics?.Dispose();
        _graphics = null;
    }

    public void Dispose()
    {
        EndDraw();
        _bitmap?.Dispose();
        _bitmap = null;
        if (HBitmap != 0)
            DeleteObject(HBitmap);
        HBitmap = 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("gdi32.dll", SetLastError = true)]
    static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint ho);
}
