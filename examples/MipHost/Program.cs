// Example host: does the VMS Event Server's part for the MIP plugin and no more. It loads
// VideoOS.ACMServer.MipPlugin.dll from <MIP plugins folder>/<Type>/, creates the ACPluginDefinition
// it finds, reads its plugins, generates and sets up one access control system for a connection
// profile, prints what every manager reports, and takes the operator's actions on standard input.
//
//   mono MipHost.exe <MIP plugins folder> <connection profile> [metrics]
//
// The profiles are read by the plugin from C:\ProgramData\VideoOS\ACMServers\<Type>\<profile>\ (under
// Linux a directory with that literal name in the working folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using VideoOS.Platform.AccessControl.Alarms;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.MipHost
{
    /// <summary>
    /// Runs as one console process: Main loads the plugin and sets up a single system, then reads
    /// actions until input ends or "close" is typed, while the handlers attached in Listen report
    /// events.
    /// </summary>
    public static class Program
    {
        #region Fields

        /// <summary>
        /// Serializes console writes from the action loop and the event handlers, so their lines do
        /// not mix.
        /// </summary>
        private static readonly object s_oConsoleLock = new object();
        /// <summary>
        /// Set by the fetch handler in Listen when a configuration arrives, and waited on by Main
        /// after the first fetch. It is never reset, so later fetches only replace
        /// s_oConfiguration.
        /// </summary>
        private static readonly ManualResetEvent s_evtConfiguration = new ManualResetEvent(false);
        /// <summary>
        /// The most recently fetched configuration; null until a fetch succeeds, which the states
        /// action allows for.
        /// </summary>
        private static ACConfiguration s_oConfiguration;

        #endregion

        #region Methods

        public static int Main(string[] args)
        {
            // Exit code 2 means wrong usage, 1 means no plugin dll or invalid properties, and 0
            // means a normal close.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: MipHost.exe <MIP plugins folder> <connection profile> [metrics]");
                return 2;
            }

            // The VMS's alarm states, for the names of the alarms it raises.
            ACAlarmRepository.StateNames[1] = "New";
            ACAlarmRepository.StateNames[4] = "In progress";
            ACAlarmRepository.StateNames[9] = "On hold";
            ACAlarmRepository.StateNames[11] = "Closed";
            // Attached before anything adds alarms, so changes to the first alarm are printed too.
            ACAlarmRepository.AlarmChanged += (s, e) => Print($"VMS alarm {e.Alarm.Id} of event {e.Alarm.ExternalEventId}: state {e.Alarm.StateId} {e.Alarm.StateName}");

            #region Load the plugin definition

            // The search is recursive, so the dll may sit in any subfolder; with several copies,
            // the first file listed is used, and renamed copies with another file name are not
            // matched.
            string strDll = Directory.GetFiles(args[0], "VideoOS.ACMServer.MipPlugin.dll", SearchOption.AllDirectories).FirstOrDefault();
            if (strDll == null)
            {
                Console.Error.WriteLine($"No VideoOS.ACMServer.MipPlugin.dll under {args[0]}.");
                return 1;
            }
            // The assembly is loaded by full path, and the first non-abstract type assignable to
            // ACPluginDefinition is instantiated.
            Type oDefType = Assembly.LoadFrom(Path.GetFullPath(strDll)).GetTypes().First(t => typeof(ACPluginDefinition).IsAssignableFrom(t) && !t.IsAbstract);
            var oDefinition = (ACPluginDefinition)Activator.CreateInstance(oDefType);
            // Init runs before any property such as Name or ACPlugins is read.
            oDefinition.Init();
            Print($"Plugin definition {oDefinition.Name} ({oDefinition.Manufacturer}) {oDefinition.VersionString} id {oDefinition.Id}, from {strDll}");

            foreach (var oPlugin in oDefinition.ACPlugins)
            {
                Print($"Plugin {oPlugin.Name} {oPlugin.VersionText} id {oPlugin.Id}, icon {SizeOf(oPlugin.Icon)}");
                Print("  icons: " + string.Join(", ", oPlugin.GetIcons().Select(i => $"{i.Key} {SizeOf(i.Icon)}")));
                Print("  categories: " + string.Join(", ", oPlugin.GetCategories().Select(c => $"{c.Id} {c.Name} ({c.ACType})")));
                Print("  properties: " + string.Join(", ", oPlugin.GetPropertyDefinitions().Select(p => $"{p.Key}={p.DefaultValue} ({p.ValueType})")));
            }

            #endregion

            #region Generate and set up the system

            // Only the first plugin of the definition is set up, even when more were listed above.
            ACPlugin plugin = oDefinition.ACPlugins.First();
            plugin.Init();
            // Each property starts at its declared default. The profile name and the metrics
            // switch are dropped and appended again with values from the command line; metrics
            // gives "True" only when the third argument is exactly "metrics", and "False"
            // otherwise.
            var lstProperties = plugin.GetPropertyDefinitions()
                .Where(p => p.Key != "ConnectionProfileName" && p.Key != "DiagnosticsPerformanceMetricsEnabled")
                .Select(p => new ACProperty(p.Key, p.DefaultValue))
                .Concat(new[] { new ACProperty("ConnectionProfileName", args[1]), new ACProperty("DiagnosticsPerformanceMetricsEnabled", (args.Length > 2 && args[2] == "metrics").ToString()) })
                .ToList();

            // Validation comes before the system is generated, so an invalid profile ends the host
            // with exit code 1 and nothing to close.
            var oValidation = plugin.ValidateProperties(lstProperties);
            Print(oValidation.ValidatedOk ? "Properties valid" : $"Properties invalid: {oValidation.FirstErrorPropertyKey}: {oValidation.ErrorText}");
            if (!oValidation.ValidatedOk)
            {
                return 1;
            }

            ACSystem oSystem = plugin.GenerateAccessControlSystem();
            oSystem.Init(null);
            // Handlers are attached before SetProperties and Connect, so connection and fetch
            // events raised during setup are printed.
            Listen(oSystem);
            oSystem.SetProperties(lstProperties);
            Print($"System set up; personalized login supported: {oSystem.PersonalizedLoginSupported}");
            oSystem.ConnectionManager.Connect();

            // The result arrives through the FetchConfigurationStatusChanged handler set in
            // Listen; Main blocks for up to 30 seconds and then applies the configuration that
            // handler stored.
            oSystem.ConfigurationManager.StartFetchConfiguration();
            if (s_evtConfiguration.WaitOne(TimeSpan.FromSeconds(30)))
            {
                oSystem.ConfigurationManager.ApplyConfiguration(s_oConfiguration);
                Print($"Configuration applied: server {s_oConfiguration.ACServer?.Name}, {s_oConfiguration.ACElements.Length} elements");
            }
            else
            {
                // The host still takes actions without a configuration; "states" with no ids then
                // asks for an empty list.
                Print("No configuration fetched.");
            }

            #endregion

            Print("Actions: states [ids] | cmd <instance> <command type> [user password] | holder <id> | search <text> [limit] | validate <user> <password> | " +
                  "pfetch <user> <password> [version] | alarm <event id> <state> | evtype <id> on|off | instance <id> on|off | fetch | connect | disconnect | close");

            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                // Words are split on spaces and tabs with empty entries dropped, so "cmd  door1
                // unlock" gives three words.
                string[] w = strLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                {
                    continue;
                }
                if (w[0] == "close")
                {
                    break;
                }
                // An exception from an action, such as a limit for search that is not a number, is
                // printed and the loop goes on.
                try
                {
                    Perform(oSystem, w);
                }
                catch (Exception ex)
                {
                    Print("Error: " + ex.Message);
                }
            }

            // Teardown runs in the reverse order of setup: connection, system, plugin, then
            // definition.
            oSystem.ConnectionManager.Disconnect();
            oSystem.Close();
            plugin.Close();
            oDefinition.Close();
            Print("Closed.");
            return 0;
        }

        /// <summary>
        /// Carries out one operator action on the system and prints what comes back.
        /// </summary>
        private static void Perform(ACSystem oSystem, string[] w)
        {
            // A missing argument comes back as null instead of throwing, so managers receive null
            // for omitted words.
            string Arg(int i) => w.Length > i ? w[i] : null;

            switch (w[0])
            {
                case "states":
                    // Without ids, the states of every operationable instance in the last fetched
                    // configuration are requested; with none fetched, the list is empty.
                    var ids = w.Length > 1 ? w.Skip(1) : s_oConfiguration?.ACElements.Where(e => e is VideoOS.Platform.AccessControl.Elements.ACOperationableInstance).Select(e => e.Id) ?? Enumerable.Empty<string>();
                    foreach (var oState in oSystem.StateManager.GetStates(ids.ToList()))
                    {
                        Print($"State {oState.OperationableInstanceId}: {string.Join(", ", oState.StateTypeIds)}");
                    }
                    break;
                case "cmd":
                    // Five or more words select the overload that also takes a user and a
                    // password; otherwise only the instance and the command type are passed.
                    var oResult = w.Length > 4 ? oSystem.CommandManager.ExecuteCommand(w[1], w[2], w[3], w[4]) : oSystem.CommandManager.ExecuteCommand(Arg(1), Arg(2));
                    Print($"Command executed: {oResult.Executed} {oResult.ErrorMessage}");
                    break;
                case "holder":
                    var oHolder = oSystem.CredentialHolderManager.GetCredentialHolder(Arg(1));
                    Print(oHolder == null ? "No credential holder." : $"Credential holder {oHolder.Id} {oHolder.Name} [{string.Join(", ", oHolder.CredentialHolderRoles ?? new string[0])}], picture {SizeOf(oHolder.Image)}");
                    break;
                case "search":
                    // The limit defaults to 10, missing text searches with an empty string, and "
                    // ..." marks a partial result.
                    var oResults = oSystem.CredentialHolderManager.SearchCredentialHolders(Arg(1) ?? string.Empty, w.Length > 2 ? int.Parse(w[2]) : 10);
                    Print("Found: " + (oResults == null ? "(failed)" : string.Join(", ", oResults.SearchResults.Select(r => $"{r.Id} {r.Name}")) + (oResults.PartialResult ? " ..." : "")));
                    break;
                case "validate":
                    Print($"Credentials valid: {oSystem.ConnectionManager.ValidateUserCredentials(Arg(1), Arg(2)).IsValid}");
                    break;
                case "pfetch":
                    Print($"Personalized fetch started: {oSystem.ConfigurationManager.StartFetchPersonalizedConfiguration(Arg(1), Arg(2), Arg(3))}");
                    break;
                case "alarm":
                    // Every alarm the repository returns for the event id is moved to the state
                    // given as the third word.
                    foreach (var oAlarm in ACAlarmRepository.GetAlarmsForEvent(Arg(1), false))
                    {
                        ACAlarmRepository.UpdateAlarm(oAlarm.Id, new ACAlarmUpdateRequest { State = int.Parse(w[2]) });
                    }
                    break;
                case "evtype":
                    // Any second word but "off", or none at all, enables the event type; the same
                    // rule holds for instances below.
                    oSystem.ConfigurationManager.EventTypeEnabledStateChanged(new[] { Tuple.Create(Arg(1), Arg(2) != "off") });
                    Print($"Event type {Arg(1)} {(Arg(2) != "off" ? "enabled" : "disabled")}");
                    break;
                case "instance":
                    oSystem.ConfigurationManager.OperationableInstanceEnabledStateChanged(new[] { Tuple.Create(Arg(1), Arg(2) != "off") });
                    Print($"Instance {Arg(1)} {(Arg(2) != "off" ? "enabled" : "disabled")}");
                    break;
                case "fetch":
                    oSystem.ConfigurationManager.StartFetchConfiguration();
                    break;
                case "connect":
                    oSystem.ConnectionManager.Connect();
                    break;
                case "disconnect":
                    oSystem.ConnectionManager.Disconnect();
                    break;
                default:
                    Print("Unknown action.");
                    break;
            }
        }

        /// <summary>
        /// Listens to every manager's events, as the Event Server does, and raises a VMS alarm (state New) for each access control event.
        /// </summary>
        private static void Listen(ACSystem oSystem)
        {
            // Each handler only prints, except the configuration fetch handler, which also feeds
            // Main, and the events handler, which also feeds the alarm repository.
            oSystem.ConnectionManager.ACSystemConnectionStateChanged += (s, e) => Print($"Connection state: {(e.Connected ? "connected" : "not connected")}");
            oSystem.ConfigurationManager.FetchConfigurationStatusChanged += (s, e) =>
            {
                // A status that carries a configuration means the fetch finished; otherwise it
                // carries either an error or progress.
                if (e.ACConfiguration != null)
                {
                    Print($"Configuration fetched: {e.ACConfiguration.ACElements.Length} elements");
                    // Stored before Set, so Main reads the new configuration once the wait ends.
                    s_oConfiguration = e.ACConfiguration;
                    s_evtConfiguration.Set();
                }
                else
                {
                    Print(e.ErrorMessage != null ? $"Configuration fetch error: {e.ErrorMessage}" : $"Configuration fetch {e.Progress}% {e.ProgressMessage}");
                }
            };
            oSystem.ConfigurationManager.FetchPersonalizedConfigurationStatusChanged += (s, e) =>
                Print(e.ACConfiguration != null ? $"Personalized configuration of {e.UserName} fetched: {e.ACConfiguration.ACElements.Length} elements, version {e.ConfigVersion}"
                                                : e.ErrorMessage != null ? $"Personalized fetch error for {e.UserName}: {e.ErrorMessage}" : $"Personalized fetch for {e.UserName} {e.Progress}%");
            oSystem.ConfigurationManager.PersonalizedConfigurationChanged += (s, e) => Print($"Configuration of user '{e.UserName}' invalidated");
            oSystem.StateManager.StatesChanged += (s, e) =>
            {
                foreach (var oState in e.ACStates)
                {
                    Print($"State changed {oState.OperationableInstanceId}: {string.Join(", ", oState.StateTypeIds)}");
                }
            };
            oSystem.EventManager.EventsOccurred += (s, e) =>
            {
                foreach (var oEvent in e.ACEvents)
                {
                    Print($"Event {oEvent.Id} {oEvent.EventTypeId} at {oEvent.SourceOperationableInstanceId}: {oEvent.Message}" +
                          (oEvent.Properties != null && oEvent.Properties.Any() ? " {" + string.Join(", ", oEvent.Properties.Select(p => $"{p.Key}={p.Value}")) + "}" : ""));
                    // Each event becomes one alarm linked by event id, type and source, then moves
                    // to state 1, named "New" in Main; the alarm action later finds it by that
                    // event id.
                    var oAlarm = new ACAlarm { ExternalEventId = oEvent.Id, ExternalEventTypeId = oEvent.EventTypeId, ExternalSourceId = oEvent.SourceOperationableInstanceId };
                    ACAlarmRepository.AddAlarm(oAlarm);
                    ACAlarmRepository.UpdateAlarm(oAlarm.Id, new ACAlarmUpdateRequest { State = 1 });
                }
            };
            oSystem.CredentialHolderManager.CredentialHoldersChanged += (s, e) =>
            {
                foreach (var oHolder in e.CredentialHolders)
                {
                    Print($"Credential holder changed {oHolder.Id} {oHolder.Name}, picture {SizeOf(oHolder.Image)}");
                }
            };
            oSystem.CredentialHolderManager.CredentialHoldersInvalidated += (s, e) => Print("Credential holders invalidated: " + string.Join(", ", e.CredentialHolderIds ?? new string[0]));
        }

        /// <summary>
        /// Gives width x height, such as "64x64", or "none" for a missing image.
        /// </summary>
        private static string SizeOf(System.Drawing.Image image)
        {
            return image == null ? "none" : $"{image.Width}x{image.Height}";
        }

        private static void Print(string strText)
        {
            lock (s_oConsoleLock)
            {
                Console.WriteLine(strText);
            }
        }

        #endregion
    }
}
