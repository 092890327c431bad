namespace Calbevia.DotNet.WindowsServiceHost
{
  /// <summary>
  /// The host of a service started as a Windows service; a hosted service gets it through
  /// <see cref="IWindowsServiceHostStartable.ServiceHost"/>.
  /// </summary>
  public interface IWindowsServiceHost
  {
  }
}
