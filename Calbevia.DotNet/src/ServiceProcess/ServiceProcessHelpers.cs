using System;
using Microsoft.Win32;

namespace Calbevia.DotNet.ServiceProcess
{
    /// <summary>
    /// Helpers about the Windows services installed on this machine.
    /// </summary>
    public static class ServiceProcessHelpers
    {
        private const string SERVICES_KEY = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// Gets the executable of an installed Windows service from its ImagePath in the registry,
        /// without quotes or arguments and with the environment variables expanded.
        /// </summary>
        /// <param name="serviceName">The Windows service name.</param>
        /// <returns>The path of the service executable, or null when the service or its ImagePath is unknown.</returns>
        public static string GetServiceAssemblyPath(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return null;
            }

            string imagePath;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SERVICES_KEY + serviceName))
            {
                imagePath = key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            }

            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            imagePath = Environment.ExpandEnvironmentVariables(imagePath).Trim();
            if (imagePath.StartsWith("\""))
            {
                int iEndQuote = imagePath.IndexOf('"', 1);
                return iEndQuote > 0 ? imagePath.Substring(1, iEndQuote - 1) : imagePath.Substring(1);
            }

            // Unquoted, the executable ends at ".exe"; what follows are its arguments.
            int iExe = imagePath.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
            return iExe >= 0 ? imagePath.Substring(0, iExe + 4) : imagePath;
        }
    }
}
