/*
 * Maps a bound value to ForTrue when it equals the binding's ConverterParameter and to ForFalse
 * otherwise, so one enum member can drive a checkbox or, through VisibleCollapsed, a visibility.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    public class IsThisEnumConverter : IValueConverter
    {
        public static readonly IsThisEnumConverter Default = new IsThisEnumConverter();
        public static readonly IsThisEnumConverter VisibleCollapsed = new IsThisEnumConverter(){ForTrue = BoxPool.Get(Visibility.Visible), ForFalse = BoxPool.Get(Visibility.Collapsed)};

        public object ForTrue { get; set; } = BoxPool.True;
        public object ForFalse { get; set; } = BoxPool.False;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(parameter) ? ForTrue : ForFalse;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back yields the parameter only when the control reports ForTrue; any
            // other value leaves the source unchanged through DoNothing.
            return value.Equals(ForTrue) ? parameter : System.Windows.Data.Binding.DoNothing;
        }
    }
}
