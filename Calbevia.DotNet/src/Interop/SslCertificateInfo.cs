using System;
using System.Net;

namespace Calbevia.DotNet.Interop
{
    /// <summary>
    /// An HTTP.sys SSL certificate binding of an IP endpoint, as read back by <see cref="HttpApi"/>.
    /// </summary>
    public class SslCertificateInfo
    {
        public IPEndPoint IpEndpoint { get; set; }

        public Guid AppId { get; set; }

        public uint DefaultCertCheckMode { get; set; }

        public uint DefaultFlags { get; set; }

        public int DefaultRevocationFreshnessTime { get; set; }

        public int DefaultRevocationUrlRetrievalTimeout { get; set; }

        public string DefaultSslCtlIdentifier { get; set; }

        public string DefaultSslCtlStoreName { get; set; }

        public string SslCertStoreName { get; set; }

        /// <summary>
        /// The certificate's hash (thumbprint bytes).
        /// </summary>
        public byte[] SslHash { get; set; }
    }
}
