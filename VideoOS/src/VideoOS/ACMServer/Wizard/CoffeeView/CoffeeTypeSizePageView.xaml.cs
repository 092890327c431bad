/*
 * Code-behind for the type-and-size page view, which ExtrasStepViewModel.OnNext names as its jump
 * target. The constructor only loads the XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using VideoOS.ACMServer.Wizard.CoffeeModel;
using VideoOS.ACMServer.Wizard.Converters;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

namespace VideoOS.ACMServer.Wizard.CoffeeView
{
    /// <summary>
    /// Interaction logic for CoffeeTypeSizePageView.xaml
    /// </summary>
    public partial class CoffeeTypeSizePageView : UserControl
    {
        public CoffeeTypeSizePageView()
        {
            InitializeComponent();
        }
    }
}
