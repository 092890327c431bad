/*
 * A user control whose Add button opens AddACMServerDlg modally; only when the dialog returns true
 * does it run the RefreshServers command of its ListACMServerViewModel data context, so the list
 * reloads.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.ACMServerView
{
    /// <summary>
	/// Interaction logic for ListACMServerView.xaml
	/// </summary>
	public partial class ListACMServerView : UserControl
    {
        public ListACMServerView()
        {
            this.InitializeComponent();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            AddACMServerDlg dialog = new AddACMServerDlg();
            // Owner is set only when the direct parent is a Window; otherwise it becomes null.
            dialog.Owner = this.Parent as Window;
            var result = dialog.ShowDialog();
            if (result == true)
                (this.DataContext as ACMServerViewModel.ListACMServerViewModel).RefreshServers.Execute(this);
        }
    }
}
