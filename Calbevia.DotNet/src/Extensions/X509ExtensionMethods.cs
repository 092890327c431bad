using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Calbevia.DotNet.Encryption;
using System.Security.Cryptography.X509Certificates;
using Calbevia.DotNet.Interop;
using Calbevia.DotNet.Logging;

namespace Calbevia.DotNet.Extensions
{
	public static class X509ExtensionMethods
	{
		private static ILog Logger = LogManager.GetLogger(typeof(X509ExtensionMethods));

		public static bool ContainsCertificate(this X509Store store, X509Certificate2 cert)
		{
			// Matches by hash rather than by reference, so a certificate freshly loaded from disk
			// counts as present.
			return store.Certificates.Cast<X509Certificate2>().Where(c => c.GetCertHash().SequenceEqual(cert.GetCertHash())).Count() > 0;
		}

		public static X509Certificate2 CreateCertificate(this X509Store store, string strSslCertificateFilePath, string strSslCertificatePassword, string strHostname, params string[] astrAlternateHostNames)
		{
			X509Certificate2 cert = null;

			/// 
			/// Create self-signed certificate with private key and export it to disk.
			/// 
			if (!File.Exists(strSslCertificateFilePath))
			{
				// Starts as null and is filled through ref with the generated key pair, which is
				// then passed to SaveToStream with the certificate.
				var keyPair = (Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)null;
				var bouncyCert = X509CertificateGenerator.GenerateSSLCertificate(strHostname, astrAlternateHostNames, ref keyPair);

				using (var certificateStream = File.Create(strSslCertificateFilePath))
				{
					X509CertificateGenerator.SaveToStream(bouncyCert, keyPair, certificateStream, "CalbeviaHostSsl", strSslCertificatePassword);
				}

				Logger.Info("Created new self-signed SSL certificate on DISK {0}", strSslCertificateFilePath);
			}

			/// 
			/// Load certificate with private key from file and store it into the appropriate certificate store
			/// 
			cert = store.LoadCertificate(strSslCertificateFilePath, strSslCertificatePassword);
			// Whether the file was just generated or already existed, the loaded certificate ends
			// up in the store once.
			store.AddCertificate(cert);

			return cert;
		}

		public static X509Certificate2 UpdateCertificate(this X509Store store, X509Certificate2 oldCert, string strSslCertificateFilePath, string strSslCertificatePassword, string strHostname, params string[] astrAlternateHostNames)
		{
			//
			// See if the certificate is in the certificate store, and if it's there remove it
			// 
			Logger.Info("Removing SSL certificate from STORE {0} HASH 0x{1}", store.Name, oldCert.GetCertHashString());

			store.RemoveCertificate(oldCert);

			/// 
			/// Remove the certificate from disk
			/// 
			Logger.Info("Deleting SSL certificate from DISK {0} HASH 0x{1}", strSslCertificateFilePath, oldCert.GetCertHashString());

			// Deleting the file makes the following CreateCertificate generate a new certificate
			// instead of reloading the old one.
			File.Delete(strSslCertificateFilePath);

			/// 
			/// Create certificate on disk
			/// 
			var cert = store.CreateCertificate(strSslCertificateFilePath, strSslCertificatePassword, strHostname, astrAlternateHostNames);

			/// 
			/// Load certificate into store
			/// 
			store.AddCertificate(cert);
			// CreateCertificate has already added the certificate, so the AddCertificate just
			// before this finds it present and does nothing.
			Logger.Info("Adding SSL certificate to STORE {0} HASH 0x{1}", store.Name, cert.GetCertHashString());


			return cert;
		}

		public static X509Certificate2 LoadCertificate(this X509Store store, string strSslCertificateFilePath, string strSslCertificatePassword)
		{
			/// 
			/// Load certificate from disk
			/// 
			var cert = new X509Certificate2(strSslCertificateFilePath, strSslCertificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

			// The flags above put the private key in the machine key set, mark it exportable and
			// keep it persisted after this object is released.
			Logger.Info("Loaded self-signed SSL certificate from DISK {0} HASH 0x{1}", strSslCertificateFilePath, cert.GetCertHashString());

			return cert;
		}

		public static void AddCertificate(this X509Store store, X509Certificate2 cert)
		{
			if (!store.ContainsCertificate(cert))
			{
				// X509Store.Add would also accept a certificate that is already present; the hash
				// check keeps the call from doing anything in that case.
				store.Add(cert);
			}
		}

		public static void RemoveCertificate(this X509Store store, X509Certificate2 cert)
		{
			if (store.ContainsCertificate(cert))
			{
				store.Remove(cert);
			}
		}

		public static void UpdateCertificatePortRegistration(this X509Store store, X509Certificate2 cert, int basePort, Guid asmId)
		{
			// The predicate removes an existing binding only when it holds a different hash. If
			// the port has no binding, the method returns true and the certificate is added. If
			// the binding has another certificate, it is removed, the query returns null, the
			// method returns true and the certificate is added. If the binding already has this
			// certificate, it is kept, the method returns false and nothing is added.
			var result = store.RemoveCertificatePortRegistration(cert, basePort, asmId, sslCertInfo => !sslCertInfo.SslHash.SequenceEqual(cert.GetCertHash()));
			if (result)
			{
				Logger.Info("Adding SSL registration for IP 0.0.0.0:{0} HASH 0x{1}", basePort, cert.GetCertHashString());
				// The binding is registered under the store's name and the assembly id, so it
				// refers to the certificate in this store.
				HttpApi.AddSslCertificate("0.0.0.0", basePort, store.Name, asmId, cert.GetCertHash());
			}
		}

		public static void RemoveCertificatePortRegistrations(this X509Store store, X509Certificate2 cert, IEnumerable<int> nIpPorts, Guid asmId)
		{
			foreach (var nIpPort in nIpPorts)
			{
				store.RemoveCertificatePortRegistration(cert, nIpPort, asmId);
			}
		}

		public static bool RemoveCertificatePortRegistration(this X509Store store, X509Certificate2 cert, int nIpPort, Guid asmId, Func<SslCertificateInfo, bool> fnPredicate = null)
		{
			var ipPort = new IPEndPoint(IPAddress.Parse("0.0.0.0"), nIpPort);

			var sslCertInfo = HttpApi.QuerySslCertificate(ipPort);

			var pred = fnPredicate ?? (sci => true);

			if (null != sslCertInfo && pred(sslCertInfo))
			{
				Logger.Info("Removing SSL registration for IP 0.0.0.0:{0} HASH 0x{1}", nIpPort, cert.GetCertHashString());
				HttpApi.RemoveSslCertificate("0.0.0.0", nIpPort, store.Name, asmId, cert.GetCertHash());
				// Queried again so that the return value shows whether the removal took effect.
				sslCertInfo = HttpApi.QuerySslCertificate(ipPort);
			}

			// True means the port now has no binding. False means a binding remains, either
			// because the predicate kept it or because the removal did not take effect.
			return null == sslCertInfo;
		}
	}
}
