using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.WizardControl.Views
{
    /// <summary>
    /// Shows the current step's view, with the step's view model as its DataContext, under the
    /// step's display name. The DataContext is the wizard view model.
    /// </summary>
    public partial class WizardView : UserControl
    {
        public WizardView()
        {
            InitializeComponent();
        }
    }
}
