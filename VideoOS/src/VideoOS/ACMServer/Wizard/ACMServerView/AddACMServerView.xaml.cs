using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.ACMServerView
{
    /// <summary>
    /// The wizard step of AddACMServerDlg: the same four fields, bound to AddACMServerViewModel.
    /// </summary>
    public partial class AddACMServerView : UserControl
    {
        public AddACMServerView()
        {
            this.InitializeComponent();
        }
    }
}
