/*
 * Checks the password-based OldSymmetricEncryption round trip and the certificate-store extension
 * that creates or loads a self-signed PFX. Decrypting with a wrong password may throw
 * CryptographicException or return other text. TryDecrypt turns the throw into null, so either
 * outcome differs from the plaintext. The certificate test works in a freshly named store with a
 * temporary file, removes the certificate after its checks, and deletes the file in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Calbevia.DotNet.Encryption;
using Calbevia.DotNet.Extensions;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void OldSymmetricEncryption_RoundTripsWithThePasswordOnly()
        {
            var cipher = OldSymmetricEncryption.Encrypt("s3cret pa$$", "key");

            Assert.NotEqual("s3cret pa$$", cipher);
            Assert.Equal("s3cret pa$$", OldSymmetricEncryption.Decrypt(cipher, "key"));
            Assert.NotEqual("s3cret pa$$", TryDecrypt(cipher, "other key"));
            // Accented and CJK text come back unchanged, so the round trip is not limited to
            // ASCII.
            Assert.Equal("Grüße, 東京", OldSymmetricEncryption.Decrypt(OldSymmetricEncryption.Encrypt("Grüße, 東京", "key"), "key"));
        }

        private static string TryDecrypt(string cipher, string password)
        {
            try
            {
                return OldSymmetricEncryption.Decrypt(cipher, password);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }
        }

        [Fact]
        public void CreateCertificate_WritesSelfSignedPfxWithTheAlternativeNames()
        {
            var strPath = Path.Combine(Path.GetTempPath(), "calbevia-test-" + Guid.NewGuid() + ".pfx");
            var altNames = new[] { "myhost", "myhost.example.org", "localhost", "127.0.0.1", "::1" };
            // The store name is made unique per run, so it starts out holding no certificates.
            using (var store = new X509Store("CalbeviaTests" + Guid.NewGuid().ToString("N"), StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    var cert = store.CreateCertificate(strPath, "pw", "myhost", altNames);

                    Assert.Equal("CN=myhost", cert.Subject);
                    Assert.Equal(cert.Subject, cert.Issuer);
                    Assert.True(cert.HasPrivateKey);
                    Assert.True(store.ContainsCertificate(cert));
                    // ScrambledEquals compares regardless of order. The second check, with the
                    // first name skipped, shows the certificate holds every given name, not just
                    // some of them.
                    Assert.True(cert.GetSubjectAlternativeNames().ScrambledEquals(altNames));
                    Assert.False(cert.GetSubjectAlternativeNames().ScrambledEquals(altNames.Skip(1)));

                    // The file now exists, so it is loaded, not created again.
                    Assert.Equal(cert.Thumbprint, store.CreateCertificate(strPath, "pw", "other").Thumbprint);
                    // Takes the certificate out of the temporary store before the file is deleted.
                    store.RemoveCertificate(cert);
                }
                finally
                {
                    File.Delete(strPath);
                }
            }
        }
    }
}
