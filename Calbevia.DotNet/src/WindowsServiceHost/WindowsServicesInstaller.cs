/*
 * Installs the hosted services with one shared ServiceProcessInstaller and one ServiceInstaller
 * per service. The constructor also records one URL per service. In OnBeforeInstall, the
 * UserAccount, Password and ServiceStartupMode parameters pick the account and start mode. HTTP
 * namespace ACLs are added for every recorded URL. When the group is not "All", a -sg switch is
 * appended to the assembly path. OnAfterUninstall removes the same ACLs.
 */
namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Configuration.Install;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Security.Principal;
  using System.ServiceProcess;
  using System.Text;

  using Calbevia.DotNet.WindowsServiceHost;
  using Calbevia.DotNet.Interop;

  /// <summary>
  /// Installer of the hosted Windows services.
  /// </summary>
  /// <remarks>
  /// The command-line arguments UserAccount, Password and ServiceStartupMode of the installation configure the service account
  /// and the service startup mode.
  /// </remarks>
  [RunInstaller(true)]
  internal class WindowsServicesInstaller : Installer
  {
    /// <summary>
    /// The single account installer shared by all services; the constructor, OnBeforeInstall and
    /// the Password/Username setters all overwrite its account settings.
    /// </summary>
    ServiceProcessInstaller m_svcmilHostProcessInstaller;
    /// <summary>
    /// Every installer created here, the process installer first; StartType picks the
    /// ServiceInstallers out of it.
    /// </summary>
    List<Installer>         m_lstInstallers;

    private String m_eSvcGrp = "All";
    /// <summary>
    /// One URL per service in service order; the same list is used to add ACLs on install and
    /// remove them on uninstall.
    /// </summary>
    private List<String> m_lstServiceUris;
    private IContainer components;

    public WindowsServicesInstaller(IEnumerable<String> astrServiceHostBaseAddresses, IEnumerable<IWindowsServiceHostInfo> aServices, String eSvcGrp)
        : base()
    {
      InitializeComponent();

      m_lstInstallers = new List<Installer>();
      m_lstServiceUris = new List<String>();

      m_eSvcGrp = eSvcGrp;

      // LocalSystem is only the initial account; OnBeforeInstall sets the account again before
      // installation.
      m_svcmilHostProcessInstaller = new ServiceProcessInstaller();
      m_svcmilHostProcessInstaller.Account = ServiceAccount.LocalSystem;
      m_svcmilHostProcessInstaller.Password = null;
      m_svcmilHostProcessInstaller.Username = null;
      m_lstInstallers.Add(m_svcmilHostProcessInstaller);

      foreach (var aSv in aServices)
      {
        ServiceInstaller svcmilDataInstaller = new ServiceInstaller();

        svcmilDataInstaller.ServiceName = aSv.ServiceName;
        svcmilDataInstaller.DisplayName = aSv.ServiceDisplayName;
        svcmilDataInstaller.StartType = aSv.ServiceStart.ToServiceStartMode();
        m_lstInstallers.Add(svcmilDataInstaller);
        // The relative URI is appended to the first base address by plain string concatenation, so
        // any separator has to come from one of the two parts; First throws if there is no base
        // address.
        m_lstServiceUris.Add(WindowsServiceHostHelpers.GetServicesBaseAddresses(astrServiceHostBaseAddresses, true).First() + aSv.ServiceRelativeUri);
      }

      Installers.AddRange(m_lstInstallers.ToArray());
    }

    public static String ExecutingAssemblyFilePath
    {
      get
      {
        Uri pathOfThisAssembly = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
        return Path.GetDirectoryName(pathOfThisAssembly.LocalPath);
      }
    }

    public static String ExecutingAssemblyFileName
    {
      get
      {
        Uri pathOfThisAssembly = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
        return Path.GetFileName(pathOfThisAssembly.LocalPath);
      }
    }

    /// <summary>
    /// Runs before the child installers write anything, so the account, start mode and assembly
    /// path set here are the ones installed.
    /// </summary>
    protected override void OnBeforeInstall(IDictionary savedState)
    {
      base.OnBeforeInstall(savedState);

      String strServiceStartupMode;
      if (Context.Parameters.ContainsKey("UserAccount"))
      {
        Context.LogMessage(String.Format("Service will be setup to use the {0} user account", Context.Parameters["UserAccount"]));
        m_svcmilHostProcessInstaller.Account = ServiceAccount.User;
        m_svcmilHostProcessInstaller.Username = Context.Parameters["UserAccount"];
        // With a user account and a null password, ServiceProcessInstaller asks for the password
        // during installation.
        if (Context.Parameters.ContainsKey("Password"))
        {
          Context.LogMessage("Service will be setup to use the command-line defined passsword");
          m_svcmilHostProcessInstaller.Password = Context.Parameters["Password"];
        }
        else
        {
          Context.LogMessage(String.Format("[Default] Service Installer will prompt for a password for {0}", Context.Parameters["UserAccount"]));
          m_svcmilHostProcessInstaller.Password = null;
        }

        // Grants GENERIC_EXECUTE on every service URL to the SID of the named account.
        foreach (var strUri in m_lstServiceUris)
        {
          HttpApi.AddHttpNamespaceAcl(
              strUri,
              HttpApi.CreateSecurityDescriptorForSecurityIdentifiers(HttpApi.ACCESS_MASK.GENERIC_EXECUTE, HttpApi.GetSecurityIdentifierFromAccountName(Context.Parameters["UserAccount"]))
              );
        }
      }
      else
      {
        Context.LogMessage("[Default] Service will be setup to use the local system account");
        m_svcmilHostProcessInstaller.Account = ServiceAccount.LocalSystem;
        m_svcmilHostProcessInstaller.Password = null;
        m_svcmilHostProcessInstaller.Username = null;
        // Without UserAccount, the ACLs are granted to the NetworkService SID.
        foreach (var strUri in m_lstServiceUris)
        {
          HttpApi.AddHttpNamespaceAcl(
              strUri,
              HttpApi.CreateSecurityDescriptorForSecurityIdentifiers(
                HttpApi.ACCESS_MASK.GENERIC_EXECUTE,
                new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null)
                )
              );
        }
      }

      strServiceStartupMode = "Automatic";
      if (Context.Parameters.ContainsKey("ServiceStartupMode"))
      {
        Context.LogMessage(String.Format("Service startup will be set to {0}", Context.Parameters["ServiceStartupMode"]));
        strServiceStartupMode = Context.Parameters["ServiceStartupMode"];
      }
      else
      {
        Context.LogMessage("[Default] Service startup will be set to Automatic");
      }
      // Applies the chosen mode to every ServiceInstaller, replacing the per-service start modes
      // set in the constructor.
      StartType = strServiceStartupMode;

      // The comparison ignores case, so "all" also leaves the assembly path unchanged.
      if (String.Compare(m_eSvcGrp, "All", true) != 0)
      {
        StringBuilder sb = new StringBuilder(Context.Parameters["AssemblyPath"]);
        // Quotes the path if it is not quoted yet, for example C:\svc\host.exe becomes
        // "C:\svc\host.exe" -sg:Web for group Web.
        if (sb[0] != '"')
        {
          sb.Insert(0, '"');
          sb.Append('"');
        }
        sb.AppendFormat(" -sg:{0}", m_eSvcGrp.ToString());
        // The installed service's command line is built from AssemblyPath, so the process starts
        // with this group switch.
        Context.Parameters["AssemblyPath"] = sb.ToString();
      }
    }

    protected override void OnAfterUninstall(IDictionary savedState)
    {
      base.OnAfterUninstall(savedState);

      foreach (var strUri in m_lstServiceUris)
      {
        HttpApi.RemoveHttpNamespaceAcl(strUri);
      }
    }

    public string Password
    {
      set
      {
        m_svcmilHostProcessInstaller.Password = value;
      }
    }

    public string Username
    {
      set
      {
        m_svcmilHostProcessInstaller.Account = ServiceAccount.User;
        m_svcmilHostProcessInstaller.Username = value;
      }
    }

    public string StartType
    {
      set
      {
        ServiceStartMode mode = ServiceStartMode.Automatic;

        try
        {
          if (!Enum.TryParse(value, out mode))
          {
            mode = ServiceStartMode.Automatic;
          }
        }
        catch
        {
        }

        foreach (var svcInstaller in m_lstInstallers.OfType<ServiceInstaller>())
        {
          svcInstaller.StartType = mode;
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new Container();
    }
  }
}
