using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Calbevia.DotNet.Logging.LogProviders;

namespace Calbevia.DotNet.Logging
{
    /// <summary>
    /// Hands out the library's loggers. Each app domain gets its own, configured by that domain's
    /// NLog configuration; without one, nothing is written and nothing fails.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets the logger named after the given type's full name.
        /// </summary>
        public static ILog GetLogger(Type type)
        {
            return new NLogLogger(NLog.LogManager.GetLogger(type.FullName));
        }

        /// <summary>
        /// Gets the logger named after the class whose code calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLogger()
        {
            return GetLogger(new StackFrame(1, false).GetMethod().DeclaringType);
        }
    }
}
