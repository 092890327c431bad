/*
 * Implements the library's ILog over one NLog logger, which LogManager wraps on each GetLogger
 * call. Every member forwards straight to that logger with the same level, format and arguments,
 * so NLog's configuration decides what is written.
 */
using System;

namespace Calbevia.DotNet.Logging.LogProviders
{
    /// <summary>
    /// The library's ILog over an NLog logger.
    /// </summary>
    internal class NLogLogger : ILog
    {
        /// <summary>
        /// Supplied by the constructor and never replaced.
        /// </summary>
        private readonly NLog.Logger m_oLogger;

        public NLogLogger(NLog.Logger logger)
        {
            m_oLogger = logger;
        }

        public bool IsTraceEnabled
        {
            // Read from NLog on each access rather than cached.
            get { return m_oLogger.IsTraceEnabled; }
        }

        public void Trace(string format, params object[] args)
        {
            m_oLogger.Trace(format, args);
        }

        public void Debug(string format, params object[] args)
        {
            m_oLogger.Debug(format, args);
        }

        public void Debug(Exception exception, string format, params object[] args)
        {
            m_oLogger.Debug(exception, format, args);
        }

        public void Info(string format, params object[] args)
        {
            m_oLogger.Info(format, args);
        }

        public void Warn(string format, params object[] args)
        {
            m_oLogger.Warn(format, args);
        }

        public void Error(string format, params object[] args)
        {
            m_oLogger.Error(format, args);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            m_oLogger.Error(exception, format, args);
        }

        public void Error(string message, Exception exception)
        {
            // NLog takes the exception before the message, hence the swapped argument order.
            m_oLogger.Error(exception, message);
        }

        public void ErrorException(string message, Exception exception)
        {
            // Forwards exactly as Error(string, Exception) does.
            m_oLogger.Error(exception, message);
        }
    }
}
