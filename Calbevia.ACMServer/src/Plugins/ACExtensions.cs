/*
 * Converts values between the VideoOS access control plugin types (AC prefix) and this server's
 * ACMS types, in both directions, through extension methods. Most converters copy fields one to
 * one. The ACMS-to-AC direction usually turns null collections into empty ones, and it strips the
 * characters in _invalidCharacters from credential holder and unit names. Composite converters
 * call the element converters. Configurations convert their server type, server and element lists,
 * and event-args converters map each event or state. Results built with Select are lazy, so
 * element conversion runs each time the sequence is enumerated. The class keeps no state beyond
 * one constant.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.ComponentModel;
using System.Globalization;
using VideoOS.Platform.AccessControl.Alarms;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.Elements;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// This class contains extension methods for type conversion between AC Types and ACMS types
    /// </summary>
    public static class ACExtensions
    {
        /// <summary>
        /// Characters that RemoveInvalidChars deletes from names. The string is placed inside a
        /// regex character class, so any added character with meaning there (such as ']', '\\', '^'
        /// or '-') must be escaped.
        /// </summary>
        private const string _invalidCharacters = "\x001F";

        #region Generic Methods
        /// <summary>
        /// This writes back to the source object: a null Key or Value on self is replaced with an
        /// empty string before the ACProperty is built. Callers therefore see their ACMS property
        /// changed after conversion.
        /// </summary>
        public static ACProperty ToAC(this ACMSProperty self)
        {
            self.Key = self.Key ?? "";
            self.Value = self.Value ?? "";
            return new ACProperty(self.Key, self.Value);
        }

        /// <summary>
        /// A null sequence gives an empty one rather than throwing. The Select is deferred, so each
        /// enumeration converts the items again, and with them the null-to-empty writes of the
        /// single-item overload.
        /// </summary>
        public static IEnumerable<ACProperty> ToAC(this IEnumerable<ACMSProperty> self)
        {
            return self == null ? Enumerable.Empty<ACProperty>() : self.Select(p => p.ToAC());
        }

        /// <summary>
        /// Returns default(T) when the list is null or has no matching key, so a missing int key
        /// yields 0. Keys are matched with static object.Equals, so null keys don't throw and the
        /// comparison is exact and case-sensitive. Only the first match counts. Conversion uses T's
        /// TypeDescriptor converter with the invariant culture, so "1.5" becomes 1.5 for double
        /// whatever the thread culture. A value the converter can't handle throws rather than
        /// returning the default.
        /// </summary>
        public static T GetPropertyValue<T>(this IEnumerable<ACMSProperty> properties, string propertyKey)
        {
            T ret = default(T);
            string property = properties?.Where(p => Equals(p.Key, propertyKey))?.FirstOrDefault()?.Value;
            if (property != null)
                ret = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, property);
            return ret;
        }

        public static ACMSProperty ToACMS(this ACProperty prop)
        {
            return new ACMSProperty(prop.Key, prop.Value);
        }
        #endregion

        #region Alarm Methods

        /// <summary>
        /// Null args give null. Args whose Alarm is null give args that wrap null, because the
        /// alarm converter returns null for null input.
        /// </summary>
        public static ACMSAlarmChangedEventArgs ToACMS(this AlarmChangedEventArgs evtArgs)
        {
            return evtArgs == null ? null : new ACMSAlarmChangedEventArgs(evtArgs?.Alarm.ToACMS());
        }

        /// <summary>
        /// A null alarm gives null, and a null Update stays null through the update converter, so
        /// the result may have no Update.
        /// </summary>
        public static ACMSAlarm ToACMS(this IACAlarm alarm)
        {
            return alarm == null ? null : new ACMSAlarm
            {
                ExternalEventId = alarm.ExternalEventId,
                ExternalEventTypeId = alarm.ExternalEventTypeId,
                ExternalSourceId = alarm.ExternalSourceId,
                Id = alarm.Id,
                StateId = alarm.StateId,
                StateName = alarm.StateName,
                Update = alarm.Update.ToACMS()
            };
        }

        public static ACMSAlarmUpdate ToACMS(this IACAlarmUpdate alarmUpdate)
        {
            return alarmUpdate == null ? null : new ACMSAlarmUpdate
            {
                Comment = alarmUpdate.Comment,
                Operator = alarmUpdate.Operator,
                StateId = alarmUpdate.StateId,
                StateName = alarmUpdate.StateName,
                Timestamp = alarmUpdate.Timestamp,
            };
        }

        #endregion

        #region Type Conversions

        /// <summary>
        /// As with the reverse overload, null becomes an empty sequence and the mapping is
        /// deferred.
        /// </summary>
        public static IEnumerable<ACMSProperty> ToACMS(this IEnumerable<ACProperty> self)
        {
            return self == null ? Enumerable.Empty<ACMSProperty>() : self.Select(p => p.ToACMS());
        }

        /// <summary>
        /// The picture is fetched through the caller's delegate, keyed by PictureKey, so image
        /// storage stays outside this class. Name must not be null, because Regex.Replace throws on
        /// null input. A null property list becomes empty through the collection overload.
        /// </summary>
        public static ACCredentialHolder ToAC(this ACMSCredentialHolder self, Func<string, Image> fnGetImageFromKey)
        {
            return new ACCredentialHolder(
                self.Id,
                RemoveInvalidChars(self.Name),
                self.CredentialHolderRoles,
                fnGetImageFromKey(self.PictureKey),
                self.Properties.ToAC());
        }

        /// <summary>
        /// Same as the delegate overload, but the caller already holds the image.
        /// </summary>
        public static ACCredentialHolder ToAC(this ACMSCredentialHolder self, Image image)
        {
            return new ACCredentialHolder(
                self.Id,
                RemoveInvalidChars(self.Name),
                self.CredentialHolderRoles,
                image, 
                self.Properties.ToAC());
        }

        /// <summary>
        /// The image is not carried back. An empty string is passed as the picture key, and the
        /// name is copied without stripping.
        /// </summary>
        public static ACMSCredentialHolder ToACMS(this ACCredentialHolder cred)
        {
            return new ACMSCredentialHolder(cred.Id, cred.Name, cred.CredentialHolderRoles, string.Empty, cred.Properties.ToACMS());
        }

        /// <summary>
        /// Of the AC types built here, only units and credential holders have their names stripped
        /// of _invalidCharacters. Null Properties and UnsupportedCommandTypeIds become empty
        /// sequences.
        /// </summary>
        public static ACUnit ToAC(this ACMSUnit self)
        {
            return new ACUnit(self.Id, RemoveInvalidChars(self.Name), self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.InstanceTypeId, self.ParentUnitId, self.UnsupportedCommandTypeIds ?? Enumerable.Empty<string>());
        }

        public static ACMSUnit ToACMS(this ACUnit acType)
        {
            return new ACMSUnit(acType.Id, acType.Name, acType.IconKey, acType.Properties.ToACMS(), acType.InstanceTypeId, acType.ParentUnitId, acType.UnsupportedCommandTypeIds);
        }

        /// <summary>
        /// The server name is copied as is. Only Properties is null-guarded;
        /// UnsupportedCommandTypeIds is passed through even when null.
        /// </summary>
        public static ACServer ToAC(this ACMSServer self)
        {
            return new ACServer(self.Id, self.Name, self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.InstanceTypeId, self.UnsupportedCommandTypeIds);
        }

        public static ACMSServer ToACMS(this ACServer acType)
        {
            return new ACMSServer(acType.Id, acType.Name, acType.IconKey, acType.Properties.ToACMS(), acType.InstanceTypeId, acType.UnsupportedCommandTypeIds);
        }

        /// <summary>
        /// Null Properties and Categories become empty; Order is copied unchanged.
        /// </summary>
        public static ACCommandType ToAC(this ACMSCommandType self)
        {
            return new ACCommandType(self.Id, self.Name, self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.Categories ?? Enumerable.Empty<string>(), self.Order);
        }

        public static ACMSCommandType ToACMS(this ACCommandType acType)
        {
            return new ACMSCommandType(acType.Id, acType.Name, acType.IconKey, acType.Properties.ToACMS(), acType.Categories, acType.Order);
        }

        public static ACEventType ToAC(this ACMSEventType self)
        {
            // IsEnabled is not a constructor argument, so it is set through the initializer after
            // construction.
            return new ACEventType(self.Id, self.Name, self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.Categories ?? Enumerable.Empty<string>())
            {
                IsEnabled = self.IsEnabled
            };
        }
        public static ACMSEventType ToACMS(this ACEventType acType)
        {
            // IsEnabled is copied back through the initializer, mirroring the AC direction.
            return new ACMSEventType(acType.Id, acType.Name, acType.IconKey, acType.Properties.ToACMS(), acType.Categories)
            {
                IsEnabled = acType.IsEnabled
            };
        }

        public static ACStateType ToAC(this ACMSStateType self)
        {
            return new ACStateType(self.Id, self.Name, self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.Categories ?? Enumerable.Empty<string>());
        }
        public static ACMSStateType ToACMS(this ACStateType acType)
        {
            // Properties are mapped inline rather than through ToACMS, so a null list here throws
            // instead of becoming empty.
            return new ACMSStateType(acType.Id, acType.Name, acType.IconKey, acType.Properties.Select(p => new ACMSProperty(p.Key, p.Value)), acType.Categories);
        }

        public static ACServerType ToAC(this ACMSServerType self)
        {
            // Every collection argument is null-guarded, so a server type with no state, command
            // or event type ids still constructs.
            return new ACServerType(self.Id, self.Name, self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.Categories ?? Enumerable.Empty<string>(), self.StateTypeIds ?? Enumerable.Empty<string>(), self.CommandTypeIds ?? Enumerable.Empty<string>(), self.EventTypeIds ?? Enumerable.Empty<string>());
        }
        public static ACMSServerType ToACMS(this ACServerType acType)
        {
            return new ACMSServerType(acType.Id, acType.Name, acType.IconKey, acType.Properties.ToACMS(), acType.Categories, acType.StateTypeIds, acType.CommandTypeIds, acType.EventTypeIds);
        }

        public static ACUnitType ToAC(this ACMSUnitType self)
        {
            return new ACUnitType(self.Id, self.Name, self.IconKey, self.Properties?.ToAC() ?? Enumerable.Empty<ACProperty>(), self.Categories ?? Enumerable.Empty<string>(), self.StateTypeIds ?? Enumerable.Empty<string>(), self.CommandTypeIds ?? Enumerable.Empty<string>(), self.EventTypeIds ?? Enumerable.Empty<string>());
        }
        public static ACMSUnitType ToACMS(this ACUnitType acType)
        {
            // Unlike the other AC-to-ACMS converters, each collection here is null-guarded, so a
            // unit type with missing lists becomes an ACMS unit type with empty ones.
            return new ACMSUnitType(acType.Id,
                acType.Name, 
                acType.IconKey, 
                acType.Properties?.ToACMS() ?? Enumerable.Empty<ACMSProperty>(), 
                acType.Categories ?? Enumerable.Empty<string>(), 
                acType.StateTypeIds ?? Enumerable.Empty<string>(), 
                acType.CommandTypeIds ?? Enumerable.Empty<string>(), 
                acType.EventTypeIds ?? Enumerable.Empty<string>());
        }
        public static ACConfiguration ToAC(this ACMSConfiguration self)
        {
            // Elements are gathered in a fixed order: server type, server, command types, state
            // types, event types, unit types, units. Union drops any element that equals an
            // earlier one under the element type's equality. ServerType and Server are required,
            // because converting a null one dereferences it. Null element lists contribute
            // nothing. ToList forces every conversion to run now rather than on later enumeration.
            var configList = Enumerable.Empty<ACElement>()
                    .Union(new[] { self.ServerType.ToAC() })
                    .Union(new[] { self.Server.ToAC() })
                    .Union(self.CommandTypes != null ? self.CommandTypes.Select(c => c.ToAC()) : Enumerable.Empty<ACCommandType>())
                    .Union(self.StateTypes != null ? self.StateTypes.Select(s => s.ToAC()) : Enumerable.Empty<ACStateType>())
                    .Union(self.EventTypes != null ? self.EventTypes.Select(e => e.ToAC()) : Enumerable.Empty<ACEventType>())
                    .Union(self.UnitTypes != null ? self.UnitTypes.Select(u => u.ToAC()) : Enumerable.Empty<ACUnitType>())
                    .Union(self.Units != null ? self.Units.Select(u => u.ToAC()) : Enumerable.Empty<ACUnit>()).ToList()
                    ;
            // ACMS timestamps are turned to local time here, and ToACMS turns them back to UTC.
            return ACConfiguration.CreateACConfiguration(self.Timestamp.ToLocalTime(), configList);
        }

        public static ACMSConfiguration ToACMS(this ACConfiguration acType)
        {
            // The first two Unions are typed as ACMSElement so the sequence holds the common base
            // type that all later element kinds join. Elements are split out of ACElements by
            // runtime type with OfType, in the same order as ToAC.
            return new ACMSConfiguration(acType.Timestamp.ToUniversalTime(),
                Enumerable.Empty<ACMSElement>()
                    .Union<ACMSElement>(new[] { acType.ACServerType.ToACMS() })
                    .Union<ACMSElement>(new[] { acType.ACServer.ToACMS() })
                    .Union(acType.ACElements.OfType<ACCommandType>().Select(p => p.ToACMS()))
                    .Union(acType.ACElements.OfType<ACStateType>().Select(p => p.ToACMS()))
                    .Union(acType.ACElements.OfType<ACEventType>().Select(p => p.ToACMS()))
                    .Union(acType.ACElements.OfType<ACUnitType>().Select(p => p.ToACMS()))
                    .Union(acType.ACElements.OfType<ACUnit>().Select(p => p.ToACMS())));
        }

        public static ACState ToAC(this ACMSState self)
        {
            // Properties go through the collection overload, so null properties become empty.
            // StateTypeIds is passed through unchanged.
            return new ACState(self.OperationableInstanceId, self.StateTypeIds, self.IconKey, self.Properties.ToAC());
        }

        public static ACMSState ToACMS(this ACState state)
        {
            return new ACMSState(state.OperationableInstanceId, state.StateTypeIds, state.IconKey, state.Properties.ToACMS());
        }

        public static ACEvent ToAC(this ACMSEvent self)
        {
            // The AC event takes the ACMS LocalTimeStamp, while ToACMS below passes the AC
            // TimeStamp; no time-zone conversion happens in either direction.
            return new ACEvent(self.Id, self.EventTypeId, self.SourceOperationableInstanceId, self.LocalTimeStamp, self.Message, self.Reason, self.RelatedCredentialHolderIds, self.RelatedElementIds, self.Properties.ToAC());
        }

        /// <summary>
        /// Returns the value of the first property whose key equals key (ordinal, case-sensitive),
        /// or null when there are no properties or no match. Unlike GetPropertyValue, it calls
        /// Equals on each key, so a property with a null key that comes before the match throws.
        /// </summary>
        public static string GetProperty(this ACMSEvent self, string key)
        {
            if (self.Properties == null)
                return null;
            foreach (var prop in self.Properties)
            {
                if (prop.Key.Equals(key))
                    return prop.Value;
            }

            return null;
        }

        public static ACMSEvent ToACMS(this ACEvent evt)
        {
            return new ACMSEvent(
                evt.Id, 
                evt.EventTypeId, 
                evt.SourceOperationableInstanceId,
                evt.TimeStamp, 
                evt.Message, 
                evt.Reason,
                evt.RelatedCredentialHolderIds,
                evt.RelatedElementIds,
                evt.Properties.ToACMS());
        }

        public static ACPropertyValidationResult ToAC(this ACMSPropertyValidationResult self)
        {
            // A successful result uses the parameterless constructor. Only failures carry the
            // first failing property key and the error text.
            if (self.ValidatedOk)
                return new ACPropertyValidationResult();
            return new ACPropertyValidationResult(self.FirstErrorPropertyKey, self.ErrorText);
        }
        public static ACMSPropertyValidationResult ToACMS(this ACPropertyValidationResult val)
        {
            if (val.ValidatedOk)
                return new ACMSPropertyValidationResult();
            return new ACMSPropertyValidationResult(val.FirstErrorPropertyKey, val.ErrorText);
        }

        public static ACCategoryInfo ToAC(this ACMSCategoryInfo self)
        {
            // ACType is converted through the enum overloads below, by numeric value.
            return new ACCategoryInfo(self.Id, self.Name, self.ACType.ToAC());
        }
        public static ACMSCategoryInfo ToACMS(this ACCategoryInfo val)
        {
            return new ACMSCategoryInfo(val.Id, val.Name, val.ACType.ToACMS());
        }

        public static ACPropertyDefinition ToAC(this ACMSPropertyDefinition self)
        {
            // ValueTypeProperties go through the collection overload, so null becomes empty.
            return new ACPropertyDefinition(self.Key, self.DisplayName, self.DefaultValue, self.Importance, 
                self.RequireReconnect, self.ToolTip, self.ValueType, self.ValueTypeProperties.ToAC());
        }
        public static ACMSPropertyDefinition ToACMS(this ACPropertyDefinition val)
        {
            return new ACMSPropertyDefinition(val.Key, val.DisplayName, val.DefaultValue, val.Importance, val.RequireReconnect, val.ToolTip, val.ValueType, val.ValueTypeProperties.ToACMS());
        }

        public static ACCredentialHolderSearchResult ToAC(this ACMSCredentialHolderSearchResult self)
        {
            // Null roles become an empty sequence; Id and Name are copied unchanged.
            return new ACCredentialHolderSearchResult(self.Id, self.Name, self.CredentialHolderRoles != null ? self.CredentialHolderRoles : Enumerable.Empty<string>());
        }
        public static IEnumerable<ACCredentialHolderSearchResult> ToAC(this IEnumerable<ACMSCredentialHolderSearchResult> self)
        {
            return self == null ? Enumerable.Empty<ACCredentialHolderSearchResult>() : self.Select(c => c.ToAC());
        }

        public static ACMSCredentialHolderSearchResult ToACMS(this ACCredentialHolderSearchResult val)
        {
            // An empty string fills the third constructor argument, and null roles become empty.
            return new ACMSCredentialHolderSearchResult(val.Id, val.Name, string.Empty, val.CredentialHolderRoles != null ? val.CredentialHolderRoles : Enumerable.Empty<string>());
        }
        public static IEnumerable<ACMSCredentialHolderSearchResult> ToACMS(this IEnumerable<ACCredentialHolderSearchResult> self)
        {
            return self == null ? Enumerable.Empty<ACMSCredentialHolderSearchResult>() : self.Select(c => c.ToACMS());
        }

        public static ACCredentialHolderSearchResults ToAC(this ACMSCredentialHolderSearchResults self)
        {
            // results is a lazy Select, so Count() converts every item once and the constructor
            // may enumerate and convert them again.
            var results = self.SearchResults.ToAC();
            var partialResults = self.PartialResult;
            if (results.Count() == 0)
            {
                // An empty result set is never reported as partial. For example, zero results with
                // PartialResult true produce results marked not partial.
                partialResults = false;
            }
            return new ACCredentialHolderSearchResults(results, partialResults);
        }

        /// <summary>
        /// This method lacks the this modifier, so it is not an extension method and must be called
        /// as ACExtensions.ToACMS(results).
        /// </summary>
        public static ACMSCredentialHolderSearchResults ToACMS(ACCredentialHolderSearchResults val)
        {
            return new ACMSCredentialHolderSearchResults(val.SearchResults.ToACMS(), val.PartialResult);
        }
        public static ACCommandResult ToAC(this ACMSCommandResult self)
        {
            return new ACCommandResult(self.Executed, self.ErrorMessage);
        }
        public static ACMSCommandResult ToACMS(this ACCommandResult val)
        {
            return new ACMSCommandResult(val.Executed, val.ErrorMessage);
        }

        public static ACEventsOccurredEventArgs ToAC(this ACMSEventsOccurredEventArgs self)
        {
            // Each event is converted lazily as the AC event args enumerate ACEvents.
            return new ACEventsOccurredEventArgs(self.ACEvents.Select(e => e.ToAC()));
        }

        public static ACMSEventsOccurredEventArgs ToACMS(this ACEventsOccurredEventArgs args)
        {
            return new ACMSEventsOccurredEventArgs(args.ACEvents.Select(e => e.ToACMS()));
        }

        public static ACFetchConfigurationStatusChangedEventArgs ToAC(this ACMSFetchConfigurationStatusChangedEventArgs self)
        {
            // The three outcomes are checked in priority order: error, then progress, then
            // finished configuration. If both ErrorMessage and ProgressMessage are set, only the
            // error is reported. If none of the three is set, the result is null.
            if (!string.IsNullOrEmpty(self.ErrorMessage))
            {
                return new ACFetchConfigurationStatusChangedEventArgs(self.ErrorMessage);
            }

            if (!string.IsNullOrEmpty(self.ProgressMessage))
            {
                return new ACFetchConfigurationStatusChangedEventArgs(self.Progress, self.ProgressMessage);
            }

            if (self.Configuration != null)
            {
                return new ACFetchConfigurationStatusChangedEventArgs(self.Configuration.ToAC());
            }
            
            return null;
        }

        public static ACFetchPersonalizedConfigurationStatusChangedEventArgs ToAC(this ACMSFetchPersonalizedConfigurationStatusChangedEventArgs self)
        {
            // Same priority as the non-personalized overload, with UserName carried in every case.
            // ConfigVersion is passed only when a finished configuration is present.
            if (!string.IsNullOrEmpty(self.ErrorMessage))
            {
                return new ACFetchPersonalizedConfigurationStatusChangedEventArgs(self.ErrorMessage, self.UserName);
            }
            if (!string.IsNullOrEmpty(self.ProgressMessage))
            {
                return new ACFetchPersonalizedConfigurationStatusChangedEventArgs(self.Progress, self.ProgressMessage, self.UserName);
            }
            if (self.Configuration != null)
            {
                return new ACFetchPersonalizedConfigurationStatusChangedEventArgs(self.Configuration.ToAC(), self.UserName, self.ConfigVersion);
            }
            return null;
        }

        public static ACExternalCommand ToAC(this ACMSExternalCommand self)
        {
            // Label, Command, Type and Order are copied in constructor order with no null
            // handling.
            return new ACExternalCommand(self.Label, self.Command, self.Type, self.Order);
        }

        public static ACMSExternalCommand ToACMS(this ACExternalCommand command)
        {
            return new ACMSExternalCommand(command.Label, command.Command, command.Type, command.Order);
        }

        public static ACStatesChangedEventArgs ToAC(this ACMSStatesChangedEventArgs self)
        {
            // States are converted lazily through the ACMSState overload, so null Properties in a
            // state become empty.
            return new ACStatesChangedEventArgs(self.ACStates.Select(e => e.ToAC()));
        }

        public static ACMSStatesChangedEventArgs ToACMS(this ACStatesChangedEventArgs args)
        {
            return new ACMSStatesChangedEventArgs(args.ACStates.Select(e => e.ToACMS()));
        }

        public static ACSystemConnectionStateChangedEventArgs ToAC(this ACMSSystemConnectionStateChangedEventArgs self)
        {
            // Only the Connected flag is carried over.
            return new ACSystemConnectionStateChangedEventArgs(self.Connected);
        }
        #endregion

        #region Enum Conversions

        public static ACCategoryInfo.ACTypes ToAC(this ACMSCategoryInfo.ACMSTypes self)
        {
            // The mapping is by underlying integer value, not by name, so the two enums must keep
            // matching numbers. Enum.ToObject does not reject numbers that the target enum doesn't
            // define, so a mismatch gives an undefined value rather than an exception.
            return (ACCategoryInfo.ACTypes)Enum.ToObject(typeof(ACCategoryInfo.ACTypes), (int)self);
        }

        public static ACMSCategoryInfo.ACMSTypes ToACMS(this ACCategoryInfo.ACTypes self)
        {
            // This is the reverse of the mapping above and relies on the same numeric
            // correspondence.
            return (ACMSCategoryInfo.ACMSTypes)Enum.ToObject(typeof(ACMSCategoryInfo.ACMSTypes), (int)self);
        }

        #endregion

        private static string RemoveInvalidChars(string input)
        {
            // Removes every occurrence of any character in _invalidCharacters. For example, "a" +
            // _invalidCharacters + "b" becomes "ab", and a string without those characters comes
            // back equal. A null input throws ArgumentNullException from Regex.Replace.
            return Regex.Replace(input, "[" + _invalidCharacters + "]", string.Empty);
        }
    }
}
