/*
 * Converts a step object into a DataTemplate whose visual tree creates an instance of the step's
 * ViewType, so a ContentControl can show the right view for each step. It is one-way only. It also
 * acts as a MarkupExtension that returns itself, so XAML can use it inline without a resource
 * entry.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    internal class StepTemplateConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        { 
            // A value that is not an IProvideViewType throws InvalidCastException, and a null
            // value throws NullReferenceException.
            var viewType = ((IProvideViewType)value).ViewType;
            return new DataTemplate { VisualTree = new FrameworkElementFactory(viewType) };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException(String.Format("{0} can only be used OneWay.", this.GetType().Name));
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
