/*
 * A one-way WPF value converter that picks a single string out of a sequence of strings by
 * position, so that one element of a collection can be bound to a text target. The position comes
 * from the ItemIndex dependency property, which defaults to 0 and can be set or bound in XAML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.ACMServer.Wizard.Converters
{
    /// <summary>
    /// Converts IEnumerable<string> values to a string in a one-way conversion
    /// </summary>
    internal class IPAddressEnumerableItemXToString : DependencyObject, IValueConverter
    {
        #region Dependency Properties

        public static readonly DependencyProperty ItemIndexProperty = DependencyProperty.Register("ItemIndex", typeof(int), typeof(IPAddressEnumerableItemXToString),
                                    new PropertyMetadata(0, new PropertyChangedCallback(ValueChanged)));

        #endregion

        #region Property Change Methods

        private static void ValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((IPAddressEnumerableItemXToString)source).ItemIndex = (int)e.NewValue;
        }

        #endregion

        #region Public Properties

        public int ItemIndex
        {
            get { return (int)GetValue(ItemIndexProperty); }
            set { SetValue(ItemIndexProperty, value); }
        }

        #endregion

        #region IValueConverter Members

        /// <summary>
        /// Skips ItemIndex elements and returns the next one, and zero or negative indexes return
        /// the first. Example: ["a","b"] gives "b" for index 1 and "N/A" for index 5. A value that
        /// is not a string sequence, an empty sequence or a null element also gives "N/A".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string result = "N/A";

            if (value is IEnumerable<string>)
            {
                IEnumerable<string> iEnumerableString = value as IEnumerable<string>;

                if (ItemIndex > 0)
                { iEnumerableString = iEnumerableString.Skip(ItemIndex); }

                result = iEnumerableString.FirstOrDefault() ?? result;
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
