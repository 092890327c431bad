/*
 * Fetches an ACM server configuration over HTTP using a token obtained with a username and
 * password. GetConfigurations hands a GET request to CallWebAPI, which runs it with the current
 * token held in an instance field. On a 401 response CallWebAPI calls
 * RefreshExpiredAuthenticationToken, which posts the stored credentials through
 * PostCredentialsGetAuthorizationToken and stores the returned token and its expiry. The loop
 * allows two attempts, and other failure statuses become exceptions built from the server's error
 * body. The static constructor sets the certificate check the first time the class is used.
 */
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.DotNet.XProtect;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading.Tasks;

namespace VideoOS.ACMServer.Wizard.ACMServerModel
{
    class ACMSConfigFetch
    {
        /// <summary>
        /// ServicePointManager is process-wide, so this callback replaces any earlier one for every
        /// HTTPS connection in the process, not just for this class.
        /// </summary>
        static ACMSConfigFetch()
        {
            // Accept only server certificates that pass validation.
            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                delegate (object o, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };

        }

        /// <summary>
        /// Starts empty, so the first CallWebAPI attempt goes out with an empty token. A token is
        /// fetched only after a 401 response.
        /// </summary>
        private string m_strAuthenticationToken = string.Empty;
        private DateTime m_dtTokenExpiresOn = DateTime.MinValue;

        private string m_strUsername = string.Empty;
        private string m_strPassword = string.Empty;

        /// <summary>
        /// new Uri throws on a null, relative or malformed string. Null credentials are allowed and
        /// are sent as empty values in the token request.
        /// </summary>
        public ACMSConfigFetch(string baseUri, string strUsername = null, string strPassword = null)
        {
            BaseUri = new Uri(baseUri);
            m_strUsername = strUsername;
            m_strPassword = strPassword;
        }

        public Uri BaseUri { get; internal set; }

        private void RefreshExpiredAuthenticationToken()
        {
            // Blocks on the async token request with .Result. If the request fails it returns null.
            var rslt = PostCredentialsGetAuthorizationToken(m_strUsername, m_strPassword).Result;
            var oToken = rslt?["access_token"];
            var oExpiresIn = rslt?["expires_in"];
            // When the request failed or either field is missing the old token and expiry stay
            // unchanged, so the retry in CallWebAPI reuses the same token.
            if (oToken != null && oExpiresIn != null)
            {
                m_strAuthenticationToken = oToken.Value<string>();
                // Example: "expires_in": 3600 gives a one-hour span, so the expiry becomes one
                // hour after the current UTC time.
                TimeSpan ts = TimeSpan.FromSeconds(oExpiresIn.Value<int>());
                m_dtTokenExpiresOn = DateTime.UtcNow + ts;
            }
        }

        public static bool RefreshACMServersInRegistry()
        {
            return true;
        }
        public async Task<JObject> PostCredentialsGetAuthorizationToken(string strUsername, string strPassword)
        {
            JObject oRet = null;
            try
            {
                using (var client = new HttpWebApiClient(BaseUri))
                {
                    // POST the credentials in order to get an authorization token.
                    StringContent sc = new StringContent("grant_type=password&username=" + Uri.EscapeDataString(strUsername ?? string.Empty) + "&password=" + Uri.EscapeDataString(strPassword ?? string.Empty), Encoding.UTF8, "application/x-www-form-urlencoded");
                    // The form body escapes both values with EscapeDataString, so a username "a
                    // b&c" is sent as "a%20b%26c" and cannot break the field layout.
                    using (var response = await client.PostAsync("ACMServer/token", sc))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            oRet = JObject.Parse(await response.Content.ReadAsStringAsync());
                        }
                        else
                        {
                            // The exception thrown here only routes into the catch below, which
                            // discards the error details the server sent.
                            var data = await response.Content.ReadAsAsync<ACMSExceptionData>();
                            throw data.ToException();
                        }
                    }
                }
            }
            catch { }
            return oRet;
        }

        public async Task<HttpResponseMessage> CallWebAPI(Func<HttpWebApiClient, Task<HttpResponseMessage>> funcApiCall, string strMethodName)
        {
            // Allows two attempts. A 401 followed by a 200 returns the 200. Two 401s end the loop
            // and return the second 401 response without an exception.
            int nRetryAuthentication = 2;
            // This placeholder is never returned, because the loop body always runs at least once.
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            try
            {
                while (nRetryAuthentication > 0)
                {
                    // A new client is built on each pass, so the retry picks up the token stored
                    // by RefreshExpiredAuthenticationToken.
                    using (var client = new HttpWebApiClient(BaseUri, m_strAuthenticationToken))
                    {
                        responseMessage = await funcApiCall(client);
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            // Valid status code 200
                            // Success.
                            break;
                        }
                        else
                        {
                            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                nRetryAuthentication--;
                                // This blocks the calling thread until the token request finishes.
                                RefreshExpiredAuthenticationToken();
                            }
                            else
                            {
                                // Any failure other than 401 (for example a 500) throws out of
                                // CallWebAPI, so there is no retry.
                                var data = await responseMessage.Content.ReadAsAsync<ACMSExceptionData>();
                                throw data.ToException(); // Results in moving into the error catch statement below.
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return responseMessage;
        }

        public async Task<ACMServer> GetConfigurations()
        {
            ACMServer oRet = null;
            try
            {
                var resp = await CallWebAPI(async (c) => { return await c.GetAsync("ACMServer/Configuration"); }, nameof(GetConfigurations));
                // Gets here only after a success or two 401s; the 401 case throws here.
                resp.EnsureSuccessStatusCode();
                // The response body is deserialised straight into ACMServer.
                oRet = await resp.Content.ReadAsAsync<ACMServer>();
            }
            catch { throw; }
            return oRet;
        }
    }
}
