using Calbevia.DotNet.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace Calbevia.DotNet.WindowsServiceHost
{    
    /// <summary>
    /// Helpers for choosing the addresses a service host listens on.
    /// </summary>
    public class WindowsServiceHostHelpers
    {
        private static Logging.ILog s_oLogger = Logging.LogManager.GetLogger(typeof(WindowsServiceHostHelpers));

        internal static Logging.ILog Logger { get { return s_oLogger; } }

        /// <summary>
        /// Gets the base address necessary to start the specified service.
        /// </summary>
        /// <param name="astrBaseAddresses">The base addresses that at least one of is required to start the specified service.</param>
        /// <param name="fUseHttpListenerSyntax">Indicates use of a syntax required by <see cref="HttpListener"/> (currently not supported - pass null or false).</param>
        public static string[] GetServicesBaseAddresses(IEnumerable<string> astrBaseAddresses, bool fUseHttpListenerSyntax = false)
        {
            List<string> lstrConfiguredBaseAddresses = new List<string>();
            foreach (var schemeUrls in astrBaseAddresses.GetLocalhostUris(fUseHttpListenerSyntax).ToList().Select(u => new { Scheme = u.Split(':')[0], Url = u }).GroupBy(u => u.Scheme, u => u.Url))
            {
                lstrConfiguredBaseAddresses.Add(schemeUrls.First().ToString());
            }
            return lstrConfiguredBaseAddresses.ToArray();
        }
    }

    /// <summary>
    /// An internal utilty for converging with Windows.
    /// </summary>
    internal static class WindowsServiceHostPowerBroadcastStatusExtensions
    {
        /// <summary>
        /// Converts a <see cref="WindowsServiceHostPowerBroadcastStatus"/> to a <see cref="PowerBroadcastStatus"/>.
        /// </summary>
        /// <param name="eStatus">The <see cref="WindowsServiceHostPowerBroadcastStatus"/> to convert.</param>
        /// <returns>The corresponding <see cref="PowerBroadcastStatus"/> in Windows.</returns>
        public static PowerBroadcastStatus ToPowerBroadcastStatus(this WindowsServiceHostPowerBroadcastStatus eStatus)
        {
            // Maps by numeric value only. A value with no member of the same number in the target
            // enum passes through as an undefined enum value; nothing is thrown.
            return (PowerBroadcastStatus)(Enum.ToObject(typeof(PowerBroadcastStatus), (int)eStatus));
        }

        /// <summary>
        /// Converts a <see cref="PowerBroadcastStatus"/> to a <see cref="WindowsServiceHostPowerBroadcastStatus"/>.
        /// </summary>
        /// <param name="eStatus">The <see cref="PowerBroadcastStatus"/> to convert.</param>
        /// <returns>The corresponding <see cref="WindowsServiceHostPowerBroadcastStatus"/>.</returns>
        public static WindowsServiceHostPowerBroadcastStatus ToWindowsServiceHostPowerBroadcastStatus(this PowerBroadcastStatus eStatus)
        {
            // The same numeric mapping in the other direction, so the two enums must keep matching
            // numbers for a round trip to hold.
            return (WindowsServiceHostPowerBroadcastStatus)(Enum.ToObject(typeof(WindowsServiceHostPowerBroadcastStatus), (int)eStatus));
        }
    }
}
