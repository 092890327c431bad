/*
 * Serializes ACMS objects with Json.NET and reads them back. The tests check that values, nested
 * elements, enums and DateTime kinds survive, and that the results still convert to the platform
 * types. ToPrint's log text is checked as well, for labels, element kinds and hidden property
 * values. RoundTrip is the only helper, and every JSON test goes through it.
 */
using System;
using System.Linq;
using Calbevia.ACMServer.Plugins;
using Newtonsoft.Json;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace Calbevia.ACMServer.Plugins.Tests
{
    /// <summary>
    /// The ACMS types travel as JSON (the client's formatter is Json.NET, which honours the data
    /// contracts), and print for the logs.
    /// </summary>
    public class JsonAndPrintTests
    {
        /// <summary>
        /// Uses JsonConvert's default settings, so each type must deserialize through its own
        /// constructors or setters to pass.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// A configuration nested inside a personalized fetch status must survive: system id, user
        /// name, RequestStart, the UTC kind of the timestamp and every element's fields. The result
        /// must still convert to eight platform elements and keep ConfigVersion.
        /// </summary>
        [Fact]
        public void FetchStatus_WithConfiguration_RoundTripsAndConverts()
        {
            var systemId = Guid.NewGuid();
            var sent = new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs
            {
                SystemId = systemId,
                Configuration = ConversionTests.SampleConfiguration(),
                UserName = "ann",
                ConfigVersion = "7"
            };
            // RequestStart is set after the sample is built, so its round trip is checked as well.
            sent.Configuration.RequestStart = new DateTime(2026, 3, 1, 11, 59, 0, DateTimeKind.Utc);

            var got = RoundTrip(sent);

            Assert.Equal(systemId, got.SystemId);
            Assert.Equal("ann", got.UserName);
            Assert.Equal(sent.Configuration.RequestStart, got.Configuration.RequestStart);
            // The kind must still be Utc after the round trip, not only the same ticks.
            Assert.Equal(DateTimeKind.Utc, got.Configuration.Timestamp.Kind);
            var unit = got.Configuration.Units.Single();
            Assert.Equal("door.ico", unit.IconKey);
            Assert.Equal("srv", unit.ParentUnitId);
            Assert.Equal(new[] { "lock" }, unit.UnsupportedCommandTypeIds);
            Assert.Equal("North", unit.Properties.First().Value);
            Assert.False(got.Configuration.EventTypes.Single().IsEnabled);
            Assert.Equal(new[] { 2, 1 }, got.Configuration.CommandTypes.Select(c => c.Order));
            Assert.Equal(new[] { "online" }, got.Configuration.ServerType.StateTypeIds);
            Assert.Equal("srvType", got.Configuration.Server.InstanceTypeId);

            var ac = got.ToAC();
            Assert.Equal("7", ac.ConfigVersion);
            Assert.Equal(8, ac.ACConfiguration.ACElements.Length);
        }

        /// <summary>
        /// Sends one round trip through each notification and result type, including null and
        /// non-null collections, nested alarm updates and a connection flag.
        /// </summary>
        [Fact]
        public void Notifications_AndResults_RoundTrip()
        {
            var events = RoundTrip(new ACMSEventsOccurredEventArgs(new[]
            {
                new ACMSEvent("e1", "forced", "door1", new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc), "msg", "why", new[] { "h1" }, null, new[] { new ACMSProperty("a", "1") })
            }));
            var search = RoundTrip(new ACMSCredentialHolderSearchResults(new[] { new ACMSCredentialHolderSearchResult("h1", "Ann", "pic", new[] { "Staff" }) }, true));
            var invalid = RoundTrip(new ACMSPropertyValidationResult("Uri", "bad"));
            var holders = RoundTrip(new ACMSCredentialHoldersChangedEventArgs(new[] { new ACMSCredentialHolder("h1", "Ann", new[] { "Staff" }, "pic", null) }));
            var alarm = RoundTrip(new ACMSAlarmChangedEventArgs(new ACMSAlarm { Id = Guid.NewGuid(), ExternalEventId = "e1", Update = new ACMSAlarmUpdate { StateId = 4 } }));

            var evt = events.ACEvents.Single();
            Assert.Equal("door1", evt.SourceOperationableInstanceId);
            Assert.Equal(new[] { "h1" }, evt.RelatedCredentialHolderIds);
            // A timestamp given in UTC must read back through LocalTimeStamp as the same instant
            // in local time.
            Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc).ToLocalTime(), evt.LocalTimeStamp);
            Assert.True(search.PartialResult);
            Assert.Equal("pic", search.SearchResults.Single().PictureKey);
            Assert.False(invalid.ValidatedOk);
            Assert.Equal("Uri", invalid.FirstErrorPropertyKey);
            Assert.Equal("pic", holders.CredentialHolders.Single().PictureKey);
            Assert.Equal(new[] { "Staff" }, holders.CredentialHolders.Single().CredentialHolderRoles);
            Assert.Equal(4, alarm.Alarm.Update.StateId);
            Assert.False(RoundTrip(new ACMSSystemConnectionStateChangedEventArgs(false)).Connected);
        }

        /// <summary>
        /// A plugin with one category and one property definition, including enum values and nested
        /// value-type properties. After the round trip the definition converts to the platform type
        /// and back, keeping its key, importance, value type and reconnect flag.
        /// </summary>
        [Fact]
        public void Plugin_RoundTripsWithItsDefinitions()
        {
            var plugin = new ACMSPlugin
            {
                Id = Guid.NewGuid(),
                Name = "Demo",
                Version = "1.2.0",
                Categories = new[] { new ACMSCategoryInfo("c1", "Doors", ACMSCategoryInfo.ACMSTypes.EventType) },
                PropertyDefinitions = new[]
                {
                    new ACMSPropertyDefinition("Port", "Port", "80", ACPropertyImportance.High, true, "tip", ACPropertyValueType.Integer, new[] { new ACMSProperty("Min", "1") })
                }
            };

            var got = RoundTrip(plugin);
            var definition = got.PropertyDefinitions.Single().ToAC();

            Assert.Equal(plugin.Id, got.Id);
            Assert.Equal("1.2.0", got.Version);
            Assert.Equal(ACCategoryInfo.ACTypes.EventType, got.Categories.Single().ToAC().ACType);
            Assert.Equal(ACPropertyImportance.High, definition.Importance);
            Assert.Equal(ACPropertyValueType.Integer, definition.ValueType);
            Assert.True(definition.RequireReconnect);
            Assert.Equal("Min", definition.ValueTypeProperties.Single().Key);
            Assert.Equal("Port", definition.ToACMS().Key);
        }

        /// <summary>
        /// ToPrint lists the system id, the user name and each element kind with aligned labels. It
        /// shows the DbPassword key but not its value and leaves out an unset ErrorMessage, and a
        /// progress-only report leaves out the configuration section.
        /// </summary>
        [Fact]
        public void FetchStatus_PrintsTheConfigurationWithoutPasswords()
        {
            var args = new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs
            {
                SystemId = Guid.NewGuid(),
                UserName = "ann",
                Configuration = ConversionTests.SampleConfiguration()
            };

            var text = args.ToPrint();

            Assert.Contains(args.SystemId.ToString(), text);
            Assert.Contains("UserName                  : ann", text);
            Assert.Contains("ACServer", text);
            Assert.Contains("ACServerType", text);
            Assert.Contains("ACUnitType", text);
            // Labels are padded to a fixed width, so the exact spacing is part of what is checked.
            Assert.Contains("ACCommandType           Order                     : 2", text);
            Assert.Contains("Name                      : Door forced", text);
            Assert.Contains("DbPassword", text);
            Assert.DoesNotContain("secret", text);
            Assert.DoesNotContain("ErrorMessage", text);

            var progress = new ACMSFetchConfigurationStatusChangedEventArgs { Progress = 40, ProgressMessage = "units" }.ToPrint();
            Assert.Contains("Progress                  : 40", progress);
            Assert.DoesNotContain("ACConfiguration", progress);
        }
    }
}
