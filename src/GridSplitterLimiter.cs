/*
 * Shrinks a bound width by 250 when it exceeds 250 and passes it through unchanged otherwise: 400
 * becomes 150, while 200 or 250 stay as they are.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JustQuery
{
    public class GridSplitterLimiter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double width = (double)value;
            return width > 250 ? width - 250 : width;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
