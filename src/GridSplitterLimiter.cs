using System;
using System.Globalization;
using System.Windows.Data;

namespace JustQuery
{
    public class GridSplitterLimiter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double g = (double)value;
            return g > 250 ? g - 250 : g;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
