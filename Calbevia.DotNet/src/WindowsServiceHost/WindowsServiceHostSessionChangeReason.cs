namespace Calbevia.DotNet.WindowsServiceHost
{
  /// <summary>
  /// Why a session changed; the numbers are those of System.ServiceProcess.SessionChangeReason.
  /// </summary>
  public enum WindowsServiceHostSessionChangeReason
  {
    ConsoleConnect = 1,
    ConsoleDisconnect = 2,
    RemoteConnect = 3,
    RemoteDisconnect = 4,
    SessionLogon = 5,
    SessionLogoff = 6,
    SessionLock = 7,
    SessionUnlock = 8,
    SessionRemoteControl = 9,
  }
}
