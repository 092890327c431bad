namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;

  /// <summary>
  /// Thrown when a <see cref="WindowsServicesManager"/> is asked to discover its service factories a second time.
  /// </summary>
  public class ServiceFactoriesAlreadyDiscoveredException : Exception
  {
    public ServiceFactoriesAlreadyDiscoveredException()
      : base("The service factories have already been discovered.")
    {
    }
  }
}
