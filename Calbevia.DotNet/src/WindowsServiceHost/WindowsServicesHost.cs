namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Configuration.Install;
  using System.Linq;
  using System.Reflection;
  using System.ServiceProcess;

  using Calbevia.DotNet.Logging;

  /// <summary>
  /// Hosts the service factories of a <see cref="WindowsServicesManager"/> as Windows services: runs them
  /// through <see cref="ServiceBase.Run(ServiceBase[])"/>, or installs and uninstalls them.
  /// </summary>
  /// <remarks>
  /// The process arguments select the services: <c>-sg:&lt;group&gt;</c> keeps the services whose
  /// <see cref="WindowsServiceHostInfoAttribute.ServiceGroups"/> hold the group (the installer writes this
  /// switch into the command line of the installed services). The other arguments go to the installer,
  /// e.g. <c>/UserAccount=&lt;account&gt; /Password=&lt;password&gt; /ServiceStartupMode=Manual</c>.
  /// </remarks>
  public class WindowsServicesHost : IWindowsServiceHost
  {
    private const String SERVICE_GROUP_SWITCH = "-sg:";
    private const String ALL_SERVICE_GROUPS = "All";

    private static ILog s_oLogger = LogManager.GetLogger(typeof(WindowsServicesHost));

    private readonly WindowsServicesManager m_oServicesManager;
    private readonly IEnumerable<String> m_astrBaseAddresses;
    private readonly String[] m_astrInstallerArguments;

    /// <summary>
    /// The service group hosted by this process, "All" when no <c>-sg:</c> switch was given.
    /// </summary>
    private readonly String m_strServiceGroup;

    private static ILog Logger
    {
      get
      {
        return s_oLogger;
      }
    }

    /// <summary>
    /// Creates the host of the given manager's service factories.
    /// </summary>
    /// <param name="oServicesManager">The manager holding the discovered and manual service factories.</param>
    /// <param name="astrBaseAddresses">The base addresses of the services, reserved by the installer.</param>
    /// <param name="astrArguments">The process arguments: <c>-sg:&lt;group&gt;</c> and the installer's arguments.</param>
    public WindowsServicesHost(WindowsServicesManager oServicesManager, IEnumerable<String> astrBaseAddresses, params String[] astrArguments)
    {
      m_oServicesManager = oServicesManager;
      m_astrBaseAddresses = astrBaseAddresses;

      String strGroupSwitch = astrArguments.LastOrDefault(s => s.StartsWith(SERVICE_GROUP_SWITCH, StringComparison.OrdinalIgnoreCase));
      m_strServiceGroup = strGroupSwitch != null ? strGroupSwitch.Substring(SERVICE_GROUP_SWITCH.Length) : ALL_SERVICE_GROUPS;
      m_astrInstallerArguments = astrArguments.Where(s => s != strGroupSwitch).ToArray();
    }

    /// <summary>
    /// Creates one Windows service per service factory of the hosted group, named after the factory's metadata.
    /// </summary>
    public ServiceBase[] CreateServices()
    {
      return m_oServicesManager.ServiceFactories
        .Where(f => String.Compare(m_strServiceGroup, ALL_SERVICE_GROUPS, true) == 0 ||
          (f.Metadata.ServiceGroups != null && f.Metadata.ServiceGroups.Contains(m_strServiceGroup, StringComparer.OrdinalIgnoreCase)))
        .Select(f => (ServiceBase)new WindowsServiceHostServiceBase(f, this))
        .ToArray();
    }

    /// <summary>
    /// Runs the services until the service control manager stops them.
    /// </summary>
    public void Run()
    {
      ServiceBase[] aServices = CreateServices();
      Logger.Info("Running {0} service(s) of group {1}: {2}", aServices.Length, m_strServiceGroup, String.Join(", ", aServices.Select(s => s.ServiceName)));
      ServiceBase.Run(aServices);
    }

    /// <summary>
    /// Installs the services into the service control manager.
    /// </summary>
    public void Install()
    {
      RunInstaller(oInstaller => oInstaller.Install(new Hashtable()));
    }

    /// <summary>
    /// Uninstalls the services from the service control manager.
    /// </summary>
    public void Uninstall()
    {
      RunInstaller(oInstaller => oInstaller.Uninstall(null));
    }

    private void RunInstaller(Action<Installer> fnRun)
    {
      using (TransactedInstaller oInstaller = new TransactedInstaller())
      {
        oInstaller.Installers.Add(new WindowsServicesInstaller(m_astrBaseAddresses, CreateServices().Cast<IWindowsServiceHostInfo>(), m_strServiceGroup));
        // The installed services start this executable; the installer adds the -sg switch to it.
        String strAssemblyPath = String.Format("/AssemblyPath={0}", Assembly.GetEntryAssembly().Location);
        oInstaller.Context = new InstallContext(null, m_astrInstallerArguments.Concat(new[] { strAssemblyPath }).ToArray());
        fnRun(oInstaller);
      }
    }
  }
}
