using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Calbevia.DotNet.Logging;
using Calbevia.DotNet.ServiceProcess;
using Calbevia.DotNet.OS;
using Path = System.IO.Path;

namespace Calbevia.DotNet.XProtect
{
	/// <summary>
	/// This static class contains methods with often required utility functions that provide information about XProtect.
	/// </summary>
	public static class XProtectInfo
	{
		private const string QUOTE = "\"";

		internal static ILog Logger
		{
			get { return s_oLogger; }
		}

		/// <summary>
		/// XProtect Event Server service name of the XProtect installed on this machine.
		/// </summary>
		/// <returns>XProtect Event Server service name of the XProtect installed on this machine.</returns>
		public static string XProtectEventServerServiceName
		{
			get
			{
				string keyName = "SOFTWARE\\Calbevia\\XProtect Event Server";   // Registry key for XProtect 2021 Event Server
				string valueRetVal = string.Empty;

				// True also searches the 32-bit registry view if the key is missing from the
				// 64-bit view on a 64-bit OS.
				using (RegistryKey rkey = OpenRegistryKey(RegistryHive.LocalMachine, keyName, true ))
				{
					// A missing key gives an empty string, which callers treat as "no event
					// server".
					if (rkey != null)
					{
						valueRetVal = rkey.GetValue("ServiceName").ToString();
					}
				}
				return valueRetVal;
			}
		}

		/// <summary>
		/// Get Directory ( path ) where the XProtect Event Server service is installed
		/// </summary>
		/// <returns>Directory ( path ) where the XProtect Event Server service is installed or null if an error occurred.</returns>
		public static string getXProtectEventServerInstallDir()
		{
			try
			{
				string sEventServiceName = XProtectEventServerServiceName;
				if( String.IsNullOrWhiteSpace(sEventServiceName) )
				{
					s_oLogger.Error("XProtectInfo.getXProtectEventServerInstallDir() - Failed to get event service name.");
					return null;
				}

				// A path with an extension is taken as the service executable and cut to its
				// folder. A path without one is returned as it stands.
				string sImagePath = ServiceProcessHelpers.GetServiceAssemblyPath( sEventServiceName );

				if( Path.HasExtension ( sImagePath ) )
					sImagePath = Path.GetDirectoryName( sImagePath );

				return sImagePath;
			}
			catch (Exception oEx)
			{
				s_oLogger.Error(oEx, "XProtectInfo.getXProtectEventServerInstallDir()");
				return null;
			}
		}

		/// <summary>
		/// Get MIP plugin folder for XProtect
		/// </summary>
		public static string MIPPluginFolder
		{
			get
			{
				string eventServiceName = XProtectEventServerServiceName;
				string valueRetVal = string.Empty;

				if (!string.IsNullOrEmpty(eventServiceName))
				{
					string keyNameStart = "SYSTEM\\CurrentControlSet\\Services\\";
					string keyName = keyNameStart + eventServiceName;
					//For 2021 R1
					keyName = keyNameStart + eventServiceName;

					// False here: on a 64-bit OS only the 64-bit view is searched for the service
					// key.
					using (RegistryKey rkey = OpenRegistryKey(RegistryHive.LocalMachine, keyName, false))
					{
						if (rkey != null)
						{
							var imagePath = rkey.GetValue("ImagePath", null, RegistryValueOptions.None);
							if (imagePath != null)
							{
								//Path
								string strImagePath = imagePath as string;
								s_oLogger.Info("VideoOS Event Server ImagePath {0}", new[] { strImagePath });

								//Directory
								string eventServerFolder = Path.GetDirectoryName(strImagePath.Trim(new char[] { '\"', ' ' }));
								s_oLogger.Info("VideoOS Event Server Folder {0}", new[] { eventServerFolder }) ;

								//DirectoryInfo
								DirectoryInfo eventServerDir = new DirectoryInfo(eventServerFolder);
								s_oLogger.Info("VideoOS Event Server Dir Info {0}", new[] { eventServerDir.ToString() }) ;

								//Parent dir
								string eventServerParent = eventServerDir.Parent.FullName;
								s_oLogger.Info("VideoOS Event Server Parent Folder {0}", new[] { eventServerParent }) ;

								// The Event Server is usually located the "Event Server" folder in the XProtect Installation directory.
								valueRetVal = Path.Combine(eventServerParent, "MIPPlugins");
								s_oLogger.Info("VideoOS MIPPlugins Folder {0}", new[] { valueRetVal });
							}
						}
					}
				}

				return valueRetVal;
			}
		}

