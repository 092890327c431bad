/*
 * Code-behind for a wizard page view that only loads its XAML layout and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.ACMServer.Wizard.ACMServerView
{
    /// <summary>
    /// Interaction logic for WhatsGoigToHappenView.xaml
    /// </summary>
    public partial class WhatsGoingToHappenView : System.Windows.Controls.UserControl
    {
        public WhatsGoingToHappenView()
        {
            this.InitializeComponent();
        }
    }
}
