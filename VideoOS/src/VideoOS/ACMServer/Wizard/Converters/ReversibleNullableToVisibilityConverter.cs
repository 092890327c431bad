/*
 * A one-way WPF converter that shows or collapses an element based only on whether the bound value
 * is null, whatever its type.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.ACMServer.Wizard.Converters
{
    /// <summary>
    /// Converts a Nullable to a Visibility
    /// </summary>
    public class ReversibleNullableToVisibilityConverter : DependencyObject, IValueConverter
    {
        #region Dependency Properties

        /// <summary>
        /// False by default, which gives Visible for non-null and Collapsed for null, and true
        /// swaps them.
        /// </summary>
        public static readonly DependencyProperty IsReversedProperty = DependencyProperty.Register("IsReversed", typeof(bool), typeof(ReversibleNullableToVisibilityConverter),
                                    new PropertyMetadata(false, new PropertyChangedCallback(IsReversedPropertyValueChanged)));

        #endregion

        #region Property Change Methods

        private static void IsReversedPropertyValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((ReversibleNullableToVisibilityConverter)source).IsReversed = (bool)e.NewValue;
        }

        #endregion

        #region Public Properties

        public bool IsReversed
        {
            get { return (bool)GetValue(IsReversedProperty); }
            set { SetValue(IsReversedProperty, value); }
        }

        #endregion

        #region IValueConverter Members

        /// <summary>
        /// The contents of the value are never inspected. A boxed false or 0 counts as non-null and
        /// gives Visible unless IsReversed is set, and Hidden is never returned.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((IsReversed) ? value == null : value != null) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
