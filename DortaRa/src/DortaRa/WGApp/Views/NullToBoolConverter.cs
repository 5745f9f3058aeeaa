/*
 * Converter giving true for any non-null bound value and false for null; it works one way only,
 * and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    [ValueConversion(typeof(object), typeof(bool))]
    public class NullToBoolConverter : IValueConverter
    {
        public static readonly NullToBoolConverter Default = new NullToBoolConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return BoxPool.Get(value != null);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
