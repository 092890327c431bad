/*
 * View model for the wizard's last step, which lists the servers whose plugins will be installed
 * or uninstalled and carries out those operations on Finish. OnFinish first checks that the
 * XProtect event service name and the MIP plugin folder are known. If either is missing, it marks
 * every plugin in both lists as failed with one message and stops. Otherwise it installs the
 * install list before removing the uninstall list, stopping the event service when a server type
 * is new or its last plugin goes, and restarting the service in a finally block. It then checks
 * each plugin's IsSuccessfulOperation to choose the completion labels. The two collections come
 * from the shared ACMServerWizardState.
 */
using NLog;
using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.ACMServer.Wizard.ACMServerModel;
using VideoOS.ACMServer.Wizard.ACMServerView;
using VideoOS.ACMServer.Wizard.Properties;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

namespace VideoOS.ACMServer.Wizard.ACMServerViewModel
{
    using ACMServer = VideoOS.ACMServer.Wizard.ACMServerModel.ACMServer;

    public class WhatsGoingToHappenViewModel : WizardStepViewModelBase<ACMServerWizardState>
    {
        /// <summary>
        /// One logger shared by all instances. In this class it only records exceptions thrown
        /// during install or uninstall.
        /// </summary>
        private static NLog.Logger s_oLogger = NLog.LogManager.GetCurrentClassLogger();
        internal static Logger Logger { get { return s_oLogger; } }

        private bool                m_fIsInError            = false;
        private string              m_strErrorMessage       = string.Empty;
        /// <summary>
        /// DisplayName has no setter, so OnFinish writes this field directly and raises the change
        /// notification itself.
        /// </summary>
        private string              m_strDisplayName        = Resources.WhatsGoingToHappenView_DisplayTitle_WhatWillHappen;
        private string              m_strActionToBePerformed= Resources.WhatsGoingToHappenView_ActionToBePerformed_WillBePerformed;
        private string              m_strPluginsToBeInstalled = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_ToBeInstalled;
        private string              m_strPluginsToBeUninstalled = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_ToBeUninstalled;

        public WhatsGoingToHappenViewModel(ACMServerWizardState businessObject) : base(businessObject)
        {
        }

        /// <summary>
        /// The setters raise a notification on every assignment, even when the value does not
        /// change. OnFinish is the only code here that sets them.
        /// </summary>
        public bool IsInError
        {
            get { return m_fIsInError; }
            set
            {
                m_fIsInError = value;
                FirePropertyChanged("IsInError");
            }
        }
        public string ErrorMessage
        {
            get { return m_strErrorMessage; }
            set
            {
                m_strErrorMessage = value;
                FirePropertyChanged("ErrorMessage");
            }
        }

        public override bool IsValid()
        {
            return true;
        }

        public override string DisplayName
        {
            get { return m_strDisplayName; }
        }

        /// <summary>
        /// The string passed to FirePropertyChanged must match this property name exactly, spelling
        /// included, or bound views will not refresh.
        /// </summary>
        public string ActionToBePerfomedLabel
        {
            get { return m_strActionToBePerformed; }
            set
            {
                m_strActionToBePerformed = value;
                FirePropertyChanged("ActionToBePerfomedLabel");
            }
        }

        public string PluginsToBeInstalledLabel
        {
            get { return m_strPluginsToBeInstalled; }
            set
            {
                m_strPluginsToBeInstalled = value;
                FirePropertyChanged("PluginsToBeInstalledLabel");
            }
        }

        public string PluginsToBeUninstalledLabel
        {
            get { return m_strPluginsToBeUninstalled; }
            set
            {
                m_strPluginsToBeUninstalled = value;
                FirePropertyChanged("PluginsToBeUninstalledLabel");
            }
        }

        /// <summary>
        /// Servers with plugins that will be installed.
        /// </summary>
        public ObservableCollection<ACMServer> ServerPluginsToInstall { get { return BusinessObject.ServerPluginsToInstall; } }

