/*
 * Multi-binding converter that yields true only when every bound value converts to true; an empty
 * value list yields true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Kit_Studio_2017
{
    class andConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // If any source is not yet available, the binding gets UnsetValue and falls back
            // rather than receiving false.
            if (values.Any(v => ReferenceEquals(v, DependencyProperty.UnsetValue)))
            {
                return DependencyProperty.UnsetValue;
            }
            return values.All(System.Convert.ToBoolean);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
