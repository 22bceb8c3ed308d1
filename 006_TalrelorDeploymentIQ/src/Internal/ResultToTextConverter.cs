/*
 * Turns a check result into a fixed bracketed label for display, for one-way bindings only.
 */
using System;
using System.Windows.Data;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.IQ.Internal
{
    /// <summary>
    /// converter to pass Pass = [ PASS ], Warn = [ WARN ], Fail = [ FAIL ], to the control
    /// </summary>
    class ResultToTextConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, or a value of another type, yields null instead of a label.
            if (!(value is PrereqCheckResult)) return null;
            switch ((PrereqCheckResult)value)
            {
                case PrereqCheckResult.Pass: return "[ PASS ]";
                case PrereqCheckResult.Warn: return "[ WARN ]";
                case PrereqCheckResult.Fail: return "[ FAIL ]";

            }
            // A value outside the three named results, such as one cast from an integer, throws.
            throw new ArgumentOutOfRangeException("value");
        }

        /// <summary>
        /// Any two-way binding would reach this and throw.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // not used
            throw new NotImplementedException();
        }

        #endregion
    }

}
