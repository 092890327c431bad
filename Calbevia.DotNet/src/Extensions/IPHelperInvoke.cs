using System;
using System.Runtime.InteropServices;

namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// Calls into the Windows IP helper API (iphlpapi.dll).
	/// </summary>
	public static class IPHelperInvoke
	{
		/// <summary>
		/// Gets the index of the interface with the best route to the destination.
		/// </summary>
		/// <param name="pDestAddr">The destination as sockaddr bytes (see <see cref="SockAddr"/>).</param>
		/// <param name="pdwBestIfIndex">The index of the best interface.</param>
		/// <returns>0 on success, else a Windows error code.</returns>
		[DllImport("iphlpapi.dll", SetLastError = true)]
		public static extern int GetBestInterfaceEx(byte[] pDestAddr, out uint pdwBestIfIndex);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		internal static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref uint pOutBufLen);
	}
}
