using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Calbevia.ACMServer.MipPlugin.Helpers;
using Calbevia.ACMServer.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calbevia.ACMServer.Client.Tests
{
    /// <summary>
    /// The client against the stand-in ACM Server with the sample data file.
    /// </summary>
    public class ACMServerClientTests
    {
        [Fact]
        public void PluginAndIconsAreFetched()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);

                var plugin = client.PluginGetById(StandIn.PluginId).Result;
                Assert.Equal("Demo Door Access", plugin.Name);
                Assert.Equal(new[] { "ConnectionProfileName", "PollInterval", "UseTls" }, plugin.PropertyDefinitions.Select(p => p.Key));
                Assert.Equal(ACMSCategoryInfo.ACMSTypes.EventType, plugin.Categories.First().ACType);

                var keys = client.PluginGetIcons(StandIn.PluginId).Result.Select(k => k.Key).ToList();
                Assert.Contains("app.ico", keys);
                Assert.Equal(16, new Icon(client.PluginGetIconById(StandIn.PluginId, "app.ico").Result).ToBitmap().Width);
                Assert.Equal(16, new Bitmap(client.PluginGetIconById(StandIn.PluginId, "door.ico").Result).Width);
            }
        }

        [Fact]
        public void ConfigurationRouteAnswersPluginDefinitionsToBearerOnly()
        {
            using (var standIn = new StandIn())
            using (var anonymous = new HttpWebApiClient(new Uri(standIn.Uri + "/")))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync("ACMServer/Configuration").Result.StatusCode);

                var grant = anonymous.PostAsync("ACMServer/token", new System.Net.Http.StringContent("grant_type=password&username=&password=",
                    System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
                var token = JObject.Parse(grant.Content.ReadAsStringAsync().Result).Value<string>("access_token");

                using (var authorized = new HttpWebApiClient(new Uri(standIn.Uri + "/"), token))
                {
                    var server = JObject.Parse(authorized.GetAsync("ACMServer/Configuration").Result.Content.ReadAsStringAsync().Result);
                    var definition = server["Plugins"].Single();
                    Assert.Equal("Calbevia", definition.Value<string>("Manufacturer"));
                    Assert.Equal(standIn.Uri + "/", definition.Value<string>("Uri"));
                    Assert.Equal(StandIn.PluginId, definition["Plugins"].Single()["Id"].ToObject<Guid>());
                }
            }
        }

        [Fact]
        public void PropertiesAreValidatedByTypeLimitsAndRules()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                Func<string, string, ACMSPropertyValidationResult> validate = (profile, interval) => client.PluginPostValidateProperties(StandIn.PluginId,
                    new[] { new ACMSProperty("ConnectionProfileName", profile), new ACMSProperty("PollInterval", interval) }).Result;

                Assert.True(validate("Main", "10").ValidatedOk);
                Assert.Equal("PollInterval", validate("Main", "0").FirstErrorPropertyKey);
                Assert.Equal("PollInterval", validate("Main", "ten").FirstErrorPropertyKey);
                Assert.Equal("ConnectionProfileName", validate("", "10").FirstErrorPropertyKey);
                Assert.Equal("ConnectionProfileName", validate("a/b", "10").FirstErrorPropertyKey);
            }
        }

        [Fact]
        public void SystemIsCreatedInitialisedAndConnected()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var connection = new Recorder<ACMSSystemConnectionStateChangedEventArgs>();
                client.OnSystemConnectionStateChanged += connection.Add;
                var key = Guid.NewGuid();

                Assert.Equal(key, client.SystemCreate(StandIn.PluginId, key).Result);
                client.SystemInit(key, null).Wait();
                client.SystemConnect(key).Wait();

                Assert.Equal(key, (Guid)connection.WaitFor(e => e.Connected)?.Item1);
                var system = client.SystemGetById(key).Result;
                Assert.True(system.Connected);
                Assert.True(system.CredentialHolderSearchSupported);
                Assert.True(client.PersonalizedLoginSupportedGet(key).Result);

                standIn.Server.Perform("disconnect");
                Assert.NotNull(connection.WaitFor(e => !e.Connected));
                Assert.False(client.SystemPostExecuteCommand(key, "door-1", "cmd-unlock").Result.Executed);
            }
        }

        [Fact]
        public void ConfigurationFetchReportsProgressThenConfiguration()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var fetch = new Recorder<ACMSFetchConfigurationStatusChangedEventArgs>();
                client.OnFetchConfigurationStatusChanged += fetch.Add;
                var id = standIn.OpenSystem(client);

                client.SystemStartFetchConfiguration(id).Wait();

                Assert.NotNull(fetch.WaitFor(e => e.Progress == 50 && e.ProgressMessage != null));
                var done = fetch.WaitFor(e => e.Configuration != null);
                Assert.Equal(id, (Guid)done.Item1);
                Assert.Equal(id, done.Item2.SystemId);
                Assert.Equal("srv-1", done.Item2.Configuration.Server.Id);
                Assert.Equal(new[] { "door-1", "door-2" }, done.Item2.Configuration.Units.Select(u => u.Id));
                Assert.Equal(5, done.Item2.Configuration.EventTypes.Count());
            }
        }

        [Fact]
        public void PersonalizedFetchShowsTheUsersUnitsAndRefusesWrongPassword()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var fetch = new Recorder<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>();
                client.OnFetchPersonalizedConfigurationStatusChanged += fetch.Add;
                var id = standIn.OpenSystem(client);

                Assert.False(client.SystemStartFetchPersonalizedConfiguration(id, "guard", "wrong", null).Result);
                Assert.True(client.SystemStartFetchPersonalizedConfiguration(id, "guard", "guard1", null).Result);

                var done = fetch.WaitFor(e => e.Configuration != null).Item2;
                Assert.Equal("guard", done.UserName);
                Assert.Equal(new[] { "door-1" }, done.Configuration.Units.Select(u => u.Id));
                Assert.False(client.SystemPostExecutePersonalizedCommand(id, "door-2", "cmd-lock", "guard", "guard1").Result.Executed);
                Assert.True(client.SystemPostExecutePersonalizedCommand(id, "door-1", "cmd-lock", "guard", "guard1").Result.Executed);
            }
        }

        [Fact]
        public void CommandChangesStateAndNotifiesStateAndEventWithSystemId()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var states = new Recorder<ACMSStatesChangedEventArgs>();
                var events = new Recorder<ACMSEventsOccurredEventArgs>();
                client.OnStatesChanged += states.Add;
                client.OnEventsOccured += events.Add;
                var id = standIn.OpenSystem(client);

                var result = client.SystemPostExecuteCommand(id, "door-1", "cmd-unlock").Result;

                Assert.True(result.Executed, result.ErrorMessage);
                var state = states.WaitFor(e => e.ACStates.Any(s => s.OperationableInstanceId == "door-1"));
                Assert.Equal(id, (Guid)state.Item1);
                Assert.Equal(new[] { "s-unlocked" }, state.Item2.ACStates.Single().StateTypeIds);
                var evt = events.WaitFor(e => e.ACEvents.Any(a => a.EventTypeId == "e-unlocked"));
                Assert.Equal(id, (Guid)evt.Item1);
                Assert.Equal("door-1", evt.Item2.ACEvents.Single().SourceOperationableInstanceId);
                Assert.Equal(new[] { "s-unlocked" }, client.SystemPostGetStates(id, new[] { "door-1" }).Result.Single().StateTypeIds);
            }
        }

        [Fact]
        public void UnsupportedOrUnknownCommandIsRefusedWithoutStateChange()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                Assert.False(client.SystemPostExecuteCommand(id, "door-2", "cmd-unlock").Result.Executed);
                Assert.False(client.SystemPostExecuteCommand(id, "door-9", "cmd-lock").Result.Executed);
                Assert.False(client.SystemPostExecuteCommand(id, "door-1", "cmd-fly").Result.Executed);
                Assert.Equal(new[] { "s-locked" }, client.SystemPostGetStates(id, new[] { "door-2" }).Result.Single().StateTypeIds);
            }
        }

        [Fact]
        public void NotificationsReachOnlyEventingClientsOfTheirSystem()
        {
            using (var standIn = new StandIn())
            {
                var first = standIn.Client();
                var second = standIn.Client();
                var quiet = standIn.Client(false);
                var firstEvents = new Recorder<ACMSEventsOccurredEventArgs>();
                var secondEvents = new Recorder<ACMSEventsOccurredEventArgs>();
                var quietEvents = new Recorder<ACMSEventsOccurredEventArgs>();
                first.OnEventsOccured += firstEvents.Add;
                second.OnEventsOccured += secondEvents.Add;
                quiet.OnEventsOccured += quietEvents.Add;
                var firstId = standIn.OpenSystem(first);
                var secondId = standIn.OpenSystem(second);
                standIn.OpenSystem(quiet);
                second.EventTypeEnabledStateChanged(secondId, new[] { Tuple.Create("e-denied", false) }).Wait();

                standIn.Server.Perform("swipe door-1 ch-1");
                standIn.Server.Perform("swipe door-1 card-77");

                Assert.Equal(firstId, (Guid)firstEvents.WaitFor(e => e.ACEvents.Single().EventTypeId == "e-denied").Item1);
                var granted = secondEvents.WaitFor(e => e.ACEvents.Single().EventTypeId == "e-granted");
                Assert.Equal(secondId, (Guid)granted.Item1);
                Assert.Equal(new[] { "ch-1" }, granted.Item2.ACEvents.Single().RelatedCredentialHolderIds);
                Assert.Equal(2, firstEvents.Count);
                Assert.Null(secondEvents.WaitFor(e => e.ACEvents.Single().EventTypeId == "e-denied", 500));
                Assert.Equal(0, quietEvents.Count);
            }
        }

        [Fact]
        public void CredentialHoldersAreSearchedAndLookedUp()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);
                Func<int, ACMSCredentialHolderSearchResults> search = limit => client.SystemPostSearchCredentialHolders(id,
                    new ACMSSearchCredentialHoldersFilter { SearchString = "ALI", SearchLimit = limit }).Result;

                Assert.Equal(new[] { "Alice Andersen", "Alina Lund" }, search(10).SearchResults.Select(r => r.Name));
                Assert.False(search(10).PartialResult);
                Assert.Single(search(1).SearchResults);
                Assert.True(search(1).PartialResult);

                var holder = client.SystemGetCredentialHolder(id, "ch-2").Result;
                Assert.Equal("Bob Berg", holder.Name);
                Assert.Equal(new[] { "Staff", "IT" }, holder.CredentialHolderRoles);
                Assert.Equal(24, Image.FromStream(client.SystemGetCredentialHolderImage(id, holder.PictureKey).Result).Width);
                Assert.Equal(24, Image.FromStream(client.SystemGetImageForCredentialHolder(id, "ch-1").Result).Width);
            }
        }

        [Fact]
        public void UserCredentialsAreAcceptedAndRefused()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                Assert.True(client.ValidateUserCredentials(id, "admin", "admin").Result);
                Assert.False(client.ValidateUserCredentials(id, "admin", "guard1").Result);
                Assert.False(client.ValidateUserCredentials(id, "nobody", "").Result);
            }
        }

        [Fact]
        public async Task ErrorReplyIsThrownAsTheServersException()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);

                var ex = await Assert.ThrowsAnyAsync<Exception>(() => client.SystemGetCredentialHolder(id, "ch-404"));
                Assert.Contains("ch-404", ex.Message);
                Assert.Equal(typeof(System.Collections.Generic.KeyNotFoundException).FullName, ex.Data["ExceptionType"]);
                await Assert.ThrowsAnyAsync<Exception>(() => client.SystemConnect(Guid.NewGuid()));
            }
        }

        [Fact]
        public void ExpiredTokenIsRenewedAndTheCallRetried()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client(false);
                var id = standIn.OpenSystem(client);
                int nGranted = standIn.Server.TokensGranted;

                standIn.Server.Perform("expire-tokens");

                Assert.Equal(id, client.SystemGetById(id).Result.Id);
                Assert.Equal(nGranted + 1, standIn.Server.TokensGranted);
            }
        }

        [Fact]
        public void OperatorActionsAreNotified()
        {
            using (var standIn = new StandIn())
            {
                var client = standIn.Client();
                var alarms = new Recorder<ACMSAlarmChangedEventArgs>();
                var changed = new Recorder<ACMSCredentialHoldersChangedEventArgs>();
                var invalidated = new Recorder<ACMSCredentialHoldersInvalidatedEventArgs>();
                var states = new Recorder<ACMSStatesChangedEventArgs>();
                client.OnAlarmChanged += alarms.Add;
                client.OnCredentialHoldersChanged += changed.Add;
                client.OnCredentialHoldersInvalidated += invalidated.Add;
                client.OnStatesChanged += states.Add;
                var id = standIn.OpenSystem(client);
                client.SystemPostAlarmChanged(id, new ACMSAlarmChangedEventArgs(new ACMSAlarm { Id = Guid.NewGuid(), ExternalEventId = "evt-1", StateId = 1, StateName = "New" })).Wait();

                standIn.Server.Perform("force door-2");
                standIn.Server.Perform("ack evt-1 seen");
                standIn.Server.Perform("holder ch-3 Alina Berg");
                standIn.Server.Perform("remove ch-2");

                Assert.Contains("s-forced", states.WaitFor(e => true).Item2.ACStates.Single().StateTypeIds);
                var alarm = alarms.WaitFor(e => true);
                Assert.Equal(id, (Guid)alarm.Item1);
                Assert.Equal(4, alarm.Item2.Alarm.StateId);
                Assert.Equal("seen", alarm.Item2.Alarm.Update.Comment);
                Assert.Equal("Alina Berg", changed.WaitFor(e => true).Item2.CredentialHolders.Single().Name);
                Assert.Equal(new[] { "ch-2" }, invalidated.WaitFor(e => true).Item2.CredentialHolderIds);
                Assert.ThrowsAny<Exception>(() => client.SystemGetCredentialHolder(id, "ch-2").Result);
            }
        }
    }
}
