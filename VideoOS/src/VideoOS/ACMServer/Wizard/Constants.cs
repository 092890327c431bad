namespace VideoOS.ACMServer.Wizard
{
    /// <summary>
    /// Non-localizable constants
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// Registry Key Constants
        /// </summary>
        public const string REG_KEY_ROOT = @"SOFTWARE\VideoOS\VideoOSACMServerMipPlugin";

        /// <summary>
        /// Child keys are plugin types, each with child keys per host name.
        /// </summary>
        public const string REG_KEY_ACMSERVERS = @"SOFTWARE\VideoOS\VideoOSACMServerMipPlugin\ACMServers";

        public const string FMT_REG_KEY_PLUGINDEF = @"SOFTWARE\VideoOS\VideoOSACMServerMipPlugin\ACMServers\{0}";

        public const string FMT_REG_KEY_ACMSERVER = @"SOFTWARE\VideoOS\VideoOSACMServerMipPlugin\ACMServers\{0}\{1}";

        /// <summary>
        /// Registry Value constants
        /// </summary>
        public const string INSTALL_PATH = "InstallPath";
        /// <summary>
        /// DWord, 1 when installed on disk, 0 otherwise.
        /// </summary>
        public const string IS_INSTALLED_ON_DISK = "IsInstalledOnDisk";
        /// <summary>
        /// DWord, the ACM server's port, and 1 when it is reached over SSL, 0 otherwise.
        /// </summary>
        public const string PORT = "Port";
        public const string USE_SSL = "UseSSL";
    }
}
