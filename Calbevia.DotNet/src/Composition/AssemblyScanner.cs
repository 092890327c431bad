using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using Calbevia.DotNet.Logging.LogProviders;

namespace Calbevia.DotNet.Composition
{
    /// <summary>
    /// Use to scan an app domain for discoverable service assemblies.
    /// </summary>
    public class AssemblyScanner : MarshalByRefObject
    {
        private static ILog Logger = LogManager.GetLogger(typeof(AssemblyScanner));

        /// <summary>
        /// Runs a method in another app domain
        /// </summary>
        /// <typeparam name="TClassToRunInAppDomain">Class to run within the other app domain</typeparam>
        /// <typeparam name="TResult">Return type</typeparam>
        /// <param name="strAppDomainName"></param>
        /// <param name="fnDoSomething">Method to place in the other app domain</param>
        /// <param name="astrResolvePaths"></param>
        /// <param name="asmsToLoad"></param>
        /// <returns></returns>
        private static TResult RunMethodInAnotherAppDomain<TClassToRunInAppDomain, TResult>(string strAppDomainName, Func<TClassToRunInAppDomain, TResult> fnDoSomething, IEnumerable<string> astrResolvePaths, params AssemblyName[] asmsToLoad) where TClassToRunInAppDomain : class
        {
            // Left null if CreateDomain throws; the finally block then has nothing to unload.
            AppDomain addDiscoveryDomain = null;
            TResult result = default(TResult);
            try
            {
                addDiscoveryDomain = AppDomain.CreateDomain(strAppDomainName);

                // Preloading the attribute's assembly and NLog ensures the new domain can resolve
                // them before any scanning code runs.
                foreach (var asm in asmsToLoad)
                {
                    addDiscoveryDomain.Load(asm);
                }

                var thisAssembly = typeof(TClassToRunInAppDomain).Assembly.FullName;

                var asmScanner = addDiscoveryDomain.CreateInstanceAndUnwrap(thisAssembly, typeof(TClassToRunInAppDomain).ToString()) as TClassToRunInAppDomain;

                // The resolver is only constructed in the target domain; its constructor hooks
                // that domain's AssemblyResolve, so the returned proxy does not need to be kept.
                if (astrResolvePaths.Count() > 0)
                {
                    addDiscoveryDomain.CreateInstanceAndUnwrap(thisAssembly, typeof(AssemblyResolver).ToString(), false, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { astrResolvePaths.ToArray() }, System.Globalization.CultureInfo.CurrentCulture, null);
                }

                // The call crosses the domain boundary through the proxy, so the result must be
                // serializable to come back.
                result = fnDoSomething(asmScanner);
            }
            finally
            {
                // Unloading drops every assembly loaded while scanning, so inspected files are not
                // held open by the host domain.
                if (null != addDiscoveryDomain)
                {
                    AppDomain.Unload(addDiscoveryDomain);
                }
            }

            return result;
        }

