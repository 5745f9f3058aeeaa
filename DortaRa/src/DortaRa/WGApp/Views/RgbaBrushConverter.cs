/*
 * Converts between Rgba values and SolidColorBrush for bindings, and Instance is a shared
 * converter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DortaRa.CGMath;

namespace DortaRa.WGApp.Views
{
    public class RgbaBrushConverter : IValueConverter
    {
        public static readonly RgbaBrushConverter Instance = new RgbaBrushConverter();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var cl = (Rgba) value;
            // Color.FromArgb takes alpha first and Rgba takes it last, so the channels are passed
            // by name, not by position.
            return new SolidColorBrush(Color.FromArgb(cl.A, cl.R, cl.G, cl.B));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a SolidColorBrush converts back; any other brush fails the cast.
            var cl = ((SolidColorBrush) value).Color;
            return new Rgba(cl.R, cl.G, cl.B, cl.A);
        }
    }
}
