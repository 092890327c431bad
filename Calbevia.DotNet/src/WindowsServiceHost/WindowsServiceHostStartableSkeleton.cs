namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;

  /// <summary>
  /// A hostable service made of a start and a stop action, for services added without discovery;
  /// an exported service may derive from it and give its own actions.
  /// </summary>
  public class WindowsServiceHostStartableSkeleton : IWindowsServiceHostStartable
  {
    private readonly Action<string[]> m_fnStart;
    private readonly Action m_fnStop;

    protected WindowsServiceHostStartableSkeleton(Action<string[]> fnStart, Action fnStop)
    {
      m_fnStart = fnStart;
      m_fnStop = fnStop;
    }

    /// <summary>
    /// Creates the service; its name and the rest of its metadata stay with the factory that
    /// carries <paramref name="svcInfo"/>.
    /// </summary>
    public static WindowsServiceHostStartableSkeleton Create(WindowsServiceHostInfoAttribute svcInfo, Action<string[]> fnStart, Action fnStop)
    {
      return new WindowsServiceHostStartableSkeleton(fnStart, fnStop);
    }

    public IWindowsServiceHost ServiceHost { get; set; }

    public bool AutoLog { get; }

    public bool CanHandlePowerEvent { get; }

    public bool CanHandleSessionChangeEvent { get; }

    public bool CanPauseAndContinue { get; }

    public bool CanShutdown { get; }

    public bool CanStop { get; } = true;

    public void OnStart(params string[] baseAddresses)
    {
      m_fnStart?.Invoke(baseAddresses);
    }

    public void OnStop()
    {
      m_fnStop?.Invoke();
    }

    public void OnContinue()
    {
    }

    public void OnCustomCommand(int command)
    {
    }

    public void OnPause()
    {
    }

    public bool OnPowerEvent(WindowsServiceHostPowerBroadcastStatus powerStatus)
    {
      return true;
    }

    public void OnSessionChange(WindowsServiceHostSessionChangeDescription changeDescription)
    {
    }

    public void OnShutdown()
    {
    }
  }
}
