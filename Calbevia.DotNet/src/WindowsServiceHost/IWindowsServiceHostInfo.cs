namespace Calbevia.DotNet.WindowsServiceHost
{
  /// <summary>
  /// What the installer needs to know about a hosted Windows service.
  /// </summary>
  public interface IWindowsServiceHostInfo
  {
    /// <summary>
    /// The Windows service name.
    /// </summary>
    string ServiceName { get; }

    /// <summary>
    /// The name the Windows service is displayed with.
    /// </summary>
    string ServiceDisplayName { get; }

    /// <summary>
    /// How the Windows service is started.
    /// </summary>
    WindowsServiceHostServiceStartMode ServiceStart { get; }

    /// <summary>
    /// The service's URI relative to the host's base address.
    /// </summary>
    string ServiceRelativeUri { get; }
  }
}
