/*
 * Lists a certificate's subject alternative names, keeping only DNS names and IP addresses, by
 * parsing the extension's DER with BouncyCastle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Calbevia.DotNet.Extensions
{
	public static class X509Certificate2Extensions
	{
		private const string SUBJECT_ALTERNATIVE_NAME_OID = "2.5.29.17";

		/// <summary>
		/// The DNS names and IP addresses of the certificate's subject alternative name extension; empty without one.
		/// </summary>
		public static IEnumerable<string> GetSubjectAlternativeNames(this X509Certificate2 cert)
		{
			var ext = cert.Extensions.Cast<System.Security.Cryptography.X509Certificates.X509Extension>().FirstOrDefault(e => e.Oid.Value == SUBJECT_ALTERNATIVE_NAME_OID);
			if (ext == null)
			{
				return Enumerable.Empty<string>();
			}

			// An IP entry's 4 or 16 octets become dotted IPv4 or IPv6 text; ToList runs every
			// conversion now, so a bad entry throws from this call rather than later while the
			// caller enumerates.
			return GeneralNames.GetInstance(Asn1Object.FromByteArray(ext.RawData)).GetNames()
				.Where(n => n.TagNo == GeneralName.DnsName || n.TagNo == GeneralName.IPAddress)
				.Select(n => n.TagNo == GeneralName.DnsName
					? DerIA5String.GetInstance(n.Name).GetString()
					: new IPAddress(Asn1OctetString.GetInstance(n.Name).GetOctets()).ToString())
				.ToList();
		}
	}
}
