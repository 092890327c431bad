/*
 * Code-behind for a WPF user control whose layout lives in its XAML markup.
 */
using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.WizardControl.Views
{
    /// <summary>
    /// Interaction logic for SingleOptionGroupView.xaml
    /// </summary>
    public partial class SingleOptionGroupView : UserControl
    {
        public SingleOptionGroupView()
        {
            // Loads that markup.
            InitializeComponent();
        }
    }
}
