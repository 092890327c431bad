using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Calbevia.ACMServer.MipPlugin.Helpers
{
    /// <summary>
    /// HTTP client for the ACM Server's web API: the base address is the server's URI, answers are
    /// asked for as JSON, and a non-empty token is sent as a bearer token with every request.
    /// </summary>
    public class HttpWebApiClient : HttpClient
    {
        #region Constructors

        /// <summary>
        /// Client without authorization, used for the token request.
        /// </summary>
        public HttpWebApiClient(Uri baseUri)
            : this(baseUri, null)
        {
        }

        /// <summary>
        /// Client that authorizes with the given bearer token. An empty token sends no
        /// Authorization header, so the server answers 401 and the caller fetches a token.
        /// </summary>
        public HttpWebApiClient(Uri baseUri, string token)
        {
            BaseAddress = baseUri;
            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrEmpty(token))
            {
                DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }

        #endregion
    }
}
