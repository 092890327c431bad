/*
 * Holds the reason and session id of a session change. It also provides extension methods that
 * convert between the host's enums and the System.ServiceProcess enums by their integer value.
 */
#pragma warning disable 1591 // xml-documentation

namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.ServiceProcess;

  /// <summary>
  /// A session change notification: why the session changed and which session it was.
  /// </summary>
  public class WindowsServiceHostSessionChangeDescription
  {
    /// <summary>
    /// Immutable: both values are fixed here and exposed through get-only properties.
    /// </summary>
    public WindowsServiceHostSessionChangeDescription(WindowsServiceHostSessionChangeReason reason, int sessionId)
    {
      Reason = reason;
      SessionId = sessionId;
    }

    public WindowsServiceHostSessionChangeReason Reason { get; }

    public int SessionId { get; }
  }

  internal static class WindowsServiceHostSessionChangeReasonExtensions
  {
    /// <summary>
    /// Converts by numeric value, not by name, so each member maps to whichever member shares its
    /// number; Enum.ToObject does not check that the number is defined.
    /// </summary>
    public static SessionChangeReason ToSessionChangeReason(this WindowsServiceHostSessionChangeReason eStatus)
    {
      return (SessionChangeReason)Enum.ToObject(typeof(SessionChangeReason), (int)(eStatus));
    }

    public static WindowsServiceHostSessionChangeReason ToWindowsServiceHostSessionChangeReason(this SessionChangeReason eStatus)
    {
      return (WindowsServiceHostSessionChangeReason)Enum.ToObject(typeof(WindowsServiceHostSessionChangeReason), (int)(eStatus));
    }
  }

  internal static class WindowsServiceHostServiceStartModeExtensions
  {
    /// <summary>
    /// Same numeric mapping, used by the installer to turn a service's start mode into a
    /// ServiceInstaller StartType.
    /// </summary>
    public static ServiceStartMode ToServiceStartMode(this WindowsServiceHostServiceStartMode eMode)
    {
      return (ServiceStartMode)Enum.ToObject(typeof(ServiceStartMode), (int)(eMode));
    }
  }

  internal static class WindowsServiceHostSessionChangeDescriptionExtensions
  {
    /// <summary>
    /// Builds the host's description from a ServiceProcess notification so hosted services never
    /// see System.ServiceProcess types.
    /// </summary>
    public static WindowsServiceHostSessionChangeDescription ToWindowsServiceHostSessionChangeDescription(this SessionChangeDescription self)
    {
      return new WindowsServiceHostSessionChangeDescription(self.Reason.ToWindowsServiceHostSessionChangeReason(), self.SessionId);
    }
  }
}
