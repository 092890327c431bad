/*
 * Code-behind for the extras page view, a UserControl whose constructor only loads its
 * XAML-defined content through InitializeComponent and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using VideoOS.ACMServer.Wizard.CoffeeModel;
using VideoOS.ACMServer.Wizard.Converters;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

namespace VideoOS.ACMServer.Wizard.CoffeeView
{
    /// <summary>
    /// Interaction logic for CoffeeExtrasPageView.xaml
    /// </summary>
    public partial class CoffeeExtrasPageView : UserControl
    {
        public CoffeeExtrasPageView()
        {
            InitializeComponent();
        }


    }
}
