using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Win32;

using NLog;

using Calbevia.DotNet.XProtect;

using VideoOS.ACMServer.Wizard.Properties;

namespace VideoOS.ACMServer.Wizard.ACMServerModel
{
    /// <summary>
    /// An ACM server and the plugin definitions it serves. Read from the server's
    /// ACMServer/Configuration answer, and remembered in the registry as one
    /// ACMServers\{Type}\{HostName} key per plugin definition, holding the connection data.
    /// </summary>
    public class ACMServer : INotifyPropertyChanged
    {
        #region NLogger Stuff

        private static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        #endregion

        #region Notify Property Changed Stuff

        public event PropertyChangedEventHandler PropertyChanged;

        private void FirePropertyChanged(string strPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(strPropertyName));
        }

        #endregion

        #region Private Data

        private List<PluginDefinition> m_lstPlugins = new List<PluginDefinition>();

        #endregion

        #region Properties

        public string NameOrIP { get; set; }

        public int Port { get; set; }

        public bool UseSSL { get; set; }

        /// <summary>
        /// The plugin definitions the server serves.
        /// </summary>
        public List<PluginDefinition> Plugins
        {
            get { return m_lstPlugins; }
            set
            {
                m_lstPlugins = value ?? new List<PluginDefinition>();
                FirePropertyChanged(nameof(Plugins));
                FirePropertyChanged(nameof(IsInstalledOnDisk));
            }
        }

