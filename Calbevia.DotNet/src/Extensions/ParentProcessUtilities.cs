using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// Finds the process that started a process (Windows, ntdll.dll).
	/// </summary>
	public static class ParentProcessUtilities
	{
		private const int ProcessBasicInformation = 0;

		[StructLayout(LayoutKind.Sequential)]
		private struct PROCESS_BASIC_INFORMATION
		{
			public IntPtr ExitStatus;
			public IntPtr PebBaseAddress;
			public IntPtr AffinityMask;
			public IntPtr BasePriority;
			public IntPtr UniqueProcessId;
			public IntPtr InheritedFromUniqueProcessId;
		}

		[DllImport("ntdll.dll")]
		private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

		/// <summary>
		/// Gets the parent of the process with the given handle.
		/// </summary>
		/// <returns>The parent process, or null when it is no longer running.</returns>
		public static Process GetParentProcess(IntPtr handle)
		{
			var pbi = new PROCESS_BASIC_INFORMATION();
			int returnLength;
			var status = NtQueryInformationProcess(handle, ProcessBasicInformation, ref pbi, Marshal.SizeOf(pbi), out returnLength);
			if (status != 0)
			{
				throw new Win32Exception(status);
			}

			try
			{
				return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
	}
}
