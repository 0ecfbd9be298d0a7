/*
 * Binding converter that turns a bool into a status colour, one way only.
 */
namespace quanoZa.Helpers
{
    using System;
    using System.Globalization;

    using Xamarin.Forms;

    public class BoolToColorConverter: IValueConverter
    {
        /// <summary>
        /// True yields ForestGreen because isOnline is fixed at true, so the inner test always
        /// holds. False yields PaleVioletRed, and a value that is not a bool makes the cast throw.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var color = Color.Gray;
            bool isOnline = true;

            bool isOn = (bool)value;
            if (isOn)
            {
                if (isOn == isOnline)
                {
                    color = Color.ForestGreen;
                }
            }
            else
            {
                color = Color.PaleVioletRed;
            }

            return color;
        }

        /// <summary>
        /// Throws, so the converter only suits bindings that flow from source to target.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
