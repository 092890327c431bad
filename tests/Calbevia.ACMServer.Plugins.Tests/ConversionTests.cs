/*
 * Checks the ToAC and ToACMS extension methods that map between the ACMS types and the platform's
 * access-control types, asserting on each converted result. SampleConfiguration builds one
 * configuration with one element of each kind, and JsonAndPrintTests reuses it. The rules covered
 * are these: null collections become empty ones, a control character in a name is removed only
 * towards the platform, and timestamps are local on the platform side and UTC on the ACMS side.
 * Validation and fetch-status results carry only the fields their state calls for, and property
 * values are read with a default when missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calbevia.ACMServer.Plugins;
using VideoOS.Platform.AccessControl.Alarms;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace Calbevia.ACMServer.Plugins.Tests
{
    /// <summary>
    /// The conversions between the ACMS types and the platform's types, and the rules they apply.
    /// </summary>
    public class ConversionTests
    {
        #region Sample data

        internal static ACMSConfiguration SampleConfiguration()
        {
            var props = new[] { new ACMSProperty("Site", "North"), new ACMSProperty("DbPassword", "secret") };
            // The timestamp is UTC, so the round trip can check the DateTime kind as well as the
            // value.
            return new ACMSConfiguration(new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc), new ACMSElement[]
            {
                new ACMSUnit("door1", "Front\u001Fdoor", "door.ico", props, "doorType", "srv", new[] { "lock" }),
                new ACMSServerType("srvType", "Server type", "srv.ico", props, new[] { "cat1" }, new[] { "online" }, new[] { "sync" }, new[] { "started" }),
                new ACMSServer("srv", "Server", "srv.ico", props, "srvType", new string[0]),
                new ACMSUnitType("doorType", "Door", "door.ico", null, new[] { "cat1" }, new[] { "open", "closed" }, new[] { "unlock", "lock" }, new[] { "forced" }),
                new ACMSCommandType("unlock", "Unlock", null, null, new[] { "cat1" }, 2),
                new ACMSCommandType("lock", "Lock", null, null, null, 1),
                new ACMSStateType("open", "Open", "open.ico", null, null),
                new ACMSEventType("forced", "Door forced", null, null, new[] { "cat2" }) { IsEnabled = false },
            });
        }

        #endregion

        /// <summary>
        /// A full round trip: all eight elements survive both directions, the unit name loses its
        /// control character, and command order and the event type's disabled flag are kept. The
        /// timestamp comes back as UTC, equal to the original.
        /// </summary>
        [Fact]
        public void Configuration_ToAC_AndBack_KeepsEveryElement()
        {
            var acms = SampleConfiguration();

            var ac = acms.ToAC();

            Assert.Equal(8, ac.ACElements.Length);
            Assert.Equal("srv", ac.ACServer.Id);
            Assert.Equal(new[] { "online" }, ac.ACServerType.StateTypeIds);
            // The platform timestamp is compared after ToUniversalTime, since that side need not
            // hold UTC.
            Assert.Equal(acms.Timestamp, ac.Timestamp.ToUniversalTime());
            var unit = ac.ACElements.OfType<ACUnit>().Single();
            Assert.Equal("Frontdoor", unit.Name);
            Assert.Equal("srv", unit.ParentUnitId);
            Assert.Equal(new[] { "lock" }, unit.UnsupportedCommandTypeIds);
            Assert.Equal(new[] { 2, 1 }, ac.ACElements.OfType<ACCommandType>().Select(c => c.Order));
            Assert.False(ac.ACElements.OfType<ACEventType>().Single().IsEnabled);
            Assert.Equal(new[] { "unlock", "lock" }, ac.ACElements.OfType<ACUnitType>().Single().CommandTypeIds);

            var back = ac.ToACMS();

            Assert.Equal(DateTimeKind.Utc, back.Timestamp.Kind);
            Assert.Equal(acms.Timestamp, back.Timestamp);
            Assert.Equal("srvType", back.ServerType.Id);
            Assert.Equal(new[] { "started" }, back.ServerType.EventTypeIds);
            Assert.Equal("srvType", back.Server.InstanceTypeId);
            Assert.Equal(new[] { "unlock", "lock" }, back.CommandTypes.Select(c => c.Id));
            Assert.Equal("open.ico", back.StateTypes.Single().IconKey);
            Assert.Equal("forced", back.EventTypes.Single().Id);
            Assert.Equal(new[] { "open", "closed" }, back.UnitTypes.Single().StateTypeIds);
            Assert.Equal("doorType", back.Units.Single().InstanceTypeId);
            // Reading Site back through GetPropertyValue shows that unit properties survive both
            // conversions.
            Assert.Equal("North", back.Units.Single().Properties.GetPropertyValue<string>("Site"));
        }

        /// <summary>
        /// Each null collection given to an ACMS constructor comes out as an empty collection after
        /// ToAC, and a null property sequence converted on its own gives an empty result too.
        /// </summary>
        [Fact]
        public void NullCollections_BecomeEmptyOnThePlatformSide()
        {
            var unit = new ACMSUnit("u", "Unit", null, null, "t", null, null).ToAC();
            var command = new ACMSCommandType("c", "Cmd", null, null, null, 0).ToAC();
            var unitType = new ACMSUnitType("t", "Type", null, null, null, null, null, null).ToAC();
            var results = new ACMSCredentialHolderSearchResult("h", "Holder", null, null).ToAC();

            Assert.Empty(unit.Properties);
            Assert.Empty(unit.UnsupportedCommandTypeIds);
            Assert.Empty(command.Categories);
            Assert.Empty(unitType.EventTypeIds);
            Assert.Empty(results.CredentialHolderRoles);
            // The cast lets a null receiver bind to the IEnumerable<ACMSProperty> extension.
            Assert.Empty(((IEnumerable<ACMSProperty>)null).ToAC());
        }

        [Fact]
        public void InvalidNameCharacters_AreRemovedTowardsThePlatformOnly()
        {
            var holder = new ACMSCredentialHolder("h1", "Ann\u001F Lee", new[] { "Staff" }, "pic", null);
            var requested = new List<string>();

            // ToAC takes a callback that it calls once with the picture key; a null return still
            // yields a holder with empty properties.
            var ac = holder.ToAC(key => { requested.Add(key); return null; });
            var back = new ACCredentialHolder("h1", "Ann\u001F Lee", new[] { "Staff" }, null, null).ToACMS();

            Assert.Equal("Ann Lee", ac.Name);
            Assert.Equal(new[] { "pic" }, requested);
            Assert.Empty(ac.Properties);
            Assert.Equal("Ann\u001F Lee", back.Name);
            // A null picture on the platform side becomes an empty-string key, not null.
            Assert.Equal(string.Empty, back.PictureKey);
        }

        /// <summary>
        /// The partial flag survives only when there is at least one result: an empty or null list
        /// with the flag set converts to false.
        /// </summary>
        [Fact]
        public void SearchResults_EmptyIsNeverPartial()
        {
            var one = new[] { new ACMSCredentialHolderSearchResult("h", "Holder", "pic", new[] { "Staff" }) };

            Assert.False(new ACMSCredentialHolderSearchResults(new ACMSCredentialHolderSearchResult[0], true).ToAC().PartialResult);
            Assert.False(new ACMSCredentialHolderSearchResults(null, true).ToAC().PartialResult);
            var partial = new ACMSCredentialHolderSearchResults(one, true).ToAC();
            Assert.True(partial.PartialResult);
            Assert.Equal("Holder", partial.SearchResults.Single().Name);

            var back = ACExtensions.ToACMS(partial);
            Assert.True(back.PartialResult);
            // The picture key set on the ACMS side does not travel through the platform search
            // result, so it comes back as an empty string.
            Assert.Equal(string.Empty, back.SearchResults.Single().PictureKey);
        }

        /// <summary>
        /// An OK result drops FirstErrorPropertyKey even when it is set, while an error built from
        /// a key and text keeps both and is not OK. A default-constructed platform result converts
        /// back as OK.
        /// </summary>
        [Fact]
        public void ValidationResult_OkCarriesNoKeyAndErrorCarriesKeyAndText()
        {
            var ok = new ACMSPropertyValidationResult { FirstErrorPropertyKey = "ignored" }.ToAC();
            var error = new ACMSPropertyValidationResult("ConnectionProfileName", "missing").ToAC();

            Assert.True(ok.ValidatedOk);
            Assert.Null(ok.FirstErrorPropertyKey);
            Assert.False(error.ValidatedOk);
            Assert.Equal("ConnectionProfileName", error.FirstErrorPropertyKey);
            Assert.Equal("missing", error.ErrorText);
            Assert.True(new ACPropertyValidationResult().ToACMS().ValidatedOk);
            Assert.Equal("missing", new ACPropertyValidationResult("k", "missing").ToACMS().ErrorText);
        }

        /// <summary>
        /// Fetch-status conversion keeps one kind of report: an error wins over progress and
        /// configuration, progress wins over configuration, and ToAC returns null when nothing is
        /// set.
        /// </summary>
        [Fact]
        public void FetchStatus_ReportsErrorThenProgressThenConfiguration()
        {
            var config = SampleConfiguration();
            var all = new ACMSFetchConfigurationStatusChangedEventArgs { ErrorMessage = "down", ProgressMessage = "half", Progress = 50, Configuration = config };
            var progress = new ACMSFetchConfigurationStatusChangedEventArgs { ProgressMessage = "half", Progress = 50, Configuration = config };
            var done = new ACMSFetchConfigurationStatusChangedEventArgs { Configuration = config };

            Assert.Equal("down", all.ToAC().ErrorMessage);
            Assert.Null(all.ToAC().ACConfiguration);
            Assert.Equal(50, progress.ToAC().Progress);
            Assert.Null(progress.ToAC().ACConfiguration);
            Assert.Equal("srv", done.ToAC().ACConfiguration.ACServer.Id);
            Assert.Null(new ACMSFetchConfigurationStatusChangedEventArgs().ToAC());

            var personalized = new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs { Configuration = config, UserName = "ann", ConfigVersion = "7" }.ToAC();
            Assert.Equal("ann", personalized.UserName);
            Assert.Equal("7", personalized.ConfigVersion);
            // A failed personalized fetch keeps the user name but drops ConfigVersion.
            var failed = new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs { ErrorMessage = "denied", UserName = "ann", ConfigVersion = "7" }.ToAC();
            Assert.Equal("ann", failed.UserName);
            Assert.Null(failed.ConfigVersion);
        }

        /// <summary>
        /// The event args must enumerate their source once and hold the events, so properties
        /// appended through ACEvents after construction show up in ToAC. Timestamps become local
        /// time on the platform side.
        /// </summary>
        [Fact]
        public void EventsOccurred_HoldsItsEventsSoChangesShowInTheConversion()
        {
            int created = 0;
            var utc = new DateTime(2026, 3, 1, 8, 30, 0, DateTimeKind.Utc);
            // Select is lazy, so the counter stays at 2 only if the sequence is enumerated exactly
            // once.
            var source = Enumerable.Range(1, 2).Select(i =>
            {
                created++;
                return new ACMSEvent("e" + i, "forced", "door1", utc, "msg", "why", null, new[] { "door1" }, new[] { new ACMSProperty("a", "1") });
            });
            var args = new ACMSEventsOccurredEventArgs(source);

            foreach (var evt in args.ACEvents)
                evt.Properties = evt.Properties.Concat(new[] { new ACMSProperty("Seq", evt.Id) });
            var ac = args.ToAC().ACEvents.ToList();

            Assert.Equal(2, created);
            // The second event's property values are the original "1" followed by the Seq value
            // "e2".
            Assert.Equal(new[] { "1", "e2" }, ac[1].Properties.Select(p => p.Value));
            Assert.Equal(utc.ToLocalTime(), ac[0].TimeStamp);
            Assert.Equal(DateTimeKind.Local, ac[0].TimeStamp.Kind);
            Assert.Equal("e2", ac[1].ToACMS().GetProperty("Seq"));
            // GetProperty returns null for a key that is not present.
            Assert.Null(ac[1].ToACMS().GetProperty("none"));
        }

        /// <summary>
        /// A platform alarm converts with its id and state. Update stays null when the source has
        /// none and is converted when present, and a null event args converts to null.
        /// </summary>
        [Fact]
        public void Alarm_ConvertsWithItsUpdate()
        {
            var alarm = new ACAlarm { ExternalEventId = "e1", StateId = 4, StateName = "In progress" };
            var withUpdate = new ACAlarm { ExternalEventId = "e2", Update = new ACAlarmUpdate { Operator = "op", StateId = 11 } };

            var acms = new AlarmChangedEventArgs(alarm).ToACMS().Alarm;

            Assert.Equal(alarm.Id, acms.Id);
            Assert.Equal(4, acms.StateId);
            Assert.Null(acms.Update);
            Assert.Equal("op", withUpdate.ToACMS().Update.Operator);
            // The cast lets the null bind to the AlarmChangedEventArgs overload.
            Assert.Null(((AlarmChangedEventArgs)null).ToACMS());
        }

        /// <summary>
        /// The first property with a matching key wins (1.5, not 9). Keys are case-sensitive, so
        /// "rate" gives the default 0, and a null list gives the default too.
        /// </summary>
        [Fact]
        public void GetPropertyValue_ParsesInvariantAndDefaultsWhenMissing()
        {
            var props = new[] { new ACMSProperty("Rate", "1.5"), new ACMSProperty("Rate", "9"), new ACMSProperty("On", "true") };

            Assert.Equal(1.5m, props.GetPropertyValue<decimal>("Rate"));
            Assert.True(props.GetPropertyValue<bool>("On"));
            Assert.Equal(0, props.GetPropertyValue<int>("rate"));
            Assert.Null(((IEnumerable<ACMSProperty>)null).GetPropertyValue<string>("Rate"));
        }
    }
}
