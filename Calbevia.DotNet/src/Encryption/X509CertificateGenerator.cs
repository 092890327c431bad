using System;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Calbevia.DotNet.Encryption
{
	/// <summary>
	/// Creates self-signed SSL server certificates and writes them with their private key as PKCS#12.
	/// </summary>
	public static class X509CertificateGenerator
	{
		private const int KEY_STRENGTH = 2048;
		private const int VALID_YEARS = 10;

		/// <summary>
		/// Creates a self-signed server authentication certificate for the host name, with the other
		/// names as subject alternative names (IP addresses as such, the rest as DNS names).
		/// </summary>
		/// <param name="hostname">The subject's common name.</param>
		/// <param name="altNames">The subject alternative names.</param>
		/// <param name="keyPair">The RSA key pair to certify; a new one is made and returned here when null.</param>
		public static X509Certificate GenerateSSLCertificate(string hostname, string[] altNames, ref AsymmetricCipherKeyPair keyPair)
		{
			var random = new SecureRandom();
			if (keyPair == null)
			{
				var keyGenerator = new RsaKeyPairGenerator();
				keyGenerator.Init(new KeyGenerationParameters(random, KEY_STRENGTH));
				keyPair = keyGenerator.GenerateKeyPair();
			}

			var subject = new X509Name("CN=" + hostname);
			var generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(new BigInteger(63, random).Add(BigInteger.One));
			generator.SetIssuerDN(subject);
			generator.SetSubjectDN(subject);
			generator.SetNotBefore(DateTime.UtcNow.Date.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.Date.AddYears(VALID_YEARS));
			generator.SetPublicKey(keyPair.Public);

			generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
			generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
			generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
			if (altNames != null && altNames.Length > 0)
			{
				var names = altNames.Select(n => new GeneralName(IsIPAddress(n) ? GeneralName.IPAddress : GeneralName.DnsName, n)).ToArray();
				generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new DerSequence(names));
			}

			return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));
		}

		/// <summary>
		/// Writes the certificate and its private key as a password protected PKCS#12 file.
		/// </summary>
		public static void SaveToStream(X509Certificate certificate, AsymmetricCipherKeyPair keyPair, Stream stream, string friendlyName, string password)
		{
			var store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry(friendlyName, new AsymmetricKeyEntry(keyPair.Private), new[] { new X509CertificateEntry(certificate) });
			store.Save(stream, (password ?? string.Empty).ToCharArray(), new SecureRandom());
		}

		/// <summary>
		/// True for an IPv4 address in dotted form or an IPv6 address; a bare number is a name.
		/// </summary>
		private static bool IsIPAddress(string name)
		{
			IPAddress address;
			return IPAddress.TryParse(name, out address) && (name.Contains(':') || name.Count(c => c == '.') == 3);
		}
	}
}
