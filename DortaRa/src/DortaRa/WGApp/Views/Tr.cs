/*
 * Supplies localized strings to XAML. Tr looks its key up once when the markup loads, while
 * TrConverter looks up a bound value's text on every conversion, optionally shaped by a TrFmt
 * passed as the converter parameter.
 */
using NLog;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DortaRa.I18N;


namespace DortaRa.WGApp.Views;


public class TrFmt : MarkupExtension
{
    public string KeyFmt { get; set; }
    public string ValueFmt { get; set; }

    /// <summary>
    /// Returns itself so it can be written inline as a ConverterParameter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}

[ValueConversion(typeof(object), typeof(string), ParameterType = typeof(TrFmt))]
public class TrConverter : IValueConverter
{
    public static readonly TrConverter Default = new();

    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (targetType != typeof(string) && targetType != typeof(object))
            throw new ArgumentException("targetType must be string");

        if (value == null) 
            return "";

        var key = value.ToString();

        // KeyFmt receives the value as {0}: KeyFmt "Mode_{0}" with value Fast looks up
        // "Mode_Fast", and ValueFmt then wraps the translation the same way.
        if (parameter is TrFmt tr && tr?.KeyFmt != null)
            key = String.Format(tr.KeyFmt, key);

        var translated = LangDict.Shared.Get(key);
        
        if (parameter is TrFmt tr2 && tr2?.ValueFmt != null)
            translated = String.Format(tr2.ValueFmt, translated);

        return translated;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }
}

[MarkupExtensionReturnType(typeof(string))]
public class Tr : MarkupExtension
{
    public string Key { get; set; }

    public string? Fmt { get; set; }

    public Tr(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var translated = LangDict.Shared.Get(Key);
        // The result is a plain string, so it does not follow a language change after loading.
        return Fmt is null ? translated : string.Format(Fmt, translated);
    }
}
