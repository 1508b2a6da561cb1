/*
 * Maps a zoom scale to a slider position and back: scales below 10 use a reciprocal curve, larger
 * ones a linear offset of 40, and both meet at slider 50.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace FennoVex.gui.converter
{
    class ScaleToSliderValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double? dScale = value as double?;
            if (dScale.HasValue)
            {
                double d = (double)dScale;
                // E.g. scale 2 gives 60 - 50 = 10; scale 10 falls through to 10 + 40 = 50.
                if (d < 10) return 60 - (100 / d);
                return d + 40;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double? dScale = value as double?;
            if (dScale.HasValue)
            {
                double d = (double)dScale;
                // Inverse of Convert: slider 10 gives 100 / 50 = 2.
                if (d < 50) return 100 / (60d-d);
                return d-40;
            }
            return DependencyProperty.UnsetValue;
        }
    }
}
