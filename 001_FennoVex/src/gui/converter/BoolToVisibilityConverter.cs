/*
 * Maps true to Visible and everything else to Hidden, including null or non-bool input, so the
 * element keeps its layout space. ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Globalization;

namespace FennoVex.gui.converter
{
    class BoolToVisibilityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? bVal = value as bool?;
            if (bVal ?? false)
                return Visibility.Visible;
            else return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
