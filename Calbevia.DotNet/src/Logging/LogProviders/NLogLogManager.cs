using NLog.Config;

namespace Calbevia.DotNet.Logging.LogProviders
{
    /// <summary>
    /// Configures NLog, which the library's loggers write through, for the current app domain.
    /// </summary>
    public static class NLogLogManager
    {
        /// <summary>
        /// Loads the NLog XML configuration file as this app domain's logging configuration.
        /// </summary>
        /// <param name="nlogConfigFilePath">Path of the NLog configuration file.</param>
        public static void SetConfiguration(string nlogConfigFilePath)
        {
            NLog.LogManager.Configuration = new XmlLoggingConfiguration(nlogConfigFilePath);
        }
    }
}
