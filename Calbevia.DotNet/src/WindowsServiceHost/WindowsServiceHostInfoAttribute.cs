namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.ComponentModel;
  using System.Composition;

  /// <summary>
  /// Exports a class as a hostable Windows service and carries its metadata; it is also the
  /// metadata view of the service export factories and the marker the assembly scanner looks for.
  /// </summary>
  [MetadataAttribute]
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  public class WindowsServiceHostInfoAttribute : ExportAttribute
  {
    /// <summary>
    /// Used by the composition to build the metadata view.
    /// </summary>
    public WindowsServiceHostInfoAttribute()
      : base(typeof(IWindowsServiceHostStartable))
    {
    }

    public WindowsServiceHostInfoAttribute(string serviceName)
      : this()
    {
      ServiceName = serviceName;
    }

    [DefaultValue(null)]
    public string ServiceName { get; set; }

    [DefaultValue(null)]
    public string ServiceVersion { get; set; }

    [DefaultValue(null)]
    public string[] ServiceGroups { get; set; }

    [DefaultValue(null)]
    public string ServiceDisplayName { get; set; }

    [DefaultValue(WindowsServiceHostServiceStartMode.Automatic)]
    public WindowsServiceHostServiceStartMode ServiceStart { get; set; } = WindowsServiceHostServiceStartMode.Automatic;

    [DefaultValue(null)]
    public string ServiceRelativeUri { get; set; }
  }
}
