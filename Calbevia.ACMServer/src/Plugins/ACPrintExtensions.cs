/*
 * Builds multi-line, column-aligned text dumps of access-control plugin definitions,
 * configurations, elements, events, states and command results from the
 * VideoOS.Platform.AccessControl types. Each ToPrint extension writes labeled lines into its own
 * StringBuilder. For a nested collection it writes a 79-dash divider before each child and appends
 * that child's own ToPrint output, so one call on a plugin definition also prints its plugins and,
 * in turn, their property definitions and icons. Overloads for the more specific element and type
 * classes print their own fields first, then cast ifo to a more general type so that overload adds
 * the shared fields. No state is kept between calls.
 */
using Calbevia.ACMServer.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.Plugins
{
    public static class ACPrintExtensions
    {
        /// <summary>
        /// The header counts ACPlugins with Count() and the loop then enumerates it again, so the
        /// sequence is walked twice; each plugin's block follows its divider in enumeration order.
        /// </summary>
        public static string ToPrint(this ACPluginDefinition ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACPluginDefinition Id           : {ifo.Id}");
            sb.AppendLine($"                   Name         : {ifo.Name}");
            sb.AppendLine($"                   Manufacturer : {ifo.Manufacturer}");
            sb.AppendLine($"                   Version      : {ifo.VersionString}");
            sb.AppendLine($"                   Nb Of Plugins: {ifo.ACPlugins.Count()}");
            sb.AppendLine($"                   Plugins      : ");
            foreach (var item in ifo.ACPlugins)
            {
                // This 79-character dash line recurs across the class as the divider placed before
                // each child block, so nested entries stay apart inside one long string.
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(item.ToPrint());
            }
            return sb.ToString();
        }
        /// <summary>
        /// GetPropertyDefinitions and GetIcons are each called twice, once for the count line and
        /// once for the loop, with property definitions listed before icons.
        /// </summary>
        public static string ToPrint(this ACPlugin ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACPlugin Id                : {ifo.Id}");
            sb.AppendLine($"         Name              : {ifo.Name}");
            sb.AppendLine($"         Version           : {ifo.Version}");
            sb.AppendLine($"         Nb Of PropertyDefs: {ifo.GetPropertyDefinitions().Count()}");
            sb.AppendLine($"         PropertyDefs      : ");
            foreach (var propDef in ifo.GetPropertyDefinitions())
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(propDef.ToPrint());
            }
            sb.AppendLine($"         Nb Of Icons       : {ifo.GetIcons().Count()}");
            sb.AppendLine($"         Icons             : ");
            foreach (var icon in ifo.GetIcons())
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(icon.ToPrint());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Prints the definition's scalar settings first, then each entry of ValueTypeProperties
        /// under its own divider, with their count given before the list.
        /// </summary>
        public static string ToPrint(this ACPropertyDefinition ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACPropertyDefinition Key              : {ifo.Key}");
            sb.AppendLine($"                     DefaultValue     : {ifo.DefaultValue}");
            sb.AppendLine($"                     DisplayName      : {ifo.DisplayName}");
            sb.AppendLine($"                     Importance       : {ifo.Importance}");
            sb.AppendLine($"                     RequireReconnect : {ifo.RequireReconnect}");
            sb.AppendLine($"                     ToolTip          : {ifo.ToolTip}");
            sb.AppendLine($"                     ValueType        : {ifo.ValueType}");
            sb.AppendLine($"                     ValueTypeProps Nb: {ifo.ValueTypeProperties.Count()}");
            sb.AppendLine($"                     ValueTypeProps   : ");
            foreach (var prop in ifo.ValueTypeProperties)
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(prop.ToPrint());
            }
            return sb.ToString();
        }
        public static string ToPrint(this ACExternalCommand ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACExternalCommand Label     : {ifo.Label}");
            sb.AppendLine($"                  Order     : {ifo.Order}");
            sb.AppendLine($"                  Type      : {ifo.Type}");
            sb.AppendLine($"                  Command   : {ifo.Command}");
            return sb.ToString();
        }
        /// <summary>
        /// Only the key and the icon's Size are written, so the image content itself never appears
        /// in the text.
        /// </summary>
        public static string ToPrint(this ACIconInfo ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACIconInfo Key              : {ifo.Key}");
            sb.AppendLine($"           Icon Size        : {ifo.Icon.Size.ToString()}");
            return sb.ToString();
        }
        public static string ToPrint(this ACPropertyValidationResult ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACPropertyValidationResult ValidateOK            : {ifo.ValidatedOk}");
            sb.AppendLine($"                           FirstErrorPropertyKey : {ifo.FirstErrorPropertyKey}");
            sb.AppendLine($"                           ErrorText             : {ifo.ErrorText}");
            return sb.ToString();
        }
        public static string ToPrint(this ACCredentialHolderSearchResult ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACCredentialHolderSearchResult Id            : {ifo.Id}");
            sb.AppendLine($"                               Name          : {ifo.Name}");
            // The roles are joined with ", " onto a single line; for example two roles R1 and R2
            // print as "R1, R2", and an empty set leaves nothing after the colon.
            sb.AppendLine($"                               Roles         : {string.Join(", ", ifo.CredentialHolderRoles)}");
            return sb.ToString();
        }
        /// <summary>
        /// Unlike most overloads here, this accepts a null argument or null SearchResults: the
        /// null-conditional chain falls back to Partial False and Count 0, the loop is skipped, and
        /// the three header lines still print.
        /// </summary>
        public static string ToPrint(this ACCredentialHolderSearchResults ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACCredentialHolderSearchResults Partial      : {ifo?.PartialResult ?? false}");
            sb.AppendLine($"                                Count        : {ifo?.SearchResults?.Count() ?? 0}");
            sb.AppendLine($"                                Results      :");
            if (ifo?.SearchResults != null)
                foreach (var result in ifo.SearchResults)
                {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(result.ToPrint());
                }
            return sb.ToString();
        }
        /// <summary>
        /// Lists the holder's identity and joined roles, then each entry of Properties after a
        /// divider.
        /// </summary>
        public static string ToPrint(this ACCredentialHolder ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACCredentialHolder Id            : {ifo.Id}");
            sb.AppendLine($"                   Name          : {ifo.Name}");
            sb.AppendLine($"                   Roles         : {string.Join(", ", ifo.CredentialHolderRoles)}");
            sb.AppendLine($"                   Properties    : ");
            foreach (var prop in ifo.Properties)
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(prop.ToPrint());
            }
            return sb.ToString();
        }
        /// <summary>
        /// A null sequence is tolerated: Count prints 0 and no entries follow. Each item is
        /// formatted by the single ACProperty overload below, so the password rule there applies to
        /// every entry.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACProperty> ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Properties              Count                     : {ifo?.Count() ?? 0}");
            if (ifo != null)
                foreach (var item in ifo)
                {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(item.ToPrint());
                }

            return sb.ToString();
        }
        /// <summary>
        /// Keys that contain "password" in any letter case, such as "DbPassword" or "PASSWORD", get
        /// only the Key line and their Value is left out. The test is ordinal and case-insensitive
        /// and matches the substring anywhere in the key.
        /// </summary>
        public static string ToPrint(this ACProperty ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACProperty              Key                       : {ifo.Key}");
            if (ifo.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) < 0)
                sb.AppendLine($"                        Value                     : {ifo.Value}");

            return sb.ToString();
        }
        /// <summary>
        /// Same null handling as the property list: a null sequence prints Count 0 and no entries.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACState> ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"States                  Count                     : {ifo?.Count() ?? 0}");
            if (ifo != null)
                foreach (var item in ifo)
                {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(item.ToPrint());
                }
            return sb.ToString();
        }
        /// <summary>
        /// StateTypeIds are joined with ", " onto one line; each entry of Properties then follows
        /// under its own divider.
        /// </summary>
        public static string ToPrint(this ACState ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACState                 OperationableInstanceId   : {ifo.OperationableInstanceId}");
            sb.AppendLine($"                        IconKey                   : {ifo.IconKey}");
            sb.AppendLine($"                        StateTypeIds              : {string.Join(", ", ifo.StateTypeIds)}");
            sb.AppendLine($"                        Properties                : ");
            foreach (var prop in ifo.Properties)
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(prop.ToPrint());
            }

            return sb.ToString();
        }
        /// <summary>
        /// A null sequence prints Count 0 and no entries; otherwise each event gets a divider and
        /// its own dump.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACEvent> ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Events                  Count                     : {ifo?.Count() ?? 0}");
            if (ifo != null)
                foreach (var item in ifo)
                {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(item.ToPrint());
                }
            return sb.ToString();
        }
        /// <summary>
        /// RelatedCredentialHolderIds, RelatedElementIds and Properties are each checked for null
        /// here. A null id list prints an empty value after its label, and a null property list
        /// leaves just the Properties label line.
        /// </summary>
        public static string ToPrint(this ACEvent ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACEvent                 Id                        : {ifo.Id}");
            sb.AppendLine($"                        EventTypeId               : {ifo.EventTypeId}");
            sb.AppendLine($"                        SrcOperationableInstanceId: {ifo.SourceOperationableInstanceId}");
            sb.AppendLine($"                        TimeStamp                 : {ifo.TimeStamp}");
            sb.AppendLine($"                        Message                   : {ifo.Message}");
            sb.AppendLine($"                        Reason                    : {ifo.Reason}");
            sb.AppendLine($"                        RelatedCredentialHolderIds: {(ifo.RelatedCredentialHolderIds != null ? string.Join(", ", ifo.RelatedCredentialHolderIds) : string.Empty)}");
            sb.AppendLine($"                        RelatedElementIds         : {(ifo.RelatedElementIds != null ? string.Join(", ", ifo.RelatedElementIds) : string.Empty)}");
            sb.AppendLine($"                        Properties                : ");
            if (ifo.Properties != null)
                foreach (var prop in ifo.Properties)
                {
                    sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                    sb.Append(prop.ToPrint());
                }

            return sb.ToString();
        }
        /// <summary>
        /// The first line is labelled Key but shows Id. Properties are appended back to back
        /// without dividers. Because the foreach declares ACProperty, each item is converted to
        /// that type, so the single-property overload and its password rule format it.
        /// </summary>
        public static string ToPrint(this ACElement ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACElement               Key                       : {ifo.Id}");
            sb.AppendLine($"                        Name                      : {ifo.Name}");
            sb.AppendLine($"                        IconKey                   : {ifo.IconKey}");
            sb.AppendLine($"                        Properties                : ");
            foreach (ACProperty prop in ifo.Properties)
                sb.Append(prop.ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACInstance ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACInstance              InstanceTypeId            : {ifo.InstanceTypeId}");
            // Extension overloads are chosen by static type, so casting to ACElement picks the
            // ACElement overload; calling ToPrint on ifo as an ACInstance would resolve back to
            // this method and recurse.
            sb.Append((ifo as ACElement).ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACOperationableInstance ifo)
        {
            var sb = new StringBuilder();
            // UnsupportedCommandTypeIds are joined with ", " on the first line, and then the
            // instance type id and element fields follow through the chained casts, from most
            // specific to most general.
            sb.AppendLine($"ACOperationableInstance UnsupportedCommandTypeIds : {string.Join(", ", ifo.UnsupportedCommandTypeIds)}");
            sb.Append((ifo as ACInstance).ToPrint());
            return sb.ToString();
        }
        /// <summary>
        /// A server dump is the bare ACServer header, then the unsupported command ids, the
        /// instance type id and the element fields, in that order.
        /// </summary>
        public static string ToPrint(this ACServer ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACServer");
            sb.Append((ifo as ACOperationableInstance).ToPrint());
            return sb.ToString();
        }
        /// <summary>
        /// ParentUnitId is the only unit-specific line; everything after it comes from the
        /// ACOperationableInstance chain, the same path a server takes.
        /// </summary>
        public static string ToPrint(this ACUnit ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACUnit                  ParentUnitId              : {ifo.ParentUnitId}");
            sb.Append((ifo as ACOperationableInstance).ToPrint());
            return sb.ToString();
        }
        /// <summary>
        /// Categories are joined with ", " ahead of the element fields, which are reached by
        /// casting to ACElement so the base overload is chosen rather than this one.
        /// </summary>
        public static string ToPrint(this ACType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACType                  Categories                : {string.Join(", ", ifo.Categories)}");
            sb.Append((ifo as ACElement).ToPrint());
            return sb.ToString();
        }
        /// <summary>
        /// Command, event and state types each add at most one line of their own and then reach the
        /// ACType overload, which adds categories and the element fields.
        /// </summary>
        public static string ToPrint(this ACCommandType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACCommandType           Order                     : {ifo.Order}");
            sb.Append((ifo as ACType).ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACCommandResult ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACCommandResult           Executed                : {ifo.Executed}");
            sb.AppendLine($"                          Error Message           : {ifo.ErrorMessage}");
            return sb.ToString();
        }
        /// <summary>
        /// Single-line form of the command result. Doubled braces in the interpolated string give
        /// literal braces, so Executed true with message "x" prints as ACCommandResult  { Executed
        /// : True, Error Message : "x" }.
        /// </summary>
        public static string ToPrintLight(this ACCommandResult ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACCommandResult  {{ Executed : {ifo.Executed}, Error Message : \"{ifo.ErrorMessage}\" }}");
            return sb.ToString();
        }
        public static string ToPrint(this ACEventType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACEventType");
            sb.Append((ifo as ACType).ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACStateType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACStateType");
            sb.Append((ifo as ACType).ToPrint());
            return sb.ToString();
        }
        /// <summary>
        /// Adds the command, event and state type id lists, each joined with ", ", before the
        /// ACType lines; unit and server types reach the ACType lines through this overload.
        /// </summary>
        public static string ToPrint(this ACOperationableType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACOperationableType     CommandTypeIds            : {string.Join(", ", ifo.CommandTypeIds)}");
            sb.AppendLine($"                        EventTypeIds              : {string.Join(", ", ifo.EventTypeIds)}");
            sb.AppendLine($"                        StateTypeIds              : {string.Join(", ", ifo.StateTypeIds)}");
            sb.Append((ifo as ACType).ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACUnitType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACUnitType");
            sb.Append((ifo as ACOperationableType).ToPrint());
            return sb.ToString();
        }
        public static string ToPrint(this ACServerType ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACServerType");
            sb.Append((ifo as ACOperationableType).ToPrint());
            return sb.ToString();
        }
        /// <summary>
        /// Prints the timestamp and the length of the ACElements array, then the server and its
        /// server type, each under a divider, ahead of the element loop.
        /// </summary>
        public static string ToPrint(this ACConfiguration ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACConfiguration         TimeStamp                 : {ifo.Timestamp}");
            sb.AppendLine($"                        Nb of ACElements          : {ifo.ACElements.Length}");
            sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
            sb.Append(ifo.ACServer.ToPrint());
            sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
            sb.Append(ifo.ACServerType.ToPrint());
            foreach (var item in ifo.ACElements)
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                // The four type tests are separate ifs rather than an else chain. An element that
                // passes none of ACCommandType, ACEventType, ACStateType or ACUnitType leaves only
                // its divider line with nothing under it.
                if (item is ACCommandType)
                    sb.Append((item as ACCommandType).ToPrint());
                if (item is ACEventType)
                    sb.Append((item as ACEventType).ToPrint());
                if (item is ACStateType)
                    sb.Append((item as ACStateType).ToPrint());
                if (item is ACUnitType)
                    sb.Append((item as ACUnitType).ToPrint());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Each section is optional. Progress and ProgressMessage print only when ProgressMessage
        /// has non-whitespace text, so Progress is hidden without a message. The error prints only
        /// when ErrorMessage has text, and the configuration only when one is attached. With none
        /// of these, the result is just the header line.
        /// </summary>
        public static string ToPrint(this ACFetchConfigurationStatusChangedEventArgs ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACFetchConfigurationStatusChangedEventArgs");
            if (!string.IsNullOrWhiteSpace(ifo.ProgressMessage))
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.AppendLine($"                        Progress                  : {ifo.Progress}");
                sb.AppendLine($"                        ProgressMessage           : {ifo.ProgressMessage}");
            }
            if (!string.IsNullOrWhiteSpace(ifo.ErrorMessage))
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.AppendLine($"                        ErrorMessage              : {ifo.ErrorMessage}");
            }
            if (ifo.ACConfiguration != null)
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(ifo.ACConfiguration.ToPrint());
            }
            return sb.ToString();
        }
        /// <summary>
        /// Every item goes to the ACElement overload because the element type's static type selects
        /// it, so units, servers and types in this sequence show only the shared element fields.
        /// Count() and the loop each enumerate the sequence once.
        /// </summary>
        public static string ToPrint(this IEnumerable<ACElement> ifo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"ACElements[]    Count        : {ifo.Count()}");
            foreach (var item in ifo)
            {
                sb.AppendLine(new string(Enumerable.Repeat('-', 79).ToArray()));
                sb.Append(item.ToPrint());
            }

            return sb.ToString();
        }
    }
}
