/*
 * Code-behind for the welcome page view, a UserControl whose constructor just loads its
 * XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.CoffeeView
{
    /// <summary>
    /// Interaction logic for WelcomePageView.xaml
    /// </summary>
    public partial class WelcomePageView : UserControl
    {
        public WelcomePageView()
        {
            InitializeComponent();
        }
    }
}
