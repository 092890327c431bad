namespace Calbevia.DotNet.WindowsServiceHost
{
  /// <summary>
  /// How a Windows service is started; the numbers are those of System.ServiceProcess.ServiceStartMode.
  /// </summary>
  public enum WindowsServiceHostServiceStartMode
  {
    Boot = 0,
    System = 1,
    Automatic = 2,
    Manual = 3,
    Disabled = 4,
  }
}