        /// <summary>
        /// Scans for assemblies in the giving locations containing meta data publically exposing VideoOS service to construct.
        /// </summary>
        /// <remarks>
        ///     <para>
        ///         This method will create an seperate app domain to do the scanning and logging.
        ///         The NLog logging system will make lock files on those assemblies and try to unlock those lock files when its domain is destroyed.
        ///         Look for logging in the logs subfolder of the NLog configuration file's folder, in AssemblyScanner-[MACHINENAME].log.
        ///     </para>
        /// </remarks>
        /// <param name="asmHostingExe">Assembly name of the hosting exe with the ProcessorArchitecture that you are expecting.</param>
        /// <param name="attributeToLookFor">Type of the attribute to look for discovery</param>
        /// <param name="astrLookIntoTheseFoldersForExportAssemblies">Paths to look in and if to dig deep into child folders.</param>
        /// <param name="astrLookIntoTheseFoldersForAssemblyDependencies"></param>
        /// <param name="searchPattern"></param>
        /// <param name="trustedKeys"></param>
        /// <param name="strNLogConfigFilePath"></param>
        /// <returns>A list of Tuple AssemblyNames export meta data assembly and file paths.  It expects that the meta data assembly is also the assembly implementing it.</returns>
        public static List<Tuple<AssemblyName, string>> DiscoverStrongExportAssembliesInAnotherAppDomain(AssemblyName asmHostingExe, Type attributeToLookFor, IEnumerable<Tuple<string, bool>> astrLookIntoTheseFoldersForExportAssemblies, IEnumerable<string> astrLookIntoTheseFoldersForAssemblyDependencies, string searchPattern, byte[][] trustedKeys, string strNLogConfigFilePath = null)
        {
            // The attribute is passed as names rather than a Type so that only strings and an
            // AssemblyName cross into the other domain.
            var tupleMetadataAttrib = new Tuple<AssemblyName, string>(attributeToLookFor.Assembly.GetName(false), attributeToLookFor.AssemblyQualifiedName);

            return RunMethodInAnotherAppDomain<AssemblyScanner, List<Tuple<AssemblyName, string>>>("ScanAssemblies", (asmScanner) =>
            {
                return asmScanner.ScanForStrongExportAssemblies(asmHostingExe, tupleMetadataAttrib, astrLookIntoTheseFoldersForExportAssemblies, searchPattern, trustedKeys, strNLogConfigFilePath);
            }, astrLookIntoTheseFoldersForExportAssemblies.Select(t => t.Item1).Union(astrLookIntoTheseFoldersForAssemblyDependencies), tupleMetadataAttrib.Item1, new AssemblyName("NLog"));
        }

