/*
 * A one-way WPF converter from a Boolean to Visibility that produces only Visible or Collapsed,
 * never Hidden. IsReversed swaps the two results for non-null inputs, and IsVisibleWhenNull, true
 * by default, decides null inputs on its own. Both are dependency properties that can be set from
 * XAML.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.ACMServer.Wizard.Converters
{
    /// <summary>
    /// Converts a Boolean to a Visibility
    /// </summary>
    public class ReversibleBooleanToVisibilityConverter : DependencyObject, IValueConverter
    {
        #region Dependency Properties

        public static readonly DependencyProperty IsReversedProperty = DependencyProperty.Register("IsReversed", typeof(bool), typeof(ReversibleBooleanToVisibilityConverter),
                                    new PropertyMetadata(false, new PropertyChangedCallback(IsReversedPropertyValueChanged)));

        /// <summary>
        /// Unlike the null flag on the image converter, this one defaults to true, so a null
        /// binding shows the element unless it is set otherwise.
        /// </summary>
        public static readonly DependencyProperty IsVisibleWhenNullProperty = DependencyProperty.Register("IsVisibleWhenNull", typeof(bool), typeof(ReversibleBooleanToVisibilityConverter),
                                    new PropertyMetadata(true, new PropertyChangedCallback(IsVisibleWhenNullPropertyValueChanged)));
        #endregion

        #region Property Change Methods

        private static void IsReversedPropertyValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((ReversibleBooleanToVisibilityConverter)source).IsReversed = (bool)e.NewValue;
        }

        private static void IsVisibleWhenNullPropertyValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((ReversibleBooleanToVisibilityConverter)source).IsVisibleWhenNull = (bool)e.NewValue;
        }
        #endregion

        #region Public Properties

        public bool IsReversed
        {
            get { return (bool)GetValue(IsReversedProperty); }
            set { SetValue(IsReversedProperty, value); }
        }

        public bool IsVisibleWhenNull
        {
            get { return (bool)GetValue(IsVisibleWhenNullProperty); }
            set { SetValue(IsVisibleWhenNullProperty, value); }
        }

        #endregion

        #region IValueConverter Members

        /// <summary>
        /// Starts from the null result and replaces it only for a non-null input, so IsReversed
        /// never applies to null. Example: false with IsReversed gives Visible, and null with the
        /// defaults gives Visible. A non-null value that is not a bool throws InvalidCastException
        /// at the cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Visibility result = (IsVisibleWhenNull) ? Visibility.Visible : Visibility.Collapsed;

            if (value != null)
            {
                bool isVisible = (value is bool?) ? ((bool?)value ?? false) : (bool)value;
                if (IsReversed)
                    result = (isVisible) ? Visibility.Collapsed : Visibility.Visible;
                else
                    result = (isVisible) ? Visibility.Visible : Visibility.Collapsed;
            }

            return result;
        }

        /// <summary>
        /// Converting back from Visibility is not supported, so use one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
