/*
 * Converts between an enum value and a bool for one member named by the converter parameter.
 * Convert gives true only when the value equals that member. ConvertBack gives the member only for
 * true, and otherwise gives UnsetValue, so the source is left unchanged.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace FennoVex.gui.converter
{
    class EnumToBoolConverter : IValueConverter
    {

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string param = parameter as string;

            if (param == null)
                return DependencyProperty.UnsetValue;

            // Parses the parameter with the runtime type of the bound value, so the parameter must
            // be a member name of that enum.
            object enumParam = Enum.Parse(value.GetType(), param); // create enum object of parameter
            return enumParam.Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string param = parameter as string;

            if (param == null)
                return DependencyProperty.UnsetValue;
            else if (value as Nullable<bool> == null)
                return DependencyProperty.UnsetValue;
            else if ((bool)value)
            {
                return Enum.Parse(targetType, param); // create enum object of parameter
            }
            else
                return DependencyProperty.UnsetValue;
        }

        #endregion

    }
}
