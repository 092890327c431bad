using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System.Reflection;

namespace Calbevia.DotNet.Composition
{
    /// <summary>
    /// This class was designed to be serialized to an appdomain.
    /// Construct into an appdomain, DiscoveryFolders will be serialized over and the assembly resolver will be able to discover assemblies in that folder.
    /// This allows service dependencies to be discovered and resolved.
    /// </summary>
    /// <example>
    /// Example of using CreateInstanceAndUnwrap (second example) to construct this class.
    /// string strAppDomain = "myAppDomain";
    /// string[] astrResolvePaths = { "foo", "bar", "looo" };
    /// AppDomain adAppDomain = AppDomain.CreateDomain(strAppDomain);
    /// object o = adAppDomain.CreateInstanceAndUnwrap(this.ToType.Assembly.FullName, typeof(AssemblyResolver).ToString(), false, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { astrResolvePaths }, CultureInfo.CurrentCulture, null);
    /// </example>
    public class AssemblyResolver : MarshalByRefObject
    {
        /// <summary>
        /// Static, so each app domain that loads this type gets its own logger configured by that
        /// domain's NLog setup.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(AssemblyResolver));

        /// <summary>
        /// Holds the resolver made by Create; instances built directly through the constructor are
        /// not stored here.
        /// </summary>
        public static AssemblyResolver Instance { get; set; }

        public IEnumerable<string> DiscoveryFolders { get; set; } = Enumerable.Empty<string>();

        /// <summary>
        /// Construct the service assembly resolver.
        /// </summary>
        /// <param name="astrResolveFolders">Array of locations to find assembly dependencies.  Example { Path.GetDirectoryName(typeof(IHost).Assembly.Location) }</param>
        public AssemblyResolver(string[] astrResolveFolders)
        {
            this.DiscoveryFolders = astrResolveFolders;
            // The handler is added on every construction and never removed, so constructing twice
            // in one domain makes two handlers run for each failed load.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveServiceDependencies);
        }

        public static AssemblyResolver Create(string[] astrResolverFolders)
        {
            // Reuses the existing resolver so only one handler stays attached; a second call just
            // swaps the folder list.
            if (AssemblyResolver.Instance == null) {
                AssemblyResolver.Instance = new AssemblyResolver(astrResolverFolders);
            } else {
                AssemblyResolver.Instance.DiscoveryFolders = astrResolverFolders;
            }
            return AssemblyResolver.Instance;
        }

        /// <summary>
        /// This function is attached to the AssemblyResolve event of the current AppDomain and looks for assembly dependencies
        /// among the already loaded assemblies and in the discovery folders and their subdirectories.
        /// </summary>
        /// <param name="sender">Who raised this event?</param>
        /// <param name="args">Arguments containing the assembly name that has not yet been loaded.</param>
        /// <returns>The resolved assembly, or null if none was found.</returns>
        private Assembly ResolveServiceDependencies(object sender, ResolveEventArgs args)
        {
            Logger.Debug("Assembly Resolver: Looking for {0}...", args.Name);

            // Parsed up front so version and full name can be compared; a malformed name throws
            // here and the event raises no result.
            AssemblyName reqAssemblyName = new AssemblyName(args.Name);

            Assembly assembly = null;
            string strNameToFind = new AssemblyName(args.Name).Name;
            // Satellite resource loads are expected to fail often when no localized build exists,
            // so they are answered with null at once instead of scanning the disk.
            if (strNameToFind.Contains(".resources"))
            {
                Logger.Debug("Assembly Resolver: Ignoring resource dll {0}", args.Name);
                return assembly;
            }
            foreach (Assembly alreadyLoadedAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName an = alreadyLoadedAssembly.GetName();
                // Only major and minor must agree, so a loaded 2.3.x satisfies a request for
                // 2.3.y, whatever the build or revision.
                if (string.Compare(an.Name, strNameToFind, true) == 0 && CheckVersionMatch(an.Version, reqAssemblyName.Version))
                {
                    // Full names differ when build, revision, culture or key differ; the loaded
                    // one is still returned, only a warning is written.
                    if (string.Compare(an.FullName, reqAssemblyName.FullName) != 0) {
                        string strWarn = string.Format("Assembly Resolver - Assembly with different version already loaded. Expected: {0}, Found: {1} ", reqAssemblyName.FullName, an.FullName);
                        Logger.Warn(strWarn);
                        Console.WriteLine("WARN: {0}", strWarn);
                    }
                    return alreadyLoadedAssembly;
                }
            }

            // Duplicate folders are removed first, and duplicate files after, because nested
            // discovery folders can yield the same file twice.
            var discoveredAssemblies = this.DiscoveryFolders
                .Distinct()
                .Where(s => Directory.Exists(s))
                .SelectMany(s => Directory.GetFiles(s, strNameToFind + ".???", SearchOption.AllDirectories))
                .Distinct()
                .Select(file =>
                {
                    AssemblyName asmName = null;
                    try
                    {
                        asmName = AssemblyName.GetAssemblyName(file);
                    }
                    catch (ArgumentException)
                    {
                        Logger.Warn("Assembly Resolver: Invalid assembly, skipping: {0}", file);
                    }
                    catch (BadImageFormatException)
                    {
                        Logger.Warn("Assembly Resolver: Bad image format assembly, skipping: {0}", file);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Assembly Resolver: Unknown error getting assembly name for: {file}", ex);
                    }
                    // Files whose name cannot be read keep a null AssemblyName and are dropped by
                    // the next filter rather than aborting the search.
                    return new { File = file, AssemblyName = asmName };
                })
                .Where(i => i != null && i.AssemblyName != null)
                .OrderByDescending(i => i.AssemblyName.Version); // Always get the latest version built

            foreach (var fileAssemblyName in discoveredAssemblies)
            {
                var endpointAssemblyName = fileAssemblyName.AssemblyName;
                var strFilePath = fileAssemblyName.File;
                if (string.Compare(endpointAssemblyName.Name, strNameToFind, true) == 0)
                {
                    if (CheckVersionMatch(endpointAssemblyName.Version, reqAssemblyName.Version))
                    {
                        if (string.Compare(endpointAssemblyName.FullName, reqAssemblyName.FullName) != 0) {
                            string strWarn = string.Format("Assembly Resolver - Assembly with different version will be loaded. Expected: {0}, Found: {1} ", reqAssemblyName.FullName, endpointAssemblyName.FullName);
                            Logger.Warn(strWarn);
                            Console.WriteLine("WARN: {0}", strWarn);
                        }
                        // LoadFrom is used so dependencies of the loaded file are also probed from
                        // its own folder.
                        assembly = Assembly.LoadFrom(strFilePath);
                        break;
                    } else
                        Logger.Info("Assembly Resolver: {0} '{1}' version is not compatible with searched version '{2}', skipping.", strFilePath, endpointAssemblyName.Version, reqAssemblyName.Version);
                }
            }

            // Returning null lets the runtime raise its usual load failure after this is logged.
            if (null == assembly)
            {
                string strError = string.Format("Assembly Resolver: Cannot find {0}", args.Name);
                Logger.Error(strError);
                Console.WriteLine("ERROR: {0}", strError);
            }
            return assembly;
        }

        private static bool CheckVersionMatch(Version fileVersion, Version seachedVersion)
        {
            // Either version being null counts as no match, so names without a version are never
            // accepted.
            return fileVersion != null && seachedVersion != null && fileVersion.Major == seachedVersion.Major && fileVersion.Minor == seachedVersion.Minor;
        }
    }
}
