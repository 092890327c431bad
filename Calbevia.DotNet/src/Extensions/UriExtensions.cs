using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Calbevia.DotNet.Logging;

namespace Calbevia.DotNet.Extensions
{
	public static class UriExtensions
	{
		private static ILog s_oLogger = LogManager.GetLogger(typeof(UriExtensions));

		internal static ILog Logger { get { return s_oLogger; } }

		/// <summary>
		/// Determine if the Uri represents a loopback or localhost address. If so, translate the Uri to include all local IP addresses. 
		/// Otherwise, return the original Uri as list.
		/// </summary>
		/// <param name="strUri2">Uri to translate into one or more localhost equivalent Uri addresses.</param>
		/// <returns>Collection of one or more localhost equivalent Uris</returns>
		/// <remarks>Note: This will resolve all Uris for HttpListeners since the switch from * to +!</remarks>
		public static IEnumerable<string> GetLocalhostUris(this string strUri2, bool fUseHttpListenerWildcards = false)
		{
			var strUri = strUri2.Contains('*') ? strUri2.Replace("*", "localhost") :
				strUri2.Contains('+') ? strUri2.Replace("+", "localhost") : strUri2;

			var uri = new Uri(strUri);
			// Every input is resolved through DNS, even remote hosts. A failed lookup throws here.
			var fIsLocal = Dns.GetHostAddresses(uri.DnsSafeHost).Any(a => IPAddress.IsLoopback(a));
			var listUris = new List<string>();
			if (uri.DnsSafeHost == "localhost" | fIsLocal)
			{
				if (!fUseHttpListenerWildcards)
				{
					foreach (var ip in NetworkHelpers.GetLocalHostAddresses().Select(a => a.Address))
					{
						var s = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "{0}://{1}:{2}{3}" : "{0}://[{1}]:{2}{3}";
						listUris.Add(String.Format(s, uri.Scheme, ip.ToString(), uri.Port, uri.PathAndQuery));
					}
				}
				else
				{
					var s = "{0}://{1}:{2}{3}";
					listUris.Add(String.Format(s, uri.Scheme, "+", uri.Port, uri.PathAndQuery));
				}
			}
			else
			{
				// A non-local input is returned with its wildcard already replaced, not in its
				// original form.
				listUris.Add(strUri);
			}
			return listUris;
		}

		public static IEnumerable<string> GetLocalhostUris(this IEnumerable<string> uris, bool fUseHttpListenerWildcards = false)
		{
			return uris.SelectMany(u => u.GetLocalhostUris(fUseHttpListenerWildcards));
		}
	}
}
