/*
 * Binding converter that shows only the file name part of a path string. Null or non-string values
 * return DependencyProperty.UnsetValue, so the binding falls back, and converting back throws.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Data;

namespace FennoVex.gui.converter
{
    class PathToFilenameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string path = value as string;
            if (path != null)
            {
                return Path.GetFileName(path);
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
