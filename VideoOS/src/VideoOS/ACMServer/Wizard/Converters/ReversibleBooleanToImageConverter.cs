/*
 * A one-way WPF converter that turns a Boolean into a status icon loaded from the Resources folder
 * of the VideoOS.ACMServer.Wizard assembly. It shows Valid.png for success, Warning.png instead
 * when UseWarning is set, and Invalid.png otherwise. Three dependency properties, all false by
 * default, tune the mapping and can be set or bound from XAML. IsReversed flips a non-null input,
 * and IsSuccessWhenNull decides the icon for a null input.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VideoOS.ACMServer.Wizard.Converters
{
    /// <summary>
    /// Converts a Boolean to an Image
    /// </summary>
    public class ReversibleBooleanToImageConverter : DependencyObject, IValueConverter
    {
        #region Dependency Properties

        /// <summary>
        /// When true, true inputs map to Invalid.png and false inputs to the success icon. It has
        /// no effect on null inputs.
        /// </summary>
        public static readonly DependencyProperty IsReversedProperty = DependencyProperty.Register("IsReversed", typeof(bool), typeof(ReversibleBooleanToImageConverter),
                                    new PropertyMetadata(false, new PropertyChangedCallback(IsReversedPropertyValueChanged)));

        /// <summary>
        /// Chooses between the success icon and Invalid.png for a null input. With the default
        /// false, null shows Invalid.png.
        /// </summary>
        public static readonly DependencyProperty IsSuccessWhenNullProperty = DependencyProperty.Register("IsSuccessWhenNull", typeof(bool), typeof(ReversibleBooleanToImageConverter),
                                    new PropertyMetadata(false, new PropertyChangedCallback(IsSuccessWhenNullPropertyValueChanged)));


        /// <summary>
        /// Swaps Valid.png for Warning.png on the success path only, so failures always show
        /// Invalid.png.
        /// </summary>
        public static readonly DependencyProperty UseWarningProperty = DependencyProperty.Register("UseWarning", typeof(bool), typeof(ReversibleBooleanToImageConverter),
                                    new PropertyMetadata(false, new PropertyChangedCallback(UseWarningPropertyValueChanged)));

        #endregion

        #region Property Change Methods

        private static void IsReversedPropertyValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((ReversibleBooleanToImageConverter)source).IsReversed = (bool)e.NewValue;
        }

        private static void IsSuccessWhenNullPropertyValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((ReversibleBooleanToImageConverter)source).IsSuccessWhenNull = (bool)e.NewValue;
        }


        private static void UseWarningPropertyValueChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            ((ReversibleBooleanToImageConverter)source).UseWarning = (bool)e.NewValue;
        }

        #endregion

        #region Public Properties

        public bool IsReversed
        {
            get { return (bool)GetValue(IsReversedProperty); }
            set { SetValue(IsReversedProperty, value); }
        }

        public bool IsSuccessWhenNull
        {
            get { return (bool)GetValue(IsSuccessWhenNullProperty); }
            set { SetValue(IsSuccessWhenNullProperty, value); }
        }


        public bool UseWarning
        {
            get { return (bool)GetValue(UseWarningProperty); }
            set { SetValue(UseWarningProperty, value); }
        }
        #endregion

        #region IValueConverter Members

        /// <summary>
        /// Every call builds a new BitmapImage. UriSource must be set between BeginInit and
        /// EndInit, and EndInit applies the settings and starts loading the image.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            System.Windows.Media.Imaging.BitmapImage result = null;

            if (value != null)
            {
                // A boxed bool passes the bool? test, so its value is used directly, while any
                // other non-null type reaches the (bool) cast and throws InvalidCastException.
                // Example: true with IsReversed becomes false and gives Invalid.png, and false
                // with IsReversed and UseWarning gives Warning.png.
                bool isValid = (value is bool?) ? ((bool?)value ?? IsSuccessWhenNull) : (bool)value;
                isValid = (IsReversed) ? !isValid : isValid;

                result = new System.Windows.Media.Imaging.BitmapImage();
                result.BeginInit();

                if (isValid)
                {
                    if (UseWarning)
                        result.UriSource = new Uri("pack://application:,,,/VideoOS.ACMServer.Wizard;component/Resources/Warning.png");
                    else
                        result.UriSource = new Uri("pack://application:,,,/VideoOS.ACMServer.Wizard;component/Resources/Valid.png");
                }
                else
                {
                    result.UriSource = new Uri("pack://application:,,,/VideoOS.ACMServer.Wizard;component/Resources/Invalid.png");
                }
                
                result.EndInit();
            }
            else
            {
                // A null input skips IsReversed entirely, and IsSuccessWhenNull alone picks
                // between the success icon and Invalid.png.
                result = new System.Windows.Media.Imaging.BitmapImage();
                result.BeginInit();
                if (IsSuccessWhenNull)
                {
                    if (UseWarning)
                        result.UriSource = new Uri("pack://application:,,,/VideoOS.ACMServer.Wizard;component/Resources/Warning.png");
                    else
                        result.UriSource = new Uri("pack://application:,,,/VideoOS.ACMServer.Wizard;component/Resources/Valid.png");
                }
                else
                {
                    result.UriSource = new Uri("pack://application:,,,/VideoOS.ACMServer.Wizard;component/Resources/Invalid.png");
                }

                result.EndInit();
            }

            return result;
            
        }

        /// <summary>
        /// Converting an image back is not supported, so bindings must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
