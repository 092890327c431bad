namespace Calbevia.DotNet.WindowsServiceHost
{
  /// <summary>
  /// A power status notification; the numbers are those of System.ServiceProcess.PowerBroadcastStatus.
  /// </summary>
  public enum WindowsServiceHostPowerBroadcastStatus
  {
    QuerySuspend = 0,
    QuerySuspendFailed = 2,
    Suspend = 4,
    ResumeCritical = 6,
    ResumeSuspend = 7,
    BatteryLow = 9,
    PowerStatusChange = 10,
    OemEvent = 11,
    ResumeAutomatic = 18,
  }
}
