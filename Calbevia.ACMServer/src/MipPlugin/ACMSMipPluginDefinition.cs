/*
 * Exposes the ACMServer plugin definition to the VideoOS access-control host and builds one
 * ACMSMipPlugin per entry in ACMSPluginSettings.Definition.Plugins. Setup is lazy: every public
 * getter calls EnsureIsInitialized. Close clears the list and resets the flag, so the next access
 * rebuilds fresh plugins, each fetching its metadata again. Logging is lazy too: the Logger
 * property writes a default NLog file if none exists and loads it, once a definition is available.
 */
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.MipPlugin.Settings;
using NLog;
using NLog.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin
{
    public class ACMSMipPluginDefinition : ACPluginDefinition
    {
        /// <summary>
        /// The same list instance is handed out by ACPlugins, so Close empties what callers hold.
        /// </summary>
        private List<ACPlugin> _accessControlPlugins = new List<ACPlugin>();
 
        private bool m_fIsInitialized = false;
        /// <summary>
        /// If an ACMSMipPlugin constructor throws, the flag is not set, so the next getter retries
        /// the whole build.
        /// </summary>
        private void EnsureIsInitialized()
        {
            if (!m_fIsInitialized)
            {
                Logger.Info($"ACMServerMipPlugin Logging Started!");

                // When the definition or its plugin list is null, the flag is still set. The list
                // then stays empty until Close resets the flag.
                if(ACMSPluginSettings.Definition != null && ACMSPluginSettings.Definition.Plugins != null)
                {
                    // Plugins built by an earlier read that then failed are dropped, not added twice.
                    _accessControlPlugins.Clear();
                    // ToArray iterates a snapshot of the definition's plugin list.
                    foreach (var plg in ACMSPluginSettings.Definition.Plugins.ToArray())
                    {
                        _accessControlPlugins.Add(new ACMSMipPlugin(plg.Id));
                    }
                }
                else
                {
                    Logger.Info("ACMServerMipPlugin Definition is null!! Definition={0}", ACMSPluginSettings.Definition != null);  
                    if(ACMSPluginSettings.Definition != null)
                        Logger.Info("ACMServerMipPlugin Definition is null!! Plugins={0}", ACMSPluginSettings.Definition.Plugins != null);
                }

                m_fIsInitialized = true;
            }
        }


        /// <summary>
        /// Created at type load, before any config exists. The Logger property below loads the
        /// config before handing it out.
        /// </summary>
        private static Logger s_oLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Every access tries to initialize logging, so the first use after a definition appears
        /// loads the file config.
        /// </summary>
        internal static Logger Logger
        {
            get
            {
                InitializeLogging();
                return s_oLogger;
            }
        }

        internal static bool IsLoggingInitialized { get; private set; } = false;

        internal static void InitializeLogging()
        { 
            // The log folder is named by the definition's id; without a definition NLog stays unconfigured.
            if (!IsLoggingInitialized && ACMSPluginSettings.Definition != null)
            {
                //Default utf 8 no bom
                if (!File.Exists(ACMSPluginSettings.NLogConfigFilePath))
                {
                    // An existing config file is left as it is. Only a missing file gets this
                    // default, whose log paths embed the definition id.
                    using (var fs = File.CreateText(ACMSPluginSettings.NLogConfigFilePath))
                    {
                        // The NLog rules send logMIPSDK at Info and above to the MIPSDK file. The
                        // second final rule, which has no target, stops lower logMIPSDK levels
                        // from reaching the main log. All other loggers log Info and above to the
                        // main file.
                        fs.Write(@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd""
      xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
      autoReload=""true"">

    <targets async=""true"">

        <!-- Main Log File -->
        <target name             = ""mainlog""
                xsi:type         = ""File""
                layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
                archiveEvery     = ""Day""
                archiveNumbering = ""Rolling""
                archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ACMServerPlugin/" + ACMSPluginSettings.Definition.Id.ToString() + @"/logs/ACMServerPlugin-${machinename}-${processname}-{####}.log""
                fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ACMServerPlugin/" + ACMSPluginSettings.Definition.Id.ToString() + @"/logs/ACMServerPlugin-${machinename}-${processname}.log""
                keepFileOpen     = ""false""
                enableFileDelete = ""true""
                maxArchiveFiles  = ""9""
                createDirs       = ""true""
                archiveAboveSize = ""1000000""
        />

        <!-- MIPSDK boundary log file -->
        <target name             = ""mipsdklog""
                xsi:type         = ""File""
                layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
                archiveEvery     = ""Day""
                archiveNumbering = ""Rolling""
                archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ACMServerPlugin/" + ACMSPluginSettings.Definition.Id.ToString() + @"/logs/MIPSDK-${machinename}-{####}.log""
                fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ACMServerPlugin/" + ACMSPluginSettings.Definition.Id.ToString() + @"/logs/MIPSDK-${machinename}.log""
                keepFileOpen     = ""false""
                enableFileDelete = ""true""
                maxArchiveFiles  = ""9""
                createDirs       = ""true""
                archiveAboveSize = ""1000000""
        />

    </targets>
    <rules>
        <logger name=""logMIPSDK"" minlevel=""Info"" writeTo=""mipsdklog"" final=""true"" />
        <logger name=""logMIPSDK"" minlevel=""Trace"" final=""true"" />
        <logger name=""*"" minlevel=""Info"" writeTo=""mainlog"" />
    </rules>
</nlog>");
                        fs.Flush();
                        fs.Close();
                    }
                }

                // autoReload in the config makes NLog pick up later edits to this file.
                LogManager.Configuration = new XmlLoggingConfiguration(ACMSPluginSettings.NLogConfigFilePath);

                IsLoggingInitialized = true;
            }
        }

        public override Guid Id
        {
            get
            {
                EnsureIsInitialized();
                // The host sees the id produced by GetOldPluginDefId, not the definition's own id.
                return ACMSPluginSettings.GetOldPluginDefId(AcmSvrId);
            }
        }

        public Guid AcmSvrId
        {
            get
            {
                EnsureIsInitialized();
                // Requires a loaded definition: a null Definition throws here, as it does in Name,
                // Manufacturer and VersionString.
                return ACMSPluginSettings.Definition.Id;
            }
        }

        public override string Name
        {
            get
            {
                EnsureIsInitialized();
                return ACMSPluginSettings.Definition.Name;
            }
        }

        public override string Manufacturer
        {
            get
            {
                EnsureIsInitialized();
                return ACMSPluginSettings.Definition.Manufacturer;
            }
        }

        public override string VersionString
        {
            get
            {
                EnsureIsInitialized();
                return ACMSPluginSettings.Definition.Version.ToString();
            }
        }

        public override List<ACPlugin> ACPlugins
        {
            get
            {
                EnsureIsInitialized();
                return _accessControlPlugins;
            }
        }

        /// <summary>
        /// Intentionally empty: the plugin list is built on first property access instead.
        /// </summary>
        public override void Init()
        {
        }

        public override void Close()
        {
            // clear plugin collection
            _accessControlPlugins.Clear();

            // Resetting the flag makes the next getter rebuild the plugins.
            m_fIsInitialized = false;
        }
    }
}
