/*
 * Exercises ACMServerClient against the server that StandIn starts on a free loopback port with
 * the sample data file, one scenario per test. Each test opens a StandIn in a using block, so its
 * clients and its server are disposed at the end. It creates clients with or without eventing and,
 * where a system is needed, either calls SystemCreate, SystemInit and SystemConnect itself or lets
 * OpenSystem do it. Notifications are captured through StandIn.Record as sender-and-args pairs,
 * and WaitFor picks the first pair that matches. Server-side actions are triggered with
 * Server.Perform.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using Xunit;

namespace Calbevia.ACMServer.Client.Tests
{
    /// <summary>
    /// The client against the stand-in ACM Server with the sample data file.
    /// </summary>
    public class ACMServerClientTests
    {
        /// <summary>
        /// Reads plugin metadata with a non-eventing client: the plugin's name, its three property
        /// definitions, and an event-type first category. The content returned for app.ico must
        /// load as an Icon whose bitmap is 16 pixels wide.
        /// </summary>
        [Fact]
        public void PluginAndIconsAreFetched()
        {
            using (var standIn = new StandIn())
            {
                // False is passed on as useEventing, because this test needs no notifications.
                var client = standIn.Client(false);

                var plugin = client.PluginGetById(StandIn.PluginId).Result;
                Assert.Equal("Demo Door Access", plugin.Name);
                // Comparing the key sequence with Assert.Equal checks the order as well as the
                // membership.
                Assert.Equal(new[] { "ConnectionProfileName", "PollInterval", "UseTls" }, plugin.PropertyDefinitions.Select(p => p.Key));
                Assert.Equal(ACMSCategoryInfo.ACMSTypes.EventType, plugin.Categories.First().ACType);

                Assert.Contains("app.ico", client.PluginGetIcons(StandIn.PluginId).Result.Select(k => k.Key));
                Assert.Equal(16, new Icon(client.PluginGetIconById(StandIn.PluginId, "app.ico").Result).ToBitmap().Width);
            }
        }

        /// <summary>
        /// The server, not the client, does the validating: a plain profile name passes, while one
        /// containing a slash fails and names ConnectionProfileName as its first failing key.
        /// </summary>
        [Fact]
        public void PropertiesAreValidatedByTheServer()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                // The lambda blocks on Result, so each assertion sees a finished reply.
                Func<string, ACMSPropertyValidationResult> validate = profile => client.PluginPostValidateProperties(StandIn.PluginId,
                    new[] { new ACMSProperty("ConnectionProfileName", profile) }).Result;

                Assert.True(validate("Main").ValidatedOk);
                var error = validate("a/b");
                Assert.False(error.ValidatedOk);
                Assert.Equal("ConnectionProfileName", error.FirstErrorPropertyKey);
            }
        }

        /// <summary>
        /// Calls the three lifecycle methods directly instead of through OpenSystem, so that the
        /// connection notification and the new system's capability flags can be checked.
        /// </summary>
        [Fact]
        public void SystemIsCreatedInitialisedAndConnected()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var connection = StandIn.Record<ACMSSystemConnectionStateChangedEventArgs>(h => client.OnSystemConnectionStateChanged += h);
                var key = Guid.NewGuid();

                // SystemCreate must return the key the caller chose, so the caller's Guid becomes
                // the system id used by every later call.
                Assert.Equal(key, client.SystemCreate(StandIn.PluginId, key).Result);
                client.SystemInit(key, null).Wait();
                client.SystemConnect(key).Wait();

                // The notification's sender (Item1) must be the system key, which shows that the
                // client raises system notifications with the system id as sender.
                Assert.Equal(key, (Guid)connection.WaitFor(e => e.Item2.Connected)?.Item1);
                Assert.True(client.SystemGetById(key).Result.CredentialHolderSearchSupported);
                Assert.True(client.PersonalizedLoginSupportedGet(key).Result);
            }
        }

        /// <summary>
        /// A fetch must first report progress at 50 with a message, then send a final report
        /// carrying the configuration, whose sender and SystemId both match the opened system.
        /// </summary>
        [Fact]
        public void ConfigurationFetchReportsProgressThenConfiguration()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var fetch = StandIn.Record<ACMSFetchConfigurationStatusChangedEventArgs>(h => client.OnFetchConfigurationStatusChanged += h);
                // The recorder is attached before OpenSystem and before the fetch starts, so early
                // progress reports are also recorded.
                var id = standIn.OpenSystem(client);

                client.SystemStartFetchConfiguration(id).Wait();

                Assert.NotNull(fetch.WaitFor(e => e.Item2.Progress == 50 && e.Item2.ProgressMessage != null));
                var done = fetch.WaitFor(e => e.Item2.Configuration != null);
                Assert.Equal(id, (Guid)done.Item1);
                Assert.Equal(id, done.Item2.SystemId);
                Assert.Equal("srv-1", done.Item2.Configuration.Server.Id);
                // The sample configuration holds two units, door-1 and door-2, in that order.
                Assert.Equal(new[] { "door-1", "door-2" }, done.Item2.Configuration.Units.Select(u => u.Id));
            }
        }

        /// <summary>
        /// The personalized fetch and command run as a user: the configuration for guard contains
        /// only door-1, and that user may execute cmd-lock on door-1 but not on door-2.
        /// </summary>
        [Fact]
        public void PersonalizedFetchAndCommandGoAsTheUser()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var fetch = StandIn.Record<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>(h => client.OnFetchPersonalizedConfigurationStatusChanged += h);
                var id = standIn.OpenSystem(client);

                // The start call returns a boolean that must be true. The configuration itself
                // arrives later, through the event.
                Assert.True(client.SystemStartFetchPersonalizedConfiguration(id, "guard", "guard1", null).Result);

                var done = fetch.WaitFor(e => e.Item2.Configuration != null).Item2;
                Assert.Equal("guard", done.UserName);
                Assert.Equal(new[] { "door-1" }, done.Configuration.Units.Select(u => u.Id));
                // Executed is false for the unit that is not in the user's configuration.
                Assert.False(client.SystemPostExecutePersonalizedCommand(id, "door-2", "cmd-lock", "guard", "guard1").Result.Executed);
                Assert.True(client.SystemPostExecutePersonalizedCommand(id, "door-1", "cmd-lock", "guard", "guard1").Result.Executed);
            }
        }

        /// <summary>
        /// Executing cmd-unlock on door-1 must set its state to s-unlocked and raise e-unlocked,
        /// and both notifications must have the system id as sender. SystemPostGetStates then
        /// confirms that the server stored the new state.
        /// </summary>
        [Fact]
        public void CommandChangesStateAndNotifiesStateAndEventWithSystemId()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var states = StandIn.Record<ACMSStatesChangedEventArgs>(h => client.OnStatesChanged += h);
                var events = StandIn.Record<ACMSEventsOccurredEventArgs>(h => client.OnEventsOccured += h);
                var id = standIn.OpenSystem(client);

                var result = client.SystemPostExecuteCommand(id, "door-1", "cmd-unlock").Result;

                // ErrorMessage is passed as the assertion message, so a refused command shows the
                // server's reason.
                Assert.True(result.Executed, result.ErrorMessage);
                var state = states.WaitFor(e => e.Item2.ACStates.Any(s => s.OperationableInstanceId == "door-1"));
                Assert.Equal(id, (Guid)state.Item1);
                // Single() also checks that the state notification carried only door-1.
                Assert.Equal(new[] { "s-unlocked" }, state.Item2.ACStates.Single().StateTypeIds);
                var evt = events.WaitFor(e => e.Item2.ACEvents.Any(a => a.EventTypeId == "e-unlocked"));
                Assert.Equal(id, (Guid)evt.Item1);
                Assert.Equal("door-1", evt.Item2.ACEvents.Single().SourceOperationableInstanceId);
                Assert.Equal(new[] { "s-unlocked" }, client.SystemPostGetStates(id, new[] { "door-1" }).Result.Single().StateTypeIds);
            }
        }

        /// <summary>
        /// Two eventing clients and one non-eventing client each open their own system on the same
        /// server. Events must reach each eventing client, filtered per system by the event types
        /// it has enabled, and none may reach the non-eventing client.
        /// </summary>
        [Fact]
        public void NotificationsReachOnlyEventingClientsOfTheirSystem()
        {
            using (var standIn = new StandIn())
            {
                var first = standIn.Client();
                var second = standIn.Client();
                var quiet = standIn.Client(false);
                var firstEvents = StandIn.Record<ACMSEventsOccurredEventArgs>(h => first.OnEventsOccured += h);
                var secondEvents = StandIn.Record<ACMSEventsOccurredEventArgs>(h => second.OnEventsOccured += h);
                var quietEvents = StandIn.Record<ACMSEventsOccurredEventArgs>(h => quiet.OnEventsOccured += h);
                var firstId = standIn.OpenSystem(first);
                var secondId = standIn.OpenSystem(second);
                standIn.OpenSystem(quiet);
                // Disables e-denied on the second system only; the first system keeps it enabled.
                second.EventTypeEnabledStateChanged(secondId, new[] { Tuple.Create("e-denied", false) }).Wait();

                // Together the two swipes raise one e-granted, related to holder ch-1, and one
                // e-denied.
                standIn.Server.Perform("swipe door-1 ch-1");
                standIn.Server.Perform("swipe door-1 card-77");

                Assert.Equal(firstId, (Guid)firstEvents.WaitFor(e => e.Item2.ACEvents.Single().EventTypeId == "e-denied").Item1);
                var granted = secondEvents.WaitFor(e => e.Item2.ACEvents.Single().EventTypeId == "e-granted");
                Assert.Equal(secondId, (Guid)granted.Item1);
                Assert.Equal(new[] { "ch-1" }, granted.Item2.ACEvents.Single().RelatedCredentialHolderIds);
                // The first client sees both events, one per notification, because the Single()
                // calls above require exactly one event in each notification.
                Assert.Equal(2, firstEvents.All.Count);
                // A bounded wait that ends with null shows that the disabled type was filtered out
                // for the second system.
                Assert.Null(secondEvents.WaitFor(e => e.Item2.ACEvents.Single().EventTypeId == "e-denied", 500));
                // This is checked after the waits above, so the quiet client had the same time to
                // receive anything sent to it.
                Assert.Empty(quietEvents.All);
            }
        }

        /// <summary>
        /// An upper-case search string matches a mixed-case name, and a limit of 1 returns one
        /// holder and marks the result partial. A lookup by id returns the roles in order and a
        /// picture that decodes to 24 pixels wide, fetched either by picture key or by holder id.
        /// </summary>
        [Fact]
        public void CredentialHoldersAreSearchedAndLookedUp()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                var found = client.SystemPostSearchCredentialHolders(id, new ACMSSearchCredentialHoldersFilter { SearchString = "ALI", SearchLimit = 1 }).Result;
                Assert.Equal(new[] { "Alice Andersen" }, found.SearchResults.Select(r => r.Name));
                Assert.True(found.PartialResult);

                var holder = client.SystemGetCredentialHolder(id, "ch-2").Result;
                Assert.Equal("Bob Berg", holder.Name);
                Assert.Equal(new[] { "Staff", "IT" }, holder.CredentialHolderRoles);
                Assert.Equal(24, Image.FromStream(client.SystemGetCredentialHolderImage(id, holder.PictureKey).Result).Width);
                Assert.Equal(24, Image.FromStream(client.SystemGetImageForCredentialHolder(id, "ch-1").Result).Width);
            }
        }

        /// <summary>
        /// The server checks user name and password together: admin with its own password passes,
        /// and admin with the password used for guard elsewhere fails.
        /// </summary>
        [Fact]
        public void UserCredentialsAreAcceptedAndRefused()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                Assert.True(client.ValidateUserCredentials(id, "admin", "admin").Result);
                Assert.False(client.ValidateUserCredentials(id, "admin", "guard1").Result);
            }
        }

        /// <summary>
        /// An error reply from the server must surface as a thrown exception whose message names
        /// the missing id and whose Data["ExceptionType"] holds the full name of the server-side
        /// exception type.
        /// </summary>
        [Fact]
        public async Task ErrorReplyIsThrownAsTheServersException()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                // ThrowsAnyAsync accepts derived exception types, since only the message and Data
                // are checked.
                var ex = await Assert.ThrowsAnyAsync<Exception>(() => client.SystemGetCredentialHolder(id, "ch-404"));
                Assert.Contains("ch-404", ex.Message);
                Assert.Equal(typeof(System.Collections.Generic.KeyNotFoundException).FullName, ex.Data["ExceptionType"]);
            }
        }

        /// <summary>
        /// After the server expires every token, an ordinary call must still succeed. The client
        /// has to obtain a new token and repeat the call without the caller seeing a failure.
        /// </summary>
        [Fact]
        public void ExpiredTokenIsRenewedAndTheCallRetried()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                standIn.Server.Perform("expire-tokens");

                Assert.Equal(id, client.SystemGetById(id).Result.Id);
            }
        }
    }
}