        /// <summary>
        /// The type of the server's plugin definitions.
        /// </summary>
        public string Type
        {
            get { return Plugins.Select(p => p.Type).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)); }
        }

        public string DisplayName
        {
            get { return $"{NameOrIP}:{Port}"; }
        }

        /// <summary>
        /// The server's check-box: ticked, its plugin definitions are to be installed; cleared,
        /// uninstalled.
        /// </summary>
        public bool IsInstalledOnDisk
        {
            get { return Plugins.Count > 0 && Plugins.All(p => p.IsInstalledOnDisk); }
            set
            {
                foreach (PluginDefinition p in Plugins)
                {
                    p.IsInstalledOnDisk = value;
                }
                FirePropertyChanged(nameof(IsInstalledOnDisk));
            }
        }

        public bool IsInError { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        #endregion

        #region Network

        /// <summary>
        /// Fetches the server's plugin definitions from http(s)://nameOrIp:port/, asking for a
        /// token with the given credentials when the server wants one. Never null: a failure is
        /// told by IsInError and ErrorMessage.
        /// </summary>
        public static ACMServer FromNetwork(string nameOrIp, int port, bool useSsl, string username = null, string password = null)
        {
            ACMServer acmServer = null;
            try
            {
                var fetch = new ACMSConfigFetch($"{(useSsl ? "https" : "http")}://{nameOrIp}:{port}/", username, password);
                // Run on the thread pool: the fetch's awaits would otherwise wait for the UI
                // thread that this call blocks.
                acmServer = Task.Run(() => fetch.GetConfigurations()).Result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"ACMServer.FromNetwork() - Failed to get the configuration of ACM server \"{nameOrIp}:{port}\".");
            }

            if (acmServer == null)
            {
                acmServer = new ACMServer() { IsInError = true, ErrorMessage = Resources.ACMServer_ErrorMessage_CouldNotContactACMServer };
            }
            else if (acmServer.Plugins.Count == 0)
            {
                acmServer.IsInError = true;
                acmServer.ErrorMessage = Resources.ACMServer_ErrorMessage_NoPluginsInstalled;
            }

            acmServer.NameOrIP = nameOrIp;
            acmServer.Port = port;
            acmServer.UseSSL = useSsl;
            foreach (PluginDefinition p in acmServer.Plugins)
            {
                p.HostName = nameOrIp;
            }

            return acmServer;
        }

        /// <summary>
        /// Refreshes a server read from the registry with its plugin definitions from the network,
        /// signing in with the credentials of its saved plugin definition, if any.
        /// </summary>
        /// <returns>False when the server could not be reached.</returns>
        public static bool FromNetwork(ref ACMServer acmServer)
        {
            PluginDefinition saved = acmServer.Plugins.FirstOrDefault();
            ACMServer fromNetwork = FromNetwork(acmServer.NameOrIP, acmServer.Port, acmServer.UseSSL, saved?.Username, saved?.Password);
            acmServer.Plugins = fromNetwork.Plugins;
            acmServer.IsInError = fromNetwork.IsInError;
            acmServer.ErrorMessage = fromNetwork.ErrorMessage;
            return !acmServer.IsInError;
        }

        #endregion

        #region Registry

        /// <summary>
        /// The servers stored by ToRegistry, one per host name, each with the plugin definition
        /// saved in its settings file when there is one.
        /// </summary>
        public static ObservableCollection<ACMServer> FromRegistry()
        {
            var servers = new ObservableCollection<ACMServer>();
            try
            {
                using (RegistryKey rkServers = Registry.LocalMachine.OpenSubKey(Constants.REG_KEY_ACMSERVERS))
                {
                    if (rkServers == null)
                    {
                        return servers;
                    }
                    foreach (string strType in rkServers.GetSubKeyNames())
                    {
                        using (RegistryKey rkType = rkServers.OpenSubKey(strType))
                        {
                            foreach (string strHostName in rkType.GetSubKeyNames())
                            {
                                using (RegistryKey rkServer = rkType.OpenSubKey(strHostName))
                                {
                                    object oPort = rkServer.GetValue(Constants.PORT);
                                    if (oPort == null || servers.Any(s => string.Equals(s.NameOrIP, strHostName, StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        continue;
                                    }
                                    PluginDefinition saved = PluginDefinition.FromFile(strType, strHostName);
                                    servers.Add(new ACMServer() { NameOrIP = strHostName, Port = (int)oPort, UseSSL = 0 != (int)(rkServer.GetValue(Constants.USE_SSL) ?? 0), Plugins = saved == null ? null : new List<PluginDefinition> { saved } });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ACMServer.FromRegistry() - Failed to read the ACM servers from the registry.");
            }
            return servers;
        }

        /// <summary>
        /// Stores the server's plugin definitions and its connection data in the registry.
        /// </summary>
        /// <param name="add">True to also record each plugin definition's install state.</param>
        public void ToRegistry(bool add)
        {
            foreach (PluginDefinition p in Plugins)
            {
                p.ToRegistry(add);
                if (string.IsNullOrEmpty(p.Type) || string.IsNullOrEmpty(p.HostName))
                {
                    continue;
                }
                using (RegistryKey rkServer = Registry.LocalMachine.CreateSubKey(string.Format(Constants.FMT_REG_KEY_ACMSERVER, p.Type, p.HostName)))
                {
                    rkServer.SetValue(Constants.PORT, Port, RegistryValueKind.DWord);
                    rkServer.SetValue(Constants.USE_SSL, UseSSL ? 1 : 0, RegistryValueKind.DWord);
                }
            }
        }

        #endregion

        /// <summary>
        /// Uninstalls the server's plugin definitions from the MIP plugin folder; each one's
        /// IsSuccessfulOperation tells the result.
        /// </summary>
        public void Remove()
        {
            string strMIPPluginsFolder = XProtectInfo.MIPPluginFolder;
            foreach (PluginDefinition p in Plugins)
            {
                p.UninstallFromDisk(strMIPPluginsFolder);
            }
        }

        /// <summary>
        /// A copy with copies of the plugin definitions, so that narrowing its Plugins leaves this
        /// server alone.
        /// </summary>
        public ACMServer Clone()
        {
            return new ACMServer()
            {
                NameOrIP = NameOrIP,
                Port = Port,
                UseSSL = UseSSL,
                Plugins = Plugins.Select(p => p.Clone()).ToList(),
                IsInError = IsInError,
                ErrorMessage = ErrorMessage
            };
        }
    }
}
