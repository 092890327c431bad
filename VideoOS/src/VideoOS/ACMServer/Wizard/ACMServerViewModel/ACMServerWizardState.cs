/*
 * Shared state passed to every wizard step as the business object. Static helpers check and create
 * the plugin's registry keys under HKLM\SOFTWARE\VideoOS\VideoOSACMServerMipPlugin, and start or
 * stop Windows services with a timeout. ServersFromRegistry rebuilds the server list from the
 * registry on every read. GetServersFromNetwork keeps only those servers that
 * ACMServer.FromNetwork succeeds for. ServerPluginsToInstall and ServerPluginsToUninstall are null
 * until ListACMServerViewModel.OnNext fills them, and later steps read them from there.
 */
using Microsoft.Win32;

using NLog;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;

using VideoOS.ACMServer.Wizard.ACMServerModel;

using VideoOS.ACMServer.Wizard.WizardControl;

namespace VideoOS.ACMServer.Wizard.ACMServerViewModel
{
    public class ACMServerWizardState : INotifyPropertyChanged, IWizardBusinessObject
    {

        #region NLogger Stuff

        /// <summary>
        /// A single logger is shared by all instances and is exposed to the assembly through
        /// Logger.
        /// </summary>
        static Logger s_oLogger = LogManager.GetCurrentClassLogger();

        internal static Logger Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        #endregion


        #region Notify Property Changed Stuff
        public event PropertyChangedEventHandler PropertyChanged;
        private void FirePropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


        #region ACM Servers

        /// <summary>
        /// Checks to see if the wizard is already installed
        /// </summary>
        public static bool IsWizardInstalledInRegistry
        {
            get
            {
                bool isInstalled = false;

                // OpenSubKey returns null when the key is missing, which leaves isInstalled false.
                using (RegistryKey keyACMServerMipPluginKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\VideoOS\\VideoOSACMServerMipPlugin\\ACMServers"))
                {
                    if (keyACMServerMipPluginKey != null)
                    {
                        // This counts as installed only when ACMServers has at least one subkey;
                        // an existing but empty key gives false.
                        isInstalled = (keyACMServerMipPluginKey.GetSubKeyNames().Length > 0);
                    }
                }
                return isInstalled;
            }
        }

        public static void InstallWizardInRegistry()
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so a repeat call
            // only rewrites InstallPath. Writing under HKLM needs administrative rights.
            using (RegistryKey keySoftwareVideoOS = Registry.LocalMachine.CreateSubKey("SOFTWARE\\VideoOS"))
            {
                using (RegistryKey keyACMServerMipPlugin = keySoftwareVideoOS.CreateSubKey("VideoOSACMServerMipPlugin"))
                {
                    keyACMServerMipPlugin.SetValue("InstallPath", App.ExecutingAssemblyPath, RegistryValueKind.String);
                    // The empty body only ensures that the ACMServers key exists, and then closes
                    // it.
                    using (RegistryKey keyACMSServer = keyACMServerMipPlugin.CreateSubKey("ACMServers")) { }
                }
            }
        }

        /// <summary>
        /// This returns true only if the service was Stopped and reached Running within tsWait. Any
        /// other starting state, such as Running or a pending state, returns false without trying.
        /// A service name that does not exist makes the Status read throw outside the try.
        /// </summary>
        public static Boolean ServiceStart(String strServiceName, TimeSpan tsWait)
        {
            Boolean blnSuccess = false;
            using ServiceController oSC = new ServiceController(strServiceName);
            if ((oSC != null) && (oSC.Status == ServiceControllerStatus.Stopped))
            {
                try
                {
                    oSC.Start();
                    // WaitForStatus throws when tsWait runs out, and the catch turns that into a
                    // false result.
                    oSC.WaitForStatus(ServiceControllerStatus.Running, tsWait);

                    blnSuccess = true;
                }
                catch
                {
                    // we don't really care why we couldn't start the service (e.g. could be not able to start the service, or it could already be started
                }
            }

            return blnSuccess;
        }

        /// <summary>
        /// This mirrors ServiceStart: it returns true only if the service went from Running to
        /// Stopped within tsWait, and returns false for any other starting state or a timeout.
        /// </summary>
        public static Boolean ServiceStop(String strServiceName, TimeSpan tsWait)
        {
            Boolean blnSuccess = false;
            using ServiceController oSC = new ServiceController(strServiceName);
            if ((oSC != null) && (oSC.Status == ServiceControllerStatus.Running))
            {
                try
                {
                    oSC.Stop();
                    oSC.WaitForStatus(ServiceControllerStatus.Stopped, tsWait);

                    blnSuccess = true;
                }
                catch
                {
                    // we don't really care why we couldn't stop the service (e.g. could be not able to stop the service, or it could already be stopped
                }
            }

            return blnSuccess;
        }

        public List<ACMServer.Wizard.ACMServerModel.ACMServer> GetServersFromNetwork()
        {
            List<ACMServer.Wizard.ACMServerModel.ACMServer> serversCompleted = new List<ACMServer.Wizard.ACMServerModel.ACMServer>();

            ACMServer.Wizard.ACMServerModel.ACMServer serverNetwork = null;
            // ServersFromRegistry is read once here, so the loop runs over one fresh registry
            // snapshot.
            foreach (ACMServer.Wizard.ACMServerModel.ACMServer server in this.ServersFromRegistry)
            {
                serverNetwork = server;
                // Servers for which FromNetwork returns false are logged and left out of the
                // result, while the rest are kept in registry order.
                if (!ACMServer.Wizard.ACMServerModel.ACMServer.FromNetwork(ref serverNetwork))
                {
                    Logger.Error(@"ACMServerWizardState.GetServersFromNetwork() - Failed to get ACM server = ""{0}"" from the network. Will ignore this ACM server.", server.DisplayName);
                    continue;
                }

                serversCompleted.Add(server);

            }

            return serversCompleted;
        }

        public ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer> ServersFromRegistry
        {
            get
            {
                // Each read builds a new collection from the registry, so changes made to the
                // returned collection are not kept.
                return ACMServer.Wizard.ACMServerModel.ACMServer.FromRegistry();
            }
        }

        /// <summary>
        /// This is assigned by ListACMServerViewModel.OnNext with clones that hold only plugins
        /// present on disk but not in the registry, and it is replaced on every OnNext.
        /// </summary>
        public ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer> ServerPluginsToInstall { get; set; }

        /// <summary>
        /// The counterpart for uninstalls: it holds clones whose plugins are in the registry but
        /// missing on disk.
        /// </summary>
        public ObservableCollection<ACMServer.Wizard.ACMServerModel.ACMServer> ServerPluginsToUninstall { get; set; }

        #region IWizardBusinessObject Members

        /// <summary>
        /// Cancel and Dispose do nothing here.
        /// </summary>
        public void Cancel()
        {
        }

        public void Dispose()
        {
        }

        #endregion
        #endregion
    }
}