        /// <summary>
        /// Servers with plugins that will be uninstalled.
        /// </summary>
        public ObservableCollection<ACMServer> ServerPluginsToUninstall { get { return BusinessObject.ServerPluginsToUninstall; } }

        /// <summary>
        /// The order matters. Checks run first, then all installs, then all removals, then the
        /// service restart, and finally the summary labels.
        /// </summary>
        public override void OnFinish()
        {
            m_strDisplayName = Resources.WhatsGoingToHappenView_DisplayTitle_WhatIsHappening;
            FirePropertyChanged("DisplayName");

            ActionToBePerfomedLabel = Resources.WhatsGoingToHappenView_ActionToBePerformed_IsBeingPerformed;

            // Check for critical errors before installing/uninstalling any plugins.
            string strEventServiceName = Calbevia.DotNet.XProtect.XProtectInfo.XProtectEventServerServiceName;
            // Both values are read before any file is touched, so a missing value stops the whole
            // operation.
            string strMIPPluginsFolder = Calbevia.DotNet.XProtect.XProtectInfo.MIPPluginFolder;

            // These errors should never happen but it's good to be safe and not apply a MIP plugin if something goes wrong forcing the plugin installations to fail.
            if (string.IsNullOrEmpty(strEventServiceName))
            {
                // This return skips both the completion labels and base.OnFinish, which only the
                // success path reaches.
                IsInError = true;
                ErrorMessage = Resources.WhatsGoingToHappenView_ErrorMessage_EventServerServiceNotFound;

                foreach (ACMServer s in BusinessObject.ServerPluginsToInstall)
                {
                    foreach (PluginDefinition p in s.Plugins)
                    {
                        p.IsSuccessfulOperation = false;
                        p.OperationErrorMessage = ErrorMessage;
                    }
                }
                foreach (ACMServer s in BusinessObject.ServerPluginsToUninstall)
                {
                    foreach (PluginDefinition p in s.Plugins)
                    {
                        p.IsSuccessfulOperation = false;
                        p.OperationErrorMessage = ErrorMessage;
                    }
                }
                return;
            }
            // Checked only after the service name, so if both values are missing, the
            // event-service message is the one shown.
            if (string.IsNullOrEmpty(strMIPPluginsFolder))
            {
                IsInError = true;
                ErrorMessage = Resources.WhatsGoingToHappenView_ErrorMessage_MIPPluginsFolderNotFound;

                foreach (ACMServer s in BusinessObject.ServerPluginsToInstall)
                {
                    foreach (PluginDefinition p in s.Plugins)
                    {
                        p.IsSuccessfulOperation = false;
                        p.OperationErrorMessage = ErrorMessage;
                    }
                }
                foreach (ACMServer s in BusinessObject.ServerPluginsToUninstall)
                {
                    foreach (PluginDefinition p in s.Plugins)
                    {
                        p.IsSuccessfulOperation = false;
                        p.OperationErrorMessage = ErrorMessage;
                    }
                }
                return;
            }

            // Becomes true only when the stop call reports success. After that no more stop calls
            // are made, and the finally block uses the flag to decide on a restart.
            bool fRestartEventServer = false;
            try
            {
                // The wait cursor is disposed when the using block ends, including when an
                // exception leaves it.
                using (WaitCursor wc = new WaitCursor())
                {
                    // Check for new plugins and install it before removing any plugins.
                    foreach (ACMServer s in BusinessObject.ServerPluginsToInstall)
                    {
                        // Stop the Event Server before copying a plugin of a previously not installed type to the MIP Plugin folder.
                        // Plugins of previously not installed types requires an Event Server restart whereas all other plugins can be applied dynamically while the Event Server is running.
                        if (false == fRestartEventServer && false == InstallUtils.typeIsInstalled(s.Type))
                        {
                            // Example: the install list holds a server of an installed type A,
                            // then one of a new type B. A's plugins are copied while the service
                            // runs, and the service is stopped just before B's plugins are copied.
                            fRestartEventServer = InstallUtils.stopCalbeviaEventService("WhatsGoingToHappenViewModel.OnFinish()");
                        }

                        foreach (PluginDefinition p in s.Plugins)
                        {
                            // This loop does not look at any per-plugin result. Success is judged
                            // only from IsSuccessfulOperation after all operations finish.
                            p.InstallToDisk(strMIPPluginsFolder);
                        }
                    }

                    // Cleanup and remove plugins.
                    foreach (ACMServer s in BusinessObject.ServerPluginsToUninstall)
                    {
                        // Stop the Event Server before deleting a plugin of a previously installed type from the MIP Plugin folder.
                        // Removal of a plugin of a previously installed type requires an Event Server restart whereas all other plugins can be removed dynamically while the Event Server is running.
                        if (false == fRestartEventServer && true == InstallUtils.isLastPluginOfType(s.Type))
                        {
                            // The check runs before s.Remove(), so the server being removed still
                            // counts toward its type.
                            fRestartEventServer = InstallUtils.stopCalbeviaEventService("WhatsGoingToHappenViewModel.OnFinish()");
                        }
                        // Removal works on the whole server entry, not on each plugin one at a
                        // time.
                        s.Remove();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception skips the rest of both loops. The service is still restarted in the
                // finally block, and the summary below still runs.
                Logger.Error(ex, "ERROR: Install/Uninstall");
            }
            finally
            {
                if (fRestartEventServer)
                {
                    using (WaitCursor wcRestart = new WaitCursor())
                    {
                        // The service is restarted only if this method's own stop call succeeded.
                        // A service that was already stopped is not started here.
                        InstallUtils.startCalbeviaEventService("WhatsGoingToHappenViewModel.OnFinish()");
                    }
                }
            }

            // Contemplate if the entire operation was successful or not.

            // First inform that installations/uninstallations has terminated.
            m_strDisplayName = Resources.WhatsGoingToHappenView_DisplayTitle_OperationsCompleted;
            FirePropertyChanged("DisplayName");

            // Example: two servers with three plugins in total, one of them flagged false, gives a
            // count of 1 and so a failed-installs result. Empty lists give a count of 0, which
            // leads to the success labels.
            bool fHasFailedInstalls = BusinessObject.ServerPluginsToInstall.SelectMany(s => s.Plugins).Where(p => p.IsSuccessfulOperation == false).Count() > 0;
            bool fHasFailedUninstalls = BusinessObject.ServerPluginsToUninstall.SelectMany(s => s.Plugins).Where(p => p.IsSuccessfulOperation == false).Count() > 0;

            if (fHasFailedInstalls || fHasFailedUninstalls)
            {
                // The action label is cleared in the error case, so only the error message
                // describes the outcome.
                ActionToBePerfomedLabel = string.Empty;
                IsInError = true;
                ErrorMessage = Resources.WhatsGoingToHappenView_ErrorMessage_OperationCompletedWithErrors;


                if (fHasFailedInstalls)
                {
                    PluginsToBeInstalledLabel = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_InstalledWithErrors;
                }
                else
                {
                    PluginsToBeInstalledLabel = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_Installed;
                }

                if (fHasFailedUninstalls)
                {
                    PluginsToBeUninstalledLabel = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_UninstalledWithErrors;
                }
                else
                {
                    PluginsToBeUninstalledLabel = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_Uninstalled;
                }
            }
            else
            {
                ActionToBePerfomedLabel = Resources.WhatsGoingToHappenView_ActionToBePerformed_OperationsCompleted;
                PluginsToBeInstalledLabel = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_Installed;
                PluginsToBeUninstalledLabel = Resources.WhatsGoingToHappenView_PluginsToBeInstalled_Uninstalled;
            }

            // base.OnFinish is reached only after the checks passed and the operations were
            // attempted.
            base.OnFinish();
        }
    }
}
