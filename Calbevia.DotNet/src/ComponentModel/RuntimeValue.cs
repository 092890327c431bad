namespace Calbevia.DotNet.ComponentModel
{
    /// <summary>
    /// Value to retrieve at run time.
    /// </summary>
    public enum RuntimeValue
    {
        /// <summary>
        /// The machine name.
        /// </summary>
        MachineName = 0,
        /// <summary>
        /// The system's IPv4 address.
        /// </summary>
        IPv4Address = 1,
        /// <summary>
        /// THe system's IPv6 address.
        /// </summary>
        IPv6Address = 2
    }
}
