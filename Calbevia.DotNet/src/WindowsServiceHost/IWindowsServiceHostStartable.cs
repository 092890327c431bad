namespace Calbevia.DotNet.WindowsServiceHost
{
  /// <summary>
  /// A service that can be hosted as a Windows service; the host forwards the Windows service
  /// events to it.
  /// </summary>
  public interface IWindowsServiceHostStartable
  {
    /// <summary>
    /// The host the service runs in.
    /// </summary>
    IWindowsServiceHost ServiceHost { get; set; }

    bool AutoLog { get; }

    bool CanHandlePowerEvent { get; }

    bool CanHandleSessionChangeEvent { get; }

    bool CanPauseAndContinue { get; }

    bool CanShutdown { get; }

    bool CanStop { get; }

    /// <summary>
    /// Starts the service on the given base addresses.
    /// </summary>
    void OnStart(params string[] baseAddresses);

    void OnStop();

    void OnContinue();

    void OnCustomCommand(int command);

    void OnPause();

    bool OnPowerEvent(WindowsServiceHostPowerBroadcastStatus powerStatus);

    void OnSessionChange(WindowsServiceHostSessionChangeDescription changeDescription);

    void OnShutdown();
  }
}
