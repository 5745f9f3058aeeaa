/*
 * Converts a GDI icon to a WPF bitmap source from its native handle, using the whole image and
 * default size options.
 */
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DortaRa.WGApp.Views
{
    public static class IconExt
    {
        public static ImageSource ToImageSource(this System.Drawing.Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
