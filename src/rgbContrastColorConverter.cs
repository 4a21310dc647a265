/*
 * Picks a black or white brush that stays readable against a colour given as three bound red,
 * green and blue values.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Kit_Studio_2017
{
    public class rgbContrastColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            byte r = System.Convert.ToByte(values[0]);
            byte g = System.Convert.ToByte(values[1]);
            byte b = System.Convert.ToByte(values[2]);

            // Example: (200, 100, 90) averages 130, which is at least 128, so black is returned;
            // (100, 100, 100) gives white.
            double avg = (r + g + b) / 3.0;

            if (avg >= 128)
            {
                return new SolidColorBrush(Colors.Black);
            }
            else
            {
                return new SolidColorBrush(Colors.White);
            }
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
