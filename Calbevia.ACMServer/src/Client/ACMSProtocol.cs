using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Calbevia.ACMServer.Client
{
    /// <summary>
    /// Body of <c>POST ACMServer/Systems</c>: the plugin the system belongs to and the key the
    /// caller computed for it. The server answers the system id.
    /// </summary>
    public class ACMSSystemCreateRequest
    {
        public Guid PluginId { get; set; }

        public Guid SystemKey { get; set; }
    }

    /// <summary>
    /// What the server answers for one system at <c>GET ACMServer/Systems/{id}</c>.
    /// </summary>
    public class ACMSSystemInfo
    {
        public Guid Id { get; set; }

        public bool CredentialHolderImageOverrideEnabled { get; set; }

        public bool CredentialHolderSearchSupported { get; set; }

        public bool PersonalizedLoginSupported { get; set; }
    }

    /// <summary>
    /// One icon of a plugin; the key names the icon at <c>ACMServer/Plugins/{id}/Icons/{key}</c>.
    /// </summary>
    public class ACMSIconKey
    {
        public string Key { get; set; }
    }

    /// <summary>
    /// A user's credentials, with the configuration version the caller holds when it asks for a
    /// personalized configuration.
    /// </summary>
    public class ACMSUserCredentials
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string ConfigVersion { get; set; }
    }

    /// <summary>
    /// Body of <c>POST ACMServer/Systems/{id}/Commands</c>. A command with a user name runs as that
    /// user.
    /// </summary>
    public class ACMSCommandRequest
    {
        public string OperationableInstanceId { get; set; }

        public string CommandTypeId { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// One server-to-plugin notification. Type names the client event without its "On" prefix
    /// (for example "StatesChanged"); Data holds the matching ACMS*EventArgs.
    /// </summary>
    public class ACMSNotification
    {
        public long Sequence { get; set; }

        public Guid SystemId { get; set; }

        public string Type { get; set; }

        public JToken Data { get; set; }
    }

    /// <summary>
    /// The values of <see cref="ACMSNotification.Type"/>.
    /// </summary>
    public static class ACMSNotificationTypes
    {
        public const string FetchConfigurationStatusChanged = "FetchConfigurationStatusChanged";
        public const string FetchPersonalizedConfigurationStatusChanged = "FetchPersonalizedConfigurationStatusChanged";
        public const string EventsOccurred = "EventsOccurred";
        public const string AlarmChanged = "AlarmChanged";
        public const string StatesChanged = "StatesChanged";
        public const string SystemConnectionStateChanged = "SystemConnectionStateChanged";
        public const string CredentialHoldersChanged = "CredentialHoldersChanged";
        public const string CredentialHoldersInvalidated = "CredentialHoldersInvalidated";
    }

    /// <summary>
    /// Answer of the long poll <c>GET ACMServer/Notifications?after=N&amp;wait=S</c>: the
    /// notifications after N, and the last sequence number the server has issued.
    /// </summary>
    public class ACMSNotifications
    {
        public long Last { get; set; }

        public List<ACMSNotification> Notifications { get; set; } = new List<ACMSNotification>();
    }
}
