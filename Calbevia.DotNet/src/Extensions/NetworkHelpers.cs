/*
 * Maps endpoints to network interfaces and lists the machine's usable unicast addresses.
 * Interfaces are captured once, when the type initializes, and keyed by Id.
 * GetBestNetworkInterface uses that snapshot, while GetLocalHostAddresses queries the interfaces
 * again on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Calbevia.DotNet.Extensions
{
	public class NetworkHelpers
	{
		private static readonly Dictionary<string, NetworkInterface> m_networkInterfaces;

		static NetworkHelpers()
		{
			// An interface that appears after this runs is not in the dictionary, so looking it up
			// throws KeyNotFoundException.
			m_networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(o => o.Id);
		}

		public static NetworkInterface GetBestNetworkInterface(IPEndPoint address)
		{
			uint uInterfaceIndex;
			var iResult = IPHelperInvoke.GetBestInterfaceEx(SockAddr.FromIPEndPoint(address).Addr, out uInterfaceIndex);
			if (iResult != 0)
			{
				throw new InvalidOperationException(String.Format("Error while calling GetBestInterface(). Error={0}", iResult));
			}

			// The adapter name found for the interface index is used as the dictionary key, so it
			// has to equal NetworkInterface.Id.
			var info = AdapterInfo.IndexedIpAdapterInfos[uInterfaceIndex];

			return m_networkInterfaces[info.AdapterName];
		}

		public static bool IsIPv4AddressApipa(IPAddress addr)
		{
			var bIsApipa = false;
			if (addr.AddressFamily == AddressFamily.InterNetwork)
			{
				bIsApipa = addr.ToString().StartsWith("169.254", StringComparison.InvariantCultureIgnoreCase);
			}

			return bIsApipa;
		}

		public static IEnumerable<UnicastIPAddressInformation> GetNicAddresses(NetworkInterface nic)
		{
			// && binds tighter than ||, so an address passes either as non-APIPA IPv4 or as IPv6
			// that is not link-local, multicast or Teredo. Loopback addresses are removed
			// afterwards.
			return nic.GetIPProperties().UnicastAddresses
							.Where(a =>
								a.Address.AddressFamily == AddressFamily.InterNetwork && !NetworkHelpers.IsIPv4AddressApipa(a.Address) ||
								(
									a.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
									!a.Address.IsIPv6LinkLocal &&
									!a.Address.IsIPv6Multicast &&
									!a.Address.IsIPv6Teredo
								)
							).Where(a => !IPAddress.IsLoopback(a.Address));
		}

		public static IEnumerable<UnicastIPAddressInformation> GetLocalHostAddresses()
		{
			var addresses = Enumerable.Empty<UnicastIPAddressInformation>();

			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				var addrsNic = GetNicAddresses(nic);
				// The comparer matches on the address alone, so an address present on two
				// interfaces is returned once.
				addresses = addresses.Union(addrsNic,
					LinqEqualityComparer<UnicastIPAddressInformation>.From(
						(x, y) => x.Address.Equals(y.Address),
						u => u.Address.GetHashCode()));
			}

			return addresses;
		}
	}
}