		/// <summary>
		/// Gets ACM Server installation folder from registry
		/// </summary>
		/// <returns>installation folder or null if not installed</returns>
		public static string AcmServerFolder
		{
			get
			{
				string keyName = @"SYSTEM\CurrentControlSet\Services\VideoOS.ACMServer";
				// Stays null when the service key or its ImagePath value is absent.
				string valueRetVal = null;

				using (RegistryKey rkey = OpenRegistryKey(RegistryHive.LocalMachine, keyName, false))
				{
					if (rkey != null)
					{
						var imagePath = rkey.GetValue("ImagePath", null, RegistryValueOptions.None);
						if (imagePath != null)
						{
							valueRetVal = (string)imagePath;
							// Leading and trailing quotes are removed separately, so a value
							// quoted on one side only still works, e.g. "C:\Acm\Acm.exe" in quotes
							// gives C:\Acm.
							if (valueRetVal.StartsWith("\""))
							{
								valueRetVal = valueRetVal.Substring(1);
							}
							if (valueRetVal.EndsWith("\""))
							{
								valueRetVal = valueRetVal.Substring(0, valueRetVal.Length - 1);
							}
							valueRetVal = Path.GetDirectoryName(valueRetVal);
						}
					}
				}
				return valueRetVal;
			}
		}

		/// <summary>
		/// Check the version of the installed XProtect software.
		/// </summary>
		/// <returns>True if the XProtect version installed on this machine is less than 2019 R1, false if the XProtect version is greater than or equal to 2019 R1 or an error occurred while testing.</returns>
		public static bool xprotectIsLessThan2019R1()
		{
			int versionCompRslt = -1;
			// The threshold is major 13, minor 1. Any failure returns false, so an unreadable
			// version counts as not older.
			if (!compareXProtectVersion(13, 1, out versionCompRslt))
			{
				s_oLogger.Error("XProtectInfo.xprotectIsLessThan2019R1() - Failed to compare XProtect version. Will assume that the XProtect version is >= 2019 R1.");
				return false;
			}

			// Only a strictly older install gives true. An equal version (0) gives false.
			return (versionCompRslt < 0);
		}

		/// <summary>
		/// Check the version of the installed XProtect software.
		/// </summary>
		/// <returns>True if the XProtect version installed on this machine is less than 2016 R3, false if the XProtect version is greater than or equal to 2016 R3 or an error occurred while testing.</returns>
		public static bool xprotectIsLessThan2016R3()
		{
			int versionCompRslt = -1;
			// The threshold is major 10, minor 2. Failure returns false.
			if (!compareXProtectVersion(10, 2, out versionCompRslt))
			{
				s_oLogger.Error("XProtectInfo.xprotectIsLessThan2016R3() - Failed to compare XProtect version. Will assume that the XProtect version is >= 2016 R3.");
				return false;
			}

			return (versionCompRslt < 0);
		}

		/// <summary>
		/// Check the version of the installed XProtect software.
		/// </summary>
		/// <returns>True if the XProtect version installed on this machine is less than 2016 R1, false if the XProtect version is greater than or equal to 2016 R1 or an error occurred while testing.</returns>
		public static bool xprotectIsLessThan2016R1()
		{
			int versionCompRslt = -1;
			// The threshold is major 10, minor 0. Failure returns false.
			if (!compareXProtectVersion(10, 0, out versionCompRslt))
			{
				s_oLogger.Error("XProtectInfo.xprotectIsLessThan2016R1() - Failed to compare XProtect version. Will assume that the XProtect version is >= 2016 R1.");
				return false;
			}

			return (versionCompRslt < 0);
		}

		/// <summary>
		/// Open a RegistryKey relative to the passed baseHive and return it.
		/// </summary>
		/// <param name="baseHive">The RegistryHive to use as the base that subKeyPath is relative to.</param>
		/// <param name="subKeyPath">The registry subkey that baseKeyPath is relative to.</param>
		/// <param name="try32BitRegView">true to force the search ( initially for 64-bit OSs only ) to include the 32-bit Registry hive view; otherwise, false.</param>
		/// <returns>The RegistryKey for the passed baseHive and subKeyPath or null if not found.</returns>
		private static RegistryKey OpenRegistryKey(RegistryHive baseHive, string subKeyPath, bool try32BitRegView)
		{
			// The path must be non-blank. Otherwise null is returned without touching the
			// registry.
			if(String.IsNullOrWhiteSpace(subKeyPath))
			{
				s_oLogger.Error("XProtectInfo.OpenRegistryKey() - Invalid args.");
				return null;
			}

			RegistryKey retRegKey = null;

			try
			{
				// On a 64-bit OS the 64-bit view is always tried first. The 32-bit view is only a
				// fallback when try32BitRegView is set. A 32-bit OS uses only the 32-bit view.
				if( OsInfo.Is64BitOperatingSystem )
				{
					using (RegistryKey baseKey = RegistryKey.OpenBaseKey(baseHive, RegistryView.Registry64))
					{
						// The returned subkey belongs to the caller, who must dispose it. Only
						// baseKey is disposed here.
						retRegKey = baseKey.OpenSubKey(subKeyPath);

						if( null != retRegKey )
							return retRegKey;
					}
				}

				//we should try to find the key in the 32-bit reg view ( and we're on a 32-bit OS or they asked to see a 32-bit Registry Key hive view for a 64-bit OS ).
				if ( OsInfo.Is64BitOperatingSystem == false || try32BitRegView )
				{
					using (RegistryKey baseKey = RegistryKey.OpenBaseKey(baseHive, RegistryView.Registry32))
					{
						retRegKey = baseKey.OpenSubKey(subKeyPath);

						if( null != retRegKey )
							return retRegKey;
					}
				}
			}
			catch (Exception oEx)
			{
				// Any exception from opening either view is logged and yields null instead of
				// propagating.
				s_oLogger.Error(oEx, "XProtectInfo.OpenRegistryKey() - ");
				return null;
			}

			// Reached when no view searched held the key, including when the 32-bit fallback was
			// not requested.
			s_oLogger.Debug("XProtectInfo.OpenRegistryKey() - Failed to find subkey = \"{0}\" in registry hive \"{1}\".", subKeyPath, baseHive.ToString());
			return null;
		}

