/*
 * Maps a boolean binding to opacity: true gives 1.0, and anything else (false, null or a non-bool
 * value) gives 0.4. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenvaRix.UI.Converters
{
    public class BoolToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is bool b && b ? 1.0 : 0.4;

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
