using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.MipPlugin.Helpers
{
    /// <summary>
    /// Body of an ACM Server error reply (any non-2xx status): the server's exception, with its
    /// inner exceptions, as JSON.
    /// </summary>
    [DataContract]
    public class ACMSExceptionData
    {
        #region Properties

        /// <summary>
        /// Full name of the exception type thrown on the server, for example
        /// "System.Collections.Generic.KeyNotFoundException".
        /// </summary>
        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string StackTrace { get; set; }

        [DataMember]
        public ACMSExceptionData InnerException { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the exception to throw on this side. The server's exception type and stack trace
        /// are kept in the exception's Data under "ExceptionType" and "RemoteStackTrace".
        /// </summary>
        public Exception ToException()
        {
            var ex = new Exception(string.IsNullOrEmpty(Message) ? "The ACM Server reported an error." : Message, InnerException?.ToException());
            ex.Data["ExceptionType"] = ExceptionType;
            ex.Data["RemoteStackTrace"] = StackTrace;
            return ex;
        }

        #endregion
    }
}
