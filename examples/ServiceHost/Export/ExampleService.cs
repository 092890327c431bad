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
  public class ExampleService : IWindowsServiceHostStartable
  {
    public IWindowsServiceHost ServiceHost { get; set; }

    public bool AutoLog { get; }

    public bool CanHandlePowerEvent { get; }

    public bool CanHandleSessionChangeEvent { get; }

    public bool CanPauseAndContinue { get; }

    public bool CanShutdown { get; }

    public bool CanStop { get; } = true;

    public void OnStart(params string[] baseAddresses)
    {
      WriteLine("OnStart: started, hosted by " + ServiceHost?.GetType().Name);
    }

    public void OnStop()
    {
      WriteLine("OnStop: stopped");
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

    private void WriteLine(string strText)
    {
      string strLine = String.Format("{0:yyyy-MM-dd HH:mm:ss} CalbeviaExampleService {1}", DateTime.Now, strText);
      Console.WriteLine(strLine);
      File.AppendAllText(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "ServiceHostExample.log"), strLine + Environment.NewLine);
    }
  }
}
