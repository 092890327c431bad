using System;
using System.IO;

namespace VideoOS.Helpers.Plugins
{
    /// <summary>
    /// Helpers shared by the ACM Server Wizard and the MIP plugin for naming, finding and versioning the installed MIP plugin.
    /// </summary>
    public static class PluginUtils
    {
        #region Plugin type

        /// <summary>
        /// The plugin type of a plugin definition name: the name with every character that is not a letter, a digit, '-', '_' or '.'
        /// left out, so that it can name the MIPPlugins\&lt;Type&gt; and ACMServers\&lt;Type&gt; folders. Null for a blank name.
        /// </summary>
        public static string GetPluginType(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var sb = new System.Text.StringBuilder();
            foreach (char c in name.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                {
                    sb.Append(c);
                }
            }

            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// The plugin type of the installed MIP plugin whose dll sits in assemblyDir: the name of that folder (MIPPlugins\&lt;Type&gt;\),
        /// which the wizard created from GetPluginType. Null for a blank directory.
        /// </summary>
        public static string GetPluginTypeForMipPlugin(string assemblyDir)
        {
            if (string.IsNullOrWhiteSpace(assemblyDir))
            {
                return null;
            }

            string strType = Path.GetFileName(assemblyDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            return string.IsNullOrWhiteSpace(strType) ? null : strType;
        }

        #endregion

        #region MIP plugin dll

        /// <summary>
        /// The file name every MIP plugin dll starts with; a renamed copy adds a number to it.
        /// </summary>
        private const string MIP_PLUGIN_DLL_BASE_NAME = "VideoOS.ACMServer.MipPlugin";

        /// <summary>
        /// The MIP plugin dll in dir (VideoOS.ACMServer.MipPlugin.dll, or a renamed copy of it). Null when there is none.
        /// </summary>
        public static string getMipPluginDllFile(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                return null;
            }

            string strDefault = Path.Combine(dir, MIP_PLUGIN_DLL_BASE_NAME + ".dll");
            if (File.Exists(strDefault))
            {
                return strDefault;
            }

            foreach (string strFile in Directory.GetFiles(dir, MIP_PLUGIN_DLL_BASE_NAME + "*.dll"))
            {
                return strFile;
            }
            return null;
        }

        /// <summary>
        /// The assembly version of a dll, e.g. "1.0.0.0".
        /// </summary>
        /// <returns>False when the file is no readable assembly.</returns>
        public static bool getAssemblyVersion(string dllFile, out string version)
        {
            version = null;
            try
            {
                version = System.Reflection.AssemblyName.GetAssemblyName(dllFile).Version.ToString();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The folders under rootMipPluginDir that hold a MIP plugin dll. Empty when there are none.
        /// </summary>
        public static string[] getInstalledMipPluginDirs(string rootMipPluginDir)
        {
            if (string.IsNullOrWhiteSpace(rootMipPluginDir) || !Directory.Exists(rootMipPluginDir))
            {
                return new string[0];
            }

            return Array.FindAll(Directory.GetDirectories(rootMipPluginDir), d => getMipPluginDllFile(d) != null);
        }

        /// <summary>
        /// A dll file name for a new MIP plugin copy that no installed copy uses: baseName.dll when it is free, otherwise
        /// baseName2.dll, baseName3.dll, ... and hasUniqueName is set false, telling the caller to rename the copied dll.
        /// </summary>
        public static string getNewMipPluginDllName(string[] installedMipPluginDirs, string baseName, ref bool hasUniqueName)
        {
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return null;
            }

            var usedNames = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string strDir in installedMipPluginDirs ?? new string[0])
            {
                string strDll = getMipPluginDllFile(strDir);
                if (strDll != null)
                {
                    usedNames.Add(Path.GetFileName(strDll));
                }
            }

            string strName = baseName + ".dll";
            for (int n = 2; usedNames.Contains(strName); n++)
            {
                strName = baseName + n + ".dll";
                hasUniqueName = false;
            }
            return strName;
        }

        /// <summary>
        /// Renames the MIP plugin dll in pluginDir to newDllName.
        /// </summary>
        /// <returns>False when there is no dll to rename or the name is taken.</returns>
        public static bool renameMipPluginDll(string pluginDir, string newDllName)
        {
            string strDll = getMipPluginDllFile(pluginDir);
            if (strDll == null || string.IsNullOrWhiteSpace(newDllName))
            {
                return false;
            }

            string strNewDll = Path.Combine(pluginDir, newDllName);
            if (string.Equals(strDll, strNewDll, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                File.Move(strDll, strNewDll);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prepares the copied MIP plugin dll for a VMS older than 2016 R3. The dll needs no change for it; this checks that
        /// it is there as a readable assembly.
        /// </summary>
        public static bool refactorMipPluginForLessThan2016R3(string mipPluginDllFile)
        {
            string strVersion;
            return getAssemblyVersion(mipPluginDllFile, out strVersion);
        }

        /// <summary>
        /// Prepares the copied MIP plugin dll for a VMS older than 2019 R1. The dll needs no change for it; this checks that
        /// it is there as a readable assembly.
        /// </summary>
        public static bool refactorMipPluginForLessThan2019R1(string mipPluginDllFile)
        {
            string strVersion;
            return getAssemblyVersion(mipPluginDllFile, out strVersion);
        }

        #endregion

        #region Versions

        /// <summary>
        /// Compares two versions such as "1.2" and "1.2.0.1"; missing parts count as 0. result is -1 when version1 is the
        /// lower, 0 when they are equal, 1 when version1 is the higher.
        /// </summary>
        /// <returns>False when either is no version.</returns>
        public static bool compareVersions(string version1, string version2, out int result)
        {
            result = 0;
            Version v1, v2;
            if (!Version.TryParse(version1, out v1) || !Version.TryParse(version2, out v2))
            {
                return false;
            }

            result = Math.Sign(Normalize(v1).CompareTo(Normalize(v2)));
            return true;
        }

        private static Version Normalize(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        #endregion
    }
}
