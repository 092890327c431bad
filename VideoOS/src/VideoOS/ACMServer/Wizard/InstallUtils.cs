using System;
using System.CodeDom;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using Calbevia.DotNet.OS;
using Calbevia.DotNet.ServiceProcess;
using Calbevia.DotNet.XProtect;
using VideoOS.ACMServer.Wizard.ACMServerModel;
using VideoOS.ACMServer.Wizard.ACMServerViewModel;
using VideoOS.Helpers.Plugins;
using Path = System.IO.Path;

namespace VideoOS.ACMServer.Wizard
{
    /// <summary>
    /// Utility static class for Installing ACM Server Plugins. 
    /// </summary>
    public static class InstallUtils
    {
        private static NLog.Logger s_oLogger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Our Logger.
        /// </summary>
        internal static NLog.Logger Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        /// <summary>
        /// The folder of the wizard's assembly; the shipped MIP plugin files lie beside it.
        /// </summary>
        public static string ExecutingAssemblyPath
        {
            get { return Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName(false).CodeBase).LocalPath); }
        }

        private static readonly string EVENT_SERVER_NAME = XProtectInfo.XProtectEventServerServiceName;
        private static readonly string MIPPLUGINS_DIR = XProtectInfo.MIPPluginFolder;

        /// <summary>
        /// Created on first use for EVENT_SERVER_NAME and reused for every later status query.
        /// </summary>
        private static ServiceController m_EventSvcCtrl = null;
        private static ServiceController EventSvcController
        {
            get
            {
                if (null == m_EventSvcCtrl) { m_EventSvcCtrl = new ServiceController(EVENT_SERVER_NAME); }
                return m_EventSvcCtrl;
            }
        }

        /// <summary>
        /// Install a plugin definition.
        /// </summary>
        /// <param name="pluginDef">The plugin definition.</param>
        /// <param name="rootMipPluginDir">The root MIP plugin directory, i.e. where all the MIP plugin folders are installed.</param>
        /// <returns>Returns true on success, false on failure.</returns>
        public static bool installPluginDef(PluginDefinition pluginDef, string rootMipPluginDir)
        {
            if (pluginDef == null /*** PARAMETER VALIDATION ***/)
            {
                Logger.Error("InstallUtils.installPluginDef() - Null plugin definition."); return false;
            }
            if (string.IsNullOrWhiteSpace(rootMipPluginDir) /*** PARAMETER VALIDATION ***/)
            {
                Logger.Error($"InstallUtils.installPluginDef() - Invalid mip plugin dir."); return false;
            }
            if (string.IsNullOrWhiteSpace(pluginDef.HostName) /*** PARAMETER VALIDATION ***/)
            {
                Logger.Error($"InstallUtils.installPluginDef() - Invalid ACM server machine name."); return false;
            }

            // A root folder that still doesn't exist after CreateDirectory ends the install with
            // false.
            if (!Directory.Exists(rootMipPluginDir))
            {
                Directory.CreateDirectory(rootMipPluginDir);
                if (!Directory.Exists(rootMipPluginDir))
                {
                    Logger.Error($"InstallUtils.installPluginDef() - Failed to create root MIP plugin directory \"{rootMipPluginDir}\"."); return false;
                }
            }

            // A type counts as installed if any existing plugin folder path contains the type
            // name, ignoring case. That case returns true without copying anything, so installing
            // the same type again does nothing.
            string[] aInstalledMipPluginDirs = PluginUtils.getInstalledMipPluginDirs(rootMipPluginDir);
            foreach (string sDir in aInstalledMipPluginDirs)
            {
                if (-1 != sDir.IndexOf(pluginDef.Type, StringComparison.CurrentCultureIgnoreCase))
                {
                    Logger.Info($"InstallUtils.installPluginDef() - The ACM Server type \"{pluginDef.Type}\" is already installed. We will not install another of the same type for plugin definition \"{pluginDef.Name}\"");
                    return true;
                }
            }
#region Init new plugin dir.
            // The folder is named after the type, which is the exact name typeIsInstalled looks
            // for under MIPPLUGINS_DIR.
            string targetDirName = pluginDef.Type;
            string targetPluginDir = Path.Combine(rootMipPluginDir, $"{targetDirName}");
            bool hasUniqueMipPluginName = true;
            // The call may clear hasUniqueMipPluginName, and that flag decides whether the rename
            // below runs. An empty name aborts the install.
            string dllName = PluginUtils.getNewMipPluginDllName(aInstalledMipPluginDirs, "VideoOS.ACMServer.MipPlugin", ref hasUniqueMipPluginName);
            if (string.IsNullOrWhiteSpace(dllName)) { return false; }
#endregion
            // The files must be copied before any refactoring, because the steps below edit the
            // copied dll in place. AllDialogs shows the Windows copy progress and prompts, so the
            // user may be asked about existing files.
            FileSystem.CopyDirectory(getMipPluginFilesDir(), targetPluginDir, UIOption.AllDialogs);
#region Refactor for Calbevia Version (VideoOS.ACMServer.MipPlugin.dll)
            // Refactoring looks for the shipped dll name, so the optional rename must stay after
            // both refactors. A server older than 2016 R3 is also older than 2019 R1, so it gets
            // both refactors, in this order.
            string mipPluginDllFilePath = Path.Combine(targetPluginDir, "VideoOS.ACMServer.MipPlugin.dll");

            // Refactor for versions older than 2016R3
            if (Calbevia.DotNet.XProtect.XProtectInfo.xprotectIsLessThan2016R3() && !PluginUtils.refactorMipPluginForLessThan2016R3(mipPluginDllFilePath))
            {
                Logger.Error($"InstallUtils.installPluginDef() - Failed to refactor the mip plugin dll \"{targetPluginDir}\" for less than XProtect 2016 R3."); return false;
            }
            // Refactor for versions older than 2019R1
            if (Calbevia.DotNet.XProtect.XProtectInfo.xprotectIsLessThan2019R1() && !PluginUtils.refactorMipPluginForLessThan2019R1(mipPluginDllFilePath))
            {
                Logger.Error($"InstallUtils.installPluginDef() - Failed to refactor the mip plugin dll \"{targetPluginDir}\" for less than XProtect 2019 R1."); return false;
            }
#endregion
            // The rename runs only when the name from getNewMipPluginDllName was not unique. On
            // failure the copied folder is left in place.
            if (!hasUniqueMipPluginName && !PluginUtils.renameMipPluginDll(targetPluginDir, dllName))
            {
                Logger.Error($"InstallUtils.installPluginDef() - Failed to rename MIP plugin dll in \"{targetPluginDir}\".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Is a ACM Server type already installed?
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool typeIsInstalled(string type)
        {
            if (string.IsNullOrWhiteSpace(type) /*** PARAMTER VALIDATION ***/)
            {
                Logger.Info($"InstallUtils.typeIsInstalled() - The type must not be null or blank."); return false;
            }
            // True only for a folder named exactly after the type, unlike the substring match used
            // in installPluginDef.
            return Directory.Exists(Path.Combine(MIPPLUGINS_DIR, type));
        }

        /// <summary>
        /// Is the ACM server type being removed the last of it's kind?
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>Returns true if there is 1 (or less) ACM Servers of the current type, false otherwise.</returns>
        public static bool isLastPluginOfType(string type)
        {
            // Each host of a type is a subkey under the type key. A missing or unreadable type key
            // gives false. Example: hosts {A} give true, hosts {A, B} give false.
            bool hadError = false;
            using (RegistryKey typeRegKey = getTypeRegKey(nameof(isLastPluginOfType), type, out hadError))
            {
                if (typeRegKey == null || hadError) { return false; }
                return (typeRegKey.GetSubKeyNames().Length <= 1);
            }
        }
        /// <summary>
        /// Is the specified plugin definition of the type equal to the 
        /// one and only that is installed, i.e are there no other 
        /// plugin definitions of the same type?
        /// </summary>
        /// <param name="pluginDef">The plugin definition.</param>
        /// <returns>Returns true if there are no other plugin definitions of
        /// the same type, false otherwise.</returns>
        public static bool isOnlyInstalledPluginDef(PluginDefinition pluginDef)
        {
            // pluginDef itself must not be null.
            if (string.IsNullOrWhiteSpace(pluginDef.Type))
            {
                Logger.Info($"InstallUtils.isOnlyInstalledPluginDef() - The plugin definition had an invalid type."); return false;
            }

            bool hadError = false;
            using (RegistryKey typeRegKey = getTypeRegKey(nameof(isOnlyInstalledPluginDef), pluginDef.Type, out hadError))
            {
                if (typeRegKey == null || hadError) { return false; }
                string[] saHostNames = typeRegKey.GetSubKeyNames();
                if (saHostNames.Length == 0) { return true; } // Shouldn't happen.
                // Every host subkey must equal this definition's host name, ignoring case.
                // Example: HostName "ACM1" with subkeys {"acm1"} gives true, and with {"acm1",
                // "acm2"} gives false.
                foreach (string hostName in saHostNames)
                {
                    if (string.Compare(pluginDef.HostName, hostName, StringComparison.InvariantCultureIgnoreCase) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Gets the MIP plugin files directory that the wizard is currently shipping with, and is able to install.
        /// </summary>
        /// <returns>Returns path directory path.</returns>
        public static string getMipPluginFilesDir()
        {
            // The plugin bitness follows the Event Server service executable, not this wizard's
            // process.
            AssemblyBitness bitness = OsInfo.GetAssemblyBitness(ServiceProcessHelpers.GetServiceAssemblyPath(XProtectInfo.XProtectEventServerServiceName));
            string sDllDir = null;
            if (AssemblyBitness.x86 == bitness) { sDllDir = Path.Combine(ExecutingAssemblyPath, "MIPPlugin_x86"); }
            else if (AssemblyBitness.x64 == bitness) { sDllDir = Path.Combine(ExecutingAssemblyPath, "MIPPlugin_x64"); }
            // Unknown bitness leaves sDllDir null, and Directory.Exists(null) is false, so that
            // case also falls back to the sibling project folder.
            if (!Directory.Exists(sDllDir)) // Allow this wizard to work when it's being run from source code using Visual Studio so that we don't have to have to MIP plugin in sub-folders.
            {
                sDllDir = Path.Combine(ExecutingAssemblyPath, $@"..\VideoOS.ACMServer.MipPlugin");
                sDllDir = Path.GetFullPath(sDllDir);
            }
            return sDllDir;
        }

        /// <summary>
        /// fnName only prefixes the log message. The stop waits up to 5 minutes, and a fixed 3 s
        /// pause follows a successful stop.
        /// </summary>
        public static bool stopCalbeviaEventService(string fnName)
        {
            if (!ACMServerWizardState.ServiceStop(EVENT_SERVER_NAME, TimeSpan.FromMinutes(5)))
            {
                Logger.Error($"{fnName}() - Failed to stop Event Server."); return false;
            }
            Thread.Sleep(3000);
            return true;
        }

        /// <summary>
        /// The start waits up to 2 minutes. fnName only prefixes the log message.
        /// </summary>
        public static bool startCalbeviaEventService(string fnName)
        {
            if (!ACMServerWizardState.ServiceStart(EVENT_SERVER_NAME, TimeSpan.FromMinutes(2)))
            {
                Logger.Error($"{fnName}() - Failed to start Event Server."); return false;
            }
            return true;
        }

        public static ServiceControllerStatus getEventServerStatus()
        {
            // ServiceController caches Status, so Refresh is needed to see changes made by the
            // stop and start calls.
            // A service whose status can't be read (none installed, or no service control on
            // this platform) counts as stopped, so there is nothing to stop or restart.
            try
            {
                EventSvcController.Refresh();
                return EventSvcController.Status;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "InstallUtils.getEventServerStatus() - Failed to get the Event Server status.");
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// The caller owns the returned key and must dispose it. The key is opened read-only.
        /// hadError is true for a blank type or a missing key.
        /// </summary>
        private static RegistryKey getTypeRegKey(string fnName, string type, out bool hadError)
        {
            hadError = false;
            if (string.IsNullOrWhiteSpace(type)/*** PARAMETER VALIDATION ***/)
            {
                Logger.Info($"InstallUtils.getTypeRegKey() - The type must not be null or blank.");
                hadError = true;
                return null;
            }

            string sRegKey = $@"SOFTWARE\VideoOS\VideoOSACMServerMipPlugin\ACMServers\{type}";
            RegistryKey typeRegKey = Registry.LocalMachine.OpenSubKey(sRegKey);
            if (typeRegKey == null)
            {
                Logger.Info($"InstallUtils.{fnName}() - Failed to open registry type key \"{sRegKey}\".");
                hadError = true;
            }
            return typeRegKey;
        }
    }
}
