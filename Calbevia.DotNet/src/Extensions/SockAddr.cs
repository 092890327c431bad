using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// A socket address in the Windows sockaddr_in / sockaddr_in6 layout, as the IP helper and HTTP server APIs take it.
	/// </summary>
	public class SockAddr
	{
		private const ushort AF_INET = 2;
		private const ushort AF_INET6 = 23;
		private const int SOCKADDR_IN_SIZE = 16;
		private const int SOCKADDR_IN6_SIZE = 28;

		private SockAddr(byte[] addr)
		{
			Addr = addr;
		}

		/// <summary>
		/// The sockaddr bytes.
		/// </summary>
		public byte[] Addr { get; }

		public static SockAddr FromIPEndPoint(IPEndPoint endPoint)
		{
			var abAddress = endPoint.Address.GetAddressBytes();
			var fIPv6 = endPoint.AddressFamily == AddressFamily.InterNetworkV6;
			var abAddr = new byte[fIPv6 ? SOCKADDR_IN6_SIZE : SOCKADDR_IN_SIZE];

			// The family is in host (little-endian) order, the port in network order.
			BitConverter.GetBytes(fIPv6 ? AF_INET6 : AF_INET).CopyTo(abAddr, 0);
			abAddr[2] = (byte)(endPoint.Port >> 8);
			abAddr[3] = (byte)endPoint.Port;
			if (fIPv6)
			{
				// sockaddr_in6: family, port, flowinfo, address, scope id.
				abAddress.CopyTo(abAddr, 8);
				BitConverter.GetBytes((uint)endPoint.Address.ScopeId).CopyTo(abAddr, 24);
			}
			else
			{
				abAddress.CopyTo(abAddr, 4);
			}

			return new SockAddr(abAddr);
		}

		/// <summary>
		/// Pins the endpoint's sockaddr bytes; the caller frees the handle once the native call is done.
		/// </summary>
		public static GCHandle ToSockAddrPtr(IPEndPoint endPoint)
		{
			return GCHandle.Alloc(FromIPEndPoint(endPoint).Addr, GCHandleType.Pinned);
		}

		/// <summary>
		/// Reads the endpoint from a native sockaddr; null for a null pointer or another address family.
		/// </summary>
		public static IPEndPoint FromSockAddrPtr(IntPtr pSockAddr)
		{
			if (pSockAddr == IntPtr.Zero)
			{
				return null;
			}

			var uFamily = (ushort)Marshal.ReadInt16(pSockAddr);
			if (uFamily != AF_INET && uFamily != AF_INET6)
			{
				return null;
			}

			var abAddr = new byte[uFamily == AF_INET6 ? SOCKADDR_IN6_SIZE : SOCKADDR_IN_SIZE];
			Marshal.Copy(pSockAddr, abAddr, 0, abAddr.Length);

			var nPort = (abAddr[2] << 8) | abAddr[3];
			if (uFamily == AF_INET6)
			{
				var abAddress = new byte[16];
				Array.Copy(abAddr, 8, abAddress, 0, 16);
				return new IPEndPoint(new IPAddress(abAddress, BitConverter.ToUInt32(abAddr, 24)), nPort);
			}

			var abAddress4 = new byte[4];
			Array.Copy(abAddr, 4, abAddress4, 0, 4);
			return new IPEndPoint(new IPAddress(abAddress4), nPort);
		}
	}
}
