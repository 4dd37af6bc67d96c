/*
 * Turns an output-format value into display text for WPF bindings by looking up the resource
 * OutputFormat_<value> and falling back to the value's own text; ConvertBack throws, so bindings
 * must be one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ProjectDataExchangeConverter.Properties;

namespace ProjectDataExchangeConverter
{
    // Make OutputFormat user interface friendly, also use localization...
    public class OutputFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;

            string text = value.ToString();
            return Resources.ResourceManager.GetString("OutputFormat_" + text) ?? text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
