namespace Calbevia.DotNet.ServiceHostExample
{
  using System;
  using System.IO;

  using Calbevia.DotNet.WindowsServiceHost;

  /// <summary>
  /// The example's service: writes a line when it starts and when it stops, to the console and to
  /// ServiceHostExample.log beside this assembly.
  /// </summary>
  [WindowsServiceHostInfo("CalbeviaExampleService", ServiceDisplayName = "Calbevia example service", ServiceGroups = new[] { "Example" })]
  public class ExampleService : WindowsServiceHostStartableSkeleton
  {
    public ExampleService()
      : base(astrBaseAddresses => WriteLine("OnStart: started"), () => WriteLine("OnStop: stopped"))
    {
    }

    private static void WriteLine(string strText)
    {
      string strLine = String.Format("{0:yyyy-MM-dd HH:mm:ss} CalbeviaExampleService {1}", DateTime.Now, strText);
      Console.WriteLine(strLine);
      File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(ExampleService).Assembly.Location), "ServiceHostExample.log"), strLine + Environment.NewLine);
    }
  }
}
