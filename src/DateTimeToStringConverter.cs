/*
 * Formats a bound DateTime as local-time text, showing DateTime.MinValue as an empty string, while
 * ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JustQuery
{
    public class DateTimeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime time = (DateTime)value;
            // MinValue acts as the "no time" marker; a null or non-DateTime value throws at the
            // cast above.
            if (time == DateTime.MinValue)
            {
                return string.Empty;
            }
            return time.ToLocalTime().ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
