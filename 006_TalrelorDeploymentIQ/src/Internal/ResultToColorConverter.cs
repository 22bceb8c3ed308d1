/*
 * Turns a check result into a Color value for one-way binding, so the target property must accept
 * a Color rather than a Brush.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.IQ.Internal
{
    /// <summary>
    /// converter to pass Pass = Colors.DarkGreen, Warn = Colors.DarkGoldenrod, Fail = Colors.DarkRed
    /// </summary>
    class ResultToColorConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, or a value of another type, yields null instead of throwing.
            if (!(value is PrereqCheckResult)) return null;
            switch ((PrereqCheckResult)value)
            {
                case PrereqCheckResult.Pass: return Colors.DarkGreen;
                case PrereqCheckResult.Warn: return Colors.DarkGoldenrod;
                case PrereqCheckResult.Fail: return Colors.DarkRed;
            }
            // Reached only for a number outside the three named results, such as one cast from an
            // integer.
            throw new ArgumentOutOfRangeException("value");
        }

        /// <summary>
        /// Throwing here means bindings using this converter must stay one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // not used
            throw new NotImplementedException();
        }

        #endregion
    }
   
}
