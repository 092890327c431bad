/*
 * Prepares the machine to serve HTTPS. It loads or creates a self-signed certificate in the
 * LocalMachine personal store and replaces it when it no longer matches this host. It then updates
 * the HTTP namespace ACLs and binds the certificate to every https port among the service base
 * addresses. The certificate has to be settled before the port bindings are made, because each
 * binding uses the final certificate's hash. LocalHostAddresses supplies the names and addresses
 * the certificate is issued for.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Interop;
using Calbevia.DotNet.Logging;

namespace Calbevia.DotNet.Encryption
{
	public class SSLHost
	{
		private static ILog Logger = LogManager.GetLogger(typeof(SSLHost));

		private static Guid ExecutingAssemblyId
		{
			get
			{
				// Reads the assembly's GuidAttribute, which is passed as the application id of
				// every port registration. Single throws if the attribute is absent or repeated.
				return Guid.Parse(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true).Cast<GuidAttribute>().Single().Value);
			}
		}

		private static String FQDN
		{
			get
			{
				var ipProperties = IPGlobalProperties.GetIPGlobalProperties();
				var domainName = ipProperties.DomainName;
				var hostName = Dns.GetHostName();
				// If the domain name is empty, Contains is true and the plain host name is kept.
				// Otherwise host web01 and domain corp.local give web01.corp.local.
				if (!hostName.Contains(domainName))
				{
					hostName = hostName + "." + domainName;
				}

				return hostName;
			}
		}

		private static string[] LocalHostAddresses
		{
			get
			{
				// Union drops duplicates, such as a machine name that equals the FQDN, and keeps
				// the order of first occurrence.
				return (new[] { Environment.MachineName, FQDN, "localhost", "127.0.0.1" }).Union(
					NetworkHelpers.GetLocalHostAddresses().Select(a => a.Address.ToString())).ToArray();
			}
		}

		public static void InitializeSSL(string strSslCertificateFilePath, string strSslCertificatePassword, Func<bool, string[]> fnGetServiceBaseAddresses)
		{
			var strHostname = Environment.MachineName;

			using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
			{
				store.Open(OpenFlags.ReadWrite);
				var cert = store.CreateCertificate(strHostname == null ? strSslCertificateFilePath : strSslCertificateFilePath, strSslCertificatePassword, strHostname,
					LocalHostAddresses);

				/// 
				/// Check for cert hostname equivalence
				/// If not equal, remove port values and create a new certificate replacing the old ones.
				/// 
				if (!cert.Subject.Contains(strHostname))
				{
					// The certificate is replaced only when the subject lacks the machine name
					// and, in addition, its alternative names differ from the current local
					// addresses.
					if (!cert.GetSubjectAlternativeNames().ScrambledEquals(LocalHostAddresses))
					{
						/// 
						/// Unregister old certificates bound to IP Endpoints.
						/// 
						store.RemoveCertificatePortRegistrations(cert, fnGetServiceBaseAddresses(false)
							.Select(s =>
							{
								Uri uri;
								// Entries that fail to parse map to -1 and are filtered out, so
								// only real ports are unregistered.
								return Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out uri) ? uri.Port : -1;
							}).Where(p => p >= 0), ExecutingAssemblyId);

						/// 
						/// Replace certificate in disk and store
						/// 
						cert = store.UpdateCertificate(cert, strSslCertificateFilePath, strSslCertificatePassword, strHostname,
							LocalHostAddresses);
					}
				}

				/// 
				/// Update HttpListener ACLs
				/// 
				HttpApi.UpdateHttpNamespaceAcl(fnGetServiceBaseAddresses);

				/// 
				/// Update HttpListener certificates
				/// 
				foreach (var nIpPort in fnGetServiceBaseAddresses(false).Select(s => new Uri(s)).Where(
					u => String.Compare(u.Scheme, "https", StringComparison.InvariantCultureIgnoreCase) == 0).Select(
					u => u.Port).Distinct())
				{
					// The Distinct above keeps one registration per port even when several base
					// addresses share that port.
					store.UpdateCertificatePortRegistration(cert, nIpPort, ExecutingAssemblyId);
				}
			}
		}
	}
}
