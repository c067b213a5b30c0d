using System;
using System.Globalization;
using System.Windows.Data;

namespace LaunchPortal.Helpers {
    [ValueConversion(typeof(string), typeof(string))]
    class StrippedVersionConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			string stripped = value as string;
			if (String.IsNullOrEmpty(stripped)) {
				return stripped;
            }
			if (stripped.Split('.').Length <= 3) {
				return stripped;
            }
			return stripped.Substring(0, stripped.LastIndexOf("."));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
