using System;
using System.Windows.Data;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Compares the value with the integer supplied as converter parameter.
    /// Returns true if the value is greater than the parameter or not positive,
    /// or if either the value or the parameter is missing.
    /// </summary>
    public class IsLessThanConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        /// <param name="value">The value to compare</param>
        /// <param name="targetType">The target type (unused)</param>
        /// <param name="parameter">The converter parameter</param>
        /// <param name="culture">The converter culture (unused)</param>
        /// <returns>The result of the comparison</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // With value 5 and parameter 3 the result is true. With 2 and 3, or 3 and 3, it is
            // false. With 0 it is true.
            bool retVal = false;

            if (null != value && null != parameter)
            {
                int first;
                int second;
                // A failed parse leaves 0. A non-numeric value therefore gives true. A non-numeric
                // parameter becomes 0, which makes every value true.
                Int32.TryParse(value.ToString(), out first);
                Int32.TryParse(parameter.ToString(), out second);
                retVal = (first > second || first <= 0);
            }
            else
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Converts the value back
        /// </summary>
        /// <param name="value">The value</param>
        /// <param name="targetType">Type of the target</param>
        /// <param name="parameter">The parameter</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Object</returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
