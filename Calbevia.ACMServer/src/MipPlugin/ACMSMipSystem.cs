/*
 * Adapts one ACMServer system to the XProtect access control plugin model. Init creates six
 * managers, one for each area, and caches the configuration. SetProperties may switch to a new
 * connection profile, which replaces the client and system Id. It then uses internalInit to attach
 * every client notification to those managers, which is why it depends on Init having run first.
 * Alarm state flows both ways: server alarm changes update the matching VMS alarms, and VMS
 * repository changes are posted back to the server. Close detaches the handlers and closes the
 * system on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.MipPlugin.Managers;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using VideoOS.Platform.AccessControl.Alarms;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipPlugin
{
    public class ACMSMipSystem : ACSystem, ISystem
    {
        private static readonly ILog Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Server-side system key. updateConnProfileDataMembers replaces it on a profile change,
        /// and alarm notifications are checked against it.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Also replaced on a profile change; the previous client is disposed once the new one has
        /// created the system.
        /// </summary>
        public ACMServerClient Client { get; internal set; }

        private string m_ConnProfileName;
        private string m_MipPluginName;
        /// <summary>
        /// updateConnProfileDataMembers refuses to switch profiles while this is still Empty.
        /// </summary>
        private Guid m_MipPluginId = Guid.Empty;
        /// <summary>
        /// Cached by Init and reused by internalInit each time SetProperties re-initialises the
        /// system.
        /// </summary>
        private ACConfiguration m_InitConfiguration;

        /// <summary>
        /// Base-class views of the managers. The explicit ISystem members below return the same
        /// instances with their concrete types, which is how EnablePerformanceMetrics reaches the
        /// event manager's metrics flag.
        /// </summary>
        public override ACConnectionManager ConnectionManager { get { return _connectionManager; } }
        public override ACConfigurationManager ConfigurationManager { get { return _configurationManager; } }
        public override ACCredentialHolderManager CredentialHolderManager { get { return _credentialHolderManager; } }
        public override ACCommandManager CommandManager { get { return _commandManager; } }
        public override ACStateManager StateManager { get { return _stateManager; } }
        public override ACEventManager EventManager { get { return _eventManager; } }


        private ACMSMipPluginConnectionManager _connectionManager;
        private ACMSMipPluginConfigurationManager _configurationManager;
        private ACMSMipPluginCredentialHolderManager _credentialHolderManager;
        private ACMSMipPluginCommandManager _commandManager;
        private ACMSMipPluginStateManager _stateManager;
        private ACMSMipPluginEventManager _eventManager;

        private List<ACExternalCommand> _externalCommands = new List<ACExternalCommand>();
        public override IEnumerable<ACExternalCommand> ExternalCommands { get { return _externalCommands; } }

        ACMSMipPluginConnectionManager ISystem.ConnectionManager { get { return _connectionManager; } }
        ACMSMipPluginConfigurationManager ISystem.ConfigurationManager { get { return _configurationManager; } }
        ACMSMipPluginCredentialHolderManager ISystem.CredentialHolderManager { get { return _credentialHolderManager; } }
        ACMSMipPluginCommandManager ISystem.CommandManager { get { return _commandManager; } }
        ACMSMipPluginStateManager ISystem.StateManager { get { return _stateManager; } }
        ACMSMipPluginEventManager ISystem.EventManager { get { return _eventManager; } }

        public override bool PersonalizedLoginSupported
        {
            get
            {
                try
                {
                    // Blocks on the server call through Result. Any failure, including an
                    // AggregateException wrapping the server error, is logged and reported as
                    // supported (true).
                    return Client.PersonalizedLoginSupportedGet(Id).Result;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "ERROR: PersonalizedLoginSupported: PersonalizedLoginSupportedGet threw an error");
                    return true;
                }
            }
        }

        public ACMSMipSystem(Guid gdSystemId, ACMServerClient client, string connProfileName, Guid mipPluginId, string mipPluginName)
        {
            Id = gdSystemId;
            Client = client;
            m_ConnProfileName = connProfileName;
            m_MipPluginId = mipPluginId;
            m_MipPluginName = mipPluginName;
        }
        public override void Init(ACConfiguration configuration)
        {
            Logger.Info("Init Method for {0}", Id);

            ExceptionHelper.TryCatch(Logger, "Init: ACMServer SystemInit for " + Id.ToString(), () =>
            {
                // All six managers take this system; only the configuration manager also receives
                // the configuration.
                _connectionManager = new ACMSMipPluginConnectionManager(this);
                _configurationManager = new ACMSMipPluginConfigurationManager(this, configuration);
                _credentialHolderManager = new ACMSMipPluginCredentialHolderManager(this);
                _commandManager = new ACMSMipPluginCommandManager(this);
                _stateManager = new ACMSMipPluginStateManager(this);
                _eventManager = new ACMSMipPluginEventManager(this);
 
                // ACAlarmRepository.AlarmChanged is static, so this subscription keeps this
                // instance reachable and forwarding until Close removes it.
                addAlarmChangedHandler();

                // Store the init ACConfiguration for calling Init again after connection profile changes
                m_InitConfiguration = configuration;
            });
        }
        public override void Close()
        {
            ExceptionHelper.TryCatch(Logger, "Close: ACMServer SystemClose for " + Id.ToString(), () =>
            {
                Logger.Info("Close Method: Removing FetchConfigurationStatusChanged Event Handler for {0}", Id);
                // Handlers come off first, so the managers stop receiving client notifications
                // before SystemClose is sent.
                removeEventHandlers();

                removeAlarmChangedHandler();

                Logger.Info("Close Method: Calling SystemClose for {0}", Id);
                // Waits synchronously for the server to close the system.
                Client.SystemClose(Id).Wait();
            });
        }
        public override void SetProperties(IEnumerable<ACProperty> properties)
        {
            Logger.Info("SetProperties Method for {0}", Id);

            ExceptionHelper.TryCatch(Logger, "SetProperties: ACMServer SystemPostSetProperties for " + Id.ToString(), () =>
            {
                // Runs before the profile check, so the metrics flag is applied even when the
                // properties carry no connection profile.
                this.EnablePerformanceMetrics(properties);

                // Update data members after connection profile changes
                // This has to be done before init so that ACConfiguration data has the correct Configuration URL
                //

                ACProperty connProfileProp = getConnProfileProperty(properties);

                // Without a profile property nothing further happens: neither internalInit nor
                // SystemPostSetProperties runs.
                if (connProfileProp == null)
                {
                    Logger.Error("ERROR: SetProperties: No connection profile name property.");
                    return;
                }

                // Surrounding whitespace is trimmed. On a blank name, a failed definition load or
                // a failed system create, the client and Id stay as they were, and the steps below
                // still run.
                updateConnProfileDataMembers(connProfileProp.Value.Trim());

                // Call post setproperties
                //
                internalInit();

                // Posted only after internalInit has attached handlers and sent SystemInit for the
                // possibly new Id, so the server receives properties for an initialised system.
                Client.SystemPostSetProperties(Id, properties.ToACMS()).Wait();
            });
        }

        /// <summary>
        /// Removes all eight client subscriptions. Removing a handler that was never added does
        /// nothing, which lets internalInit call this before subscribing, so repeated SetProperties
        /// calls never attach a handler twice.
        /// </summary>
        private void removeEventHandlers()
        {
            Client.OnFetchConfigurationStatusChanged -= _configurationManager.Client_OnFetchConfigurationStatusChanged;
            Client.OnFetchPersonalizedConfigurationStatusChanged -= _configurationManager.Client_OnFetchPersonalizedConfigurationStatusChanged;
            Client.OnEventsOccured -= _eventManager.Client_OnEventsOccured;
            Client.OnAlarmChanged -= Client_OnAlarmChanged;
            Client.OnStatesChanged -= _stateManager.Client_OnStatesChanged;
            Client.OnSystemConnectionStateChanged -= _connectionManager.Client_OnSystemConnectionStateChanged;
            Client.OnCredentialHoldersChanged -= _credentialHolderManager.Client_OnCredentialHoldersChanged;
            Client.OnCredentialHoldersInvalidated -= _credentialHolderManager.Client_OnCredentialHoldersInvalidated;
        }

        private void addAlarmChangedHandler()
        {
            ACAlarmRepository.AlarmChanged += ACAlarmRepository_AlarmChanged;
        }

        private void removeAlarmChangedHandler()
        {
            ACAlarmRepository.AlarmChanged -= ACAlarmRepository_AlarmChanged;
        }

        private void EnablePerformanceMetrics(IEnumerable<ACProperty> properties)
        {
            // The key match is exact and case-sensitive, unlike the profile lookup. The first
            // match wins, and a null property list yields null.
            string s = properties?.Where(p => string.Equals(p.Key, Constants.DIAGNOSTICS_PERFORMANCE_METRICS_ENABLED_NAME)).Select(p => p.Value).FirstOrDefault();
            bool b = false;
            // bool.TryParse accepts only true or false, in any letter case. A missing value or "1"
            // leaves b false, while "TRUE" turns metrics on.
            bool.TryParse(s, out b);
            ((ISystem)this).EventManager.DiagnosticsPerformanceMetricsEnabled = b;
        }

        private ACProperty getConnProfileProperty(IEnumerable<ACProperty> properties)
        {
            foreach (ACProperty p in properties)
            {
                // Case-insensitive key match; the first matching property is returned, or null
                // when none matches.
                if (string.Compare(Constants.CONN_PROFILE_PROP_NAME, p.Key, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates connection profile data members after a connection profile name change
        /// </summary>
        private void updateConnProfileDataMembers(string connProfileName)
        {
            if (string.IsNullOrWhiteSpace(connProfileName))
            {
                Logger.Error("ERROR: updateConnProfileDataMembers: Invalid connection profile name.");
                return;
            }

            if (string.IsNullOrWhiteSpace(m_MipPluginName))
            {
                Logger.Error("ERROR: updateConnProfileDataMembers: Invalid mip plugin name.");
                return;
            }

            if (Guid.Empty == m_MipPluginId)
            {
                Logger.Error("ERROR: updateConnProfileDataMembers: Invalid mip plugin Id.");
                return;
            }

            // Assigned before the definition loads, so the stored name holds the new value even if
            // the load or the client switch below returns early.
            m_ConnProfileName = connProfileName;

            // Load PluginDefinition based on the new connection profile name
            //
            Settings.PluginDefinition def = Settings.ACMSPluginSettings.Load(m_ConnProfileName);

            // Without a definition no new client is built, so the current client and Id stay in
            // use.
            if (def == null)
            {
                Logger.Error("ERROR: updateConnProfileDataMembers: Failed to get plugin definition for connection profile name = {0}.", m_ConnProfileName);
                return;
            }

            // Hang on to our ACMServerClient in case the Create or Close call fails
            ACMServerClient oldClient = Client;
            Guid oldId = Id;

            // Resolve ACSystem Id based on the new connection profile name and the plugin name
            //
            Client = Utils.CreateACMServerClient(def, true);
            try
            {
                // The Id is computed locally from the plugin and profile names. The Id the server
                // returns is only compared with it: a mismatch is logged and the computed Id is
                // kept.
                Id = ACMSMipPlugin.ComputeSystemKey(m_MipPluginName, m_ConnProfileName);
                
                Guid resolvedGdid = Client.SystemCreate(m_MipPluginId, Id).Result;

                if (Id != resolvedGdid)
                {
                    Logger.Error("ERROR: updateConnProfileDataMembers: System id doesn't match system created.");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "ERROR: updateConnProfileDataMembers");
                // Failure path: the new client is disposed and the previous client and Id are
                // restored, so the system keeps running on its old profile.
                Client.Dispose();
                Client = oldClient;
                Id = oldId;
                return;
            }

            // Close the old path
            if (oldClient != null)
            {
                try
                {
                    // Closes the old system, unless the profile maps to the same one, which the
                    // new client now serves; the old client's notifications stop either way.
                    if (oldId != Id)
                        oldClient.SystemClose(oldId).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "ERROR: updateConnProfileDataMembers");
                }
                // Disposed even when SystemClose fails.
                oldClient.Dispose();
            }
        }

        /// <summary>
        /// Internal ACMSMipSystem init
        /// </summary>
        private void internalInit()
        {
            // Handlers are attached before SystemInit, so they are in place for events the server
            // raises once the system is initialised. The credential holder manager's Init comes
            // last, so cached holders arrive through the OnCredentialHoldersChanged handler
            // already attached.
            ExceptionHelper.TryCatch(Logger, "Init: ACMServer SystemInit for " + Id.ToString(), () =>
            {
                Logger.Info("Init Method: Adding FetchConfigurationStatusChanged Event Handler for {0}", Id);
                removeEventHandlers();
                Client.OnFetchConfigurationStatusChanged += _configurationManager.Client_OnFetchConfigurationStatusChanged;
                Client.OnFetchPersonalizedConfigurationStatusChanged += _configurationManager.Client_OnFetchPersonalizedConfigurationStatusChanged;
                Client.OnEventsOccured += _eventManager.Client_OnEventsOccured;
                Client.OnAlarmChanged += Client_OnAlarmChanged;
                Client.OnStatesChanged += _stateManager.Client_OnStatesChanged;
                Client.OnSystemConnectionStateChanged += _connectionManager.Client_OnSystemConnectionStateChanged;
                Client.OnCredentialHoldersChanged += _credentialHolderManager.Client_OnCredentialHoldersChanged;
                Client.OnCredentialHoldersInvalidated += _credentialHolderManager.Client_OnCredentialHoldersInvalidated;
                // Sends the configuration cached by Init; a null cache is sent as null.
                Client.SystemInit(Id, m_InitConfiguration?.ToACMS()).Wait();

                // Call Init, cached credential holders will be resolved through OnCredentialHoldersChanged
                _credentialHolderManager.Init();
            });
        }


        /// <summary>
        /// This method is execute when and ACMServer sends an alarm changed notification.
        /// The method receives the new alarm data from ACMServer and sends update to the Alarm manager.
        /// </summary>
        /// <param name="sender">A CP-plugin unique ACMS system ID. This is specific to the system that the event is for. All system IDs is
        /// handed to the Initialize method which then returns their respective ACSystem object.</param>
        /// <param name="e">Alarm update data.</param>
        private void Client_OnAlarmChanged(object sender, ACMSAlarmChangedEventArgs e)
        {
            // The client passes the system Id as sender; notifications for any other Id are logged
            // and dropped.
            Guid systemId = (Guid)sender;
            try
            {
                if (systemId != Id)
                {
                    Logger.Error("ERROR: OnAlarmChanged: Expected System Id:{0} Got:{1}", systemId, Id);
                    return;
                }
                // Alarm updates run on a separate task so the client's notifying thread is not
                // held. Their exceptions are logged inside the task, because the outer catch only
                // covers starting it.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Every VMS alarm linked to the event's external id gets the server's
                        // state id. With no linked alarms nothing changes, but receipt is still
                        // logged.
                        IEnumerable<IACAlarmData> vmsAlarms = ACAlarmRepository.GetAlarmsForEvent(e.Alarm.ExternalEventId, false);
                        foreach (var vmsAlarm in vmsAlarms)
                        {
                            ACAlarmRepository.UpdateAlarm(vmsAlarm.Id, new ACAlarmUpdateRequest()
                            {
                                State = e.Alarm.StateId
                            });
                        }

                        Logger.Info("OnAlarmChanged Method: Received alarm changed for event {0}", e.Alarm.ExternalEventId);

                        if (Logger.IsTraceEnabled)
                        {
                            Logger.Trace("OnAlarmChanged Method:\r\n{0}", e.Alarm.ToPrint());
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "ERROR: OnAlarmChanged");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ERROR: OnAlarmChanged");
            }
        }

        /// <summary>
        /// Reverse direction: VMS repository alarm changes are posted to the server under this
        /// system's current Id, blocking until sent. The event is static, so this runs for every
        /// repository change while subscribed.
        /// </summary>
        private void ACAlarmRepository_AlarmChanged(object sender, VideoOS.Platform.AccessControl.Alarms.AlarmChangedEventArgs e)
        {
            ExceptionHelper.TryCatch(Logger, "Init: ACAlarmRepository_AlarmChanged for " + Id.ToString(), () => 
            {
                Client.SystemPostAlarmChanged(Id, e.ToACMS()).Wait();
            });
        }

    }
}
