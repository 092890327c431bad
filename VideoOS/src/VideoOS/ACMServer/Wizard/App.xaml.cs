using System.Windows;

namespace VideoOS.ACMServer.Wizard
{
    /// <summary>
    /// Interaction logic for App.xaml; the application opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The folder of the wizard's executable, where the shipped MIP plugin files lie beside it.
        /// </summary>
        public static string ExecutingAssemblyPath
        {
            get { return InstallUtils.ExecutingAssemblyPath; }
        }
    }
}
