// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.
// The plugin imports VideoOS.Platform.ConfigurationItems but uses no type of it; this internal note makes the namespace exist.

namespace VideoOS.Platform.ConfigurationItems
{
    /// <summary>
    /// Marks the namespace as part of the stand-in; it holds nothing else.
    /// </summary>
    internal static class StandIn
    {
    }
}
