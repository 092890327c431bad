// Stand-in for the ACM Server (see Program.cs): the access control system it serves, held in
// memory from the data file. Commands and operator actions change it and raise notifications.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.Plugins;

namespace Calbevia.ACMServer.Stub
{
    /// <summary>
    /// The access control system and the plugin systems created on it. Every member is called
    /// under the server's lock-free entry points and locks the system itself.
    /// </summary>
    public class AccessControlSystem
    {
        #region Nested types

        /// <summary>
        /// One system a plugin created (per plugin and key), with what the plugin told it.
        /// </summary>
        private class PluginSystem
        {
            public Guid Id;
            public Guid PluginId;
            public bool WantsConnection;
            public ACMSConfiguration InitConfiguration;
            public ACMSConfiguration AppliedConfiguration;
            public List<ACMSProperty> Properties = new List<ACMSProperty>();
            public HashSet<string> DisabledInstances = new HashSet<string>();
            public HashSet<string> DisabledEventTypes = new HashSet<string>();
            public CancellationTokenSource Fetch;
            public Dictionary<string, CancellationTokenSource> PersonalizedFetches = new Dictionary<string, CancellationTokenSource>();
            public List<ACMSAlarm> Alarms = new List<ACMSAlarm>();
        }

        #endregion

        #region Fields

        /// <summary>
        /// Pause between the steps of a configuration fetch, so that a cancel can land.
        /// </summary>
        private const int c_nFetchStepMilliseconds = 50;

        private readonly object m_lock = new object();
        private readonly AccessControlData m_data;
        private readonly Action<Guid, string, object> m_notify;
        private readonly Dictionary<Guid, PluginSystem> m_systems = new Dictionary<Guid, PluginSystem>();
        private readonly Dictionary<string, List<string>> m_states;
        private bool m_fLinkUp = true;

        #endregion

        #region Constructors

        /// <summary>
        /// notify(systemId, notification type, event args) hands a notification to the server.
        /// </summary>
        public AccessControlSystem(AccessControlData data, Action<Guid, string, object> notify)
        {
            m_data = data;
            m_notify = notify;
            m_states = data.System.States.ToDictionary(p => p.Key, p => p.Value.ToList());
        }

        #endregion

        #region Plugins

        public object GetConfigurationAnswer(string baseUri)
        {
            return new
            {
                m_data.Name,
                Plugins = m_data.Definitions.Select(d => new
                {
                    d.Id,
                    d.Name,
                    d.Manufacturer,
                    d.Version,
                    PluginVersion = d.Version,
                    Uri = baseUri,
                    Plugins = d.Plugins.Select(id => new ACMSPluginBase { Id = FindPlugin(id).Id }).ToList()
                }).ToList()
            };
        }

        public ACMSPlugin GetPlugin(Guid pluginId)
        {
            var plugin = FindPlugin(pluginId);
            return new ACMSPlugin
            {
                Id = plugin.Id,
                Name = plugin.Name,
                Version = plugin.Version,
                Categories = plugin.Categories,
                PropertyDefinitions = plugin.PropertyDefinitions
            };
        }

        public List<ACMSIconKey> GetIcons(Guid pluginId)
        {
            return FindPlugin(pluginId).Icons.Select(i => new ACMSIconKey { Key = i }).ToList();
        }

        public byte[] GetIcon(Guid pluginId, string key)
        {
            var icon = FindPlugin(pluginId).Icons.FirstOrDefault(i => string.Equals(i, key, StringComparison.OrdinalIgnoreCase));
            return ReadDataFile(icon, $"Plugin {pluginId} has no icon \"{key}\".");
        }

