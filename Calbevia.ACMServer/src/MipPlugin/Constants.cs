/*
 * Holds fixed strings for the plugin: a root folder for profiles, and the key and name texts for
 * connection-profile and diagnostics settings.
 */
namespace Calbevia.ACMServer.MipPlugin
{
    internal static class Constants
    {
        public const string PROFILES_ROOT_DIR = @"C:\ProgramData\VideoOS\ACMServers";
        public const string CONN_PROFILE_PROP_KEY = "ConnProfileName";
        public const string CONN_PROFILE_PROP_NAME = "ConnectionProfileName";
        public const string DIAGNOSTICS_PERFORMANCE_METRICS_ENABLED_NAME = "DiagnosticsPerformanceMetricsEnabled";
    }
}
