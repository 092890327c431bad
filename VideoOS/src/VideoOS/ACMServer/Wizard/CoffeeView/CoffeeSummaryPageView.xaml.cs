/*
 * Code-behind for the summary page view, a UserControl whose constructor only loads its XAML
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.CoffeeView
{
    /// <summary>
    /// Interaction logic for CoffeeSummaryPageView.xaml
    /// </summary>
    public partial class CoffeeSummaryPageView : UserControl
    {
        public CoffeeSummaryPageView()
        {
            InitializeComponent();
        }


    }
}
