/*
 * Runs one composition export as a Windows service. The constructor names the service from the
 * factory metadata and creates the export. It copies the export's capability flags onto
 * ServiceBase and hands the export the service host. Each ServiceBase callback converts its
 * System.ServiceProcess argument where there is one and goes through the explicit
 * IWindowsServiceHostStartable members to the export's Value. The metadata properties read the
 * factory's metadata directly. ServiceExportFactory must be assigned before ServiceExport is first
 * read, because that read is what creates the export.
 */
#pragma warning disable 1591 // xml-documentation

namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.ComponentModel;
  using System.Composition;
  using System.ServiceProcess;

  using Calbevia.DotNet.Logging;

  /// <summary>
  /// Windows service that hosts a service export and forwards the Windows service host events to it.
  /// </summary>
  /// <remarks>
  /// The service specific behaviors are taken from the service export in the constructor.
  /// </remarks>
  internal class WindowsServiceHostServiceBase : ServiceBase, IWindowsServiceHostStartable, IWindowsServiceHostInfo
  {
    /// <summary>
    /// Backing field for ServiceExport: null until the first read, after which it holds the one
    /// export this service forwards to.
    /// </summary>
    private System.Composition.Export<IWindowsServiceHostStartable> _service;

    private IContainer components;

    /// <summary>
    /// Creates the Windows service for the given service export factory and service host.
    /// </summary>
    public WindowsServiceHostServiceBase(ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute> serviceExportFactory, IWindowsServiceHost serviceHost)
    {
      // Creates the components container that Dispose releases.
      InitializeComponent();

      ServiceName = serviceExportFactory.Metadata.ServiceName;

      // Has to come before the flag copies below, because their first read of ServiceExport
      // creates the export from this factory.
      ServiceExportFactory = serviceExportFactory;

      // At creation time, we will take the configuration properties of the task
      // export.
      this.AutoLog = ServiceExport.Value.AutoLog;
      // Each flag is read from the export's own Value, so the capabilities ServiceBase reports to
      // Windows are whatever that service declares.
      this.CanHandlePowerEvent = ServiceExport.Value.CanHandlePowerEvent;
      this.CanHandleSessionChangeEvent = ServiceExport.Value.CanHandleSessionChangeEvent;
      this.CanPauseAndContinue = ServiceExport.Value.CanPauseAndContinue;
      this.CanShutdown = ServiceExport.Value.CanShutdown;
      this.CanStop = ServiceExport.Value.CanStop;

      ((IWindowsServiceHostStartable)this).ServiceHost = serviceHost;
    }

    /// <summary>
    /// Set once in the constructor; it supplies both the metadata and the lazily created export.
    /// </summary>
    protected System.Composition.ExportFactory<IWindowsServiceHostStartable, WindowsServiceHostInfoAttribute> ServiceExportFactory { get; private set; }

    #region METADATA

    public String ServiceVersion
    {
      get
      {
        return this.ServiceExportFactory.Metadata.ServiceVersion;
      }
    }

    public String[] ServiceGroups
    {
      get
      {
        return this.ServiceExportFactory.Metadata.ServiceGroups;
      }
    }

    /// <summary>
    /// Provides the display name of the Service.
    /// </summary>
    public String ServiceDisplayName
    {
      get
      {
        return this.ServiceExportFactory.Metadata.ServiceDisplayName;
      }
    }

    public WindowsServiceHostServiceStartMode ServiceStart
    {
      get
      {
        return this.ServiceExportFactory.Metadata.ServiceStart;
      }
    }

    public String ServiceRelativeUri
    {
      get
      {
        return this.ServiceExportFactory.Metadata.ServiceRelativeUri;
      }
    }
    #endregion

    #region INTERFACE IMPLEMENTATIONS
    /// <summary>
    /// Creates the export on first access and returns the same one afterwards, so every forwarded
    /// event and the ServiceHost assignment reach a single service instance.
    /// </summary>
    protected System.Composition.Export<IWindowsServiceHostStartable> ServiceExport
    {
      get
      {
        if (this._service == null)
        {
          this._service = this.ServiceExportFactory.CreateExport();
        }

        return _service;
      }
    }

    /// <summary>
    /// Forwards to the export, so the host assigned in the constructor is stored on the hosted
    /// service, not on this wrapper.
    /// </summary>
    IWindowsServiceHost IWindowsServiceHostStartable.ServiceHost
    {
      get
      {
        return this.ServiceExport.Value.ServiceHost;
      }
      set
      {
        this.ServiceExport.Value.ServiceHost = value;
      }
    }

    /// <summary>
    /// None of these get-only auto properties is assigned in this class, so each reads false; the
    /// flags actually applied come from the export in the constructor.
    /// </summary>
    bool IWindowsServiceHostStartable.AutoLog { get; }

    bool IWindowsServiceHostStartable.CanHandlePowerEvent { get; }

    bool IWindowsServiceHostStartable.CanHandleSessionChangeEvent { get; }

    bool IWindowsServiceHostStartable.CanPauseAndContinue { get; }

    bool IWindowsServiceHostStartable.CanShutdown { get; }

    bool IWindowsServiceHostStartable.CanStop { get; }

    /// <summary>
    /// Each explicit member below passes its call and arguments unchanged to the export's Value,
    /// creating the export first if needed.
    /// </summary>
    void IWindowsServiceHostStartable.OnStart(params string[] baseAddresses)
    {
      this.ServiceExport.Value.OnStart(baseAddresses);
    }

    void IWindowsServiceHostStartable.OnStop()
    {
      this.ServiceExport.Value.OnStop();
    }

    void IWindowsServiceHostStartable.OnContinue()
    {
      this.ServiceExport.Value.OnContinue();
    }

    void IWindowsServiceHostStartable.OnCustomCommand(int command)
    {
      this.ServiceExport.Value.OnCustomCommand(command);
    }

    void IWindowsServiceHostStartable.OnPause()
    {
      this.ServiceExport.Value.OnPause();
    }

    bool IWindowsServiceHostStartable.OnPowerEvent(WindowsServiceHostPowerBroadcastStatus powerStatus)
    {
      return this.ServiceExport.Value.OnPowerEvent(powerStatus);
    }

    void IWindowsServiceHostStartable.OnSessionChange(WindowsServiceHostSessionChangeDescription changeDescription)
    {
      this.ServiceExport.Value.OnSessionChange(changeDescription);
    }

    void IWindowsServiceHostStartable.OnShutdown()
    {
      this.ServiceExport.Value.OnShutdown();
    }
    #endregion

    #region WINDOWS SERVICE HOST APIS

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnStart(String[] args)
    {
      ((IWindowsServiceHostStartable)this).OnStart(Array.Empty<String>());
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnStop()
    {
      ((IWindowsServiceHostStartable)this).OnStop();
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnContinue()
    {
      ((IWindowsServiceHostStartable)this).OnContinue();
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnCustomCommand(int command)
    {
      ((IWindowsServiceHostStartable)this).OnCustomCommand(command);
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnPause()
    {
      ((IWindowsServiceHostStartable)this).OnPause();
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override Boolean OnPowerEvent(System.ServiceProcess.PowerBroadcastStatus status)
    {
      // Converts the ServiceProcess status to the host's own enum and returns the export's answer
      // to Windows unchanged.
      return ((IWindowsServiceHostStartable)this).OnPowerEvent(status.ToWindowsServiceHostPowerBroadcastStatus());
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription changeDescription)
    {
      ((IWindowsServiceHostStartable)this).OnSessionChange(changeDescription.ToWindowsServiceHostSessionChangeDescription());
    }

    /// <summary>
    /// Windows service host API.
    /// </summary>
    protected override void OnShutdown()
    {
      ((IWindowsServiceHostStartable)this).OnShutdown();
    }

    #endregion

    #region COMPONENT

    /// <summary>
    /// Releases the components container made by InitializeComponent before ServiceBase's own
    /// disposal.
    /// </summary>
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

    #endregion

    /// <summary>
    /// Returns ServiceBase.ServiceName, which the constructor set from the factory metadata.
    /// </summary>
    string IWindowsServiceHostInfo.ServiceName
    {
      get
      {
        return this.ServiceName;
      }
    }
  }
}
