/*
 * Converts a host string or an IPAddress into an http Uri for one-way WPF bindings whose target is
 * a Uri; any other input or target type gives UnsetValue, and ConvertBack throws.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Net;

namespace FennoVex.gui.converter {
	class UriConverter: IValueConverter {

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is string && targetType == typeof(Uri)) {
				return new Uri("http://" + ((string) value) + "/");
			}
			else if (value is IPAddress && targetType == typeof(Uri)) {
				return new Uri("http://" + ((IPAddress) value).ToString() + "/");
			}
			return System.Windows.DependencyProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}
