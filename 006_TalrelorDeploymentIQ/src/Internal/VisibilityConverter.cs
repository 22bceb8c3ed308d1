/*
 * Turns a bool into Visible or Collapsed, so a false value removes the element from layout rather
 * than only hiding it; input that is not a bool yields null.
 */
using System;
using System.Windows.Data;

namespace Talrelor.Deployment.IQ.Internal
{
    class VisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is bool)) return null;
            System.Windows.Visibility result = (bool)value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            return result;
        }

        /// <summary>
        /// Throws, so bindings must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // not used
            throw new NotImplementedException();
        }

        #endregion
    }
}