		/// <summary>
		/// Convert a int32 from its string representation.
		/// </summary>
		/// <param name="valueStr">A string of a int32 value.</param>
		/// <param name="value">The value after it was converted back from its string representation.</param>
		/// <returns>True on success. False on failure.</returns>
		private static bool strToInt32(string valueStr, out int value)
		{
			// Value stays -1 whenever parsing fails.
			value = -1;
			try
			{
				// int.Parse throws on null, empty, non-numeric or out-of-range text. Each case
				// becomes false.
				value = int.Parse(valueStr);
			}
			catch (Exception oEx)
			{
				s_oLogger.Error(oEx, "XProtectInfo.strToInt32()");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Return the XProtect version for the software installed on this computer.
		/// </summary>
		/// <returns>The XProtect version for the software installed on this computer.</returns>
		private static string getXProtectVersion()
		{
			string installDir = getXProtectEventServerInstallDir();

			if (string.IsNullOrWhiteSpace(installDir))
			{
				s_oLogger.Error("XProtectInfo.xprotectIsLessThan2016R3() - Failed to get event server install dir. Will assume that the XProtect version is >= 2016 R3." );
				return null;
			}

			// The product version of the access-control assembly in the event server folder is
			// taken as the installed version; a missing assembly gives no version.
			string strDllPath = Path.Combine(installDir, "VideoOS.Platform.AccessControl.dll");
			string versionInfoStr = File.Exists(strDllPath) ? FileVersionInfo.GetVersionInfo(strDllPath).ProductVersion : null;

			if (string.IsNullOrWhiteSpace(versionInfoStr))
			{
				s_oLogger.Error("XProtectInfo.xprotectIsLessThan2016R3() - The file \"{0}\" is missing or its file info did not contain product version. Will assume that the XProtect version is >= 2016 R3.", strDllPath);
				return null;
			}

			return versionInfoStr;
		}

		/// <summary>
		/// Compare the install version of XProtect with the passed Major and Minor version numbers.
		/// </summary>
		/// <param name="majorVersion">The major version of XProtect to check against.</param>
		/// <param name="minorVersion">The minor version of XProtect to check against.</param>
		/// <param name="result">-1 if the installed XProtect version is Earlier than the specified version, 0 if the installed XProtect version is the same as the specified version, 1 if the installed XProtect version is later than the specified version or 0 on a failure.</param>
		/// <returns>True on success. False on failure</returns>
		private static bool compareXProtectVersion(int majorVersion, int minorVersion, out int result)
		{
			// Result is 0 on every failure path. Callers must check the return value, not the
			// result.
			result = 0;
			string versionInfoStr = getXProtectVersion();

			if (string.IsNullOrWhiteSpace(versionInfoStr))
			{
				s_oLogger.Error("XProtectInfo.compareXProtectVersion() - Failed to get XProtect version.");
				return false;
			}

			string[] versionSplit = versionInfoStr.Split(VERSION_SPLIT_CHARS, StringSplitOptions.None);
			if (versionSplit.Length < 2)
			{
				s_oLogger.Error("XProtectInfo.compareXProtectVersion() - The XProtect version \"{0}\" did not have major and minor version numbers.", versionInfoStr);
				return false;
			}

			int xprotectMajorVers = 0;
			int xprotectMinorVers = 0;
			// Short-circuit: the minor part is not parsed when the major part fails.
			if (!strToInt32(versionSplit[0], out xprotectMajorVers) || !strToInt32(versionSplit[1], out xprotectMinorVers))
			{ 
				s_oLogger.Error("XProtectInfo.compareXProtectVersion() - The XProtect version \"{0}\" had invalid major and/or minor version numbers.", versionInfoStr);
				return false;
			}

			//strs: either -1, 0 or 1

			if (xprotectMajorVers < majorVersion )
				result = -1;
			else if (xprotectMajorVers > majorVersion)
				result = 1;
			else if (xprotectMinorVers < minorVersion)
				result = -1;
			else if (xprotectMinorVers > minorVersion)
				result = 1;
			else
				result = 0;

			return true;
		}

		/// <summary>
		/// This is the logger for this service.
		/// </summary>
		private static ILog s_oLogger = LogManager.GetLogger( typeof(XProtectInfo) );

		/// <summary>
		/// This is an array because Split needs the string[] overload to take StringSplitOptions.
		/// </summary>
		private static readonly string[] VERSION_SPLIT_CHARS = new string [] { "." };
	}
}
