using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// A network adapter as the Windows IP helper API lists it.
	/// </summary>
	public class AdapterInfo
	{
		private const int ERROR_BUFFER_OVERFLOW = 111;
		private const int ERROR_NO_DATA = 232;

		/// <summary>
		/// The leading fields of the native IP_ADAPTER_INFO, the only ones read here.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		private struct IP_ADAPTER_INFO_HEAD
		{
			public IntPtr Next;
			public int ComboIndex;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string AdapterName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)]
			public string AdapterDescription;
			public uint AddressLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] Address;
			public uint Index;
		}

		/// <summary>
		/// The adapter's name, the same as its <see cref="System.Net.NetworkInformation.NetworkInterface.Id"/>.
		/// </summary>
		public string AdapterName { get; private set; }

		/// <summary>
		/// The adapters of this machine by interface index.
		/// </summary>
		public static IDictionary<uint, AdapterInfo> IndexedIpAdapterInfos
		{
			get
			{
				var infos = new Dictionary<uint, AdapterInfo>();
				uint uSize = 0;
				var iResult = IPHelperInvoke.GetAdaptersInfo(IntPtr.Zero, ref uSize);
				if (iResult == ERROR_NO_DATA)
				{
					return infos;
				}
				if (iResult != ERROR_BUFFER_OVERFLOW)
				{
					throw new Win32Exception(iResult);
				}

				var pBuffer = Marshal.AllocHGlobal((int)uSize);
				try
				{
					iResult = IPHelperInvoke.GetAdaptersInfo(pBuffer, ref uSize);
					if (iResult != 0)
					{
						throw new Win32Exception(iResult);
					}

					for (var pInfo = pBuffer; pInfo != IntPtr.Zero; )
					{
						var info = (IP_ADAPTER_INFO_HEAD)Marshal.PtrToStructure(pInfo, typeof(IP_ADAPTER_INFO_HEAD));
						infos[info.Index] = new AdapterInfo { AdapterName = info.AdapterName };
						pInfo = info.Next;
					}
				}
				finally
				{
					Marshal.FreeHGlobal(pBuffer);
				}

				return infos;
			}
		}
	}
}
