/*
 * Static helpers for the plugin. Two properties build folder paths: one for the folder holding the
 * executing assembly, and one for a per-machine data folder that holds the logging config file. A
 * factory method builds an ACMServerClient from a plugin definition's address and credentials, and
 * gives the client a lookup from plugin id to plugin.
 */
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.MipPlugin.Settings;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Calbevia.ACMServer.MipPlugin.Helpers
{
    /// <summary>
    /// Contains static utility methods.
    /// </summary>
    public class Utils
    {
        #region Fields

        static ILog Logger = LogManager.GetLogger(typeof(Utils));

        #endregion

        #region Properties

        public static string ExecutingAssemblyPath
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var uri = new Uri(assembly.GetName(false).CodeBase);
                return Path.GetDirectoryName(uri.LocalPath);
            }
        }

        public static string AppLocalPath
        {
            get
            {
                var result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VideoOS.ACMServer.Plugin");

                // Every read creates the folder if it is absent, so callers can write into the
                // returned path without checking first.
                if (!Directory.Exists(result))
                {
                    Directory.CreateDirectory(result);
                }

                return result;
            }
        }

        public static string NLogConfigFileName => @"VideoOS.ACMServer.PluginNLog.xml";
        /// <summary>
        /// Reading this path goes through AppLocalPath, so it also creates the folder.
        /// </summary>
        public static string NLogConfigFilePath => Path.Combine(AppLocalPath, NLogConfigFileName);

        #endregion

        #region Methods

        public static ACMServerClient CreateACMServerClient(PluginDefinition pluginDef, bool useEventing = true)
        {
            // A null definition is logged, then reported as an ArgumentException rather than an
            // ArgumentNullException.
            if (pluginDef == null)
            {
                Logger.Error("Utils.CreateACMServerClient() - Null plugin definition.");
                throw new ArgumentException("Null plugin definition");
            }

            return new ACMServerClient(pluginDef.Uri, pluginDef.Username, pluginDef.Password, useEventing)
            {
                GetPluginFunc = id =>
                {
                    // The lambda captures pluginDef, so each lookup reads the Plugins list as it
                    // is at call time. It returns null when no plugin has the id, and the first
                    // match when several share it.
                    return pluginDef.Plugins.Where(p => p.Id == id).FirstOrDefault();
                }
            };
        }

        #endregion
    }
}