        /// <summary>
        /// Checks the properties against the plugin's property definitions (value types and
        /// limits) and rules; the first property that fails is answered.
        /// </summary>
        public ACMSPropertyValidationResult ValidateProperties(Guid pluginId, List<ACMSProperty> properties)
        {
            var plugin = FindPlugin(pluginId);
            properties = properties ?? new List<ACMSProperty>();
            Func<string, string> valueOf = key => properties.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;

            foreach (var definition in plugin.PropertyDefinitions)
            {
                string value = valueOf(definition.Key);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                string strError = null;
                var limits = definition.ValueTypeProperties ?? Enumerable.Empty<ACMSProperty>();
                switch (definition.ValueType.ToString())
                {
                    case "Integer":
                        int n;
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                        {
                            strError = $"{definition.DisplayName} must be a whole number.";
                        }
                        else if ((limits.GetPropertyValue<int?>("MinValue") ?? int.MinValue) > n || (limits.GetPropertyValue<int?>("MaxValue") ?? int.MaxValue) < n)
                        {
                            strError = $"{definition.DisplayName} is out of range.";
                        }
                        break;
                    case "Boolean":
                        bool f;
                        if (!bool.TryParse(value, out f))
                        {
                            strError = $"{definition.DisplayName} must be true or false.";
                        }
                        break;
                    case "Enumeration":
                        if (!limits.Any(p => p.Key == value))
                        {
                            strError = $"{definition.DisplayName} must be one of: {string.Join(", ", limits.Select(p => p.Key))}.";
                        }
                        break;
                }

                if (strError != null)
                {
                    return new ACMSPropertyValidationResult(definition.Key, strError);
                }
            }

            foreach (var rule in plugin.Rules)
            {
                string value = valueOf(rule.Key);
                bool fFailed = string.IsNullOrEmpty(value)
                    ? rule.Required
                    : rule.Pattern != null && !Regex.IsMatch(value, rule.Pattern);
                if (fFailed)
                {
                    return new ACMSPropertyValidationResult(rule.Key, rule.Message ?? $"{rule.Key} is not valid.");
                }
            }

            return new ACMSPropertyValidationResult();
        }

        #endregion

        #region Systems

        /// <summary>
        /// The system of a plugin and key is the key itself; creating it again finds it.
        /// </summary>
        public Guid CreateSystem(ACMSSystemCreateRequest request)
        {
            FindPlugin(request.PluginId);
            if (request.SystemKey == Guid.Empty)
            {
                throw new ArgumentException("A system needs a key.");
            }

            lock (m_lock)
            {
                PluginSystem system;
                if (m_systems.TryGetValue(request.SystemKey, out system) && system.PluginId != request.PluginId)
                {
                    throw new InvalidOperationException($"System {request.SystemKey} belongs to another plugin.");
                }
                if (system == null)
                {
                    m_systems[request.SystemKey] = new PluginSystem { Id = request.SystemKey, PluginId = request.PluginId };
                }
                return request.SystemKey;
            }
        }

        public void InitSystem(Guid systemId, ACMSConfiguration configuration)
        {
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                system.InitConfiguration = configuration;
            }
        }

