/*
 * Builds the main wizard window. The constructor reads the wizard version from the MIP plugin dll
 * in InstallUtils.getMipPluginFilesDir() and adds it to the title. It then builds a
 * WizardViewModel<ACMServerWizardState> with four steps and places its WizardView inside
 * wizardHost. That view's model is published through WizardVM, which the Finish button uses. The
 * Finish button works in two stages: the first click runs the final action, and the second click
 * closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using VideoOS.ACMServer.Wizard.ACMServerView;
using VideoOS.ACMServer.Wizard.ACMServerViewModel;
using VideoOS.ACMServer.Wizard.WizardControl;
using VideoOS.ACMServer.Wizard.WizardControl.Models;
using VideoOS.ACMServer.Wizard.CoffeeView;
using VideoOS.ACMServer.Wizard.WizardControl.Views;
using System.ComponentModel;

namespace VideoOS.ACMServer.Wizard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Static and set again by every constructor call; empty when no plugin dll or version can
        /// be found.
        /// </summary>
        internal static string WizardVersion { get; set; } = "";

        /// <summary>
        /// A dependency property so that XAML bindings on the window see WizardVM; FirePropsChanged
        /// also raises PropertyChanged for it.
        /// </summary>
        public static readonly DependencyProperty WizardVMProperty =
            DependencyProperty.Register("WizardVM", typeof(IWizardViewModel), typeof(MainWindow));
        public IWizardViewModel WizardVM
        {
            get { return (IWizardViewModel)GetValue(WizardVMProperty); }
            set { SetValue(WizardVMProperty, value); }
        }

        private readonly WizardView ACMServerWizardView;
        public MainWindow()
        {
            InitializeComponent();

            WizardVersion = GetWizardVersion();
            if (!string.IsNullOrWhiteSpace(WizardVersion))
            {
                Title += $" ({WizardVersion})";
            }
            // The window is its own binding source, so XAML bindings resolve against WizardVM.
            DataContext = this;

            ACMServerWizardView = GetACMServerWizardView();
            wizardHost.Children.Clear();
            wizardHost.Children.Add(ACMServerWizardView);
            // The as cast yields null when the view's DataContext is not an IWizardViewModel;
            // Finish_Click then shows the no-steps message.
            FirePropsChanged(ACMServerWizardView.DataContext as IWizardViewModel);
        }
        
        private void FirePropsChanged(IWizardViewModel wizardViewModel)
        {
            WizardVM = wizardViewModel;
            OnPropertyChanged(nameof(WizardVM));
        }

        private static WizardView GetACMServerWizardView()
        {
            var wizardViewModelT = new WizardViewModel<ACMServerWizardState>();
            // Every step view model gets the same BusinessObject, so values entered on one step
            // are seen by the later steps and by the final action.
            var steps = CreateACMServerSteps(wizardViewModelT.BusinessObject);
            wizardViewModelT.ProvideSteps(steps);
            return new WizardView
            {
                Height = 360,
                Width = 480,
                DataContext = wizardViewModelT
            };
        }

        private static List<CompleteStep<ACMServerWizardState>> CreateACMServerSteps(ACMServerWizardState businessObject)
        {
#region Create ViewModels.
            var welcomeStepViewModel = new WelcomeStepViewModel(businessObject);
            var addACMServerViewModel = new AddACMServerViewModel(businessObject);
            var listACMServerViewModel = new ListACMServerViewModel(businessObject);
            var summaryStepViewModel = new WhatsGoingToHappenViewModel(businessObject);
#endregion Create ViewModels.

            // List order is step order; only the welcome step starts as Visited, because it is
            // shown first.
            return new List<CompleteStep<ACMServerWizardState>>
            {
                new CompleteStep<ACMServerWizardState>{ViewModel = welcomeStepViewModel,ViewType = typeof(WelcomePageView), Visited= true},
                new CompleteStep<ACMServerWizardState>{ViewModel = addACMServerViewModel,ViewType = typeof(AddACMServerView)},
                new CompleteStep<ACMServerWizardState>{ViewModel = listACMServerViewModel,ViewType =typeof(ListACMServerView) },
                new CompleteStep<ACMServerWizardState>{ViewModel = summaryStepViewModel,ViewType = typeof(WhatsGoingToHappenView)}
            };
        }

        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            if (WizardVM == null)
            {
                MessageBox.Show(Properties.Resources.MainWindow_Finish_ThereAreNoWizardSteps);
                return;
            }

            // The Finish button acts twice. The first click runs the last step's OnFinish, disables
            // Back and relabels the button Close, and the second click closes the window. The
            // case-insensitive match needs Content to still be the Finish resource string.
            if (string.Compare(btnFinish.Content as string, Properties.Resources.MainWindow_FinishButtonTitle_Finish, true) == 0)
            {
                WizardVM.ExecutingFinalAction = true;
                btnBack.IsEnabled = false;

                btnFinish.Content = Properties.Resources.MainWindow_FinishButtonTitle_Close;
            }
            else
            {
                Close();
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the handler to a local first means an unsubscribe between the null check and
            // the call cannot cause a null invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string GetWizardVersion()
        {
            // Yields "" when the files folder holds no plugin dll, or when the version cannot be
            // read or is blank.
            string sDllFile = VideoOS.Helpers.Plugins.PluginUtils.getMipPluginDllFile(InstallUtils.getMipPluginFilesDir());
            if (string.IsNullOrWhiteSpace(sDllFile)) { return ""; }

            string sVer = null;
            if (VideoOS.Helpers.Plugins.PluginUtils.getAssemblyVersion(sDllFile, out sVer) && !string.IsNullOrWhiteSpace(sVer)) { return sVer; }
            return "";
        }
    }
}
