/*
 * Turns a check result into a bitmap loaded from a relative images path, creating a fresh
 * BitmapImage on every conversion, for one-way image bindings.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Talrelor.Deployment.Interfaces;

namespace Talrelor.Deployment.IQ.Internal
{
    /// <summary>
    /// converter to pass Pass = prereq_pass.png, Warn = prereq_warn.png, Fail = prereq_fail.png to the control
    /// </summary>
    class ResultToIconConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, or a value of another type, yields null, so no image is shown.
            if (!(value is PrereqCheckResult)) return null;
            switch ((PrereqCheckResult)value)
            {
                case PrereqCheckResult.Pass: return new BitmapImage(new Uri(@"images\prereq_pass.png", UriKind.Relative));
                case PrereqCheckResult.Warn: return new BitmapImage(new Uri(@"images\prereq_warn.png", UriKind.Relative));
                case PrereqCheckResult.Fail: return new BitmapImage(new Uri(@"images\prereq_fail.png", UriKind.Relative));
            }
            // Values outside the three named results throw.
            throw new ArgumentOutOfRangeException("value");
        }

        /// <summary>
        /// Throws, so the binding must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // not used
            throw new NotImplementedException();
        }

        #endregion
    }

}
