namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.Collections.Generic;
  using System.Composition;
  using System.Composition.Convention;
  using System.Composition.Hosting;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Security.Cryptography;
  using System.Reflection;

  using Calbevia.DotNet.WindowsServiceHost;
  using Calbevia.DotNet.Logging;
  using Calbevia.DotNet.Composition;

  /// <summary>
  /// Discovers and collects the factories of the services to be hosted as Windows services.
  /// </summary>
  public class WindowsServicesManager
  {
    private static ILog s_oLogger = LogManager.GetLogger(typeof(WindowsServicesManager));
    private List<ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute>> m_manualServiceFactories =
      new List<ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute>>();

    private static ILog Logger
    {
      get
      {
        return s_oLogger;
      }
    }

    public static CompositionHost Container { get; set; }

    public bool IsServiceFactoriesDiscovered { get; private set; } = false;

    private static IEnumerable<Tuple<String, Boolean>> s_astrServiceFactoriesDiscoveryFolders = Enumerable.Empty<Tuple<String, Boolean>>();
    private static IEnumerable<String> s_astrAssemblyDependenciesFolders = Enumerable.Empty<String>();

    /// <summary>
    /// The trusted keys are the embedded ".snk" resources whose names start with the prefix, plus
    /// this assembly's own public key, which is always included.
    /// </summary>
    private static byte[][] GetTrustedServiceKeys(String strEmbeddedKeyResourcesPrefix)
    {
      Assembly assAssociated = Assembly.GetExecutingAssembly();
      return
        !String.IsNullOrEmpty(strEmbeddedKeyResourcesPrefix) ? assAssociated.GetManifestResourceNames().Where(s => s.StartsWith(strEmbeddedKeyResourcesPrefix) &&
          s.EndsWith(".snk")).Select(s => {
            Byte[] abData = null;
            using (MemoryStream strmKeyMemoryStream = new MemoryStream())
            {
              using (var strmKeyManifestResourceStream = assAssociated.GetManifestResourceStream(s))
              {
                strmKeyManifestResourceStream.CopyTo(strmKeyMemoryStream);
                strmKeyMemoryStream.Seek(0, SeekOrigin.Begin);
              }
              abData = strmKeyMemoryStream.ToArray();
            }
            return abData;
            }).Union(new byte[][] { assAssociated.GetName().GetPublicKey() }).ToArray() : Enumerable.Empty<byte[]>().Union(new byte[][] { assAssociated.GetName().GetPublicKey() }).ToArray();
    }

    private static AssemblyResolver s_oAsmResolver = null;

    /// <summary>
    /// Discovers the service factories exported by the trusted assemblies found in the given folders.
    /// </summary>
    /// <returns>the same WindowsServicesManager instance. This method will throw an exception when called more than once.</returns>
    /// <param name="fnRegisterMoreTypes">lets the caller register more types in the container configuration.</param>
    /// <remarks>
    /// The assemblies are scanned in a separate application domain; only assemblies signed with one of the trusted keys
    /// (the embedded .snk resources with the given prefix and the key of this assembly) are processed for exports.
    /// </remarks>
    public WindowsServicesManager DiscoverServiceFactories(System.Func<ContainerConfiguration, ContainerConfiguration> fnRegisterMoreTypes, IEnumerable<Tuple<String, Boolean>> astrLookIntoTheseFoldersForServices,
        IEnumerable<String> astrLookIntoTheseFoldersForAssemblyDependencies = null, String strEmbeddedKeyResourcePrefixForTrustedKeys = null, String strNLogAssemblyScanningConfigurationFile = null)
    {
      // Discovery may run only once per manager; a second call throws
      // ServiceFactoriesAlreadyDiscoveredException.
      if (!this.IsServiceFactoriesDiscovered)
      {
        s_astrServiceFactoriesDiscoveryFolders = astrLookIntoTheseFoldersForServices;
        s_astrAssemblyDependenciesFolders = astrLookIntoTheseFoldersForAssemblyDependencies ?? Enumerable.Empty<String>();

        ConventionBuilder conventions = new ConventionBuilder();

        // Every type deriving from IWindowsServiceHostStartable is exported under that interface,
        // so exports need no attribute of their own.
        conventions.ForTypesDerivedFrom<IWindowsServiceHostStartable>().Export<IWindowsServiceHostStartable>();

        // Scanning runs in a separate application domain, and only assemblies signed with a
        // trusted key are returned, each as a name and a file path.
        List<Tuple<AssemblyName, String>> lstAssemblies = AssemblyScanner.DiscoverStrongExportAssembliesInAnotherAppDomain(
            Assembly.GetCallingAssembly().GetName(), typeof(WindowsServiceHostInfoAttribute),
            // folders that contain exports...
            s_astrServiceFactoriesDiscoveryFolders,
            // folders of the dependencies loaded in the secundary app domain...
            s_astrAssemblyDependenciesFolders,
            "*.dll",
            // the keys of the assemblies that are allowed to be processed for exports...
            GetTrustedServiceKeys(strEmbeddedKeyResourcePrefixForTrustedKeys),
            strNLogAssemblyScanningConfigurationFile);

        // The resolver is kept in a static field so dependencies from the service and dependency
        // folders can still be resolved after discovery.
        s_oAsmResolver = Calbevia.DotNet.Composition.AssemblyResolver.Create(
          s_astrServiceFactoriesDiscoveryFolders.
                Select(t => t.Item1).
                Union(s_astrAssemblyDependenciesFolders).
                ToArray());

        // This runs lazily, so the assemblies are loaded into the current domain only when the
        // container configuration enumerates them.
        IEnumerable<Assembly> serviceAssemblies = lstAssemblies.Select(a => System.Reflection.Assembly.LoadFrom(a.Item2));

        ContainerConfiguration svcHostConfiguration = new ContainerConfiguration();

        svcHostConfiguration = svcHostConfiguration.WithAssemblies(serviceAssemblies, conventions);

        // The caller's callback can add more types, and its returned configuration is the one used
        // to build the container.
        Container = fnRegisterMoreTypes(svcHostConfiguration).CreateContainer();

        // Satisfy the service factory imports of this manager.
        Container.SatisfyImports(this);

        // The flag is set only after the container is built; if an earlier step throws, the
        // manager can be asked to discover again.
        IsServiceFactoriesDiscovered = true;
      }
      else
      {
        throw new ServiceFactoriesAlreadyDiscoveredException();
      }
      return this;
    }

    [ImportMany]
    public IEnumerable<ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute>> DiscoveredServiceFactories { get; set; }

    public IEnumerable<ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute>> ManualServiceFactories
    {
      get
      {
        return m_manualServiceFactories;
      }
    }

    public IEnumerable<ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute>>  ServiceFactories
    {
      get
      {
        // Manual factories come first; before discovery the imported list is null and only manual
        // factories are returned.
        return DiscoveredServiceFactories == null ? m_manualServiceFactories : m_manualServiceFactories.Union(DiscoveredServiceFactories);
      }
    }

    /// <summary>
    /// Adds a service factory programatically, without any discovery: the service is created on the fly from the given start and stop actions.
    /// </summary>
    public WindowsServicesManager AddServiceFactory(String strServiceName, System.Action<string[]> fnStart, System.Action fnStop, System.Func<WindowsServiceHostStartableSkeleton, WindowsServiceHostStartableSkeleton> fnCreateServiceFactory = null)
    {
      return AddServiceFactory(new WindowsServiceHostInfoAttribute(strServiceName), fnStart, fnStop, fnCreateServiceFactory);
    }

    /// <summary>
    /// Adds a service factory programatically, without any discovery: the service is created on the fly from the given start and stop actions.
    /// </summary>
    public WindowsServicesManager AddServiceFactory(WindowsServiceHostInfoAttribute svcInfo, System.Action<string[]> fnStart, System.Action fnStop, System.Func<WindowsServiceHostStartableSkeleton, WindowsServiceHostStartableSkeleton> fnCreateServiceFactory = null)
    {
      // Every call to the factory builds a new skeleton from the start and stop actions; the
      // dispose action it returns does nothing.
      m_manualServiceFactories.Add(new System.Composition.ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute>(() => {

        WindowsServiceHostStartableSkeleton wshss = WindowsServiceHostStartableSkeleton.Create(svcInfo, fnStart, fnStop);

        // The optional callback may wrap or replace the skeleton before it is handed out as the
        // service.
        return Tuple.Create((IWindowsServiceHostStartable)(fnCreateServiceFactory != null ? fnCreateServiceFactory(wshss) : wshss), new System.Action(() =>
        {
        }));
      }, svcInfo));

      return this;
    }

    public WindowsServicesManager()
    {

    }
  }
}
