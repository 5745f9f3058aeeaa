/*
 * WPF binding converters that map a boolean to an opacity, a visibility or any object, and a
 * string to a visibility depending on whether it is empty. BoolOpacityConverter and
 * BoolToAnyConverter take their output values from settable properties that XAML can fill in. The
 * other converters, and BoolOpacityConverter too, offer shared static instances. The visibility
 * and boolean results are boxed through BoxPool. Only the first two converters support
 * ConvertBack.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DortaRa.StdEx;

namespace DortaRa.WGApp.Views
{
    public class BoolOpacityConverter : IValueConverter
    {
        public double TrueOpacity { get; set; } = 1;
        public double FalseOpacity { get; set; } = 0.5;

        public static BoolOpacityConverter Default { get; } = new BoolOpacityConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a bool, because a direct cast of null or of any other type throws.
            return (bool) value ? TrueOpacity : FalseOpacity;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only an exact match with TrueOpacity maps back to true. With the defaults 1 and 0.5,
            // an opacity of 0.75 gives false.
            return BoxPool.Get((double)value == TrueOpacity);
        }
    }

    public sealed class BoolToVisibilityConverter2 : IValueConverter
    {
        public static BoolToVisibilityConverter2 Instance { get; } = new BoolToVisibilityConverter2();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isTrue, isbool;
            if (value is bool b) { isTrue = b; isbool = true; }
            else { isTrue = isbool = false; }

            // The result is Visible only when the value is a bool and true. Null or a non-bool
            // value gives Collapsed instead of throwing.
            var val = ((isbool ? 1 : 0) & (isTrue ? 1 : 0)) != 0;
            return BoxPool.Get(val ? Visibility.Visible : Visibility.Collapsed);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return BoxPool.Get(value is Visibility v && v == Visibility.Visible);
        }
    }

    public sealed class EmptyStringToVisibilityConverter : IValueConverter
    {
        public bool Inverted { get; }

        public EmptyStringToVisibilityConverter(bool inverted = false)
        {
            Inverted = inverted;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any non-string value counts as empty because the as-cast yields null.
            bool visible = !string.IsNullOrEmpty(value as string);
            if (Inverted) visible = !visible;

            return BoxPool.Get(visible ? Visibility.Visible : Visibility.Collapsed);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static EmptyStringToVisibilityConverter Default { get; } =
            new EmptyStringToVisibilityConverter(false);

        public static EmptyStringToVisibilityConverter Invert { get; } =
            new EmptyStringToVisibilityConverter(true);
    }

    public sealed class BoolToAnyConverter : IValueConverter
    {
        public object ForTrue { get; set; }
        public object ForFalse { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If ForTrue or ForFalse is unset, the chosen result is null.
            return (bool) value ? ForTrue : ForFalse;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
