using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;

using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.ServiceProcess;

using VideoOS.ACMServer.Wizard.Properties;
using NLog;
using VideoOS.Helpers.Plugins;

namespace VideoOS.ACMServer.Wizard.ACMServerModel
{
    /// <summary>
    /// Model of one ACM server plugin definition; bound to the wizard UI and serialized as the
    /// per-host settings file.
    /// </summary>
    public class PluginDefinition : INotifyPropertyChanged, ICloneable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void FirePropertyChanged(string strPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(strPropertyName));
        }

        #region Private Fields

        private static Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        private string m_strOperationErrorMsg = string.Empty;
        private string m_strInstallPath = string.Empty;
        private bool? m_fSuccessfulOperation = null;
        /// <summary>
        /// Null means no install or uninstall has run in this session, so IsInstalledOnDisk falls
        /// back to the registry.
        /// </summary>
        private bool? m_fInstallUninstall = null;

        /// <summary>
        /// Registry (Sub)Key path for the ACM Server Type
        /// </summary>
        private string acmSvrTypeRegKey
        {
            get
            {
                // Type key is shared by every host of the same plugin type and holds the common
                // InstallPath.
                return string.Format(Constants.FMT_REG_KEY_PLUGINDEF, Type);
            }
        }

        /// <summary>
        /// Registry (Sub)Key path for a specific ACM Server
        /// </summary>
        private string acmServerRegKey
        {
            get
            {
                // Per-host key under the type key, e.g. ACMServers\{Type}\{HostName}, holding
                // IsInstalledOnDisk.
                return string.Format(Constants.FMT_REG_KEY_ACMSERVER, Type, HostName);
            }
        }

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// This indicate if the plugin assemly(s) are on disk
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsInstalledOnDisk
        {
            get
            {
                // Once set, the in-memory value wins over the registry even if the registry is
                // changed later.
                if (m_fInstallUninstall == null)
                    return IsInstalledInRegistry;
                else
                    return (bool)m_fInstallUninstall;
            }
            set
            {
                m_fInstallUninstall  = value;
                FirePropertyChanged("IsInstalledOnDisk");
            }
        }

        /// <summary>
        /// Path to where the plugins are installed on disk
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string InstallPath
        {
            get
            {
                return m_strInstallPath;
            }
            set
            {
                m_strInstallPath = value;
                FirePropertyChanged("InstallPath");
            }
        }

        /// <summary>
        /// This indicate if the plugin definition is installed in the registry
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsInstalledInRegistry
        {
            get
            {
                bool bInstalled = false;
                try
                {
                    using (RegistryKey rkACMSvr = Registry.LocalMachine.OpenSubKey(acmServerRegKey))
                    {
                        if (rkACMSvr != null)
                        {
                            object v = rkACMSvr.GetValue(Constants.IS_INSTALLED_ON_DISK);
                            if (v != null)
                            {
                                // The value is cast to int, so a non-DWord value throws and is
                                // swallowed, reading as not installed.
                                bInstalled = ((int)v != 0);
                            }
                        }
                    }
                }
                catch { }
                return bInstalled;
            }
        }

        /// <summary>
        /// Indicates if the operation succeeded
        /// If null, then no operation was done
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool? IsSuccessfulOperation
        {
            get
            {
                return m_fSuccessfulOperation;
            }
            set
            {
                m_fSuccessfulOperation = value;
                FirePropertyChanged("IsSuccessfulOperation");
            }
        }

        /// <summary>
        /// When the operation failed, this bring a user-friendly explanation of why the operation fail
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string OperationErrorMessage
        {
            get
            {
                return m_strOperationErrorMsg;
            }
            set
            {
                m_strOperationErrorMsg = value;
                FirePropertyChanged("OperationErrorMessage");
            }
        }

        /// <summary>
        /// This is the name of the settings file
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public static string ConfigFileName => "ACMServerPluginSettings.json";

        /// <summary>
        /// This is the unique identifier of the ACM Plugin Definition
        /// </summary>
        [Description("This is the unique identifier of the ACM Plugin Definition")]
        public Guid Id { get => m_gdId; set { m_gdId = value; FirePropertyChanged(nameof(Id)); } }

        /// <summary>
        /// This is the host name of the ACM Server
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [Description("This is the host name of the ACM Server")]
        public string HostName { get => m_strHostName; set { m_strHostName = value; FirePropertyChanged(nameof(HostName)); } }

        /// <summary>
        /// This is the path to the plugin definition's setting file
        /// </summary>
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        [Description("This is the path to the plugin definition's setting file")]
        public string SettingsFilePath => GetSettingsFilePath();

        /// <summary>
        /// This identifies the type of the ACM Plugin Definition
        /// </summary>
        [Description("This identifies the type of the ACM Plugin Definition")]
        public string Type => PluginUtils.GetPluginType(Name);

        /// <summary>
        /// This is the name of the ACM Plugin Definition
        /// </summary>
        [Description("This is the name of the ACM Plugin Definition")]
        public string Name { get => m_strName; set { m_strName = value; FirePropertyChanged(nameof(Name)); FirePropertyChanged(nameof(DisplayName)); } }

        /// <summary>
        /// This is the name of the ACM Plugin Definition with its version
        /// </summary>
        [JsonIgnore]
        [Description("This is the name of the ACM Plugin Definition with its version")]
        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PluginVersion))
                    return Name;
                else
                    return $"{Name} ({PluginVersion})";
            }
        }

        /// <summary>
        /// This is the manufacturer of the ACM Plugin Definition
        /// </summary>
        [Description("This is the manufacturer of the ACM Plugin Definition")]
        public string Manufacturer { get => m_strManufacturer; set { m_strManufacturer = value; FirePropertyChanged(nameof(Manufacturer)); } }

        /// <summary>
        /// This is the version of the ACM Plugin Definition
        /// </summary>
        [Description("This is the version of the ACM Plugin Definition")]
        public string Version { get => m_strVersion; set { m_strVersion = value; FirePropertyChanged(nameof(Version)); } }

        /// <summary>
        /// This is the version of the ACM Plugin
        /// </summary>
        [JsonIgnore]
        [Description("This is the version of the ACM Plugin")]
        public string PluginVersion
        {
            get => m_strPluginVersion;
            set
            {
                m_strPluginVersion = value;
                FirePropertyChanged(nameof(PluginVersion));
                // NeedsUpgrade depends on PluginVersion, so its binding is refreshed here too.
                FirePropertyChanged(nameof(NeedsUpgrade));
            }
        }
        
        /// <summary>
        /// Determines if the plugin needs to be upgraded
        /// </summary>
        [JsonIgnore]
        [Description("Determines if the plugin needs to be upgraded")]
        public bool NeedsUpgrade
        {
            get
            {
                int iCompareResult = 0;
                if (PluginUtils.compareVersions(PluginVersion, MainWindow.WizardVersion, out iCompareResult))
                {
                    // True only when the plugin version is strictly lower than the wizard version;
                    // equal or newer reports no upgrade.
                    return (-1 == iCompareResult);
                }
                else
                {
                    Logger.Error($"ERROR {nameof(PluginDefinition)}.{nameof(NeedsUpgrade)} - Failed to compare versions. Plugin version = \"{PluginVersion}\", Wizard version = \"{MainWindow.WizardVersion}\".");
                    // An unparsable version counts as not needing an upgrade rather than blocking
                    // the wizard.
                    return false;
                }
            }
        }

        /// <summary>
        /// This is the list of supported ACM Plugins
        /// </summary>
        [Description("This is the list of supported ACM Plugins")]
        public List<ACMSPluginBase> Plugins { get => m_agdPlugins; set { m_agdPlugins = value; FirePropertyChanged(nameof(Plugins)); } }

        /// <summary>
        /// This is the URI to connect to the ACM Server
        /// </summary>
        [Description("This is the URI to connect to the ACM Server")]
        public string Uri { get => m_strUri; set { m_strUri = value; FirePropertyChanged(nameof(Uri)); } }

        /// <summary>
        /// This is the username to login to the ACM Server
        /// </summary>
        [Description("This is the username to login to the ACM Server")]
        public string Username { get => m_strUsername; set { m_strUsername = value; FirePropertyChanged(nameof(Username)); } }

        /// <summary>
        /// This is the password to login to the ACM Server
        /// </summary>
        [JsonEncrypt]
        [Description("This is the password to login to the ACM Server")]
        public string Password { get => m_strPassword; set { m_strPassword = value; FirePropertyChanged(nameof(Password)); } }

        private Guid m_gdId = Guid.Empty;
        private string m_strHostName = string.Empty;
        private string m_strName = string.Empty;
        private string m_strManufacturer = string.Empty;
        private string m_strVersion = string.Empty;
        private string m_strPluginVersion = string.Empty;
        private List<ACMSPluginBase> m_agdPlugins = new List<ACMSPluginBase>();
        private string m_strUri = string.Empty;
        private string m_strUsername = string.Empty;
        private string m_strPassword = string.Empty;

        #endregion Public Properties

        #region Public Methods
        
        /// <summary>
        /// Installs plugin to disk including creating necessary registry entries.
        /// Use InstallPath property for the installation location.
        /// </summary>
        /// <param name="strCalbeviaMIPPluginFolder">MIP Plugin location for the ACM plugins</param>
        /// <returns>True if operation is successful</returns>
        public bool InstallToDisk(string strCalbeviaMIPPluginFolder)
        {
            bool bResult = false;

            // An already registered install is refused; the caller must uninstall first.
            if (!string.IsNullOrEmpty(strCalbeviaMIPPluginFolder) && !string.IsNullOrEmpty(Name) && !IsInstalledInRegistry)
            {
                string strTargetDirectory = Path.Combine(strCalbeviaMIPPluginFolder, Type);
                try
                {
                    // Writes the settings file before copying plugin files; a write failure rolls
                    // back without copying.
                    if (ToFile(strTargetDirectory))
                    {
                        try
                        {
                            if (!InstallUtils.installPluginDef(this, strCalbeviaMIPPluginFolder))
                            {
                                throw new IOException($"Failed to install the plugin files into \"{strTargetDirectory}\".");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "ERROR InstallToDisk CopyDirectory");
                            // Forced, since this host isn't marked installed yet, and run first so
                            // that the failure and its message stand.
                            UninstallFromDisk(strCalbeviaMIPPluginFolder, true);
                            bResult = false;
                            IsSuccessfulOperation = false;
                            OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_ErrorCopyingFiles, strTargetDirectory);
                            return bResult;
                        }

                        // The in-memory state must be set before ToRegistry, which persists
                        // IsInstalledOnDisk and InstallPath.
                        IsInstalledOnDisk = true;
                        InstallPath = strTargetDirectory;

                        ToRegistry(true);

                        bResult = true;
                        IsSuccessfulOperation = true;
                #pragma warning disable CS0168
                    }
                    else
                    {
                        UninstallFromDisk(strCalbeviaMIPPluginFolder, false);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ERROR InstallToDisk CreateDirectory");
                    // Forced and run first, as for a failed copy.
                    UninstallFromDisk(strCalbeviaMIPPluginFolder, true);
                    bResult = false;
                    IsSuccessfulOperation = false;
                    OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_ErrorCopyingFiles, strTargetDirectory);
                    return bResult;
                }
                #pragma warning restore CS0168
            }
            else
            {
                bResult = false;
                IsSuccessfulOperation = false;

                // Path.Combine throws on a null folder, which escapes this method. A refused install
                // leaves an existing installation alone.
                OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_MIPPluginFolderNotFound, Path.Combine(strCalbeviaMIPPluginFolder, Name));
                return bResult;
            }

            return bResult;
        }

        /// <summary>
        /// Removes plugin from disk including deleting the registry information
        /// </summary>
        /// <param name="strCalbeviaMIPPluginFolder">MIP Plugin location for the ACM plugins</param>
        /// <param name="forceUninstall">If the uninstall should be forced, regardless of the existence of the plugin owner information in the registry.</param>
        /// <returns>True if operation is successful</returns>
        public bool UninstallFromDisk(string strCalbeviaMIPPluginFolder, bool forceUninstall = false)
        {
            bool bResult = false;

            // Computed before the null check, so a null folder throws here instead of taking the
            // failure branch.
            string strTargetDirectory = Path.Combine(strCalbeviaMIPPluginFolder, Type);

            // Check if the target directory is set and the Plugin Definition is installed, or if "forceUninstall" is set, uninstall
            if (!string.IsNullOrEmpty(strCalbeviaMIPPluginFolder)
                && !string.IsNullOrEmpty(Type)
                && (forceUninstall || IsInstalledInRegistry))
            {
                try
                {
                    //This section executes only if there is not second ACM plugin definition installed
                    if (InstallUtils.isOnlyInstalledPluginDef(this))
                    {
                        InstallPath = string.Empty;
                    }

                    // Both removals run before the registry update; if either throws, the registry
                    // and IsInstalledOnDisk keep the old install state.
                    RemoveMipPluginTypeFolder(strTargetDirectory);
                    RemoveSettingFolder();

                    // Cleared after removing folders so ToRegistry below writes 0 for this host.
                    IsInstalledOnDisk = false;
                    ToRegistry(true);
                    bResult = true;
                    IsSuccessfulOperation = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "ERROR UninstallFromDisk DeleteDirectory");
                    bResult = false;
                    IsSuccessfulOperation = false;
                    OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_ErrorDeletingFolder, strTargetDirectory);
                }
            }
            else
            {
                bResult = false;
                IsSuccessfulOperation = false;

                OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_MIPPluginFolderNotFound,  strTargetDirectory);
            }

            return bResult;
        }

        /// <summary>
        /// Creates or updates the registry information
        /// </summary>
        /// <param name="fUpdateInstallState">Boolean to force the update of the install state, default is false</param>
        public void ToRegistry(bool fUpdateInstallState = false)
        {
            if (!string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(HostName))
            {
                using (RegistryKey rkSvr = Registry.LocalMachine.CreateSubKey(acmServerRegKey))
                {
                    // A new key starts at 0, unless fUpdateInstallState records the install state.
                    object v = rkSvr.GetValue(Constants.IS_INSTALLED_ON_DISK);
                    if (v == null && !fUpdateInstallState)
                    {
                        rkSvr.SetValue(Constants.IS_INSTALLED_ON_DISK, 0x00000000, RegistryValueKind.DWord);
                    }
                    else if (fUpdateInstallState)
                    {
                        rkSvr.SetValue(Constants.IS_INSTALLED_ON_DISK, IsInstalledOnDisk ? 0x00000001 : 0x00000000, RegistryValueKind.DWord);
                    }
                }

                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(acmSvrTypeRegKey))
                {
                    object v = rk.GetValue(Constants.INSTALL_PATH);
                    if (v == null && !fUpdateInstallState)
                    {
                        rk.SetValue(Constants.INSTALL_PATH, string.Empty, RegistryValueKind.String);
                    }
                    else if (fUpdateInstallState)
                    {
                        // An empty path is only written when no other host of this type remains,
                        // so uninstalling one host keeps the shared path.
                        if (!string.IsNullOrWhiteSpace(InstallPath) || InstallUtils.isOnlyInstalledPluginDef(this))
                        {
                            rk.SetValue(Constants.INSTALL_PATH, InstallPath, RegistryValueKind.String);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates and updates the settings file
        /// </summary>
        /// <param name="strCalbeviaMIPPluginFolder">MIP Plugin location for the ACM plugins</param>
        /// <returns>True if operation is successful</returns>
        public bool ToFile(string strCalbeviaMIPPluginFolder)
        {
            bool bResult = true;
            
            // Check if we have a valid settings file path
            string strSettingsFile = SettingsFilePath;
            // Null when Type or HostName is empty; the settings file is then never written.
            if (!string.IsNullOrWhiteSpace(strSettingsFile))
            {
                try
                {
                    using (var writer = new StreamWriter(strSettingsFile))
                    {
                        // UseEncryptionAttribute makes the [JsonEncrypt] Password be stored
                        // encrypted.
                        var config = new JsonSerializerSettings() { SerializeComments = true, UseEncryptionAttribute = true };
                        // The file wraps this object as {"Version":"1.0","PluginDefinition":{...}},
                        // the names the MIP plugin's ACMSPluginSettings reads; properties marked
                        // JsonIgnore are left out.
                        var jo = JObject.FromObject(new { Version = "1.0", PluginDefinition = this }, JsonSerializer.Create(config));
                        writer.WriteLine(jo.ToString(Formatting.Indented));
                        writer.Close();
                    }
                }
#pragma warning disable CS0168
                catch (Exception e)
                {
                    bResult = false;
                    IsSuccessfulOperation = false;

                    OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_ErrorWritingSettingsFile, strSettingsFile);
                }
#pragma warning restore CS0168
            }
            else
            {
                bResult = false;
                IsSuccessfulOperation = false;

                // The parameter is used only for this message; the file location comes from
                // SettingsFilePath.
                OperationErrorMessage = string.Format(Resources.PluginDefinition_OperationalError_MIPPluginFolderNotFound,  Path.Combine(strCalbeviaMIPPluginFolder, Name));
            }

            return bResult;
        }

        /// <summary>
        /// Reads the settings file that ToFile saved for a type and host, its password decrypted.
        /// </summary>
        /// <returns>Null when there is no such file or it can't be read.</returns>
        public static PluginDefinition FromFile(string strType, string strHostName)
        {
            string strSettingsFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), $"VideoOS\\ACMServers", strType, strHostName, ConfigFileName);
            try
            {
                if (File.Exists(strSettingsFile))
                {
                    var config = new JsonSerializerSettings() { UseEncryptionAttribute = true };
                    return JObject.Parse(File.ReadAllText(strSettingsFile)).Property("PluginDefinition").Value.ToObject(typeof(PluginDefinition), JsonSerializer.Create(config)) as PluginDefinition;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{nameof(PluginDefinition)}.{nameof(FromFile)}() - Failed to read \"{strSettingsFile}\".");
            }
            return null;
        }
        #endregion public Methods
        #region public ICloneable methods

        /// <summary>
        /// Clones this instance into a new instance of PluginDefinition
        /// </summary>
        /// <returns>New clone instance</returns>
        public PluginDefinition Clone()
        {
            return (this as ICloneable).Clone() as PluginDefinition;
        }

        object ICloneable.Clone()
        {
            var pd = new PluginDefinition();
            pd.HostName = HostName;
            pd.Id = Id;
            // Copies the effective state, so a clone never falls back to the registry unless the
            // source value was itself read from it.
            pd.IsInstalledOnDisk = IsInstalledOnDisk;
            pd.InstallPath = InstallPath;
            pd.Manufacturer = Manufacturer;
            pd.Name = Name;
            pd.Password = Password;
            // Copies the list but shares the plugin objects with the original.
            pd.Plugins = new List<ACMSPluginBase>(Plugins);
            pd.Uri = Uri;
            pd.Username = Username;
            pd.Version = Version;
            pd.PluginVersion = PluginVersion;
            return pd;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Returns ProgramData\VideoOS\ACMServers\{Type}\{HostName}\ACMServerPluginSettings.json,
        /// creating the folder as a side effect of reading the path.
        /// </summary>
        private string GetSettingsFilePath()
        {
            if (string.IsNullOrWhiteSpace(Type))
            {
                Logger.Error($"{nameof(PluginDefinition)}.{nameof(GetSettingsFilePath)}() - Invalid type.");
                return null;
            }

            if (string.IsNullOrWhiteSpace(HostName))
            {
                Logger.Error($"{nameof(PluginDefinition)}.{nameof(GetSettingsFilePath)}() - Invalid host name.");
                return null;
            }

            string settingsFileFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), $"VideoOS\\ACMServers", Type, HostName);
            Directory.CreateDirectory(settingsFileFolder);
            return Path.Combine(settingsFileFolder, ConfigFileName);
        }


        private void RemoveMipPluginTypeFolder(string pluginDir)
        {
            if (string.IsNullOrWhiteSpace(pluginDir) || !Directory.Exists(pluginDir)) //Check if Path doesn't exist
                return;

            // The type folder is shared by all hosts of this type, so it is only removed for the
            // last one.
            if (!InstallUtils.isOnlyInstalledPluginDef(this))
                return;

            ServiceControllerStatus status = InstallUtils.getEventServerStatus();

            // The event service is stopped so the plugin assemblies are not held open while
            // deleting.
            if (ServiceControllerStatus.Stopped != status)
            {
                InstallUtils.stopCalbeviaEventService("PluginDefinition.RemoveMipPluginTypeFolder");
            }

            try
            {
                FileSystem.DeleteDirectory(pluginDir, DeleteDirectoryOption.DeleteAllContents);
            }
            finally
            {
                // Restarted only if it was running before, even when the delete throws; a service
                // already stopping is left stopped.
                if (ServiceControllerStatus.Stopped != status && ServiceControllerStatus.StopPending != status)
                {
                    InstallUtils.startCalbeviaEventService("PluginDefinition.RemoveMipPluginTypeFolder");
                }
            }
        }

        private void RemoveSettingFolder()
        {
            string settingsFile = SettingsFilePath;

            if (string.IsNullOrWhiteSpace(settingsFile))
                return;

            DirectoryInfo d = Directory.GetParent(settingsFile);

            // For the last host the whole Type folder goes; otherwise only this host's folder.
            if (InstallUtils.isOnlyInstalledPluginDef(this))
                settingsFile = Directory.GetParent(d.ToString()).ToString();
            else
                settingsFile = d.ToString();

            if (Directory.Exists(settingsFile))
            {
                FileSystem.DeleteDirectory(settingsFile, DeleteDirectoryOption.DeleteAllContents);
            }
        }

        #endregion Private Methods
    }
}
