using System;

namespace Calbevia.DotNet.Logging
{
    /// <summary>
    /// A named logger of this library; the calls are forwarded to NLog.
    /// </summary>
    public interface ILog
    {
        /// <summary>
        /// True when the Trace level is written by the current configuration.
        /// </summary>
        bool IsTraceEnabled { get; }

        void Trace(string format, params object[] args);

        void Debug(string format, params object[] args);

        void Debug(Exception exception, string format, params object[] args);

        void Info(string format, params object[] args);

        void Warn(string format, params object[] args);

        void Error(string format, params object[] args);

        void Error(Exception exception, string format, params object[] args);

        /// <summary>
        /// Logs the message, unformatted, with the exception.
        /// </summary>
        void Error(string message, Exception exception);

        /// <summary>
        /// Logs the message, unformatted, with the exception.
        /// </summary>
        void ErrorException(string message, Exception exception);
    }
}
