using System;
using System.Linq;

namespace Calbevia.DotNet.Extensions
{
    /// <summary>
    /// Console allocation mode.
    /// </summary>
    public enum ConsoleAllocationMode
    {
        /// <summary>
        /// Pick up the console from the hosting process (for cmd line apps).
        /// </summary>
        Attached = -1,
        /// <summary>
        /// Allocates a new console for the calling process.
        /// </summary>
        Allocated = 1
    }
}