        private static void InitializeAppDomainLogging(string strNLogConfigFilePath)
        {
            //Check to see if the log configuration exists, if not create it in the standard location.
            if (!string.IsNullOrEmpty(strNLogConfigFilePath)) { 
                if (!File.Exists(strNLogConfigFilePath))
                {
                    using (StreamWriter sw = File.CreateText(strNLogConfigFilePath))
                    {
                        // Under the common application data root the written paths rebuild from
                        // NLog's specialfolder; a folder outside that root is written whole.
                        string commonDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        string configFolder = Path.GetDirectoryName(strNLogConfigFilePath);
                        string logConfigFolder = (configFolder.StartsWith(commonDataFolder, StringComparison.OrdinalIgnoreCase) ? "${specialfolder:folder=CommonApplicationData}" + configFolder.Substring(commonDataFolder.Length) : configFolder).Replace('\\', '/');
                        sw.Write(
                            @"<?xml version=""1.0"" encoding=""utf-8"" ?>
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
                archiveFileName  = """ + logConfigFolder + @"/logs/AssemblyScanner-${machinename}-{####}.log""
                fileName         = """ + logConfigFolder + @"/logs/AssemblyScanner-${machinename}.log""
                keepFileOpen     = ""false""
                enableFileDelete = ""true""
                maxArchiveFiles  = ""9""
                createDirs       = ""true""
                archiveAboveSize = ""1000000""
        />
    </targets>
    <rules>
        <!-- The minlevel property is the logging level, possible values: Trace, Debug, Info, Warn, Error, Fatal, Off -->
        <logger name=""*"" minlevel=""Info"" writeTo=""mainlog"" />
    </rules>
    </nlog>");
                        sw.Flush();
                        sw.Close();
                    }
                }
                // Runs only when a path was given; with null or empty the domain keeps whatever
                // NLog configuration it already had.
                NLogLogManager.SetConfiguration(strNLogConfigFilePath);
            }
        }

        /// <summary>
        /// Scans for assemblies in the giving locations containing meta data publically exposing VideoOS service to construct.
        /// </summary>
        /// <param name="asmHostingExe">Assembly name of the hosting exe with the ProcessorArchitecture that you are expecting.</param>
        /// <param name="tupleMetadataAttrib">Assembly name and assembly qualified type name of the attribute to look for discovery</param>
        /// <param name="aoPathAndRecurse">Paths to look in and if to dig deep into child folders.</param>
        /// <returns>A list of Tuple AssemblyNames export meta data assembly and file paths.  It expects that the meta data assembly is also the assembly implementing it.</returns>
        public List<Tuple<AssemblyName, string>> ScanForStrongExportAssemblies(AssemblyName asmHostingExe, Tuple<AssemblyName, string> tupleMetadataAttrib, IEnumerable<Tuple<string, bool>> aoPathAndRecurse, string searchPattern, byte[][] trustedKeys, string strNLogConfigFilePath=null)
        {
            InitializeAppDomainLogging(strNLogConfigFilePath);

            List<Tuple<AssemblyName, string>> aoExportable = new List<Tuple<AssemblyName, string>>();
            // Resolves inside this domain, relying on the preloaded attribute assembly; if the
            // name cannot be resolved the type is null.
            Type typeMetadataAttrib = Type.GetType(tupleMetadataAttrib.Item2);

            int iRun = 0;
            foreach (var tup in aoPathAndRecurse)
            {
                string strPath = tup.Item1;
                var astrFiles = Directory.GetFiles(strPath, searchPattern, tup.Item2 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                // Only the first folder line carries the prefix; later lines are padded so the log
                // reads as one aligned block.
                string format = iRun++ == 0 ? "VideoOS Host Service Discovery: Using {0} search pattern '{1}', discovered {2} files in {3}" : "                                  Using {0} search pattern '{1}', discovered {2} files in {3}";
                Logger.Debug(format, tup.Item2 ? "Recursive" : "TopDirectory", searchPattern, astrFiles.Length, strPath);
                foreach (var strFile in astrFiles)
                {
                    AssemblyName asmName = null;
                    try {
                        asmName = AssemblyName.GetAssemblyName(strFile);
                    }
                    catch (ArgumentException) {
                        Logger.Debug("VideoOS Host Service Discovery: Invalid assembly, skipping: {0}", strFile);
                    }
                    catch (BadImageFormatException) {
                        Logger.Debug("VideoOS Host Service Discovery: Bad image format assembly, skipping: {0}", strFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"VideoOS Host Service Discovery: Unknown error getting assembly name for: {strFile}", ex);
                    }
                    try
                    {
                        if (asmName != null)
                        {
                            // Accepts a match with the host's architecture or architecture-neutral
                            // code; anything else could not load in the host process.
                            if (asmName.ProcessorArchitecture != asmHostingExe.ProcessorArchitecture && asmName.ProcessorArchitecture != ProcessorArchitecture.MSIL)
                            {
                                Logger.Info("VideoOS Host Service Discovery: Assembly processor architecture mismatch Got:{0} Expected:{1} or MSIL, skipping: {2}", asmName.ProcessorArchitecture.ToString(), asmHostingExe.ProcessorArchitecture.ToString(), strFile);
                                continue;
                            }

                            // Unsigned assemblies skip this block silently and are never added.
                            if (asmName.GetPublicKey() != null)
                            {
                                var isTrusted = false;
                                foreach (var key in trustedKeys)
                                {
                                    // Compares the full public key bytes, not the token, against
                                    // each trusted key; an empty trusted list trusts nothing.
                                    if (asmName.GetPublicKey().SequenceEqual(key))
                                    {
                                        isTrusted = true;
                                        break;
                                    }
                                }

                                if (isTrusted)
                                {
                                    // Loading and reading every type is needed to find the
                                    // attribute; a type-load failure lands in the catch below and
                                    // skips the file.
                                    if (Assembly.LoadFrom(strFile).GetTypes().SelectMany(t => t.GetCustomAttributes(typeMetadataAttrib)).ToList().Count > 0)
                                    {
                                        Logger.Debug("VideoOS Host Service Discovery: Public key match and export attribute found, adding: {0}", strFile);
                                        // The file path is kept beside the name so the host can
                                        // load the same file later.
                                        aoExportable.Add(new Tuple<AssemblyName, string>(asmName, strFile));
                                    }
                                    else
                                    {
                                        Logger.Debug("VideoOS Host Service Discovery: Public key match and export attribute not found, skipping: {0}", strFile);
                                    }
                                }
                                else
                                {
                                    Logger.Debug("VideoOS Host Service Discovery: Wrong public key, skipping: {0}", strFile);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("VideoOS Host Service Discovery: Unknown error comparing assembly public key for: " + strFile, ex);
                    }
                }
            }
            return aoExportable;
        }

    }
}
