namespace Calbevia.DotNet.ServiceHostExample
{
  using System;
  using System.IO;
  using System.Linq;

  using Calbevia.DotNet.WindowsServiceHost;

  /// <summary>
  /// A service exe: discovers the signed service exports in its own folder and hosts them.
  /// </summary>
  /// <remarks>
  /// Run with mono-service (or by the Windows service control manager); -install and -uninstall put the
  /// services into the Windows service control manager or take them out; -sg:&lt;group&gt; and the
  /// installer's /UserAccount=, /Password= and /ServiceStartupMode= arguments go to the host.
  /// </remarks>
  public static class Program
  {
    public static void Main(string[] args)
    {
      string strFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
      WindowsServicesManager oManager = new WindowsServicesManager().DiscoverServiceFactories(c => c, new[] { Tuple.Create(strFolder, false) });

      WindowsServicesHost oHost = new WindowsServicesHost(oManager, new[] { "http://localhost:8080/" }, args.Where(s => s != "-install" && s != "-uninstall").ToArray());
      if (args.Contains("-install"))
      {
        oHost.Install();
      }
      else if (args.Contains("-uninstall"))
      {
        oHost.Uninstall();
      }
      else
      {
        oHost.Run();
      }
    }
  }
}