        /// <summary>
        /// Ends the system's fetches and connection and removes it; the plugin creates it again
        /// to use it.
        /// </summary>
        public void CloseSystem(Guid systemId)
        {
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                system.Fetch?.Cancel();
                foreach (var fetch in system.PersonalizedFetches.Values)
                {
                    fetch.Cancel();
                }
                m_systems.Remove(systemId);
            }
        }

        public void SetProperties(Guid systemId, List<ACMSProperty> properties)
        {
            lock (m_lock)
            {
                FindSystem(systemId).Properties = properties ?? new List<ACMSProperty>();
            }
        }

        public ACMSSystemInfo GetSystem(Guid systemId)
        {
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                return new ACMSSystemInfo
                {
                    Id = system.Id,
                    CredentialHolderImageOverrideEnabled = m_data.System.CredentialHolderImageOverrideEnabled,
                    CredentialHolderSearchSupported = m_data.System.CredentialHolderSearchSupported,
                    PersonalizedLoginSupported = m_data.System.PersonalizedLoginSupported
                };
            }
        }

        /// <summary>
        /// The system is connected while it wants to be and the server's link to the access
        /// control system is up; each change is notified.
        /// </summary>
        public void Connect(Guid systemId, bool fConnect)
        {
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                system.WantsConnection = fConnect;
                Notify(system.Id, ACMSNotificationTypes.SystemConnectionStateChanged, new ACMSSystemConnectionStateChangedEventArgs(IsConnected(system)));
            }
        }

        public void ConfigurationUpdated(Guid systemId)
        {
            lock (m_lock)
            {
                FindSystem(systemId);
            }
        }

        public void ApplyConfiguration(Guid systemId, ACMSConfiguration configuration)
        {
            lock (m_lock)
            {
                FindSystem(systemId).AppliedConfiguration = configuration;
            }
        }

        public void SetEnabledStates(Guid systemId, bool fEventTypes, List<Tuple<string, bool>> changes)
        {
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                var disabled = fEventTypes ? system.DisabledEventTypes : system.DisabledInstances;
                foreach (var change in changes ?? new List<Tuple<string, bool>>())
                {
                    if (change.Item2)
                    {
                        disabled.Remove(change.Item1);
                    }
                    else
                    {
                        disabled.Add(change.Item1);
                    }
                }
            }
        }

        public void AlarmChanged(Guid systemId, ACMSAlarmChangedEventArgs args)
        {
            if (args?.Alarm == null)
            {
                throw new ArgumentException("No alarm.");
            }

            lock (m_lock)
            {
                var alarms = FindSystem(systemId).Alarms;
                alarms.RemoveAll(a => a.Id == args.Alarm.Id);
                alarms.Add(args.Alarm);
            }
        }

        #endregion

        #region Configuration fetch

        /// <summary>
        /// Notifies progress, then the configuration; a cancel ends the fetch with an error.
        /// </summary>
        public void StartFetch(Guid systemId)
        {
            CancellationTokenSource cancel;
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                system.Fetch?.Cancel();
                system.Fetch = cancel = new CancellationTokenSource();
            }

            RunFetch(systemId, null, cancel.Token, (progress, message, error, configuration) =>
                Notify(systemId, ACMSNotificationTypes.FetchConfigurationStatusChanged, new ACMSFetchConfigurationStatusChangedEventArgs
                {
                    SystemId = systemId,
                    Progress = progress,
                    ProgressMessage = message,
                    ErrorMessage = error,
                    Configuration = configuration
                }));
        }

        public void CancelFetch(Guid systemId)
        {
            lock (m_lock)
            {
                FindSystem(systemId).Fetch?.Cancel();
            }
        }

        /// <summary>
        /// The configuration a user sees: the units the user may use. False for a wrong user or
        /// password.
        /// </summary>
        public bool StartPersonalizedFetch(Guid systemId, ACMSUserCredentials credentials)
        {
            var user = FindUser(credentials.UserName, credentials.Password);
            if (user == null)
            {
                return false;
            }

            CancellationTokenSource cancel;
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                CancellationTokenSource previous;
                if (system.PersonalizedFetches.TryGetValue(user.UserName, out previous))
                {
                    previous.Cancel();
                }
                system.PersonalizedFetches[user.UserName] = cancel = new CancellationTokenSource();
            }

            RunFetch(systemId, user, cancel.Token, (progress, message, error, configuration) =>
                Notify(systemId, ACMSNotificationTypes.FetchPersonalizedConfigurationStatusChanged, new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs
                {
                    SystemId = systemId,
                    UserName = user.UserName,
                    Progress = progress,
                    ProgressMessage = message,
                    ErrorMessage = error,
                    Configuration = configuration,
                    ConfigVersion = configuration == null ? null : configuration.Timestamp.Ticks.ToString(CultureInfo.InvariantCulture)
                }));
            return true;
        }

        public void CancelPersonalizedFetch(Guid systemId, string userName)
        {
            lock (m_lock)
            {
                CancellationTokenSource fetch;
                if (FindSystem(systemId).PersonalizedFetches.TryGetValue(userName ?? string.Empty, out fetch))
                {
                    fetch.Cancel();
                }
            }
        }

        private void RunFetch(Guid systemId, UserData user, CancellationToken cancel, Action<int, string, string, ACMSConfiguration> report)
        {
            var dtStart = DateTime.UtcNow;
            Task.Run(() =>
            {
                try
                {
                    report(0, "Reading the server", null, null);
                    Task.Delay(c_nFetchStepMilliseconds, cancel).Wait();
                    report(50, "Reading the units", null, null);
                    Task.Delay(c_nFetchStepMilliseconds, cancel).Wait();

                    ACMSConfiguration configuration;
                    lock (m_lock)
                    {
                        cancel.ThrowIfCancellationRequested();
                        configuration = BuildConfiguration(user);
                    }
                    configuration.RequestStart = dtStart;
                    report(100, null, null, configuration);
                }
                catch (Exception) when (cancel.IsCancellationRequested)
                {
                    report(0, null, "The configuration fetch was cancelled.", null);
                }
                catch (Exception ex)
                {
                    report(0, null, ex.Message, null);
                }
            });
        }

        private ACMSConfiguration BuildConfiguration(UserData user)
        {
            var s = m_data.System;
            var units = s.Units.Where(u => user?.Units == null || user.Units.Contains(u.Id));
            return new ACMSConfiguration(DateTime.UtcNow, new ACMSElement[] { s.ServerType, s.Server }
                .Concat(s.CommandTypes).Concat(s.StateTypes).Concat(s.EventTypes).Concat(s.UnitTypes).Concat(units));
        }

        #endregion

        #region Commands and states

        /// <summary>
        /// Runs a command on a unit or the server (as the user, when one is given): the command's
        /// effect changes the instance's state, which is notified with the effect's event.
        /// </summary>
        public ACMSCommandResult ExecuteCommand(Guid systemId, ACMSCommandRequest request)
        {
            lock (m_lock)
            {
                var system = FindSystem(systemId);
                if (!IsConnected(system))
                {
                    return new ACMSCommandResult(false, "The system is not connected.");
                }

                if (request.UserName != null)
                {
                    var user = FindUser(request.UserName, request.Password);
                    if (user == null)
                    {
                        return new ACMSCommandResult(false, "Wrong user name or password.");
                    }
                    if (user.Units != null && !user.Units.Contains(request.OperationableInstanceId))
                    {
                        return new ACMSCommandResult(false, $"{user.UserName} may not command {request.OperationableInstanceId}.");
                    }
                }

                IEnumerable<string> supported;
                IEnumerable<string> unsupported;
                if (!FindInstance(request.OperationableInstanceId, out supported, out unsupported))
                {
                    return new ACMSCommandResult(false, $"Unknown instance {request.OperationableInstanceId}.");
                }

                Effect effect;
                if (!supported.Contains(request.CommandTypeId) || unsupported.Contains(request.CommandTypeId) || !m_data.System.Effects.TryGetValue(request.CommandTypeId, out effect))
                {
                    return new ACMSCommandResult(false, $"{request.OperationableInstanceId} does not support command {request.CommandTypeId}.");
                }

                Apply(request.OperationableInstanceId, effect, null);
                return new ACMSCommandResult(true, null);
            }
        }

        public List<ACMSState> GetStates(List<string> instanceIds)
        {
            lock (m_lock)
            {
                return (instanceIds ?? new List<string>()).Where(m_states.ContainsKey).Select(GetState).ToList();
            }
        }

        /// <summary>
        /// Sets the effect's state on the instance and raises its event, notifying each connected
        /// system that has the instance and event type enabled.
        /// </summary>
        private void Apply(string instanceId, Effect effect, IEnumerable<string> relatedHolderIds)
        {
            if (effect.State != null)
            {
                List<string> states;
                if (!m_states.TryGetValue(instanceId, out states))
                {
                    m_states[instanceId] = states = new List<string>();
                }
                states.RemoveAll(effect.Replaces.Contains);
                if (!states.Contains(effect.State))
                {
                    states.Add(effect.State);
                }
            }

            var state = GetState(instanceId);
            var evt = effect.Event == null ? null : new ACMSEvent(Guid.NewGuid().ToString(), effect.Event, instanceId, DateTime.UtcNow,
                effect.Message ?? effect.Event, null, relatedHolderIds ?? new string[0], new[] { instanceId }, new ACMSProperty[0]);

            foreach (var system in m_systems.Values.Where(s => IsConnected(s) && !s.DisabledInstances.Contains(instanceId)))
            {
                if (effect.State != null)
                {
                    Notify(system.Id, ACMSNotificationTypes.StatesChanged, new ACMSStatesChangedEventArgs(new[] { state }));
                }
                if (evt != null && !system.DisabledEventTypes.Contains(evt.EventTypeId))
                {
                    Notify(system.Id, ACMSNotificationTypes.EventsOccurred, new ACMSEventsOccurredEventArgs(new[] { evt }));
                }
            }
        }

        /// <summary>
        /// The icon of an instance's state is that of its last state type with an icon.
        /// </summary>
        private ACMSState GetState(string instanceId)
        {
            var states = m_states[instanceId];
            var iconKey = states.Select(id => m_data.System.StateTypes.FirstOrDefault(t => t.Id == id)?.IconKey).LastOrDefault(k => k != null);
            return new ACMSState(instanceId, states.ToList(), iconKey, new ACMSProperty[0]);
        }

        /// <summary>
        /// The command types of an instance are those of its type, less its unsupported ones.
        /// </summary>
        private bool FindInstance(string instanceId, out IEnumerable<string> supported, out IEnumerable<string> unsupported)
        {
            var s = m_data.System;
            var unit = s.Units.FirstOrDefault(u => u.Id == instanceId);
            if (unit != null)
            {
                supported = s.UnitTypes.FirstOrDefault(t => t.Id == unit.InstanceTypeId)?.CommandTypeIds ?? new string[0];
                unsupported = unit.UnsupportedCommandTypeIds ?? new string[0];
                return true;
            }
            if (s.Server != null && s.Server.Id == instanceId)
            {
                supported = s.ServerType?.CommandTypeIds ?? new string[0];
                unsupported = s.Server.UnsupportedCommandTypeIds ?? new string[0];
                return true;
            }
            supported = unsupported = null;
            return false;
        }

        #endregion

        #region Credential holders and users

        public ACMSCredentialHolder GetCredentialHolder(string holderId)
        {
            lock (m_lock)
            {
                return FindHolder(holderId);
            }
        }

        public byte[] GetPicture(string pictureKey)
        {
            lock (m_lock)
            {
                if (!m_data.System.CredentialHolders.Any(h => h.PictureKey == pictureKey))
                {
                    throw new KeyNotFoundException($"No picture \"{pictureKey}\".");
                }
            }
            return ReadDataFile(pictureKey, $"No picture \"{pictureKey}\".");
        }

        public byte[] GetPictureOfHolder(string holderId)
        {
            string pictureKey;
            lock (m_lock)
            {
                pictureKey = FindHolder(holderId).PictureKey;
            }
            return ReadDataFile(pictureKey, $"Credential holder {holderId} has no picture.");
        }

        /// <summary>
        /// Holders whose name or id contains the text (any case), at most SearchLimit of them;
        /// PartialResult tells that more matched.
        /// </summary>
        public ACMSCredentialHolderSearchResults Search(ACMSSearchCredentialHoldersFilter filter)
        {
            if (!m_data.System.CredentialHolderSearchSupported)
            {
                throw new NotSupportedException("Credential holder search is not supported.");
            }

            string text = filter?.SearchString ?? string.Empty;
            int nLimit = filter == null || filter.SearchLimit <= 0 ? int.MaxValue : filter.SearchLimit;
            lock (m_lock)
            {
                var matches = m_data.System.CredentialHolders
                    .Where(h => (h.Name ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || h.Id.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                return new ACMSCredentialHolderSearchResults(
                    matches.Take(nLimit).Select(h => new ACMSCredentialHolderSearchResult(h.Id, h.Name, h.PictureKey, h.CredentialHolderRoles)).ToList(),
                    matches.Count > nLimit);
            }
        }

        public bool ValidateUser(ACMSUserCredentials credentials)
        {
            return FindUser(credentials?.UserName, credentials?.Password) != null;
        }

        #endregion

        #region Operator actions

        /// <summary>
        /// Carries out one operator action typed on the console and answers what happened.
        /// </summary>
        public string Perform(string line)
        {
            var words = (line ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }

            lock (m_lock)
            {
                string rest = words.Length > 2 ? string.Join(" ", words.Skip(2)) : null;
                switch (words[0].ToLowerInvariant())
                {
                    case "swipe":
                        return Swipe(Arg(words, 1), Arg(words, 2));
                    case "force":
                        Apply(Unit(Arg(words, 1)), Effect("force"), null);
                        return $"Door {words[1]} forced.";
                    case "ack":
                        return Acknowledge(Arg(words, 1), rest);
                    case "holder":
                        return ChangeHolder(Arg(words, 1), rest);
                    case "remove":
                        return RemoveHolder(Arg(words, 1));
                    case "disconnect":
                    case "connect":
                        return SetLink(words[0] == "connect");
                    default:
                        return "Unknown action. Actions: swipe <unit> <holder> | force <unit> | ack <alarm or event id> [comment] | " +
                               "holder <id> <name> | remove <holder> | disconnect | connect | expire-tokens | quit";
                }
            }
        }

        private string Swipe(string unitId, string holderId)
        {
            var holder = m_data.System.CredentialHolders.FirstOrDefault(h => h.Id == holderId);
            Apply(Unit(unitId), Effect(holder != null ? "swipe" : "swipe-denied"), new[] { holderId });
            return holder != null ? $"Access granted to {holder.Name} at {unitId}." : $"Access denied to card {holderId} at {unitId}.";
        }

        /// <summary>
        /// Sets the acknowledged state on the alarms kept for the alarm or event id and notifies
        /// the systems that posted them.
        /// </summary>
        private string Acknowledge(string id, string comment)
        {
            var state = m_data.System.AcknowledgedAlarmState ?? new AlarmStateData { StateId = 4, StateName = "In progress" };
            int nCount = 0;
            foreach (var system in m_systems.Values)
            {
                foreach (var alarm in system.Alarms.Where(a => a.Id.ToString() == id || a.ExternalEventId == id))
                {
                    alarm.StateId = state.StateId;
                    alarm.StateName = state.StateName;
                    alarm.Update = new ACMSAlarmUpdate { Comment = comment, Operator = "operator", StateId = state.StateId, StateName = state.StateName, Timestamp = DateTime.UtcNow };
                    Notify(system.Id, ACMSNotificationTypes.AlarmChanged, new ACMSAlarmChangedEventArgs(alarm));
                    nCount++;
                }
            }
            return $"{nCount} alarm(s) acknowledged.";
        }

        /// <summary>
        /// Renames a credential holder, or adds one with a new id.
        /// </summary>
        private string ChangeHolder(string holderId, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Usage: holder <id> <name>";
            }
            var holder = m_data.System.CredentialHolders.FirstOrDefault(h => h.Id == holderId);
            if (holder == null)
            {
                holder = new ACMSCredentialHolder(holderId, name, new string[0], null, new ACMSProperty[0]);
                m_data.System.CredentialHolders.Add(holder);
            }
            holder.Name = name;
            NotifyConnected(ACMSNotificationTypes.CredentialHoldersChanged, new ACMSCredentialHoldersChangedEventArgs(new[] { holder }));
            return $"Credential holder {holderId} is now {name}.";
        }

        private string RemoveHolder(string holderId)
        {
            if (m_data.System.CredentialHolders.RemoveAll(h => h.Id == holderId) == 0)
            {
                return $"No credential holder {holderId}.";
            }
            NotifyConnected(ACMSNotificationTypes.CredentialHoldersInvalidated, new ACMSCredentialHoldersInvalidatedEventArgs(new[] { holderId }));
            return $"Credential holder {holderId} removed.";
        }

        /// <summary>
        /// The server's link to the access control system drops or comes back; the systems that
        /// want a connection are notified.
        /// </summary>
        private string SetLink(bool fUp)
        {
            m_fLinkUp = fUp;
            foreach (var system in m_systems.Values.Where(s => s.WantsConnection))
            {
                Notify(system.Id, ACMSNotificationTypes.SystemConnectionStateChanged, new ACMSSystemConnectionStateChangedEventArgs(fUp));
            }
            return fUp ? "Connection restored." : "Connection dropped.";
        }

        private static string Arg(string[] words, int nIndex)
        {
            if (words.Length <= nIndex)
            {
                throw new ArgumentException($"{words[0]}: argument {nIndex} is missing.");
            }
            return words[nIndex];
        }

        private string Unit(string unitId)
        {
            if (!m_data.System.Units.Any(u => u.Id == unitId))
            {
                throw new KeyNotFoundException($"No unit {unitId}.");
            }
            return unitId;
        }

        private Effect Effect(string name)
        {
            Effect effect;
            if (!m_data.System.Effects.TryGetValue(name, out effect))
            {
                throw new KeyNotFoundException($"The data file has no effect \"{name}\".");
            }
            return effect;
        }

        #endregion

        #region Helpers

        private bool IsConnected(PluginSystem system)
        {
            return system.WantsConnection && m_fLinkUp;
        }

        private void Notify(Guid systemId, string type, object args)
        {
            m_notify(systemId, type, args);
        }

        private void NotifyConnected(string type, object args)
        {
            foreach (var system in m_systems.Values.Where(IsConnected))
            {
                Notify(system.Id, type, args);
            }
        }

        private PluginData FindPlugin(Guid pluginId)
        {
            var plugin = m_data.Plugins.FirstOrDefault(p => p.Id == pluginId);
            if (plugin == null)
            {
                throw new KeyNotFoundException($"No plugin {pluginId}.");
            }
            return plugin;
        }

        private PluginSystem FindSystem(Guid systemId)
        {
            PluginSystem system;
            if (!m_systems.TryGetValue(systemId, out system))
            {
                throw new KeyNotFoundException($"No system {systemId}.");
            }
            return system;
        }

        private ACMSCredentialHolder FindHolder(string holderId)
        {
            var holder = m_data.System.CredentialHolders.FirstOrDefault(h => h.Id == holderId);
            if (holder == null)
            {
                throw new KeyNotFoundException($"No credential holder {holderId}.");
            }
            return holder;
        }

        private UserData FindUser(string userName, string password)
        {
            return m_data.System.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase) && u.Password == password);
        }

        /// <summary>
        /// Reads a file of the data folder; a name with a path in it is refused.
        /// </summary>
        private byte[] ReadDataFile(string fileName, string notFound)
        {
            if (string.IsNullOrEmpty(fileName) || fileName != Path.GetFileName(fileName) || !File.Exists(Path.Combine(m_data.Folder, fileName)))
            {
                throw new KeyNotFoundException(notFound);
            }
            return File.ReadAllBytes(Path.Combine(m_data.Folder, fileName));
        }

        #endregion
    }
}
