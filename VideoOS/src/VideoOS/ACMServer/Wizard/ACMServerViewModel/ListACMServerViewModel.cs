/*
 * Drives the wizard step that lists known servers and decides which plugins to install or
 * uninstall. Servers is loaded lazily from BusinessObject.GetServersFromNetwork, and
 * RefreshServers clears that cache so the next read queries the network again. IsValid and OnNext
 * work on clones of each server and compare every plugin's IsInstalledInRegistry and
 * IsInstalledOnDisk flags. A plugin found on disk but not in the registry goes to the install set,
 * and one in the registry but not on disk goes to the uninstall set. OnNext stores both sets in
 * the shared state and stays on the step with a message when both are empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;


using VideoOS.ACMServer.Wizard.ACMServerModel;
using VideoOS.ACMServer.Wizard.WizardControl;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

using VideoOS.ACMServer.Wizard.Properties;


namespace VideoOS.ACMServer.Wizard.ACMServerViewModel
{
    public class ListACMServerViewModel : WizardStepViewModelBase<ACMServerWizardState>
    {

        #region Private Data

        /// <summary>
        /// A null value means the next read of Servers reloads the list from the network.
        /// </summary>
        private ObservableCollection<VideoOS.ACMServer.Wizard.ACMServerModel.ACMServer> m_lstServers = null;

        /// <summary>
        /// Created on the first read of RefreshServers and reused afterwards.
        /// </summary>
        ICommand m_cmdRefresh;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ListACMServerViewModel"/> class.
        /// </summary>
        /// <param name="businessObject">The business object.</param>
        public ListACMServerViewModel(ACMServerWizardState businessObject)
            : base(businessObject)
        {

        }

  
        #endregion


        #region Properties
        #region Commands

        public ICommand RefreshServers
        {
            get
            {
                if (m_cmdRefresh == null)
                {
                    // Executing the command clears the cache and raises Servers, so a bound view
                    // reads the list again and triggers a new network query. The can-execute
                    // predicate always returns true.
                    m_cmdRefresh = new RelayCommand(
                        p =>
                        {
                            m_lstServers = null;
                            FirePropertyChanged("Servers");

                        },
                        p => true
                        );
                }

                return m_cmdRefresh;
            }
        }

        #endregion

        public ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer> Servers
        {
            get
            {
                if (m_lstServers == null)
                {
                    // On the first read, and after each refresh, the getter queries every registry
                    // server over the network synchronously.
                    List<ACMServer.Wizard.ACMServerModel.ACMServer> lstServers = BusinessObject.GetServersFromNetwork();
                    m_lstServers = new ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer>(lstServers);
                }

                return m_lstServers;
            }
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public override string DisplayName
        {
            get
            {
                return Resources.ListACMServerViewModel_Title;
            }
        }

        #endregion

        #region IWizardStepViewModel Members


        #region IsValid
        /// <summary>
        /// Gets a value indicating whether the ViewModel is in a valid state.
        /// </summary>
        public override bool IsValid()
        {
            // The method works on clones, so reassigning Plugins below leaves the entries shown in
            // Servers untouched.
            List<ACMServer.Wizard.ACMServerModel.ACMServer> copyServers = (from s in this.Servers
                                                                           select s.Clone()).ToList();


            foreach (ACMServer.Wizard.ACMServerModel.ACMServer server in copyServers)
            {
                // A plugin is kept for install when its two flags differ and it is on disk. For
                // example, on disk and not in the registry means install, while equal flags mean
                // it is left out.
                server.Plugins = (from p in server.Plugins
                                  where p.IsInstalledInRegistry != p.IsInstalledOnDisk && p.IsInstalledOnDisk
                                  select p).ToList();
            }

            // Servers with no plugins left after filtering are dropped from the install set.
            copyServers = (from s in copyServers where s.Plugins.Count > 0 select s).ToList();


            //now do uninstalls

            List<ACMServer.Wizard.ACMServerModel.ACMServer> copyServersUninstall = (from s in this.Servers
                                                                                    select s.Clone()).ToList();


            foreach (ACMServer.Wizard.ACMServerModel.ACMServer server in copyServersUninstall)
            {
                // The opposite test: the flags differ and the plugin is not on disk, which means
                // it is in the registry only and should be uninstalled.
                server.Plugins = (from p in server.Plugins
                                  where p.IsInstalledInRegistry != p.IsInstalledOnDisk && !p.IsInstalledOnDisk
                                  select p).ToList();
            }


            copyServersUninstall = (from s in copyServersUninstall where s.Plugins.Count > 0 select s).ToList();

            // The step is valid when at least one plugin on any server needs an install or an
            // uninstall.
            return (copyServers.Count > 0 || copyServersUninstall.Count > 0);
        }

        #endregion

        #region OnNext

        public override RouteModifier OnNext()
        {
            // The same two sets as in IsValid are built again here, so any change to the filters
            // must be made in both places.
            List<ACMServer.Wizard.ACMServerModel.ACMServer> copyServers = (from s in this.Servers
                                                                           select s.Clone()).ToList();

            
            foreach (ACMServer.Wizard.ACMServerModel.ACMServer server in copyServers)
            {
                server.Plugins = (from p in server.Plugins
                                  where p.IsInstalledInRegistry != p.IsInstalledOnDisk && p.IsInstalledOnDisk
                                  select p).ToList();
            }

            copyServers = (from s in copyServers where s.Plugins.Count > 0 select s).ToList();


            //now do uninstalls

            List<ACMServer.Wizard.ACMServerModel.ACMServer> copyServersUninstall = (from s in this.Servers
                                                                                    select s.Clone()).ToList();


            foreach (ACMServer.Wizard.ACMServerModel.ACMServer server in copyServersUninstall)
            {
                server.Plugins = (from p in server.Plugins
                                  where p.IsInstalledInRegistry != p.IsInstalledOnDisk && !p.IsInstalledOnDisk
                                  select p).ToList();
            }

            copyServersUninstall = (from s in copyServersUninstall where s.Plugins.Count > 0 select s).ToList();


            // Both sets are stored even when empty, replacing anything an earlier OnNext stored,
            // so later steps always see the latest choice.
            BusinessObject.ServerPluginsToInstall = new ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer>(copyServers);
            BusinessObject.ServerPluginsToUninstall = new ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer>(copyServersUninstall);

            if (copyServers.Count > 0 || copyServersUninstall.Count > 0)
                return base.OnNext();

            // This is reached only when every plugin's registry and disk flags agree.
            MessageBox.Show(Resources.ListACMServerViewModel_Message_NothingToInstallUninstall, Resources.ListACMServerViewModel_Message_ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand);


            // The user stays on the list after the message is dismissed.
            return RouteModifier.StayOnThisStep;
        }

        #endregion

        #endregion

    }
}
