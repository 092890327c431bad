#pragma warning disable 1591 // xml-documentation

namespace Calbevia.DotNet.WindowsServiceHost
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Linq;
  using System.Net;

  using System.ServiceModel;

  using Calbevia.DotNet.Logging;

  /// <summary>
  /// Helpers for setting up services makes it easier to concentrate on service implementation.
  /// </summary>
  public class WindowsServiceHostServiceHelpers
  {
    /// <summary>
    /// Utility that will compose a set of specialited URIs for a set of base URIs, generally used to compose URIs for each hosted service
    /// of a process that hosts more than one service.
    /// </summary>
    public static Uri[] ComposeServiceUriAddressesFromCommonBaseAddresses(IEnumerable<String> astrCommonBaseAddresses, String strUriServiceSpecifixSuffix)
    {
      // Every composed address must be an absolute URI, otherwise the Uri constructor throws.
      return ComposeServiceAddressesFromCommonBaseAddresses(astrCommonBaseAddresses, strUriServiceSpecifixSuffix).Select(s => new Uri(s)).ToArray();
    }
    /// <summary>
    /// Utility that will compose a set of specialited URIs for a set of base URIs, generally used to compose URIs for each hosted service
    /// of a process that hosts more than one service.
    /// </summary>
    public static String[] ComposeServiceAddressesFromCommonBaseAddresses(IEnumerable<String> astrCommonBaseAddresses, String strUriServiceSpecifixSuffix)
    {
      // Only scheme, host and port of each base address are kept; any path in it is replaced by
      // the suffix.
      return astrCommonBaseAddresses.Select(s => new Uri(s)).Select(u => {
        IPAddress ipAddr = IPAddress.None;
        Boolean bParsed = IPAddress.TryParse(u.DnsSafeHost, out ipAddr);
        return String.Format(
          (bParsed ? (ipAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) : false ) ? "{0}://[{1}]:{2}/{3}" : "{0}://{1}:{2}/{3}",
          u.Scheme, bParsed ? ipAddr.ToString() : u.DnsSafeHost, u.Port, strUriServiceSpecifixSuffix);
      }).ToArray();
    }

    public static String[] ComposeODataServiceAddressesFromCommonBaseAddresses(IEnumerable<String> astrCommonBaseAddresses, String strUriServiceSpecifixSuffix)
    {
      return astrCommonBaseAddresses.Select(u => u.EndsWith("/") ? u + strUriServiceSpecifixSuffix : u + "/" + strUriServiceSpecifixSuffix).ToArray();
    }

    /// <summary>
    /// Service utility to start and publish ServiceHost based services.
    /// </summary>
    public static void ServiceHostStartAndPrintEndpoints(ServiceHost svcHost, ILog log, String strServiceDisplayName)
    {
      // The host is opened first so that the endpoint list printed below is the one in effect.
      svcHost.Open();
      String strInfo = String.Format("{0} listening at:", strServiceDisplayName);
      Console.WriteLine(strInfo);
      log.Info(strInfo);
      foreach (var se in svcHost.Description.Endpoints)
      {
        strInfo = String.Format("- {0}", se.Address.Uri);
        Console.WriteLine(strInfo);
        log.Info(strInfo);
        // Announcement endpoints are listed only under endpoints whose address contains
        // "discovery", compared without case.
        if (strInfo.IndexOf("discovery", StringComparison.InvariantCultureIgnoreCase) != -1)
        {
          var sdb = svcHost.Description.Behaviors[typeof(System.ServiceModel.Discovery.ServiceDiscoveryBehavior)] as System.ServiceModel.Discovery.ServiceDiscoveryBehavior;
          if (sdb != null)
          {
            for (int i = 0; i < sdb.AnnouncementEndpoints.Count; ++i)
            {
              // The first announcement endpoint carries the label; the rest are indented to line
              // up under it.
              if (i == 0)
              {
                strInfo = String.Format("  Announcement endpoints: {0}", sdb.AnnouncementEndpoints[i]);
              }
              else
              {
                strInfo = String.Format("                          {0}", sdb.AnnouncementEndpoints[i]);
              }
              Console.WriteLine(strInfo);
              log.Info(strInfo);
            }
            if (sdb.AnnouncementEndpoints.Count == 0)
            {
              strInfo = String.Format("  WARNING: No Announcement endpoints defined. (Using localhost)");
              Console.WriteLine(strInfo);
              log.Info(strInfo);
            }
          }
        }
      }
      Console.WriteLine();
    }
  }
}
