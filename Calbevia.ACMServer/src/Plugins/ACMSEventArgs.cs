using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable notification that an alarm changed.
    /// </summary>
    [DataContract]
    public class ACMSAlarmChangedEventArgs : EventArgs
    {
        public ACMSAlarmChangedEventArgs() { }

        public ACMSAlarmChangedEventArgs(ACMSAlarm alarm)
        {
            Alarm = alarm;
        }

        [DataMember]
        public ACMSAlarm Alarm { get; set; }
    }

    /// <summary>
    /// Serializable notification of events. The events are copied into a list, so they can be
    /// changed and enumerated again.
    /// </summary>
    [DataContract]
    public class ACMSEventsOccurredEventArgs : EventArgs
    {
        public ACMSEventsOccurredEventArgs() { }

        public ACMSEventsOccurredEventArgs(IEnumerable<ACMSEvent> events)
        {
            ACEvents = events?.ToList();
        }

        [DataMember]
        public IEnumerable<ACMSEvent> ACEvents { get; set; }
    }

    /// <summary>
    /// Serializable notification of changed states.
    /// </summary>
    [DataContract]
    public class ACMSStatesChangedEventArgs : EventArgs
    {
        public ACMSStatesChangedEventArgs() { }

        public ACMSStatesChangedEventArgs(IEnumerable<ACMSState> states)
        {
            ACStates = states?.ToList();
        }

        [DataMember]
        public IEnumerable<ACMSState> ACStates { get; set; }
    }

    /// <summary>
    /// Serializable notification that the system connected to or lost its access control system.
    /// </summary>
    [DataContract]
    public class ACMSSystemConnectionStateChangedEventArgs : EventArgs
    {
        public ACMSSystemConnectionStateChangedEventArgs() { }

        public ACMSSystemConnectionStateChangedEventArgs(bool connected)
        {
            Connected = connected;
        }

        [DataMember]
        public bool Connected { get; set; }
    }

    /// <summary>
    /// Serializable step of a configuration fetch of the system SystemId: an error, a progress
    /// report, or the finished configuration.
    /// </summary>
    [DataContract]
    public class ACMSFetchConfigurationStatusChangedEventArgs : EventArgs
    {
        [DataMember]
        public Guid SystemId { get; set; }

        [DataMember]
        public ACMSConfiguration Configuration { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string ProgressMessage { get; set; }

        [DataMember]
        public int Progress { get; set; }
    }

    /// <summary>
    /// The same steps for one user's configuration; the finished one carries its version.
    /// </summary>
    [DataContract]
    public class ACMSFetchPersonalizedConfigurationStatusChangedEventArgs : ACMSFetchConfigurationStatusChangedEventArgs
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string ConfigVersion { get; set; }
    }

    /// <summary>
    /// Serializable notification of changed credential holders.
    /// </summary>
    [DataContract]
    public class ACMSCredentialHoldersChangedEventArgs : EventArgs
    {
        public ACMSCredentialHoldersChangedEventArgs() { }

        public ACMSCredentialHoldersChangedEventArgs(IEnumerable<ACMSCredentialHolder> credentialHolders)
        {
            CredentialHolders = credentialHolders;
        }

        [DataMember]
        public IEnumerable<ACMSCredentialHolder> CredentialHolders { get; set; }
    }

    /// <summary>
    /// Serializable notification that cached credential holders are out of date.
    /// </summary>
    [DataContract]
    public class ACMSCredentialHoldersInvalidatedEventArgs : EventArgs
    {
        public ACMSCredentialHoldersInvalidatedEventArgs() { }

        public ACMSCredentialHoldersInvalidatedEventArgs(IEnumerable<string> credentialHolderIds)
        {
            CredentialHolderIds = credentialHolderIds;
        }

        [DataMember]
        public IEnumerable<string> CredentialHolderIds { get; set; }
    }
}
