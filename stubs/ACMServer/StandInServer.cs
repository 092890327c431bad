// Stand-in for the ACM Server (see Program.cs): the HTTP side. JSON over HTTP under ACMServer/,
// a plain token route that grants bearer tokens, ACMSExceptionData error bodies and a long-polled
// notification route.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calbevia.ACMServer.Stub
{
    /// <summary>
    /// Serves one access control system on http://127.0.0.1:port/.
    /// </summary>
    public class StandInServer : IDisposable
    {
        #region Fields

        /// <summary>
        /// How many notifications are kept for pollers that are behind.
        /// </summary>
        private const int c_nKeptNotifications = 10000;

        private const int c_nMaxWaitSeconds = 60;

        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, DateTime> m_tokens = new Dictionary<string, DateTime>();
        private readonly List<ACMSNotification> m_notifications = new List<ACMSNotification>();
        private readonly AccessControlData m_data;
        private long m_nSequence;
        private bool m_fStopped;
        private Thread m_listenThread;

        #endregion

        #region Constructors

        public StandInServer(int port, string dataFile)
        {
            Port = port;
            m_data = AccessControlData.Load(dataFile);
            System = new AccessControlSystem(m_data, Notify);
            m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        #endregion

        #region Properties

        public int Port { get; }

        public AccessControlSystem System { get; }

        #endregion

        #region Methods

        public void Start()
        {
            m_listener.Start();
            m_listenThread = new Thread(Listen) { IsBackground = true, Name = "ACMServer stand-in" };
            m_listenThread.Start();
        }

        public void Dispose()
        {
            lock (m_notifications)
            {
                m_fStopped = true;
                Monitor.PulseAll(m_notifications);
            }
            m_listener.Close();
        }

        /// <summary>
        /// An operator action: "expire-tokens" makes every granted token expire; the others act on
        /// the access control system.
        /// </summary>
        public string Perform(string line)
        {
            if (line.Trim() == "expire-tokens")
            {
                lock (m_tokens)
                {
                    m_tokens.Clear();
                }
                return "All tokens expired.";
            }
            return System.Perform(line);
        }

        private void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }
                new Thread(() => Handle(context)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers one request: JSON, bytes or no content; an exception answers its status with an
        /// ACMSExceptionData body.
        /// </summary>
        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                object result = Route(context.Request, segments, body);

                if (result == null)
                {
                    response.StatusCode = (int)HttpStatusCode.NoContent;
                }
                else if (result is byte[])
                {
                    Write(response, HttpStatusCode.OK, "application/octet-stream", (byte[])result);
                }
                else
                {
                    Write(response, HttpStatusCode.OK, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result)));
                }
            }
            catch (Exception ex)
            {
                var status = ex is UnauthorizedAccessException ? HttpStatusCode.Unauthorized
                    : ex is KeyNotFoundException ? HttpStatusCode.NotFound
                    : ex is ArgumentException || ex is JsonException || ex is NotSupportedException || ex is InvalidOperationException ? HttpStatusCode.BadRequest
                    : HttpStatusCode.InternalServerError;
                try
                {
                    Write(response, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ToExceptionData(ex))));
                }
                catch (Exception)
                {
                    // The caller has gone.
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The error body for an exception thrown here, with its inner exceptions.
        /// </summary>
        private static ACMSExceptionData ToExceptionData(Exception ex)
        {
            return ex == null ? null : new ACMSExceptionData
            {
                ExceptionType = ex.GetType().FullName,
                Message = ex.Message,
                StackTrace = ex.StackTrace,
                InnerException = ToExceptionData(ex.InnerException)
            };
        }

        private static void Write(HttpListenerResponse response, HttpStatusCode status, string contentType, byte[] bytes)
        {
            response.StatusCode = (int)status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private object Route(HttpListenerRequest request, string[] s, string body)
        {
            Func<string, int, string, bool> at = (method, count, prefix) =>
                request.HttpMethod == method && s.Length == count && string.Join("/", s).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            Func<int, Guid> id = i => Guid.Parse(s[i]);

            if (s.Length < 2 || !string.Equals(s[0], "ACMServer", StringComparison.OrdinalIgnoreCase))
            {
                throw new KeyNotFoundException($"No route {request.Url.AbsolutePath}.");
            }

            if (at("POST", 2, "ACMServer/token"))
            {
                return GrantToken(body);
            }

            Authorize(request);

            if (at("GET", 2, "ACMServer/Configuration"))
            {
                return System.GetConfigurationAnswer($"http://127.0.0.1:{Port}/");
            }
            if (at("GET", 2, "ACMServer/Notifications"))
            {
                long after;
                int wait;
                long.TryParse(request.QueryString["after"], out after);
                int.TryParse(request.QueryString["wait"], out wait);
                return GetNotifications(request.QueryString["after"] == null ? -1 : after, Math.Min(wait, c_nMaxWaitSeconds));
            }

            string action = s.Length > 3 ? s[3] : null;
            if (s[1].Equals("Plugins", StringComparison.OrdinalIgnoreCase) && s.Length >= 3)
            {
                var pluginId = id(2);
                switch (request.HttpMethod + " " + action + (s.Length > 4 ? "/" : ""))
                {
                    case "GET ":
                        return System.GetPlugin(pluginId);
                    case "GET Icons":
                        return System.GetIcons(pluginId);
                    case "GET Icons/":
                        return System.GetIcon(pluginId, s[4]);
                    case "POST Init":
                    case "POST Close":
                        System.GetPlugin(pluginId);
                        return null;
                    case "POST ValidateProperties":
                        return System.ValidateProperties(pluginId, Read<List<ACMSProperty>>(body));
                }
            }

            if (at("POST", 2, "ACMServer/Systems"))
            {
                return System.CreateSystem(Read<ACMSSystemCreateRequest>(body));
            }

            if (s[1].Equals("Systems", StringComparison.OrdinalIgnoreCase) && s.Length >= 3)
            {
                var systemId = id(2);
                string route = request.HttpMethod + " " + string.Join("/", s.Skip(3));
                switch (route)
                {
                    case "GET ":
                        return System.GetSystem(systemId);
                    case "POST Init":
                        System.InitSystem(systemId, Read<ACMSConfiguration>(body));
                        return null;
                    case "POST Close":
                        System.CloseSystem(systemId);
                        return null;
                    case "POST Properties":
                        System.SetProperties(systemId, Read<List<ACMSProperty>>(body));
                        return null;
                    case "GET PersonalizedLoginSupported":
                        return System.GetSystem(systemId).PersonalizedLoginSupported;
                    case "POST Connect":
                    case "POST Disconnect":
                        System.Connect(systemId, action == "Connect");
                        return null;
                    case "POST ConfigurationUpdate":
                        System.ConfigurationUpdated(systemId);
                        return null;
                    case "POST ValidateUserCredentials":
                        System.GetSystem(systemId);
                        return System.ValidateUser(Read<ACMSUserCredentials>(body));
                    case "POST ApplyConfiguration":
                        System.ApplyConfiguration(systemId, Read<ACMSConfiguration>(body));
                        return null;
                    case "POST FetchConfiguration/Start":
                        System.StartFetch(systemId);
                        return null;
                    case "POST FetchConfiguration/Cancel":
                        System.CancelFetch(systemId);
                        return null;
                    case "POST FetchPersonalizedConfiguration/Start":
                        return System.StartPersonalizedFetch(systemId, Read<ACMSUserCredentials>(body));
                    case "POST FetchPersonalizedConfiguration/Cancel":
                        System.CancelPersonalizedFetch(systemId, Read<ACMSUserCredentials>(body)?.UserName);
                        return null;
                    case "POST OperationableInstances/EnabledState":
                    case "POST EventTypes/EnabledState":
                        System.SetEnabledStates(systemId, action == "EventTypes", Read<List<Tuple<string, bool>>>(body));
                        return null;
                    case "POST CredentialHolders/Search":
                        System.GetSystem(systemId);
                        return System.Search(Read<ACMSSearchCredentialHoldersFilter>(body));
                    case "POST Commands":
                        return System.ExecuteCommand(systemId, Read<ACMSCommandRequest>(body));
                    case "POST States":
                        System.GetSystem(systemId);
                        return System.GetStates(Read<List<string>>(body));
                    case "POST Alarms":
                        System.AlarmChanged(systemId, Read<ACMSAlarmChangedEventArgs>(body));
                        return null;
                }

                if (request.HttpMethod == "GET" && action == "Pictures" && s.Length == 5)
                {
                    System.GetSystem(systemId);
                    return System.GetPicture(s[4]);
                }
                if (request.HttpMethod == "GET" && action == "CredentialHolders" && (s.Length == 5 || (s.Length == 6 && s[5] == "Image")))
                {
                    System.GetSystem(systemId);
                    return s.Length == 5 ? (object)System.GetCredentialHolder(s[4]) : System.GetPictureOfHolder(s[4]);
                }
            }

            throw new KeyNotFoundException($"No route {request.HttpMethod} {request.Url.AbsolutePath}.");
        }

        private static T Read<T>(string body)
        {
            return JsonConvert.DeserializeObject<T>(body);
        }

        #endregion

        #region Tokens

        /// <summary>
        /// A plain stand-in for the sign-in service: any password grant gets a token.
        /// </summary>
        private object GrantToken(string body)
        {
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : string.Empty);
            string grantType;
            if (!form.TryGetValue("grant_type", out grantType) || grantType != "password")
            {
                throw new ArgumentException("grant_type must be password.");
            }

            string token = Guid.NewGuid().ToString("N");
            lock (m_tokens)
            {
                m_tokens[token] = DateTime.UtcNow.AddSeconds(m_data.TokenLifetime);
            }
            return new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = m_data.TokenLifetime };
        }

        private void Authorize(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            DateTime expires;
            lock (m_tokens)
            {
                if (token == null || !m_tokens.TryGetValue(token, out expires) || expires < DateTime.UtcNow)
                {
                    throw new UnauthorizedAccessException("A valid bearer token is required.");
                }
            }
        }

        #endregion

        #region Notifications

        private void Notify(Guid systemId, string type, object args)
        {
            lock (m_notifications)
            {
                m_notifications.Add(new ACMSNotification { Sequence = ++m_nSequence, SystemId = systemId, Type = type, Data = JToken.FromObject(args) });
                if (m_notifications.Count > c_nKeptNotifications)
                {
                    m_notifications.RemoveAt(0);
                }
                Monitor.PulseAll(m_notifications);
            }
        }

        /// <summary>
        /// The notifications after a sequence number, waiting up to wait seconds for one. Answers
        /// at once with none for a negative number or one past the last (a poller of an earlier
        /// run), so the poller learns the last number.
        /// </summary>
        private ACMSNotifications GetNotifications(long after, int wait)
        {
            var deadline = DateTime.UtcNow.AddSeconds(wait);
            lock (m_notifications)
            {
                if (after >= 0 && after <= m_nSequence)
                {
                    while (m_nSequence == after && !m_fStopped)
                    {
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            break;
                        }
                        Monitor.Wait(m_notifications, left);
                    }
                }
                return new ACMSNotifications
                {
                    Last = m_nSequence,
                    Notifications = after < 0 ? new List<ACMSNotification>() : m_notifications.Where(n => n.Sequence > after).ToList()
                };
            }
        }

        #endregion
    }
}
