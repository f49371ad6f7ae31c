using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenbeTra.App
{
    /// <summary>
    /// Inverts a bool; any non-bool value converts to <c>false</c>.
    /// </summary>
    public sealed class InverseBooleanConverter : IValueConverter
    {
        #region Public static fields
        /// <summary>
        /// One shared instance serves every binding; the converter holds no state.
        /// </summary>
        public static readonly InverseBooleanConverter Instance = new();
        #endregion

        #region Public methods
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool flag ? !flag : false;

        /// <summary>
        /// One-way only; a two-way binding that writes back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
        #endregion
    }

    /// <summary>
    /// The inverse of <see cref="BooleanToVisibilityConverter"/> - shows its
    /// element exactly when the bool <c>value</c> is <c>false</c>, collapses
    /// otherwise.
    /// </summary>
    public sealed class InverseBooleanToVisibilityConverter : IValueConverter
    {
        #region Public static fields
        public static readonly InverseBooleanToVisibilityConverter Instance = new();
        #endregion

        #region Public methods
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && !b ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
        #endregion
    }
}
