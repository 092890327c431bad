// Stand-in for the ACM Server (see Program.cs): the data file's model. The file holds one access
// control system (its plugins, configuration, unit states, credential holders and users); the
// server reads it at start and works on it in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Calbevia.ACMServer.Plugins;
using Newtonsoft.Json;

namespace Calbevia.ACMServer.Stub
{
    /// <summary>
    /// Root of the data file.
    /// </summary>
    public class AccessControlData
    {
        /// <summary>
        /// Name of the ACM Server, answered at ACMServer/Configuration.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Lifetime of a granted token, in seconds.
        /// </summary>
        public int TokenLifetime { get; set; } = 3600;

        /// <summary>
        /// The plugin definitions the wizard lists, each naming the plugins it holds.
        /// </summary>
        public List<DefinitionData> Definitions { get; set; } = new List<DefinitionData>();

        public List<PluginData> Plugins { get; set; } = new List<PluginData>();

        public SystemData System { get; set; } = new SystemData();

        /// <summary>
        /// Folder of the data file; icons and pictures are files in it.
        /// </summary>
        [JsonIgnore]
        public string Folder { get; set; }

        public static AccessControlData Load(string path)
        {
            var data = JsonConvert.DeserializeObject<AccessControlData>(File.ReadAllText(path));
            data.Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            return data;
        }
    }

    public class DefinitionData
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Manufacturer { get; set; }

        public string Version { get; set; }

        public List<Guid> Plugins { get; set; } = new List<Guid>();
    }

    public class PluginData
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// File names of the plugin's .ico files in the data folder, "app.ico" among them.
        /// </summary>
        public List<string> Icons { get; set; } = new List<string>();

        public List<ACMSCategoryInfo> Categories { get; set; } = new List<ACMSCategoryInfo>();

        public List<ACMSPropertyDefinition> PropertyDefinitions { get; set; } = new List<ACMSPropertyDefinition>();

        /// <summary>
        /// What ValidateProperties checks, besides the value types of the definitions.
        /// </summary>
        public List<PropertyRule> Rules { get; set; } = new List<PropertyRule>();
    }

    /// <summary>
    /// A property that must be set (Required) and/or match a regular expression (Pattern);
    /// Message is the error text when it does not.
    /// </summary>
    public class PropertyRule
    {
        public string Key { get; set; }

        public bool Required { get; set; }

        public string Pattern { get; set; }

        public string Message { get; set; }
    }

    public class SystemData
    {
        public bool CredentialHolderImageOverrideEnabled { get; set; }

        public bool CredentialHolderSearchSupported { get; set; } = true;

        public bool PersonalizedLoginSupported { get; set; } = true;

        public ACMSServerType ServerType { get; set; }

        public ACMSServer Server { get; set; }

        public List<ACMSCommandType> CommandTypes { get; set; } = new List<ACMSCommandType>();

        public List<ACMSStateType> StateTypes { get; set; } = new List<ACMSStateType>();

        public List<ACMSEventType> EventTypes { get; set; } = new List<ACMSEventType>();

        public List<ACMSUnitType> UnitTypes { get; set; } = new List<ACMSUnitType>();

        public List<ACMSUnit> Units { get; set; } = new List<ACMSUnit>();

        /// <summary>
        /// State type ids of each operationable instance (server or unit) at start.
        /// </summary>
        public Dictionary<string, List<string>> States { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// What a command (by command type id) or an operator action ("swipe", "swipe-denied",
        /// "force") does to its unit.
        /// </summary>
        public Dictionary<string, Effect> Effects { get; set; } = new Dictionary<string, Effect>();

        public List<ACMSCredentialHolder> CredentialHolders { get; set; } = new List<ACMSCredentialHolder>();

        public List<UserData> Users { get; set; } = new List<UserData>();

        /// <summary>
        /// The alarm state an operator's acknowledgement sets.
        /// </summary>
        public AlarmStateData AcknowledgedAlarmState { get; set; }
    }

    /// <summary>
    /// Sets State on the unit, removing the Replaces states, and raises Event with Message.
    /// </summary>
    public class Effect
    {
        public string State { get; set; }

        public List<string> Replaces { get; set; } = new List<string>();

        public string Event { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// A user of the access control system; Units limits what the user sees and commands (null:
    /// all).
    /// </summary>
    public class UserData
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public List<string> Units { get; set; }
    }

    public class AlarmStateData
    {
        public int StateId { get; set; }

        public string StateName { get; set; }
    }
}
