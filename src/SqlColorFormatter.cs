/*
 * Wraps a bound query string in a FlowDocument as one plain, uncoloured paragraph. A null, empty
 * or non-string value gives an empty document, and ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Documents;

namespace JustQuery
{
    public class SqlColorFormatter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FlowDocument fd = new FlowDocument();
            
            string query = value as string;

            if (string.IsNullOrEmpty(query))
            {
                return fd;
            }

            fd.Blocks.Add(new Paragraph(new Run(query)));

            return fd;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

}
