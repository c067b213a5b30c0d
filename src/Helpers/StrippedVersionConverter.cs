/*
 * Shortens a version string for display by dropping its last dot-separated part when it has four
 * or more parts; null, empty and shorter strings pass through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LaunchPortal.Helpers {
    [ValueConversion(typeof(string), typeof(string))]
    class StrippedVersionConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			string version = value as string;
			if (String.IsNullOrEmpty(version)) {
				return version;
            }
			if (version.Split('.').Length <= 3) {
				return version;
            }
			return version.Substring(0, version.LastIndexOf("."));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
