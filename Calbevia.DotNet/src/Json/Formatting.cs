namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// How JSON text is laid out when written.
    /// </summary>
    public enum Formatting
    {
        /// <summary>
        /// No indentation and no line breaks.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each member on its own line, indented by depth.
        /// </summary>
        Indented = 1
    }
}
