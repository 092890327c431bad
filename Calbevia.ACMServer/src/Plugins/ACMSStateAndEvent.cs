/*
 * Carries the live data that an access control system reports: the current states of a server or
 * unit, and the events that occur on one. Both point into the configuration by string ids. A state
 * does this through StateTypeIds, and an event through EventTypeId and its source instance id.
 * Both also carry free-form key/value properties. ACMSStatesChangedEventArgs and
 * ACMSEventsOccurredEventArgs carry them in lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable current states of one operationable instance (server or unit).
    /// </summary>
    [DataContract]
    public class ACMSState
    {
        public ACMSState() { }

        /// <summary>
        /// Arguments are stored as passed, neither copied nor checked for null.
        /// </summary>
        public ACMSState(string operationableInstanceId, IEnumerable<string> stateTypeIds, string iconKey, IEnumerable<ACMSProperty> properties)
        {
            OperationableInstanceId = operationableInstanceId;
            // Ids of ACMSStateType elements that apply to the instance named above.
            StateTypeIds = stateTypeIds;
            IconKey = iconKey;
            Properties = properties;
        }

        [DataMember]
        public string OperationableInstanceId { get; set; }

        [DataMember]
        public IEnumerable<string> StateTypeIds { get; set; }

        [DataMember]
        public string IconKey { get; set; }

        [DataMember]
        public IEnumerable<ACMSProperty> Properties { get; set; }
    }

    /// <summary>
    /// Serializable event that happened on an operationable instance. TimeStamp travels as sent
    /// (UTC from the server); LocalTimeStamp gives it in local time.
    /// </summary>
    [DataContract]
    public class ACMSEvent
    {
        public ACMSEvent() { }

        public ACMSEvent(string id, string eventTypeId, string sourceOperationableInstanceId, DateTime timeStamp, string message, string reason,
            IEnumerable<string> relatedCredentialHolderIds, IEnumerable<string> relatedElementIds, IEnumerable<ACMSProperty> properties)
        {
            Id = id;
            EventTypeId = eventTypeId;
            SourceOperationableInstanceId = sourceOperationableInstanceId;
            // Stored with whatever Kind the caller gave, and LocalTimeStamp depends on that Kind.
            TimeStamp = timeStamp;
            Message = message;
            Reason = reason;
            RelatedCredentialHolderIds = relatedCredentialHolderIds;
            RelatedElementIds = relatedElementIds;
            Properties = properties;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string EventTypeId { get; set; }

        [DataMember]
        public string SourceOperationableInstanceId { get; set; }

        /// <summary>
        /// LocalTimeStamp has no DataMember, so it is not serialized and is recomputed from this
        /// value on each read. For example, 12:00 with Kind Utc or Unspecified reads back as 14:00
        /// on a machine at UTC+2, while a value of Kind Local comes back unchanged.
        /// </summary>
        [DataMember]
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// TimeStamp in local time; a time of unspecified kind counts as UTC.
        /// </summary>
        public DateTime LocalTimeStamp => TimeStamp.ToLocalTime();

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Reason { get; set; }

        /// <summary>
        /// Like the other lists, it is kept as the caller's reference and may be null.
        /// </summary>
        [DataMember]
        public IEnumerable<string> RelatedCredentialHolderIds { get; set; }

        [DataMember]
        public IEnumerable<string> RelatedElementIds { get; set; }

        [DataMember]
        public IEnumerable<ACMSProperty> Properties { get; set; }
    }
}
